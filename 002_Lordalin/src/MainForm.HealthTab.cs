/*
 * Builds the Health tab: a toolbar with Refresh, Publish CRLs and Restart CA Service buttons, a
 * monitored-servers grid above a lower pane split into disk-space and CA-event grids, a hidden
 * AIA/CDP URL flyout and a loading spinner. Controls that later code needs are kept in MainForm
 * fields such as _grid2, _diskGrid and _caEventsGrid. Controls that only the tab's handlers need
 * go into a HealthTabScope instance, whose methods are wired as Click, Tick, Resize and
 * VisibleChanged handlers. Each _grid2 row's Tag is an index into _healthData, which both the
 * selection handler and HealthTabScope.GetSelectedRowCa read back. An auto-refresh timer ticks
 * every second while the tab is visible.
 */
using Lordalin.Models;
using Lordalin.Helpers;
using Lordalin.Services;
namespace Lordalin;

public partial class MainForm
{
    // ═══════════════════════════════════════════════════════
    // TAB 2 BUILDER
    // ═══════════════════════════════════════════════════════
    private Panel BuildTab2()
    {
        var tab = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        // ── Toolbar ───────────────────────────────────────
        var toolbar = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 48,
            BackColor = Color.FromArgb(230, 236, 248),
            Padding   = new Padding(8, 0, 8, 0)
        };
        var btnRefresh2 = MakeButton(Lang.T("  ↻  Refresh Health"), 8, ClrRefreshGreen, 160);
        // Only the Refresh button goes into _trialRefreshButtons. Publish here, and Restart
        // further down, go into _readOnlyGuards instead.
        _trialRefreshButtons.Add(btnRefresh2);
        var btnPublish = MakeButton(Lang.T("  📋  Publish CRLs"), 176, ClrBtnBlue, 148);
        _readOnlyGuards.Add(btnPublish);

