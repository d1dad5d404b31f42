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
        // The Assessment tab: a left nav of sections, a divider, and a content panel that holds one
        // detail panel per section. AssessmentPageScope is the page's closure: it keeps the detail panels by name,
        // the active nav button and the collapsible "Other" group, and switches sections in
        // ActivateNavButton. The tab is built again (MainForm.TabChangeAndLists.cs) when its data source changes.
        private TabPage BuildTabAssessment()
        {
            var page = new TabPage("  🛡  Assessment  ")
            {
                BackColor = ClrBackground,
                Padding = new Padding(0)
            };
            var pnlNav = new Panel
            {
                Width = 210,
                Dock = DockStyle.Left,
                BackColor = ClrBtnBlue,
                AutoScroll = true
            };
            var divider = new Panel
            {
                Width = 2,
                Dock = DockStyle.Left,
                BackColor = Color.FromArgb(200, 210, 230)
            };
            var content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ClrBackground
            };

            var assessment = new AssessmentPageScope { ffp = this };

            // Top-level sections in nav order, then the sections of the collapsible "Other" group.
            // Server-role sections are built the first time they are shown.
            var sections = new (string Name, string Icon, Action<hg> Build)[]
            {
                ("Overview",              "📊", BuildAssessmentOverviewSection),
                ("Accepted Risks",        "🛡", BuildAcceptedRisksSection),
                ("Survey",                "📝", BuildSurveySection),
                ("Certificate Templates", "📐", s => s.detail.Controls.Add(BuildTabTemplates())),
                ("ADDS",                  "🗂", BuildAssessmentAddsSection),
                ("GPO",                   "📜", s => { var tp = new TabPage("GPO"); BuildGpoTab(tp); HostAssessmentTabPage(s.detail, tp); detail = s.detail; s.detail.VisibleChanged += (_, _) => TryLoadGpoList(); }),
                ("CAs",                   "🏛", s => BuildAssessmentRoleSection(s, "CAs")),
                ("OCSP",                  "📡", s => BuildAssessmentRoleSection(s, "OCSP")),
                ("CDP",                   "🌐", s => BuildAssessmentRoleSection(s, "CDP")),
                ("NDES",                  "📟", s => BuildAssessmentRoleSection(s, "NDES")),
                ("CEPS",                  "📑", s => BuildAssessmentRoleSection(s, "CEPS")),
                ("CEWS",                  "📨", s => BuildAssessmentRoleSection(s, "CEWS")),
                ("DB",                    "🗄", s => BuildAssessmentRoleSection(s, "DB")),
                ("PKI Groups",            "👥", s => BuildAssessmentGroupsPanel(s.detail)),
                ("Offline Collector",     "📦", BuildCollectorSessionsSection),
            };
            var otherSections = new (string Name, string Icon, Action<hg> Build)[]
            {
                ("Event Logs",   "📋", s => { BuildEventLogTab(); HostAssessmentTabPage(s.detail, eventLogTab); }),
                ("Orphaned Keys", "🔑", BuildAssessmentCertsSection),
                ("AD Groups",    "👤", s => s.detail.Controls.Add(BuildAdGroupsPanel())),
            };

            hg AddDetail(string name, Action<hg> build)
            {
                var scope = new hg
                {
                    fin = assessment,
                    name = name,
                    detail = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false }
                };
                build(scope);
                var resize = new AssessDetailScope { name = name, detail = scope.detail, assessment = assessment };
                scope.detail.Resize += resize.OnDetailResize;
                assessment.detailPanels[name] = scope.detail;
                content.Controls.Add(scope.detail);
                return scope;
            }

            Panel MakeNavButton(string name, string icon, int y, bool sub)
            {
                // Buttons leave room for the nav's vertical scrollbar, so it never scrolls sideways.
                var btn = new Panel
                {
                    Tag = name,
                    Location = new Point(0, y),
                    Width = 210 - SystemInformation.VerticalScrollBarWidth,
                    Height = sub ? 38 : 44,
                    BackColor = ClrBtnBlue,
                    Cursor = Cursors.Hand
                };
                var lbl = new Label
                {
                    Text = (sub ? "      " : "") + icon + "  " + Lang.T(name),
                    Tag = $"nav:{(sub ? "      " : "")}{icon}  |{name}",
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", sub ? 9f : 9.5f, FontStyle.Bold),
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(14, 0, 0, 0),
                    Cursor = Cursors.Hand
                };
                btn.Controls.Add(lbl);
                pnlNav.Controls.Add(btn);
                if (sub)
                {
                    var scope = new NavSubButtonScope { subBtn = btn, assessment = assessment };
                    btn.Click += scope.OnSubButtonClick;
                    lbl.Click += scope.OnSubLabelClick;
                }
                else
                {
                    var scope = new AssessNavButtonScope { btn = btn, assessment = assessment };
                    btn.Click += scope.OnButtonClick;
                    lbl.Click += scope.OnLabelClick;
                }
                return btn;
            }

            int y = 12;
            Panel? firstButton = null;
            foreach (var (name, icon, build) in sections)
            {
                AddDetail(name, build);
                var btn = MakeNavButton(name, icon, y, false);
                y += 46;
                firstButton ??= btn;
                if (name == "ADDS") _asmntAddsBtn = btn;
                if (name == "Survey") { var survey = btn; _navigateToSurvey = () => assessment.ActivateNavButton(survey); }
            }

            // The "Other" group header folds its sub-buttons in and out (AssessmentPageScope.ToggleOther). The
            // sub-buttons sit below it and start hidden.
            var pnlOther = new Panel
            {
                Location = new Point(0, y),
                Width = 210 - SystemInformation.VerticalScrollBarWidth,
                Height = 40,
                BackColor = ClrBtnBlue,
                Cursor = Cursors.Hand
            };
            assessment.btnOtherLbl = new Label
            {
                Text = Lang.T("   ▶   Other"),
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic),
                ForeColor = Color.FromArgb(210, 225, 255),
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor = Cursors.Hand
            };
            pnlOther.Controls.Add(assessment.btnOtherLbl);
            pnlOther.Click += assessment.OnOtherPanelClick;
            assessment.btnOtherLbl.Click += assessment.OnOtherLabelClick;
            pnlNav.Controls.Add(pnlOther);
            y += 42;

            foreach (var (name, icon, build) in otherSections)
            {
                AddDetail(name, build);
                var sub = MakeNavButton(name, icon, y, true);
                sub.Visible = false;
                assessment._otherSubBtns.Add(sub);
                y += 40;
                if (name == "Event Logs") _asmntEvtSubBtn = sub;
            }

            // The fields other pages use to reach into this tab: AssessmentPageScope reads them in ShowEventLogFor,
            // and the ADDS template link activates the ADDS button through _asmntActivate.
            _asmntActivate = assessment.ActivateNavButton;
            _asmntBtnOtherLbl = assessment.btnOtherLbl;
            _asmntOtherSubBtns = assessment._otherSubBtns;
            _navigateToEventLogs = assessment.ShowEventLogFor;

            if (firstButton != null)
                assessment.ActivateNavButton(firstButton);

            // Docking is laid out from the last-added control: the nav takes the left edge, the
            // divider sits beside it, and the content fills the rest.
            page.Controls.Add(content);
            page.Controls.Add(divider);
            page.Controls.Add(pnlNav);
            return page;
        }

        // Builders that fill a TabPage (GPO, Event Logs, Orphaned Keys) keep their page; it is
        // shown inside the section through a single-page tab control whose tab strip is collapsed.
        private static void HostAssessmentTabPage(Panel detail, TabPage tab)
        {
            var host = new TabControl
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.FlatButtons,
                ItemSize = new Size(0, 1),
                SizeMode = TabSizeMode.Fixed,
                Multiline = false
            };
            host.TabPages.Add(tab);
            detail.Controls.Add(host);
        }

        // A server-role section: a hint while no server holds the role, and the server detail
        // view (server nav, sub-pages) built the first time the section is shown.
        private void BuildAssessmentRoleSection(hg scope, string role)
        {
            var placeholder = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f, FontStyle.Italic)
            };
            UpdateRolePlaceholder(placeholder, role);
            scope.detail.VisibleChanged += CreateRolePlaceholderRefresher(scope.detail, placeholder, role);
            var view = new InventoryViewState { assessmentPage = scope.fin, owner = this };
            scope.detail.VisibleChanged += CreateLazySectionBuilder(scope.detail, role, (detail, name) =>
            {
                detail.Controls.Remove(placeholder);
                view.BuildServerDetail(detail, name);
            });
            scope.detail.Controls.Add(placeholder);
        }

        // The PKI containers of the Configuration partition that the ADDS page lists, as
        // "name|description".
        private static readonly string[] AssessmentPkiContainers =
        {
            "AIA|CA certificates published for Authority Information Access",
            "CDP|CRLs published for LDAP CRL distribution points",
            "Certification Authorities|Trusted root CA certificates",
            "Certificate Templates|Certificate template definitions",
            "Enrollment Services|Enterprise CAs that offer enrollment",
            "KRA|Key Recovery Agent certificates",
            "NTAuthCertificates|CAs trusted for domain logon and authentication",
            "OID|Issuance policy and template OIDs",
        };

        private void BuildAssessmentAddsSection(hg scope)
        {
            // Accepted ADDS risks are stored with an "ADDS|" prefix; the page keeps the bare keys.
            var addsAccepted = new HashSet<string>(
                _acceptedRisks.Keys
                    .Where(k => k.StartsWith("ADDS|", StringComparison.Ordinal))
                    .Select(k => k.Substring("ADDS|".Length)),
                StringComparer.OrdinalIgnoreCase);
            addsTab = new TabPage("ADDS") { BackColor = ClrBackground };
            BuildAddsTab(AssessmentPkiContainers, addsAccepted);
            HostAssessmentTabPage(scope.detail, addsTab);
        }

        private void BuildAssessmentCertsSection(hg scope)
        {
            // BuildCertsTab builds its page once; a rebuilt Assessment tab shows the same page again.
            tabCerts ??= new TabPage("Orphaned Keys") { BackColor = ClrBackground };
            BuildCertsTab();
            HostAssessmentTabPage(scope.detail, tabCerts);
            // Mono leaves a page moved into a new host unmapped (blank) though it reads as visible.
            tabCerts.Hide(); tabCerts.Show();
            // The server list is read again each time the section is shown, so servers saved in
            // Settings are listed without a restart.
            scope.detail.VisibleChanged += (_, _) => { if (scope.detail.Visible) RefreshServerNavIcons(); };
        }

        // ── Overview: toolbar, filter bar, severity summary and the findings grid ──────────────
        private void BuildAssessmentOverviewSection(hg scope)
        {
            var ov = new OverviewSectionScope { outer = scope };
            var detail = scope.detail;

            // Toolbar: title on the left, actions laid out right to left by OverviewSectionScope.OnToolbarLayout.
            ov.toolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(230, 236, 248) };
            ov.toolbar.Controls.Add(new Label
            {
                Text = Lang.T("Assessment Overview"),
                Location = new Point(14, 8),
                AutoSize = true,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120)
            });
            _lblOvStatus = new Label
            {
                Text = Lang.T("Press \"Run Assessment\" to analyse all PKI servers."),
                Location = new Point(16, 34),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(80, 90, 130)
            };
            ov.toolbar.Controls.Add(_lblOvStatus);

            Button ToolButton(string text, int width, Color back)
            {
                var b = MakeButton(text, 0, back, width);
                b.Height = 30;
                ov.toolbar.Controls.Add(b);
                return b;
            }
            ov.btnReport = ToolButton(Lang.T("📄 PDF Report"), 120, Color.FromArgb(120, 40, 40));
            ov.btnReport.Click += scope.fin.OnExportPdfClick;
            ov.btnExcel = ToolButton(Lang.T("📊 Excel"), 90, Color.FromArgb(30, 110, 60));
            ov.btnExcel.Click += BtnOvExport_Click;
            _btnRunAssessment = ToolButton(Lang.T("  ▶  Run Assessment"), 160, Color.FromArgb(25, 55, 130));
            _btnRunAssessment.Click += BtnOvNewAssessment_Click;
            ov.btnRun = _btnRunAssessment;
            ov.btnAddRef = ToolButton(Lang.T("➕ Add Reference"), 130, Color.FromArgb(80, 80, 130));
            ov.btnAddRef.Enabled = false;
            ov.btnAddRef.Click += BtnAddReference_Click;
            _chkOvExportAll = new CheckBox { Text = Lang.T("Export all findings"), AutoSize = true, Font = new Font("Segoe UI", 8.5f) };
            _chkScanForeignForests = new CheckBox { Text = Lang.T("Scan Foreign Forests"), AutoSize = true, Font = new Font("Segoe UI", 8.5f) };
            ov.chkExportAll = _chkOvExportAll;
            ov.chkScanForeign = _chkScanForeignForests;
            ov.toolbar.Controls.Add(_chkOvExportAll);
            ov.toolbar.Controls.Add(_chkScanForeignForests);
            ov.toolbar.Layout += ov.OnToolbarLayout;

            // Filter bar: category buttons, severity chips (Ctrl+click adds to the set), search.
            ov.filterBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(240, 244, 252) };
            Button FilterButton(string text, int x, int width, Color back, Color fore)
            {
                var b = new Button
                {
                    Text = text,
                    Location = new Point(x, 4),
                    Size = new Size(width, 40),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = back,
                    ForeColor = fore,
                    Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 0;
                ov.filterBar.Controls.Add(b);
                return b;
            }
            var catBack = Color.FromArgb(205, 215, 240);
            var catFore = Color.FromArgb(30, 60, 120);
            _ovCatAll = ov.catAll = FilterButton(Lang.T("All"), 8, 56, catBack, catFore);
            _ovCatH = ov.catH = FilterButton(Lang.T("Health"), 66, 66, catBack, catFore);
            _ovCatS = ov.catS = FilterButton(Lang.T("Security"), 134, 70, catBack, catFore);
            ov.catBtns = new[] { ov.catAll, ov.catH, ov.catS };
            ov.catAll.Click += ov.OnCategoryAllClick;
            ov.catH.Click += ov.OnCategoryHealthClick;
            ov.catS.Click += ov.OnCategorySecurityClick;

            // Each chip's Tag holds its inactive background, inactive text and active background.
            Button SevChip(string text, int x, string severity, Color active)
            {
                var idle = Color.FromArgb(235, 238, 246);
                var b = FilterButton(text, x, 74, idle, active);
                b.Tag = new[] { idle, active, active };
                ov.sevBtnMap[b] = severity;
                b.Click += (_, _) => ToggleOverviewSeverityFilter(severity, ov.RefreshSeverityButtons);
                return b;
            }
            ov.sevBtnMap = new Dictionary<Button, string>();
            int sx = 220;
            _ovSevAll = FilterButton(Lang.T("All"), sx, 50, catBack, catFore); sx += 52;
            _ovSevAll.Click += ov.OnSeverityResetClick;
            _ovSevCrit = SevChip("🔴\n" + Lang.T("Critical"), sx, "Critical", Color.FromArgb(190, 30, 30)); sx += 76;
            _ovSevHigh = SevChip("🟠\n" + Lang.T("High"), sx, "High", Color.FromArgb(210, 100, 0)); sx += 76;
            _ovSevMod = SevChip("🟡\n" + Lang.T("Moderate"), sx, "Moderate", Color.FromArgb(170, 130, 0)); sx += 76;
            _ovSevLow = SevChip("🔵\n" + Lang.T("Low"), sx, "Low", Color.FromArgb(30, 90, 180)); sx += 76;
            _ovSevGood = SevChip("🟢\n" + Lang.T("Good"), sx, "Good", Color.FromArgb(30, 130, 60)); sx += 76;
            _ovSevRiskAcc = SevChip("🛡\n" + Lang.T("Accepted Risk"), sx, "Risk Accepted", Color.FromArgb(90, 70, 150)); sx += 80;
            ov.sevBtns = new[] { _ovSevCrit, _ovSevHigh, _ovSevMod, _ovSevLow, _ovSevGood, _ovSevRiskAcc };
            ov.RefreshSeverityButtons();

            _txtOverviewSearch = new TextBox
            {
                Location = new Point(sx + 8, 13),
                Width = 260,
                Font = new Font("Segoe UI", 9f),
                Enabled = false,
                PlaceholderText = Lang.T("Search — * wildcard, & AND, + OR, key=value (e.g. role=NDES, severity=High, controlid=NDS-*)")
            };
            _btnOvSearch = new Button
            {
                Text = "🔍",
                Size = new Size(36, 26),
                FlatStyle = FlatStyle.Flat,
                Enabled = false,
                Cursor = Cursors.Hand
            };
            ov.txtSearch = _txtOverviewSearch;
            ov.btnOvSearch = _btnOvSearch;
            ov.doOverviewSearch = ov.RunOverviewSearch;
            ov.filterBar.Controls.Add(_txtOverviewSearch);
            ov.filterBar.Controls.Add(_btnOvSearch);
            _txtOverviewSearch.TextChanged += ov.OnSearchTextChanged;
            _txtOverviewSearch.KeyDown += ov.OnSearchKeyDown;
            _btnOvSearch.Click += ov.OnSearchButtonClick;
            ov.filterBar.Resize += ov.OnFilterBarResize;

            // Severity summary strip.
            _pnlOverviewSummary = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(248, 249, 253) };
            int cx = 10;
            MkSevCard(ref _lblOvSumCritical, Lang.T("Critical") + ": 0", Color.FromArgb(190, 30, 30), cx); cx += 100;
            MkSevCard(ref _lblOvSumHigh, Lang.T("High") + ": 0", Color.FromArgb(210, 100, 0), cx); cx += 100;
            MkSevCard(ref _lblOvSumModerate, Lang.T("Moderate") + ": 0", Color.FromArgb(170, 130, 0), cx); cx += 100;
            MkSevCard(ref _lblOvSumLow, Lang.T("Low") + ": 0", Color.FromArgb(30, 90, 180), cx); cx += 100;
            MkSevCard(ref _lblOvSumInfo, Lang.T("Info") + ": 0", Color.FromArgb(120, 120, 140), cx); cx += 100;
            MkSevCard(ref _lblOvSumGood, Lang.T("Good") + ": 0", Color.FromArgb(30, 130, 60), cx); cx += 100;
            MkSevCard(ref _lblOvSumNA, "N/A: 0", Color.FromArgb(150, 150, 160), cx); cx += 100;
            MkSevCard(ref _lblOvSumRiskAccepted, Lang.T("Risk Accepted") + ": 0", Color.FromArgb(90, 70, 150), cx);

            // Findings grid: a finding row (Tag = PkiRiskFinding) followed by its detail row
            // (Tag = text), which OverviewSectionScope paints and folds; the column order is the one
            // ApplyOverviewFilter fills.
            _dgvOverviewFindings = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                GridColor = Color.FromArgb(220, 225, 238),
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeight = 32,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ShowCellToolTips = true
            };
            _dgvOverviewFindings.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(20, 30, 60);
            _dgvOverviewFindings.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _dgvOverviewFindings.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _dgvOverviewFindings.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
            _dgvOverviewFindings.DefaultCellStyle.SelectionBackColor = Color.FromArgb(100, 140, 220);
            _dgvOverviewFindings.DefaultCellStyle.SelectionForeColor = Color.White;
            _dgvOverviewFindings.RowTemplate.Height = 26;
            void Col(string name, string header, int width, bool fill = false)
            {
                var c = new DataGridViewTextBoxColumn
                {
                    Name = name,
                    HeaderText = header,
                    Width = width,
                    SortMode = DataGridViewColumnSortMode.Programmatic
                };
                if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                _dgvOverviewFindings.Columns.Add(c);
            }
            Col("OvDelta", "▲▼", 40);
            Col("OvSev", Lang.T("Severity"), 90);
            Col("OvCat", Lang.T("Category"), 80);
            Col("OvSrv", Lang.T("Server"), 150);
            Col("OvRole", Lang.T("Role"), 80);
            Col("OvSection", Lang.T("Section"), 110);
            Col("OvChk", Lang.T("Check"), 220, fill: true);
            Col("OvCtrlId", Lang.T("Control"), 80);
            Col("OvCtrlName", Lang.T("Control Name"), 180);
            Col("OvSrc", Lang.T("Source"), 140);
            Col("OvRef", Lang.T("Reference Links"), 160);

            ov.ovDetailFont = new Font("Segoe UI", 8.5f);
            ov.ovDetailBoldFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            ov.ovDetailBg = Color.FromArgb(240, 244, 252);
            ov.ovDetailBgSel = Color.FromArgb(210, 222, 246);
            ov.ovDetailBorder = Color.FromArgb(215, 222, 238);
            ov.ovDetailFg = Color.FromArgb(40, 50, 80);
            ov.ovDetailFgSel = Color.FromArgb(20, 30, 60);
            ov.ctxOvRow = -1;
            ov.ctxOvCol = -1;
            ov.ctxOv = new ContextMenuStrip();
            ov.ctxOv.Opening += ov.CtxOv_Opening;
            _dgvOverviewFindings.ContextMenuStrip = ov.ctxOv;
            _dgvOverviewFindings.CellClick += ov._dgvOverviewFindings_CellClick;
            _dgvOverviewFindings.MouseDown += ov._dgvOverviewFindings_MouseDown;
            _dgvOverviewFindings.CellPainting += ov._dgvOverviewFindings_CellPainting;
            _dgvOverviewFindings.RowPostPaint += ov._dgvOverviewFindings_RowPostPaint;
            _dgvOverviewFindings.SelectionChanged += ov.OnOverviewSelectionChanged;
            _dgvOverviewFindings.MouseWheel += DgvFindings_MouseWheel;
            _dgvOverviewFindings.CellFormatting += DgvFindings_OvRefCellFormatting;
            _dgvOverviewFindings.CellToolTipTextNeeded += DgvFindings_OvRefToolTipNeeded;
            _dgvOverviewFindings.CellMouseEnter += DgvFindings_OvRefCellMouseEnter;
            _dgvOverviewFindings.CellMouseLeave += DgvFindings_OvRefCellMouseLeave;
            _dgvOverviewFindings.CellPainting += DgvFindings_HeaderCellPaint;
            _dgvOverviewFindings.ColumnHeaderMouseClick += DgvFindings_HeaderClick;
            _dgvOverviewFindings.SizeChanged += PnlOverview_SizeChanged;

            // Scan overlay: covers the section below its headers while an assessment runs.
            _pnlAssessOverlay = new Panel { BackColor = Color.FromArgb(235, 240, 250), Visible = false };
            ov.ovLockLbl = new Label
            {
                Text = Lang.T("🔒  Assessment in progress…"),
                AutoSize = true,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120)
            };
            _lblAssessSpinner = new Label
            {
                Text = "Scanning…",
                AutoSize = true,
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(60, 80, 130)
            };
            _pnlAssessOverlay.Controls.Add(ov.ovLockLbl);
            _pnlAssessOverlay.Controls.Add(_lblAssessSpinner);
            _pnlAssessOverlay.Resize += ov.LayoutAssessOverlay;
            _pnlAssessOverlay.VisibleChanged += ov.LayoutAssessOverlay;
            _spinTimer?.Stop();
            _spinTimer = new System.Windows.Forms.Timer { Interval = 120 };
            WireAssessmentSpinner();

            // Docking runs from the last-added control: toolbar on top, then filter bar, then the
            // summary strip; the grid fills the rest and the overlay floats above it.
            detail.Controls.Add(_dgvOverviewFindings);
            // The server-card overview (BuildOverviewTab: Show Accepted Risks in its filter row,
            // Post-Remediation Validation and RSAT Tools in its strip, the server cards) sits
            // below the grid.
            var cardsHost = new Panel { Dock = DockStyle.Bottom, Height = 300 };
            BuildOverviewTab(cardsHost);
            _overviewFilterPanel.Visible = _pnlRsatStatus.Visible = true;
            detail.Controls.Add(cardsHost);
            detail.Controls.Add(_pnlOverviewSummary);
            detail.Controls.Add(ov.filterBar);
            detail.Controls.Add(ov.toolbar);
            detail.Controls.Add(_pnlAssessOverlay);
            _pnlAssessOverlay.BringToFront();
        }

        // ── Accepted Risks: the accepted-risk list with a PIN-gated Remove ──────────────────────
        private void BuildAcceptedRisksSection(hg scope)
        {
            var ar = new AcceptedRiskScope { scope = scope };
            var header = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(230, 236, 248) };
            header.Controls.Add(new Label
            {
                Text = Lang.T("Accepted Risks"),
                Location = new Point(14, 12),
                AutoSize = true,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120)
            });
            var btnRemove = MakeButton(Lang.T("🗑  Remove Selected"), 220, Color.FromArgb(160, 40, 40), 160);
            btnRemove.Height = 30;
            btnRemove.Click += ar.OnRemoveClick;
            ar.lblArStatus = new Label
            {
                Location = new Point(392, 15),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(80, 90, 130)
            };
            header.Controls.Add(btnRemove);
            header.Controls.Add(ar.lblArStatus);

            _lstAcceptedRisks = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                MultiSelect = true,
                Font = new Font("Segoe UI", 9f)
            };
            // Column order as RefreshAcceptedRisksList fills the items.
            _lstAcceptedRisks.Columns.Add(Lang.T("Finding"), 360);
            _lstAcceptedRisks.Columns.Add(Lang.T("Approver"), 180);
            _lstAcceptedRisks.Columns.Add(Lang.T("OTP Approver"), 160);
            _lstAcceptedRisks.Columns.Add(Lang.T("Accepted On"), 140);
            _lstAcceptedRisks.Columns.Add(Lang.T("Reason"), 320);
            scope.detail.VisibleChanged += ar.OnDetailVisibleChanged;

            scope.detail.Controls.Add(_lstAcceptedRisks);
            scope.detail.Controls.Add(header);
        }

        // ── Offline Collector: collector packages and their sessions ────────────────────────────
        private void BuildCollectorSessionsSection(hg scope)
        {
            var pg = new CollectorSessionsPage { owner = this, detail = scope.detail };
            var header = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(230, 236, 248) };
            header.Controls.Add(new Label
            {
                Text = Lang.T("Offline Collector"),
                Location = new Point(14, 12),
                AutoSize = true,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120)
            });
            Button HeaderButton(string text, int x, Color back)
            {
                var b = MakeButton(text, x, back, 190);
                b.Height = 30;
                header.Controls.Add(b);
                return b;
            }
            var btnDownload = HeaderButton(Lang.T("⬇  Generate Download Package"), 200, Color.FromArgb(25, 55, 130));
            btnDownload.Click += pg.OnDownloadClick;
            pg.btnImport = HeaderButton(Lang.T("⬆  Import…"), 396, Color.FromArgb(30, 110, 60));
            pg.btnImport.Click += BtnImport_Click;
            btnImport = pg.btnImport;
            collectorPage = pg;
            pg.btnDelete = HeaderButton(Lang.T("🗑  Delete Session"), 592, Color.FromArgb(160, 40, 40));
            pg.btnDelete.Enabled = false;
            pg.btnDelete.Click += pg.OnDeleteClick;
            pg.lblStatus = new Label { Location = new Point(790, 15), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            header.Controls.Add(pg.lblStatus);

            pg.split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            pg.split.Layout += pg.OnSplitLayout;
            pg.dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            pg.dgv.Columns.Add("Session", Lang.T("Session"));
            pg.dgv.Columns.Add("Created", Lang.T("Created"));
            pg.dgv.Columns.Add("Host", Lang.T("Host"));
            pg.dgv.Columns.Add("Roles", Lang.T("Roles"));
            pg.dgv.Columns.Add("Status", Lang.T("Status"));
            pg.dgv.Columns.Add("Imported", Lang.T("Imported"));
            pg.dgv.SelectionChanged += pg.OnSelectionChanged;
            pg.split.Panel1.Controls.Add(pg.dgv);

            pg.lblLogHdr = new Label
            {
                Text = "  Collector Run Log",
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(235, 240, 250)
            };
            pg.txtLog = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = false,
                Font = new Font("Consolas", 8.5f)
            };
            pg.split.Panel2.Controls.Add(pg.txtLog);
            pg.split.Panel2.Controls.Add(pg.lblLogHdr);
            scope.detail.VisibleChanged += pg.OnDetailVisibleChanged;

            scope.detail.Controls.Add(pg.split);
            scope.detail.Controls.Add(header);
        }

        // ── Survey: the operational readiness questions, read-only until Conduct Survey ─────────
        private void BuildSurveySection(hg scope)
        {
            var sv = new SurveySectionScope
            {
                assessmentSection = scope,
                surveyAnswers = AppSettings.LoadAllSurveyAnswers(),
                surveyRows = new List<(Control[] Controls, int[] BaseHeights, int BRow, Func<bool> Visible)>(),
                surveyClearing = new bool[1],
                parentChangeCallbacks = new Dictionary<string, List<Action<string>>>(StringComparer.Ordinal),
                surveyInteractive = new List<Control>(),
                surveyResetActions = new List<Action>(),
                detailScope = new AssessDetailScope { name = scope.name, detail = scope.detail, assessment = scope.fin }
            };

            sv.surveyHeader = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(230, 236, 248) };
            sv.surveyHeader.Controls.Add(new Label
            {
                Text = Lang.T("Operational Readiness Survey"),
                Location = new Point(14, 8),
                AutoSize = true,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120)
            });
            sv.lblSurveySub = new Label
            {
                Text = Lang.T("Survey is read-only. Click Conduct Survey to make changes."),
                Location = new Point(16, 36),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(80, 90, 130)
            };
            sv.lblSurveyProgress = new Label { AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            Button HeaderButton(string text, int x, Color back)
            {
                var b = MakeButton(text, x, back, 150);
                b.Top = 16;
                b.Height = 30;
                sv.surveyHeader.Controls.Add(b);
                return b;
            }
            sv.btnConductSurvey = HeaderButton(Lang.T("✏  Conduct Survey"), 420, Color.FromArgb(25, 55, 130));
            sv.btnConductSurvey.Click += sv.OnConductSurveyClick;
            sv.btnCommitSurvey = HeaderButton(Lang.T("💾  Commit Survey"), 420, Color.FromArgb(30, 110, 60));
            sv.btnCommitSurvey.Visible = false;
            btnCommit = sv.btnCommitSurvey;
            WireSurveyToolbarButtons();
            var btnClear = HeaderButton(Lang.T("🗑  Clear Survey"), 576, Color.FromArgb(160, 40, 40));
            btnClear.Click += sv.OnClearSurveyClick;
            sv.surveyHeader.Controls.Add(sv.lblSurveySub);
            sv.surveyHeader.Controls.Add(sv.lblSurveyProgress);
            sv.surveyHeader.Resize += sv.OnHeaderResize;

            sv.surveyScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };

            var byId = SurveyQuestions.ToDictionary(q => q.Item1, StringComparer.Ordinal);
            string? Answer(string key) => sv.surveyAnswers.TryGetValue(key, out var v) ? v : null;
            // A dependent question shows while its parent holds the answer that reveals it.
            bool ParentReveals(string parentId) =>
                byId.TryGetValue(parentId, out var p) && Answer(parentId) == (p.Item8.showNA ? "No" : "Yes");
            T Interactive<T>(T c) where T : Control { c.Enabled = false; sv.surveyInteractive.Add(c); sv.surveyScroll.Controls.Add(c); return c; }

            // Initial values are set with the clearing flag raised, so loading stored answers neither
            // marks the survey as changed nor asks to accept a risk.
            sv.surveyClearing[0] = true;
            string lastCategory = "";
            foreach (var q in SurveyQuestions)
            {
                var qs = new SurveyQuestionScope
                {
                    owner = sv,
                    q = new ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>>(
                        q.Item1, q.Item2, q.Item3, q.Item4, q.Item5, q.Item6, q.Item7,
                        (q.Item8.isNA, q.Item8.showNA, q.Item8.naWhen!, q.Item8.naOptions!))
                };
                string id = q.Item1;
                string? dependsOn = q.Item8.naWhen;
                var st = new SurveyQuestionState
                {
                    scope = qs,
                    capturedId = id,
                    commentKey = id + "_comment",
                    badOnYes = q.Item8.showNA,
                    qVisible = new[] { dependsOn == null || ParentReveals(dependsOn) },
                    qGood = new bool[1],
                    qPoor = new bool[1],
                    qHasDoc = new bool[1]
                };

                if (q.Item2 != lastCategory)
                {
                    lastCategory = q.Item2;
                    var lblCat = new Label { Text = Lang.T(q.Item2), Left = 16, AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(25, 70, 155) };
                    sv.surveyScroll.Controls.Add(lblCat);
                    sv.AddSurveyRow(34, () => true, (lblCat, 6));
                }

                st.lblQ = new Label
                {
                    Text = Lang.T(q.Item3) + (dependsOn != null ? "   ↳" : ""),
                    Left = dependsOn != null ? 44 : 24,
                    Size = new Size(900, 22),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 40, 70)
                };
                sv.surveyScroll.Controls.Add(st.lblQ);
                sv.AddSurveyRow(24, st.IsVisible1, (st.lblQ, 0));
                int x0 = st.lblQ.Left + 16;

                if (q.Item8.naOptions != null)
                {
                    // Multi-choice question: one box per option, stored as id_option = "true".
                    var custom = new CustomOptionScope { question = st, customTxtKey = id + "_custom_text" };
                    var boxes = new List<CheckBox>();
                    var items = new List<ValueTuple<Control, int>>();
                    int x = x0;
                    foreach (var opt in q.Item8.naOptions)
                    {
                        string optKey = id + "_" + opt.ToLowerInvariant().Replace(' ', '_');
                        var cb = Interactive(new CheckBox { Text = Lang.T(opt), Left = x, AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = Answer(optKey) == "true" });
                        var oc = new OptionCheckScope { capturedOptKey = optKey, cb = cb, custom = custom };
                        cb.CheckedChanged += oc.OnOptionCheckedChanged;
                        if (opt.Equals("Custom", StringComparison.OrdinalIgnoreCase)) custom.customCb = cb;
                        boxes.Add(cb);
                        items.Add((cb, 0));
                        x += 170;
                    }
                    sv.AddSurveyRow(30, st.IsVisible2, items.ToArray());
                    if (custom.customCb != null)
                    {
                        custom.customTxt = Interactive(new TextBox { Left = x0, Width = 500, Text = Answer(custom.customTxtKey) ?? "" });
                        custom.customTxt.TextChanged += custom.OnCustomTextChanged;
                        var customCb = custom.customCb;
                        sv.AddSurveyRow(30, () => st.qVisible[0] && customCb.Checked, (custom.customTxt, 0));
                    }
                    var reset = new MultiResetScope { capturedCbs = boxes, capturedTxt = custom.customTxt!, capturedTxtKey = custom.customTxtKey, capturedDependsOn = dependsOn != null, custom = custom };
                    sv.surveyResetActions.Add(reset.Reset);
                    if (dependsOn != null && byId.TryGetValue(dependsOn, out var parentQ))
                    {
                        var watch = new MultiParentWatcher { custom = custom };
                        watch.parentQ = new ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>>(
                            parentQ.Item1, parentQ.Item2, parentQ.Item3, parentQ.Item4, parentQ.Item5, parentQ.Item6, parentQ.Item7,
                            (parentQ.Item8.isNA, parentQ.Item8.showNA, parentQ.Item8.naWhen!, parentQ.Item8.naOptions!));
                        AddParentCallback(dependsOn, watch.OnParentAnswerChanged);
                    }
                }
                else
                {
                    // Yes / No / Unknown question; a poor answer asks for mitigation and offers risk
                    // acceptance, a good answer asks whether it is documented.
                    string? ans = Answer(id);
                    st.rbYes = Interactive(new RadioButton { Text = Lang.T("Yes"), Left = x0, Width = 70, Checked = ans == "Yes" });
                    st.rbNo = Interactive(new RadioButton { Text = Lang.T("No"), Left = x0 + 80, Width = 70, Checked = ans == "No" });
                    st.rbUnknown = Interactive(new RadioButton { Text = Lang.T("Unknown"), Left = x0 + 160, Width = 100, Checked = ans == "Unknown" });
                    // Each question's buttons form their own group inside the shared scroll panel.
                    foreach (var rb in new[] { st.rbYes, st.rbNo, st.rbUnknown })
                    {
                        rb.AutoCheck = false;
                        var self = rb;
                        rb.Click += (_, _) =>
                        {
                            if (!self.Enabled) return;
                            st.rbYes.Checked = self == st.rbYes;
                            st.rbNo.Checked = self == st.rbNo;
                            st.rbUnknown.Checked = self == st.rbUnknown;
                            st.OnAnswerChanged(self, EventArgs.Empty);
                        };
                    }
                    st.qGood[0] = !string.IsNullOrEmpty(ans) && (st.badOnYes ? ans == "No" : ans == "Yes");
                    st.qPoor[0] = ans == "Unknown" || (st.badOnYes ? ans == "Yes" : ans == "No");
                    sv.AddSurveyRow(28, st.IsVisible2, (st.rbYes, 0), (st.rbNo, 0), (st.rbUnknown, 0));

                    st.lblMit = new Label { Text = Lang.T("Mitigation / reason:"), Left = x0, Width = 150, Font = new Font("Segoe UI", 8.5f) };
                    sv.surveyScroll.Controls.Add(st.lblMit);
                    st.txtMit = Interactive(new TextBox { Left = x0 + 156, Width = 520, Text = Answer(st.commentKey) ?? "" });
                    st.txtMit.TextChanged += st.OnMitigationChanged;
                    sv.AddSurveyRow(30, st.IsPoorVisible1, (st.lblMit, 3), (st.txtMit, 0));

                    bool accepted = _acceptedRisks.TryGetValue(id, out var acc);
                    st.chkAccept = Interactive(new CheckBox
                    {
                        Left = x0 + 156,
                        AutoSize = true,
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(100, 40, 140),
                        Text = accepted ? Lang.T("✅ Risk Accepted — {0}, {1}", acc.Item1, acc.Item4) : Lang.T("Accept Risk (PIN required)")
                    });
                    st.suppressAcceptChange = true;
                    st.chkAccept.Checked = accepted;
                    st.suppressAcceptChange = false;
                    st.chkAccept.CheckedChanged += st.OnAcceptRiskChanged;
                    sv.AddSurveyRow(28, st.IsPoorVisible2, (st.chkAccept, 0));

                    var doc = new DocLinkScope { question = st, hasDocKey = id + "_has_doc", linkKey = id + "_doc_link" };
                    st.qHasDoc[0] = Answer(doc.hasDocKey) == "true";
                    st.chkHasDoc = Interactive(new CheckBox { Text = Lang.T("Documented — add a link to the procedure"), Left = x0, AutoSize = true, Font = new Font("Segoe UI", 8.5f), Checked = st.qHasDoc[0] });
                    st.chkHasDoc.CheckedChanged += doc.OnHasDocChanged;
                    sv.AddSurveyRow(26, st.IsGoodVisible, (st.chkHasDoc, 0));
                    st.txtLink = Interactive(new TextBox { Left = x0 + 20, Width = 520, Text = Answer(doc.linkKey) ?? "" });
                    st.txtLink.TextChanged += doc.OnLinkChanged;
                    sv.AddSurveyRow(30, st.IsDocLinkVisible, (st.txtLink, 0));

                    var reset = new YesNoResetScope { capturedHasDocLink = true, capturedDependsOn = dependsOn != null, question = st };
                    sv.surveyResetActions.Add(reset.Reset);
                    if (dependsOn != null && byId.TryGetValue(dependsOn, out var parentQ))
                    {
                        var watch = new ParentWatcher { question = st };
                        watch.parentQ = new ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>>(
                            parentQ.Item1, parentQ.Item2, parentQ.Item3, parentQ.Item4, parentQ.Item5, parentQ.Item6, parentQ.Item7,
                            (parentQ.Item8.isNA, parentQ.Item8.showNA, parentQ.Item8.naWhen!, parentQ.Item8.naOptions!));
                        AddParentCallback(dependsOn, watch.OnParentAnswerChanged);
                    }
                }

                var sep = new Panel { Left = 20, Size = new Size(900, 1), BackColor = Color.FromArgb(225, 230, 240) };
                sv.surveyScroll.Controls.Add(sep);
                sv.AddSurveyRow(12, st.IsVisible5, (sep, 5));
            }
            sv.surveyClearing[0] = false;

            void AddParentCallback(string parentId, Action<string> cb)
            {
                if (!sv.parentChangeCallbacks.TryGetValue(parentId, out var list))
                    sv.parentChangeCallbacks[parentId] = list = new List<Action<string>>();
                list.Add(cb);
            }

            _surveyLock = sv.LockSurvey;
            _surveyCommit = sv.CommitSurvey;
            _surveyUnlocked = false;

            scope.detail.Controls.Add(sv.surveyScroll);
            scope.detail.Controls.Add(sv.surveyHeader);
            sv.RelayoutSurvey();
            sv.UpdateSurveyProgress();
        }

        // Per-section state of the Assessment tab: the section's name and its detail panel.
        private sealed partial class hg
        {
            public string name = "";
            public Panel detail = null!;
        }
    }
}
