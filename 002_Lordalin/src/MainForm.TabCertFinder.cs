/*
 * Builds the Cert Finder tab: a top ribbon with a status choice and Search, Cancel and Export CSV
 * buttons, a left filter column with dynamic rows and a footer, and a results list with a field
 * pane and a full certificate panel beside it. BuildTabCertFinder creates every control and copies
 * the ones the handlers need into one CertFinderTabScope object, whose methods are subscribed as
 * the event handlers. Those scope fields are assigned before the first filter row is created and
 * before the handlers are wired, because the handlers read them. Selecting a result row feeds its
 * Tag tuple to PopulateDetailPanel, and the Revoke button passes the shown result to
 * RevokeCertFromFinderAsync.
 */
using System.Security.Cryptography.X509Certificates;

namespace Lordalin;

public partial class MainForm
{
    // ── Tab 2: Cert Finder ────────────────────────────────────────────────────
    private Panel BuildTabCertFinder()
    {
        // ── Root tab panel ────────────────────────────────────────────────────
        var tab = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
        // One font shared by most small controls in the tab and handed to the scope; fontSmBd is
        // its bold twin for the filter header.
        var fontSub  = new System.Drawing.Font("Segoe UI", 8.5f);
        var fontSmBd = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold);
        // The tab's handlers are members of the closure CertFinderTabScope; its fields are set below as the
        // controls they refer to are created.
        var cf = new CertFinderTabScope { epu = this, tab = tab, fontSub = fontSub };

        // ── Top filter ribbon ─────────────────────────────────────────────────
        var pnlTop = new Panel {
            Dock      = DockStyle.Top,
            Height    = 76,
            BackColor = System.Drawing.Color.FromArgb(230, 236, 252),
            Padding   = new Padding(12, 0, 12, 0),
        };

