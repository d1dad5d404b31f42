/*
 * Handles copying, editing and resizing in the inventory view's IIS tree and certificate detail
 * flyout. GetNodeCopyText turns a tree node's label into the text to copy. InventoryViewState
 * holds the view's controls and per-server state. Its handlers read those fields and send
 * clipboard writes to owner.TryCopyToClipboard and value edits to owner.DoCommitMscepChangeAsync.
 * The handlers dereference owner and the controls without null checks, so those fields must be
 * assigned before the handlers are wired.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using Lordalin.Models;
using Lordalin.Services;


namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Text copied from an IIS/config tree node: leaf nodes read "name:  value" or
        /// name = "value" and give the value; any other node gives its whole text.
        /// </summary>
        internal static string GetNodeCopyText(string text)
        {
            // The ":  " separator is checked first, and only its first occurrence counts. For
            // example, "Port:  443" has the separator at index 4, so the copy starts at index 7
            // and gives "443".
            int i = text.IndexOf(":  ", StringComparison.Ordinal);
            if (i >= 0) return text.Substring(i + 3).Trim();
            // For example, applicationPool = "Default" gives Default once the surrounding quotes
            // are trimmed.
            i = text.IndexOf(" = ", StringComparison.Ordinal);
            if (i >= 0) return text.Substring(i + 3).Trim().Trim('"');
            // A label with neither separator, such as a section heading, is copied unchanged.
            return text;
        }

        // ================================================================
        // CERTIFICATE DETAIL FLYOUT  — right-side slide-in panel
        // ================================================================
        private sealed partial class InventoryViewState
        {
            /// <summary>
            /// activeIisServer is the server passed with every committed edit. miEditValue is shown
            /// or hidden only by IisMenuOpening.
            /// </summary>
            public TreeView treeIis; public ToolStripMenuItem miEditValue; public string activeIisServer;
            /// <summary>
            /// _flyGripX0 and _flyGripW0 hold the cursor's screen X and the flyout width captured
            /// on mouse down, and FlyGripMouseMove measures the drag from them.
            /// </summary>
            public ListView lstCertDetailFields; public ToolStripMenuItem mnuCertDetailCopyVal; public ToolStripMenuItem mnuCertDetailCopyRow; public int _flyGripX0; public int _flyGripW0; public Panel pnlCertDetailFlyout; public Panel pnlCertContent; public Label lblMultiRole; public Panel pnlOverviewSummary; public Label lblOverviewScore; public Label lblOverviewCounts; public Panel pnlOverviewCards; public Dictionary<string, (string val, Color accent, string descHtml, bool isGood, string actionHtml, Color rowBg, Color rowFore, (bool isBadge, string badgeText) prereq)> overviewLabelCache; public Dictionary<string, Panel> overviewCardsCache; public Label lblCollectionStatus; public string role; public bool regSplitReady; public SplitContainer regSplit; public Button btnRegFlyClose; public Label lblRegFlyTitle; public Panel pnlRegFlyout; public Panel pnlRegFlySep;
            public string inlineRegRole; public FlowLayoutPanel pnlRegFlyBody; public DataGridView dgvRegValues; public TreeView tvRegKeys; public ToolStripMenuItem miRegCopyName; public ToolStripMenuItem miRegCopyValue; public ToolStripMenuItem miRegEdit; public ToolStripSeparator miRegEditSep; public RichTextBox rtbRegPath; public bool cfgSplitReady;
            public SplitContainer cfgSplit; public Panel pnlCfgFiles; public RichTextBox rtfCfgContent; public Label lblCfgTitle; public Panel scrollGpo; public HashSet<string> gpoFetchNoResult; public HashSet<string> gpoFetchPending; public Button btnSubOverview; public Button btnSubConfig;
            public Button btnSubCerts;
            public Button btnSubRsat;
            public Button btnSubReg;
            public Button btnSubCfg;
            public Button btnSubGpo;
            public Button activeSubNavBtn;
            public Panel pnlServerOverview; public Panel pnlRsatContent; public Panel pnlInlineReg; public Panel pnlInlineCfg; public Panel pnlServerGpo; public string activeServer; public string overviewLoadedFor; public string iisLoadedFor; public string certsLoadedFor; public string rsatLoadedFor; public string regLoadedFor; public string cfgLoadedFor; public string gpoLoadedFor; public Label lblRsatStatus; public ListView lvRsat; public Label lblFlyoutHdr; public Label lblFlyoutPath; public Panel pnlFileFlyout; public Panel pnlFileSep; public ListView lvFiles; public Dictionary<string, Button> serverLastSubBtn; public Panel activeServerBtn; public FlowLayoutPanel pnlSubNavBar; public Panel pnlSubNavSep; public bool isIisRole; public Label lblIisStatus; public Panel pnlServerNav; public Label lblCertDetailTitle; public ListView lvCerts; public ToolStripMenuItem miDeleteCert; public Label lblCertsStatus; public bool navBuilt;
            public Panel detail;
            /// <summary>
            /// The form whose clipboard and commit helpers every handler below calls.
            /// </summary>
            public MainForm owner;
            internal void CopyIisNodeText(object a, System.EventArgs b) { if (treeIis.SelectedNode != null) owner.TryCopyToClipboard(MainForm.GetNodeCopyText(treeIis.SelectedNode.Text), false); }
            /// <summary>
            /// Parents are walked upward and each text is inserted at the front, so the path reads
            /// from the root down, for example "Default Web Site &gt; CertSrv &gt; leaf". Full node
            /// texts are used, not GetNodeCopyText.
            /// </summary>
            internal void CopyIisNodePath(object a, System.EventArgs b) { if (treeIis.SelectedNode == null) return; var parts = new System.Collections.Generic.List<string>(); for (TreeNode nd = treeIis.SelectedNode; nd != null; nd = nd.Parent) parts.Insert(0, nd.Text); owner.TryCopyToClipboard(string.Join(" > ", parts), false); }
            internal void ExpandIisTree(object a, System.EventArgs b) { treeIis.ExpandAll(); }
            /// <summary>
            /// The edit item is visible only when the node's Tag is a tuple of exactly three
            /// strings. A null Tag, a two-element tuple or a non-string element hides it.
            /// </summary>
            internal void IisMenuOpening(object a, System.ComponentModel.CancelEventArgs b) { var t = treeIis.SelectedNode?.Tag as System.Runtime.CompilerServices.ITuple; miEditValue.Visible = t != null && t.Length == 3 && t[0] is string && t[1] is string && t[2] is string; }
            /// <summary>
            /// The same three-string check is repeated here, so a double-click cannot commit a node
            /// that the menu would not offer. The elements are passed in order as st, key and old
            /// value.
            /// </summary>
            internal void CommitIisNodeEdit(System.Windows.Forms.TreeNode node) { var t = node?.Tag as System.Runtime.CompilerServices.ITuple; if (t == null || t.Length != 3) return; if (!(t[0] is string st) || !(t[1] is string key) || !(t[2] is string oldVal)) return; owner.DoCommitMscepChangeAsync(activeIisServer, st, key, oldVal, treeIis, node); }
            internal void EditIisValueClick(object a, System.EventArgs b) { CommitIisNodeEdit(treeIis.SelectedNode); }
            internal void IisNodeDoubleClick(object a, System.Windows.Forms.TreeNodeMouseClickEventArgs e) { CommitIisNodeEdit(e.Node); }
            /// <summary>
            /// Ctrl+C copies the same text as the menu's copy item and marks the key as handled.
            /// </summary>
            internal void IisTreeKeyDown(object a, System.Windows.Forms.KeyEventArgs e) { if (e.Control && e.KeyCode == System.Windows.Forms.Keys.C && treeIis.SelectedNode != null) { owner.TryCopyToClipboard(MainForm.GetNodeCopyText(treeIis.SelectedNode.Text), false); e.Handled = true; } }
            /// <summary>
            /// Both copy items are enabled only when the selected row has a value column, that is,
            /// at least two subitems.
            /// </summary>
            internal void CertDetailMenuOpening(object a, System.ComponentModel.CancelEventArgs b) { var has = lstCertDetailFields.SelectedItems.Count > 0 && lstCertDetailFields.SelectedItems[0].SubItems.Count > 1; mnuCertDetailCopyVal.Enabled = has; mnuCertDetailCopyRow.Enabled = has; }
            internal void CopyCertDetailValue(object a, System.EventArgs b) { if (lstCertDetailFields.SelectedItems.Count > 0) owner.TryCopyToClipboard(lstCertDetailFields.SelectedItems[0].SubItems[1].Text, false); }
            /// <summary>
            /// The field name and value are joined with a tab, so a paste into a spreadsheet fills
            /// two cells.
            /// </summary>
            internal void CopyCertDetailRow(object a, System.EventArgs b) { if (lstCertDetailFields.SelectedItems.Count > 0) { var li = lstCertDetailFields.SelectedItems[0]; owner.TryCopyToClipboard($"{li.Text}\t{li.SubItems[1].Text}", false); } }
            /// <summary>
            /// Only a left-button press starts a resize.
            /// </summary>
            internal void FlyGripMouseDown(object a, System.Windows.Forms.MouseEventArgs e) { if (e.Button != System.Windows.Forms.MouseButtons.Left) return; _flyGripX0 = System.Windows.Forms.Cursor.Position.X; _flyGripW0 = pnlCertDetailFlyout.Width; }
            /// <summary>
            /// The flyout is anchored to the right, so dragging left widens it. Starting at width
            /// 400 and X 1000, moving to X 900 gives 500. The width is clamped between 300 and the
            /// parent width minus 120, and Left is recomputed to keep the right edge flush.
            /// </summary>
            internal void FlyGripMouseMove(object a, System.Windows.Forms.MouseEventArgs e) { if (e.Button != System.Windows.Forms.MouseButtons.Left) return; var parent = pnlCertDetailFlyout.Parent; if (parent == null) return; int newW = Math.Max(300, Math.Min(parent.ClientSize.Width - 120, _flyGripW0 + (_flyGripX0 - System.Windows.Forms.Cursor.Position.X))); pnlCertDetailFlyout.Width = newW; pnlCertDetailFlyout.Left = parent.ClientSize.Width - newW; }
            internal void CloseCertDetailFlyout(object a, System.EventArgs b) { pnlCertDetailFlyout.Visible = false; }
            /// <summary>
            /// On resize, a visible flyout keeps its width but is re-pinned to the right edge and
            /// stretched to the content panel's full height.
            /// </summary>
            internal void CertContentResize(object a, System.EventArgs b) { if (pnlCertDetailFlyout.Visible) pnlCertDetailFlyout.SetBounds(pnlCertContent.ClientSize.Width - pnlCertDetailFlyout.Width, 0, pnlCertDetailFlyout.Width, pnlCertContent.ClientSize.Height); }
            /// <summary>
            /// Keeps the multi-role label 14 pixels from the summary panel's top and right edges
            /// whenever the panel lays out.
            /// </summary>
            internal void OverviewSummaryLayout(object a, System.Windows.Forms.LayoutEventArgs b) { if (lblMultiRole.Visible) lblMultiRole.Location = new Point(pnlOverviewSummary.ClientSize.Width - lblMultiRole.Width - 14, 14); }
        }
    }
}
