/*
 * Builds the ADDS audit tab of the main window and wires the certificate-archive search list.
 * BuildAddsTab puts a PKI container list on the left and, on the right, an object list with a
 * slide-in detail pane and a status bar. A scan fills a per-container cache off the UI thread;
 * picking a container then renders that cache as rows styled by risk level and by the
 * accepted-risk set. Accepting or undoing a risk from the context menu asks for TOTP verification,
 * persists through AppSettings, restyles the row and writes an audit entry. WireArchiveSearch
 * loads archive rows the first time its detail control becomes visible, and again on each Search.
 */
#pragma warning disable CA1416 // Platform compatibility: Windows-only APIs used in this WinForms app
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ---- ADDS audit tab ----
        private void BuildAddsTab(string[] pkiContainers, HashSet<string> addsAcceptedRisks)
        {
            // These locals are declared up front, with null! where needed, so the lambdas and
            // local functions below can capture them before they are assigned. Each handler built
            // in this call then shares the same tab state.
            Label lblAddsStatus = null!;
            // Drag origin of the grip: the screen X and the detail-pane width captured on
            // mouse-down, used by every following MouseMove.
            int _addsGripX0 = 0;
            int _addsGripW0 = 0;
            Panel pnlAddsDetail = null!;
            Panel pnlAddsContent = null!;
            ListView lsvObjects = null!;
            ListView lsvContainers = null!;
            ToolStripMenuItem mnuAddsAcceptRisk = null!;
            ToolStripMenuItem mnuAddsUndoAccept = null!;
            ToolStripSeparator mnuAddsDeleteSep = null!;
            ToolStripMenuItem mnuAddsDelete = null!;
            // Scan results keyed by container name without case, so "rootca" finds "RootCA".
            // BtnScanAdds_Click replaces the whole dictionary on each scan, and the lambdas see
            // the new instance because they capture the variable.
            var addsScanCache = new Dictionary<string, List<LdapService.PkiAddsObject>>(StringComparer.OrdinalIgnoreCase);
            // Stays false until the first scan finishes, so AddsShowPanel can tell "not scanned
            // yet" apart from "no data for this container".
            bool addsScanDone = false;
            Label lblAddsDetailTitle = null!;
            RichTextBox rtbAddsDetail = null!;
            Button btnScanAdds = null!;

            var pnlAdds = new TableLayoutPanel
            {
                ColumnCount = 2, RowCount = 1,
                Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0),
                Margin = new Padding(0)
            };
            // 640 is only the starting width: the addsTab.Layout handler below resets this column
            // to a third of the panel's width.
            pnlAdds.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 640f));
            pnlAdds.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var pnlAddsLeft = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0) };
            var lblAddsHeader = new Label
            {
                Text = "ADDS PKI Containers",
                Dock = DockStyle.Top, Height = 26,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 60, 140),
                BackColor = Color.FromArgb(210, 230, 255),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            lsvContainers = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false,
                Font = new Font("Segoe UI", 9F)
            };
            lsvContainers.SuspendLayout();
            lsvContainers.Columns.AddRange(new[] { new System.Windows.Forms.ColumnHeader { Text = "Container", Width = 160 }, new System.Windows.Forms.ColumnHeader { Text = "Description", Width = 280 } });
            // Each entry is read as "Name|Description": for "X|Y" the row shows X with Y as its
            // description, and X is also the Tag that later selects the cache entry. A null array
            // gives an empty list.
            var containerItems = (pkiContainers ?? new string[0]).Select(c =>
            {
                string[] r = c.Split('|');
                return new ListViewItem(r[0]) { Tag = r[0], SubItems = { r[1] } };
            }).ToArray();
            lsvContainers.Items.AddRange(containerItems);
            lsvContainers.ResumeLayout();
            lsvContainers.Invalidate();
            // The Fill list is added before the Top-docked header, so the header keeps its 26 px
            // and the list takes the rest.
            pnlAddsLeft.Controls.Add(lsvContainers);
            pnlAddsLeft.Controls.Add(lblAddsHeader);

            var pnlAddsRight = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Control, Margin = new Padding(0) };

            lsvObjects = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false,
                Font = new Font("Segoe UI", 9F)
            };
            lsvObjects.SuspendLayout();
            // Clicking a column header in the object list fits that column to its content, through
            // Lv_AutoSize.
            lsvObjects.ColumnClick += Lv_AutoSize;
            lsvObjects.Columns.AddRange(new[] { new System.Windows.Forms.ColumnHeader { Text = "Status", Width = 110 }, new System.Windows.Forms.ColumnHeader { Text = "Name", Width = 260 }, new System.Windows.Forms.ColumnHeader { Text = "Object Class", Width = 160 }, new System.Windows.Forms.ColumnHeader { Text = "Details", Width = 480 } });
            lsvObjects.ResumeLayout();
            lsvObjects.Invalidate();
            lsvObjects.MouseDoubleClick += (_, _) => OpenAddsDetailPanel();
            // A left click on empty space, or to the right of a row's bounds, clears the
            // selection, so the status line and context menu stop acting on a stale row. Right
            // clicks are left alone so the context menu keeps the current selection.
            lsvObjects.MouseDown += (_, e) => {
                if (e.Button == MouseButtons.Right) return;
                var hit = lsvObjects.HitTest(e.Location);
                if (hit.Item == null || hit.Item.Position.X + hit.Item.Bounds.Width < e.X)
                    lsvObjects.SelectedItems.Clear();
            };

            // Right-click context menu for Accept Risk
            var mnuAdds = new ContextMenuStrip();
            mnuAddsAcceptRisk = new ToolStripMenuItem("✔  Accept Risk…");
            mnuAddsUndoAccept = new ToolStripMenuItem("↩  Remove Accepted Risk");
            mnuAddsDeleteSep = new ToolStripSeparator();
            mnuAddsDelete = new ToolStripMenuItem("🗑  Delete Object…");
            mnuAddsAcceptRisk.Click += MnuAddsAcceptRisk_Click;
            // The ADDS closure's delete removes one NTAuth certificate value instead of the object.
            mnuAddsDelete.Click += (s2, e2) => new AddsTabScope { assessmentSection = new hg { fin = new AssessmentPageScope { ffp = this } },
                lsvObjects = lsvObjects, lsvContainers = lsvContainers, addsScanCache = addsScanCache }.OnDeleteObjectClick(s2!, e2);
            mnuAddsUndoAccept.Click += MnuAddsUndoAccept_Click;
            mnuAdds.Items.AddRange(new ToolStripItem[] { mnuAddsAcceptRisk, mnuAddsUndoAccept, mnuAddsDeleteSep, mnuAddsDelete });
            mnuAdds.Opening += MnuAdds_Opening;
            lsvObjects.ContextMenuStrip = mnuAdds;

            // Detail panel — inside pnlAddsContent, toggled on demand
            pnlAddsDetail = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            var lblAddsDetailHeader = new Label
            {
                Text = "Object Detail",
                Dock = DockStyle.Top, Height = 26,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 60, 140),
                BackColor = Color.FromArgb(210, 230, 255),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            lblAddsDetailTitle = new Label
            {
                Text = "",
                Dock = DockStyle.Top, Height = 26,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120),
                BackColor = Color.FromArgb(240, 247, 255),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 28, 0)
            };
            var btnAddsClose = new Button
            {
                Text = "✕",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Size = new Size(22, 18),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(110, 130, 160),
                BackColor = Color.FromArgb(210, 230, 255),
                Cursor = Cursors.Hand
            };
            btnAddsClose.FlatAppearance.BorderSize = 0;
            // Closing only hides the pane. Its text stays until the next OpenAddsDetailPanel or
            // AddsShowPanel.
            btnAddsClose.Click += (_, _) => pnlAddsDetail.Visible = false;
            lblAddsDetailTitle.Controls.Add(btnAddsClose);
            rtbAddsDetail = new RichTextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9F),
                ReadOnly = true,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 30, 30),
                BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Both,
                WordWrap = false
            };
            rtbAddsDetail.DoubleClick += (_, _) =>
            {
                // Double-clicking a word in the detail text copies it. An even-length hex run is
                // copied as space-separated decimal bytes instead, so "0A1F" becomes "10 31".
                var txt = rtbAddsDetail.SelectedText.Trim();
                if (string.IsNullOrWhiteSpace(txt)) return;
                // The even-length test ensures each byte gets exactly two hex digits. An odd run
                // such as "ABC" is copied as plain text.
                if (System.Text.RegularExpressions.Regex.IsMatch(txt, @"^[0-9A-Fa-f]+$") && txt.Length % 2 == 0)
                {
                    var bytes = new byte[txt.Length / 2];
                    for (int i = 0; i < bytes.Length; i++)
                        bytes[i] = Convert.ToByte(txt.Substring(i * 2, 2), 16);
                    Clipboard.SetText(string.Join(" ", bytes));
                }
                else
                    Clipboard.SetText(txt);
            };
            // The Fill text box is added first so the two Top-docked labels above it keep their
            // heights.
            pnlAddsDetail.Controls.Add(rtbAddsDetail);
            pnlAddsDetail.Controls.Add(lblAddsDetailHeader);
            pnlAddsDetail.Controls.Add(lblAddsDetailTitle);

            // Drag grip — between lsvObjects and pnlAddsDetail
            var gripAdds = new Panel { Width = 6, Dock = DockStyle.Right, Cursor = Cursors.VSplit, BackColor = Color.FromArgb(200, 200, 200) };
            // Drag starts only with the left button, and records where it began so MouseMove can
            // work from that fixed origin rather than from incremental deltas.
            gripAdds.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                _addsGripX0 = Cursor.Position.X;
                _addsGripW0 = pnlAddsDetail.Width;
            };
            gripAdds.MouseMove += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // Moving left widens the pane. With a start width of 400 and the cursor moved from
                // X 1000 to 950, the new width is 450. It is then clamped to at least 280 and at
                // most the content width minus 120; if the content is narrower than 400, the 280
                // floor wins.
                int newW = Math.Max(280, Math.Min(pnlAddsContent.ClientSize.Width - 120,
                    _addsGripW0 + (_addsGripX0 - Cursor.Position.X)));
                pnlAddsDetail.Width = newW;
                // The Left is set alongside Width so the pane stays flush with the right edge of
                // the content panel.
                pnlAddsDetail.Left  = pnlAddsContent.ClientSize.Width - newW;
            };

            // ── Bottom toolbar: Scan ADDS button + status ────────────
            var pnlAddsBottom = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Color.White, BorderStyle = BorderStyle.None, Margin = new Padding(0) };
            var btnAddsBottomSep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(205, 220, 240) };
            btnScanAdds = new Button { Text = "🔍  Scan ADDS", Size = new Size(130, 26), BackColor = Color.FromArgb(30, 120, 200), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand, Anchor = AnchorStyles.Left };
            btnScanAdds.FlatAppearance.BorderSize = 0;
            btnScanAdds.Click += BtnScanAdds_Click;
            lblAddsStatus = new Label { Text = "Select a container and click  🔍 Scan ADDS", AutoSize = true, ForeColor = Color.FromArgb(100, 100, 100), Anchor = AnchorStyles.Left | AnchorStyles.Right };
            lblAddsStatus.Click += (_, _) =>
            {
                string statusText = lblAddsStatus.Text;
                // Only a status line that starts with "DN: " is copyable; the four-character
                // prefix is stripped, so just the distinguished name reaches the clipboard.
                if (!statusText.StartsWith("DN: ", StringComparison.Ordinal)) return;
                // A refused copy (evaluation mode) has already said so: no "Copied" line then.
                if (!TryCopyToClipboard(statusText.Substring(4), false)) return;
                // The original text and colour are saved so the timer can put them back after the
                // "Copied" notice.
                string prev = lblAddsStatus.Text;
                Color prevColor = lblAddsStatus.ForeColor;
                lblAddsStatus.Text = "Copied to clipboard";
                lblAddsStatus.ForeColor = Color.FromArgb(0, 120, 60);
                // A one-shot timer: its Tick stops and disposes it, then restores the label 1.4 s
                // later.
                var t2 = new System.Windows.Forms.Timer { Interval = 1400 };
                t2.Tick += (_, _) =>
                {
                    t2.Stop();
                    t2.Dispose();
                    lblAddsStatus.Text = prev;
                    lblAddsStatus.ForeColor = prevColor;
                };
                t2.Start();
            };
            pnlAddsBottom.Controls.Add(btnScanAdds);
            pnlAddsBottom.Controls.Add(lblAddsStatus);
            pnlAddsBottom.Controls.Add(btnAddsBottomSep);
            // The 26 px button is centred in the 38 px bar at Y 6. The status label starts at X
            // 148, just past the button's right edge at 136. Its maximum width follows the object
            // list so long DNs wrap instead of running off.
            void LayoutAdds() { btnScanAdds.Location = new Point(6, (pnlAddsBottom.Height - btnScanAdds.Height) / 2); lblAddsStatus.Left = 148; lblAddsStatus.Top = 10; lblAddsStatus.MaximumSize = new Size(lsvObjects.Width - 14, 0); }
            pnlAddsBottom.Resize += (_, _) => LayoutAdds();

            pnlAddsContent = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Control, Margin = new Padding(0) };
            pnlAddsContent.Controls.Add(gripAdds);
            pnlAddsContent.Controls.Add(pnlAddsDetail);
            pnlAddsContent.Controls.Add(lsvObjects);
            // While the detail pane is shown, each resize pins it to the right edge at full height
            // with its current width, so a drag-chosen width survives window resizing.
            pnlAddsContent.Resize += (_, _) =>
            {
                if (pnlAddsDetail.Visible)
                    pnlAddsDetail.SetBounds(pnlAddsContent.ClientSize.Width - pnlAddsDetail.Width, 0,
                        pnlAddsDetail.Width, pnlAddsContent.ClientSize.Height);
            };
            pnlAddsRight.Controls.Add(pnlAddsBottom);
            pnlAddsRight.Controls.Add(pnlAddsContent);

            pnlAdds.Controls.Add(pnlAddsLeft, 0, 0);
            pnlAdds.Controls.Add(pnlAddsRight, 1, 0);

            // Double-click: the detail pane shows the selected object's status, DN and explanation.
            void OpenAddsDetailPanel()
            {
                // Works only on a row whose Tag is a scanned object, so placeholder rows without
                // one do nothing.
                if (lsvObjects.SelectedItems.Count == 0 || lsvObjects.SelectedItems[0].Tag is not LdapService.PkiAddsObject o) return;
                lblAddsDetailTitle.Text = o.Name;
                rtbAddsDetail.Clear();
                rtbAddsDetail.SelectionFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                // The risk level is appended in brackets only when set, for example "Status:
                // Orphan  (High)".
                rtbAddsDetail.AppendText("Status: " + o.Status + (string.IsNullOrEmpty(o.RiskLevel) ? "" : "  (" + o.RiskLevel + ")") + "\n");
                rtbAddsDetail.SelectionFont = new Font("Segoe UI", 8.5f);
                if (!string.IsNullOrEmpty(o.ObjectClass)) rtbAddsDetail.AppendText("Object class: " + o.ObjectClass + "\n");
                if (!string.IsNullOrEmpty(o.DistinguishedName)) rtbAddsDetail.AppendText("DN: " + o.DistinguishedName + "\n");
                if (!string.IsNullOrEmpty(o.Detail)) rtbAddsDetail.AppendText("\n" + o.Detail + "\n");
                if (!string.IsNullOrEmpty(o.Explanation)) rtbAddsDetail.AppendText("\n" + o.Explanation + "\n");
                pnlAddsDetail.Visible = true;
                pnlAddsDetail.BringToFront();
            }

            void AddsShowPanel(string containerName)
            {
                // The list is cleared and the pane hidden before any early return, so a container
                // without data never shows rows left over from another.
                lsvObjects.Items.Clear();
                pnlAddsDetail.Visible = false;
                // The "Certificate Templates" container is not shown from the scan results (its
                // templates are no orphans to delete): its view is the Certificate Templates page.
                if (containerName.Equals("Certificate Templates", StringComparison.OrdinalIgnoreCase))
                {
                    lblAddsStatus.Text = "Certificate templates are shown on the Certificate Templates page.";
                    lblAddsStatus.ForeColor = Color.FromArgb(100, 100, 120);
                    return;
                }
                // The template check comes before this one, so the templates container gets its
                // redirect message even before any scan.
                if (!addsScanDone)
                {
                    lblAddsStatus.Text = "Run  🔍 Scan ADDS  first.";
                    lblAddsStatus.ForeColor = Color.FromArgb(160, 100, 0);
                    return;
                }
                // A scan that produced no entry, or a null list, for this name ends here with a
                // message rather than an empty list.
                if (!addsScanCache.TryGetValue(containerName, out var cached) || cached == null)
                {
                    lblAddsStatus.Text = "No scan data for '" + containerName + "'.";
                    lblAddsStatus.ForeColor = Color.FromArgb(160, 100, 0);
                    return;
                }
                lsvObjects.BeginUpdate();
                foreach (var o in cached)
                {
                    var item = new ListViewItem(o.Status) { Tag = o };
                    item.SubItems.Add(o.Name);
                    item.SubItems.Add(o.ObjectClass);
                    item.SubItems.Add(o.Detail);
                    // The accepted set is looked up with the bare AddsObjectKey, while the
                    // persisted registry key adds an "ADDS|" prefix. Both forms must stay in step
                    // when a risk is accepted or undone.
                    bool accepted = addsAcceptedRisks.Contains(AddsObjectKey(o));
                    AddsSetRowStyle(item, accepted);
                    lsvObjects.Items.Add(item);
                }
                lsvObjects.EndUpdate();

                // Accepted objects are left out of the counts. With 5 objects, 2 High of which one
                // is accepted, and 1 Low, the line reads "5 object(s) — 1 high-risk, 1 low-risk".
                int highCount  = cached.Count(o => o.RiskLevel == "High"     && !addsAcceptedRisks.Contains(AddsObjectKey(o)));
                int modCount   = cached.Count(o => o.RiskLevel == "Moderate" && !addsAcceptedRisks.Contains(AddsObjectKey(o)));
                int lowCount   = cached.Count(o => o.RiskLevel == "Low"      && !addsAcceptedRisks.Contains(AddsObjectKey(o)));
                var parts = new System.Collections.Generic.List<string>();
                if (highCount > 0) parts.Add($"{highCount} high-risk");
                if (modCount  > 0) parts.Add($"{modCount} moderate");
                if (lowCount  > 0) parts.Add($"{lowCount} low-risk");
                lblAddsStatus.Text = parts.Count > 0
                    ? $"{cached.Count} object(s) — {string.Join(", ", parts)}"
                    : $"{cached.Count} object(s) — all OK";
                // The colour follows the worst remaining level in the order high, moderate, low,
                // and is green only when none is left.
                lblAddsStatus.ForeColor = highCount > 0 ? Color.FromArgb(160, 30, 30)
                    : modCount > 0 ? Color.FromArgb(160, 90, 0)
                    : lowCount > 0 ? Color.FromArgb(120, 90, 0)
                    : Color.FromArgb(0, 120, 60);
            }

            lsvContainers.SelectedIndexChanged += (_, _) =>
            {
                // SelectedIndexChanged also fires when the old item is deselected. That
                // empty-selection pass is skipped, so only the new selection is handled.
                if (lsvContainers.SelectedItems.Count == 0) return;
                string containerName = lsvContainers.SelectedItems[0].Tag?.ToString() ?? "";
                AddsShowPanel(containerName);
                // As AddsTabScope.OnContainerSelectionChanged: the templates container switches to the templates view.
                var templatesBtn = containerName.Equals("Certificate Templates", StringComparison.OrdinalIgnoreCase)
                    ? _asmntAddsBtn?.Parent?.Controls.OfType<Panel>().FirstOrDefault(p => p.Tag as string == "Certificate Templates") : null;
                if (templatesBtn != null) _asmntActivate?.Invoke(templatesBtn);
            };
            // Selecting an object puts its DN in the status line (a click there copies it) and shows its detail.
            lsvObjects.SelectedIndexChanged += new AddsTabScope { lsvObjects = lsvObjects, lblAddsStatus = lblAddsStatus,
                lblAddsDetailTitle = lblAddsDetailTitle, rtbAddsDetail = rtbAddsDetail, pnlAddsDetail = pnlAddsDetail,
                pnlAddsContent = pnlAddsContent }.OnObjectSelectionChanged;

            addsTab.Controls.Add(pnlAdds);

            addsTab.Layout += (_, _) =>
            {
                // Each layout pass gives the container column one third of the tab's width, for
                // example 500 px of 1500.
                pnlAdds.ColumnStyles[0].Width = pnlAdds.ClientSize.Width / 3;
                LayoutAdds();
            };
            // These are starting values only. The first Resize of the bottom bar or Layout of the
            // tab runs LayoutAdds, which moves the label to X 148 and recomputes its width.
            lblAddsStatus.Left = 8;
            lblAddsStatus.Top  = 10;
            lblAddsStatus.MaximumSize = new Size(lsvObjects.Width - 14, 0);

            // ---- ADDS audit methods ----

            void AddsSetRowStyle(ListViewItem item, bool accepted)
            {
                // An accepted row shows "Accepted" in grey italic on a light grey background,
                // whatever its risk. Undoing restores the text and colours from the object in the
                // Tag.
                if (accepted)
                {
                    item.SubItems[0].Text   = "Accepted";
                    item.ForeColor           = Color.FromArgb(120, 120, 120);
                    item.BackColor           = Color.FromArgb(240, 240, 240);
                    item.Font                = new Font(lsvObjects.Font, FontStyle.Italic);
                }
                else if (item.Tag is LdapService.PkiAddsObject po)
                {
                    item.SubItems[0].Text = po.Status;
                    item.Font             = lsvObjects.Font;
                    // The risk level is compared as an exact string; any value other than High,
                    // Moderate or Low falls to default, which styles by Status instead.
                    switch (po.RiskLevel)
                    {
                        case "High":     item.ForeColor = Color.FromArgb(160, 30, 30);
                                         item.BackColor = Color.FromArgb(255, 236, 236); break;
                        case "Moderate": item.ForeColor = Color.FromArgb(160, 90, 0);
                                         item.BackColor = Color.FromArgb(255, 245, 210); break;
                        case "Low":      item.ForeColor = Color.FromArgb(120, 90, 0);
                                         item.BackColor = Color.FromArgb(255, 248, 220); break;
                        // Without a known risk level, "Error" rows turn red and "Informational"
                        // rows light blue. Any other status takes the list's own colours, which
                        // also clears an earlier accepted style.
                        default:         item.ForeColor = po.Status == "Error"
                                                         ? Color.FromArgb(140, 30, 30) : lsvObjects.ForeColor;
                                         item.BackColor = po.Status == "Error"
                                                         ? Color.FromArgb(255, 240, 240)
                                                         : po.Status == "Informational"
                                                           ? Color.FromArgb(235, 242, 255) : lsvObjects.BackColor;
                                         break;
                    }
                }
            }

            void MnuAddsAcceptRisk_Click(object? sender, EventArgs e)
            {
                if (lsvObjects.SelectedItems.Count == 0) return;
                if (lsvObjects.SelectedItems[0].Tag is not LdapService.PkiAddsObject obj) return;

                // The persisted key is the object key with "ADDS|" in front, keeping these entries
                // apart from other accepted-risk kinds in the same store.
                string key      = "ADDS|" + AddsObjectKey(obj);
                // The approver is the Windows account running the program; it is shown read-only
                // in the dialog and stored with the acceptance.
                string approver = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

                using var dlg = new Form
                {
                    Text            = "Accept Risk — " + obj.Name,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition   = FormStartPosition.CenterParent,
                    MaximizeBox     = false, MinimizeBox = false, ShowInTaskbar = false,
                    ClientSize      = new Size(480, 240),
                    BackColor       = Color.FromArgb(240, 244, 252),
                    Font            = new Font("Segoe UI", 9F)
                };
                var lblRsk = new Label
                {
                    Text      = $"[{obj.RiskLevel}]  {obj.Name}  —  {obj.ObjectClass}",
                    Location  = new Point(16, 14), Size = new Size(448, 20),
                    ForeColor = Color.FromArgb(30, 60, 120),
                    Font      = new Font("Segoe UI", 9F, FontStyle.Bold)
                };
                var lblAppLbl    = new Label { Text = "Approver:", Location = new Point(16, 50), AutoSize = true };
                var lblAppVal    = new Label
                {
                    Text      = approver, Location = new Point(110, 50), Size = new Size(354, 18),
                    ForeColor = Color.FromArgb(40, 40, 40),
                    Font      = new Font("Segoe UI", 9F, FontStyle.Bold)
                };
                var lblRsnLbl    = new Label { Text = "Reason:", Location = new Point(16, 78), AutoSize = true };
                var txtRsn       = new TextBox { Location = new Point(110, 75), Width = 354, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
                var lblErr       = new Label
                {
                    Location = new Point(16, 168), Size = new Size(448, 18),
                    ForeColor = Color.FromArgb(180, 0, 0), Font = new Font("Segoe UI", 8.5F, FontStyle.Italic)
                };
                var btnAccept    = new Button { Text = "Continue", Location = new Point(270, 196), Width = 100, Height = 28,
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(160, 80, 0), ForeColor = Color.White };
                btnAccept.FlatAppearance.BorderSize = 0;
                var btnCancel    = new Button { Text = "Cancel", Location = new Point(382, 196), Width = 82, Height = 28,
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(130, 130, 130), ForeColor = Color.White,
                    DialogResult = DialogResult.Cancel };
                btnCancel.FlatAppearance.BorderSize = 0;

                string addsReason = "";
                // The dialog closes only with a non-blank reason; otherwise the error line is set
                // and the dialog stays open. The trimmed reason is kept in addsReason for saving.
                btnAccept.Click += (_, _) =>
                {
                    addsReason = txtRsn.Text.Trim();
                    if (addsReason.Length == 0) { lblErr.Text = "A reason is required."; return; }
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                // Enter triggers Continue, which still runs the reason check; Escape maps to
                // Cancel.
                dlg.AcceptButton = btnAccept;
                dlg.CancelButton = btnCancel;
                dlg.Controls.AddRange(new Control[] { lblRsk, lblAppLbl, lblAppVal, lblRsnLbl, txtRsn, lblErr, btnAccept, btnCancel });
                dlg.ActiveControl = txtRsn;
                // The dialog is built in code, so dark mode has to be applied to it by hand before
                // showing.
                if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
                // The reason dialog comes before TOTP, so cancelling it never asks for a code.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                // A null result means verification did not succeed and nothing is saved. A
                // non-null value names the verifying user, kept apart from the Windows approver.
                string? otpUser0 = VerifyTotp("Accept ADDS risk for " + obj.Name, "AcceptRisk");
                if (otpUser0 == null)
                {
                    MessageBox.Show(Lang.T("Verification failed — risk not accepted."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The acceptance is persisted first; the in-memory set and the row change only
                // after the save succeeds, so a failed save leaves the view unchanged.
                try { AppSettings.SaveAcceptedRisk(key, approver, otpUser0, addsReason); }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not save to registry:\n" + ex.Message, "Registry Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // A failed save is still audited, with the success flag false and the same
                    // details.
                    AuditService.Log("AcceptRisk", "ADDS=" + key,
                        $"Name={obj.Name}; Class={obj.ObjectClass}; Approver={approver}; OtpApprover={otpUser0}; Reason={addsReason}",
                        false);
                    return;
                }

                // The bare key goes into the tab's set, and _acceptedRisks is reloaded from
                // storage so the prefixed entry and its metadata are current there too.
                addsAcceptedRisks.Add(AddsObjectKey(obj));
                _acceptedRisks = AppSettings.LoadAcceptedRisks();

                // Restyling the row in place avoids rebuilding the list. The status-line counts
                // are not recomputed here; they change the next time AddsShowPanel runs.
                AddsSetRowStyle(lsvObjects.SelectedItems[0], accepted: true);

                // The audit record holds the risk and status at the moment of acceptance, plus the
                // verifying user when there is one.
                string auditDetail = $"Name={obj.Name}; Class={obj.ObjectClass}; Risk={obj.RiskLevel}; Status={obj.Status}; Approver={approver}; Reason={addsReason}";
                if (!string.IsNullOrEmpty(otpUser0)) auditDetail += "; AuthUser=" + otpUser0;
                AuditService.Log("AcceptRisk", "ADDS=" + key, auditDetail, true);
            }

            void MnuAddsUndoAccept_Click(object? sender, EventArgs e)
            {
                if (lsvObjects.SelectedItems.Count == 0) return;
                if (lsvObjects.SelectedItems[0].Tag is not LdapService.PkiAddsObject obj) return;

                string key = "ADDS|" + AddsObjectKey(obj);
                // Undo has no reason dialog: verification is the only gate before the entry is
                // removed.
                string? otpUser = VerifyTotp("Undo accept ADDS risk for " + obj.Name, "RemoveAcceptedRisk");
                if (otpUser == null)
                {
                    MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The previous approver, reason and date are read before the delete, because after
                // the delete and reload the entry is gone and the audit line could not show what
                // was undone.
                string prior = "";
                if (_acceptedRisks.TryGetValue(key, out var entry))
                    prior = $"PriorApprover={entry.Item1}; PriorReason={entry.Item3}; AcceptedOn={entry.Item4}";

                // On a failed delete the method returns before touching the set or the row, and no
                // audit entry is written.
                try { AppSettings.DeleteAcceptedRisk(key); }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not remove from registry:\n" + ex.Message, "Registry Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The bare key is removed from the set to match how AddsShowPanel looks it up.
                addsAcceptedRisks.Remove(AddsObjectKey(obj));
                _acceptedRisks = AppSettings.LoadAcceptedRisks();

                AddsSetRowStyle(lsvObjects.SelectedItems[0], accepted: false);

                string auditDetail = $"Name={obj.Name}; Class={obj.ObjectClass}; Risk={obj.RiskLevel}";
                if (!string.IsNullOrEmpty(prior)) auditDetail += "; " + prior;
                if (!string.IsNullOrEmpty(otpUser)) auditDetail += "; AuthUser=" + otpUser;
                AuditService.Log("RemoveAcceptedRisk", "ADDS=" + key, auditDetail, true);
            }

            void MnuAddsDelete_Click(object? sender, EventArgs e)
            {
                if (lsvObjects.SelectedItems.Count == 0) return;
                if (lsvObjects.SelectedItems[0].Tag is not LdapService.PkiAddsObject obj) return;
                if (string.IsNullOrEmpty(obj.DistinguishedName)) return;

                var skip = new[] { "(empty)", "(none)", "Error", "Advisory" };
                if (skip.Contains(obj.Name) || obj.ObjectClass is "" or "advisory") return;

                var confirm = MessageBox.Show(
                    $"Permanently delete this object from AD?\n\n" +
                    $"Name:  {obj.Name}\n" +
                    $"Class: {obj.ObjectClass}\n" +
                    $"DN:    {obj.DistinguishedName}\n\n" +
                    "This cannot be undone.",
                    "Confirm Delete — Active Directory",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (confirm != DialogResult.OK) return;

                string? otpUser = VerifyTotp("Delete '" + obj.Name + "' from Active Directory", "DeleteAdsObject");
                if (otpUser == null)
                {
                    MessageBox.Show(Lang.T("Verification failed — deletion cancelled."), Lang.T("Access Denied"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    LdapService.DeleteAdObject(obj.DistinguishedName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Lang.T("Delete failed:") + " " + ex.Message, Lang.T("Error"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AuditService.Log("DeleteADObject", "DN=" + obj.DistinguishedName,
                        $"Name={obj.Name}; Class={obj.ObjectClass}; Error={ex.Message}", false);
                    return;
                }

                var sel = lsvObjects.SelectedItems[0];
                lsvObjects.Items.Remove(sel);

                foreach (var list in addsScanCache.Values)
                    list?.RemoveAll(o => o.DistinguishedName == obj.DistinguishedName);

                string deleteDetail = $"Name={obj.Name}; Class={obj.ObjectClass}; DN={obj.DistinguishedName}";
                if (!string.IsNullOrEmpty(otpUser)) deleteDetail += "; AuthUser=" + otpUser;
                AuditService.Log("DeleteADObject", "DN=" + obj.DistinguishedName, deleteDetail, true);
            }

            void MnuAdds_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
            {
                // Recomputed each time the menu opens, so item states always follow the current
                // object and container selection.
                bool hasSelection = lsvObjects.SelectedItems.Count > 0
                    && lsvObjects.SelectedItems[0].Tag is LdapService.PkiAddsObject;
                string containerTag = lsvContainers.SelectedItems.Count > 0
                    ? lsvContainers.SelectedItems[0].Tag?.ToString() ?? "" : "";
                // In the "OID" container the accept and undo items and the separator are hidden;
                // Delete remains.
                bool isOidContainer = string.Equals(containerTag, "OID", StringComparison.OrdinalIgnoreCase);
                mnuAddsAcceptRisk.Visible   = !isOidContainer;
                mnuAddsUndoAccept.Visible   = !isOidContainer;
                mnuAddsDeleteSep.Visible    = !isOidContainer;
                mnuAddsAcceptRisk.Enabled   = hasSelection && !isOidContainer;
                mnuAddsUndoAccept.Enabled   = hasSelection && !isOidContainer;
                // Delete needs a real directory object: one with a DN, not a placeholder name,
                // with a class that is neither empty nor "advisory", and, for a cACertificate,
                // with RawData present. In OID only objects with Status "Orphan" or "Orphaned"
                // qualify, so a "Valid" OID entry leaves Delete disabled.
                mnuAddsDelete.Enabled = hasSelection
                    && lsvObjects.SelectedItems[0].Tag is LdapService.PkiAddsObject dObj
                    && !string.IsNullOrEmpty(dObj.DistinguishedName)
                    && !(dObj.Name == "(empty)" || dObj.Name == "(none)" || dObj.Name == "Error" || dObj.Name == "Advisory")
                    && dObj.ObjectClass != "" && dObj.ObjectClass != "advisory"
                    && (dObj.ObjectClass != "cACertificate" || dObj.RawData != null)
                    && (!isOidContainer || dObj.Status == "Orphan" || dObj.Status == "Orphaned");
            }

            async void BtnScanAdds_Click(object? sender, EventArgs e)
            {
                // The button is disabled while a scan runs so two scans cannot overlap. The
                // finally block below turns it back on even when the scan throws.
                btnScanAdds.Enabled = false;
                lblAddsStatus.Text = "Scanning ADDS...";
                lblAddsStatus.ForeColor = Color.FromArgb(80, 80, 80);
                // DoEvents lets the "Scanning" text paint before the scan starts.
                Application.DoEvents();
                try
                {
                    // The containers are scanned by the ADDS page's own scan (LdapService.ScanPkiContainer
                    // for each container name), which marks each object's status and risk.
                    addsScanCache = await Task.Run(() =>
                        new AddsTabScope { pkiContainers = pkiContainers.Select(e => e.Split('|')[0]).ToArray() }.ScanAllContainers());

                    // Set right after the cache is replaced, so AddsShowPanel stops reporting "Run
                    // Scan ADDS first".
                    addsScanDone = true;
                    // Identities of closed root CAs are collected from both the "RootCA" and "CAs"
                    // results. The archive service is called only when at least one was found.
                    var archivedCas = new List<(string CommonName, string CertificateSerialNumber)>();
                    if (addsScanCache.TryGetValue("RootCA", out var rootObjects) && rootObjects != null)
                        archivedCas.AddRange(ArchiveService.GetClosedRootCaIdentities(rootObjects));
                    if (addsScanCache.TryGetValue("CAs", out var caObjects) && caObjects != null)
                        archivedCas.AddRange(ArchiveService.GetClosedRootCaIdentities(caObjects));
                    if (archivedCas.Count > 0)
                        CertificateLifecycleArchiveService.RecordClosedRootCAs(archivedCas);
                    // Published certificates are recorded from the whole cache on every successful
                    // scan.
                    CertificateLifecycleArchiveService.RecordPublishedCertificates(ArchiveService.GetPublishedCertIdentitiesFromAds(addsScanCache));

                    // Show the currently selected container immediately
                    if (lsvContainers.SelectedItems.Count > 0)
                        AddsShowPanel(lsvContainers.SelectedItems[0].Tag?.ToString() ?? "");
                }
                finally { btnScanAdds.Enabled = true; }
            }
        }

        // ---- Certificate archive search ----
        private void WireArchiveSearch(ListView lvArch2, TextBox txtActor2, DateTimePicker dtpFrom2, DateTimePicker dtpTo2,
            Label lblArchStatus2, Control detail, Button btnSearch2, Button btnClear2,
            ToolStripItem mnuCopyRow2, ToolStripItem mnuUndo2)
        {
            // Makes sure only the first time the detail control becomes visible triggers a load;
            // later searches run only from the Search button.
            bool _arch2Shown = false;

            void LoadArchive2()
            {
                string actor = txtActor2.Text.Trim();
                // Each bound applies only when its picker is checked, and only the date part is
                // used. Leaving both unchecked searches without a date range.
                DateTime? from = dtpFrom2.Checked ? dtpFrom2.Value.Date : null;
                DateTime? to   = dtpTo2.Checked   ? dtpTo2.Value.Date   : null;
                var rows = AuditService.SearchCertArchive(actor, from, to, 2000);
                // The ten sub-items must follow the list's column order, since the double-click
                // copy and the undo summary pair sub-items with columns by index.
                lvArch2.BeginUpdate();
                lvArch2.Items.Clear();
                foreach (var row in rows)
                {
                    var item = new ListViewItem(row.ArchivedAt);
                    item.SubItems.Add(row.ArchivedBy);
                    item.SubItems.Add(row.CommonName);
                    item.SubItems.Add(row.SerialNumber);
                    item.SubItems.Add(row.ChangeManagementValue);
                    item.SubItems.Add(row.CaName);
                    item.SubItems.Add(row.TemplateName);
                    item.SubItems.Add(row.RequesterName);
                    item.SubItems.Add(row.RevocationReason);
                    item.SubItems.Add(row.RequestId);
                    item.Tag = row;
                    lvArch2.Items.Add(item);
                }
                lvArch2.EndUpdate();
                // Singular for exactly one row, otherwise "N records", including "0 records".
                lblArchStatus2.Text = rows.Count == 1 ? "1 record" : $"{rows.Count} records";
            }

            lvArch2.DoubleClick += (_, _) =>
            {
                if (lvArch2.SelectedItems.Count == 0 || lvArch2.FocusedItem == null) return;
                Point pt = lvArch2.PointToClient(Cursor.Position);
                // The clicked column is found by adding up column widths from the left. With
                // widths 120, 100 and 200 and the pointer at X 250, column 2 matches, covering 220
                // to 420. A point past the last column keeps 0 and copies the first cell.
                int col = 0;
                for (int c = 0; c < lvArch2.Columns.Count; c++)
                {
                    int left = 0;
                    for (int k = 0; k < c; k++)
                        left += lvArch2.Columns[k].Width;
                    if (pt.X >= left && pt.X < left + lvArch2.Columns[c].Width)
                    {
                        col = c;
                        break;
                    }
                }
                var item = lvArch2.SelectedItems[0];
                // A row with fewer sub-items than the found column index copies nothing, as do
                // empty cells.
                string text = col < item.SubItems.Count ? item.SubItems[col].Text : "";
                if (!string.IsNullOrEmpty(text))
                    TryCopyToClipboard(text, false);
            };

            // Copies the whole selected row as tab-separated text, so it pastes into spreadsheet
            // cells.
            mnuCopyRow2.Click += (_, _) =>
            {
                if (lvArch2.SelectedItems.Count == 0) return;
                var item = lvArch2.SelectedItems[0];
                TryCopyToClipboard(string.Join("\t", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)), false);
            };

            // Nothing is restored here. After verification the handler audits the request and
            // shows the record's fields, to be re-issued or re-published by hand.
            mnuUndo2.Click += (_, _) =>
            {
                if (lvArch2.SelectedItems.Count == 0) return;
                var item = lvArch2.SelectedItems[0];
                string? otpUser = VerifyTotp("Undo archive deletion", "UndoArchiveDeletion");
                if (otpUser == null)
                {
                    MessageBox.Show(Lang.T("Verification failed — undo not authorized."), Lang.T("Access Denied"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Sub-items are paired with column titles by index, as "Column: value" for the
                // message and "Column=value" for the audit detail. Any sub-item beyond the last
                // column is written as a bare value.
                string summary = string.Join("\n", item.SubItems.Cast<ListViewItem.ListViewSubItem>()
                    .Select((s, i) => i < lvArch2.Columns.Count ? lvArch2.Columns[i].Text + ": " + s.Text : s.Text));
                string auditDetail = string.Join("; ", item.SubItems.Cast<ListViewItem.ListViewSubItem>()
                    .Select((s, i) => i < lvArch2.Columns.Count ? lvArch2.Columns[i].Text + "=" + s.Text : s.Text));
                if (!string.IsNullOrEmpty(otpUser)) auditDetail += "; AuthUser=" + otpUser;
                // The audit target is the row's first column, the archive time.
                AuditService.Log("UndoArchiveDeletion", item.Text, auditDetail, true);
                MessageBox.Show("The following archived record was selected for undo:\n\n" + summary +
                    "\n\nTo restore this record, re-issue or re-publish using the details above.",
                    "Undo Archive Deletion", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            btnSearch2.Click += (_, _) => LoadArchive2();

            // Clearing resets the filters and empties the list without querying again. The next
            // Search then runs without any filter.
            btnClear2.Click += (_, _) =>
            {
                txtActor2.Clear();
                dtpFrom2.Checked = false;
                dtpTo2.Checked = false;
                lvArch2.Items.Clear();
                lblArchStatus2.Text = "";
            };

            // The archive is queried lazily on the first show, so the tab's construction does not
            // wait on the search.
            detail.VisibleChanged += (_, _) =>
            {
                if (detail.Visible && !_arch2Shown)
                {
                    _arch2Shown = true;
                    LoadArchive2();
                }
            };
        }
    }

    public partial class MainForm
    {
    }
    public partial class MainForm
    {
        private TabPage addsTab;

        /// <summary>Accepted-risk key of an ADDS object: its DN, or class and name when it has none.</summary>
        private static string AddsObjectKey(LdapService.PkiAddsObject o) =>
            string.IsNullOrEmpty(o.DistinguishedName) ? o.ObjectClass + "|" + o.Name : o.DistinguishedName;

        /// <summary>Clicking a column header fits that column to its content.</summary>
        private void Lv_AutoSize(object? sender, ColumnClickEventArgs e)
        {
            // Senders that are not a ListView are ignored. ColumnContent sizes the column to its
            // widest item text.
            if (sender is ListView lv) lv.AutoResizeColumn(e.Column, ColumnHeaderAutoResizeStyle.ColumnContent);
        }
    }
}
