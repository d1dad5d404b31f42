/*
 * Handles the security settings controls: PIN bypass, CA service restart permission, the QR
 * placeholder and copying the manual key. The PIN bypass goes into _settings and is saved at once.
 * The CA restart flag goes to AuditService's key-value store and is audited. owner links to the
 * settings page context, which supplies the dialog owner and the settings.
 */
using System;
using System.Windows.Forms;
using Lordalin.Models;
using System.Drawing;
using System.Linq;
using DrawingPoint = System.Drawing.Point;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed partial class SecuritySettingsContext
        {
            public CheckBox chkBypassPin = null!; public CheckBox chkAllowCaRestart = null!; public PictureBox picQr = null!;
            public Label lblManualKeyVal = null!; public ListBox lstTotpUsers = null!; public Button btnRemoveTotp = null!;
            public Label lblManualIssuerVal = null!; public TextBox txtTestCode = null!; public TextBox txtTotpUser = null!;
            public string? pendingTotpUser; public string? pendingTotpSecret; public Panel pnlManual = null!;
            public AppSettingsPageContext owner = null!;
            internal void OnBypassPinChanged(object? sender, EventArgs e)
            {
                // Turning the bypass on needs confirmation, with No as the default button.
                // Declining unchecks the box and returns without saving. Turning the bypass off
                // saves with no prompt.
                if (chkBypassPin.Checked)
                {
                    var warn = MessageBox.Show(owner.pageContext.gjy.gcc.fzg, Lordalin.Helpers.Lang.T(
                        "⚠  Disabling PIN verification removes all protection from sensitive operations.\n\n" +
                        "This may allow unauthorized manipulation of assessment results and the PKI environment.\n\n" +
                        "Are you sure you want to remove the PIN requirement?"), Lordalin.Helpers.Lang.T("Security Warning"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (warn != DialogResult.Yes) { chkBypassPin.Checked = false; return; }
                }
                owner.pageContext.gjy.gcc.fzg._settings.BypassPinRequirement = chkBypassPin.Checked;
                owner.pageContext.gjy.gcc.fzg._settings.Save();
            }
            /// <summary>
            /// Stored as "1" or "0", and each change is logged as a successful setting change.
            /// </summary>
            internal void OnAllowCaRestartChanged(object? sender, EventArgs e) { Lordalin.Services.AuditService.SetAppKv("AllowCaServiceRestart", chkAllowCaRestart.Checked ? "1" : "0"); Lordalin.Services.AuditService.Log("SettingChanged", "AllowCaServiceRestart", chkAllowCaRestart.Checked ? "enabled" : "disabled", true); }
            internal void OnQrPaint(object? sender, PaintEventArgs e)
            {
                // The placeholder is drawn only while no QR image is set.
                if (picQr.Image != null) return;
                e.Graphics.Clear(Color.White);
                using var brush = new SolidBrush(Color.FromArgb(170, 180, 200));
                using var font = new Font("Segoe UI", 28f, FontStyle.Bold);
                var sz = e.Graphics.MeasureString("QR", font);
                // Centers the text in the box; for example, a 200-wide box and text 60 wide puts
                // it at x = 70.
                e.Graphics.DrawString("QR", font, brush, (picQr.Width - sz.Width) / 2, (picQr.Height - sz.Height) / 2);
            }
            /// <summary>
            /// An empty key label is skipped, so nothing is copied until a key is shown.
            /// </summary>
            internal void OnCopyManualKey(object? sender, EventArgs e) { if (lblManualKeyVal.Text.Length > 0) owner.pageContext.gjy.gcc.fzg.TryCopyToClipboard(lblManualKeyVal.Text, false); }
        }
    }
}
