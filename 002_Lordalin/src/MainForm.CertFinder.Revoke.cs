/*
 * Revokes the certificate shown in the detail view. A modal dialog asks for a revocation reason,
 * TOTP verification must pass, and then certutil revokes the certificate on a background thread.
 * The result is written to the audit log, and on success the revoked certificate is stored and the
 * UI is updated. The handler reads the shared _detail fields that hold the currently displayed
 * certificate and copies them into locals before awaiting.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using DGVAdvancedBorders = System.Windows.Forms.DataGridViewAdvancedBorderStyle;
using BorderSty          = System.Windows.Forms.ButtonBorderStyle;


    namespace Lordalin
{
    public partial class MainForm
    {
        /// <summary>
        /// Async void event handler: exceptions from the awaited certutil call are caught in the
        /// try block below. It returns silently unless both a serial and a CA config are set.
        /// </summary>
        private async void BtnRevoke_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_detailSerial) || string.IsNullOrEmpty(_detailCaConfig)) return;

            // The number before the em dash is the reason code passed to certutil, so the display
            // order can differ from the codes. Index 0, "5 — Cessation of Operation", is the
            // default selection.
            string[] reasons = ["5 — Cessation of Operation","6 — Certificate Hold",
                                 "4 — Superseded","3 — Affiliation Changed","2 — CA Compromise",
                                 "1 — Key Compromise","0 — Unspecified"];

            using var form = new Form { Text="Revoke Certificate", Size=new Size(440,240),
                FormBorderStyle=FormBorderStyle.FixedDialog, StartPosition=FormStartPosition.CenterParent,
                MaximizeBox=false, MinimizeBox=false, ShowInTaskbar=false,
                BackColor=Color.FromArgb(240,244,252), Font=new Font("Segoe UI",9f) };
            var lblCert = new Label { Text=$"Revoke certificate for: {_detailCN??_detailSerial}",
                Location=new Point(16,16), Size=new Size(396,20), Font=new Font("Segoe UI",9f,FontStyle.Bold),
                ForeColor=Color.FromArgb(120,20,20) };
            var lblSerial = new Label { Text=$"Serial: {_detailSerial}",
                Location=new Point(16,40), Size=new Size(396,18), ForeColor=Color.FromArgb(60,60,80) };
            var lblR = new Label { Text="Revocation reason:", Location=new Point(16,70), AutoSize=true };
            var cbR  = new ComboBox { Location=new Point(16,90), Size=new Size(396,26),
                DropDownStyle=ComboBoxStyle.DropDownList, Font=new Font("Segoe UI",9f) };
            cbR.Items.AddRange(reasons); cbR.SelectedIndex=0;
            var btnOk = new Button { Text="Revoke", Location=new Point(234,126), Size=new Size(90,28),
                BackColor=Color.FromArgb(160,30,30), ForeColor=Color.White, FlatStyle=FlatStyle.Flat,
                DialogResult=DialogResult.OK };
            btnOk.FlatAppearance.BorderSize=0;
            var btnCa = new Button { Text="Cancel", Location=new Point(332,126), Size=new Size(80,28),
                DialogResult=DialogResult.Cancel };
            // Overrides the 240-pixel height set in the initializer above, so the dialog opens 198
            // pixels tall.
            form.Size = new Size(440,198);
            form.Controls.AddRange([lblCert,lblSerial,lblR,cbR,btnOk,btnCa]);
            // Translation runs after the controls are added, so it reaches their texts. Dark mode
            // is applied afterwards.
            form.AcceptButton=btnOk; form.CancelButton=btnCa; Lang.ApplyTo(form);
            if (_userSettings.DarkMode) ApplyDarkModeWalk(form);
            // Cancel, closing the window or pressing Escape all return here without revoking
            // anything.
            if (form.ShowDialog(this) != DialogResult.OK) return;

            // ── MFA/TOTP verificatie vóór elke revocatie ──────────────────────
            if (VerifyTotp($"Revoke certificate {_detailSerial} on {_detailCaConfig}", "RevokeCertificate") == null)
            {
                // A null result from VerifyTotp stops the action before certutil runs, so no
                // revocation or revocation audit entry happens.
                MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The combo box can still be read because the dialog is only disposed when the method
            // ends.
            var selectedReason = reasons[cbR.SelectedIndex];
            // Example: "2 — CA Compromise" splits at the em dash into "2 ", which trims to "2", so
            // reasonCode is 2. If parsing fails, the code falls back to 0.
            if (!int.TryParse(selectedReason.Split('—')[0].Trim(), out int reasonCode)) reasonCode=0;
            // These locals keep the click-time values, so the background call and the logging are
            // unaffected if the detail fields change during the await.
            var serial   = _detailSerial;
            var caConfig = _detailCaConfig;
            var caName   = _detailCaName    ?? "";
            var requester= _detailRequester ?? "";
            var cn       = _detailCN        ?? "";

            try
            {
                // Revocatie is een blocking certutil-call: buiten de UI-thread draaien
                var (revokeCode, revokeOut) = await Task.Run(() =>
                    ProcessHelper.RunCertutil(["-config", caConfig, "-revoke", serial, reasonCode.ToString()]));
                // Exit code 0 counts as success. The output lines are shown only on failure.
                bool ok = revokeCode == 0;

                // The audit entry is written for both outcomes, before the revoked certificate is
                // stored.
                AuditService.Log("RevokeCertificate", $"Serial={serial}; CA={caName}",
                    $"Requester={requester}; CN={cn}; Reason={selectedReason}; CAConfig={caConfig}", ok);

                // Bewaar ingetrokken certificaat in interne DB
                if (ok && _detailCert != null)
                {
                    // The revoked certificate is stored only on success and only when the full
                    // certificate record is loaded; the search result has no start date, so it is passed empty.
                    AuditService.LogRevokedCert(
                        _detailCert.RequestId, caName, cn, requester,
                        _detailCert.TemplateName, serial, notBefore:"",
                        _detailCert.NotAfter,
                        disposition: _detailCert.Disposition,
                        revocationReason: selectedReason);
                }

                if (ok)
                {
                    _statusLabel.Text=$"Certificate {serial} revoked ({selectedReason}).";
                    if (_detailCert != null)
                        RemoveCertFinderRowIfActiveOnly(_detailCert.CaName, _detailCert.RequestId);
                    MessageBox.Show($"Certificate successfully revoked.\n\nSerial: {serial}\nReason: {selectedReason}",
                        "Certificate Revoked", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Hides the button and clears the serial, so a repeated click exits at the
                    // first check.
                    btnRevoke.Visible=false; btnRevoke.Enabled=false;
                    _detailSerial=null;
                }
                else
                {
                    // Only the first four output lines are joined with spaces, which keeps the
                    // status text and message box short.
                    var errorLines = string.Join(" ", revokeOut.Take(4));
                    _statusLabel.Text=$"Revocation failed: {errorLines}";
                    MessageBox.Show($"Revocation failed:\n{errorLines}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // An exception from certutil or the follow-up steps is logged as a failed
                // revocation with its message, then shown to the user.
                AuditService.Log("RevokeCertificate", $"Serial={_detailSerial}; CA={caName}",
                    $"Exception: {ex.Message}", false);
                ShowError("Revocation failed", ex);
            }
        }
    }
}
