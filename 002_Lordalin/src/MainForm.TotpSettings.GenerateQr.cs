/*
 * Manages authenticator (TOTP) registrations on the security page. Registration takes two steps.
 * BtnGenerateQr_Click, after PIN or one-time-code approval, creates a secret, shows it as a QR
 * image and a manual key, and holds it in pendingTotpUser/pendingTotpSecret. BtnTestCode_Click
 * saves the user only when a code from the app validates against that pending secret. Removal
 * needs the same approval plus a confirmation. Leaving the page, a successful test or a removal
 * clears the pending pair and hides the entry details, and each approval outcome is written to the
 * audit log.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Lordalin.Helpers;

namespace Lordalin;

public partial class MainForm
{
    private sealed partial class SecuritySettingsContext
    {
        /// <summary>
        /// Owning form, reached through the page context's member chain; used for dialogs and
        /// settings.
        /// </summary>
        private MainForm HostForm => owner.pageContext.gjy.gcc.fzg;

        internal void RefreshTotpUsersList()
        {
            // List order follows LoadAllTotpUsers; RemoveTOTPUser reloads that list and maps the
            // selected index back onto it.
            lstTotpUsers!.Items.Clear();
            foreach (var u in Services.AuditService.LoadAllTotpUsers())
                lstTotpUsers.Items.Add($"{u.Username}  (registered {u.RegisteredAt})");
            // Enabled whenever entries exist, even with nothing selected, because RemoveTOTPUser
            // returns early without a selection.
            btnRemoveTotp!.Enabled = lstTotpUsers.Items.Count > 0;
        }

        // Enable/disable remove button based on selection
        internal void LstTotpUsers_SelectedIndexChanged(object? sender, EventArgs e)
        {
            btnRemoveTotp!.Enabled = lstTotpUsers!.SelectedIndex >= 0;
        }

        internal void SetManualEntryHidden()
        {
            // The old bitmap is disposed before its reference is dropped, releasing its GDI
            // resources.
            picQr!.Image?.Dispose();
            picQr!.Image = null;
            picQr!.Invalidate();
            lblManualIssuerVal!.Text = "";
            lblManualKeyVal!.Text  = "";
            txtTestCode!.Text      = "";
        }

        internal void BtnGenerateQr_Click(object? sender, EventArgs e)
        {
            string userName = txtTotpUser!.Text.Trim();
            if (userName.Length == 0)
            {
                MessageBox.Show(HostForm,
                    "Please enter a username before generating a QR code.",
                    "Missing Username", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Require PIN before registering a new TOTP user
            using var pinDlg = new PinDialog(PinDialogMode.Verify, HostForm._userSettings.DarkMode, false);
            if (pinDlg.ShowDialog(HostForm) != DialogResult.OK)
            {
                Services.AuditService.Log("PINVerified", "AddTOTPUser",
                    $"PIN dialog cancelled — TOTP registration for '{userName}' denied", false);
                return;
            }
            // Either the stored PIN or a valid one-time code from the dialog approves the action.
            // A cancel and a wrong PIN are both logged as denied.
            bool initiatorOk = HostForm._settings.VerifyPin(pinDlg.EnteredPin) || pinDlg.OtpValid;
            if (!initiatorOk)
            {
                Services.AuditService.Log("PINVerified", "AddTOTPUser",
                    $"Incorrect PIN — TOTP registration for '{userName}' denied", false);
                MessageBox.Show(HostForm, Lang.T("Incorrect PIN. Operation cancelled."),
                    "Access Denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string otpSuffix = pinDlg.OtpValid ? $" [OTP user: {pinDlg.OtpUsername}]" : "";
            Services.AuditService.Log("PINVerified", "AddTOTPUser",
                $"PIN verified — authorised TOTP registration for '{userName}'{otpSuffix}", true);

            // The pending pair is cleared first and set only after the QR is shown, so a failed
            // generation leaves nothing to test.
            pendingTotpUser   = null;
            pendingTotpSecret = null;

            string secret  = Helpers.TotpHelper.GenerateSecret();
            string otpUri  = Helpers.TotpHelper.BuildOtpAuthUri(userName, secret, "Lordalin by BrivaRia");
            // Show manual entry info
            try
            {
                picQr!.Image   = Helpers.QrHelper.GenerateQrBitmap(otpUri, 5, 4);
                picQr.Visible  = true;
                lblManualIssuerVal!.Text = "Lordalin by BrivaRia:" + userName;
                lblManualKeyVal!.Text    = secret;
                txtTestCode!.Text        = "";
                pnlManual!.Visible       = true;
                pendingTotpUser          = userName;
                pendingTotpSecret        = secret;
            }
            catch (Exception ex)
            {
                MessageBox.Show(HostForm, "Failed to generate QR code:\n" + ex.Message,
                    "QR Code Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        internal void BtnTestCode_Click(object? sender, EventArgs e)
        {
            string code = txtTestCode!.Text.Trim();
            // Nothing happens without a pending secret or an entered code.
            if (pendingTotpSecret == null || code.Length == 0) return;

            if (Helpers.TotpHelper.Validate(pendingTotpSecret, code))
            {
                // The user is saved only on a valid code. The pending pair is then cleared, so a
                // second click cannot save again.
                Services.AuditService.SaveTotpUser(pendingTotpUser!, pendingTotpSecret);
                Services.AuditService.Log("TOTPRegistered", pendingTotpUser!,
                    "Authenticator app verified and registered", true);
                pendingTotpUser   = null;
                pendingTotpSecret = null;
                txtTotpUser!.Text = "";
                SetManualEntryHidden();
                RefreshTotpUsersList();
                MessageBox.Show(HostForm, "Verification successful. The user is now registered.",
                    "Verified", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // A failed code keeps the pending secret, so the user can retry with the next code
                // from the app.
                Services.AuditService.Log("TOTPDenied", pendingTotpUser ?? "unknown",
                    $"TOTP registration verification failed — invalid code entered for '{pendingTotpUser}'", false);
                MessageBox.Show(HostForm,
                    "The code did not match. Please try again.\n\nMake sure your device clock is accurate.",
                    "Verification Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Clears only when a registration is pending and the page is hidden.
        /// </summary>
        internal void ScSecurity_VisibleChanged(object? sender, EventArgs e)
        {
            // Clear pending TOTP registration when navigating away from Security panel
            if (!owner.pageContext.scSecurity!.Visible && pendingTotpUser != null)
            {
                pendingTotpUser   = null;
                pendingTotpSecret = null;
                txtTotpUser!.Text = "";
                SetManualEntryHidden();
            }
        }

        internal void RemoveTOTPUser(object? sender, EventArgs e)
        {
            if (lstTotpUsers!.SelectedIndex < 0) return;
            var users = Services.AuditService.LoadAllTotpUsers();
            // An index past the reloaded list, which happens when storage changed since the list
            // was drawn, removes nothing.
            if (lstTotpUsers.SelectedIndex >= users.Count) return;
            var toRemove = users[lstTotpUsers.SelectedIndex];

            // Require PIN before removing a TOTP user
            using var pinDlg = new PinDialog(PinDialogMode.Verify, HostForm._userSettings.DarkMode, false);
            if (pinDlg.ShowDialog(HostForm) != DialogResult.OK)
            {
                Services.AuditService.Log("PINVerified", "RemoveTOTPUser",
                    $"PIN dialog cancelled — removal of TOTP user '{toRemove.Username}' denied", false);
                return;
            }
            bool initiatorOk = HostForm._settings.VerifyPin(pinDlg.EnteredPin) || pinDlg.OtpValid;
            if (!initiatorOk)
            {
                Services.AuditService.Log("PINVerified", "RemoveTOTPUser",
                    $"Incorrect PIN — removal of TOTP user '{toRemove.Username}' denied", false);
                MessageBox.Show(HostForm, Lang.T("Incorrect PIN. Operation cancelled."),
                    "Access Denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string otpSuffix = pinDlg.OtpValid ? $" [OTP user: {pinDlg.OtpUsername}]" : "";
            Services.AuditService.Log("PINVerified", "RemoveTOTPUser",
                $"PIN verified — authorised removal of TOTP user '{toRemove.Username}'{otpSuffix}", true);

            // Asked only after approval; No is the default button, so pressing Enter keeps the
            // user.
            var confirm = MessageBox.Show(HostForm,
                $"Remove authenticator registration for '{toRemove.Username}'?\n\n" +
                "That user will no longer be able to use a one-time code in place of a PIN.",
                "Confirm Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            Services.AuditService.RemoveTotpUser(toRemove.Username);
            Services.AuditService.Log("TOTPRemoved", toRemove.Username,
                "Authenticator app registration removed", true);
            pendingTotpUser   = null;
            pendingTotpSecret = null;
            SetManualEntryHidden();
            RefreshTotpUsersList();
        }
    }
}
