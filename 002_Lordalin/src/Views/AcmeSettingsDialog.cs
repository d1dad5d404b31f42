using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin.Views
{
    /// <summary>
    /// ACME connector settings, the counterpart of <see cref="AcmeRemoveDialog"/>: the values the
    /// connector reads from AppKv (enabled, template, gMSA, port, certificate validity, restricted
    /// mode, change-ticket stamping) and, on demand, the deployment steps of
    /// <see cref="AcmeProvisioningService"/> (gMSA, template, firewall rule, service). Saving writes
    /// through <see cref="UserSettings.Save"/>; steps that write to AD go through the OTP check.
    /// </summary>
    internal sealed class AcmeSettingsDialog : Form
    {
        private readonly UserSettings _s;
        private readonly bool _darkMode;
        private readonly Func<string, string, string?>? _verifyTotp;

        private readonly CheckBox _chkEnabled = new() { Text = "Enable the ACME connector", AutoSize = true };
        private readonly TextBox _txtTemplate = new() { Width = 300 };
        private readonly TextBox _txtGmsa = new() { Width = 300 };
        private readonly NumericUpDown _nudPort = new() { Minimum = 1, Maximum = 65535, Width = 90 };
        private readonly NumericUpDown _nudValidity = new() { Minimum = 1, Maximum = 364, Width = 90 };
        private readonly CheckBox _chkRestricted = new() { Text = "Restricted mode (clients need an external account key)", AutoSize = true };
        private readonly CheckBox _chkStamp = new() { Text = "Stamp a change ticket on issued requests", AutoSize = true };
        private readonly TextBox _txtStaticTicket = new() { Width = 300 };

        private readonly CheckBox _chkCreateGmsa = new() { Text = "Create the gMSA in AD", AutoSize = true };
        private readonly CheckBox _chkInstallGmsa = new() { Text = "Install the gMSA on this host and grant it logon as a service", AutoSize = true };
        private readonly CheckBox _chkCreateTemplate = new() { Text = "Create the issuing template in AD", AutoSize = true };
        private readonly CheckBox _chkPublish = new() { Text = "Publish the template on:", AutoSize = true };
        private readonly CheckedListBox _clbCas = new() { Width = 380, Height = 70, CheckOnClick = true, IntegralHeight = false };
        private readonly CheckBox _chkFirewall = new() { Text = "Open the Windows Firewall for the port", AutoSize = true };
        private readonly CheckBox _chkService = new() { Text = "Install and start the connector service", AutoSize = true };

        public AcmeSettingsDialog(UserSettings s, IEnumerable<string> caNames, bool darkMode, Func<string, string, string?>? verifyTotp)
        {
            _s = s ?? throw new ArgumentNullException(nameof(s));
            _darkMode = darkMode;
            _verifyTotp = verifyTotp;

            Text = "ACME connector settings";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowIcon = false; ShowInTaskbar = false;
            BackColor = Color.White; Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(600, 640);

            _chkEnabled.Checked = s.AcmeEnabled;
            _txtTemplate.Text = s.AcmeTemplate ?? "";
            _txtGmsa.Text = s.AcmeGmsa ?? "";
            _nudPort.Value = Math.Max(1, Math.Min(65535, s.AcmeDirectoryPort));
            _nudValidity.Value = AcmeIssuancePolicy.ClampValidityDays(s.AcmeCertValidityDays);
            _chkRestricted.Checked = s.AcmeRestrictedMode;
            _chkStamp.Checked = s.AcmeStampChangeTicket;
            _txtStaticTicket.Text = s.AcmeStaticChangeTicket ?? "";
            // Blank names are dropped and case-only duplicates merged, as in the removal dialog.
            foreach (string n in (caNames ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
                _clbCas.Items.Add(n);
            _chkPublish.CheckedChanged += (_, __) => _clbCas.Enabled = _chkPublish.Checked;
            _clbCas.Enabled = false;
            _chkStamp.CheckedChanged += (_, __) => _txtStaticTicket.Enabled = _chkStamp.Checked;
            _txtStaticTicket.Enabled = _chkStamp.Checked;

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, AutoScroll = true };
            int y = 14;
            void Section(string title)
            {
                content.Controls.Add(new Label { Text = title, Location = new Point(16, y), AutoSize = true,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = AcmeUi.HeaderBlue });
                y += 28;
            }
            void Row(string caption, Control c)
            {
                content.Controls.Add(new Label { Text = caption, Location = new Point(16, y + 3), Size = new Size(170, 20) });
                c.Location = new Point(190, y);
                content.Controls.Add(c);
                y += 32;
            }
            void Check(Control c, int x = 16)
            {
                c.Location = new Point(x, y);
                content.Controls.Add(c);
                y += 26;
            }

            Section("Connector");
            Check(_chkEnabled);
            Row("Issuing template:", _txtTemplate);
            Row("Service account (gMSA):", _txtGmsa);
            Row("Directory port:", _nudPort);
            Row("Certificate validity (days):", _nudValidity);
            Check(_chkRestricted);
            Check(_chkStamp);
            Row("Fixed change ticket:", _txtStaticTicket);

            y += 6;
            Section("Deploy now (optional)");
            Check(_chkCreateGmsa);
            Check(_chkInstallGmsa);
            Check(_chkCreateTemplate);
            Check(_chkPublish);
            _clbCas.Location = new Point(34, y); content.Controls.Add(_clbCas); y += _clbCas.Height + 8;
            Check(_chkFirewall);
            Check(_chkService);
            content.Controls.Add(new Label
            {
                Text = "Creating the gMSA or the template and publishing it are AD writes and are OTP-gated; installing the gMSA, the firewall rule and the service change this host and need local admin.",
                Location = new Point(16, y), Size = new Size(550, 34), ForeColor = AcmeUi.HintGray, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic)
            });

            var ok = new Button { Text = "Save", Width = 110, Height = 30 };
            var cancel = new Button { Text = "Cancel", Width = 96, Height = 30, DialogResult = DialogResult.Cancel };
            AcmeUi.StyleBtn(ok, AcmeUi.HeaderBlue);
            AcmeUi.StyleBtn(cancel, Color.FromArgb(120, 120, 120));
            var bot = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(245, 247, 252) };
            cancel.Location = new Point(ClientSize.Width - cancel.Width - 16, 11);
            ok.Location = new Point(cancel.Left - ok.Width - 8, 11);
            bot.Controls.AddRange(new Control[] { ok, cancel });
            ok.Click += (_, __) => { if (SaveAndDeploy()) { DialogResult = DialogResult.OK; Close(); } };

            Controls.Add(content);
            Controls.Add(bot);
            AcceptButton = ok; CancelButton = cancel;
            if (darkMode) MainForm.ApplyDarkModeWalk(this);
        }

        /// <summary>
        /// Saves the settings, then runs the ticked deployment steps. Returns false (the dialog
        /// stays open) when a ticked step lacks its name, elevation or the OTP check.
        /// </summary>
        private bool SaveAndDeploy()
        {
            string tmpl = _txtTemplate.Text.Trim();
            string gmsa = _txtGmsa.Text.Trim();
            var req = new AcmeProvisioningService.Request
            {
                GmsaName = gmsa,
                CreateGmsa = _chkCreateGmsa.Checked,
                InstallGmsa = _chkInstallGmsa.Checked,
                GrantLogon = _chkInstallGmsa.Checked,
                TemplateName = tmpl,
                CreateTemplate = _chkCreateTemplate.Checked,
                PublishTemplate = _chkPublish.Checked,
                PublishCaNames = _clbCas.CheckedItems.Cast<object?>().Select(o => o?.ToString() ?? "").Where(t => t.Length > 0).ToList(),
                DirectoryPort = (int)_nudPort.Value,
                FirewallRule = _chkFirewall.Checked,
                InstallService = _chkService.Checked,
                CertValidityDays = (int)_nudValidity.Value,
            };
            bool anyStep = req.CreateGmsa || req.InstallGmsa || req.CreateTemplate || req.PublishTemplate || req.FirewallRule || req.InstallService;

            if ((req.CreateTemplate || req.PublishTemplate) && tmpl.Length == 0)
            { AcmeUi.ShowStyledInfo(this, _darkMode, "Missing template", "Enter the issuing template name first."); return false; }
            if ((req.CreateGmsa || req.InstallGmsa || req.InstallService) && gmsa.Length == 0)
            { AcmeUi.ShowStyledInfo(this, _darkMode, "Missing service account", "Enter the gMSA the connector runs as first."); return false; }
            if (req.PublishTemplate && req.PublishCaNames.Count == 0)
            { AcmeUi.ShowStyledInfo(this, _darkMode, "No CAs selected", "Tick at least one CA to publish the template on."); return false; }
            if (req.RequiresAdmin && !AppSettings.IsRunningAsAdmin())
            { AcmeUi.ShowStyledInfo(this, _darkMode, "Administrator required", "Installing the gMSA, the firewall rule and the service modify this host and require elevation.\n\nRestart Lordalin as Administrator, or untick those steps."); return false; }
            if (req.RequiresOtp && _verifyTotp is not null)
            {
                string action = req.CreateTemplate || req.PublishTemplate ? "CreateCertificateTemplate" : "CreateAcmeGmsa";
                if (_verifyTotp("ACME service deployment (AD writes)", action) is null) return false;
            }

            _s.AcmeEnabled = _chkEnabled.Checked;
            _s.AcmeTemplate = tmpl;
            _s.AcmeGmsa = gmsa;
            _s.AcmeDirectoryPort = (int)_nudPort.Value;
            _s.AcmeCertValidityDays = AcmeIssuancePolicy.ClampValidityDays((int)_nudValidity.Value);
            _s.AcmeRestrictedMode = _chkRestricted.Checked;
            _s.AcmeStampChangeTicket = _chkStamp.Checked;
            _s.AcmeStaticChangeTicket = _txtStaticTicket.Text.Trim();
            try { _s.Save(); }
            catch (Exception ex)
            { AcmeUi.ShowStyledInfo(this, _darkMode, "Save failed", "The ACME settings could not be saved:\n\n" + ex.Message); return false; }
            AuditService.Log("SaveAcmeSettings", "ACME",
                $"Enabled={_s.AcmeEnabled}; Template={tmpl}; Gmsa={gmsa}; Port={_s.AcmeDirectoryPort}; ValidityDays={_s.AcmeCertValidityDays}; Restricted={_s.AcmeRestrictedMode}", true);

            if (anyStep)
                AcmeUi.RunActionsWithProgress(this, _darkMode, "Deploy ACME service", "Deployment",
                    p => AcmeProvisioningService.Run(req, p),
                    r => (r.Ok, r.Title, r.Message));
            return true;
        }
    }
}