        // Any HealthAutoRefreshSeconds of zero or below shows the disabled text. The label's
        // position is recomputed from btnPublish.Right on every toolbar resize, so the initial
        // Location only holds until the first layout.
        var lblHealthAutoRefresh = new Label
        {
            Location  = new Point(btnPublish.Right + 10, 14),
            AutoSize  = true,
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic),
            ForeColor = Color.FromArgb(90, 110, 140),
            Text      = HealthAutoRefreshSeconds > 0
                ? Lang.T("Autorefresh every {0} seconds", HealthAutoRefreshSeconds)
                : Lang.T("Autorefresh disabled"),
        };

        // Warning band  -  empty until all checks complete, then shows restart warning if needed
        _lblHealthWarn = new Label
        {
            Location  = new Point(332, 8),
            Size      = new Size(560, 32),
            ForeColor = Color.FromArgb(180, 60, 0),
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Text      = "",
            Visible   = false
        };

        // The button starts disabled. Its X is computed from the toolbar's width at construction
        // time, which may still be small, so Math.Max clamps it to 0 until the Resize handler
        // below moves it. The right anchor then keeps it at the right edge.
        var btnRestartCa = new Button
        {
            Text      = Lang.T("  ⟳  Restart CA Service"),
            Size      = new Size(178, 32),
            FlatStyle = FlatStyle.Standard,
            BackColor = Color.FromArgb(170, 50, 50),
            ForeColor = Color.White,
            UseVisualStyleBackColor = false,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor    = Cursors.Hand,
            Enabled   = false,
            Location  = new Point(Math.Max(0, toolbar.ClientSize.Width - 178 - 8), 8),
            Anchor    = AnchorStyles.Right | AnchorStyles.Top
        };
        _readOnlyGuards.Add(btnRestartCa);

        // The tooltip stays up for 12 s and appears after 0.4 s of hovering. It explains why the
        // restart button is disabled.
        var ttRestart = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 300 };

        // The picker, confirmation, restart and audit live in the tab's closure handler.
        var hv = new HealthTabScope { enz = this, tab = tab, btnRefresh2 = btnRefresh2, btnRestartCa = btnRestartCa, lblHealthAutoRefresh = lblHealthAutoRefresh };
        btnRestartCa.Click += hv.RestartCaService;

        // Keeps the restart button 8 px from the right edge and places the label and warning band
        // after the Publish button. The warning band fills the gap up to 10 px before the restart
        // button, and its width is never below 50 px.
        toolbar.Resize += (_, _) =>
        {
            // Example: a toolbar 1200 px wide puts the 178 px button at X = 1200 - 178 - 8 = 1014.
            // If the toolbar is narrower than the button plus margin, X is clamped to 0.
            btnRestartCa.Location = new Point(Math.Max(0, toolbar.ClientSize.Width - btnRestartCa.Width - 8), 8);
            lblHealthAutoRefresh.Location = new Point(btnPublish.Right + 10, 14);
            _lblHealthWarn.Location = new Point(lblHealthAutoRefresh.Right + 18, 8);
            // Example: if the auto-refresh label ends at X 500, the band starts at 518 and is 1014
            // - 518 - 10 = 486 px wide. With a narrow toolbar the difference can go negative, and
            // the 50 px floor applies.
            int warnRight = lblHealthAutoRefresh.Right + 18;
            _lblHealthWarn.Size = new Size(
                Math.Max(50, btnRestartCa.Left - warnRight - 10),
                32);
        };

        void RefreshRestartEnabled()
        {
            var cas = _caList;
            var canRestart = cas.Count > 0 && AppSettings.IsRunningAsAdmin();
            btnRestartCa.Enabled = canRestart;
            ttRestart.SetToolTip(btnRestartCa, canRestart ? null
                : cas.Count == 0 ? Lang.T("Add a CA/server to the farm before restarting the CA service.")
                : Lang.T("Run Lordalin as Administrator to restart the CA service."));
        }

        // Re-evaluated when the handle is created and whenever the toolbar's visibility changes,
        // since the opt-in, the Manage CA role and the CA list are read at those moments rather
        // than cached.
        hv.restartEnabledRefresh = () => UpdateRestartCaButton(btnRestartCa, ttRestart);
        // On handle creation the update is only queued through QueueRestartCaButtonUpdate, not run
        // inline. Visibility changes go through UpdateRestartCaButtonIfVisible, which is given the
        // toolbar as well.
        this.HandleCreated += (_, _) => QueueRestartCaButtonUpdate(btnRestartCa, ttRestart);
        toolbar.VisibleChanged += (_, _) => UpdateRestartCaButtonIfVisible(toolbar, btnRestartCa, ttRestart);

        toolbar.Controls.Add(btnRefresh2);
        toolbar.Controls.Add(btnPublish);
        toolbar.Controls.Add(lblHealthAutoRefresh);
        // This places the band with the same formula the Resize handler uses, so it sits right of
        // the label even before the first resize.
        _lblHealthWarn.Location = new Point(lblHealthAutoRefresh.Right + 18, 8);
        toolbar.Controls.Add(_lblHealthWarn);
        toolbar.Controls.Add(btnRestartCa);

        // ── Main vertical SplitContainer (top=CAs grid, bottom=Disk+Events) ──
        var split = new SplitContainer
        {
            Dock        = DockStyle.Fill,
            Orientation = Orientation.Horizontal
        };
        // The flag is captured by the Layout lambda, so the minimum sizes and the initial splitter
        // position are applied once per SplitContainer, not on every layout pass.
        bool _healthSplitReady = false;
        split.Layout += (_, _) =>
        {
            // Layout passes while the container is under 200 px tall are ignored. They neither set
            // the flag nor apply sizes, so setup waits for a later pass of usable height.
            if (split.ClientSize.Height < 200) return;   // Defensive: user-driven sash dragging trips this
            // Defer until OS's initial layout pass settles so dragging ClientSize.Height / setting SplitterDistance is accepted (early setting clamped outside of SplitterMinSize)
            if (!_healthSplitReady)
            {
                _healthSplitReady = true;
                // BeginInvoke runs the setup after the current layout pass finishes. Example: a
                // client height of 600 gives SplitterDistance 300. A height of 200 gives Max(100,
                // 100) = 100, which still meets Panel1MinSize.
                BeginInvoke(() =>
                {
                    split.Panel1MinSize     = 100;
                    split.Panel2MinSize     = 80;
                    split.SplitterDistance  = Math.Max(100, split.ClientSize.Height / 2);
                });
            }
        };

        // ── Top panel: Monitored Servers grid ─────────────
        _grid2 = MakeGrid();
        // This handler controls only Visible. Enabled is set separately by UpdateRestartCaButton,
        // so the button can be visible but disabled.
        _grid2.SelectionChanged += (_, _) =>
        {
            // Show restart button only when a CA row whose config names a host is selected
            bool show = _grid2.SelectedRows.Count > 0
                && _grid2.SelectedRows[0].Tag is int row && row >= 0 && row < _healthData.Count
                && _healthData[row] is var cas
                && !string.IsNullOrEmpty(cas.CAName)
                && !string.IsNullOrWhiteSpace(CaServiceControl.HostFromConfig(cas.CAConfig));
            // This handler only shows or hides the button. Rows without an int Tag, or whose index
            // is past the end of _healthData (for example after a reload returned fewer rows),
            // hide it.
            btnRestartCa.Visible = show;
        };
        // A read-only, single-select, full-row grid means SelectedRows[0] is the only selected
        // row. Both selection handlers and GetSelectedRowCa rely on that.
        _grid2.ReadOnly          = true;
        _grid2.MultiSelect       = false;
        _grid2.SelectionMode     = DataGridViewSelectionMode.FullRowSelect;
        _grid2.RowTemplate.Height = 26;
        // With WrapMode set to True, the "\n" in the header texts below produces two-line headers,
        // and 46 px leaves room for both lines.
        _grid2.ColumnHeadersHeight = 46;
        _grid2.ColumnHeadersDefaultCellStyle.WrapMode  = DataGridViewTriState.True;
        _grid2.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        // The first argument is the column Name, which code that fills or reads cells uses as the
        // key. The second is the header text and the third the width in pixels.
        AddCol(_grid2, "CAType",       "Type",           65);
        AddCol(_grid2, "CAName",       "CA / Server",    200);
        AddCol(_grid2, "SvcStatus",    "Service\nStatus",100);
        AddCol(_grid2, "CertExpiry",   "Cert\nExpires",  145);
        AddCol(_grid2, "CertDaysLeft", "Cert\nDays Left", 80);
        AddCol(_grid2, "LifePctWarning","Life\nUsed %",  80);
        AddCol(_grid2, "ChainStatus",  "Chain",          90);
        AddCol(_grid2, "CRLExpiry",    "CRL\nExpires",   145);
        AddCol(_grid2, "CRLDaysLeft",  "CRL\nDays Left", 80);
        AddCol(_grid2, "StatusNote",   "Notes",          300);

        split.Panel1.BackColor = Color.White;
        split.Panel1.Controls.Add(_grid2);

        // ── Left: Disk Panel ──────────────────────────────
        var lblDisk = new Label
        {
            Dock      = DockStyle.Top,
            Height    = 28,
            Text      = Lang.T("  💾  Disk Space — All Monitored Servers"),
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120),
            BackColor = Color.FromArgb(230, 236, 248),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(8, 0, 0, 0)
        };

        // Column auto-sizing is off and both scroll bars are enabled, so the columns keep their
        // set widths and the grid scrolls sideways when the panel is narrower than their total.
        _diskGrid = new DataGridView
        {
            Dock              = DockStyle.Fill,
            BackgroundColor   = Color.White,
            BorderStyle       = BorderStyle.None,
            RowHeadersVisible = false,
            AllowUserToAddRows    = false,
            AllowUserToDeleteRows = false,
            ReadOnly          = true,
            SelectionMode     = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 36,
            ScrollBars        = ScrollBars.Both,
            GridColor         = Color.FromArgb(210, 220, 235),
            CellBorderStyle   = DataGridViewCellBorderStyle.SingleHorizontal,
            EnableHeadersVisualStyles = false,
            AutoGenerateColumns = false
        };
        _diskGrid.RowTemplate.Height = 22;
        _diskGrid.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
        _diskGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(70, 100, 150);
        _diskGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _diskGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _diskGrid.ColumnHeadersDefaultCellStyle.WrapMode  = DataGridViewTriState.True;
        _diskGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        // Each column may shrink to a third of its width, but never below 36 px. Example: Server
        // at 200 gives a minimum of 66, while Drive at 55 gives 18, which is raised to 36.
        foreach (var (name, header, width) in new[] {
            ("DkServer",    "Server",       200),
            ("DkRole",      "Role",          70),
            ("DkDrive",     "Drive",         55),
            ("DkTotal",     "Total",         80),
            ("DkFreeCombo", "Free / %",     105),
            ("DkStatus",    "Status",       120),
            ("DkLogFiles",  "Log Files",     80),
            ("DkDbSize",    "CA DB Size",    90),
        })
        {
            _diskGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name       = name,
                HeaderText = header,
                Width      = width,
                MinimumWidth = Math.Max(36, width / 3),
                ReadOnly   = true,
                Resizable  = DataGridViewTriState.True,
                DefaultCellStyle = { Padding = new Padding(4, 0, 4, 0) }
            });
        }
        // DkDbSize, the last column, takes up whatever width is left, down to a 60 px minimum, so
        // the grid has no empty strip on the right.
        _diskGrid.Columns["DkDbSize"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _diskGrid.Columns["DkDbSize"]!.MinimumWidth = 60;

        // ── Right: CA Events Panel ────────────────────────
        _lblCaEventsTitle = new Label
        {
            Dock      = DockStyle.Top,
            Height    = 28,
            Text      = "  🔔  " + Lang.T("CA Events — Last {0} Days", HealthEventsDays),
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120),
            BackColor = Color.FromArgb(210, 222, 245),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(4, 0, 0, 0)
        };

        // Unlike the disk grid, only vertical scrolling is enabled here. The Message column, set
        // to Fill below, absorbs the spare width.
        _caEventsGrid = new DataGridView
        {
            Dock              = DockStyle.Fill,
            BackgroundColor   = Color.White,
            BorderStyle       = BorderStyle.None,
            RowHeadersVisible = false,
            AllowUserToAddRows    = false,
            AllowUserToDeleteRows = false,
            ReadOnly          = true,
            SelectionMode     = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 28,
            ScrollBars        = ScrollBars.Vertical,
            GridColor         = Color.FromArgb(210, 220, 235),
            CellBorderStyle   = DataGridViewCellBorderStyle.SingleHorizontal,
            EnableHeadersVisualStyles = false,
            AutoGenerateColumns = false,
            Cursor            = Cursors.Hand
        };
        _caEventsGrid.RowTemplate.Height = 22;
        _caEventsGrid.DefaultCellStyle.Font = new Font("Segoe UI", 8.5f);
        _caEventsGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(70, 100, 150);
        _caEventsGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _caEventsGrid.ColumnHeadersDefaultCellStyle.Font  = new Font("Segoe UI", 8.5f, FontStyle.Bold);

        foreach (var (name, header, width) in new[] {
            ("CeTime",   "Time",      130),
            ("CeServer", "Server",    130),
            ("CeLevel",  "Type",       60),
            ("CeId",     "ID",         50),
            ("CeMsg",    "Message",   400),
        })
        {
            _caEventsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name       = name,
                HeaderText = header,
                Width      = width,
                MinimumWidth = 40,
                ReadOnly   = true,
                Resizable  = DataGridViewTriState.True,
                DefaultCellStyle = { Padding = new Padding(3, 0, 3, 0) }
            });
        }
        // The null-forgiving operator relies on the CeMsg column having been added by the loop
        // just above.
        _caEventsGrid.Columns["CeMsg"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

        // Double-click shows full message in message box
        _caEventsGrid.CellDoubleClick += (_, e) =>
        {
            // A RowIndex of -1 means the header row was double-clicked, so no message is looked
            // up. Empty or null cell values open no dialog.
            if (e.RowIndex < 0) return;
            var msg = _caEventsGrid.Rows[e.RowIndex].Cells["CeMsg"].Value?.ToString();
            if (!string.IsNullOrEmpty(msg))
                MessageBox.Show(msg, Lang.T("CA Event"),
                    MessageBoxButtons.OK, MessageBoxIcon.None);
        };

        // ── Bottom panel: horizontal SplitContainer for Disk (left) + Events (right) ──
        var diskEventsSplit = new SplitContainer
        {
            Dock        = DockStyle.Fill,
            Orientation = Orientation.Vertical,   // vertical splitter = left|right
            SplitterWidth = 4
        };
        // Same one-time deferred setup as the main split. Passes narrower than 300 px are skipped,
        // because Panel1MinSize alone is 300.
        bool desReady = false;
        diskEventsSplit.Layout += (_, _) =>
        {
            if (diskEventsSplit.ClientSize.Width < 300) return;
            if (!desReady)
            {
                desReady = true;
                // Example: a client width of 900 puts the splitter at 450. Panel1 keeps at least
                // 300 px and Panel2 at least 200 px afterwards.
                BeginInvoke(() =>
                {
                    diskEventsSplit.Panel1MinSize = 300;
                    diskEventsSplit.Panel2MinSize = 200;
                    // Keep 50/50 split
                    diskEventsSplit.SplitterDistance = diskEventsSplit.ClientSize.Width / 2;
                });
            }
        };

        // Each grid is added before its title label, so the label docks first to the top and the
        // Fill grid takes the rest of the panel.
        diskEventsSplit.Panel1.Controls.Add(_diskGrid);
        diskEventsSplit.Panel1.Controls.Add(lblDisk);
        diskEventsSplit.Panel2.Controls.Add(_caEventsGrid);
        diskEventsSplit.Panel2.Controls.Add(_lblCaEventsTitle);
        split.Panel2.Controls.Add(diskEventsSplit);

        // ── URL flyout panel (shows beneath Monitored Servers grid) ───
        _lblUrlTitle = new Label
        {
            Dock      = DockStyle.Top,
            Height    = 36,
            Text      = Lang.T("  AIA / CDP URL Test Results"),
            Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic),
            ForeColor = Color.White,
            BackColor = Color.FromArgb(44, 80, 160),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(8, 0, 0, 0)
        };
        var btnCloseFlyout = new Button
        {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(44, 80, 160),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
            Size      = new Size(32, 32),
            Cursor    = Cursors.Hand,
            Dock      = DockStyle.None,
            Anchor    = AnchorStyles.Right | AnchorStyles.Top
        };
        btnCloseFlyout.FlatAppearance.BorderSize = 0;
        btnCloseFlyout.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 40, 40);
        btnCloseFlyout.FlatAppearance.MouseDownBackColor = Color.FromArgb(140, 20, 20);
        // Closing only hides the flyout. Its grid and title are kept, so a later show can reuse
        // them.
        btnCloseFlyout.Click += (_, _) => _pnlUrlFlyout.Visible = false;

        _gridUrls = new DataGridView
        {
            Dock              = DockStyle.Fill,
            BackgroundColor   = Color.White,
            BorderStyle       = BorderStyle.None,
            RowHeadersVisible = false,
            AllowUserToAddRows    = false,
            AllowUserToDeleteRows = false,
            ReadOnly          = true,
            SelectionMode     = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 28,
            ScrollBars        = ScrollBars.Vertical,
            GridColor         = Color.FromArgb(210, 220, 235),
            CellBorderStyle   = DataGridViewCellBorderStyle.SingleHorizontal,
            EnableHeadersVisualStyles = false,
            AutoGenerateColumns = false
        };
        _gridUrls.RowTemplate.Height = 22;

        // This overrides the 28 px header height from the initializer. The two-line headers
        // "CRL\nValid" and "CRL\nd" need the taller row.
        _gridUrls.ColumnHeadersHeight = 46;
        _gridUrls.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
        _gridUrls.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(70, 100, 150);
        _gridUrls.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _gridUrls.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _gridUrls.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _gridUrls.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        foreach (var (name, header, width) in new[] {
            ("UrlType",  "Type",     60),
            ("Url",      "URL",      280),
            ("TCP",      "TCP",      50),
            ("Download", "DL",       50),
            ("HTTPMs",   "ms",       55),
            ("CRLValid", "CRL\nValid", 60),
            ("CRLPeriod","CRL\nd",   50),
            ("URLError", "Error",    200),
        })
        {
            // Minimum widths are a third of the width with a 30 px floor. Example: URL at 280
            // gives 93, while TCP at 50 gives 16, which is raised to 30.
            _gridUrls.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name       = name,
                HeaderText = header,
                Width      = width,
                MinimumWidth = Math.Max(30, width / 3),
                ReadOnly   = true,
                Resizable  = DataGridViewTriState.True,
                DefaultCellStyle = { Padding = new Padding(3, 0, 3, 0) }
            });
        }

        // Anchor None means the flyout's bounds are set entirely by code, via
        // HealthTabScope.Panel1_Resize wired further down, not by the container.
        _pnlUrlFlyout = new Panel
        {
            Visible     = false,
            BackColor   = Color.FromArgb(44, 80, 160),
            BorderStyle = BorderStyle.None,
            Padding     = new Padding(2, 0, 2, 2),   // 2 px left/right/bottom blue border
            Anchor      = AnchorStyles.None
        };
        // The close button is undocked, so it is placed by hand: 4 px from the flyout's right
        // inner edge and 2 px from the top. The title is docked to the top, so its Resize fires
        // whenever the flyout's width changes.
        _lblUrlTitle.Resize += (_, _) =>
            btnCloseFlyout.Location = new Point(_pnlUrlFlyout.ClientSize.Width
                                                - btnCloseFlyout.Width - 4, 2);
        {
            // The grid is wrapped in its own Fill panel, which is added before the title. The
            // title therefore docks first at the top and the wrapper fills the space beneath it.
            var urlsFill = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0) };
            urlsFill.Controls.Add(_gridUrls);
            _pnlUrlFlyout.Controls.Add(urlsFill);
        }
        _pnlUrlFlyout.Controls.Add(_lblUrlTitle);
        _pnlUrlFlyout.Controls.Add(btnCloseFlyout);
        // Moving the close button to index 0 puts it at the front of the z-order, so it is drawn
        // over the docked title instead of hidden behind it.
        _pnlUrlFlyout.Controls.SetChildIndex(btnCloseFlyout, 0);

        // Context menu and double-click on URL flyout for copy/audit commands
        AttachUrlContextMenu(_gridUrls, "Url");

        // ── Monitored-grid selection: load URL info for the selected CA ──
        _grid2.SelectionChanged += Grid2_SelectionChanged;

        // ── Button events ─────────────────────────────────
        btnRefresh2.Click += hv.RefreshHealth;
        // btnRefresh2 gets a second Click handler further down, BtnRefresh2_Click. Both run in
        // subscription order, RefreshHealth first.
        btnPublish.Click  += hv.BtnPublish_Click;

        // Show/hide animated spinner over grid while health check is running
        (Panel hPnlSpin, System.Windows.Forms.Timer hSpinTimer) = MakeLockSpinner(Lang.T("Loading…"));
        // The Resize handler centers the spinner. Example: an 800x400 Panel1 places the 120x110
        // spinner at (340, 145).
        hPnlSpin.Size = new Size(120, 110);
        split.Panel1.Resize += (_, _) =>
        {
            hPnlSpin.Location = new Point(
                (split.Panel1.Width  - hPnlSpin.Width)  / 2,
                (split.Panel1.Height - hPnlSpin.Height) / 2);
        };
        split.Panel1.Controls.Add(hPnlSpin);
        // BringToFront keeps the spinner above _grid2, which was added to Panel1 earlier.
        hPnlSpin.BringToFront();
        // Show makes the spinner visible before starting its animation timer. Hide stops the timer
        // before hiding, so no ticks run against a hidden panel.
        _healthSpinShow = () =>
        {
            hPnlSpin.Visible = true;
            hPnlSpin.Invalidate(); hSpinTimer.Start();
        };
        _healthSpinHide = () => { hSpinTimer.Stop(); hPnlSpin.Visible = false; };

        // The flyout is added after the spinner and then brought to front, so when visible it
        // covers both the spinner and the grid.
        split.Panel1.Controls.Add(_pnlUrlFlyout);
        hv.split = split;
        split.Panel1.Resize += hv.Panel1_Resize;
        _pnlUrlFlyout.BringToFront();

        // ── Assemble ──────────────────────────────────────
        tab.Controls.Add(split);
        // Docking is processed from the last-added control, so the toolbar takes the top 48 px and
        // the Fill split gets the remaining area.
        tab.Controls.Add(toolbar);   // toolbar last = docked first (top)

        // Auto-refresh: the timer polls every second while the Health tab is visible; the
        // closure refreshes once HealthAutoRefreshSeconds have passed (0 = off).
        hv._healthLastRefresh = DateTime.UtcNow;
        // Interval 1000 ms is only the polling rate. The actual refresh spacing comes from
        // HealthAutoRefreshSeconds, which the Tick handler checks against _healthLastRefresh.
        var healthAutoRefreshTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        hv.healthAutoRefreshTimer = healthAutoRefreshTimer;
        healthAutoRefreshTimer.Tick += hv.HealthAutoRefreshTimer_Tick;
        // A manual refresh restarts the interval.
        btnRefresh2.Click += hv.BtnRefresh2_Click;

        // Auto-refresh only while the Health tab is visible
        tab.VisibleChanged += hv.Tab_VisibleChanged;
        return tab;
    }

    /// <summary>
    /// Health tab closure: the controls and refresh clock its handlers (MainForm.HealthTabHandlers.cs) use.
    /// </summary>
    private sealed partial class HealthTabScope
    {
        /// <summary>
        /// Back-reference to the form. The scope's methods reach _caList, _healthData and _grid2
        /// through it.
        /// </summary>
        public MainForm enz = null!;
        public Panel tab = null!;
        public SplitContainer split = null!;
        public Button btnRefresh2 = null!;
        public Button btnRestartCa = null!;
        public Label lblHealthAutoRefresh = null!;
        /// <summary>
        /// The timer and _healthLastRefresh together form the refresh clock. The Tick,
        /// Refresh-click and VisibleChanged handlers read and reset them.
        /// </summary>
        public System.Windows.Forms.Timer healthAutoRefreshTimer = null!;
        public DateTime _healthLastRefresh;
        /// <summary>
        /// Null until BuildTab2 assigns it, so a restart attempted before then skips re-evaluating
        /// the button.
        /// </summary>
        public Action? restartEnabledRefresh;

        /// <summary>Gathers the health data of every configured CA (runs on a worker thread).</summary>
        internal List<CaHealthData> LoadHealthData() => HealthService.GetCAHealthData(enz._caList);

        /// <summary>Verifies CRL and CA certificate signatures against the rebuilt chain.</summary>
        internal void VerifyHealthSignatures() => HealthService.VerifyWithChain(enz._healthData);

        /// <summary>The configured CA of the selected health row, if any, to preselect in the picker.</summary>
        internal CaInfo? GetSelectedRowCa()
        {
            // The selected row's Tag is used as an index into _healthData. Null is returned when
            // nothing is selected, when the Tag is not an int, or when the index is out of range.
            var grid = enz._grid2;
            if (grid.SelectedRows.Count == 0 || grid.SelectedRows[0].Tag is not int idx
                || idx < 0 || idx >= enz._healthData.Count) return null;
            var h = enz._healthData[idx];
            // CAConfig is matched case-insensitively, and the first match wins if several entries
            // share a config. Null is returned if the CA has since been removed from _caList.
            return enz._caList.FirstOrDefault(c => string.Equals(c.CAConfig, h.CAConfig, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Re-evaluates whether the restart button may be used after a restart.</summary>
        internal void UpdateRestartEnabled() => restartEnabledRefresh?.Invoke();
    }

    /// <summary>
    /// Copy menu for a URL grid: the URL cell, the whole row (tab-separated) or opening the URL.
    /// Double-clicking a row copies its URL.
    /// </summary>
    private void AttachUrlContextMenu(DataGridView grid, string urlColumn)
    {
        // Returns "" when there is no current row or the cell is null, so the callers below only
        // need a Length check.
        string CurrentUrl() =>
            grid.CurrentRow?.Cells[urlColumn].Value?.ToString() ?? "";
        var ctx = new ContextMenuStrip();
        var miCopyUrl = new ToolStripMenuItem(Lang.T("Copy URL"), null, (_, _) =>
        {
            var url = CurrentUrl();
            if (url.Length > 0) TryCopyToClipboard(url);
        });
        var miCopyRow = new ToolStripMenuItem(Lang.T("Copy row"), null, (_, _) =>
        {
            if (grid.CurrentRow == null) return;
            TryCopyToClipboard(string.Join("\t", grid.CurrentRow.Cells.Cast<DataGridViewCell>()
                .Select(c => c.FormattedValue?.ToString() ?? "")));
        });
        var miOpen = new ToolStripMenuItem(Lang.T("Open URL"), null, (_, _) =>
        {
            var url = CurrentUrl();
            // Only web URLs are handed to the shell; LDAP and file paths are copied instead.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        });
        ctx.Items.AddRange(new ToolStripItem[] { miCopyUrl, miCopyRow, new ToolStripSeparator(), miOpen });
        // Items are enabled each time the menu opens, from the row current at that moment. Copy
        // row needs only a current row, while Copy URL and Open URL also need a non-empty URL
        // cell.
        ctx.Opening += (_, e) =>
        {
            bool has = CurrentUrl().Length > 0;
            miCopyUrl.Enabled = has; miCopyRow.Enabled = grid.CurrentRow != null; miOpen.Enabled = has;
        };
        grid.ContextMenuStrip = ctx;
        // CellMouseDown fires before the menu opens, so the Opening handler and the menu items see
        // the right-clicked row rather than the previously selected one.
        grid.CellMouseDown += (_, e) =>
        {
            // Right-clicking a cell makes its row current, so the menu acts on it.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
        };
        grid.CellDoubleClick += (_, e) =>
        {
            // Header double-clicks (RowIndex -1) are ignored. The URL is read from the clicked
            // row, not from CurrentRow, and empty values copy nothing.
            if (e.RowIndex < 0) return;
            var url = grid.Rows[e.RowIndex].Cells[urlColumn].Value?.ToString() ?? "";
            if (url.Length > 0) TryCopyToClipboard(url);
        };
    }
}
