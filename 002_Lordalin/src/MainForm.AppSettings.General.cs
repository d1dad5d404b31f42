using System.Drawing;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // App Settings › Organisation, Doc Template, Email / SMTP and Pending Requests. Their
        // inputs are saved by AppSettingsSectionScope.BtnAppSave_Click (MainForm.LiveDbTiles.cs) and restored by
        // BtnSettingsDiscard_Click (MainForm.SettingsReloadAndUnlock.cs); an edit restarts the autosave timer.

        // Organisation: name and place (AppKv Org*), the logo (AppBlob OrgLogo) with its preview
        // (AppSettingsSectionScope, MainForm.SettingsPaths.cs), and on the right the document-template notice (DocTemplateInfoPanel).
        private Panel BuildAppSettingsOrganisationPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scOrg = pnl;
            int y = 20;
            void Caption(string text) =>
                pnl.Controls.Add(new Label { Text = text, Location = new Point(20, y + 3), Size = new Size(150, 20), Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });
            TextBox Field(string caption, string key)
            {
                Caption(caption);
                var t = new TextBox { Text = AuditService.GetAppKv(key, ""), Location = new Point(176, y), Width = 300, Font = new Font("Segoe UI", 9f) };
                app.WireAutoSaveTextLeave(t);
                pnl.Controls.Add(t);
                y += 34;
                return t;
            }

            app.txtOrgName = txtOrgName = Field(Lang.T("Organisation"), "OrgName");
            app.txtOrgCountry = txtOrgCountry = Field(Lang.T("Country"), "OrgCountry");
            app.txtOrgProvince = txtOrgProvince = Field(Lang.T("Province / State"), "OrgProvince");
            app.txtOrgCity = txtOrgCity = Field(Lang.T("City"), "OrgCity");

            Caption(Lang.T("Logo"));
            app.pbxOrgLogo = new PictureBox { Location = new Point(176, y), Size = new Size(200, 80), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var btnBrowse = MakeButton(Lang.T("Browse…"), 386, Color.FromArgb(25, 55, 130), 100);
            btnBrowse.Top = y;
            btnBrowse.Height = 30;
            btnBrowse.Click += app.OnBrowseOrgLogoClick;
            var btnClear = MakeButton(Lang.T("Clear"), 492, Color.FromArgb(110, 120, 140), 80);
            btnClear.Top = y;
            btnClear.Height = 30;
            btnClear.Click += app.OnClearOrgLogoClick;
            app.lblOrgLogoFile = new Label { Location = new Point(176, y + 86), AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(80, 80, 100) };
            pnl.Controls.AddRange(new Control[] { app.pbxOrgLogo, btnBrowse, btnClear, app.lblOrgLogoFile });
            // The saved logo is staged from its temporary copy; Discard restages MainForm's
            // orgLogoStaged and redraws through refreshOrgLogo.
            app.orgLogoStaged = orgLogoStaged = GetOrgLogoTempPath();
            app.refreshOrgLogo = app.RefreshOrgLogoPreview;
            refreshOrgLogo = () => { app.orgLogoStaged = orgLogoStaged; app.RefreshOrgLogoPreview(); };
            app.RefreshOrgLogoPreview();

            var info = new DocTemplateInfoPanel
            {
                scope = app,
                pnlDocIcon = new Panel { Location = new Point(520, 60), Size = new Size(420, 360), BackColor = Color.FromArgb(245, 248, 254), BorderStyle = BorderStyle.FixedSingle },
                lblDocInfoStatus = new Label { Location = new Point(16, 12), AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) },
                lblDocInfoBody = new Label { Location = new Point(16, 44), Size = new Size(388, 300), Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(50, 60, 80) }
            };
            info.pnlDocIcon.Controls.Add(info.lblDocInfoStatus);
            info.pnlDocIcon.Controls.Add(info.lblDocInfoBody);
            pnl.Controls.Add(info.pnlDocIcon);
            pnl.Resize += info.OnOrgResize;
            pnl.VisibleChanged += info.OnOrgVisibleChanged;
            return pnl;
        }

        // Doc Template: a .docx staged with Browse (saved as AppBlob DocTemplate by Save & Apply)
        // and a mock cover page with the template's logo and company name (MainForm.Lifecycle.cs).
        private Panel BuildAppSettingsDocTemplatePage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scDocTemplate = pnl;
            pnl.Controls.Add(new Label { Text = Lang.T("Document template (.docx)"), Location = new Point(20, 20), AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });
            var btnBrowse = MakeButton(Lang.T("Browse…"), 20, Color.FromArgb(25, 55, 130), 100);
            btnBrowse.Top = 50;
            btnBrowse.Height = 30;
            btnBrowse.Click += app.BtnDtBrowse_Click;
            var btnClear = MakeButton(Lang.T("Clear"), 126, Color.FromArgb(110, 120, 140), 80);
            btnClear.Top = 50;
            btnClear.Height = 30;
            btnClear.Click += app.BtnDtClear_Click;
            app.lblDtFile.Location = new Point(20, 92);
            app.lblDtFile.Font = new Font("Segoe UI", 9f);
            pnl.Controls.AddRange(new Control[] { btnBrowse, btnClear, app.lblDtFile });
            var link = new DocTemplateInfoPanel { scope = app, dtBrowse = btnBrowse, dtClear = btnClear, lnkTemplateSettings = new LinkLabel { Text = Lang.T("Template Settings…"), AutoSize = true, Font = new Font("Segoe UI", 9f) } };
            link.lnkTemplateSettings.LinkClicked += app.OnTemplateSettingsLinkClicked;
            btnClear.Resize += link.OnLinkAnchorResize;
            btnClear.VisibleChanged += link.OnLinkAnchorVisibleChanged;
            pnl.Controls.Add(link.lnkTemplateSettings);
            link.OnLinkAnchorShown(btnClear, EventArgs.Empty);

            app.pnlDtMock.Size = new Size(400, 500);
            app.picMockLogo.Location = new Point(16, 16);
            app.picMockLogo.Paint += app.PicMockLogo_Paint;
            app.lblMockCustomer.Location = new Point(16, 88);
            app.pnlMockBody.Location = new Point(16, 124);
            app.pnlMockBody.Size = new Size(368, 360);
            app.pnlMockBody.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            app.Add(Lang.T("Introduction"), new[] { Lang.T("Scope and objectives"), Lang.T("PKI overview") });
            app.Add(Lang.T("Executive Summary"), new[] { Lang.T("Key findings"), Lang.T("Recommendations") });
            app.pnlDtMock.Controls.AddRange(new Control[] { app.picMockLogo, app.lblMockCustomer, app.pnlMockBody });
            pnl.Controls.Add(app.pnlDtMock);
            pnl.Resize += app.OnScDocTemplateResize;
            // The saved template is staged from its temporary copy, as the logo is.
            app.docTemplateStaged = GetAppBlobTempPath("DocTemplate");
            app.RefreshDtPreview();
            return pnl;
        }

        // Email / SMTP: MainForm's _cmbSmtpMode/_txtSmtp*/_chkSmtpTls/_txtPkiTeamEmail/_txtCcCertActions
        // with the captions of PreferencesScope; SmtpControls (MainForm.SmtpAndGroupsSettings.cs) lays the rows out by
        // mode and sends the test mail.
        private Panel BuildAppSettingsEmailPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            var prefs = new PreferencesScope { outerScope = new SettingsSectionScope { formScope = app.gjy.gcc } };
            var smtp = new SmtpControls { preferences = prefs };
            Label Caption(string text)
            {
                var l = new Label { Text = text, Size = new Size(190, 20), Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) };
                pnl.Controls.Add(l);
                return l;
            }
            TextBox Box(string text, int width)
            {
                var t = new TextBox { Text = text, Width = width, Font = new Font("Segoe UI", 9f) };
                app.WireAutoSaveTextLeave(t);
                pnl.Controls.Add(t);
                return t;
            }

            pnl.Controls.Add(new Label { Text = Lang.T("Email / SMTP"), Location = new Point(20, 16), AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });
            app.lblMode = prefs.lblMode = Caption(Lang.T("SMTP mode:"));
            _cmbSmtpMode = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
            _cmbSmtpMode.Items.AddRange(new object[] { Lang.T("None (no email)"), Lang.T("Relay"), Lang.T("Authenticated"), Lang.T("App Password (M365)") });
            _cmbSmtpMode.SelectedIndex = _userSettings.SmtpMode switch { "Relay" => 1, "Authenticated" => 2, "AppPassword" => 3, _ => 0 };
            pnl.Controls.Add(_cmbSmtpMode);
            app.lblFrom = prefs.lblFrom = Caption(Lang.T("From address:"));
            _txtSmtpFrom = Box(_userSettings.SmtpFrom, 300);
            app.lblServer = prefs.lblServer = Caption(Lang.T("SMTP server:"));
            _txtSmtpServer = Box(_userSettings.SmtpServer, 300);
            app.lblPort = prefs.lblPort = Caption(Lang.T("Port:"));
            _txtSmtpPort = Box(_userSettings.SmtpPort.ToString(), 80);
            _lblSmtpM365Info = new Label { Text = "smtp.office365.com : 587 (STARTTLS)", AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 100, 130) };
            pnl.Controls.Add(_lblSmtpM365Info);
            app.lblUser = prefs.lblUser = Caption(Lang.T("SMTP user:"));
            _txtSmtpUser = Box(_userSettings.SmtpUser, 300);
            _lblSmtpPass = Caption(Lang.T("Password:"));
            _txtSmtpPassword = Box(_userSettings.SmtpPassword, 300);
            _txtSmtpPassword.UseSystemPasswordChar = true;
            _chkSmtpTls = new CheckBox { Text = Lang.T("Use TLS (STARTTLS)"), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = _userSettings.SmtpUseTls };
            app.WireAutoSaveCheck(_chkSmtpTls);
            pnl.Controls.Add(_chkSmtpTls);
            app.lblPkiTeam = prefs.lblPkiTeam = Caption(Lang.T("PKI team email:"));
            _txtPkiTeamEmail = Box(_userSettings.PkiTeamEmail, 300);
            app.lblCcCert = prefs.lblCcCert = Caption(Lang.T("CC on certificate actions:"));
            _txtCcCertActions = Box(_userSettings.CcCertActions, 420);

            smtp.lblNoEmailWarn = new Label { Text = Lang.T("⚠  Email is off: no approval, decline or alert mail is sent."), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(160, 90, 0) };
            smtp.lblSubject = Caption(Lang.T("Test subject:"));
            smtp.txtSubject = new TextBox { Width = 280, Font = new Font("Segoe UI", 9f) };
            smtp.chkCustomSubject = new CheckBox { Text = Lang.T("Custom subject"), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            smtp.chkCustomSubject.CheckedChanged += smtp.CustomSubjectChanged;
            smtp.CustomSubjectChanged(smtp.chkCustomSubject, EventArgs.Empty);
            smtp.btnTestEmail = MakeButton(Lang.T("Send Test"), 220, Color.FromArgb(25, 55, 130), 140);
            smtp.btnTestEmail.Height = 30;
            smtp.btnTestEmail.Click += smtp.BtnTestEmail_Click;
            smtp.lblTestEmailStatus = new Label { AutoSize = true, Font = new Font("Segoe UI", 9f) };
            pnl.Controls.AddRange(new Control[] { smtp.lblNoEmailWarn, smtp.txtSubject, smtp.chkCustomSubject, smtp.btnTestEmail, smtp.lblTestEmailStatus });

            smtp.LayoutSmtpControls();
            _cmbSmtpMode.SelectedIndexChanged += smtp.CmbSmtpMode_SelectedIndexChanged;
            app.WireAutoSaveCombo(_cmbSmtpMode);
            return pnl;
        }

        // Pending Requests: the authorized domains, the OU pattern and the subject field that
        // carries the ticket number (UserSettings).
        private Panel BuildAppSettingsPendingRequestsPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            void Caption(string text, int top) =>
                pnl.Controls.Add(new Label { Text = text, Location = new Point(20, top + 3), Size = new Size(190, 20), Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });

            Caption(Lang.T("Authorized domains:"), 20);
            _txtDomains = new TextBox { Text = string.Join("\r\n", _userSettings.AuthorizedDomains), Location = new Point(220, 20), Size = new Size(320, 120), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 9f) };
            Caption(Lang.T("OU pattern:"), 152);
            _txtOuPattern = new TextBox { Text = _userSettings.PendingOuPattern, Location = new Point(220, 152), Width = 320, Font = new Font("Segoe UI", 9f) };
            Caption(Lang.T("Ticket number field:"), 188);
            _cmbRitmSubjectField = new ComboBox { Location = new Point(220, 188), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
            _cmbRitmSubjectField.Items.AddRange(new object[] { "OU", "O", "L", "ST", "C", "E", "DC" });
            _cmbRitmSubjectField.SelectedIndex = _userSettings.RitmSubjectField.ToUpperInvariant() switch
                { "O" => 1, "L" => 2, "ST" => 3, "C" => 4, "E" => 5, "DC" => 6, _ => 0 };
            pnl.Controls.AddRange(new Control[] { _txtDomains, _txtOuPattern, _cmbRitmSubjectField });
            app.WireAutoSaveTextLeave(_txtDomains);
            app.WireAutoSaveTextLeave(_txtOuPattern);
            app.WireAutoSaveCombo(_cmbRitmSubjectField);
            return pnl;
        }
    }
}
