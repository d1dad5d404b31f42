/*
 * Builds the Failed Requests tab: a toolbar, a grid of failed or denied requests with a tick-box
 * column, a hidden detail view and an empty-state label, all stacked in one panel. Ticks are kept
 * in the grid's "Selected" cells. Click, header and value-change handlers keep those cells, the
 * header glyph and the status label in step. Clicking any other cell passes the row's
 * FailedRequest tag to ShowFailedDetail. The delete handler reads the same ticks, deletes those
 * requests off the UI thread, then reloads the list through LoadFailedAsync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Helpers;
using Microsoft.Win32;

namespace Lordalin
{
    public partial class MainForm
    {
        // ── Tab 1: Failed Requests ───────────────────────────────────────────────────────
        private Panel BuildTab1()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

            // Toolbar
            var pnl = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(230, 236, 248), Padding = new Padding(8, 0, 8, 0) };
            // Buttons sit at fixed x positions: Refresh spans 8..128, Export starts at 136 and
            // spans 136..296, and Delete starts at 304, leaving an 8 px gap between each.
            var btnRefresh1 = MakeButton("  ↻  Refresh", 8, ClrRefreshGreen, 120);
            _btnFailedExport = MakeButton("  ⬇  Export Selected", 136, ClrBtnGreen, 160);
            _btnFailedDelete = MakeButton("  ✕  Delete Selected", 304, ClrBtnRed, 160);
            _readOnlyGuards.Add(_btnFailedDelete);
            _exportGuards.Add(_btnFailedExport);
            // In evaluation mode the export button starts disabled as soon as it is built.
            if (IsEvaluationMode) _btnFailedExport.Enabled = false;
            _trialRefreshButtons.Add(btnRefresh1);
            pnl.Controls.AddRange(new Control[] { btnRefresh1, _btnFailedExport, _btnFailedDelete });

            // Grid
            _grid1 = MakeGrid();
            // The grid is left editable; the tick boxes are set from code in CellClick. The other columns come from
            // AddColFixed, which is assumed to set them read-only.
            _grid1.ReadOnly = false;  // left false; the Selected column itself is read-only and ticked from CellClick
            _grid1.MultiSelect = true;
            _grid1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid1.ScrollBars = ScrollBars.Both;

            var colSel = new DataGridViewCheckBoxColumn
            {
                Name = "Selected", HeaderText = "☐", Width = 36, ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Resizable = DataGridViewTriState.False,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // The check-box column is added first, so it is always the left-most column and the
            // row cells can be found by the name "Selected".
            _grid1.Columns.Add(colSel);
            AddColFixed(_grid1, "RequestID",          "Req ID",              75);
            AddColFixed(_grid1, "Disposition",         "Status",              85);
            AddColFixed(_grid1, "StatusCode",          "Status Code",         450);
            AddColFixed(_grid1, "DispositionMessage",  "Disposition Message", 195);
            AddColFixed(_grid1, "SubmittedWhen",       "Submitted",           150);
            AddColFixed(_grid1, "RequesterName",       "Requester",           175);
            AddColFixed(_grid1, "CertificateTemplate", "Template",            220);
            AddColFixed(_grid1, "CAName",              "CA",                  160);

            // Commit check-box edit immediately so selection counter updates on single click
            _grid1.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_grid1.IsCurrentCellDirty) _grid1.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            // CellValueChanged fires after the value is committed.
            _grid1.CellValueChanged += (_, _) =>
            {
                // A cell counts as ticked only when its value is a boxed true, so cells still
                // holding null count as unticked.
                int count = _grid1.Rows.Cast<DataGridViewRow>().Count(r =>
                    r.Cells["Selected"].Value is bool b && b);
                _statusLabel.Text = Lang.T("{0} row(s) selected of {1}.", count, _grid1.Rows.Count);
                // An empty grid gives count 0 == Rows.Count 0, so the extra Rows.Count > 0 test
                // keeps the header at ☐ rather than ☑.
                bool allSelected = count == _grid1.Rows.Count && _grid1.Rows.Count > 0;
                _grid1.Columns["Selected"].HeaderText = allSelected ? "☑" : "☐";
            };

            _grid1.ColumnHeaderMouseClick += (_, e) =>
            {
                if (_grid1.Columns[e.ColumnIndex].Name != "Selected") return;
                // Ticks everything unless every row is already ticked, in which case it clears
                // all. On an empty grid, All returns true, so newVal is false and the label reads
                // "Selection cleared."
                bool newVal = !_grid1.Rows.Cast<DataGridViewRow>().All(r =>
                    r.Cells["Selected"].Value is bool b && b);
                // Ends any pending edit so the loop's values are not overwritten by a cell still
                // in edit mode.
                _grid1.EndEdit();
                // Each assignment raises CellValueChanged, which rewrites the status label once
                // per row; the line after the loop sets the final text.
                foreach (DataGridViewRow row in _grid1.Rows)
                    row.Cells["Selected"].Value = newVal;
                _grid1.Columns["Selected"].HeaderText = newVal ? "☑" : "☐";
                _grid1.InvalidateColumn(e.ColumnIndex);
                _statusLabel.Text = newVal ? Lang.T("{0} row(s) selected.", _grid1.Rows.Count) : Lang.T("Selection cleared.");
            };

            // Wire Refresh toolbar button
            btnRefresh1.Click += (_, _) =>
            {
                // Under a trial license each refresh must be granted by ConsumeTrialRefresh; if it
                // returns false, nothing is loaded.
                if (_licenseStatus == AppSettings.LicenseStatus.Trial && !ConsumeTrialRefresh(btnRefresh1)) return;
                LoadFailedAsync();
            };

            _btnFailedExport.Click += BtnExport_Click;
            _btnFailedDelete.Click += BtnDelete_Click;

            // Show a hand cursor over cells that open the detail view.
            _grid1.CellMouseEnter += (_, e) =>
            {
                // Header cells have RowIndex -1, and the tick column does not open details, so
                // both keep the default cursor.
                _grid1.Cursor = (e.RowIndex >= 0 && e.ColumnIndex >= 0 &&
                                 _grid1.Columns[e.ColumnIndex].Name != "Selected")
                    ? Cursors.Hand
                    : Cursors.Default;
            };
            _grid1.CellMouseLeave += (_, _) => _grid1.Cursor = Cursors.Default;

            _grid1.CellClick += (_, e) =>
            {
                // Clicks on headers (RowIndex -1) or on the row-header column (ColumnIndex -1) are
                // ignored here; header ticks are handled by ColumnHeaderMouseClick.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (_grid1.Columns[e.ColumnIndex].Name == "Selected")
                {
                    // Toggle checkbox manually
                    var cb = _grid1.Rows[e.RowIndex].Cells["Selected"];
                    // A null value is treated as unticked, so the first click on a fresh row sets
                    // it to true. Setting the value raises CellValueChanged, which updates the
                    // counter.
                    cb.Value = !(bool)(cb.Value ?? false);
                    _grid1.CommitEdit(DataGridViewDataErrorContexts.Commit);
                    return;
                }
                // Only rows whose Tag is a FailedRequest open the detail view.
                if (_grid1.Rows[e.RowIndex].Tag is FailedRequest req)
                    ShowFailedDetail(req);
            };

            // ── Detail sub-view panel ────────────────────────────────────────────
            _pnlFailedDetail = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = ClrBackground,
                Visible   = false
            };
            var detailToolbar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 48,
                BackColor = Color.FromArgb(230, 236, 248),
                Padding   = new Padding(8, 0, 8, 0)
            };
            var btnBack = MakeButton("  <- Back", 8, ClrBtnGray, 100);
            _lblFailedDetailTitle = new Label
            {
                AutoSize   = false,
                Location   = new Point(120, 0),
                Size       = new Size(700, 48),
                TextAlign  = ContentAlignment.MiddleLeft,
                Font       = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor  = Color.FromArgb(30, 60, 120)
            };
            // The title label spans x 120..820, so the button at x 840 sits just to its right. It
            // stays hidden until something else shows it.
            _btnCheckTemplateDCs = MakeButton("  🔍  Check All DCs", 0, Color.FromArgb(0, 112, 184), 160);
            _btnCheckTemplateDCs.Visible = false;
            _btnCheckTemplateDCs.Location = new Point(840, 8);
            _btnCheckTemplateDCs.Height   = 32;
            _btnCheckTemplateDCs.Click += async (_, _) => await CheckTemplateDCsAsync();
            detailToolbar.Controls.AddRange(new Control[] { btnBack, _lblFailedDetailTitle, _btnCheckTemplateDCs });

            var detailDetailsPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 8), BackColor = ClrBackground };
            _rtfFailedDetail = new RichTextBox
            {
                Dock        = DockStyle.Fill,
                ReadOnly    = true,
                BorderStyle = BorderStyle.None,
                BackColor   = ClrBackground,
                Font        = new Font("Segoe UI", 9.5f),
                ScrollBars  = RichTextBoxScrollBars.Vertical
            };
            var failedCopyMenu = new ContextMenuStrip();
            var mnuFailedCopy  = new ToolStripMenuItem("Copy");
            var mnuFailedSelAll = new ToolStripMenuItem("Select All");
            failedCopyMenu.Items.AddRange(new ToolStripItem[] { mnuFailedCopy, mnuFailedSelAll });
            // Copy is enabled only while text is selected in the detail box; Select All is always
            // available.
            failedCopyMenu.Opening += (_, _) => mnuFailedCopy.Enabled = _rtfFailedDetail.SelectionLength > 0;
            mnuFailedCopy.Click   += (_, _) => _rtfFailedDetail.Copy();
            mnuFailedSelAll.Click += (_, _) => _rtfFailedDetail.SelectAll();
            _rtfFailedDetail.ContextMenuStrip = failedCopyMenu;
            detailDetailsPanel.Controls.Add(_rtfFailedDetail);

            // The Fill panel is added before the Top toolbar within the detail view.
            _pnlFailedDetail.Controls.Add(detailDetailsPanel);
            _pnlFailedDetail.Controls.Add(detailToolbar);   // toolbar last; Dock=Top renders on top regardless

            // Back hands control to HideFailedDetail with true.
            btnBack.Click += (_, _) => HideFailedDetail(true);

            // Watermark — shown when grid is empty, hidden when data is present
            _lblFailedWatermark = MakeEmptyState("No failed or denied requests found.", null, null, new Size(480, 120));
            _lblFailedWatermark.Visible = false;

            // The grid and the detail panel both dock Fill in the same parent; the detail panel
            // starts hidden.
            panel.Controls.Add(_grid1);
            panel.Controls.Add(_lblFailedWatermark);
            panel.Controls.Add(_pnlFailedDetail);
            // The toolbar is added last, so it docks to the top first and the Fill controls take
            // the space below it.
            panel.Controls.Add(pnl);
            return panel;
        }

        /// <summary>
        /// Deletes the ticked failed/denied requests from their CA databases (certutil -deleterow
        /// through AdcsService, which writes the audit entries), then reloads the list.
        /// </summary>
        private async void BtnDelete_Click(object? sender, EventArgs e)
        {
            // Rows whose Tag is not a FailedRequest are dropped by OfType, so the count shown in
            // the prompts is the number of requests actually sent for deletion.
            var selected = _grid1.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["Selected"].Value is bool b && b)
                .Select(r => r.Tag).OfType<FailedRequest>().ToList();
            if (selected.Count == 0)
            { MessageBox.Show("No rows selected.", "Delete", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // MessageBoxDefaultButton.Button2 makes No the default, so pressing Enter cancels the
            // delete.
            if (MessageBox.Show(
                    Lang.T("Delete {0} failed/denied request(s) from the CA database?\n\nThis cannot be undone.", selected.Count),
                    Lang.T("Confirm Delete"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Disables Delete while the work runs so it cannot be started twice at once.
            _btnFailedDelete.Enabled = false;
            _statusLabel.Text = Lang.T("Deleting {0} request(s)…", selected.Count);
            try
            {
                // DeleteRequests runs on a thread-pool thread so the form stays responsive. It
                // returns a list of error strings, and an empty list means every delete succeeded.
                var errors = await System.Threading.Tasks.Task.Run(() => Services.AdcsService.DeleteRequests(selected));
                if (errors.Count == 0)
                    _statusLabel.Text = Lang.T("Deleted {0} request(s).", selected.Count);
                else
                {
                    _statusLabel.Text = Lang.T("Delete finished with {0} error(s).", errors.Count);
                    // Errors are joined one per line into a single warning box.
                    MessageBox.Show(string.Join("\n", errors), Lang.T("Delete Errors"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                _statusLabel.Text = Lang.T("Delete failed.");
                MessageBox.Show("Delete failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { _btnFailedDelete.Enabled = true; }
            // The reload runs after success, partial failure or an exception alike, so the grid
            // reflects what is actually left in the databases.
            await LoadFailedAsync();
        }
    }
}
