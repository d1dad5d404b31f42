/*
 * Builds the Group Policy tab: a header with a title row and a wrapping button strip, a status
 * line, a left navigator holding the GPO list, a sub-tab bar with a search box, and three content
 * panels (Overview, Settings, Linked To) that fill the same area, with SelectGpoSubTab showing one
 * at a time. Every control field below is reassigned inside BuildGpoTab, so the instances made by
 * the field initializers are replaced, and the handlers in the other GPO files work on the
 * controls built here. Selecting a row in the GPO list drives the content. The handlers read the
 * selected row's GpoInfo tag to reload the open Settings or Linked To sub-tab. The scope and
 * category filters rebuild the settings list from allCurrentSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // GPO tab controls and state, created by BuildGpoTab and read by the GPO handlers.
        private ListView lsvGpoList = new();
        /// <summary>
        /// Settings sub-tab rows; each item's Tag is a GpoPkiSetting, and the sub-item order (flag,
        /// Scope, Category, Setting, Value, Registry Key) is what the copy menu relies on when it
        /// reads positions 4 and 5.
        /// </summary>
        private ListView lstSettings = new();
        /// <summary>
        /// Link locations of one GPO; sub-item 1 holds the container DN that Copy OU Path copies.
        /// </summary>
        private ListView lstLinkedTo = new();
        private Label lblGpoStatus = new();
        private Label lblLinkedStatus = new();
        /// <summary>
        /// GUID whose link locations were last requested. The Linked To click skips a reload when
        /// the selected GPO matches it, and BuildAndShowLinkedToAsync drops a result whose GUID no
        /// longer matches it. Null until the first lookup.
        /// </summary>
        private string? linkedToLoadedGuid;
        /// <summary>
        /// Sub-tab button currently styled as active; null until SelectGpoSubTab first runs, and
        /// compared by reference to tell whether Settings is open.
        /// </summary>
        private Button? activeGpoTab;
        private Panel pnlGpoOverview = new();
        private Panel pnlGpoSettings = new();
        private Panel pnlGpoLinkedTo = new();
        /// <summary>
        /// Red conflict box at the bottom of the overview panel; it starts hidden and nothing in
        /// BuildGpoTab shows it.
        /// </summary>
        private Panel pnlGpoConflicts = new();
        /// <summary>
        /// Holds only the action-button row of the header, not the whole header, because
        /// BuildGpoTab assigns pnlGpoActions to it.
        /// </summary>
        private Panel pnlGpoHeader = new();
        /// <summary>
        /// Certificate pane on the right of the Settings panel; it stays empty until
        /// ShowCertDetailPanel first wraps it in a CertDetailPane.
        /// </summary>
        private Panel pnlCertDetail = new();
        private TextBox txtGpoConflicts = new();
        private TextBox txtGpoSearch = new();
        private Button btnGpoTabOverview = new();
        private Button btnGpoTabSettings = new();
        private Button btnGpoTabLinkedTo = new();
        /// <summary>
        /// Both filter boxes are compared as text by RebuildGpoList, with "All" meaning no
        /// filtering on that column.
        /// </summary>
        private ComboBox cmbScopeFilter = new();
        private ComboBox cmbCategoryFilter = new();
        private ToolStripMenuItem mnuGpoViewCert = new();
        /// <summary>
        /// Unfiltered settings of the GPO shown. RebuildGpoList reads it for every filter change
        /// and does not modify it.
        /// </summary>
        private List<GpoService.GpoPkiSetting> allCurrentSettings = new();
        /// <summary>
        /// Selects this GPO's rows from the previous run and names the GPO in the status text;
        /// empty until set.
        /// </summary>
        private string currentGpoName = "";
        /// <summary>
        /// Keys are the lowercased key path and lowercased setting name joined by a NUL character.
        /// The case-insensitive comparer makes differently cased paths match, and rows with a key
        /// here get the conflict colours.
        /// </summary>
        private HashSet<string> gpoConflictKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same key format as the conflict set. RebuildGpoList checks it only when the key is not a
        /// conflict, so the conflict colour wins when a key is in both sets.
        /// </summary>
        private HashSet<string> gpoNotRequiredKeys = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>GPO sub-tab button, styled like the inactive state SelectGpoSubTab restores.</summary>
        private Button MakeGpoTabButton(string label, int w)
        {
            // Each button starts at (8, 6); BuildGpoTab then moves Settings and Linked To to the
            // right of their neighbours.
            var btn = new Button
            {
                Text      = label,
                Size      = new Size(w, 28),
                Margin    = new Padding(0, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = _userSettings.DarkMode ? DkFgMuted : Color.FromArgb(40, 60, 120),
                BackColor = _userSettings.DarkMode ? DkNav : Color.FromArgb(205, 215, 240),
                Cursor    = Cursors.Hand,
                Location  = new Point(8, 6)
            };
            // With no border, the fill and text colours that SelectGpoSubTab swaps are the only
            // sign of which tab is active.
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>Brings the GPO overview sub-tab to the front.</summary>
        private void ShowGpoTab() => SelectGpoSubTab(btnGpoTabOverview, pnlGpoOverview);

        // ============================================================
        //  GPO Tab Build
        // ============================================================

        private void BuildGpoTab(TabPage tab)
        {
            // Only the sub-tab bar and its buttons follow dark mode; the other colours in this
            // method are fixed.
            bool isDark = _userSettings.DarkMode;
            var btnManage = new Button
            {
                Text      = "⚙ Manage GPOs",
                Size      = new Size(114, 22),
                BackColor = Color.FromArgb(60, 60, 100), ForeColor = Color.White,
                Cursor    = Cursors.Hand, FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            btnManage.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 140);
            btnManage.Click += BtnManageGpo_Click;

            // The scan relabels and counts its Trial refresh on btnScanGpos (and read-only mode
            // locks _btnScanGpos), so the visible Scan button is that field.
            _btnScanGpos = btnScanGpos = new Button
            {
                Text      = "🔍 Scan GPOs",
                Size      = new Size(150, 28),
                BackColor = Color.FromArgb(60, 100, 180), ForeColor = Color.White,
                Cursor    = Cursors.Hand, FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            btnScanGpos.FlatAppearance.BorderColor = Color.FromArgb(80, 120, 200);
            // The async lambda is an async void handler: the Overview is shown at once, and the
            // scan continues after its first await without blocking the UI thread.
            btnScanGpos.Click += async (s2, e2) => { ShowGpoTab(); await ScanGposAsync(); };

            var btnGpoRefresh = new Button
            {
                Text      = "🔄 Refresh",
                Size      = new Size(100, 28),
                BackColor = Color.FromArgb(60, 100, 180), ForeColor = Color.White,
                Cursor    = Cursors.Hand, FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            btnGpoRefresh.Click += GpoRefreshButton_Click;

            // Export stays off in Trial and Expired, as the export handler leaves it.
            btnGpoExcel = new Button
            {
                Text      = "  📊  Export All to Excel",
                Size      = new Size(180, 28),
                BackColor = Color.FromArgb(21, 114, 71), ForeColor = Color.White,
                Cursor    = Cursors.Hand, FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Enabled   = _licenseStatus != AppSettings.LicenseStatus.Trial
                         && _licenseStatus != AppSettings.LicenseStatus.Expired
            };
            btnGpoExcel.Click += OnExportGposToExcelClick;

            // Right button strip — wraps to 2 rows when the window is narrow
            var toolbar = new FlowLayoutPanel
            {
                Dock              = DockStyle.Right,
                BackColor         = Color.FromArgb(30, 30, 60),
                FlowDirection     = FlowDirection.LeftToRight,
                WrapContents      = true,
                AutoSize          = true,
                AutoSizeMode      = AutoSizeMode.GrowAndShrink,
                Padding           = new Padding(2, 2, 8, 2),
                Margin            = new Padding(0, 0, 2, 0)
            };
            // Buttons flow left to right in this order and wrap as a group; GrowAndShrink lets the
            // strip take only the width its buttons need.
            toolbar.Controls.Add(btnManage);
            toolbar.Controls.Add(btnScanGpos);
            toolbar.Controls.Add(btnGpoRefresh);
            toolbar.Controls.Add(btnGpoExcel);

            // Single header panel with page title and buttons on the same row
            var gpoHeader = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(243, 246, 255) };
            var pnlGpoTitle = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = Color.FromArgb(243, 246, 255), Padding = new Padding(8, 4, 8, 4) };
            pnlGpoTitle.Controls.Add(new Label
            {
                Text = "PKI / ADCS Group Policy Objects", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(80, 80, 120)
            });
            // The last-scan time the scan and TryLoadGpoList write, at the right of the title row.
            lblGpoScanTime = new Label { Dock = DockStyle.Right, AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(80, 80, 120) };
            pnlGpoTitle.Controls.Add(lblGpoScanTime);
            // Docked to the bottom of the 58-pixel header, so the 26-pixel title row plus this
            // 32-pixel row fill it exactly.
            var pnlGpoActions = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = Color.FromArgb(243, 246, 255) };
            // An 8-pixel spacer docked left; the toolbar docks right, so the empty gap between
            // them grows with the window.
            pnlGpoActions.Controls.Add(new Label { Dock = DockStyle.Left, Width = 8, BackColor = Color.FromArgb(243, 246, 255) });
            pnlGpoActions.Controls.Add(toolbar);
            pnlGpoHeader = pnlGpoActions; // reuse field for visibility toggling
            gpoHeader.Controls.Add(pnlGpoActions);
            gpoHeader.Controls.Add(pnlGpoTitle);

            // Named so that GpoRefreshButton_Click finds it and the overview panel on the form.
            lblGpoStatus = new Label
            {
                Name = "lblGpoStatus", Dock = DockStyle.Bottom, Height = 24, Text = "  Click 🔍 Scan GPOs to discover PKI/ADCS GPO settings.",
                BackColor = Color.FromArgb(243, 246, 255), ForeColor = Color.FromArgb(80, 80, 120),
                Font = new Font("Segoe UI", 8.5f), TextAlign = ContentAlignment.MiddleLeft
            };

            // ---- GPO sub-tab button row (below header, above content) -------
            var pnlGpoTabBar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 40,
                BackColor = isDark ? DkNav : Color.FromArgb(235, 240, 255),
                Padding   = new Padding(8, 6, 8, 6)
            };

            btnGpoTabOverview = MakeGpoTabButton("⬛ Overview", 125);
            btnGpoTabSettings = MakeGpoTabButton("⚙ Settings", 125);
            btnGpoTabLinkedTo = MakeGpoTabButton("🔗 Linked To", 340);

            btnGpoTabOverview.Click += (s2, e2) => SelectGpoSubTab(btnGpoTabOverview, pnlGpoOverview);
            btnGpoTabSettings.Click += (s2, e2) => SelectGpoSubTab(btnGpoTabSettings, pnlGpoSettings);
            // Unlike the other two tabs, Linked To also starts a lookup, but only when a GPO row
            // is selected and its GUID differs from linkedToLoadedGuid. Revisiting the tab for the
            // same GPO therefore keeps the list already shown. The call is not awaited.
            btnGpoTabLinkedTo.Click += (s2, e2) =>
            {
                SelectGpoSubTab(btnGpoTabLinkedTo, pnlGpoLinkedTo);
                // Auto-load link locations for the selected GPO
                if (lsvGpoList.SelectedItems.Count > 0 &&
                    lsvGpoList.SelectedItems[0].Tag is GpoService.GpoInfo sel &&
                    sel.Guid != linkedToLoadedGuid)
                    _ = BuildAndShowLinkedToAsync(sel);
            };

            // Search box on the right of the sub-tab bar
            var txtSearch = new TextBox
            {
                Dock            = DockStyle.None,
                Width           = 220,
                Font            = new Font("Segoe UI", 9f),
                BackColor       = Color.FromArgb(32, 32, 52),
                ForeColor       = Color.FromArgb(230, 235, 255),
                BorderStyle     = BorderStyle.FixedSingle,
                Anchor          = AnchorStyles.Right | AnchorStyles.Top,
                PlaceholderText = "Search GPOs…"
            };
            // Kept in a field for other handlers; no text-change handler is attached to it here.
            txtGpoSearch = txtSearch;

            pnlGpoTabBar.Controls.AddRange(new Control[] { btnGpoTabOverview, btnGpoTabSettings, btnGpoTabLinkedTo, txtSearch });
            // Placed after adding, from the widths: Settings.Left = 8 + 125 + 4 = 137, and Linked
            // To.Left = 137 + 125 + 4 = 266.
            btnGpoTabSettings.Left = btnGpoTabOverview.Right + 4;
            btnGpoTabLinkedTo.Left = btnGpoTabSettings.Right + 4;
            // Keeps the box 12 pixels in from the right edge; for an 800-pixel bar, Left = 800 -
            // 220 - 12 = 568.
            pnlGpoTabBar.Resize += (s2, e2) =>
                txtSearch.Left = pnlGpoTabBar.Width - txtSearch.Width - 12;

            // ---- Overview panel (Dock=Fill, visible by default) -------------
            // RenderGpoOverview redraws this panel whole for the selected GPO, so the GPO list sits
            // beside it in the left navigator.
            pnlGpoOverview = new Panel { Name = "pnlGpoOverview", Dock = DockStyle.Fill, BackColor = Color.White, Visible = true, AutoScroll = true };
            // Fixed 260-pixel column on the left; the GPO list fills it, and its first column
            // (236) plus Domain (160) scroll sideways within it.
            pnlGpoNav = new Panel { Dock = DockStyle.Left, Width = 260 };
            // The run's applied-GPO pass (AssessmentProgressState.AddAppliedGpoToList) adds to _lsvGpoList, so the navigator's list is that field.
            _lsvGpoList = lsvGpoList = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 8.5f),
                GridLines = true, MultiSelect = false, HideSelection = false
            };
            // Rows carry the GPO name as their text and the domain as their one sub-item; the
            // loaders size the first column to the longest name.
            lsvGpoList.Columns.Add("GPO Name", 236);
            // The list is docked Fill, so it takes the whole navigator.
            lsvGpoList.Columns.Add("Domain", 160);
            pnlGpoNav.Controls.Add(lsvGpoList);
            pnlGpoConflicts = new Panel
            {
                Dock = DockStyle.Bottom, Height = 160, BackColor = Color.FromArgb(255, 200, 200),
                BorderStyle = BorderStyle.FixedSingle, Visible = false
            };
            var pnlConflictHeader = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(180, 0, 0) };
            var lblConflictTitle = new Label
            {
                Text = "⚠ ADCS GPO Conflicts Detected", Dock = DockStyle.Fill,
                ForeColor = Color.White, Font = new Font("Segoe UI", 9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0)
            };
            // Consolas without word wrap keeps column-aligned conflict text lined up; long lines
            // are cut off instead of wrapped, since only a vertical scrollbar is given.
            txtGpoConflicts = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                WordWrap = false, Font = new Font("Consolas", 9), BorderStyle = BorderStyle.None, Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(255, 200, 200), ForeColor = Color.FromArgb(100, 0, 0)
            };
            pnlConflictHeader.Controls.Add(lblConflictTitle);
            pnlGpoConflicts.Controls.Add(txtGpoConflicts);
            pnlGpoConflicts.Controls.Add(pnlConflictHeader);
            pnlGpoOverview.Controls.Add(pnlGpoConflicts);

            // ---- Settings panel (Dock=Fill, hidden by default) --------------
            pnlGpoSettings = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 248, 255), Visible = false };

            // Column headers with per-column filter dropdowns
            var lblScopeHdr = new Label
            {
                Text = "  Scope", Dock = DockStyle.Left, Width = 110,
                BackColor = Color.FromArgb(60, 60, 100), ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            // DropDownList allows only the listed entries; RebuildGpoList compares the chosen one
            // case-insensitively with each setting's Scope.
            cmbScopeFilter = new ComboBox
            {
                Dock = DockStyle.Left, Width = 130, BackColor = Color.FromArgb(30, 30, 60),
                ForeColor = Color.White, Font = new Font("Segoe UI", 8f),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbScopeFilter.Items.AddRange(new object[] { "All", "Computer", "User" });
            // Setting index 0 before the handler is attached means this first selection does not
            // trigger a rebuild.
            cmbScopeFilter.SelectedIndex = 0;
            cmbScopeFilter.SelectedIndexChanged += (s2, e2) => RebuildGpoList();

            var lblCatHdr = new Label
            {
                Text = "  Category", Dock = DockStyle.Left, Width = 130,
                BackColor = Color.FromArgb(60, 60, 100), ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            cmbCategoryFilter = new ComboBox
            {
                Dock = DockStyle.Left, Width = 155, BackColor = Color.FromArgb(30, 30, 60),
                ForeColor = Color.White, Font = new Font("Segoe UI", 8f),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbCategoryFilter.Items.AddRange(new object[] { "All", "Template", "Autoenroll", "Security", "Policy", "CRL", "Server", "Client", "AD" });
            cmbCategoryFilter.SelectedIndex = 0;
            cmbCategoryFilter.SelectedIndexChanged += (s2, e2) => RebuildGpoList();

            // Left-docked controls dock in reverse order of adding, so the last added sits
            // leftmost: Scope label, Scope box, Category label, Category box.
            var pnlColHeaders = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = Color.FromArgb(60, 60, 100) };
            pnlColHeaders.Controls.Add(cmbCategoryFilter);
            pnlColHeaders.Controls.Add(lblCatHdr);
            pnlColHeaders.Controls.Add(cmbScopeFilter);
            pnlColHeaders.Controls.Add(lblScopeHdr);

            // Cert detail panel — right side, hidden until a cert/CRL row is selected
            pnlCertDetail = new Panel
            {
                Dock      = DockStyle.Right,
                Width     = 304,
                BackColor = Color.FromArgb(248, 248, 255),
                Visible   = false,
                Padding   = new Padding(8, 6, 8, 6),
                AutoScroll = true
            };
            pnlGpoSettings.Controls.Add(pnlCertDetail);

            // Settings rows, filled either by BuildAndShowGpoSettingsAsync or by RebuildGpoList.
            lstSettings = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 8.5f), GridLines = true, MultiSelect = false,
                HideSelection = false
            };
            // Selection changes fire once for the row losing selection and once for the new row.
            // The early return ignores the first, so only the newly selected row decides. A row
            // with raw bytes or a PKI category opens the pane, and any other row hides it.
            lstSettings.ItemSelectionChanged += (s2, e2) =>
            {
                if (!e2.IsSelected || e2.Item == null)
                    return;
                if (e2.Item.Tag is GpoService.GpoPkiSetting csel &&
                    (csel.RawData != null || IsPkiCategory(csel.Category)))
                {
                    ShowCertDetailPanel(csel);
                    return;
                }
                pnlCertDetail.Visible = false;
            };
            // This column order fixes the sub-item indexes: 0 flag, 1 Scope, 2 Category, 3
            // Setting, 4 Value, 5 Registry Key.
            lstSettings.Columns.Add("", 22);          // delta icon
            lstSettings.Columns.Add("Scope", 110);
            lstSettings.Columns.Add("Category", 130);
            lstSettings.Columns.Add("Setting", 170);
            lstSettings.Columns.Add("Value", 300);
            lstSettings.Columns.Add("Registry Key", 900);  // padded for horizontal scroll

            // --- ListView right-click context menu ---
            mnuGpoViewCert = new ToolStripMenuItem("👁 View Certificate…", null, (s2, e2) =>
            {
                // Same row test as the selection handler, so the menu opens the pane only for rows
                // that selection would also show.
                if (lstSettings.SelectedItems.Count > 0 &&
                    lstSettings.SelectedItems[0].Tag is GpoService.GpoPkiSetting gs &&
                    (gs.RawData != null || IsPkiCategory(gs.Category)))
                    ShowCertDetailPanel(gs);
            });
            var ctxGpo = new ContextMenuStrip();
            ctxGpo.Items.Add(mnuGpoViewCert);
            ctxGpo.Items.Add(new ToolStripSeparator());
            // Sub-item 4 is the Value column.
            ctxGpo.Items.Add(new ToolStripMenuItem("📋 Copy Value", null, (s2, e2) =>
            {
                if (lstSettings.SelectedItems.Count > 0)
                    TryCopyToClipboard(lstSettings.SelectedItems[0].SubItems[4].Text, false);
            }));
            // Sub-item 5 is the Registry Key column.
            ctxGpo.Items.Add(new ToolStripMenuItem("📋 Copy Registry Key", null, (s2, e2) =>
            {
                if (lstSettings.SelectedItems.Count > 0)
                    TryCopyToClipboard(lstSettings.SelectedItems[0].SubItems[5].Text, false);
            }));
            // The separator is located as the second item, so this lookup breaks if menu
            // items are added or reordered.
            ctxGpo.Opening += (s2, e) =>
            {
                // Recomputed on each opening, so View Certificate and its separator appear only
                // for certificate rows.
                bool isCert = lstSettings.SelectedItems.Count > 0 &&
                    lstSettings.SelectedItems[0].Tag is GpoService.GpoPkiSetting gs &&
                    (gs.RawData != null || IsPkiCategory(gs.Category));
                mnuGpoViewCert.Visible = isCert;
                ((ToolStripSeparator)ctxGpo.Items[1]).Visible = isCert;
            };
            lstSettings.ContextMenuStrip = ctxGpo;

            // Re-clicking the already selected row raises no selection change, so a double-click
            // is the way to reopen a pane closed with its Close button.
            lstSettings.DoubleClick += (s2, e2) =>
            {
                if (lstSettings.SelectedItems.Count > 0 &&
                    lstSettings.SelectedItems[0].Tag is GpoService.GpoPkiSetting gs &&
                    (gs.RawData != null || IsPkiCategory(gs.Category)))
                    ShowCertDetailPanel(gs);
            };

            // Re-layout detail panel on resize so it always fits vertically
            pnlGpoSettings.Resize += (s2, e2) =>
            {
                // Only while visible, the pane is pinned to the right edge at full height; with a
                // 900×500 client area and a 304-pixel pane, the bounds become (596, 0, 304, 500).
                if (pnlCertDetail.Visible)
                    pnlCertDetail.SetBounds(
                        pnlGpoSettings.ClientSize.Width - pnlCertDetail.Width, 0,
                        pnlCertDetail.Width, pnlGpoSettings.ClientSize.Height);
            };

            pnlGpoSettings.Controls.Add(lstSettings);
            pnlGpoSettings.Controls.Add(pnlColHeaders);

            // ---- Linked To panel (Dock=Fill, hidden by default) -------------
            pnlGpoLinkedTo = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 248, 255), Visible = false };

            lstLinkedTo = new ListView
            {
                Dock        = DockStyle.Fill,
                View        = View.Details,
                FullRowSelect = true,
                BorderStyle = BorderStyle.None,
                Font        = new Font("Segoe UI", 8.5f),
                GridLines   = true,
                MultiSelect = false,
                HideSelection = false
            };
            // Column 0 shows the link's scope text, column 1 the DN that Copy OU Path copies, and
            // columns 2 and 3 show Yes or No.
            lstLinkedTo.Columns.Add("Scope / Context",    280);
            lstLinkedTo.Columns.Add("OU / Container DN",  520);
            lstLinkedTo.Columns.Add("Enforced",            90);
            lstLinkedTo.Columns.Add("Disabled",            90);

            var ctxLinkedTo = new ContextMenuStrip();
            ctxLinkedTo.Items.Add(new ToolStripMenuItem("📋 Copy OU Path", null, (s2, e2) =>
            {
                // Sub-item 1 is the OU / Container DN column.
                if (lstLinkedTo.SelectedItems.Count > 0)
                    TryCopyToClipboard(lstLinkedTo.SelectedItems[0].SubItems[1].Text, false);
            }));
            lstLinkedTo.ContextMenuStrip = ctxLinkedTo;

            var pnlLinkedHeader = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(60, 60, 100) };
            lblLinkedStatus = new Label
            {
                Dock = DockStyle.Fill, Text = "  Select a GPO in the Overview tab then visit this tab.",
                BackColor = Color.FromArgb(60, 60, 100), ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            pnlLinkedHeader.Controls.Add(lblLinkedStatus);
            pnlGpoLinkedTo.Controls.Add(lstLinkedTo);
            pnlGpoLinkedTo.Controls.Add(pnlLinkedHeader);

            // OnGpoListSelectedIndexChanged draws the Overview and reloads an open Linked To; the
            // open Settings sub-tab is reloaded here.
            lsvGpoList.SelectedIndexChanged += OnGpoListSelectedIndexChanged;
            // Multicast handlers run in the order they were attached, so this runs after
            // OnGpoListSelectedIndexChanged. It returns on the event fired when the selection is
            // cleared, and on rows without a GpoInfo tag.
            lsvGpoList.SelectedIndexChanged += (s2, e2) =>
            {
                if (lsvGpoList.SelectedItems.Count == 0 || lsvGpoList.SelectedItems[0].Tag is not GpoService.GpoInfo info)
                    return;
                // Reference comparison on the button tells whether Settings is the active sub-tab;
                // the reload is started and not awaited.
                if (ReferenceEquals(activeGpoTab, btnGpoTabSettings))
                    _ = BuildAndShowGpoSettingsAsync(info);
            };
            pnlGpoSubNav = pnlGpoTabBar;

            // Controls dock in reverse order of adding. The header takes the top edge first, then
            // the status label takes the bottom and the navigator the left. The tab bar then takes
            // the top of what is left, so it spans only the area to the right of the navigator.
            // The three fill panels share the rest, one visible at a time.
            tab.Controls.Add(pnlGpoOverview);
            tab.Controls.Add(pnlGpoSettings);
            tab.Controls.Add(pnlGpoLinkedTo);
            tab.Controls.Add(pnlGpoTabBar);
            tab.Controls.Add(pnlGpoNav);
            tab.Controls.Add(lblGpoStatus);
            tab.Controls.Add(gpoHeader);
        }
    }
}
