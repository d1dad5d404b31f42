/*
 * Runs the results list, filter rows, search status line, CSV export and detail panes of a
 * certificate search tab, as members of a scope class nested in the main form. A right mouse-down
 * on the results list stores the clicked column in ctxClickCol. The menu's Opening handler then
 * rebuilds the whole menu from that column and from the first selected row's Tag, a four-item
 * tuple whose first item is the CertSearchResult. Each filter row is a panel of six child controls
 * in a fixed order, and later handlers reach those controls by index. The shared rowY field and
 * pnlRows.Height track the stacked row layout, which is recomputed after every change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class CertFinderTabScope
        {
            // ── Results ───────────────────────────────────────────────────────────────

            internal void ctxResults_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
            {
                // The menu is emptied and rebuilt on every opening, so its items always match the
                // current selection and clicked cell; no item from an earlier opening carries
                // over.
                ctxResults.Items.Clear();
                if (lstResults.SelectedItems.Count == 0)
                {
                    // With nothing selected, the menu still opens but holds only this disabled
                    // placeholder.
                    ctxResults.Items.Add("(no row selected)").Enabled = false;
                    return;
                }

                // Only the first selected row drives the per-row items; the wider selection is
                // used only for bulk revoke below.
                var item = lstResults.SelectedItems[0];

                // "Copy <ColumnName>: <value>" — targeted at the exact cell the user right-clicked.
                // This is the most useful option: e.g. right-click the Common Name cell → "Copy Common Name: foo·bar".
                if (ctxClickCol >= 0 && ctxClickCol < lstResults.Columns.Count)
                {
                    // ctxClickCol is -1 when the right-click missed a cell, and the range check
                    // above then drops this item.
                    string colName = lstResults.Columns[ctxClickCol].Text;
                    // A row can have fewer subitems than there are columns; the cell then copies
                    // as an empty string.
                    string cellVal = ctxClickCol < item.SubItems.Count ? item.SubItems[ctxClickCol].Text : "";
                    // Only the label is shortened: a 60-character value shows its first 42
                    // characters plus "…", but the click still copies all 60.
                    string displayVal = cellVal.Length > 45 ? cellVal[..42] + "…" : cellVal;
                    var miCell = new ToolStripMenuItem($"Copy {colName}: \"{displayVal}\"");
                    miCell.Click += (_, _) =>
                        epu.TryCopyToClipboard(cellVal);
                    ctxResults.Items.Add(miCell);
                }

                // "Copy row (all columns)"
                var miRow = new ToolStripMenuItem("Copy row (all columns)");
                // The row is read when the item is clicked, from the ListViewItem captured at
                // opening time, not from the selection at click time.
                miRow.Click += (_, _) =>
                {
                    // item.Text and SubItems[0] are the same first cell, so the loop skips
                    // SubItems[0] by reference to avoid copying it twice. Tabs let the row paste
                    // as separate spreadsheet cells.
                    var parts = new List<string> { item.Text };
                    foreach (ListViewItem.ListViewSubItem sub in item.SubItems)
                        if (sub != item.SubItems[0]) parts.Add(sub.Text);
                    epu.TryCopyToClipboard(string.Join("\t", parts));
                };
                ctxResults.Items.Add(miRow);

                // Convenience copies for Cert Template column: Display Name, Short Name, OID
                if (ctxClickCol == 3 && item.Tag is System.Runtime.CompilerServices.ITuple tu
                    && tu.Length == 4 && tu[0] is CertSearchResult)
                {
                    // The Tag is matched through ITuple, so any four-item tuple whose first item
                    // is a CertSearchResult qualifies; items 1 to 3 are read as template display
                    // name, short name and OID.
                    string? tplDisplay = tu[1] as string;
                    string? tplShort   = tu[2] as string;
                    string? tplOid     = tu[3] as string;
                    // All three must be strings or nothing is added. AddCopyItem also skips each
                    // empty value, so the separator can be followed by fewer than three items.
                    if (tplDisplay != null && tplShort != null && tplOid != null)
                    {
                        ctxResults.Items.Add(new ToolStripSeparator());
                        AddCopyItem($"Copy Display Name: {tplDisplay}", tplDisplay);
                        AddCopyItem($"Copy Short Name: {tplShort}",     tplShort);
                        AddCopyItem($"Copy Template OID",               tplOid);
                    }
                }

                // Delete / Revoke — from the record on this row
                CertSearchResult? clickedCert = null;
                // clickedCert is set only when the Tag is exactly this tuple type.
                if (item.Tag is ValueTuple<CertSearchResult, string, string, string> tag) clickedCert = tag.Item1;

                // Collects every selected row whose record has a revocable disposition; rows with
                // any other Tag, or with non-issued records, are dropped before the Cast.
                var selectedCerts = lstResults.SelectedItems
                    .Cast<ListViewItem>()
                    .Select(li => li.Tag is ValueTuple<CertSearchResult, string, string, string> t ? t.Item1 : null)
                    .Where(c => c != null && IsRevocableDisposition(c!.Disposition))
                    .Cast<CertSearchResult>()
                    .ToList();

                // Bulk revoke needs two or more revocable rows. For example, three selected rows
                // with one issued record fall through to the single-row branch for the first
                // selected row. The bulk branch offers no delete.
                if (lstResults.SelectedItems.Count >= 2 && selectedCerts.Count >= 2)
                {
                    ctxResults.Items.Add(new ToolStripSeparator());
                    var miBulkRevoke = new ToolStripMenuItem($"Revoke {selectedCerts.Count} Selected Certificates…")
                    {
                        ForeColor = Color.FromArgb(160, 30, 30),
                        Font      = new Font("Segoe UI", 9f, FontStyle.Bold)
                    };
                    // The click handler uses the list built when the menu opened, not the
                    // selection at click time.
                    var capturedBulk = selectedCerts;
                    // The returned task is discarded, so the click handler returns without waiting
                    // for the revocation.
                    miBulkRevoke.Click += (_, _) => _ = epu.RevokeSelectedCertsFromFinderAsync(capturedBulk);
                    ctxResults.Items.Add(miBulkRevoke);
                }
                else if (clickedCert != null)
                {
                    // Revoke is offered only for issued records, while delete below is offered for
                    // any tagged row.
                    if (IsRevocableDisposition(clickedCert.Disposition))
                    {
                        ctxResults.Items.Add(new ToolStripSeparator());
                        var miRevoke = new ToolStripMenuItem("Revoke Certificate…")
                        {
                            ForeColor = Color.FromArgb(160, 30, 30),
                            Font      = new Font("Segoe UI", 9f, FontStyle.Bold)
                        };
                        var capturedCert = clickedCert;
                        miRevoke.Click += (_, _) => _ = epu.RevokeCertFromFinderAsync(capturedCert);
                        ctxResults.Items.Add(miRevoke);
                    }
                    // Shown for the single-row case whatever the record's disposition.
                    var miDelete = new ToolStripMenuItem("Delete from CA DB…")
                    {
                        ForeColor = Color.FromArgb(160, 30, 30),
                        Font      = new Font("Segoe UI", 9f, FontStyle.Bold)
                    };
                    var capturedDel = clickedCert;
                    miDelete.Click += (_, _) => _ = epu.DeleteFromCaDbFromFinderAsync(capturedDel);
                    ctxResults.Items.Add(miDelete);
                }

                // View full details
                if (item.Tag is ValueTuple<CertSearchResult, string, string, string> detailTag)
                {
                    // The details viewer is offered for any tagged row, whether or not it can be
                    // revoked.
                    ctxResults.Items.Add(new ToolStripSeparator());
                    var miFullDetail = new ToolStripMenuItem("View Full Certificate Details…");
                    var capturedDetail = detailTag.Item1;
                    miFullDetail.Click += (_, _) => epu.ShowCertDetailDialog(capturedDetail);
                    ctxResults.Items.Add(miFullDetail);
                }
            }

            /// <summary>
            /// Null or empty values add no item. The value is captured, so the click copies exactly
            /// what the label was built from.
            /// </summary>
            internal void AddCopyItem(string label, string val)
            {
                if (string.IsNullOrEmpty(val)) return;
                var mi = new ToolStripMenuItem(label);
                mi.Click += (_, _) => epu.TryCopyToClipboard(val);
                ctxResults.Items.Add(mi);
            }

            /// <summary>
            /// Runs on every mouse-move event, so moving within one row calls ShowCertDetailsAsync
            /// again for the same record. Rows without the tuple Tag do nothing, and the task is
            /// not awaited.
            /// </summary>
            internal void LstResults_MouseMoveAsync(object? sender, MouseEventArgs e)
            {
                var itemUnderCursor = lstResults.GetItemAt(e.X, e.Y);
                if (itemUnderCursor?.Tag is ValueTuple<CertSearchResult, string, string, string> tag)
                    _ = epu.ShowCertDetailsAsync(tag.Item1);
            }

            internal void LstResults_SelectionChanged(object? sender, EventArgs e)
            {
                // Selection changes refresh the full-detail panel only while it is visible.
                if (!epu._pnlCertFullDetail.Visible) return;
                // An empty selection leaves the panel showing the last record.
                if (lstResults.SelectedItems.Count == 0)
                {
                    return;
                }

                var sel = lstResults.SelectedItems[0];
                if (sel.Tag is ValueTuple<CertSearchResult, string, string, string> tag)
                {
                    _ = epu.ShowCertDetailsAsync(tag.Item1);
                }
            }

            internal void LstResults_KeyDown(object? sender, KeyEventArgs e)
            {
                // Ctrl+A selects every row, and SuppressKeyPress stops the A from being handled
                // further as a keystroke.
                if (e.Control && e.KeyCode == Keys.A)
                {
                    foreach (ListViewItem? item in lstResults.Items) item.Selected = true;
                    e.SuppressKeyPress = true;
                }
            }

            internal void LstResults_MouseDownForCtxMenu(object? sender, MouseEventArgs e)
            {
                // Only the right button is recorded, so ctxClickCol keeps the last right-click's
                // column between menu openings.
                if (e.Button != MouseButtons.Right) return;
                ctxClickPoint = e.Location;
                var hit = lstResults.HitTest(e.X, e.Y);
                // IndexOf gives the subitem's position in the row, where 0 is the first column. A
                // click outside any cell yields -1, which hides the "Copy <column>" item.
                ctxClickCol = hit.Item != null && hit.SubItem != null
                    ? hit.Item.SubItems.IndexOf(hit.SubItem)
                    : -1;
            }

            /// <summary>
            /// Adds "Select All" plus a separator at the top of a non-empty list's menu. The text
            /// check keeps it from being inserted twice when the menu already has it.
            /// </summary>
            internal void CtxResults_Opening_ExtendedSelectAll(object? sender, System.ComponentModel.CancelEventArgs e)
            {
                // Insert 'Select All' at the top of the menu when it is not there yet
                if (lstResults.Items.Count > 0 &&
                    !ctxResults.Items.OfType<ToolStripMenuItem>().Any(mi => mi.Text == "Select All"))
                {
                    var miSelAll = new ToolStripMenuItem("Select All");
                    miSelAll.Click += (_, _) =>
                    {
                        foreach (ListViewItem? li in lstResults.Items) li.Selected = true;
                    };
                    ctxResults.Items.Insert(0, miSelAll);
                    ctxResults.Items.Insert(1, new ToolStripSeparator());
                }
            }

            // ── Filter rows ───────────────────────────────────────────────────────────

            internal Panel CreateFilterRow(bool isFirst)
            {
                // Each row starts 32 pixels high at the current rowY, the running bottom of the
                // stacked rows.
                var row = new Panel
                {
                    Width     = 362,
                    Height    = 32,
                    Location  = new Point(0, rowY),
                    BackColor = ClrBackground
                };
                // Each existing row takes three tab indices starting at 3. The new row is not yet
                // in pnlRows, so with two rows present it gets 9, 10 and 11.
                int tabBase = 3 + pnlRows.Controls.Count * 3;

                // The first row has nothing to combine with, so its AND/OR box is hidden and
                // skipped by Tab. Other rows default to AND.
                var cmbLogic = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 64, Height = 24, Location = new Point(0, 4), Font = fontSub,
                    Visible = !isFirst, TabIndex = tabBase, TabStop = !isFirst
                };
                cmbLogic.Items.AddRange(new object[] { "AND", "OR" });
                cmbLogic.SelectedIndex = 0;

                // The first row puts the field box at x=0 and the value editor at 151 with width
                // 205. Later rows shift them to 70 and 221 with width 107, leaving room for the
                // logic box.
                int fieldX = isFirst ? 0 : 70;
                var cmbField = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 145, Height = 24, Location = new Point(fieldX, 4), Font = fontSub,
                    TabIndex = tabBase + 1, TabStop = true
                };
                // The positions are relied on elsewhere: index 4 (DNS) drives the DNS warning, 6
                // (CA) and 7 (hours) swap editors. When hasCmFilter is set, cmDropLabel is
                // appended as index 9.
                cmbField.Items.AddRange(new object[]
                {
                    "Common Name", "Requester Name", "Template Name", "Request ID", "DNS Name (SAN)",
                    "Serial Number", "CA", "Issued (last N hours)", "Template OID"
                });
                if (hasCmFilter)
                    cmbField.Items.Add(cmDropLabel);
                cmbField.SelectedIndex = 0;

                int valueX = fieldX + 151;
                int valueW = isFirst ? 205 : 107;
                var txtValue = new TextBox
                {
                    Width = valueW, Height = 24, Location = new Point(valueX, 4), Font = fontSub,
                    TabIndex = tabBase + 2, TabStop = true
                };
                // The CA checklist spans the full row width below the first line, at y=32, and
                // shares tab index tabBase+2 with the other editors.
                var clbCa = new CheckedListBox
                {
                    Width = 358, Height = 140, Location = new Point(0, 32), Font = fontSub,
                    TabIndex = tabBase + 2, TabStop = true, CheckOnClick = true,
                    BorderStyle = BorderStyle.FixedSingle, HorizontalScrollbar = true, Visible = false
                };
                // Takes the place of the text box for the hours field, with values from 1 to 8760
                // and a default of 24.
                var numHours = new NumericUpDown
                {
                    Width = valueW, Height = 24, Location = new Point(valueX, 4), Font = fontSub,
                    TabIndex = tabBase + 2, TabStop = true,
                    Minimum = 1, Maximum = 8760, Value = 24, DecimalPlaces = 0, Visible = false
                };

                // Exactly one of the three value editors is shown for the chosen field.
                cmbField.SelectedIndexChanged += (_, _) =>
                {
                    bool isCa    = cmbField.SelectedIndex == 6;
                    bool isHours = cmbField.SelectedIndex == 7;
                    txtValue.Visible = !isCa && !isHours;
                    clbCa.Visible    = isCa;
                    numHours.Visible = isHours;
                    if (isCa)
                    {
                        // Checked CA names are saved without regard to case before the list is
                        // refilled, so switching away and back keeps them checked, while the list
                        // follows the current CA list.
                        var previouslyChecked = clbCa.CheckedItems
                            .Cast<object>()
                            .Select(o => o?.ToString() ?? "")
                            .Where(s => !string.IsNullOrEmpty(s))
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        clbCa.BeginUpdate();
                        clbCa.Items.Clear();
                        // Only CAs with a non-blank CAConfig are listed.
                        foreach (CaInfo ca in epu._caList.Where(c => !string.IsNullOrWhiteSpace(c.CAConfig)))
                        {
                            int idx = clbCa.Items.Add(ca.CAName);
                            if (previouslyChecked.Contains(ca.CAName))
                                clbCa.SetItemChecked(idx, true);
                        }
                        clbCa.EndUpdate();
                        // With the 140-pixel checklist the row grows to 32 + 140 + 4 = 176.
                        row.Height = 32 + clbCa.Height + 4;
                    }
                    else
                    {
                        row.Height = 32;
                    }

                    // Restacks every row with a 4-pixel gap. For rows of 32 and 176 the tops are 0
                    // and 36, and rowY becomes 216.
                    int y = 0;
                    foreach (Control c in pnlRows.Controls)
                    {
                        c.Location = new Point(0, y);
                        y += c.Height + 4;
                    }
                    rowY = y;
                    // The floor of 10 keeps the panel from collapsing to zero height.
                    pnlRows.Height = Math.Max(y, 10);
                    checkDnsWarning();
                };

                // The first row has no remove button, so at least one row always remains through
                // this path.
                var btnRemove = new Button
                {
                    Text      = "✕",
                    Width     = 26,
                    Height    = 26,
                    Location  = new Point(321, 3),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(200, 60, 60),
                    ForeColor = Color.White,
                    Font      = new Font("Segoe UI", 8f, FontStyle.Bold),
                    Cursor    = Cursors.Hand,
                    Visible   = !isFirst
                };
                btnRemove.FlatAppearance.BorderSize = 0;
                btnRemove.Click += (_, _) =>
                {
                    // The row is removed and disposed, then the remaining rows are relaid.
                    pnlRows.Controls.Remove(row);
                    row.Dispose();
                    int y = 0;
                    bool first = true;
                    foreach (Control c in pnlRows.Controls)
                    {
                        c.Location = new Point(0, y);
                        // The indices follow the AddRange order: 0 logic, 1 field, 2 text, 3
                        // remove button, 4 CA list, 5 hours. The row now first is reshaped to
                        // first-row form, with logic and remove hidden and the value editor
                        // widened to 205 at x=151. The CA list keeps its full-width place.
                        if (c is Panel p && p.Controls.Count >= 4)
                        {
                            p.Controls[0].Visible = !first;
                            p.Controls[3].Visible = !first;
                            int vx = first ? 151 : 221;
                            int vw = first ? 205 : 107;
                            p.Controls[1].Location = new Point(first ? 0 : 70, 4);
                            p.Controls[2].Width = vw;
                            p.Controls[2].Location = new Point(vx, 4);
                            if (p.Controls.Count > 5)
                            {
                                p.Controls[5].Width = vw;
                                p.Controls[5].Location = new Point(vx, 4);
                            }
                        }
                        y += c.Height + 4;
                        first = false;
                    }
                    rowY = y;
                    pnlRows.Height = Math.Max(y, 10);
                    checkDnsWarning();
                };

                // This order fixes the indices used by the remove handler and by UpdateDnsWarning.
                row.Controls.AddRange(new Control[] { cmbLogic, cmbField, txtValue, btnRemove, clbCa, numHours });
                // Rows are built after the theme was applied, so each new row needs the dark-mode
                // walk.
                if (epu._userSettings.DarkMode)
                    ApplyDarkModeWalk(row);
                // Reserves the 32-pixel row plus a 4-pixel gap, even though the caller adds the
                // row to pnlRows afterwards.
                rowY += 36;
                pnlRows.Height = rowY;
                return row;
            }

            internal void UpdateDnsWarning()
            {
                bool hasDnsFilter = false;
                foreach (Control ctl in pnlRows.Controls)
                {
                    // A row counts when its field box (child 1) is on index 4, "DNS Name (SAN)";
                    // one such row is enough.
                    if (ctl is Panel p && p.Controls.Count >= 2
                        && p.Controls[1] is ComboBox cmb && cmb.SelectedIndex == 4)
                    {
                        hasDnsFilter = true;
                        break;
                    }
                }
                lblDnsWarn.Visible = hasDnsFilter;
            }

            internal void BtnAddFilter_Click(object? sender, EventArgs e)
            {
                // Scrolls the new row into view, since rows can outgrow the filter area.
                var row = CreateFilterRow(false);
                pnlRows.Controls.Add(row);
                pnlFilterScroll.ScrollControlIntoView(row);
                checkDnsWarning();
            }

            internal void BtnClearFilters_Click(object? sender, EventArgs e)
            {
                // rowY must be 0 before CreateFilterRow so the new first row lands at the top.
                pnlRows.Controls.Clear();
                rowY = 0;
                pnlRows.Controls.Add(CreateFilterRow(true));
                cmbStatus.SelectedIndex = 0;
                lstResults.Items.Clear();
                // Clearing the filters also drops the old results, so export is disabled until a
                // new search fills the list.
                btnExportCsv.Enabled = false;
                lblStatus.Text = Lang.T("Add one or more filters, then click Search.");
                lblResultCount.Text = "";
                checkDnsWarning();
            }

            // ── Search status ─────────────────────────────────────────────────────────

            internal void ShowSearchingStatus()
            {
                lblStatus.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                lblStatus.Text = Lang.T("Searching Lordalin DB (synced CA records)…");
            }

            internal void ReportSearchProgress(string msg)
            {
                // Messages that arrive before the form's window exists are dropped, because
                // BeginInvoke needs a handle.
                if (!epu.IsHandleCreated) return;
                // BeginInvoke posts the update to the UI thread, so this method can be called from
                // a background search.
                epu.BeginInvoke(new Action(() =>
                {
                    // A message with both '/' and ':', such as "CA 2/5: scanning", is taken as a
                    // counter and shown in bold; any other message is shown in italics.
                    bool isCounter = msg.Contains('/') && msg.Contains(':');
                    lblStatus.Font = isCounter
                        ? new Font("Segoe UI", 8.5f, FontStyle.Bold)
                        : new Font("Segoe UI", 8.5f, FontStyle.Italic);
                    lblStatus.Text = msg;
                }));
            }

            internal void BtnExportCsv_Click(object? sender, EventArgs e)
            {
                if (lstResults.Items.Count == 0) return;

                // Export uses the checked rows first, then the selected rows, and all rows only
                // when neither exists.
                var rows = lstResults.CheckedItems.Count > 0
                    ? lstResults.CheckedItems.Cast<ListViewItem>().ToList()
                    : lstResults.SelectedItems.Count > 0
                        ? lstResults.SelectedItems.Cast<ListViewItem>().ToList()
                        : lstResults.Items.Cast<ListViewItem>().ToList();

                using var dlg = new SaveFileDialog
                {
                    Title      = "Export certificate search results",
                    Filter     = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    DefaultExt = "csv",
                    FileName   = $"cert_search_{DateTime.Now:yyyyMMdd_HHmm}.csv"
                };
                if (dlg.ShowDialog(epu) != DialogResult.OK) return;

                try
                {
                    var sb = new StringBuilder();
                    // The header comes from the column captions, so the columns match the list as
                    // shown.
                    var header = lstResults.Columns.Cast<ColumnHeader>().Select(c => CsvEscape(c.Text));
                    sb.AppendLine(string.Join(",", header));
                    foreach (ListViewItem li in rows)
                    {
                        var cells = new List<string> { CsvEscape(li.Text) };
                        foreach (ListViewItem.ListViewSubItem sub in li.SubItems)
                            if (sub != li.SubItems[0]) cells.Add(CsvEscape(sub.Text));
                        sb.AppendLine(string.Join(",", cells));
                    }
                    // Encoding.UTF8 writes a byte-order mark at the start of the file.
                    File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                    epu._statusLabel.Text = Lang.T("Exported {0} row(s) → {1}",
                        new object[] { rows.Count, Path.GetFileName(dlg.FileName) });
                }
                catch (Exception ex)
                {
                    // Any failure in building or writing is reported here, and the status bar is
                    // updated only on success.
                    MessageBox.Show(epu, "Export failed:\n" + ex.Message, "Export Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            internal void BtnCancel_Click(object? sender, EventArgs e)
            {
                // With no search running, _cts may be null; nothing is cancelled, but the label
                // still reads "Cancelling…".
                _cts?.Cancel();
                lblStatus.Text = Lang.T("Cancelling…");
            }

            // ── Detail pane — drag splitter to resize, right-click copy ─────────────

            internal void DetailGrip_MouseDown(object? sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // Screen coordinates are used so the measurement does not shift while the grip
                // moves with the panel.
                _detailGripX0 = Cursor.Position.X;
                _detailGripW0 = pnlDetail.Width;
            }

            internal void DetailGrip_MouseMove(object? sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                var parent = pnlDetail.Parent;
                if (parent == null) return;
                // The panel is anchored right, so dragging left widens it: new width = W0 + (X0 -
                // X), held between 280 and the parent width minus 120. With W0=400, a 50-pixel
                // drag left gives 450; a 1000-pixel parent caps it at 880. Math.Max is applied
                // last, so 280 wins when the parent is too narrow.
                int newWidth = Math.Max(280, Math.Min(parent.ClientSize.Width - 120,
                    _detailGripW0 + (_detailGripX0 - Cursor.Position.X)));
                pnlDetail.Width = newWidth;
                // Keeps the right edge on the parent's right side as the width changes.
                pnlDetail.Left = parent.ClientSize.Width - newWidth;
            }

            internal void BtnCloseDetail_Click(object? sender, EventArgs e)
            {
                pnlDetail.Visible = false;
                // Closing the pane also clears the selection.
                lstResults.SelectedItems.Clear();
            }

            internal void CtxDetail_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
            {
                // Both copy items need a selected field row that has a value column.
                bool hasValue = lstDetailFields.SelectedItems.Count > 0
                    && lstDetailFields.SelectedItems[0].SubItems.Count > 1;
                mnuDCopyVal.Enabled = hasValue;
                mnuDCopyRow.Enabled = hasValue;
            }

            internal void MnuDCopyVal_Click(object? sender, EventArgs e)
            {
                if (lstDetailFields.SelectedItems.Count > 0)
                    epu.TryCopyToClipboard(lstDetailFields.SelectedItems[0].SubItems[1].Text, false);
            }

            internal void MnuDCopyRow_Click(object? sender, EventArgs e)
            {
                if (lstDetailFields.SelectedItems.Count > 0)
                {
                    var sel = lstDetailFields.SelectedItems[0];
                    // Field name and value are joined by a tab.
                    epu.TryCopyToClipboard(sel.Text + "\t" + sel.SubItems[1].Text, false);
                }
            }

            internal void PnlResults_Resize(object? sender, EventArgs e)
            {
                if (pnlDetail.Visible)
                {
                    // While visible, the detail pane stays pinned to the right edge at the full
                    // height of the results panel.
                    pnlDetail.SetBounds(pnlResults.ClientSize.Width - pnlDetail.Width, 0,
                        pnlDetail.Width, pnlResults.ClientSize.Height);
                }
            }

            internal void BtnCloseFullDetail_Click(object? sender, EventArgs e)
            {
                // The panel and its separator are hidden together.
                epu._pnlCertFullDetail.Visible = false;
                epu._pnlCertFullDetailSep.Visible = false;
            }

            internal void BtnCopyFullDetail_Click(object? sender, EventArgs e)
            {
                try
                {
                    // Copies the text in _certCopyBuffer; if anything throws, the error is
                    // swallowed and the button just does nothing.
                    epu.TryCopyToClipboard(epu._certCopyBuffer.ToString(), false);
                }
                catch
                {
                }
            }
        }
    }
    public partial class MainForm
    {
        /// <summary>Only an issued certificate (disposition "Issued", code 20) can be revoked.</summary>
        private static bool IsRevocableDisposition(string disposition) =>
            string.Equals(disposition?.Trim(), "Issued", StringComparison.OrdinalIgnoreCase) || disposition?.Trim() == "20";
    }
}
