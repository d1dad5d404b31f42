/*
 * Builds the Assessment Overview section and keeps its state. BuildOverviewTab creates an RSAT
 * strip, a chart strip, an OU context strip, a filter row, the severity summary strip, the card
 * panel and a hidden grid bound to _overviewEntries. LoadOverviewEntries is the main refresh. It
 * pulls findings through OverviewFetchController filtered by server and check, refills
 * _overviewEntries, writes the hidden count labels that the summary and chart strips read when
 * painting, and calls RefreshDashboard. Around this sit the RSAT tool inventory (offline data or
 * file probes), CSV and Excel export behind a modal progress dialog, and TOTP-verified removal of
 * accepted risks with an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // =====================================================================
        // OVERVIEW TAB — Filter panel, results, controls
        // =====================================================================

        // Builds the server-card overview into host (the Assessment Overview section's card strip).
        private void BuildOverviewTab(Control host)
        {
            // ---- RSAT status panel (top strip) ----
            _pnlRsatStatus = new Panel
            {
                Dock = DockStyle.Top, Height = 36,
                BackColor = Color.FromArgb(240, 245, 250), Visible = false,
                BorderStyle = BorderStyle.None,
                Padding = new Padding(10, 4, 10, 4)
            };
            // Draws a 2px blue rule across the top edge of the RSAT strip.
            _pnlRsatStatus.Paint += (s, e) =>
            {
                e.Graphics.DrawLine(new Pen(Color.FromArgb(0, 120, 215), 2), 0, 0, _pnlRsatStatus.Width, 0);
            };
            var postLbl = new Label
            {
                Text = "Post‑Remediation Validation",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 90, 180),
                AutoSize = false, Size = new Size(200, 28),
                Location = new Point(10, 5),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Post-remediation validation starts the assessment again through its own Run button
            // (see BtnPostRemediationValidation_Click).
            var btnPost = new Button
            {
                Text = "Run Post‑Remediation Validation",
                Size = new Size(220, 24),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 90, 180),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Location = new Point(220, 6)
            };
            btnPost.FlatAppearance.BorderSize = 0;
            btnPost.Click += BtnPostRemediationValidation_Click;
            _pnlRsatStatus.Controls.Add(postLbl);
            _pnlRsatStatus.Controls.Add(btnPost);

            var btnRsat = new Button
            {
                Text = "Run RSAT Tools",
                Size = new Size(130, 24),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Location = new Point(450, 6)
            };
            btnRsat.FlatAppearance.BorderSize = 0;
            btnRsat.Click += BtnRsatTools_Click;
            _pnlRsatStatus.Controls.Add(btnRsat);

            var btnRsatExport = new Button
            {
                Text = "Export Results",
                Size = new Size(110, 24),
                Font = new Font("Segoe UI", 8f),
                BackColor = Color.FromArgb(80, 80, 130),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Location = new Point(590, 6)
            };
            btnRsatExport.FlatAppearance.BorderSize = 0;
            btnRsatExport.Click += (s, e) => BtnExportRsat_Click(s, e);
            _pnlRsatStatus.Controls.Add(btnRsatExport);

            // Inline spinner shown immediately to the right of the RSAT button
            _lblRsatSpinner = new Label
            {
                Text = "⏳  Running RSAT checks, please wait…",
                Location = new Point(748, 6),
                Size = new Size(430, 24),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 90, 160),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
            _pnlRsatStatus.Controls.Add(_lblRsatSpinner);
            // The timer is started and stopped around each RSAT scan in BtnRsatTools_Click. Every
            // 400ms it moves the spinner label to its next frame.
            _rsatSpinnerTimer = new System.Windows.Forms.Timer { Interval = 400 };
            _rsatSpinnerTimer.Tick += (_, __) => AnimateInlineSpinner(_lblRsatSpinner);

            // At a Top of -18 this label lies above the strip's visible area. Its Text and
            // ForeColor hold the last scan's status, which the RSAT dialog copies into its status
            // bar.
            _lblRsatStatus = new Label
            {
                Text = "RSAT verification not yet run.",
                Location = new Point(0, -18),
                Size = new Size(1200, 18),
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(60, 70, 120),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _pnlRsatStatus.Controls.Add(_lblRsatStatus);

            // ---- Environment charts strip ----
            _chartEnvStrip = new Panel
            {
                Dock = DockStyle.Top,
                Height = ChartStripHeight,
                BackColor = Color.FromArgb(243, 246, 252),
                Visible = false
            };
            // The chart strip paints a stacked severity bar from the hidden count labels. See
            // ChartEnvStrip_Paint.
            _chartEnvStrip.Paint += ChartEnvStrip_Paint;

            // ---- OU filter context strip (below chart strip, above main panel) ----
            _pnlOuContext = new Panel
            {
                Dock = DockStyle.Top,
                Height = 34,
                BackColor = Color.FromArgb(235, 245, 255),
                Visible = false
            };
            // Draws a 4px blue bar on the left and a 1px rule along the bottom of the OU strip.
            _pnlOuContext.Paint += (s, e) =>
            {
                e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(0, 110, 200)), 0, 0, 4, _pnlOuContext.Height);
                e.Graphics.DrawLine(new Pen(Color.FromArgb(185, 210, 240)), 0, _pnlOuContext.Height - 1, _pnlOuContext.Width, _pnlOuContext.Height - 1);
            };

            // ------------------------------------------------------------------
            // Severity summary strip — card style
            // ------------------------------------------------------------------
            _pnlOverviewSummary.Paint += (s, e) =>
            {
                // The summary strip paints its whole contents on every repaint: background, bottom
                // rule, severity legend and an optional clear-filter link.
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillRectangle(new SolidBrush(Color.FromArgb(236, 240, 248)), 0, 0, _pnlOverviewSummary.Width, _pnlOverviewSummary.Height);
                g.DrawLine(new Pen(Color.FromArgb(185, 195, 220)), 0, _pnlOverviewSummary.Height - 1, _pnlOverviewSummary.Width, _pnlOverviewSummary.Height - 1);
                int x = 12;
                var entries = TrustHealthChartRenderer.BuildEntriesFromSummary(
                    _lblOverviewCritical.Text, _lblOverviewWarning.Text,
                    _lblOverviewInfo.Text, _lblOverviewGood.Text,
                    _lblOverviewNA.Text, _lblOverviewTotal.Text);
                // Legend on the left
                var thLabels = GetOverviewHealthLabels();
                // One legend pair for each of the five severities, with its label in the app
                // language and its colour from GetSeverityColor.
                var legend = TrustHealthChartRenderer.GetLegendLabels(thLabels);
                var fntSev2   = new Font("Segoe UI", 9f, FontStyle.Bold);
                var fntLegend = new Font("Segoe UI", 8f);
                var fntClear2 = new Font("Segoe UI", 8f, FontStyle.Underline);
                int lx = x;
                foreach (var (lbl, clr) in legend)
                {
                    // Each legend item takes a 12px swatch, a 2px gap, the text width and 12px of
                    // spacing. The swatch is 12×8 at y 10, with the text drawn from lx + 14.
                    int lw = 12 + (int)g.MeasureString(lbl, fntLegend).Width + 14;
                    using var lbr = new SolidBrush(clr);
                    g.FillRectangle(lbr, lx, 10, 12, 8);
                    g.DrawString(lbl, fntLegend, new SolidBrush(Color.FromArgb(80, 80, 100)), lx + 14, 8);
                    lx += lw;
                }
                // Clear filter on the right
                if (lblClearSeverityFilter.Visible && !string.IsNullOrEmpty(lblClearSeverityFilter.Text))
                {
                    // The clear-filter text is right-aligned 12px from the strip's edge. It only
                    // appears while a severity filter is active, because LoadOverviewEntries sets
                    // its visibility and text.
                    float cw = g.MeasureString(lblClearSeverityFilter.Text, fntClear2).Width;
                    g.DrawString(lblClearSeverityFilter.Text, fntClear2, new SolidBrush(Color.FromArgb(0, 120, 215)),
                        _pnlOverviewSummary.Width - cw - 12, 9);
                }
            };

            var filterPanel = new Panel
            {
                Dock = DockStyle.Top, Height = 52,
                BackColor = Color.FromArgb(248, 248, 252),
                Padding = new Padding(10, 8, 10, 6)
            };

            // rx is the running x of the filter row. Each label or control moves it on by its
            // width plus a 4px or 8px gap.
            int rx = 10, ry = 8;

            filterPanel.Controls.Add(new Label { Text = "Server:", Location = new Point(rx, ry), Size = new Size(62, 22), Font = new Font("Segoe UI", 9f), TextAlign = ContentAlignment.MiddleLeft });
            rx += 66;
            _cboOverviewServer.Location = new Point(rx, ry); _cboOverviewServer.Size = new Size(150, 22);
            // Changing the server reloads the entries. _overviewLoading stops this from reentering
            // while LoadOverviewEntries is already running.
            _cboOverviewServer.SelectedIndexChanged += (s, e) => LoadOverviewEntries();
            filterPanel.Controls.Add(_cboOverviewServer); rx += 158;

            filterPanel.Controls.Add(new Label { Text = "Severity:", Location = new Point(rx, ry), Size = new Size(64, 22), Font = new Font("Segoe UI", 9f), TextAlign = ContentAlignment.MiddleLeft });
            rx += 68;
            _cboOverviewSeverity.Location = new Point(rx, ry); _cboOverviewSeverity.Size = new Size(120, 22);
            _cboOverviewSeverity.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 always means all severities. The other items keep the same order in both
            // languages, but the handler maps them by their text.
            var sevItems = GetAppLang() == "fr"
                ? new[] { "Tous", "Critique", "Avertissement", "Informationnel", "Bon", "Non vérifiable" }
                : new[] { "All", "Critical", "Warning", "Informational", "Good", "NA" };
            // The combo instance outlives a rebuilt Assessment tab, so its items are cleared
            // before being added again.
            _cboOverviewSeverity.Items.Clear(); // the combo outlives a rebuilt Assessment tab
            _cboOverviewSeverity.Items.AddRange(sevItems);
            _cboOverviewSeverity.SelectedIndex = 0;
            _cboOverviewSeverity.SelectedIndexChanged += (s, e) =>
            {
                // Index 0 (All or Tous) clears the filter to an empty string, which
                // RefreshDashboard treats as no filter.
                int idx = _cboOverviewSeverity.SelectedIndex;
                if (idx == 0) _overviewSeverityFilter = "";
                else
                {
                    // Maps French labels back to their English keys; an English label is its
                    // own key.
                    string val = _cboOverviewSeverity.Items[idx]?.ToString() ?? "All";
                    // French labels are turned back into the English severity keys that the
                    // findings carry. For example, "Avertissement" gives "Warning" and "Non
                    // vérifiable" gives "NA".
                    _overviewSeverityFilter =
                        val == "Critique"          ? "Critical" :
                        val == "Avertissement"     ? "Warning" :
                        val == "Informationnel"    ? "Informational" :
                        val == "Bon"               ? "Good" :
                        val == "Non vérifiable"    ? "NA" : val;
                }
                // The summary strip is repainted first. LoadOverviewEntries then updates the
                // clear-filter label and rebuilds the cards with the new filter.
                _pnlOverviewSummary.Invalidate();
                LoadOverviewEntries();
            };
            filterPanel.Controls.Add(_cboOverviewSeverity); rx += 128;

            filterPanel.Controls.Add(new Label { Text = "Check:", Location = new Point(rx, ry), Size = new Size(52, 22), Font = new Font("Segoe UI", 9f), TextAlign = ContentAlignment.MiddleLeft });
            rx += 56;
            _cboOverviewCheck.Location = new Point(rx, ry); _cboOverviewCheck.Size = new Size(180, 22);
            // Changing the check reloads the entries, which filters them by check name in
            // OverviewFetchController.GetEntries.
            _cboOverviewCheck.SelectedIndexChanged += (s, e) => LoadOverviewEntries();
            filterPanel.Controls.Add(_cboOverviewCheck); rx += 184;

            var btnLoad = new Button { Text = Lang.T("Load"), Location = new Point(rx, ry), Size = new Size(72, 22), Font = new Font("Segoe UI", 8.5f), BackColor = Color.FromArgb(60, 100, 180), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnLoad.FlatAppearance.BorderSize = 0;
            btnLoad.Click += (s, e) => LoadOverviewEntries();
            filterPanel.Controls.Add(btnLoad); rx += 80;
            _btnClearOverview = new Button { Text = Lang.T("Clear"), Location = new Point(rx, ry), Size = new Size(72, 22), Font = new Font("Segoe UI", 8.5f), BackColor = Color.FromArgb(150, 150, 150), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnClearOverview.FlatAppearance.BorderSize = 0;
            // Clear resets all three combos. See ClearOverviewFilters for the reloads this causes.
            _btnClearOverview.Click += (s, e) => ClearOverviewFilters();
            filterPanel.Controls.Add(_btnClearOverview); rx += 80;
            var btnExport = new Button { Text = Lang.T("Export…"), Location = new Point(rx, ry), Size = new Size(80, 22), Font = new Font("Segoe UI", 8.5f), BackColor = Color.FromArgb(120, 80, 160), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnExport.FlatAppearance.BorderSize = 0;
            // The export writes all loaded entries, which are filtered by server and check. The
            // severity filter only affects the cards, so it does not narrow the export.
            btnExport.Click += (s, e) => ExportOverviewResults();
            filterPanel.Controls.Add(btnExport);
            rx += 88;
            // Anchored bottom-right, but its final position is set by PositionOverviewRightButtons on every
            // resize, not by the initial rx.
            _btnShowAccepted = new Button
            {
                Text = Lang.T("Show Accepted Risks"),
                Location = new Point(rx, ry),
                Size = new Size(160, 22),
                Font = new Font("Segoe UI", 8.5f),
                BackColor = Color.FromArgb(80, 40, 130),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right,
            };
            _btnShowAccepted.FlatAppearance.BorderSize = 0;
            _btnShowAccepted.Click += BtnShowAcceptedRisks_Click;
            filterPanel.Controls.Add(_btnShowAccepted);

            filterPanel.Controls.Add(_pnlOverviewSummary);
            // Reposition on any resize — capture panel via lambda (PositionOverviewRightButtons is static)
            void RepositionRight()
            {
                // PositionOverviewRightButtons is static and cannot see the locals, so this local function
                // captures the panel and buttons and forwards them on each resize.
                PositionOverviewRightButtons(filterPanel, btnLoad, btnExport, _btnShowAccepted);
            }
            // Resizes of the panel or of either button put the right-hand buttons back in place.
            filterPanel.Resize       += (s, e) => RepositionRight();
            btnExport.Resize         += (s, e) => RepositionRight();
            _btnShowAccepted.Resize  += (s, e) => RepositionRight();

            // The filter row starts hidden. The field lets RestoreFillDocks give it back its Top
            // dock.
            filterPanel.Visible = false;
            _overviewFilterPanel = filterPanel;

            // ---- Server cards panel ----
            pnlOverviewCards = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(245, 247, 252),
                Padding = new Padding(8)
            };

            // ---- DataGridView (hidden — source data only) ----
            var bs = new BindingSource();
            // A List<T> does not notify the BindingSource of changes, so LoadOverviewEntries calls
            // ResetBindings after refilling it.
            bs.DataSource = _overviewEntries;
            // The grid is never shown. It stays bound to _overviewEntries, with columns generated
            // from OverviewEntry's public properties.
            overviewGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = true,
                DataSource = bs,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                RowHeadersVisible = false,
                BackgroundColor = Color.FromArgb(245, 247, 252),
                GridColor = Color.FromArgb(210, 215, 230),
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 32,
                RowTemplate = { Height = 26, Resizable = DataGridViewTriState.False },
                ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(20, 30, 60), ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Alignment = DataGridViewContentAlignment.MiddleLeft },
                DefaultCellStyle = { Font = new Font("Segoe UI", 9f), SelectionBackColor = Color.FromArgb(100, 140, 220), SelectionForeColor = Color.White, Alignment = DataGridViewContentAlignment.MiddleLeft },
                AllowUserToResizeColumns = false,
                AllowUserToResizeRows = false,
                Visible = false
            };

            // Update card panel width and group header stretch on resize
            _chartEnvStrip.Paint += ChartEnvStrip_Paint;
            // Card widths come from the panel's client width, so any size change with entries
            // loaded rebuilds the whole dashboard.
            pnlOverviewCards.SizeChanged += (s, e) => { if (_overviewEntries.Count > 0) RefreshDashboard(); };
            // Panels tagged "groupheader" are stretched to the client width, with a minimum of
            // 400. The server headers built by RefreshDashboard are tagged "server-card", so this
            // loop leaves them alone.
            pnlOverviewCards.Resize += (s, e) =>
            {
                int cw = Math.Max(400, pnlOverviewCards.ClientSize.Width);
                // Stretch group header label to fill available width
                foreach (Control c in pnlOverviewCards.Controls)
                {
                    if (c is Panel p && p.Tag is string && (string)p.Tag == "groupheader")
                        p.Width = cw;
                }
            };

            // Filter panel SizeChanged wired in BuildUI callback or separately
            host.Controls.Add(pnlOverviewCards);
            // WinForms docks controls in reverse z-order, and the last one added is docked first.
            // Adding the Top-docked filter panel and the RSAT strip last lets them claim the top
            // edge before the Fill controls size themselves.
            host.Controls.Add(overviewGrid); // add before fil so fil (Top) is processed first
            // The filter row and the RSAT strip are added last, so they are docked before the Fill
            // controls: the RSAT strip goes to the very top and the filter row goes beneath it.
            host.Controls.Add(filterPanel);
            host.Controls.Add(_pnlRsatStatus);
        }

        // ------------------------------------------------------------------
        // Helper: stack visible strips correctly.
        // All strips are Dock=Top Control objects added to the form.
        // The undock order matters: higher z-order = closer to top.
        // Strips added later in BuildUI are higher in z-order (further down).
        // We use this.Controls.SetChildIndex to control visual order explicitly.
        // ------------------------------------------------------------------
        private void RebuildOverviewDock()
        {
            // Visibility is captured first. Only strips that are visible are removed and added
            // back; hidden ones keep their current place.
            bool envVisible  = _chartEnvStrip.Visible;
            bool ouVisible   = _pnlOuContext.Visible;
            bool rsatVisible = _pnlRsatStatus.Visible;

            // Undock all strips
            if (envVisible) this.Controls.Remove(_chartEnvStrip);
            // These strips are removed from and added back to this form's own Controls.
            if (ouVisible)  this.Controls.Remove(_pnlOuContext);
            if (rsatVisible) this.Controls.Remove(_pnlRsatStatus);

            // Re-add in reverse visual order (last added is topmost)
            // Visual top→bottom: RSAT (y=0), OU (y=36), Charts (y=36+34)
            if (rsatVisible) this.Controls.Add(_pnlRsatStatus);
            if (ouVisible)   this.Controls.Add(_pnlOuContext);
            if (envVisible)  this.Controls.Add(_chartEnvStrip);

            // Clear all Dock=Top modes so they restack cleanly
            foreach (Control c in this.Controls)
            {
                // Every Top-docked control of the form is cleared, not only the strips.
                // RestoreFillDocks gives the filter row its Top dock back.
                if (c.Dock == DockStyle.Top) c.Dock = DockStyle.None;
            }

            // Re-apply Dock=Top in reverse stacking order:
            // Set the LAST strip processed first, so it gets the bottom position.
            // In WinForms Dock.Top processing order: controls at the END of
            // _controlList are undocked LAST, so they end up closest to the
            // top of the form. We want RSAT at y=0, OU below, charts below OU.
            // So we must set d on the bottom-most element FIRST, then ascend.
            // The element with Dock=Top that is processed first goes to y=0.
            // We process: match/tabControl first, then windows/overview, then
            // env charts, then OU, then RSAT LAST (so it ends up at y=0).

            // Step 1: match/tabControl + Windows/overview
            RestoreFillDocks();

            // Step 2: env charts
            if (envVisible) _chartEnvStrip.Dock  = DockStyle.Top;
            // Step 3: OU context
            if (ouVisible)  _pnlOuContext.Dock   = DockStyle.Top;
            // Step 4: RSAT LAST so it lands at y=0
            if (rsatVisible) _pnlRsatStatus.Dock = DockStyle.Top;
        }

        // ------------------------------------------------------------------
        // PopulateFilters
        // ------------------------------------------------------------------
        private void PopulateFilters()
        {
            // Server list comes from OverviewFetchController — no hardcoded servers
            _cboOverviewServer.Items.Clear();
            // "All" always takes index 0, so any SelectedIndex above 0 names a server.
            _cboOverviewServer.Items.Add("All");
            // The list is sorted without regard to case, and comes from the configured servers
            // plus the servers of the current findings.
            var allServers = _overviewFetchController.GetAvailableServers();
            _cboOverviewServer.Items.AddRange(allServers.ToArray());
            // Setting SelectedIndex fires SelectedIndexChanged; LoadOverviewEntries, which calls
            // this while the combo is empty, is already loading, so that reload returns at once.
            _cboOverviewServer.SelectedIndex = 0;
        }

        // ------------------------------------------------------------------
        // ClearOverviewFilters
        // ------------------------------------------------------------------
        private void ClearOverviewFilters()
        {
            // A Clear before any load first fills the server and check combos (index 0 needs an
            // item). Each of the three assignments can fire its own SelectedIndexChanged reload,
            // and the explicit call below adds one more.
            LoadOverviewEntries();
            // Setting index 0 needs each combo to have items, which the LoadOverviewEntries call
            // above makes sure of.
            _cboOverviewServer.SelectedIndex = 0;
            _cboOverviewSeverity.SelectedIndex = 0;
            _cboOverviewCheck.SelectedIndex = 0;
            LoadOverviewEntries();
        }

        // ------------------------------------------------------------------
        // ExportOverviewResults
        // ------------------------------------------------------------------
        private async void ExportOverviewResults()
        {
            // With nothing loaded, the method warns and returns before asking for a folder.
            if (_overviewEntries.Count == 0)
            {
                MessageBox.Show("No entries to export.", "Export",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Ask user for a destination folder
            using var folderBrowser = new FolderBrowserDialog
            {
                Description = string.Format(Lang.T("Select a folder (each server gets its own file): ")),
                ShowNewFolderButton = true
            };

            // Cancelling the folder dialog ends the export without a message.
            if (folderBrowser.ShowDialog() != DialogResult.OK) return;

            string folderPath = folderBrowser.SelectedPath;
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            string label = "Overview";
            // The invalid file-name characters are removed from the label, and the result is used
            // in the progress title.
            string safeLabel = string.Concat(label.Split(Path.GetInvalidFileNameChars()));
            // Counts the detail lines of each entry plus one for each non-blank recommendation.
            // For example, an entry with 3 details and a recommendation adds 4.
            int totalFields = _overviewEntries.Sum(e => (e.Details?.Count ?? 0) + (string.IsNullOrWhiteSpace(e.Recommendation) ? 0 : 1));
            var findings = PkiRiskFinding.FromOverviewEntries(_overviewEntries);
            int totalChecks = findings.Count;
            int totalGood = findings.Count(e => e.Severity == "Good");
            // Only NA findings are left out of the score's base. Each Good finding is worth 100
            // points.
            int totalScore = findings.Count(e => e.Severity != "NA");
            int totalPoints = findings.Sum(e => e.Severity == "Good" ? 100 : 0);
            // totalPoints is already 100 × Good, so dividing by the assessable count gives a
            // percentage. For example, 3 Good out of 4 assessable gives 300 / 4 = 75. With no
            // assessable findings the result is 0.
            int pct = totalScore > 0 ? (int)Math.Round((double)totalPoints / totalScore) : 0;

            List<string> labelCount = new List<string>();

            // Modal progress dialog + blocking work in one call — no race condition
            try
            {
                // The export runs on a worker thread behind a modal progress dialog. A timeout
                // returns false, and a failure in the work is thrown again here.
                bool ok = await MainForm.RunWithModalProgressAsync(
                    $"Exporting {safeLabel}…", this.Icon, this,
                    async reportProg =>
                    {
                    // The list is replaced inside the work, and ExportAllDataAsync may add "spare"
                    // entries to it. The counts below read it after the await.
                    labelCount = new List<string> { "Overview" };
                    var dataSets = new Dictionary<string, IEnumerable<object>>
                    {
                        ["Overview"] = _overviewEntries,
                    };
                    // A filtered count of 0 for a label makes the export treat that set as empty
                    // and add a spare entry.
                    var filteredcount = new Dictionary<string, int> { ["Overview"] = _overviewEntries.Count };
                        await ExportManager.ExportAllDataAsync(
                            labelCount, filteredcount, dataSets, folderPath,
                            progress: msg => reportProg(msg));
                    });
                if (!ok) return;  // timeout

                // Opens the destination folder through the shell once the export has finished.
                Process.Start(new ProcessStartInfo { FileName = folderPath, UseShellExecute = true });

                // Each "spare" entry is a data set that wrote no sheet. The remaining entries
                // count as exported checks.
                var spareSheet = labelCount.Count(x => x == "spare");

                MessageBox.Show(
                    $"Overview exported.\n\n" +
                    $"Checks exported: {labelCount.Count(x => x != "spare")}\n" +
                    $"Empty sheets: {spareSheet} (no data collected)\n" +
                    $"Total data fields: {totalFields:N0}\n" +
                    $"Trust Score: {pct}% ({totalGood} Good / {totalChecks} Good+Critical+Warning)",
                    "Export OK",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and only its message is shown to the user.
                AppLogger.Error($"ExportOverview ERROR: {ex}");
                MessageBox.Show($"Export error: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------------
        // LoadRsatToolsAsync — RSAT tool inventory for one server
        // ------------------------------------------------------------------
        private async Task LoadRsatToolsAsync(string serverName)
        {
            _lblRsatStatus.Text = "Scanning " + serverName + " for RSAT tools…";
            _lblRsatStatus.ForeColor = Color.FromArgb(100, 100, 120);
            // BeginUpdate holds the list's redraw. Every exit path below calls EndUpdate,
            // including the early offline return.
            _lvRsat.BeginUpdate();
            _lvRsat.Items.Clear();
            _lvRsat.Groups.Clear();

            // Offline collection data is used when available
            var offline = GetOfflineCollectionData(serverName);
            // When offline collection data exists for the server, its RSAT inventory is shown and
            // no files are probed.
            if (offline != null)
            {
                string collectedAt = string.IsNullOrEmpty(offline.CollectedAt) ? "unknown" : offline.CollectedAt;
                // If the offline collection has no RSAT entries, the list stays empty and the
                // status gives the collection time.
                if (offline.RsatToolEntries.Count == 0)
                {
                    _lvRsat.EndUpdate();
                    _lblRsatStatus.Text = "No RSAT tool inventory in this offline collection (last collected: " + collectedAt + "). Re-run the collector to capture this data.";
                    _lblRsatStatus.ForeColor = Color.FromArgb(140, 100, 20);
                    // Task.Yield keeps these synchronous offline paths asynchronous for the
                    // caller.
                    await Task.Yield();
                    return;
                }

                // Items are sorted by category and then by name, and each category becomes one
                // list group.
                var offlineGroups = offline.RsatToolEntries
                    .OrderBy(e => e.Category).ThenBy(e => e.Name)
                    .GroupBy(e => e.Category);
                int installedCount = offline.RsatToolEntries.Count(e => e.Installed);
                int totalCount = offline.RsatToolEntries.Count;
                foreach (var grp in offlineGroups)
                {
                    var lvGroup = new ListViewGroup(grp.Key, grp.Key);
                    _lvRsat.Groups.Add(lvGroup);
                    foreach (var entry in grp)
                    {
                        var item = new ListViewItem(entry.Name) { Group = lvGroup };
                        item.SubItems.Add(entry.Category);
                        item.SubItems.Add(entry.Installed ? "Installed" : "Not found");
                        // Offline entries carry no file path, so the File column is left blank.
                        item.SubItems.Add("");
                        if (entry.Installed)
                        {
                            item.ForeColor = Color.FromArgb(10, 100, 10);
                            item.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                        }
                        else
                        {
                            item.ForeColor = Color.FromArgb(170, 175, 185);
                        }
                        _lvRsat.Items.Add(item);
                    }
                }
                _lvRsat.EndUpdate();
                _lblRsatStatus.Text = $"{installedCount} of {totalCount} RSAT tools installed on {serverName} " + $"(offline collection — last collected: {collectedAt}).";
                // The status is green when at least one tool is installed, and amber when none
                // are.
                _lblRsatStatus.ForeColor = installedCount > 0 ? Color.FromArgb(10, 100, 10) : Color.FromArgb(140, 100, 20);
                await Task.Yield();
                return;
            }

            // Live scan — local Windows folder or the remote admin share
            bool isLocal = serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || serverName == "." || serverName == "localhost" || serverName == "127.0.0.1";
            // The path is either the local Windows folder or \\server\C$\Windows. Tool paths are
            // relative to this root.
            string sysRoot = isLocal
                ? Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                : "\\\\" + serverName + "\\C$\\Windows";
            var defs = GetRsatToolDefinitions();
            var results = new List<(string Name, string Category, string Path, bool Found)>();
            // The file probes run on a worker thread, which fills results. The list is only read
            // after the await returns.
            await Task.Run(() => ScanRsatTools(sysRoot, defs, results));

            var liveGroups = results
                .OrderBy(r => r.Category).ThenBy(r => r.Name)
                .GroupBy(r => r.Category);
            int foundCount = results.Count(r => r.Found);
            foreach (var grp in liveGroups)
            {
                var lvGroup = new ListViewGroup(grp.Key, grp.Key);
                _lvRsat.Groups.Add(lvGroup);
                foreach (var (name, category, path, found) in grp)
                {
                    var item = new ListViewItem(name) { Group = lvGroup };
                    item.SubItems.Add(category);
                    item.SubItems.Add(found ? "Installed" : "Not found");
                    // Only the file name of a found tool is shown, not its full path.
                    item.SubItems.Add(found ? Path.GetFileName(path) : "");
                    if (found)
                    {
                        item.ForeColor = Color.FromArgb(10, 100, 10);
                        item.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                    }
                    else
                    {
                        item.ForeColor = Color.FromArgb(170, 175, 185);
                    }
                    _lvRsat.Items.Add(item);
                }
            }
            _lvRsat.EndUpdate();

            // Finding no tools at all is reported as a possible admin-share access problem, since
            // ScanRsatTools counts unreachable files as not found.
            if (foundCount == 0)
            {
                _lblRsatStatus.Text = "No RSAT tools detected on " + serverName + ". Admin share access (C$) is required.";
                _lblRsatStatus.ForeColor = Color.FromArgb(140, 100, 20);
            }
            else
            {
                _lblRsatStatus.Text = $"{foundCount} of {results.Count} RSAT tools found on {serverName}.";
                _lblRsatStatus.ForeColor = Color.FromArgb(10, 100, 10);
            }
        }

        // ------------------------------------------------------------------
        // Overview state: entries, filters, hidden summary labels, strips
        // ------------------------------------------------------------------
        private const int ChartStripHeight = 64;

        private Panel _pnlRsatStatus = null!;
        private Label _lblRsatSpinner = null!;
        /// <summary>
        /// This starts as a plain label so its Text can be set before BuildOverviewTab runs.
        /// BuildOverviewTab replaces it.
        /// </summary>
        private Label _lblRsatStatus = new Label();
        private System.Windows.Forms.Timer _rsatSpinnerTimer = null!;
        /// <summary>
        /// Index of the current spinner frame, kept between timer ticks.
        /// </summary>
        private int _rsatSpinIdx;
        private Panel _chartEnvStrip = null!;
        private Panel _pnlOuContext = null!;
        private Panel _overviewFilterPanel = null!;

        // Hidden count labels: the summary strip and the chart strip read their Text.
        private readonly Label _lblOverviewCritical = new Label { Text = "0" };
        private readonly Label _lblOverviewWarning  = new Label { Text = "0" };
        private readonly Label _lblOverviewInfo     = new Label { Text = "0" };
        private readonly Label _lblOverviewGood     = new Label { Text = "0" };
        private readonly Label _lblOverviewNA       = new Label { Text = "0" };
        private readonly Label _lblOverviewTotal    = new Label { Text = "0" };
        /// <summary>
        /// Its Visible and Text carry the clear-filter state, which the summary strip's paint
        /// handler reads.
        /// </summary>
        private readonly Label lblClearSeverityFilter = new Label { Visible = false };

        /// <summary>
        /// The combos are created once with the form. BuildOverviewTab places them and clears their
        /// items when the tab is rebuilt.
        /// </summary>
        private readonly ComboBox _cboOverviewServer   = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _cboOverviewSeverity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _cboOverviewCheck    = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private Button _btnClearOverview = null!;
        private Button _btnShowAccepted = null!;
        private Panel pnlOverviewCards = null!;
        private DataGridView overviewGrid = null!;

        /// <summary>
        /// This is the same list instance for the form's whole life, so the grid's BindingSource
        /// stays attached while LoadOverviewEntries clears and refills it.
        /// </summary>
        private readonly List<OverviewEntry> _overviewEntries = new List<OverviewEntry>();
        private OverviewFetchController _overviewFetchController = null!;
        /// <summary>
        /// An empty string means no severity filter. Otherwise it holds an English severity key
        /// such as "Critical".
        /// </summary>
        private string _overviewSeverityFilter = "";
        private bool _showAcceptedRisks;
        /// <summary>
        /// Set while LoadOverviewEntries runs, so the SelectedIndexChanged reloads that it causes
        /// return at once.
        /// </summary>
        private bool _overviewLoading;

        /// <summary>
        /// A single list view is reused by every RSAT scan and moved in and out of the RSAT dialog.
        /// </summary>
        private readonly ListView _lvRsat = CreateRsatListView();

        /// <summary>One check result of one server as the Overview cards and export show it.</summary>
        private sealed class OverviewEntry
        {
            /// <summary>
            /// These public properties become the columns of the hidden grid and of the Excel
            /// export, which reads public instance properties by reflection.
            /// </summary>
            public string ServerName     { get; set; } = "";
            public string Role           { get; set; } = "";
            public string Category       { get; set; } = "";
            public string CheckName      { get; set; } = "";
            public string Severity       { get; set; } = "";
            public string Finding        { get; set; } = "";
            public string Recommendation { get; set; } = "";
            public string Source         { get; set; } = "";
            public List<string> Details  { get; set; } = new List<string>();
            /// <summary>
            /// These are internal fields, not public properties, so neither the export nor the grid
            /// shows them. They carry the placeholder arguments back into FromOverviewEntries.
            /// </summary>
            internal string[] FindingArgs        = Array.Empty<string>();
            internal string[] RecommendationArgs = Array.Empty<string>();

            internal static OverviewEntry FromFinding(PkiRiskFinding f)
            {
                var e = new OverviewEntry
                {
                    ServerName = f.Server, Role = f.Role, Category = f.Category, CheckName = f.CheckName,
                    Severity = f.Severity, Finding = ResolveFindingText(f.Finding, f.FindingArgs),
                    Recommendation = ResolveFindingText(f.Recommendation, f.RecommendationArgs),
                    Source = f.Source, FindingArgs = f.FindingArgs, RecommendationArgs = f.RecommendationArgs
                };
                // The resolved finding text comes first in Details, followed by the reference
                // URLs. A blank finding adds only the URLs.
                if (!string.IsNullOrWhiteSpace(e.Finding)) e.Details.Add(e.Finding);
                e.Details.AddRange(f.ReferenceUrls);
                return e;
            }
        }

        /// <summary>
        /// Source of the Overview entries: the servers configured for assessment plus the servers of
        /// the current assessment run, and that run's findings.
        /// </summary>
        private sealed class OverviewFetchController
        {
            private readonly MainForm _owner;
            public OverviewFetchController(MainForm owner) { _owner = owner; }

            public List<string> GetAvailableServers()
            {
                // The set sorts and removes duplicates without regard to case, so "CA01" and
                // "ca01" become one entry.
                var servers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                // If the configured server list cannot be read, a warning is logged and the list
                // falls back to the servers found in the current findings.
                try { foreach (var s in AppSettings.LoadPkiServers().Keys) if (!string.IsNullOrWhiteSpace(s)) servers.Add(s); }
                catch (Exception ex) { AppLogger.Warn("Overview: PKI server list unavailable: " + ex.Message); }
                foreach (var f in _owner._overviewFindings)
                    if (!string.IsNullOrWhiteSpace(f.Server)) servers.Add(f.Server);
                return servers.ToList();
            }

            /// <summary>
            /// A null or empty server or check name means no filter on that field. Both comparisons
            /// ignore case.
            /// </summary>
            public List<OverviewEntry> GetEntries(string? server, string? checkName) =>
                _owner._overviewFindings
                    .Where(f => string.IsNullOrEmpty(server) || f.Server.Equals(server, StringComparison.OrdinalIgnoreCase))
                    .Where(f => string.IsNullOrEmpty(checkName) || f.CheckName.Equals(checkName, StringComparison.OrdinalIgnoreCase))
                    .Select(OverviewEntry.FromFinding)
                    .ToList();

            /// <summary>
            /// Distinct check names, ignoring case and sorted. These fill the Check combo below its
            /// "All" item.
            /// </summary>
            public List<string> GetCheckNames() =>
                _owner._overviewFindings.Select(f => f.CheckName).Where(c => !string.IsNullOrEmpty(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string GetAppLang() => Lang.Current;

        /// <summary>Severity names in the order of the summary legend, in the app language.</summary>
        private static string[] GetOverviewHealthLabels() => new[]
        {
            Lang.T("Critical"), Lang.T("Warning"), Lang.T("Informational"), Lang.T("Good"), Lang.T("NA")
        };

        /// <summary>Colour of a severity (or "Risk Accepted") on the Overview cards and charts.</summary>
        private static Color GetSeverityColor(string severity) => severity switch
        {
            "Critical"      => Color.FromArgb(190, 30, 30),
            "Warning"       => Color.FromArgb(180, 90, 10),
            "Informational" => Color.FromArgb(30, 100, 180),
            "Good"          => Color.FromArgb(20, 130, 20),
            "Risk Accepted" => Color.FromArgb(90, 50, 160),
            _               => Color.FromArgb(110, 110, 120)
        };

        /// <summary>Summary counts and legend of the Overview severity strip and chart strip.</summary>
        private static class TrustHealthChartRenderer
        {
            /// <summary>
            /// This order lines up the five counts in BuildEntriesFromSummary and the five labels
            /// in GetLegendLabels.
            /// </summary>
            private static readonly string[] Keys = { "Critical", "Warning", "Informational", "Good", "NA" };

            public static List<(string Severity, int Count, Color Color)> BuildEntriesFromSummary(
                string critical, string warning, string info, string good, string na, string total)
            {
                // Text that is not a number, or is null, counts as 0.
                static int N(string t) => int.TryParse((t ?? "").Trim(), out int v) ? v : 0;
                var counts = new[] { N(critical), N(warning), N(info), N(good), N(na) };
                var list = new List<(string, int, Color)>();
                for (int i = 0; i < Keys.Length; i++)
                    list.Add((Keys[i], counts[i], GetSeverityColor(Keys[i])));
                // The total label may count more than the five buckets (other severities); the rest
                // is shown as its own grey segment.
                int rest = N(total) - counts.Sum();
                if (rest > 0) list.Add(("Other", rest, Color.FromArgb(170, 170, 180)));
                return list;
            }

            public static List<(string Label, Color Color)> GetLegendLabels(string[] labels)
            {
                var list = new List<(string, Color)>();
                // Labels and keys are paired by index, up to the shorter of the two arrays.
                for (int i = 0; i < Keys.Length && i < labels.Length; i++)
                    list.Add((labels[i], GetSeverityColor(Keys[i])));
                return list;
            }
        }

        // ------------------------------------------------------------------
        // LoadOverviewEntries — server/check filters applied; severity in the cards
        // ------------------------------------------------------------------
        private void LoadOverviewEntries()
        {
            // A reentrant call, such as the one fired by a combo change during this load, returns
            // at once.
            if (_overviewLoading) return;
            _overviewLoading = true;
            try
            {
                // The controller is created on first use, so a load can happen before any other
                // setup has made one.
                _overviewFetchController ??= new OverviewFetchController(this);
                // The server combo is filled only once. Later loads keep its items and its current
                // selection.
                if (_cboOverviewServer.Items.Count == 0) PopulateFilters();
                if (_cboOverviewCheck.Items.Count == 0)
                {
                    _cboOverviewCheck.Items.Add("All");
                    // The check list is likewise built once, from the findings present at the
                    // first load.
                    _cboOverviewCheck.Items.AddRange(_overviewFetchController.GetCheckNames().ToArray<object>());
                    _cboOverviewCheck.SelectedIndex = 0;
                }
                // Index 0 ("All") or no selection gives null, which means every server or check.
                string? server = _cboOverviewServer.SelectedIndex > 0 ? _cboOverviewServer.SelectedItem?.ToString() : null;
                string? check  = _cboOverviewCheck.SelectedIndex > 0 ? _cboOverviewCheck.SelectedItem?.ToString() : null;

                _overviewEntries.Clear();
                _overviewEntries.AddRange(_overviewFetchController.GetEntries(server, check));
                (overviewGrid?.DataSource as BindingSource)?.ResetBindings(false);

                // These counts cover the entries after the server and check filters but before the
                // severity filter, so the summary and the chart ignore the severity combo.
                _lblOverviewCritical.Text = _overviewEntries.Count(e => e.Severity == "Critical").ToString();
                _lblOverviewWarning.Text  = _overviewEntries.Count(e => e.Severity == "Warning").ToString();
                _lblOverviewInfo.Text     = _overviewEntries.Count(e => e.Severity == "Informational").ToString();
                _lblOverviewGood.Text     = _overviewEntries.Count(e => e.Severity == "Good").ToString();
                _lblOverviewNA.Text       = _overviewEntries.Count(e => e.Severity == "NA").ToString();
                _lblOverviewTotal.Text    = _overviewEntries.Count.ToString();

                lblClearSeverityFilter.Visible = !string.IsNullOrEmpty(_overviewSeverityFilter);
                // The clear link shows the localized name of the active severity.
                lblClearSeverityFilter.Text = lblClearSeverityFilter.Visible
                    ? string.Format(Lang.T("✕ Clear filter ({0})"), Lang.T(_overviewSeverityFilter)) : "";

                _pnlOverviewSummary?.Invalidate();
                _chartEnvStrip?.Invalidate();
                // The card panel is checked for null because a load can happen before
                // BuildOverviewTab has created it.
                if (pnlOverviewCards != null) RefreshDashboard();
            }
            finally { _overviewLoading = false; }
        }

        // Places Export and Show Accepted Risks at the right edge of the filter row, Load stays
        // where the row layout put it.
        private static void PositionOverviewRightButtons(Panel filterPanel, Button btnLoad, Button btnExport, Button btnShowAccepted)
        {
            // The right edge is measured inside the panel's padding. Both buttons keep at least
            // 8px to the right of Load. For example, width 1000 and right padding 10 give 990, so
            // Show Accepted goes to 830 and Export to 830 - 8 - 80 = 742.
            int right = filterPanel.ClientSize.Width - filterPanel.Padding.Right;
            btnShowAccepted.Location = new Point(Math.Max(btnLoad.Right + 8, right - btnShowAccepted.Width), btnShowAccepted.Top);
            btnExport.Location = new Point(Math.Max(btnLoad.Right + 8, btnShowAccepted.Left - 8 - btnExport.Width), btnExport.Top);
        }

        private void BtnShowAcceptedRisks_Click(object? sender, EventArgs e)
        {
            // This only toggles whether accepted findings get their own leading cards. The cards
            // are rebuilt without reloading the entries.
            _showAcceptedRisks = !_showAcceptedRisks;
            _btnShowAccepted.Text = _showAcceptedRisks ? Lang.T("Hide Accepted Risks") : Lang.T("Show Accepted Risks");
            RefreshDashboard();
        }

        // Stacked severity bar of the entries shown, one segment per severity with its count.
        private void ChartEnvStrip_Paint(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var parts = TrustHealthChartRenderer.BuildEntriesFromSummary(
                _lblOverviewCritical.Text, _lblOverviewWarning.Text, _lblOverviewInfo.Text,
                _lblOverviewGood.Text, _lblOverviewNA.Text, _lblOverviewTotal.Text);
            // The total includes the "Other" segment, so the segments always fill the bar exactly.
            int total = parts.Sum(p => p.Count);
            using var fnt = new Font("Segoe UI", 8f);
            // The bar is 18px tall with 12px margins on each side, and at least 10px wide.
            var rc = new Rectangle(12, 12, Math.Max(10, _chartEnvStrip.Width - 24), 18);
            if (total == 0)
            {
                g.DrawString(Lang.T("No assessment results to chart."), fnt, Brushes.Gray, 12, 12);
                return;
            }
            float x = rc.Left;
            foreach (var (sev, count, color) in parts)
            {
                if (count == 0) continue;
                // Each segment's width is proportional to its count. For example, a 776px bar with
                // 25 of 100 checks gives 194px.
                float w = rc.Width * (float)count / total;
                using (var br = new SolidBrush(color)) g.FillRectangle(br, x, rc.Top, w, rc.Height);
                string txt = $"{Lang.T(sev)} {count}";
                var sz = g.MeasureString(txt, fnt);
                // A segment is only labelled when its text fits inside it.
                if (sz.Width < w) g.DrawString(txt, fnt, Brushes.White, x + (w - sz.Width) / 2, rc.Top + 2);
                x += w;
            }
            // The check count goes 6px below the bar.
            g.DrawString(string.Format(Lang.T("{0} checks"), total), fnt, Brushes.DimGray, rc.Left, rc.Bottom + 6);
        }

        // Fill docks of the card panel and hidden grid, and the filter row's Top dock, that
        // RebuildOverviewDock cleared.
        private void RestoreFillDocks()
        {
            // Each control is checked for null, so this works before BuildOverviewTab has created
            // them.
            if (overviewGrid != null) overviewGrid.Dock = DockStyle.Fill;
            if (pnlOverviewCards != null) pnlOverviewCards.Dock = DockStyle.Fill;
            if (_overviewFilterPanel != null) _overviewFilterPanel.Dock = DockStyle.Top;
        }

        private void AnimateInlineSpinner(Label lbl)
        {
            // The frame index wraps around the frame array. The characters trimmed from the end
            // are space, |, /, — and \, so a previous frame made of them is removed before the
            // next one is appended.
            _rsatSpinIdx = (_rsatSpinIdx + 1) % _spinFrames.Length;
            string baseText = lbl.Text.TrimEnd(' ', '|', '/', '—', '\\');
            lbl.Text = baseText + _spinFrames[_rsatSpinIdx];
        }

        /// <summary>Removes an accepted Overview risk (key "OV|server|check") after TOTP verification.</summary>
        private void UnacceptOverviewRisk(string riskKey)
        {
            // A key that is not in _acceptedRisks is ignored without asking for verification.
            if (!_acceptedRisks.TryGetValue(riskKey, out var existing)) return;
            // A null result means verification failed or was cancelled. An empty user name counts
            // as passed, but no AuthUser is added to the audit text.
            string? authUser = VerifyTotp($"Remove accepted risk {riskKey}", "RemoveAcceptedRisk");
            if (authUser == null)
            {
                MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The audit entry records who approved the risk originally, the reason and the
            // acceptance date stored with it.
            string details = $"PriorApprover={existing.Item1}; PriorReason={existing.Item3}; AcceptedOn={existing.Item4}";
            if (!string.IsNullOrEmpty(authUser)) details += "; AuthUser=" + authUser;
            try
            {
                // Success is audited only after the delete returns. On an exception the failure is
                // audited, and the in-memory list and the cards are left as they were.
                AppSettings.DeleteAcceptedRisk(riskKey);
                AuditService.Log("RemoveAcceptedRisk", "Assessment=" + riskKey, details, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not remove from registry:\n" + ex.Message, "Registry Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                AuditService.Log("RemoveAcceptedRisk", "Assessment=" + riskKey, ex.Message, false);
                return;
            }
            // Accepted risks are reloaded from storage instead of removing the key in memory, so
            // the dashboard matches what was saved.
            _acceptedRisks = AppSettings.LoadAcceptedRisks();
            ApplyOverviewFilter();
            RefreshDashboard();
        }

        // ------------------------------------------------------------------
        // RSAT strip handlers
        // ------------------------------------------------------------------
        private static ListView CreateRsatListView()
        {
            // The column order matches the order of the sub-items added in LoadRsatToolsAsync:
            // tool, category, status, file.
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, Font = new Font("Segoe UI", 8.5f) };
            lv.Columns.Add("Tool", 260);
            lv.Columns.Add("Category", 140);
            lv.Columns.Add("Status", 90);
            lv.Columns.Add("File", 160);
            return lv;
        }

        // Re-runs the assessment so remediated findings are checked again.
        private void BtnPostRemediationValidation_Click(object? sender, EventArgs e)
        {
            // Nothing starts while the Run button is missing or disabled; the user gets a message
            // instead.
            if (_btnRunAssessment == null || !_btnRunAssessment.Enabled)
            {
                MessageBox.Show(Lang.T("An assessment cannot be started right now."), Lang.T("Post-Remediation Validation"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Reuses the Run button's own click handling, so validation follows the same path as a
            // normal assessment.
            _btnRunAssessment.PerformClick();
        }

        // Scans the selected server (this machine when "All" is selected) and shows the inventory.
        private async void BtnRsatTools_Click(object? sender, EventArgs e)
        {
            // If no particular server is selected, the local machine is scanned.
            string server = _cboOverviewServer.SelectedIndex > 0
                ? _cboOverviewServer.SelectedItem?.ToString() ?? Environment.MachineName
                : Environment.MachineName;
            var btn = sender as Button;
            // The button stays disabled, and the spinner stays visible, until the scan ends. The
            // finally block restores both even if the scan throws.
            if (btn != null) btn.Enabled = false;
            _lblRsatSpinner.Visible = true;
            _rsatSpinnerTimer.Start();
            try { await LoadRsatToolsAsync(server); }
            finally
            {
                _rsatSpinnerTimer.Stop();
                _lblRsatSpinner.Visible = false;
                if (btn != null) btn.Enabled = true;
            }
            // The dialog is modeless (Show, not ShowDialog), so the main window stays usable while
            // it is open.
            var dlg = new Form
            {
                Text = "RSAT Tools — " + server, Size = new Size(720, 520), StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false, Font = new Font("Segoe UI", 9f)
            };
            var status = new Label { Dock = DockStyle.Bottom, Height = 24, Text = _lblRsatStatus.Text, ForeColor = _lblRsatStatus.ForeColor, TextAlign = ContentAlignment.MiddleLeft };
            // The list view is added before the bottom-docked status label, so the label takes the
            // bottom edge and the list fills the rest.
            dlg.Controls.Add(_lvRsat);
            dlg.Controls.Add(status);
            // The list view is reused by the next scan, so it is detached before the dialog goes.
            dlg.FormClosing += (_, __) => dlg.Controls.Remove(_lvRsat);
            if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
            dlg.Show(this);
        }

        // Saves the last RSAT scan as CSV (tool, category, status, file).
        private void BtnExportRsat_Click(object? sender, EventArgs e)
        {
            // The CSV is written from the list view's current items, so a scan has to have run
            // first.
            if (_lvRsat.Items.Count == 0)
            {
                MessageBox.Show(Lang.T("Run the RSAT tools check first."), "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Evaluation mode stops the export before the file dialog opens.
            if (IsEvaluationMode) { NotifyEgressBlocked(Lang.T("Export")); return; }
            using var dlg = new SaveFileDialog { Filter = "CSV files|*.csv", FileName = "RSAT_Tools_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Each value is quoted, with inner quotes doubled. For example, a"b becomes "a""b".
            static string Q(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Tool,Category,Status,File");
            foreach (ListViewItem it in _lvRsat.Items)
                sb.AppendLine(string.Join(",", it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(si => Q(si.Text))));
            // Written as UTF-8 with File.WriteAllText, replacing any existing file.
            File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
        }

        // The RSAT consoles the collector checks for (the console inventory list), path relative to
        // the Windows folder.
        private static List<(string Name, string Category, string RelPath)> GetRsatToolDefinitions() =>
            BuildConsoleInventory().Select(t => (t.Name, t.Category, t.Path)).ToList();

        // Probes each tool file under sysRoot; an unreachable share or access error counts as not
        // found.
        private static void ScanRsatTools(string sysRoot, List<(string Name, string Category, string RelPath)> defs,
            List<(string Name, string Category, string Path, bool Found)> results)
        {
            // One result per definition, in definition order. LoadRsatToolsAsync sorts them
            // afterwards.
            foreach (var (name, category, rel) in defs)
            {
                string full = Path.Combine(sysRoot, rel);
                bool found = false;
                // Any exception while probing counts as not found, so an unreachable share gives
                // an all-not-found result instead of an error.
                try { found = File.Exists(full); } catch { }
                results.Add((name, category, full, found));
            }
        }

        /// <summary>
        /// Runs work behind a modal progress window owned by owner; the work reports its steps
        /// through the callback. Returns false when the work did not finish within the timeout.
        /// </summary>
        internal static async Task<bool> RunWithModalProgressAsync(string title, Icon? icon, Form owner,
            Func<Action<string>, Task> work, int timeoutMinutes = 30)
        {
            // The dialog has no control box, so it can only be closed by the Shown handler below.
            var dlg = new Form
            {
                Text = title, Icon = icon, ShowIcon = icon != null, FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, ControlBox = false, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, ClientSize = new Size(420, 90), Font = new Font("Segoe UI", 9f)
            };
            var lbl = new Label { Text = title, Location = new Point(14, 12), Size = new Size(392, 36) };
            var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(14, 54), Size = new Size(392, 18) };
            dlg.Controls.Add(lbl);
            dlg.Controls.Add(bar);

            bool finished = false;
            Exception? failure = null;
            // Report can be called from the worker thread. It marshals to the dialog's thread with
            // BeginInvoke and does nothing once the dialog is disposed.
            void Report(string msg)
            {
                if (dlg.IsDisposed) return;
                if (dlg.InvokeRequired) dlg.BeginInvoke(new Action(() => lbl.Text = msg));
                else lbl.Text = msg;
            }
            // The work starts when the dialog is first shown, so the dialog exists before any
            // progress arrives. Task.Run keeps the UI thread free to pump the modal loop.
            dlg.Shown += async (_, __) =>
            {
                var task = Task.Run(() => work(Report));
                // Whichever finishes first, the work or the timeout delay, closes the dialog. On
                // timeout the work task is left running, since nothing cancels it.
                var done = await Task.WhenAny(task, Task.Delay(TimeSpan.FromMinutes(timeoutMinutes)));
                if (done == task)
                {
                    finished = true;
                    // A failed task is recorded by its innermost exception and thrown after the
                    // dialog closes.
                    if (task.IsFaulted) failure = task.Exception?.GetBaseException();
                }
                dlg.Close();
            };
            // ShowDialog blocks until the Shown handler closes the dialog. The using block then
            // disposes it.
            using (dlg) dlg.ShowDialog(owner);
            await Task.Yield();
            // The failure is thrown on the caller's context, so ExportOverviewResults' catch block
            // handles it.
            if (failure != null) throw failure;
            return finished;
        }

        /// <summary>
        /// Writes data sets to a folder as Excel workbooks, one workbook per server (items with a
        /// ServerName property) and one sheet per data set label. A label whose set is empty adds a
        /// "spare" entry to labels, which the caller counts as an empty sheet.
        /// </summary>
        private static class ExportManager
        {
            public static Task ExportAllDataAsync(List<string> labels, Dictionary<string, int> filteredCounts,
                Dictionary<string, IEnumerable<object>> dataSets, string folderPath, Action<string>? progress = null)
            {
                return Task.Run(() =>
                {
                    // All workbooks of one export share this timestamp in their file names.
                    string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // Maps each server to its sheets, with one sheet per label. Server keys ignore
                    // case.
                    var perServer = new Dictionary<string, List<(string Label, List<object> Items)>>(StringComparer.OrdinalIgnoreCase);
                    // labels is copied before the loop because the loop appends "spare" entries to
                    // the same list.
                    foreach (var label in labels.ToList())
                    {
                        var items = dataSets.TryGetValue(label, out var set) ? set.ToList() : new List<object>();
                        // A label with no items, or one whose filtered count is 0, writes no sheet
                        // and adds a "spare" entry for the caller to count.
                        if (items.Count == 0 || (filteredCounts.TryGetValue(label, out int n) && n == 0))
                        {
                            labels.Add("spare");
                            continue;
                        }
                        // Items are split by a ServerName property read through reflection. Items
                        // without one, or with a null value, go to a workbook named "All".
                        foreach (var grp in items.GroupBy(o => o.GetType().GetProperty("ServerName")?.GetValue(o)?.ToString() ?? "All"))
                        {
                            if (!perServer.TryGetValue(grp.Key, out var sheets)) perServer[grp.Key] = sheets = new();
                            sheets.Add((label, grp.ToList()));
                        }
                    }
                    foreach (var kv in perServer)
                    {
                        // Invalid file-name characters are removed from the server name before it
                        // is used as a file name.
                        string safeServer = string.Concat(kv.Key.Split(Path.GetInvalidFileNameChars()));
                        progress?.Invoke($"Writing {safeServer}…");
                        using var wb = new ClosedXML.Excel.XLWorkbook();
                        foreach (var (label, items) in kv.Value)
                        {
                            string sheetName = string.Concat(label.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                            // Excel limits sheet names to 31 characters. A name that becomes empty
                            // after cleaning is replaced by "Sheet".
                            if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);
                            var ws = wb.Worksheets.Add(sheetName.Length == 0 ? "Sheet" : sheetName);
                            // Columns come from the first item's public readable properties that
                            // take no index. The set has at least one item, because empty sets
                            // were skipped.
                            var props = items[0].GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                                .Where(pi => pi.CanRead && pi.GetIndexParameters().Length == 0).ToArray();
                            for (int c = 0; c < props.Length; c++) ws.Cell(1, c + 1).Value = props[c].Name;
                            ws.Row(1).Style.Font.Bold = true;
                            for (int r = 0; r < items.Count; r++)
                                for (int c = 0; c < props.Length; c++)
                                {
                                    object? v = props[c].GetValue(items[r]);
                                    // Strings are written as they are. Other sequences are joined
                                    // with "; ", so Details ["a", "b"] becomes "a; b". Everything
                                    // else uses ToString, and null becomes an empty cell.
                                    string text = v is string str ? str
                                        : v is System.Collections.IEnumerable seq ? string.Join("; ", seq.Cast<object>())
                                        : v?.ToString() ?? "";
                                    ws.Cell(r + 2, c + 1).Value = text;
                                }
                            // Column widths are fitted to the header row and at most the first 199
                            // data rows.
                            ws.Columns().AdjustToContents(1, Math.Min(items.Count + 1, 200));
                        }
                        // One workbook per server, named server_timestamp.xlsx in the chosen
                        // folder.
                        wb.SaveAs(Path.Combine(folderPath, $"{safeServer}_{ts}.xlsx"));
                    }
                    progress?.Invoke("Export complete.");
                });
            }
        }
    }
}