        // Row 1 – status combo + search/cancel/csv buttons
        var lblStatusCaption = new Label {
            Text = "Status:", AutoSize = true, Font = fontSub,
            ForeColor = System.Drawing.Color.FromArgb(30, 60, 120),
            Location  = new System.Drawing.Point(12, 13),
        };
        // The four entries below are read by position, and index 0, "Active + Revoked", is the
        // default set just after.
        var cmbStatus = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = fontSub, Width = 160,
            Location = new System.Drawing.Point(68, 10), TabIndex = 0, TabStop = true,
        };
        cmbStatus.Items.AddRange(new object[]
        {
            "Active + Revoked", "Active Only", "Revoked Only", "All Records",
        });
        cmbStatus.SelectedIndex = 0;
        // The combo, the Search button and the results list are also kept in form fields, next to
        // the copies the scope holds.
        _cmbCertFinderStatus = cmbStatus;

        // Tab order runs 0 to 3 across the ribbon row, then 9 for Add Filter and 10 for the
        // results list.
        var btnSearch = new Button {
            Text      = "  Search", Width = 100, Height = 30,
            FlatStyle = FlatStyle.Flat, BackColor = ClrBtnBlue, ForeColor = System.Drawing.Color.White,
            Font      = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold),
            Location  = new System.Drawing.Point(244, 7), Cursor = Cursors.Hand,
            TabIndex  = 1, TabStop = true,
        };
        btnSearch.FlatAppearance.BorderSize = 0;
        _btnCertSearch = btnSearch;
        // Search is registered in the form's trial-refresh list and the update runs at once, so
        // the new button gets the current state straight away.
        _trialRefreshButtons.Add(btnSearch);
        UpdateTrialRefreshButtons();

        var btnCancel = new Button {
            Text      = "  Cancel", Width = 80, Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(160, 30, 30), ForeColor = System.Drawing.Color.White,
            Font      = fontSub, Enabled = false,
            Location  = new System.Drawing.Point(352, 7), Cursor = Cursors.Hand,
            TabIndex  = 2, TabStop = true,
        };
        btnCancel.FlatAppearance.BorderSize = 0;

        // Export CSV starts disabled and is also listed in the form's export guards.
        var btnExportCsv = new Button {
            Text      = "  Export CSV", Width = 110, Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(40, 110, 60), ForeColor = System.Drawing.Color.White,
            Font      = fontSub, Enabled = false,
            Location  = new System.Drawing.Point(444, 7), Cursor = Cursors.Hand,
            TabIndex  = 3, TabStop = true,
        };
        btnExportCsv.FlatAppearance.BorderSize = 0;
        _exportGuards.Add(btnExportCsv);
        if (IsEvaluationMode) { btnExportCsv.Enabled = false; }

        // Docked to the bottom of the 76-pixel ribbon, so it takes the lower 28 pixels under the
        // button row, which spans y 7 to 37.
        var lblStatus = new Label {
            Text      = Lordalin.Helpers.Lang.T("Add one or more filters, then click Search."),
            AutoSize  = false, Dock = DockStyle.Bottom, Height = 28,
            Font      = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Italic),
            ForeColor = System.Drawing.Color.FromArgb(80, 80, 110),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0),
        };

        // Add row-1 controls directly to pnlTop
        pnlTop.Controls.AddRange(new Control[] { lblStatusCaption, cmbStatus, btnSearch, btnCancel, btnExportCsv, lblStatus });

        // ── Results count bar ─────────────────────────────────────────────────
        var pnlCountBar = new Panel {
            Dock      = DockStyle.Bottom,
            Height    = 26,
            BackColor = System.Drawing.Color.FromArgb(220, 228, 245),
        };
        // Fills the 26-pixel count bar under the whole tab; its text is filled in by the scope
        // after a search.
        var lblResultCount = new Label {
            Dock      = DockStyle.Fill,
            Font      = fontSub,
            ForeColor = System.Drawing.Color.FromArgb(60, 60, 100),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding   = new Padding(12, 0, 0, 0),
        };
        pnlCountBar.Controls.Add(lblResultCount);

        // ── Splitter between left panel and results ───────────────────────────
        var pnlLeft = new Panel {
            Dock = DockStyle.Left, Width = 380, BackColor = ClrBackground,
        };
        // A 1-pixel coloured strip that only draws the line between the filter column and the
        // results; it has no drag behaviour.
        var splitter = new Panel {
            Dock      = DockStyle.Left, Width = 1,
            BackColor = System.Drawing.Color.FromArgb(180, 195, 225),
        };

        // ── Filter canvas (scrollable, fills pnlLeft above the footer) ────────
        var pnlFilterScroll = new Panel {
            Dock       = DockStyle.Fill,
            AutoScroll = true,
            BackColor  = ClrBackground,
            Padding    = new Padding(12, 10, 8, 8),
        };

        // Header at y 0 and wildcard hint at y 22 sit above the rows panel, which starts at y 50
        // inside the scrolling canvas.
        var lblFilterHdr = new Label {
            Text = "── Filters ──", AutoSize = true,
            Font = fontSmBd,
            ForeColor = System.Drawing.Color.FromArgb(70, 70, 120),
            Location = new System.Drawing.Point(0, 0),
        };
        var lblWildcardHint = new Label {
            Text = "Use * as wildcard, e.g.  john*  or  *doe*",
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 8f, FontStyle.Italic),
            ForeColor = System.Drawing.Color.Gray,
            Location = new System.Drawing.Point(0, 22),
        };

        // GrowAndShrink makes this panel's height follow its filter rows, so the canvas's
        // AutoScroll shows a scrollbar once the rows are taller than the space above the footer.
        var pnlRows = new Panel {
            AutoSize     = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location     = new System.Drawing.Point(0, 50),
            Width        = 350,
            BackColor    = ClrBackground,
        };
        // ── Show Results from Lordalin DB checkbox
        var chkShowLordalinDb = new CheckBox {
            Name      = "cf_chkShowLordalinDb",
            Text      = "Show Results from Lordalin DB",
            Location  = new System.Drawing.Point(30, 12),   // above Add Filter button
            AutoSize  = true,
            Font      = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(30, 60, 120),
            Cursor    = Cursors.Hand,
            Visible   = false,
        };

        // Add Filter spans x 30 to 190 and Reset spans x 194 to 354, leaving a 4-pixel gap, both
        // at y 44 under the checkbox row.
        var btnAddFilter = new Button {
            Text      = "  ＋  Add Filter", Width = 160, Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(44, 100, 170), ForeColor = System.Drawing.Color.White,
            Font      = fontSub, Location = new System.Drawing.Point(30, 44), Cursor = Cursors.Hand,
            TabIndex  = 9, TabStop = true,
        };
        btnAddFilter.FlatAppearance.BorderSize = 0;

        // The Fill-docked canvas goes into pnlLeft before the Bottom-docked footer, so WinForms
        // docks the footer first and the canvas fills only the space above it.
        pnlFilterScroll.Controls.AddRange(new Control[] { lblFilterHdr, lblWildcardHint, pnlRows });
        pnlLeft.Controls.Add(pnlFilterScroll);

        // ── Reset-filters footer (ribbon under the Filters section) ───────────
        var pnlCfBottom = new Panel {
            Dock      = DockStyle.Bottom,
            Height    = 140,           // sized for: chkShowLordalinDb + filter buttons + DNS note below
            BackColor = System.Drawing.Color.FromArgb(230, 236, 252),
            Padding   = new Padding(12, 8, 8, 8),
        };

        // DNS warning label — inside pnlCfBottom, hidden at rest.
        var lblDnsWarn = new Label {
            Text      = "⚠ DNS Name (SAN) filter requires a per-certificate lookup and may take a very long time on CAs with large databases.",
            Font      = new System.Drawing.Font("Segoe UI", 8.25f, FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(160, 80, 0),
            Location  = new System.Drawing.Point(12, 82),   // below Reset button, inside pnlCfBottom
            Size      = new System.Drawing.Size(356, 54),
            Visible   = false,
        };

        // Reset clears the filter rows through the scope's BtnClearFilters_Click.
        var btnResetFilters = new Button {
            Text      = "  ✕  Reset", Width = 160, Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(160, 50, 50), ForeColor = System.Drawing.Color.White,
            Font      = fontSub, Location = new System.Drawing.Point(194, 44), Cursor = Cursors.Hand,
        };
        btnResetFilters.FlatAppearance.BorderSize = 0;

        // The footer holds the database checkbox at y 12, the two filter buttons at y 44 and the
        // DNS warning at y 82; the warning's 54-pixel height ends at 136, inside the 140-pixel
        // footer.
        pnlCfBottom.Controls.Add(chkShowLordalinDb);
        pnlCfBottom.Controls.Add(btnAddFilter);
        pnlCfBottom.Controls.Add(btnResetFilters);
        pnlCfBottom.Controls.Add(lblDnsWarn);
        pnlLeft.Controls.Add(pnlCfBottom);

        // The checkbox and both panels must be in the scope before the subscriptions and the
        // direct call below, because PositionLordalinChk reads them.
        cf.chkShowLordalinDb = chkShowLordalinDb; cf.pnlCfBottom = pnlCfBottom; cf.pnlLeft = pnlLeft;
        // Reposition checkbox each time pnlCfBottom becomes visible — by then it has its real width
        pnlCfBottom.VisibleChanged += (_, _) => cf.PositionLordalinChk();
        // Also on HandleCreated for when the controls are first wired up
        pnlCfBottom.HandleCreated += (_, _) => cf.PositionLordalinChk();
        // Run once now; the VisibleChanged, HandleCreated and Layout calls centre it again once
        // the footer has its real width.
        cf.PositionLordalinChk();

        // ── Spinner overlay inside the left panel ─────────────────────────────
        var (cfSpinPanel, cfSpinTimer) = MakeLockSpinner("Searching certificates…");
        // The spinner matches pnlLeft's width at 110 pixels high, and its anchors keep it on the
        // bottom edge when the panel resizes.
        cfSpinPanel.Size   = new System.Drawing.Size(pnlLeft.Width, 110);
        cfSpinPanel.Anchor = AnchorStyles.Bottom |
                             AnchorStyles.Left | AnchorStyles.Right;
        pnlLeft.Controls.Add(cfSpinPanel);
        // Brought to the front so it draws over the filter canvas and the footer while a search
        // runs.
        cfSpinPanel.BringToFront();

        // Anchoring alone does not track the width here, so each resize copies pnlLeft's width to
        // the spinner.
        pnlLeft.Resize += (_, _) => { cfSpinPanel.Width = pnlLeft.Width; };
        pnlLeft.Layout += (_, _) => { cf.PositionLordalinChk(); };

        // ── Results panel (right side, fills remaining space) ─────────────────
        var pnlResults = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        // Details view with checkboxes and multi-select, so rows can be both ticked and selected.
        var lstResults = new ListView {
            Dock          = DockStyle.Fill,
            View          = View.Details,
            FullRowSelect = true,
            MultiSelect   = true,
            CheckBoxes    = true,
            GridLines     = true,
            Font          = fontSub,
            BackColor     = System.Drawing.Color.White,
            BorderStyle   = BorderStyle.None,
            TabIndex      = 10,
            TabStop       = true,
        };
        // Ten columns in a fixed order; the right-click column index recorded below counts from 0
        // at CA, so a click in the Template cell gives 3.
        lstResults.Columns.Add("CA",             130);
        lstResults.Columns.Add("Request ID",      80);
        lstResults.Columns.Add("Requester Name", 160);
        lstResults.Columns.Add("Template",      155);
        lstResults.Columns.Add("Common Name",    180);
        lstResults.Columns.Add("RITM",           120);
        lstResults.Columns.Add("Expires",        110);
        lstResults.Columns.Add("Serial Number",  160);
        lstResults.Columns.Add("Thumbprint",     220);
        lstResults.Columns.Add("Status",          90);

        _lstCertFinderResults = lstResults;

        // Build once and reuse
        var ctxResults = new ContextMenuStrip();

        // Right-click menu helpers -- capture click position in MouseDown
        var ctxClickPoint = System.Drawing.Point.Empty;
        int ctxClickCol   = -1;
        // Right-button presses store the click point and column in locals and in the scope, where
        // the context-menu handlers read them.
        lstResults.MouseDown += (_, mdArgs) =>
        {
            // Left and middle clicks pass through with no change to the stored point or selection.
            if (mdArgs.Button != MouseButtons.Right) return;
            ctxClickPoint = new System.Drawing.Point(mdArgs.X, mdArgs.Y);
            var hit = lstResults.HitTest(mdArgs.Location);
            // When the hit has no subitem the lifted comparison is false and the column is -1;
            // otherwise it is the subitem's position in its row.
            ctxClickCol = hit.SubItem?.Bounds.X >= 0
                ? hit.Item!.SubItems.IndexOf(hit.SubItem) : -1;
            cf.ctxClickPoint = ctxClickPoint; cf.ctxClickCol = ctxClickCol;
            // If the right-clicked row is not already selected, select only that row.
            // If it is already part of an existing selection, keep the full selection.
            if (hit.Item is not null && !hit.Item.Selected)
            {
                // Clearing first makes the right-clicked row the only selection, so menu actions
                // apply to the row under the cursor.
                lstResults.SelectedItems.Clear();
                hit.Item.Selected = true;
            }
        };

        // ── Right-click ListView context menu ────────────────────────────────
        ctxResults.Opening += cf.ctxResults_Opening;
        // The menu is built once and its items are handled by the scope's Opening handlers, which
        // run in subscription order.
        lstResults.ContextMenuStrip = ctxResults;
        lstResults.MouseDoubleClick += cf.LstResults_MouseMoveAsync;
        lstResults.SelectedIndexChanged += cf.LstResults_SelectionChanged;
        // Double-click, selection change and key presses on the list are also routed to the scope.
        lstResults.KeyDown += cf.LstResults_KeyDown;
        // This Opening handler is subscribed after ctxResults_Opening, so it runs after
        // it.
        ctxResults.Opening += cf.CtxResults_Opening_ExtendedSelectAll;

        // ── Empty / placeholder state in the results area ─────────────────────
        var pnlResultsPlaceholder = MakeEmptyState(
            "Results will appear here after you click Search.",
            System.Drawing.Color.FromArgb(160, 160, 180),
            size: new System.Drawing.Size(200, 120));
        // MakeEmptyState keeps its Label in the panel's Tag; the non-null cast throws if anything
        // else is stored there.
        var lblResultsPlaceholder = (Label)pnlResultsPlaceholder.Tag!;

        // DNS DataGrid warning label — shown above the grid
        var lblDnsWarnGrid = new Label {
            Text      = "⚠ DNS Name (SAN) filter requires a per-certificate lookup and may take a very long time on CAs with large databases.",
            Dock      = DockStyle.Top,
            Height    = 36,
            Font      = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(160, 80, 0),
            BackColor = System.Drawing.Color.FromArgb(255, 245, 220),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding   = new Padding(10, 0, 10, 0),
            Visible   = false,
        };

        // Gone Fishing state
        var pnlGoneFishing = MakeEmptyState(
            "Gone Fishing, you may have time for a bite.\n\nWe'll keep searching even if you visit another area of Lordalin.",
            System.Drawing.Color.FromArgb(120, 140, 180),
            size: new System.Drawing.Size(180, 108));
        // The Gone Fishing notice starts hidden, leaving the placeholder as the first view of the
        // results area.
        pnlGoneFishing.Visible = false;

        // The list is added first so it docks last: the Top-docked DNS banner claims its strip
        // first, and the list fills what remains below it.
        pnlResults.Controls.Add(lstResults);
        pnlResults.Controls.Add(pnlGoneFishing);
        pnlResults.Controls.Add(lblDnsWarnGrid);
        pnlResults.Controls.Add(pnlResultsPlaceholder);

        // ── Dynamic filter rows ───────────────────────────────────────────────
        int rowY   = 0;

        // Compute CM filter index and label from current PendingOuPattern.
        var cmDropLabel  = System.Text.RegularExpressions.Regex.Replace(_userSettings!.PendingOuPattern.Trim(), @"[\*\?]", "").Trim();
        bool hasCmFilter = !string.IsNullOrEmpty(cmDropLabel);
        // With a non-empty label the scope gets index 9; with an empty label hasCmFilter is false
        // and the index is -1.
        int cmFilterIdx  = hasCmFilter ? 9 : -1;

        Action checkDnsWarning = () => { }; // stub; replaced below before any event fires
        checkDnsWarning = cf.UpdateDnsWarning;

        // Everything the scope's handlers and CreateFilterRow read is assigned here, before the
        // first row and the button subscriptions below.
        cf.pnlLeft = pnlLeft; cf.pnlCfBottom = pnlCfBottom; cf.cfSpinPanel = cfSpinPanel; cf.cfSpinTimer = cfSpinTimer;
        cf.chkShowLordalinDb = chkShowLordalinDb; cf.lstResults = lstResults; cf.ctxResults = ctxResults; cf.pnlRows = pnlRows;
        // rowY is an int, so the scope gets its own copy of 0; later changes on either side do not
        // reach the other.
        cf.rowY = rowY; cf.hasCmFilter = hasCmFilter; cf.cmDropLabel = cmDropLabel; cf.cmFilterIdx = cmFilterIdx;
        cf.checkDnsWarning = checkDnsWarning; cf.lblDnsWarn = lblDnsWarn; cf.pnlFilterScroll = pnlFilterScroll;
        cf.cmbStatus = cmbStatus; cf.btnExportCsv = btnExportCsv; cf.lblStatus = lblStatus; cf.lblResultCount = lblResultCount;
        cf.pnlResultsPlaceholder = pnlResultsPlaceholder; cf.lblResultsPlaceholder = lblResultsPlaceholder; cf.lblDnsWarnGrid = lblDnsWarnGrid;
        cf.pnlGoneFishing = pnlGoneFishing; cf.btnSearch = btnSearch; cf.btnCancel = btnCancel; cf.pnlResults = pnlResults;
        // The tab opens with one filter row already built by the scope.
        pnlRows.Controls.Add(cf.CreateFilterRow(true));

        btnAddFilter.Click           += cf.BtnAddFilter_Click;
        btnResetFilters.Click        += cf.BtnClearFilters_Click;

        // ── Search button ─────────────────────────────────────────────────────
        CancellationTokenSource? _cts = null; // active cancellation token source — set during search

        // Search, Export CSV and Cancel all run in the scope, which holds the combo, status labels
        // and result list they use.
        btnSearch.Click    += cf.BtnSearch_Click;
        btnExportCsv.Click += cf.BtnExportCsv_Click;
        btnCancel.Click    += cf.BtnCancel_Click;

        // ── Detail panel (inside the results area) ────────────────────────────
        var pnlDetail = new Panel {
            Width     = 460,
            BackColor = System.Drawing.Color.White,
            Visible   = false,
        };

        // A 6-pixel strip on the pane's left edge with a resize cursor; its drag handling lives in
        // the scope's MouseDown and MouseMove handlers.
        var pnlDetailGrip = new Panel {
            Dock      = DockStyle.Left,
            Width     = 6,
            BackColor = System.Drawing.Color.FromArgb(180, 196, 220),
            Cursor    = Cursors.SizeWE,
        };
        int _detailGripX0 = 0;
        int _detailGripW0 = 0;
        pnlDetailGrip.MouseDown += cf.DetailGrip_MouseDown;
        pnlDetailGrip.MouseMove += cf.DetailGrip_MouseMove;

        var pnlDetailHeader = new Panel {
            Dock      = DockStyle.Top,
            Height    = 40,
            BackColor = System.Drawing.Color.FromArgb(230, 236, 248),
            Padding   = new Padding(8, 0, 8, 0),
        };

        // Close sits at x 8 to 92, the title at x 102 to 322, and Revoke at x 336, so the header's
        // three controls do not overlap.
        var btnDetailClose = new Button {
            Text      = "  ✕  Close", Width = 84, Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(100, 110, 130), ForeColor = System.Drawing.Color.White,
            Font      = new System.Drawing.Font("Segoe UI", 8.5f),
            Location  = new System.Drawing.Point(8, 6), Cursor = Cursors.Hand,
        };
        btnDetailClose.FlatAppearance.BorderSize = 0;
        btnDetailClose.Click += cf.BtnCloseDetail_Click;

        var lblDetailTitle = new Label {
            AutoSize  = false,
            Location  = new System.Drawing.Point(102, 0),
            Size      = new System.Drawing.Size(220, 40),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Font      = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(30, 60, 120),
            Text      = "Certificate Details",
        };

        // Revoke stays hidden and disabled until PopulateDetailPanel finds a revocable result.
        var btnRevoke = new Button {
            Text      = "  🚫  Revoke", Width = 110, Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(160, 30, 30), ForeColor = System.Drawing.Color.White,
            Font      = new System.Drawing.Font("Segoe UI", 8.5f),
            Location  = new System.Drawing.Point(336, 6), Cursor = Cursors.Hand,
            Enabled   = false, Visible = false,
        };
        btnRevoke.FlatAppearance.BorderSize = 0;

        string? _detailSerial            = null;
        string? _detailCaConfig          = null;
        string? _detailCaName            = null;
        string? _detailRequester         = null;
        string? _detailCN                = null;
        X509Certificate2? _detailCert    = null;

        pnlDetailHeader.Controls.AddRange(new Control[] { btnDetailClose, lblDetailTitle, btnRevoke });

        // Field and Value columns total 438 pixels, within the 460-pixel pane less the 6-pixel
        // grip.
        var lstDetailFields = new ListView {
            Dock          = DockStyle.Fill,
            View          = View.Details,
            FullRowSelect = true,
            GridLines     = false,
            MultiSelect   = false,
            Scrollable    = true,
            Font          = new System.Drawing.Font("Segoe UI", 8.5f),
            BackColor     = System.Drawing.Color.White,
            BorderStyle   = BorderStyle.None,
        };
        lstDetailFields.Columns.Add("Field", 150);
        lstDetailFields.Columns.Add("Value", 288);

        // The copy menu for the field list is enabled and handled by the scope, which reads the
        // selected field row.
        var ctxDetail   = new ContextMenuStrip();
        var mnuDCopyVal = new ToolStripMenuItem("Copy value");
        var mnuDCopyRow = new ToolStripMenuItem("Copy field + value");
        ctxDetail.Items.AddRange(new ToolStripItem[] { mnuDCopyVal, mnuDCopyRow });
        ctxDetail.Opening += cf.CtxDetail_Opening;
        mnuDCopyVal.Click += cf.MnuDCopyVal_Click;
        mnuDCopyRow.Click += cf.MnuDCopyRow_Click;
        lstDetailFields.ContextMenuStrip = ctxDetail;

        // The list is added first and the grip last, so the grip docks first along the full left
        // edge, the header takes the top beside it, and the list fills the rest.
        pnlDetail.Controls.Add(lstDetailFields);
        pnlDetail.Controls.Add(pnlDetailHeader);
        pnlDetail.Controls.Add(pnlDetailGrip);
        // pnlDetail is not docked; PopulateDetailPanel and the scope's resize handler set its
        // bounds against pnlResults.
        pnlResults.Controls.Add(pnlDetail);
        pnlResults.SizeChanged += cf.PnlResults_Resize;

        // ── Full certificate detail panel (right side of the results area) ────
        _pnlCertFullDetailSep = new Panel {
            Dock      = DockStyle.Right,
            Width     = 1,
            BackColor = System.Drawing.Color.FromArgb(180, 196, 220),
            Visible   = false,
        };

        // Docked right inside the results area, so when shown it narrows the Fill-docked result
        // list by its 580 pixels.
        _pnlCertFullDetail = new Panel {
            Dock      = DockStyle.Right,
            Width     = 580,
            BackColor = System.Drawing.Color.FromArgb(248, 250, 255),
            Visible   = false,
        };

        var pnlCertFullHeader = new Panel {
            Dock      = DockStyle.Top,
            Height    = 48,
            BackColor = System.Drawing.Color.FromArgb(44, 100, 170),
            Padding   = new Padding(12, 0, 8, 0),
        };
        // Header text starts empty and is filled by the code that opens the full panel.
        _lblCertFullHeader = new Label {
            Dock      = DockStyle.Fill,
            Text      = "",
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Font      = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = System.Drawing.Color.White,
            BackColor = System.Drawing.Color.Transparent,
        };
        // Close is docked right and added after the Fill label, so it claims the right edge before
        // the label fills the rest.
        var btnCertFullClose = new Button {
            Text      = "✕", Dock = DockStyle.Right, Width = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(44, 100, 170), ForeColor = System.Drawing.Color.White,
            Font      = new System.Drawing.Font("Segoe UI", 10f),
        };
        btnCertFullClose.FlatAppearance.BorderSize = 0;
        btnCertFullClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(80, 130, 200);
        btnCertFullClose.Click += cf.BtnCloseFullDetail_Click;
        pnlCertFullHeader.Controls.Add(_lblCertFullHeader);
        pnlCertFullHeader.Controls.Add(btnCertFullClose);

        var pnlCertFullFooter = new Panel {
            Dock      = DockStyle.Bottom,
            Height    = 28,
            BackColor = System.Drawing.Color.FromArgb(220, 228, 244),
        };
        // Footer status text starts empty; Copy All docks on the right in the same way as the
        // header's close button.
        _lblCertFullStatus = new Label {
            Dock      = DockStyle.Fill,
            Text      = "",
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding   = new Padding(10, 0, 0, 0),
            Font      = new System.Drawing.Font("Segoe UI", 8.5f),
            ForeColor = System.Drawing.Color.FromArgb(60, 80, 130),
        };
        var btnCertFullCopyAll = new Button {
            Text      = "Copy All", Dock = DockStyle.Right, Width = 90, Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(44, 100, 170), ForeColor = System.Drawing.Color.White,
            Font      = new System.Drawing.Font("Segoe UI", 8.5f),
        };
        btnCertFullCopyAll.FlatAppearance.BorderSize = 0;
        btnCertFullCopyAll.Click += cf.BtnCopyFullDetail_Click;
        pnlCertFullFooter.Controls.Add(_lblCertFullStatus);
        pnlCertFullFooter.Controls.Add(btnCertFullCopyAll);

        // Scrollable body of the full panel, added first so the header and footer dock before it
        // fills the space between them.
        _pnlCertSections = new Panel {
            Dock       = DockStyle.Fill,
            AutoScroll = true,
            BackColor  = System.Drawing.Color.FromArgb(248, 250, 255),
        };

        _pnlCertFullDetail.Controls.Add(_pnlCertSections);
        _pnlCertFullDetail.Controls.Add(pnlCertFullFooter);
        _pnlCertFullDetail.Controls.Add(pnlCertFullHeader);
        pnlResults.Controls.Add(_pnlCertFullDetail);
        pnlResults.Controls.Add(_pnlCertFullDetailSep);

        // Revoke runs in the scope using the result last passed to PopulateDetailPanel.
        btnRevoke.Click += cf.BtnRevoke_Click;

        CancellationTokenSource? _detailCts = null;

        // A second selection handler, subscribed after the scope's, that keeps the field pane in
        // step with the first selected row.
        lstResults.SelectedIndexChanged += (_, _) =>
        {
            // Key built from the first selected row's CA and Request ID, e.g. "CA01" and "1234"
            // give "CA01|1234"; with nothing selected it is null.
            var nudgeItem = lstResults.SelectedItems.Count > 0
                ? lstResults.SelectedItems[0] : null;
            var nudgeSel = nudgeItem is null ? null
                : nudgeItem.Text + "|" + (nudgeItem.SubItems.Count > 1 ? nudgeItem.SubItems[1].Text : "");
            // Only the CA and Request ID of the first selected item are compared. Reselecting, or a multi-select
            // change that keeps the same first item, returns early and leaves the detail panel as
            // it is.
            if (nudgeSel == this.lastNudgeKey) return;

            // Close any secondary window that was opened from the previous detail view.
            cf._detailCts?.Cancel();
            // A new key hides the full certificate panel before the field pane is refilled.
            HideCertFullDetail();

            // Stored before the pane is filled, so a repeat of this key returns early above.
            this.lastNudgeKey = nudgeSel;
            // An empty CA cell or no selection hides the pane and clears its stored result instead
            // of filling it.
            if (!string.IsNullOrEmpty(nudgeItem?.Text) && lstResults.SelectedItems[0] is { } selectedItem)
                cf.PopulateDetailPanel(selectedItem);
            else
                cf.HideDetailPanel();
        };

        // The field pane's controls are handed to the scope here, where PopulateDetailPanel and
        // HideDetailPanel use them.
        cf.pnlDetail = pnlDetail; cf.lstDetailFields = lstDetailFields; cf.mnuDCopyVal = mnuDCopyVal; cf.mnuDCopyRow = mnuDCopyRow;
        cf.btnRevoke = btnRevoke; cf.lblDetailTitle = lblDetailTitle;

        // ── Assemble tab ──────────────────────────────────────────────────────
        tab.Controls.Add(pnlResults);
        // Added in reverse docking order: the Fill-docked results go in first, so the top ribbon
        // and count bar take full-width edges, then the left column and splitter, and the results
        // fill the rest.
        tab.Controls.Add(splitter);
        tab.Controls.Add(pnlLeft);
        tab.Controls.Add(pnlCountBar);
        tab.Controls.Add(pnlTop);

        // Showing or hiding the tab is handled by the scope.
        tab.VisibleChanged += cf.CertFinderTab_VisibleChanged;

        return tab;
    }

    // Key (CA and Request ID) of the result row the detail pane shows; a repeat selection of the
    // same row leaves the pane as it is.
    private string? lastNudgeKey;

    private void HideCertFullDetail()
    {
        // Both panels are created in BuildTabCertFinder; before that this call does nothing.
        if (_pnlCertFullDetail != null) _pnlCertFullDetail.Visible = false;
        if (_pnlCertFullDetailSep != null) _pnlCertFullDetailSep.Visible = false;
    }

    // Cert Finder detail pane and footer members of the tab's closure.
    private sealed partial class CertFinderTabScope
    {
        // The "Show Results from Lordalin DB" box sits centred above the filter buttons.
        internal void PositionLordalinChk()
        {
            // Uses the footer's client width; before layout it can be 0, and the call returns,
            // waiting for a later event.
            int w = pnlCfBottom.ClientSize.Width;
            if (w <= 0) return;
            // Centres horizontally and clamps to 12: with a 380-pixel footer and a 230-pixel box,
            // x is (380 - 230) / 2 = 75; a box wider than the footer stays at 12.
            chkShowLordalinDb.Location = new Point(Math.Max(12, (w - chkShowLordalinDb.Width) / 2), 12);
        }

        /// <summary>Fills the detail pane with the fields of one result row and shows it at the right.</summary>
        internal void PopulateDetailPanel(ListViewItem item)
        {
            // Rows whose Tag is not the four-part tuple of result, template name, short code and
            // template OID hide the pane instead of filling it.
            if (item.Tag is not ValueTuple<Services.CertSearchResult, string, string, string> tag) { HideDetailPanel(); return; }
            var (r, templateName, shortCode, templateOid) = tag;
            // The shown result and its key values are kept in scope fields, which Revoke reads
            // later and HideDetailPanel clears.
            _detailCert      = r;
            _detailSerial    = r.SerialNumber;
            _detailCaConfig  = r.CaConfig;
            _detailCaName    = r.CaName;
            _detailRequester = r.RequesterName;
            _detailCN        = r.CommonName;
            lblDetailTitle.Text = string.IsNullOrEmpty(r.CommonName) ? "Certificate Details" : r.CommonName;

            // BeginUpdate and EndUpdate wrap the refill so the list redraws once instead of once
            // per added row.
            lstDetailFields.BeginUpdate();
            lstDetailFields.Items.Clear();
            // Adds a row only for a non-empty value, so a result with no Subject Alternative Name
            // shows no SAN row at all.
            void F(string field, string? value)
            {
                if (string.IsNullOrEmpty(value)) return;
                var li = new ListViewItem(field);
                li.SubItems.Add(value);
                lstDetailFields.Items.Add(li);
            }
            F("CA", r.CaName);
            F("CA Config", r.CaConfig);
            F("Request ID", r.RequestId);
            F("Requester", r.RequesterName);
            F("Template", templateName);
            F("Template Short Name", shortCode);
            F("Template OID", templateOid);
            F("Common Name", r.CommonName);
            F("Subject", r.SubjectOU);
            F("Subject Alternative Name", r.SubjectAltName);
            F("Expires", r.NotAfter);
            F("Serial Number", r.SerialNumber);
            F("Thumbprint", r.Thumbprint);
            // A result no longer on the CA keeps its disposition but gets a prefix, so a
            // disposition D shows as "Missing from CA · D".
            F("Status", r.ExistsOnCa ? r.Disposition : "Missing from CA · " + r.Disposition);
            lstDetailFields.EndUpdate();

            // Revoke is shown only for results still on the CA with a revocable disposition, and
            // is also disabled, though visible, when the license status is Expired.
            bool revocable = r.ExistsOnCa && IsRevocableDisposition(r.Disposition);
            btnRevoke.Visible = revocable;
            btnRevoke.Enabled = revocable && epu._licenseStatus != Models.AppSettings.LicenseStatus.Expired;

            // Pins the pane to the right edge at full height: in a 1200-pixel-wide results area
            // the 460-pixel pane starts at x 740.
            pnlDetail.SetBounds(pnlResults.ClientSize.Width - pnlDetail.Width, 0, pnlDetail.Width, pnlResults.ClientSize.Height);
            pnlDetail.Visible = true;
            // Brought in front of the result list and the other children of the results area.
            pnlDetail.BringToFront();
        }

        internal void HideDetailPanel()
        {
            // Clearing the stored result means a later Revoke click returns at once without
            // acting.
            pnlDetail.Visible = false;
            lstDetailFields.Items.Clear();
            _detailCert = null!;
            _detailSerial = _detailCaConfig = _detailCaName = _detailRequester = _detailCN = null!;
        }

        // Revokes the certificate the detail pane shows, through the usual revoke dialog.
        internal async void BtnRevoke_Click(object? sender, EventArgs e)
        {
            // Nothing to revoke once HideDetailPanel has cleared the stored result.
            if (_detailCert == null) return;
            // Disabled while the revoke runs so a second click cannot start another; the finally
            // block re-enables it even when the call throws.
            btnRevoke.Enabled = false;
            try { await epu.RevokeCertFromFinderAsync(_detailCert); }
            finally { btnRevoke.Enabled = true; }
        }
    }
}
