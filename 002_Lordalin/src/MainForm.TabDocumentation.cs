/*
 * Builds the Documentation tab for the main form. A header bar holds a bulk-generate button, and
 * below it a split container puts a sectioned navigation column on the left and a document viewer
 * on the right. The viewer stacks a toolbar (export, repository link, RFC 3647 check, refresh)
 * above a rich-text view, a hidden web-browser panel and a spinner panel, all sharing the same
 * fill area. The navigation column is filled from fixed tables of document keys. Stored survey
 * answers supply a per-document link map, and the enrolled PKI servers decide which recovery
 * guides appear. The controls are built first, and the size, click and page-enter handlers that
 * position and drive them are wired last.
 */
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ══════════════════════════════════════════════════════════════
        // DOCUMENTATION TAB  — beautiful RichTextBox renderer
        // ══════════════════════════════════════════════════════════════
        #region Documentation tab
        TabPage BuildTabDocumentation() => new DocumentationTabScope { owner = this }.BuildTabDocumentation();

        // The Documentation tab's state: its controls, flyouts and handlers live in this closure.
        private sealed partial class DocumentationTabScope
        {
        /// <summary>
        /// Header, PDF viewer and spinner panels of the tab, kept on the scope so handlers other
        /// than the builder can reach them.
        /// </summary>
        public Panel pnlHeader, pnlPdfView, docSpinPanel;
        public Button btnBulkGen;
        public System.Windows.Forms.Timer docSpinTimer;
        /// <summary>
        /// Per-document repository links keyed by document key, compared case-insensitively; a
        /// document with no stored answer maps to an empty string.
        /// </summary>
        public Dictionary<string, string> docSurveyMap;
        /// <summary>
        /// Currently selected sub-button in each flyout, or null when none is selected; each is
        /// reset to null when its flyout is rebuilt below.
        /// </summary>
        public Button? activeCaBtn, activeCewsBtn, activeCepsBtn, activeNdesBtn;
        /// <summary>
        /// Top-down button lists inside the CA, CEWS, CEPS and NDES flyout panels.
        /// </summary>
        public FlowLayoutPanel caBtnFlow, cewsBtnFlow, cepsBtnFlow, ndesBtnFlow;

        /// <summary>
        /// Creates every control of the tab and assigns them to the scope's fields, then wires
        /// handlers. It must run before any of those handlers fire, because they read the fields it
        /// sets.
        /// </summary>
        internal TabPage BuildTabDocumentation()
        {
            var page = new TabPage("  📖  Documentation  ") { BackColor = ClrBackground, Padding = new Padding(0) };

            // ── Header toolbar ───────────────────────────────────────────────
            pnlHeader = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 48,
                BackColor = Color.FromArgb(230, 236, 248),
            };
            // Only size and look are set here; its position comes from the header's SizeChanged
            // handler, so it follows the right edge when the window resizes.
            btnBulkGen = new Button
            {
                Text      = Lang.T("⬇  Generate Documents"),
                Size      = new Size(184, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(44, 100, 170),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 9),
                Cursor    = Cursors.Hand,
            };
            btnBulkGen.FlatAppearance.BorderSize = 0;
            // Keeps the button 12 px from the header's right edge. A y of 9 centres the 30 px
            // button in the 48 px bar (9 + 30 + 9).
            pnlHeader.SizeChanged += (s, _) => btnBulkGen.Location = new Point(((Panel)s!).Width - btnBulkGen.Width - 12, 9);
            pnlHeader.Controls.Add(btnBulkGen);
            // This label fills the whole header. The button was added to the collection first, so
            // it sits in front of the label in z-order and stays clickable.
            pnlHeader.Controls.Add(new Label { Text = Lang.T("  PKI Documentation"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 80, 140) });
            btnBulkGen.Click += GenerateAllDocs_Click;

            // ── Split: left nav tree | right viewer ────────────────────────
            split = new SplitContainer
            {
                Dock             = DockStyle.Fill,
                IsSplitterFixed  = false,
                BorderStyle      = BorderStyle.None,
                BackColor        = ClrBackground,
            };
            // The splitter is sized once, on the first layout pass where the container is wide
            // enough; this flag records that it has been done.
            splitInitialized = false;
            split.Layout += (s, _) => {
                var sp = (SplitContainer)s!;
                // The width test requires room for both minimum panel sizes plus the splitter
                // before they are applied. Without the flag, every later layout pass would reset
                // the splitter and undo a width the user dragged.
                if (!splitInitialized && sp.Width >= 150 + 300 + sp.SplitterWidth) {
                    sp.Panel1MinSize      = 150;
                    sp.Panel2MinSize      = 300;
                    // This clamps a quarter of the width into 150..220. For example, width 1000
                    // gives 250, capped to 220, and width 500 gives 125, raised to 150.
                    sp.SplitterDistance   = Math.Max(150, Math.Min(220, sp.Width / 4));
                    splitInitialized      = true;
                }
            };

            // ── Nav tree panel (left) ───────────────────────────────────────
            var navPanel = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(220, 230, 248),
            };
            // WrapContents off with AutoScroll on gives a single scrolling column. Child widths
            // are not stretched automatically, so the navFlow SizeChanged handler further down
            // sets them.
            navFlow = new FlowLayoutPanel
            {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents  = false,
                AutoScroll    = true,
                Padding       = new Padding(6, 6, 6, 6),
            };
            navPanel.Controls.Add(navFlow);
            split.Panel1.Controls.Add(navPanel);

            // ── Viewer panel (right) ────────────────────────────────────────
            pnlDocToolbar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 40,
                BackColor = Color.FromArgb(235, 240, 252),
            };
            // Its bounds are assigned in the toolbar's SizeChanged handler, which leaves it the
            // space to the left of the repository controls.
            lblDocTitle = new Label
            {
                AutoSize  = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120),
            };
            // The export, repository and refresh controls all start hidden.
            btnWord = new Button
            {
                Text      = Lang.T("⬇  Word"),
                Size      = new Size(80, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(44, 100, 170),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8.5f),
                Cursor    = Cursors.Hand,
                Visible   = false,
            };
            btnWord.FlatAppearance.BorderSize = 0;
            btnPdf = new Button
            {
                Text      = Lang.T("⬇  PDF"),
                Size      = new Size(72, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(44, 100, 170),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8.5f),
                Cursor    = Cursors.Hand,
                Visible   = false,
            };
            btnPdf.FlatAppearance.BorderSize = 0;

            lblRepo = new Label
            {
                Text      = Lang.T("Repository:"),
                AutoSize  = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(60, 60, 80),
                Visible   = false,
            };
            txtRepo = new TextBox
            {
                Font        = new Font("Segoe UI", 8.5f),
                ForeColor   = Color.FromArgb(40, 40, 60),
                BorderStyle = BorderStyle.FixedSingle,
                Width       = 280,
                Visible     = false,
            };
            // The RFC 3647 check button is green, unlike the blue export buttons.
            btnValidateRfc = new Button
            {
                Text      = "🔍 RFC 3647",
                Size      = new Size(96, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 130, 70),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8.5f),
                Cursor    = Cursors.Hand,
                Visible   = false,
            };
            btnValidateRfc.FlatAppearance.BorderSize = 0;
            btnSaveRepo = new Button
            {
                Text      = "💾",
                Size      = new Size(28, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(44, 100, 170),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 9f),
                Cursor    = Cursors.Hand,
                Visible   = false,
            };
            btnSaveRepo.FlatAppearance.BorderSize = 0;
            // A separate ToolTip instance is created for each button that has a tooltip.
            new ToolTip().SetToolTip(btnSaveRepo, Lang.T("Save repository link"));
            btnClearRepo = new Button
            {
                Text      = "✕",
                Size      = new Size(26, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(160, 60, 60),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8.5f),
                Cursor    = Cursors.Hand,
                Visible   = false,
            };
            btnClearRepo.FlatAppearance.BorderSize = 0;
            new ToolTip().SetToolTip(btnClearRepo, Lang.T("Clear repository link"));
            btnDocRefresh = new Button
            {
                Text      = Lang.T("↻  Refresh"),
                Size      = new Size(92, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 110, 80),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8.5f),
                Cursor    = Cursors.Hand,
                Visible   = false,
            };
            btnDocRefresh.FlatAppearance.BorderSize = 0;
            new ToolTip().SetToolTip(btnDocRefresh, Lang.T("Re-query live server data and regenerate this recovery guide"));
            // The toolbar controls have no Dock or Anchor; their positions are all computed in the
            // SizeChanged handler below.
            pnlDocToolbar.Controls.AddRange(new Control[] {
                lblDocTitle,
                btnWord, btnPdf,
                lblRepo, txtRepo, btnSaveRepo, btnClearRepo,
                btnValidateRfc,
                btnDocRefresh,
            });
            // Lays the toolbar out from the right edge leftwards, each control placed relative to
            // the one before it. At width 1000: Word at 908, PDF at 830, Refresh at 732, Save at
            // 692, Clear at 662, RFC at 562. The text box then spans 274..554, and the title is
            // 392 wide.
            pnlDocToolbar.SizeChanged += (s, _) => {
                var tb = (Panel)s!;
                int right = tb.Width - 12;
                // A y of 7 centres the 26 px buttons in the 40 px toolbar (7 + 26 + 7).
                btnWord.Location        = new Point(right - btnWord.Width, 7);
                btnPdf.Location         = new Point(btnWord.Left - btnPdf.Width - 6, 7);
                btnDocRefresh.Location = new Point(btnPdf.Left - btnDocRefresh.Width - 6, 7);
                // RFC link group — right-anchored, leaving room for the refresh button
                int refreshLeft = btnDocRefresh.Left;
                btnSaveRepo.Location  = new Point(refreshLeft - btnSaveRepo.Width  - 12, 7);
                btnClearRepo.Location = new Point(btnSaveRepo.Left - btnClearRepo.Width - 4, 7);
                btnValidateRfc.Location = new Point(btnClearRepo.Left - btnValidateRfc.Width - 4, 7);
                // The text box ends 8 px before the RFC button (288 offset minus 280 width). Its y
                // of 9 centres the 22 px height in the bar.
                txtRepo.SetBounds(btnValidateRfc.Left - 288, 9, 280, 22);
                lblRepo.Location = new Point(txtRepo.Left - lblRepo.Width - 5, 12);
                // Math.Max keeps the title at least 20 px wide when the toolbar is narrow, where
                // the subtraction would go negative.
                lblDocTitle.SetBounds(10, 0, Math.Max(20, btnValidateRfc.Left - 170), 40);
            };

            // Read-only view that the documents are rendered into.
            rtfDoc = new RichTextBox
            {
                Dock        = DockStyle.Fill,
                ReadOnly    = true,
                BackColor   = ClrBackground,
                ForeColor   = Color.FromArgb(40, 40, 60),
                Font        = new Font("Segoe UI", 9.5f),
                BorderStyle = BorderStyle.None,
                WordWrap    = true,
                ScrollBars  = RichTextBoxScrollBars.Vertical,
                Padding     = new Padding(16),
            };
            // ScriptErrorsSuppressed stops the embedded browser from raising script-error dialogs.
            // The browser sits inside pnlPdfView, which starts hidden.
            wb = new WebBrowser  { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
            pnlPdfView = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = ClrBackground };
            pnlPdfView.Controls.Add(wb);
            // Wb_DocumentCompleted runs each time the browser finishes loading a document.
            wb.DocumentCompleted += Wb_DocumentCompleted;

            // Spinner panel — shown below the header while fresh data is being generated
            var (docSpinPanel_, docSpinTimer_) = MakeLockSpinner("Generating Fresh Migration Data…");
            // The spinner tuple is copied into the scope's fields so the panel and its timer can
            // be reached after this method returns.
            docSpinPanel = docSpinPanel_;
            docSpinTimer = docSpinTimer_;
            // Fill docking puts the spinner in the same area as the rich-text view and the PDF
            // panel, below the toolbar.
            docSpinPanel.Dock = DockStyle.Fill;

            // Docking is applied from the last-added control backwards. pnlDocToolbar, added last,
            // takes the top 40 px first, and the three fill controls share what remains.
            split.Panel2.Controls.Add(rtfDoc);
            split.Panel2.Controls.Add(pnlPdfView);
            split.Panel2.Controls.Add(docSpinPanel);
            split.Panel2.Controls.Add(pnlDocToolbar);

            // ── Build nav tree ──────────────────────────────────────────────
            var recoveryDocs = new (string key, string icon, string label, bool bold)[] {
                ("ca_deployment",   "🏛", "CA Deployment",              false),
                ("cdp_deploy",      "🔗", "CRL Distribution (CDP)",    false),
                ("cews_deploy",     "🌐", "Cert Enrollment Web (CEWS)",false),
                ("ceps_deploy",     "📋", "Cert Enrollment Policy (CEPS)", false),
                ("ndes_deploy",     "📱", "Network Device Enroll (NDES)",false),
                ("ocsp_deploy",     "🔍", "Online Responder (OCSP)",   false),
                ("cawe_deploy",     "🌐", "CA Web Enrollment",         false),
                ("hv_deploy",       "🖥", "Hyper-V Host (HV)",         false),
                ("db_deploy",       "🗄", "Database Server (DB)",      false),
                ("template_deploy", "📋", "Template Deployment",  false),
            };
            // Each entry is a document key, icon, label and bold flag; the key is what is passed
            // to AddDocNavButton and what the survey map is looked up by.
            var pkiGuides = new (string key, string icon, string label, bool bold)[] {
                ("pki_maintenance",      "🔧", "Maintenance Guide",      false),
                ("pki_security",         "🔒", "Security Guide",          false),
                ("pki_technical",        "📚", "Technical Reference",     false),
                ("pki_usage",            "👤", "Usage Guide",             false),
                ("pki_pqc",              "⚛", "Post-Quantum Roadmap",    false),
            };
            var drDocs = new (string key, string icon, string label, bool bold)[] {
                ("dr_overview",   "🆘", "DR Overview",            false),
                ("dr_checklist",  "✅", "DR Checklist",            false),
                ("dr_comms",      "📢", "Communication Plan",  false),
            };
            var refDocs = new (string key, string icon, string label, bool bold)[] {
                ("offline_access", "🔑", "Offline CA Access",     false),
            };
            var policyDocs = new (string key, string icon, string label, bool bold)[] {
                ("cp_policy",     "📄", "Certificate Policy (CP)",          false),
                ("cps_statement", "📄", "Practice Statement (CPS)",         false),
            };

            // Populate survey link map from stored answers (empty when not yet answered)
            {
                // Stored survey answers are read once, when the tab is built. Answers saved later
                // are not seen by this map until the tab is rebuilt.
                var answers = AppSettings.LoadAllSurveyAnswers();
                // Each document key maps to one survey answer. GetValueOrDefault turns a missing
                // answer into an empty string, so lookups on these keys never fail.
                docSurveyMap = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["pki_maintenance"]  = answers.GetValueOrDefault("issuing_ca_db_backup_link", ""),
                    ["pki_operations"]   = answers.GetValueOrDefault("lifecycle_doc_link",        ""),
                    ["pki_security"]     = answers.GetValueOrDefault("ir_plan_doc_link",          ""),
                    ["offline_access"]   = answers.GetValueOrDefault("offline_access_doc_doc_link", ""),
                    ["cp_policy"]        = answers.GetValueOrDefault("cp_doc_link",               ""),
                    ["cps_statement"]    = answers.GetValueOrDefault("cps_doc_link",              ""),
                };
            }

            // CA / CEWS / CEPS / NDES / OCSP / CDP flyout panel State
            activeBtn = null; activeCaBtn = null;
            // Each flyout is a hidden 192 px panel holding a top-down list. The 14 px left padding
            // indents its sub-buttons under the parent entry. The flyouts are built before the
            // navigation loops, which pass flags saying which entry each flyout follows.
            pnlCaFlyout = new Panel {
                Width       = 192,
                BackColor   = Color.FromArgb(208, 222, 244),
                Visible     = false,
                Margin      = Padding.Empty,
            };
            caBtnFlow = new FlowLayoutPanel {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents  = false,
                Padding       = new Padding(14, 2, 2, 4),
            };
            pnlCaFlyout.Controls.Add(caBtnFlow);

            pnlCewsFlyout = new Panel {
                Width     = 192,
                BackColor = Color.FromArgb(208, 222, 244),
                Visible   = false,
                Margin    = Padding.Empty,
            };
            cewsBtnFlow = new FlowLayoutPanel {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents  = false,
                Padding       = new Padding(14, 2, 2, 4),
            };
            pnlCewsFlyout.Controls.Add(cewsBtnFlow);
            activeCewsBtn = null;

            pnlCepsFlyout = new Panel {
                Width       = 192,
                BackColor   = Color.FromArgb(208, 222, 244),
                Visible     = false,
                Margin      = Padding.Empty,
            };
            cepsBtnFlow = new FlowLayoutPanel {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents  = false,
                Padding       = new Padding(14, 2, 2, 4),
            };
            pnlCepsFlyout.Controls.Add(cepsBtnFlow);
            activeCepsBtn = null;

            pnlNdesFlyout = new Panel {
                Width     = 192,
                BackColor = Color.FromArgb(208, 222, 244),
                Visible   = false,
                Margin    = Padding.Empty,
            };
            ndesBtnFlow = new FlowLayoutPanel {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents  = false,
                Padding       = new Padding(14, 2, 2, 4),
            };
            pnlNdesFlyout.Controls.Add(ndesBtnFlow);
            activeNdesBtn = null;

            pnlOcspFlyout = new Panel {
                Width     = 192, BackColor = Color.FromArgb(208, 222, 244),
                Visible   = false, Margin = Padding.Empty,
            };
            ocspBtnFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(14, 2, 2, 4),
            };
            pnlOcspFlyout.Controls.Add(ocspBtnFlow);
            activeOcspBtn = null;

            pnlCdpFlyout = new Panel {
                Width     = 192, BackColor = Color.FromArgb(208, 222, 244),
                Visible   = false, Margin = Padding.Empty,
            };
            cdpBtnFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(14, 2, 2, 4),
            };
            pnlCdpFlyout.Controls.Add(cdpBtnFlow);
            activeCdpBtn = null;

            pnlTmplFlyout = new Panel {
                Width     = 192, BackColor = Color.FromArgb(208, 222, 244),
                Visible   = false, Margin = Padding.Empty,
            };
            tmplBtnFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(14, 2, 2, 4),
            };
            pnlTmplFlyout.Controls.Add(tmplBtnFlow);
            activeTmplBtn = null;

            // PKI Guides flyout
            pnlMaintFlyout = new Panel {
                Width     = 192, BackColor = Color.FromArgb(208, 222, 244),
                Visible   = false, Margin = Padding.Empty,
            };
            maintBtnFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(14, 2, 2, 4),
            };
            pnlMaintFlyout.Controls.Add(maintBtnFlow);
            activeMaintBtn = null;

            // Starts empty before the navigation sections are created below.
            allSectionPanels = new List<Panel>();

            // Gate recovery guides on enrolled server roles.
            var _pkiServers = AppSettings.LoadPkiServers();
            // cdp_deploy, ocsp_deploy and template_deploy are always kept. Every other entry is
            // kept when any stored server has any one of the CA, WEB, PO or DEPLOY roles. With no
            // stored servers, only those three remain.
            recoveryDocs = recoveryDocs.Where(d =>
                d.key == "cdp_deploy"    || d.key == "ocsp_deploy"   ||
                d.key == "template_deploy"||
                _pkiServers.Any(r => AppSettings.HasRole(r.Value, Lordalin.Constants.Roles.CA))   ||
                _pkiServers.Any(r => AppSettings.HasRole(r.Value, Lordalin.Constants.Roles.WEB))   ||
                _pkiServers.Any(r => AppSettings.HasRole(r.Value, Lordalin.Constants.Roles.PO))   ||
                _pkiServers.Any(r => AppSettings.HasRole(r.Value, Lordalin.Constants.Roles.DEPLOY))
            ).ToArray();

            // Sections are added in a fixed order: recovery, PKI guides, disaster recovery,
            // reference, policy. Each recovery entry sets only the flag matching its own key, so
            // each flyout is inserted after one entry at most.
            var navRecovery = AddNavSection("Recovery Guides");
            foreach (var (key, icon, label, bold) in recoveryDocs)
                AddDocNavButton(navRecovery, key, icon, label,
                    insertCaFlyoutAfter: key == "ca_deployment",
                    insertCewsFlyoutAfter: key == "cews_deploy",
                    insertCepsFlyoutAfter: key == "ceps_deploy",
                    insertNdesFlyoutAfter: key == "ndes_deploy",
                    insertOcspFlyoutAfter: key == "ocsp_deploy",
                    insertCdpFlyoutAfter: key == "cdp_deploy",
                    insertTmplFlyoutAfter: key == "template_deploy",
                    insertMaintFlyoutAfter: false);

            var navPki = AddNavSection("PKI Guides");
            // Within the PKI guides, only the maintenance entry gets a flyout.
            foreach (var (key, icon, label, bold) in pkiGuides)
                AddDocNavButton(navPki, key, icon, label,
                    insertMaintFlyoutAfter: key == "pki_maintenance");

            var navDr = AddNavSection("Disaster Recovery");
            foreach (var (key, icon, label, bold) in drDocs)
                AddDocNavButton(navDr, key, icon, label);

            var navRef = AddNavSection("Reference");
            foreach (var (key, icon, label, bold) in refDocs)
                AddDocNavButton(navRef, key, icon, label);

            var navPolicy = AddNavSection("Policy Documents");
            foreach (var (key, icon, label, bold) in policyDocs)
                AddDocNavButton(navPolicy, key, icon, label);

            // ── Repository link wiring ──────────────────────────────────────
            txtRepo.Leave   += OnApplyRepoClick;
            // Leaving the text box and pressing a key in it both go through handlers defined with
            // the other repository handlers.
            txtRepo.KeyDown += OnRepoKeyDown;

            // Save and Clear write their audit entry (OnSaveRepoClick / OnClearRepoClick). The
            // green flash lasts 1200 ms. The one-shot timer stops and disposes itself, then
            // restores the colour set in the button's initialiser, so keep the two colours the
            // same.
            btnSaveRepo.Click  += (_, _) => { OnSaveRepoClick(btnSaveRepo, EventArgs.Empty); btnSaveRepo.BackColor = Color.DarkGreen; System.Windows.Forms.Timer t2 = new() { Interval = 1200 }; t2.Tick += (_, _) => { t2.Stop(); t2.Dispose(); btnSaveRepo.BackColor = Color.FromArgb(44, 100, 170); }; t2.Start(); };
            // Same one-shot flash as Save, but for the Clear button.
            btnClearRepo.Click += (_, _) => { OnClearRepoClick(btnClearRepo, EventArgs.Empty); btnClearRepo.BackColor = Color.DarkGreen; System.Windows.Forms.Timer t2 = new() { Interval = 1200 }; t2.Tick += (_, _) => { t2.Stop(); t2.Dispose(); btnClearRepo.BackColor = Color.FromArgb(160, 60, 60); }; t2.Start(); };

            // Refresh goes through OnRefreshClick, which the button's tooltip describes as
            // re-querying live server data.
            btnDocRefresh.Click += OnRefreshClick;

            // Word and PDF export each have their own handler; both buttons start hidden.
            btnWord.Click += OnExportWordClick;
            btnPdf.Click  += OnExportPdfClick;

            // ── Validate RFC 3647 survey links ──────────────────────────────
            btnValidateRfc.Click += OnValidateRfcClick;

            // ── Keep nav section widths in step with the nav panel ─────────
            navFlow.SizeChanged += (s, _) => {
                var nf = (FlowLayoutPanel)s!;
                // Each navigation section is a Panel; any FlowLayoutPanel inside it is set 4 px
                // narrower than the column's client area. A 200 px client width gives 196 px
                // lists.
                foreach (Control c in nf.Controls) {
                    if (c is Panel p)
                        foreach (Control sub in p.Controls)
                            if (sub is FlowLayoutPanel f) f.Width = nf.ClientSize.Width - 4;
                }
            };

            // The split container is added first so it is docked last and fills the space left
            // below the header.
            page.Controls.Add(split);
            // Add pnlHeader last so WinForms DockStyle.Fill positioning works correctly
            page.Controls.Add(pnlHeader);
            // Runs on every entry to the tab, not only the first. It re-applies the navigation
            // widths and toolbar layout, then calls the first-show handler.
            page.Enter += (_, _) => { OnNavFlowResize(navFlow, EventArgs.Empty); LayoutDocToolbar(); OnNavFirstShow(page, EventArgs.Empty); };
            return page;
        }
        }
    }

    /// <summary>Server role names as stored in the PKI server list (see AppSettings.HasRole).</summary>
    internal static class Constants
    {
        internal static class Roles
        {
            /// <summary>
            /// Role names compared by AppSettings.HasRole when the recovery guides are filtered;
            /// changing a value changes which stored servers match.
            /// </summary>
            internal const string CA = "CA", WEB = "WEB", PO = "PO", DEPLOY = "DEPLOY";
        }
    }
}
#endregion
