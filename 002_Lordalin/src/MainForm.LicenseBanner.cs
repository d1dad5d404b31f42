using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // The licence banner's activate button (MainForm.Layout.cs) renews through the activation form
        // while a full licence is in force and otherwise asks for activation. Both go through
        // ShowActivationDialog, which checks the code entered and applies the state it gives.

        /// <summary>
        /// True while a full licence is in force, the complement of <see cref="IsEvaluationMode"/>:
        /// trial, trial activation and expired states are not licensed.
        /// </summary>
        private bool IsLicensed => _licenseStatus == AppSettings.LicenseStatus.Licensed;

        /// <summary>Opens the activation form whatever the licence state, e.g. to renew.</summary>
        private void ShowActivationForm() => ShowActivationDialog();

        /// <summary>
        /// Opens the activation form only when no valid, unexpired licence is in force. Returns
        /// whether one is in force afterwards.
        /// </summary>
        private bool EnsureLicensed()
        {
            if (IsLicensed && !AuditService.IsLicenseExpired()) return true;
            ShowActivationForm();
            return IsLicensed && !AuditService.IsLicenseExpired();
        }
    }
}
