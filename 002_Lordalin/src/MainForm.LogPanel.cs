/*
 * Runs the overview findings grid, where each finding row (Tag is a PkiRiskFinding) may be
 * followed by a detail row (Tag is a string), and the click, right-click, menu and paint handlers
 * treat that adjacent pair as one unit. A right-click stores the hit cell in ctxOvRow/ctxOvCol,
 * and CtxOv_Opening reads them to rebuild the context menu. Each time the menu opens, new small
 * scope objects capture the row, cell text or URLs, and their click handlers later copy that
 * captured data through TryCopyToClipboard. The GPO page scope holds the GPO controls and handles
 * copying and CSV export of settings, plus drag-resizing of the certificate detail panel, while
 * LayoutAssessOverlay centres the lock label and spinner on the assessment overlay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed partial class OverviewSectionScope
        {
            /// <summary>
            /// Resolves the finding/detail pair around the clicked row, selects both, toggles the
            /// detail row's height, and on a finding's OvRef cell opens its reference links.
            /// </summary>
            internal void _dgvOverviewFindings_CellClick(object? sender, DataGridViewCellEventArgs e)
            {
                // Header cells report index -1, so clicks on headers do nothing.
                if (e.ColumnIndex < 0 || e.RowIndex < 0) return;

                var clickedRow = outer.fin.ffp._dgvOverviewFindings.Rows[e.RowIndex];
                int findingRow = -1;
                int detailRow  = -1;

                // A detail row only belongs to a finding when it sits directly below it; any other
                // neighbour leaves that side of the pair at -1.
                if (clickedRow.Tag is PkiRiskFinding)
                {
                    findingRow = e.RowIndex;
                    if (e.RowIndex + 1 < outer.fin.ffp._dgvOverviewFindings.Rows.Count &&
                        outer.fin.ffp._dgvOverviewFindings.Rows[e.RowIndex + 1].Tag is string)
                        detailRow = e.RowIndex + 1;
                }
                else if (clickedRow.Tag is string)
                {
                    detailRow = e.RowIndex;
                    if (e.RowIndex - 1 >= 0 &&
                        outer.fin.ffp._dgvOverviewFindings.Rows[e.RowIndex - 1].Tag is PkiRiskFinding)
                        findingRow = e.RowIndex - 1;
                }

                // Selection is cleared first so that only the pair stays selected, even when the
                // grid had other rows selected.
                if (findingRow >= 0 || detailRow >= 0)
                {
                    outer.fin.ffp._dgvOverviewFindings.ClearSelection();
                    if (findingRow >= 0)
                        outer.fin.ffp._dgvOverviewFindings.Rows[findingRow].Selected = true;
                    if (detailRow >= 0)
                        outer.fin.ffp._dgvOverviewFindings.Rows[detailRow].Selected = true;
                }

                if (detailRow >= 0)
                {
                    var dr = outer.fin.ffp._dgvOverviewFindings.Rows[detailRow];
                    // A height above 28 means the row is expanded, so a click collapses it to 28.
                    // Otherwise the text is measured at the grid's width less 20, with 300 as the
                    // minimum: a 900 px grid wraps at 880, and a measured height of 100 gives a
                    // row of 124; a 250 px grid still wraps at 300.
                    if (dr.Height > 28)
                    {
                        dr.Height = 28;
                    }
                    else
                    {
                        string detailTag = dr.Tag as string ?? "";
                        int desiredWidth = Math.Max(300, outer.fin.ffp._dgvOverviewFindings.ClientSize.Width - 20);
                        Size measured = TextRenderer.MeasureText(detailTag, ovDetailFont,
                            new Size(desiredWidth, int.MaxValue),
                            TextFormatFlags.WordBreak);
                        dr.Height = Math.Max(28, measured.Height + 24);
                    }
                }

                // Only a finding row's OvRef cell opens links; the cell may hold several URLs
                // separated by newlines, and each one is handled on its own.
                if (clickedRow.Tag is PkiRiskFinding && outer.fin.ffp._dgvOverviewFindings.Columns[e.ColumnIndex].Name == "OvRef")
                {
                    string refText = clickedRow.Cells["OvRef"].Value?.ToString() ?? "";
                    if (string.IsNullOrEmpty(refText)) return;
                    foreach (var url in refText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A URL outside the approved list opens only if the user answers Yes; No
                        // skips that URL and moves on to the next one.
                        if (!outer.fin.ffp._settings.IsApprovedReference(url))
                        {
                            if (MessageBox.Show(
                                $"This reference is not in the approved references list.\n\n{url}\n\nThe information provided in this link needs verification prior to acceptance.\n\nOpen this link?",
                                "Unapproved Reference", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                                continue;
                        }
                        // With UseShellExecute the URL goes to the shell's default handler;
                        // exceptions are swallowed so that one failing link neither stops the rest
                        // nor escapes the click handler.
                        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                        catch { }
                    }
                }
            }

            /// <summary>
            /// Must run before the menu opens: it records the hit-tested row and column for
            /// CtxOv_Opening. A right-click outside any row stores -1 and leaves the selection as
            /// it was.
            /// </summary>
            internal void _dgvOverviewFindings_MouseDown(object? sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Right) return;
                var hit = outer.fin.ffp._dgvOverviewFindings.HitTest(e.X, e.Y);
                ctxOvRow = hit.RowIndex; ctxOvCol = hit.ColumnIndex;
                if (ctxOvRow >= 0)
                {
                    outer.fin.ffp._dgvOverviewFindings.ClearSelection();
                    outer.fin.ffp._dgvOverviewFindings.Rows[ctxOvRow].Selected = true;
                }
            }

            /// <summary>
            /// Rebuilds the menu from scratch on every open, using the row and column saved by the
            /// last right-click.
            /// </summary>
            internal void CtxOv_Opening(object? sender, CancelEventArgs e)
            {
                var rt = new MainForm.FindingRowMenuScope();
                rt.overview = this;
                ctxOv.Items.Clear();
                // An index of -1, or one left stale by a grid refill, shows a single disabled
                // placeholder instead of row actions.
                if (ctxOvRow < 0 || ctxOvRow >= outer.fin.ffp._dgvOverviewFindings.Rows.Count)
                {
                    ctxOv.Items.Add("(no row selected)").Enabled = false;
                    return;
                }
                rt.row = outer.fin.ffp._dgvOverviewFindings.Rows[ctxOvRow];
                // A right-click on a detail row is redirected to its finding row, and ctxOvRow
                // itself is moved so that later uses refer to the finding. A detail row with no
                // finding above it cancels the menu.
                if (rt.row.Tag is string && ctxOvRow > 0 &&
                    outer.fin.ffp._dgvOverviewFindings.Rows[ctxOvRow - 1].Tag is PkiRiskFinding)
                {
                    ctxOvRow--;
                    rt.row = outer.fin.ffp._dgvOverviewFindings.Rows[ctxOvRow];
                }
                if (rt.row.Tag is string) { e.Cancel = true; return; }

                // The cell item shows the raw text for OvRef and the formatted text for other
                // columns, cut to 60 characters plus an ellipsis; the click always copies the full
                // raw value.
                if (ctxOvCol >= 0 && ctxOvCol < outer.fin.ffp._dgvOverviewFindings.Columns.Count)
                {
                    var col  = outer.fin.ffp._dgvOverviewFindings.Columns[ctxOvCol];
                    bool isRef = col.Name == "OvRef";
                    var ki = new MainForm.CellCopyScope();
                    ki.rowMenu = rt;
                    ki.cellRaw = ki.rowMenu.row.Cells[ctxOvCol].Value?.ToString() ?? "";
                    var disp = isRef ? ki.cellRaw
                        : (ki.rowMenu.row.Cells[ctxOvCol].FormattedValue?.ToString() ?? ki.cellRaw);
                    var mi   = new ToolStripMenuItem($"Copy \"{col.HeaderText}\": {(disp.Length > 60 ? disp[..60] + "…" : disp)}");
                    mi.Click += ki.MiCopyCell_Click;
                    ctxOv.Items.Add(mi);
                }

                var miRow = new ToolStripMenuItem("Copy row (tab-separated)");
                miRow.Click += rt.MiRow_Click;
                ctxOv.Items.Add(miRow);

                // Reference links get their own section: one URL yields a single item named after
                // its provider, while several yield one item per URL plus a "copy all" item.
                if (ctxOvCol >= 0 && outer.fin.ffp._dgvOverviewFindings.Columns[ctxOvCol].Name == "OvRef")
                {
                    var step = new MainForm.RefLinksScope();
                    step.rowMenu = rt;
                    string refText = step.rowMenu.row.Cells["OvRef"].Value?.ToString() ?? "";
                    // RemoveEmptyEntries drops blank lines, so an OvRef cell holding only newlines
                    // adds no reference section.
                    step.refUrls = refText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    if (step.refUrls.Length > 0)
                    {
                        ctxOv.Items.Add(new ToolStripSeparator());
                        if (step.refUrls.Length == 1)
                        {
                            var stn = new MainForm.CopyValueScope();
                            stn.owner = step;
                            stn.text = stn.owner.refUrls[0];
                            string provider = PkiRiskFinding.RefProvider(stn.text);
                            var mi = new ToolStripMenuItem($"Copy reference link ({provider})");
                            mi.Click += stn.OnCopyClick;
                            ctxOv.Items.Add(mi);
                        }
                        else
                        {
                            foreach (var url in step.refUrls)
                            {
                                var stn = new MainForm.CopyValueScope(); stn.owner = step; stn.text = url;
                                string provider = PkiRiskFinding.RefProvider(stn.text);
                                var mi = new ToolStripMenuItem($"Copy {provider} link");
                                mi.Click += stn.OnCopyClick;
                                ctxOv.Items.Add(mi);
                            }
                            ctxOv.Items.Add(new ToolStripSeparator());
                            var miAll = new ToolStripMenuItem("Copy all reference links");
                            miAll.Click += step.MiAll_Click;
                            ctxOv.Items.Add(miAll);
                        }
                    }
                }

                var finding = rt.row.Tag as PkiRiskFinding;
                // The Accept Risk item is added only for findings whose Severity is one of these
                // five exact strings.
                if (finding != null &&
                    (finding.Severity == "Critical" || finding.Severity == "High" ||
                     finding.Severity == "Moderate" || finding.Severity == "Low" ||
                     finding.Severity == "Informational"))
                {
                    var stn = new MainForm.AcceptRiskMenuScope();
                    stn.owner = rt;
                    // The key is lower-cased so that case differences in the server or check name
                    // map to the same accepted-risk entry, e.g. "Srv1" and "CheckA" give
                    // "OV|srv1|checka".
                    string riskKey = $"OV|{finding.Server.ToLowerInvariant()}|{finding.CheckName.ToLowerInvariant()}";
                    bool alreadyAccepted = outer.fin.ffp._acceptedRisks.ContainsKey(riskKey);
                    // The item is still shown when it cannot be used: it is disabled if the risk
                    // is already accepted or the license has expired.
                    bool canAccept = !alreadyAccepted && outer.fin.ffp._licenseStatus != AppSettings.LicenseStatus.Expired;
                    ctxOv.Items.Add(new ToolStripSeparator());
                    var acceptItem = new ToolStripMenuItem("🛡  Accept Risk…") { Enabled = canAccept };
                    stn.capturedFinding = finding;
                    acceptItem.Click += stn.OnAcceptClick;
                    ctxOv.Items.Add(acceptItem);
                }
            }

            /// <summary>
            /// For detail rows this only fills the cell background; Handled stops the default cell
            /// painting, so RowPostPaint can draw the text once across the full row instead of per
            /// column.
            /// </summary>
            internal void _dgvOverviewFindings_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var row = outer.fin.ffp._dgvOverviewFindings.Rows[e.RowIndex];
                if (row.Tag is not string) return;
                var rowBg = row.Selected ? ovDetailBgSel : ovDetailBg;
                e.Graphics!.FillRectangle(new SolidBrush(rowBg), e.CellBounds);
                e.Handled = true;
            }

            internal void _dgvOverviewFindings_RowPostPaint(object? sender, DataGridViewRowPostPaintEventArgs e)
            {
                if (e.RowIndex < 0) return;
                var row = outer.fin.ffp._dgvOverviewFindings.Rows[e.RowIndex];
                // Only detail rows are custom-drawn; finding rows keep the grid's normal painting.
                if (row.Tag is not string tag) return;

                // Selection is checked through SelectedRows, matching the row selection set by the
                // click handlers.
                bool isSelected = outer.fin.ffp._dgvOverviewFindings.SelectedRows.Cast<DataGridViewRow>()
                    .Any(r => r.Index == e.RowIndex);
                var rb  = e.RowBounds;
                var rx  = rb.X;
                var rw  = rb.Width;
                if (rw <= 0) return;
                var rr  = new Rectangle(rx, rb.Y, rw, rb.Height);

                // The top border line sets the detail row apart from the finding row above it.
                using (var borderPen = new Pen(ovDetailBorder))
                    e.Graphics.DrawLine(borderPen, rr.X, rr.Y, rr.Right, rr.Y);

                // A collapsed row (28 or less) shows only the text before the first newline; Split
                // with a count of 2 keeps the rest from being split further.
                bool singleLine = row.Height <= 28;
                string displayText = singleLine ? tag.Split('\n', 2)[0] : tag;

                var textColor = isSelected ? ovDetailFgSel : ovDetailFg;
                var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
                var pr    = new Rectangle(rr.X + 8, rr.Y + 4, rr.Width - 16, rr.Height - 8);

                // The localized header is searched for with its surrounding newlines and an
                // ordinal match, and only in expanded rows. If it is not found, the whole text is
                // drawn in the regular font.
                string headerPlain = Lang.T("Executive Summary") + ":";
                string header      = "\n\n" + headerPlain + "\n";

                int headerIdx = singleLine ? -1 : displayText.IndexOf(header, StringComparison.Ordinal);
                if (headerIdx < 0)
                {
                    TextRenderer.DrawText(e.Graphics!, displayText, ovDetailFont, pr, textColor, flags);
                    return;
                }

                string findingsText = displayText[..headerIdx];
                string summaryText  = displayText[(headerIdx + header.Length)..];

                // Two newlines are added back before measuring, so that the header's y position
                // includes the blank lines that preceded it in the original text. With no findings
                // text, only those blank lines are measured and nothing is drawn.
                string findingsPart = string.IsNullOrEmpty(findingsText)
                    ? "\n\n" : findingsText + "\n\n";
                Size findingsSize = TextRenderer.MeasureText(e.Graphics!, findingsPart, ovDetailFont,
                    new Size(pr.Width, int.MaxValue), flags);
                if (!string.IsNullOrEmpty(findingsText))
                {
                    TextRenderer.DrawText(e.Graphics!, findingsText, ovDetailFont,
                        new Rectangle(pr.X, pr.Y, pr.Width, findingsSize.Height), textColor, flags);
                }

                int boldY = pr.Y + findingsSize.Height;
                // The header is measured and drawn in the bold font, and the summary starts
                // directly below it.
                Size boldSize = TextRenderer.MeasureText(e.Graphics!, headerPlain, ovDetailBoldFont,
                    new Size(pr.Width, int.MaxValue), flags);
                TextRenderer.DrawText(e.Graphics!, headerPlain, ovDetailBoldFont,
                    new Rectangle(pr.X, boldY, pr.Width, boldSize.Height), textColor, flags);

                int summaryY = boldY + boldSize.Height;
                // The summary is drawn only if room remains inside the padded rectangle, and it is
                // clipped to that remaining height.
                if (!string.IsNullOrEmpty(summaryText) && summaryY < pr.Bottom)
                {
                    TextRenderer.DrawText(e.Graphics!, summaryText, ovDetailFont,
                        new Rectangle(pr.X, summaryY, pr.Width, pr.Bottom - summaryY), textColor, flags);
                }
            }

            /// <summary>
            /// Centres the lock label 14 px above the overlay centre and puts the spinner 12 px
            /// below the label. Example: a 400×300 overlay with a 200×40 label gives cx 200 and cy
            /// 150, so the label sits at (100,116), its bottom is 156 and the spinner's top is 168.
            /// </summary>
            internal void LayoutAssessOverlay(object? sender, EventArgs eventArgs)
            {
                // A zero-sized overlay is skipped, so the controls are not placed relative to a
                // collapsed panel.
                if (outer.fin.ffp._pnlAssessOverlay.Width <= 0 || outer.fin.ffp._pnlAssessOverlay.Height <= 0) return;
                int cx = outer.fin.ffp._pnlAssessOverlay.Width  / 2;
                int cy = outer.fin.ffp._pnlAssessOverlay.Height / 2;
                ovLockLbl.Location = new System.Drawing.Point(
                    cx - ovLockLbl.Width  / 2,
                    cy - ovLockLbl.Height / 2 - 14);
                outer.fin.ffp._lblAssessSpinner.Location = new System.Drawing.Point(
                    cx - outer.fin.ffp._lblAssessSpinner.Width / 2,
                    ovLockLbl.Bottom + 12);
            }
        }

        /// <summary>
        /// Assessment-tab closure: the parent link from the findings grid closures to the
        /// assessment page state.
        /// </summary>
        private sealed partial class hg
        {
            public AssessmentPageScope fin = null!;
        }

        /// <summary>
        /// Row captured when the findings-grid context menu opens.
        /// </summary>
        private sealed partial class FindingRowMenuScope
        {
            public OverviewSectionScope overview = null!;
            public DataGridViewRow row = null!;

            /// <summary>
            /// Hidden columns are skipped; each cell uses its formatted text, falling back to the
            /// raw value and then to an empty string, so the tab count follows the number of
            /// visible columns.
            /// </summary>
            internal void MiRow_Click(object? sender, EventArgs e)
            {
                // Copies every visible cell of the row, tab-separated, as displayed.
                var cells = row.Cells.Cast<DataGridViewCell>()
                    .Where(c => c.Visible)
                    .Select(c => c.FormattedValue?.ToString() ?? c.Value?.ToString() ?? "");
                overview.outer.fin.ffp.TryCopyToClipboard(string.Join("\t", cells), false);
            }
        }

        /// <summary>
        /// One cell's raw value offered by the "Copy column" menu item.
        /// </summary>
        private sealed partial class CellCopyScope
        {
            public FindingRowMenuScope rowMenu = null!;
            public string cellRaw = "";

            /// <summary>
            /// Copies the captured raw value, not the label shown in the menu, so long values are
            /// copied in full.
            /// </summary>
            internal void MiCopyCell_Click(object? sender, EventArgs e)
            {
                rowMenu.overview.outer.fin.ffp.TryCopyToClipboard(cellRaw, false);
            }
        }

        /// <summary>
        /// The reference links of the row the menu opened on.
        /// </summary>
        private sealed partial class RefLinksScope
        {
            public FindingRowMenuScope rowMenu = null!;
            public string[] refUrls = Array.Empty<string>();

            /// <summary>
            /// All URLs of the row are copied one per line, joined with the platform's newline.
            /// </summary>
            internal void MiAll_Click(object? sender, EventArgs e)
            {
                rowMenu.overview.outer.fin.ffp.TryCopyToClipboard(string.Join(Environment.NewLine, refUrls), false);
            }
        }

        private sealed partial class GpoPageScope
        {
            public ListView lstSettings = null!;
            public Label lblGpoStatus = null!;
            /// <summary>
            /// Cursor X and panel width captured at MouseDown; CertGrip_MouseMove measures the drag
            /// relative to these.
            /// </summary>
            public int _certGripX0;
            public int _certGripW0;
            public Panel pnlCertDetail = null!;
            public ListView lstCertFields = null!;
            public ToolStripMenuItem mnuCertCopyVal = null!;
            public ToolStripMenuItem mnuCertCopyRow = null!;
            public Label lblCertDetailTitle = null!;
            public ComboBox cmbScopeFilter = null!;
            public ComboBox cmbCategoryFilter = null!;
            public List<GpoService.GpoPkiSetting> allCurrentSettings = null!;
            public string currentGpoName = null!;
            public HashSet<string> gpoConflictKeys = null!;
            public HashSet<string> gpoNotRequiredKeys = null!;
            public ToolStripMenuItem mnuGpoViewCert = null!;
            public ContextMenuStrip ctxGpo = null!;
            public Panel pnlGpoSettings = null!;
            public ListView lstLinkedTo = null!;
            public Label lblLinkedStatus = null!;
            public string? linkedToLoadedGuid;
            public Button activeGpoTab = null!;
            public Panel pnlGpoOverview = null!;
            public Panel pnlGpoLinkedTo = null!;
            public Button btnGpoTabOverview = null!;
            public Button btnGpoTabSettings = null!;
            public Button btnGpoTabLinkedTo = null!;
            public ListView lsvGpoList = null!;
            public Button btnScanGpos = null!;
            public Panel pnlGpoNav = null!;
            public Label lblGpoScanTime = null!;
            public Button btnGpoExcel = null!;
            public FlowLayoutPanel pnlGpoSubNav = null!;
            public Button btnReloadGpo = null!;
            public MainForm.hg assessmentSection = null!;
            public Func<GpoSettingRecord, bool> fpe = null!;
            public Action<string> fpf = null!;
            public Func<GpoService.GpoScanResult> scanPkiGpos = null!;

            /// <summary>
            /// Copies the selected items, or every item when nothing is selected; an empty list
            /// copies nothing.
            /// </summary>
            internal void OnCopySettingsClick(object? sender, EventArgs e)
            {
                var items = lstSettings.SelectedItems.Count > 0
                    ? lstSettings.SelectedItems.Cast<ListViewItem>()
                    : lstSettings.Items.Cast<ListViewItem>();
                if (lstSettings.Items.Count > 0)
                    assessmentSection.fin.ffp.TryCopyToClipboard(MainForm.BuildTsv(items), false);
            }

            internal void OnExportSettingsCsvClick(object? sender, EventArgs e)
            {
                // An empty list returns before the save dialog is shown.
                if (lstSettings.Items.Count == 0) return;
                using var dlg = new SaveFileDialog
                {
                    Title = "Export GPO PKI settings",
                    Filter = "CSV files (*.csv)|*.csv",
                    DefaultExt = "csv",
                    FileName = "gpo-pki-settings.csv"
                };
                if (dlg.ShowDialog(assessmentSection.fin.ffp) != DialogResult.OK) return;
                // Any write failure is reported in a warning box and leaves the status label
                // unchanged.
                try
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("Scope,Category,Setting,Value,Registry Key");
                    foreach (ListViewItem li in lstSettings.Items)
                        sb.AppendLine(string.Join(",", li.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => MainForm.CsvEscape(s.Text))));
                    // Encoding.UTF8 makes File.WriteAllText write a byte-order mark before the
                    // text.
                    File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    lblGpoStatus.Text = $"Exported {lstSettings.Items.Count} row(s) → {Path.GetFileName(dlg.FileName)}";
                }
                catch (Exception ex) { MessageBox.Show(assessmentSection.fin.ffp, "Export failed: " + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }

            /// <summary>
            /// Starts a grip drag. Screen coordinates from Cursor.Position are used instead of e.X,
            /// because the grip moves with the panel while it is dragged.
            /// </summary>
            internal void CertGrip_MouseDown(object? sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                _certGripX0 = Cursor.Position.X;
                _certGripW0 = pnlCertDetail.Width;
            }

            internal void CertGrip_MouseMove(object? sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                if (pnlCertDetail.Parent == null) return;
                // The panel is anchored to the parent's right edge, so dragging left widens it.
                // The width is clamped between 300 and the parent width less 120, with 300 winning
                // if the parent is narrow. Example: a 1000 px parent and start width 400 give 450
                // after a 50 px move left, and 300 after a 200 px move right.
                int newW = Math.Max(300, Math.Min(pnlCertDetail.Parent.ClientSize.Width - 120, _certGripW0 + (_certGripX0 - Cursor.Position.X)));
                pnlCertDetail.Width = newW;
                // Left is recomputed so the panel's right edge stays on the parent's right edge.
                pnlCertDetail.Left  = pnlCertDetail.Parent.ClientSize.Width - newW;
            }

            internal void OnCertDetailCloseClick(object? sender, EventArgs e) { pnlCertDetail.Visible = false; }

            internal void CertFieldsMenu_Opening(object? sender, CancelEventArgs e)
            {
                // Both copy items need a selected field that has a value column; otherwise they
                // are disabled.
                bool hasItem = lstCertFields.SelectedItems.Count > 0 && lstCertFields.SelectedItems[0].SubItems.Count > 1;
                mnuCertCopyVal.Enabled = hasItem;
                mnuCertCopyRow.Enabled = hasItem;
            }

            internal void MnuCertCopyVal_Click(object? sender, EventArgs e)
            {
                if (lstCertFields.SelectedItems.Count > 0)
                    assessmentSection.fin.ffp.TryCopyToClipboard(lstCertFields.SelectedItems[0].SubItems[1].Text, false);
            }

            internal void MnuCertCopyRow_Click(object? sender, EventArgs e)
            {
                if (lstCertFields.SelectedItems.Count > 0)
                {
                    var li = lstCertFields.SelectedItems[0];
                    // Copies the field name and its value separated by a tab.
                    assessmentSection.fin.ffp.TryCopyToClipboard($"{li.Text}\t{li.SubItems[1].Text}", false);
                }
            }
        }
    }
}
