using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // App Settings › PKI Groups, Events to Track, Configs (Foreign Forests, Template Settings, Cert Expiry, References, ACME Connector) and Assessments.

        private static Label PageLabel(string text, int x, int y, bool bold = false) =>
            new Label { Text = text, Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", bold ? 10.5f : 9f, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = Color.FromArgb(30, 60, 120) };

        // PKI Groups: the group search (name filter or OU), the list whose ticks mark the groups the
        // assessment treats as authorised, and the selected group's member filter rules. Its
        // handlers are GroupPermControls (MainForm.SmtpAndGroupsSettings.cs, MainForm.GroupPermHandlers.cs) and SettingsTabScope (MainForm.HandlerScopes.cs).
        private Panel BuildAppSettingsPkiGroupsPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scGroups = pnl;
            var g = new GroupPermControls { appSection = app, ruleRows = new List<Panel>() };
            var (mode, value) = AppSettings.LoadPkiGroupSearch();

            g.radFilter = new RadioButton { Text = Lang.T("Name filter"), Location = new Point(20, 18), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = mode != "OU" };
            g.txtGrpFilter = new TextBox { Location = new Point(130, 16), Width = 300, Font = new Font("Segoe UI", 9f), Text = mode != "OU" ? value : "" };
            g.lblGrpFilterHint = PageLabel(Lang.T("e.g. PKI*"), 440, 19);
            g.radOu = new RadioButton { Text = Lang.T("OU"), Location = new Point(20, 50), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = mode == "OU" };
            g.txtGrpOu = new TextBox { Location = new Point(130, 48), Width = 300, Font = new Font("Segoe UI", 9f), Text = mode == "OU" ? value : "" };
            g.lblGrpOuHint = PageLabel(Lang.T("e.g. OU=PKI,DC=corp,DC=example"), 440, 51);
            g.btnFindGroups = MakeButton(Lang.T("  🔍  Find Groups"), 640, Color.FromArgb(25, 55, 130), 150);
            g.btnFindGroups.Top = 14;
            g.btnFindGroups.Height = 28;
            g.btnBrowseGrpOu = MakeButton(Lang.T("  📁  Browse OU…"), 640, Color.FromArgb(25, 55, 130), 150);
            g.btnBrowseGrpOu.Top = 46;
            g.btnBrowseGrpOu.Height = 28;
            g.lblGrpStatus = PageLabel("", 20, 82);
            g.radFilter.CheckedChanged += g.GrpFilterRadio_CheckedChanged;
            g.radOu.CheckedChanged += g.GrpOuRadio_CheckedChanged;
            g.txtGrpFilter.TextChanged += g.GrpFilterText_Changed;
            g.txtGrpOu.TextChanged += g.GrpOuText_Changed;
            g.btnFindGroups.Click += g.BtnFindGroups_Click;
            g.btnBrowseGrpOu.Click += g.BtnBrowseGrpOu_Click;
            g.GrpHintVisibility_Changed();

            // The selected group's configuration: member type and filter rules.
            g.lblConfigFor = PageLabel("", 20, 110, true);
            var lblMember = PageLabel(Lang.T("Member type:"), 20, 143);
            g.cmbMemberType = new ComboBox { Location = new Point(120, 140), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
            g.cmbMemberType.Items.AddRange(new object[] { "Any", "User", "Computer" });
            g.cmbMemberType.SelectedIndex = 0;
            var btnAddRule = MakeButton(Lang.T("+ Add Rule"), 280, Color.FromArgb(25, 55, 130), 110);
            btnAddRule.Top = 138;
            btnAddRule.Height = 28;
            var btnSaveConfig = MakeButton(Lang.T("Save Configuration"), 400, Color.FromArgb(30, 110, 40), 150);
            btnSaveConfig.Top = 138;
            btnSaveConfig.Height = 28;
            var btnClearConfig = MakeButton(Lang.T("Clear"), 560, Color.FromArgb(110, 120, 140), 80);
            btnClearConfig.Top = 138;
            btnClearConfig.Height = 28;
            g.lblConfigStatus = PageLabel("", 650, 143);
            g.pnlRules = new Panel { Location = new Point(20, 174), Size = new Size(860, 130), AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            btnAddRule.Click += g.BuildRuleRow_Click;
            btnSaveConfig.Click += g.BtnSaveConfig_Click;
            btnClearConfig.Click += g.BtnClearConfig_Click;
            g.configControls = new Control[] { g.lblConfigFor, lblMember, g.cmbMemberType, btnAddRule, btnSaveConfig, btnClearConfig, g.lblConfigStatus, g.pnlRules };
            g.SetGroupConfigState(false);

            // The groups: the first column's tick marks a group for the assessment's risk rules.
            g.listTop = 316;
            _lstPkiGroups = new ListView { Location = new Point(20, g.listTop), Size = new Size(860, 200), View = View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = false, HideSelection = false, Font = new Font("Segoe UI", 9f) };
            _lstPkiGroups.Columns.Add("", 30);
            _lstPkiGroups.Columns.Add(Lang.T("Group"), 200);
            _lstPkiGroups.Columns.Add(Lang.T("Description"), 300);
            _lstPkiGroups.Columns.Add(Lang.T("Distinguished Name"), 320);
            RefreshPkiGroupsList();
            _lstPkiGroups.ItemCheck += app.gjy.gcc.OnPkiGroupItemCheck;
            _lstPkiGroups.SelectedIndexChanged += g.GroupsList_SelectedIndexChanged;
            g.lblGroupsHint = new Label { Text = Lang.T("Ticked groups are treated as authorised by the assessment; select a group to edit its member filter rules."), Location = new Point(20, 530), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 100, 130) };
            g.btnRemoveGroups = MakeButton(Lang.T("🗑  Remove Checked"), 20, Color.FromArgb(160, 40, 40), 160);
            g.btnRemoveGroups.Height = 28;
            g.btnSelectAllGroups = MakeButton(Lang.T("Check / Uncheck All"), 192, Color.FromArgb(25, 55, 130), 160);
            g.btnSelectAllGroups.Height = 28;
            g.btnRemoveGroups.Click += app.gjy.gcc.OnRemovePkiGroupsClick;
            g.btnSelectAllGroups.Click += app.gjy.gcc.OnTogglePkiGroupsClick;

            pnl.Controls.AddRange(new Control[] { g.radFilter, g.txtGrpFilter, g.lblGrpFilterHint, g.radOu, g.txtGrpOu, g.lblGrpOuHint, g.btnFindGroups, g.btnBrowseGrpOu, g.lblGrpStatus });
            pnl.Controls.AddRange(g.configControls);
            pnl.Controls.AddRange(new Control[] { _lstPkiGroups, g.lblGroupsHint, g.btnRemoveGroups, g.btnSelectAllGroups });
            pnl.HandleCreated += g.ScGroups_HandleCreated;
            pnl.Resize += g.ScGroups_Resize;
            // Groups seeded or added elsewhere show when the page opens.
            pnl.VisibleChanged += (_, _) => { if (pnl.Visible) RefreshPkiGroupsList(); };
            return pnl;
        }

        // Events to Track: the CA, logon and remote PowerShell events Health View's CA events show,
        // the logon types kept, and whether Lordalin's own actions are shown. EventTrackingPage
        // (MainForm.SettingsPageTypes.cs) saves every change.
        private Panel BuildAppSettingsEventsToTrackPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scEventsToTrack = pnl;
            var ev = new EventTrackingPage { appSettingsSection = app, ey = 60 };
            ev.chkShowLordalinEvents = new CheckBox { Text = Lang.T("Show events caused by Lordalin's own actions"), Location = new Point(20, 20), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = AuditService.GetAppKv("ShowLordalinEvents", "0") == "1" };
            ev.chkShowLordalinEvents.CheckedChanged += ev.OnShowLordalinEventsChanged;
            var btnSave = MakeButton(Lang.T("💾  Save"), 420, Color.FromArgb(25, 55, 130), 100);
            btnSave.Top = 16;
            btnSave.Height = 28;
            btnSave.Click += ev.OnSaveClicked;
            ev.lblEventsSaved = PageLabel("", 530, 22);

            ev.tabEvt = new TabControl { Location = new Point(20, ev.ey), Size = new Size(600, 400), DrawMode = TabDrawMode.OwnerDrawFixed, Font = new Font("Segoe UI", 9f) };
            foreach (var (category, title) in new[] { ("CA", "CA"), ("Logon", "Logon"), ("RemotePS", "Remote PowerShell") })
            {
                var tab = new TabPage(Lang.T(title)) { BackColor = Color.White, AutoScroll = true };
                ev.AddEventCheckboxes(tab, category);
                ev.tabEvt.TabPages.Add(tab);
                if (category == "Logon") ev.tabLogon = tab;
            }
            foreach (var (_, box) in ev.checkboxes) box.CheckedChanged += ev.OnEventCheckChanged;
            ev.tabEvt.DrawItem += ev.OnEventTabDrawItem;
            ev.tabEvt.SelectedIndexChanged += ev.OnEventTabSelected;

            // Logon types kept for 4624/4625 (none ticked keeps all), shown with the Logon tab.
            ev.pnlLogonTypes = new Panel { Location = new Point(640, ev.ey), Size = new Size(300, 300), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Visible = false };
            ev.pnlLogonTypes.Controls.Add(PageLabel(Lang.T("Logon types (4624 / 4625)"), 10, 8, true));
            var tracked = AuditService.GetAppKv("TrackedLogonTypes", "").Split(',').Select(s => s.Trim()).ToHashSet();
            int y = 40;
            foreach (var (type, name) in new[] { (2, "Interactive"), (3, "Network"), (4, "Batch"), (5, "Service"), (7, "Unlock"), (8, "NetworkCleartext"), (9, "NewCredentials"), (10, "RemoteInteractive"), (11, "CachedInteractive") })
            {
                var box = new CheckBox { Text = $"{type}  {name}", Location = new Point(10, y), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = tracked.Contains(type.ToString()) };
                box.CheckedChanged += ev.OnLogonTypeCheckChanged;
                ev.pnlLogonTypes.Controls.Add(box);
                ev.lgnCheckboxes.Add((type, box));
                y += 24;
            }

            pnl.Controls.AddRange(new Control[] { ev.chkShowLordalinEvents, btnSave, ev.lblEventsSaved, ev.tabEvt, ev.pnlLogonTypes });
            pnl.Resize += ev.OnEventTabsResize;
            pnl.Resize += ev.OnLogonTypesResize;
            pnl.VisibleChanged += ev.OnEventTabsLayoutChanged;
            pnl.VisibleChanged += ev.OnLogonTypesLayoutChanged;
            return pnl;
        }

        // Foreign Forests: the forests the assessment's "Scan Foreign Forests" includes; test,
        // save and remove run through the handlers of MainForm.Pages.PrivilegedAccess.cs.
        private Panel BuildAppSettingsForeignForestsPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            pnl.Controls.Add(PageLabel(Lang.T("Forest Root DNS:"), 20, 23));
            pnl.Controls.Add(PageLabel(Lang.T("Username:"), 20, 57));
            pnl.Controls.Add(PageLabel(Lang.T("Password:"), 20, 91));
            txtFfDns.Location = new Point(150, 20);
            txtFfUser.Location = new Point(150, 54);
            txtFfPwd.Location = new Point(150, 88);
            foreach (var t in new[] { txtFfDns, txtFfUser, txtFfPwd })
            {
                t.Width = 300;
                t.Font = new Font("Segoe UI", 9f);
            }
            pnl.Controls.Add(PageLabel(Lang.T("Leave username and password blank to use the trust."), 460, 57));
            var btnTest = MakeButton(Lang.T("Test Connection"), 150, Color.FromArgb(25, 55, 130), 140);
            var btnSave = MakeButton(Lang.T("Add / Update"), 300, Color.FromArgb(30, 110, 40), 120);
            var btnRemove = MakeButton(Lang.T("Remove Selected"), 430, Color.FromArgb(160, 40, 40), 140);
            foreach (var b in new[] { btnTest, btnSave, btnRemove })
            {
                b.Top = 124;
                b.Height = 28;
            }
            btnTest.Click += BtnFfTest_Click;
            btnSave.Click += BtnFfSave_Click;
            btnRemove.Click += BtnFfRemove_Click;
            lblFfStatus.Location = new Point(20, 164);
            lblFfStatus.Font = new Font("Segoe UI", 9f);
            lvForeignForests.Location = new Point(20, 194);
            lvForeignForests.Size = new Size(860, 300);
            lvForeignForests.Font = new Font("Segoe UI", 9f);
            lvForeignForests.Columns.Add(Lang.T("Forest Root DNS"), 260);
            lvForeignForests.Columns.Add(Lang.T("Username"), 220);
            lvForeignForests.Columns.Add(Lang.T("Auth"), 140);
            lvForeignForests.Columns.Add(Lang.T("Added (UTC)"), 200);
            lvForeignForests.SelectedIndexChanged += LvForeignForests_SelectedIndexChanged;
            RefreshForeignForestList();
            pnl.Controls.AddRange(new Control[] { txtFfDns, txtFfUser, txtFfPwd, btnTest, btnSave, btnRemove, lblFfStatus, lvForeignForests });
            return pnl;
        }

        // Template Settings: the document styles (fonts, sizes, colours, margins) kept as TplSet_*
        // values; Auto-detect reads them from the Organisation page's Word template.
        private Panel BuildAppSettingsTemplateSettingsPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scTemplateSettings = pnl;
            var tpl = new TemplateSettingsFields { scope = app, fields = new List<(string, string, TextBox)>() };
            int y = 20;
            foreach (var (key, label) in new[]
            {
                ("BodyFont", "Body font"), ("BodyPointSize", "Body size (pt)"),
                ("Heading1Font", "Heading 1 font"), ("Heading1PointSize", "Heading 1 size (pt)"), ("Heading1ColorHex", "Heading 1 colour (hex)"),
                ("Heading2Font", "Heading 2 font"), ("Heading2PointSize", "Heading 2 size (pt)"), ("Heading2ColorHex", "Heading 2 colour (hex)"),
                ("Heading3Font", "Heading 3 font"), ("Heading3PointSize", "Heading 3 size (pt)"), ("Heading3ColorHex", "Heading 3 colour (hex)"),
                ("PageMarginTopIn", "Top margin (in)"), ("PageMarginBottomIn", "Bottom margin (in)"),
                ("PageMarginLeftIn", "Left margin (in)"), ("PageMarginRightIn", "Right margin (in)"),
            })
            {
                tpl.AddField(key, Lang.T(label), y, "");
                y += 30;
            }
            var btnDetect = MakeButton(Lang.T("Auto-detect from Template"), 20, Color.FromArgb(25, 55, 130), 200);
            var btnSave = MakeButton(Lang.T("💾  Save"), 230, Color.FromArgb(30, 110, 40), 100);
            btnDetect.Top = btnSave.Top = y + 10;
            btnDetect.Height = btnSave.Height = 30;
            btnDetect.Click += tpl.OnAutoDetect;
            btnSave.Click += tpl.OnSave;
            tpl.lblTplStatus = PageLabel("", 344, y + 16);
            pnl.Controls.AddRange(new Control[] { btnDetect, btnSave, tpl.lblTplStatus });
            return pnl;
        }

        // Cert Expiry: the templates whose certificates Operations › EoL Certs fetches; each tick
        // saves (MainForm.OverviewActions.cs).
        private Panel BuildAppSettingsCertExpiryPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            scCertExpiry = app.scCertExpiry = pnl;
            app.lblCeChanged = lblCeChanged;
            pnlCe.Dock = DockStyle.Fill;
            pnlCe.BackColor = ClrBackground;
            lblCeHint.Text = Lang.T("Tick the templates whose certificates Operations › EoL Certs monitors.");
            lblCeHint.Location = new Point(14, 12);
            lblCeHint.Font = new Font("Segoe UI", 9f);
            clbCe.Location = new Point(14, clbTop);
            clbCe.Font = new Font("Segoe UI", 9f);
            lblCeChanged.Text = Lang.T("Changes are saved at once and apply to the next Fetch Expiring Certs.");
            lblCeChanged.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            clbCe.ItemCheck += ClbCe_ItemCheck;
            pnlCe.Controls.AddRange(new Control[] { lblCeHint, clbCe, lblCeChanged });
            pnlCe.SizeChanged += OnPnlCeSizeChanged;
            SizeChanged += OnFormMainSizeChangedForCeLayout;
            pnl.VisibleChanged += OnScCertExpiryVisibleChanged;
            pnl.Controls.Add(pnlCe);
            return pnl;
        }

        // References: the domains whose links the documentation may cite; each tick and Add
        // saves (MainForm.Pages.ProtectedGroups.cs).
        private Panel BuildAppSettingsReferencesPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            scReferences = app.scReferences = pnl;
            pnlRef.Dock = DockStyle.Fill;
            pnlRef.BackColor = ClrBackground;
            pnlRef.Controls.Add(new Label { Text = Lang.T("Approved reference domains (microsoft.com is always kept). Untick a domain to remove it."), Location = new Point(20, 12), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            clbRef.Font = new Font("Segoe UI", 9f);
            txtRefDomain.Width = 300;
            txtRefDomain.Font = new Font("Segoe UI", 9f);
            btnRefAdd.Text = Lang.T("Add");
            btnRefAdd.Size = new Size(80, 28);
            btnRefAdd.FlatStyle = FlatStyle.Flat;
            clbRef.ItemCheck += ClbRef_ItemCheck;
            btnRefAdd.Click += BtnRefAdd_Click;
            pnlRef.Controls.AddRange(new Control[] { clbRef, txtRefDomain, btnRefAdd });
            pnlRef.SizeChanged += OnPnlRefSizeChanged;
            SizeChanged += OnFormMainSizeChangedForRefLayout;
            pnl.VisibleChanged += OnScReferencesVisibleChanged;
            pnl.Controls.Add(pnlRef);
            return pnl;
        }

        // ACME Connector: its settings and removal dialogs, behind their full-licence gate (SettingsTabScope).
        private Panel BuildAppSettingsAcmePage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            pnl.Controls.Add(PageLabel(Lang.T("ACME Connector"), 20, 20, true));
            pnl.Controls.Add(PageLabel(Lang.T("The RFC 8555 ACME endpoint that submits requests to the CA. Needs a full licence."), 20, 50));
            var btnConfigure = MakeButton(Lang.T("Configure ACME…"), 20, Color.FromArgb(25, 55, 130), 170);
            var btnRemove = MakeButton(Lang.T("Remove ACME…"), 200, Color.FromArgb(160, 40, 40), 150);
            btnConfigure.Top = btnRemove.Top = 84;
            btnConfigure.Height = btnRemove.Height = 30;
            btnConfigure.Click += app.gjy.gcc.OnAcmeSettingsClick;
            btnRemove.Click += app.gjy.gcc.OnAcmeRemoveClick;
            var removal = new AcmeRemovalScope { btnRemoveAcme = btnRemove, Parent = app };
            pnl.VisibleChanged += (_, _) => { if (pnl.Visible) Task.Run(removal.RefreshRemoveButton); };
            var lnkHelp = new LinkLabel { Text = Lang.T("Help: Certificate Issuance & Governance"), Location = new Point(20, 128), AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI", 9f) };
            lnkHelp.LinkClicked += app.gjy.gcc.OnIssuanceHelpLinkClicked;
            pnl.Controls.AddRange(new Control[] { btnConfigure, btnRemove, lnkHelp });
            return pnl;
        }

        // Assessments: the stored assessment runs (baseline, protection, delete), GPO scans and
        // statistics fetches; handlers in MainForm.BaselineRuns.cs and MainForm.OverviewRuns.cs.
        private Panel BuildAppSettingsAssessmentsPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scAssessments = pnl;
            Button Btn(string text, int x, int y, Color back, int width)
            {
                var b = MakeButton(text, x, back, width);
                b.Top = y;
                b.Height = 28;
                b.Enabled = false;
                pnl.Controls.Add(b);
                return b;
            }
            ListView Runs(int y, int height, params (string, int)[] columns)
            {
                var lv = new ListView { Location = new Point(20, y), Size = new Size(760, height), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Font = new Font("Segoe UI", 9f) };
                foreach (var (text, width) in columns) lv.Columns.Add(Lang.T(text), width);
                pnl.Controls.Add(lv);
                return lv;
            }
            var blue = Color.FromArgb(25, 55, 130);
            var red = Color.FromArgb(160, 40, 40);

            pnl.Controls.Add(PageLabel(Lang.T("Assessment runs"), 20, 16, true));
            lblBaselineInfo = PageLabel("", 20, 44);
            btnSetBaseline = Btn(Lang.T("  Set as Baseline"), 20, 68, blue, 150);
            btnProtectRun = Btn("  🛡  Protect", 180, 68, blue, 130);
            btnDeleteRun = Btn(Lang.T("  🗑  Delete Run"), 320, 68, red, 130);
            lblLegendLatest = PageLabel("🟢 " + Lang.T("Latest"), 20, 106);
            lblLegendBaseline = PageLabel("🟠 " + Lang.T("Delta baseline"), 100, 106);
            lblLegendOlder = PageLabel("⚪ " + Lang.T("Older"), 220, 106);
            lblLegendProtected = PageLabel("🛡 " + Lang.T("Protected"), 300, 106);
            lvRuns = Runs(130, 220, ("", 40), ("Time", 200), ("Findings", 90), ("Issues", 90), ("Duration", 100));
            pnl.Controls.AddRange(new Control[] { lblBaselineInfo, lblLegendLatest, lblLegendBaseline, lblLegendOlder, lblLegendProtected });
            // Fixed widths: Mono measures the coloured-circle emoji as nothing, which left AutoSize labels empty.
            foreach (var l in new[] { lblLegendLatest, lblLegendBaseline, lblLegendOlder, lblLegendProtected })
            {
                l.AutoSize = false;
                l.Size = new Size(l == lblLegendBaseline ? 130 : 100, 20);
                l.SizeChanged += UpdateLegendPositions;
            }
            UpdateLegendPositions(null, EventArgs.Empty);
            lvRuns.SelectedIndexChanged += lvRuns_SelectedIndexChanged;
            btnSetBaseline.Click += btnSetBaseline_Click;
            btnProtectRun.Click += btnProtectRun_Click;
            btnDeleteRun.Click += BtnDeleteRun_Click;

            pnl.Controls.Add(PageLabel(Lang.T("GPO scans"), 20, 370, true));
            lblGpoBaselineInfo = PageLabel("", 20, 398);
            btnSetGpoBaseline = Btn(Lang.T("  Set as Baseline"), 20, 422, blue, 150);
            btnDeleteGpoRun = Btn(Lang.T("  🗑  Delete Scan"), 180, 422, red, 130);
            lvGpoRuns = Runs(460, 150, ("", 40), ("Time", 200), ("GPOs", 90), ("Links", 90));
            pnl.Controls.Add(lblGpoBaselineInfo);
            lvGpoRuns.SelectedIndexChanged += lvGpoRuns_SelectedIndexChanged;
            btnSetGpoBaseline.Click += btnSetGpoBaseline_Click;
            btnDeleteGpoRun.Click += btnDeleteGpoRun_Click;

            pnl.Controls.Add(PageLabel(Lang.T("Statistics fetches"), 20, 630, true));
            lblStatsBaselineInfo = PageLabel("", 20, 658);
            btnSetStatsBaseline = Btn(Lang.T("  Set as Baseline"), 20, 682, blue, 150);
            btnDeleteStatsRun = Btn(Lang.T("  🗑  Delete Fetch"), 180, 682, red, 130);
            lvStatsRuns = Runs(720, 150, ("", 40), ("Time", 200), ("Categories", 300), ("Count", 90));
            pnl.Controls.Add(lblStatsBaselineInfo);
            lvStatsRuns.SelectedIndexChanged += lvStatsRuns_SelectedIndexChanged;
            btnSetStatsBaseline.Click += btnSetStatsBaseline_Click;
            btnDeleteStatsRun.Click += btnDeleteStatsRun_Click;

            // The lists are read each time the page opens.
            pnl.VisibleChanged += async (_, _) =>
            {
                if (!pnl.Visible) return;
                await LoadAuditRunsListAsync();
                await LoadGpoRunsListAsync();
                await LoadStatsRunsListAsync();
            };
            return pnl;
        }

        // PKI Servers › Browse…: picks the OU for "Add from OU…" in the directory's OU tree
        // (OuBrowserPicker).
        private void BtnBrowseScanOu_Click(object? sender, EventArgs e)
        {
            var picker = new OuBrowserPicker();
            using var dlg = new Form { Text = Lang.T("Select OU"), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Width = 520, Height = 470, BackColor = Color.FromArgb(240, 244, 252), Font = new Font("Segoe UI", 9f) };
            picker.tvOu = new TreeView { Location = new Point(12, 12), Size = new Size(480, 346), HideSelection = false, Font = new Font("Segoe UI", 9f) };
            picker.lblOuStatus = new Label { Location = new Point(12, 368), Size = new Size(480, 18), ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f, FontStyle.Italic), Text = Lang.T("Loading…") };
            picker.btnOuOk = new Button { Text = Lang.T("Use OU"), Size = new Size(110, 28), Location = new Point(280, 395), FlatStyle = FlatStyle.Flat, Enabled = false, DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = Lang.T("Cancel"), Size = new Size(90, 28), Location = new Point(398, 395), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            dlg.AcceptButton = picker.btnOuOk;
            dlg.CancelButton = btnCancel;
            dlg.Controls.AddRange(new Control[] { picker.tvOu, picker.lblOuStatus, picker.btnOuOk, btnCancel });
            picker.tvOu.BeforeExpand += (_, a) =>
            {
                var n = a.Node;
                if (n.Nodes.Count != 1 || n.Nodes[0].Text != "__loading__") return;
                n.Nodes.Clear();
                try { foreach (var c in LdapService.GetOuChildren(n.Tag as string ?? "")) n.Nodes.Add(CreateOuTreeNode(c)); }
                catch (Exception ex) { n.Nodes.Add(new TreeNode("Error: " + ex.Message)); }
            };
            picker.tvOu.AfterSelect += picker.OnOuAfterSelect;
            dlg.Load += picker.OnOuPickerLoad;
            // Read as the dialog closes: Mono's TreeView has no selected node once it has closed.
            dlg.FormClosing += (_, _) => picker.selectedDn = picker.tvOu.SelectedNode?.Tag as string ?? "";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (string.IsNullOrEmpty(picker.selectedDn)) return;
            chkScanOu.Checked = true;
            txtScanOu.Text = picker.selectedDn;
        }
    }
}
