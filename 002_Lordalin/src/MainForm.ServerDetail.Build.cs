/*
 * Builds one role's server-detail pane: it creates every control, wires their event handlers,
 * resets the pane's per-server state and registers the pane in the owning form's
 * _serverDetailViews under the role. Seven content views (overview, IIS tree, orphaned keys, RSAT
 * tools, registry, configs, GPO) are Fill-docked into one panel, and each sub-nav button reaches
 * its view through SelectServerSubTab with a key string. Handlers read this pane's fields when
 * they fire, not when they are attached, so fields assigned later in BuildServerDetail are in
 * place before any click. Most containers add their Fill control first and edge-docked controls
 * after, because WinForms docks the last-added control outermost.
 */
using System.DirectoryServices;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Linq;
using Lordalin.Models;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class InventoryViewState
    {
        /// <summary>
        /// Builds the whole server-detail area for one role: sidebar nav, sub-nav buttons and one
        /// content panel per sub-tab, all stacked in a single fill panel and switched by
        /// visibility. Controls are created once here and kept in this pane's fields, so the
        /// lambdas below and the sub-page loaders reach the same controls.
        /// </summary>
        internal void BuildServerDetail(Panel detail, string role)
        {
            // Stores the host panel and role, then registers this pane under the role. The
            // dictionary indexer replaces any earlier pane for the same role rather than throwing
            // on a duplicate key.
            this.detail = detail;
            this.role   = role;
            owner._serverDetailViews[role] = this;
            // Server detail left sidebar nav
            pnlServerNav = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = ClrBtnBlue };
            // This 2 px strip is added to detail between pnlIisFill and pnlServerNav, so it docks
            // just right of the 200 px sidebar and draws the border between nav and content.
            var pnlNavSep = new Panel { Dock = DockStyle.Left, Width = 2, BackColor = Color.FromArgb(200, 210, 230) };

            // IIS config status strip
            lblIisStatus = new Label
            {
                Dock      = DockStyle.Bottom,
                Height    = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 100, 120),
                BackColor = Color.FromArgb(240, 242, 248),
                Padding   = new Padding(10, 0, 0, 0),
                Text      = "Select a server to inspect its IIS configuration."
            };
            // Filler panel hosting the sub-tab content
            var pnlIisFill = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            // The IIS configuration tree is one of the stacked Fill views. Unlike the other views
            // it is not created hidden. Its node Tags are either IisTreeTag objects or plain
            // strings, and the handlers below branch on which one they get.
            treeIis = new TreeView
            {
                Dock           = DockStyle.Fill,
                BackColor      = ClrBackground,
                ForeColor      = Color.FromArgb(30, 30, 55),
                Font           = new Font("Segoe UI", 9f),
                BorderStyle    = BorderStyle.None,
                ShowLines      = true,
                ShowPlusMinus  = true,
                ShowRootLines  = true,
                HideSelection  = false,
                Indent         = 18,
                ItemHeight     = 20,
            };
            // Empty means no server's IIS configuration is shown yet.
            activeIisServer = "";

            // The tree's context menu offers copy value, copy path, edit and expand all. It always
            // acts on treeIis.SelectedNode, never on a node passed in by the event.
            var iisCtx = new ContextMenuStrip();
            var miCopyValue = new ToolStripMenuItem("Copy value");
            var miCopyPath  = new ToolStripMenuItem("Copy full path");
            // Kept in a field because the Opening handler shows or hides it for each selection.
            // The bold font marks it as the same action a double-click runs.
            miEditValue = new ToolStripMenuItem("✎  Edit Value…");
            miEditValue.Font = new Font(miEditValue.Font, FontStyle.Bold);
            miCopyValue.Click += (_, _) =>
            {
                // The as cast yields null for string-tagged or untagged nodes, and the Value check
                // then skips the clipboard call, so such nodes copy nothing.
                var id = treeIis.SelectedNode?.Tag as IisTreeTag;
                if (id?.Value is not null) Clipboard.SetText(id.Value);
            };
            miCopyPath.Click += (_, _) =>
            {
                var id = treeIis.SelectedNode?.Tag as IisTreeTag;
                // The path is built by string interpolation, so a null member renders as nothing.
                // A tag with Category "A", SectionName "B" and a null PropertyName copies "A/B/",
                // with a trailing slash.
                if (id is not null) Clipboard.SetText($"{id.Category}/{id.SectionName}/{id.PropertyName}");
            };
            var miExpandAll = new ToolStripMenuItem("Expand all");
            miExpandAll.Click += (_, _) => treeIis.ExpandAll();
            iisCtx.Items.Add(miCopyValue);
            iisCtx.Items.Add(miCopyPath);
            iisCtx.Items.Add(new ToolStripSeparator());
            iisCtx.Items.Add(miEditValue);
            iisCtx.Items.Add(new ToolStripSeparator());
            iisCtx.Items.Add(miExpandAll);
            // Enabled and visible states are recomputed from the current selection each time the
            // menu opens, so no handler elsewhere has to keep them in step.
            iisCtx.Opening += (_, _) =>
            {
                var id = treeIis.SelectedNode?.Tag as IisTreeTag;
                bool hasValue = id?.Value is not null;
                miCopyValue.Enabled = hasValue;
                miCopyPath.Enabled  = id is not null;
                // Edit is offered only for a restricted, non-default property that has a name and
                // a value. The double-click handler and the AfterSelect status line test the same
                // restricted/non-default/named rule.
                miEditValue!.Visible = hasValue && id!.IsRestricted && !id.IsDefault && id.PropertyName is not null;
            };
            // The Opening handler hides this item unless a qualifying IisTreeTag is selected, so a
            // click only arrives when such a tag is present.
            miEditValue.Click += (_, _) => OpenIisEditDialog((treeIis.SelectedNode?.Tag as IisTreeTag)!);
            treeIis.NodeMouseDoubleClick += (_, e) =>
            {
                // Applies the same restricted, non-default, named test as the Edit menu item, but
                // without the menu's requirement that Value be non-null.
                if (e.Node?.Tag is IisTreeTag id && id.IsRestricted && !id.IsDefault && id.PropertyName is not null)
                    OpenIisEditDialog(id);
            };
            treeIis.ContextMenuStrip = iisCtx;
            // Ctrl+C copies the selected property's value, the same as "Copy value". Nodes without
            // an IisTreeTag or without a Value copy nothing.
            treeIis.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.C && e.Control)
                {
                    var id = treeIis.SelectedNode?.Tag as IisTreeTag;
                    if (id?.Value is not null) Clipboard.SetText(id.Value);
                }
            };

            // Files flyout panel (right side of IIS Config tab)
            lvFiles = new ListView
            {
                Dock        = DockStyle.Fill,
                View        = View.Details,
                FullRowSelect = true,
                GridLines   = false,
                BorderStyle = BorderStyle.None,
                Font        = new Font("Segoe UI", 8.5f),
                BackColor   = Color.FromArgb(248, 250, 254),
                ForeColor   = Color.FromArgb(30, 30, 55),
            };
            // Size is right-aligned so numeric sizes line up. The three widths add up to 392 of
            // the 400 px flyout.
            lvFiles.Columns.Add("Name",     190);
            lvFiles.Columns.Add("Size",      72, HorizontalAlignment.Right);
            lvFiles.Columns.Add("Modified", 130);
            lblFlyoutPath = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 40,
                Font      = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(80, 100, 140),
                BackColor = Color.FromArgb(232, 237, 248),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(10, 0, 4, 0),
                AutoEllipsis = true,
            };
            lblFlyoutHdr = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 28,
                Text      = "  FILES",
                Font      = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 130, 180),
                BackColor = Color.FromArgb(220, 228, 245),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            // The files flyout and its separator start hidden. The list is added first and fills,
            // and the two Top labels are added after it. Because lblFlyoutHdr is added last it
            // docks outermost, so the "FILES" header sits above the path label.
            pnlFileFlyout = new Panel
            {
                Dock    = DockStyle.Right,
                Width   = 400,
                BackColor = Color.FromArgb(248, 250, 254),
                Visible = false,
            };
            pnlFileFlyout.Controls.Add(lvFiles);
            pnlFileFlyout.Controls.Add(lblFlyoutPath);
            pnlFileFlyout.Controls.Add(lblFlyoutHdr);
            // The 1 px divider between the IIS view and the files flyout. It is hidden together
            // with the flyout.
            pnlFileSep = new Panel
            {
                Dock    = DockStyle.Right,
                Width   = 1,
                BackColor = Color.FromArgb(200, 210, 230),
                Visible = false,
            };

            // ── Certs tab content panel ──────────────────────────────────────────
            lvCerts = null!;
            // Both fields get their real controls further down in this method. The grip and
            // close-button lambdas read them only when events fire, which is after this method has
            // finished.
            pnlCertContent = null!;
            // Cert detail flyout (right sidebar)
            var pnlCertFlyBtnPanel = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(220, 228, 245) };
            // The close button sits at the left of the flyout's 40 px header strip. The title
            // label starts at x=42, just past the button's right edge at 34.
            var btnCertFlyClose    = new Button
            {
                Text      = "✕",
                Location  = new Point(6, 6),
                Size      = new Size(28, 28),
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(80, 80, 100),
                BackColor = Color.Transparent,
                Cursor    = Cursors.Hand,
            };
            btnCertFlyClose.FlatAppearance.BorderSize = 0;
            // The Delete button starts at x=450, which puts its right edge at 522 inside the
            // initial 530 px flyout. Its Top|Right anchor keeps that 8 px gap when the flyout is
            // resized.
            var btnCertDelete = new Button
            {
                Text      = "  Delete",
                Location  = new Point(450, 6),
                Size      = new Size(72, 28),
                Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(180, 40, 40),
                Cursor    = Cursors.Hand,
            };
            // With the border removed, the three shades of red give hover and press feedback on
            // the flat button.
            btnCertDelete.FlatAppearance.BorderSize         = 0;
            btnCertDelete.FlatAppearance.MouseOverBackColor = Color.FromArgb(210, 50,  50);
            btnCertDelete.FlatAppearance.MouseDownBackColor = Color.FromArgb(150, 25,  25);
            // The title runs from x=42 for 400 px. At the initial width it ends just short of the
            // Delete button at 450.
            lblCertDetailTitle = new Label
            {
                AutoSize  = false,
                Location  = new Point(42, 0),
                Size      = new Size(400, 40),
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120),
                TextAlign = ContentAlignment.MiddleLeft,
                Text      = "Certificate Details",
            };
            pnlCertFlyBtnPanel.Controls.AddRange(new Control[] { btnCertFlyClose, lblCertDetailTitle, btnCertDelete });

            // A two-column Field/Value list that fills the area below the header. Scrollable lets
            // long values such as the 500 px Value column scroll sideways.
            lstCertDetailFields = new ListView
            {
                Dock        = DockStyle.Fill,
                View        = View.Details,
                FullRowSelect = true,
                GridLines   = false,
                BorderStyle = BorderStyle.None,
                Font        = new Font("Segoe UI", 8.5f),
                BackColor   = Color.White,
                ForeColor   = Color.FromArgb(30, 30, 55),
                Scrollable  = true,
            };
            lstCertDetailFields.Columns.Add("Field", 150);
            lstCertDetailFields.Columns.Add("Value", 500);
            var certDetailCtx   = new ContextMenuStrip();
            mnuCertDetailCopyVal = new ToolStripMenuItem("Copy value");
            mnuCertDetailCopyRow = new ToolStripMenuItem("Copy row");
            certDetailCtx.Items.AddRange(new ToolStripItem[] { mnuCertDetailCopyVal, mnuCertDetailCopyRow });
            // Both copy items are enabled only while a row is selected. The click handlers check
            // the selection again as well.
            certDetailCtx.Opening += (_, _) =>
            {
                bool hasSel          = lstCertDetailFields.SelectedItems.Count > 0;
                mnuCertDetailCopyVal.Enabled = hasSel;
                mnuCertDetailCopyRow.Enabled = hasSel;
            };
            // Copies SubItems[1], the Value column, of the first selected row. It relies on every
            // row having been added with a value subitem.
            mnuCertDetailCopyVal.Click += (_, _) =>
            {
                if (lstCertDetailFields.SelectedItems.Count > 0)
                    Clipboard.SetText(lstCertDetailFields.SelectedItems[0].SubItems[1].Text);
            };
            mnuCertDetailCopyRow.Click += (_, _) =>
            {
                if (lstCertDetailFields.SelectedItems.Count > 0)
                {
                    var si = lstCertDetailFields.SelectedItems[0];
                    // Copies the row as "Field: Value", for example "Name: Value" when Text is
                    // "Name" and the value subitem is "Value".
                    Clipboard.SetText($"{si.Text}: {si.SubItems[1].Text}");
                }
            };
            lstCertDetailFields.ContextMenuStrip = certDetailCtx;

            // The detail flyout is not docked. Its Width and Location are set by hand, both by the
            // grip drag and by pnlCertContent's SizeChanged handler, so its right edge can be
            // pinned to the content panel's right edge.
            pnlCertDetailFlyout = new Panel
            {
                Width     = 530,
                BackColor = Color.White,
                Visible   = false,
            };

            // A 6 px drag handle on the flyout's left edge. Dragging it left widens the flyout and
            // dragging it right narrows it.
            var pnlCertGrip = new Panel
            {
                Dock      = DockStyle.Left,
                Width     = 6,
                BackColor = Color.FromArgb(200, 210, 230),
                Cursor    = Cursors.SizeWE,
            };
            // Clears the drag origin so no stale left and width values remain from an earlier
            // build.
            _flyGripX0 = 0; _flyGripW0 = 0;
            // Records the starting state in screen coordinates from Cursor.Position rather than
            // grip-relative e.X. The grip moves with the flyout while dragging, so grip-relative
            // positions would shift under the mouse.
            pnlCertGrip.MouseDown += (s, e) =>
            {
                _flyDragging = true;
                _flyDragX0   = Cursor.Position.X;
                _flyGripX0   = pnlCertDetailFlyout.Left;
                _flyGripW0   = pnlCertDetailFlyout.Width;
            };
            pnlCertGrip.MouseMove += (s, e) =>
            {
                if (!_flyDragging) return;
                // dx is positive when the mouse moves left. The width is clamped between 300 and
                // (content width - 120), and Left is moved so the right edge stays fixed. Example:
                // start width 530 at Left 400, content 1000 wide, drag 50 px left. Then dx=50,
                // newW=580 (the cap is 880), and the new Left is 400+530-580 = 350, so the right
                // edge stays at 930. When the content is narrower than 420, Max makes the width
                // 300.
                int dx  = _flyDragX0 - Cursor.Position.X;
                int newW = Math.Max(300, Math.Min(pnlCertContent.Width - 120, _flyGripW0 + dx));
                pnlCertDetailFlyout.Width    = newW;
                pnlCertDetailFlyout.Location = new Point(_flyGripX0 + _flyGripW0 - newW, 0);
            };
            // The list is added first and fills, the header panel docks Top, and the grip is added
            // last so it docks Left outermost. That gives the grip the full flyout height with the
            // header to its right.
            pnlCertDetailFlyout.Controls.Add(lstCertDetailFields);
            pnlCertDetailFlyout.Controls.Add(pnlCertFlyBtnPanel);
            pnlCertDetailFlyout.Controls.Add(pnlCertGrip);

            // Hides the detail flyout and puts focus back on the certificate list.
            btnCertFlyClose.Click += (_, _) =>
            {
                pnlCertDetailFlyout.Visible = false;
                lvCerts.Focus();
            };

            // The orphaned-key list is the Fill view of pnlCertContent. HideSelection=false keeps
            // the selected row highlighted while focus is in the flyout.
            lvCerts = new ListView
            {
                Dock        = DockStyle.Fill,
                View        = View.Details,
                FullRowSelect = true,
                GridLines   = false,
                BorderStyle = BorderStyle.None,
                Font        = new Font("Segoe UI", 8.5f),
                BackColor   = ClrBackground,
                ForeColor   = Color.FromArgb(30, 30, 55),
                HideSelection = false,
            };
            lvCerts.Columns.Add("Type",       56);
            lvCerts.Columns.Add("Key File",   260);
            lvCerts.Columns.Add("Size",       70);
            lvCerts.Columns.Add("Last Write", 90);
            lvCerts.Columns.Add("Age (days)", 80);

            // The bottom status strip. Its text is replaced once the key scan has run.
            lblCertsStatus = new Label
            {
                Dock      = DockStyle.Bottom,
                Height    = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 100, 120),
                BackColor = Color.FromArgb(240, 242, 248),
                Padding   = new Padding(10, 0, 0, 0),
                Text      = "Click 'Certificates' to scan for orphaned private key files on this server.",
            };

            // Hidden until the orphaned-keys sub-tab is selected. The list is added first so it
            // fills, and the status strip docks at the bottom.
            pnlCertContent = new Panel
            {
                Dock    = DockStyle.Fill,
                Visible = false,
            };
            pnlCertContent.Controls.Add(lvCerts);
            pnlCertContent.Controls.Add(lblCertsStatus);
            pnlCertContent.Controls.Add(pnlCertDetailFlyout);
            // While the flyout is visible, any resize of the content panel resets the flyout to
            // min(530, max(300, width-120)) and pins it to the right edge, discarding a width set
            // by dragging. Example: at width 600, maxW is 480, so the flyout becomes 480 wide at
            // x=120. At width 1200 it becomes 530 wide at x=670.
            pnlCertContent.SizeChanged += (_, _) =>
            {
                if (pnlCertDetailFlyout.Visible)
                {
                    int maxW = Math.Max(300, pnlCertContent.Width - 120);
                    pnlCertDetailFlyout.Width    = Math.Min(530, maxW);
                    pnlCertDetailFlyout.Location = new Point(pnlCertContent.Width - pnlCertDetailFlyout.Width, 0);
                }
            };

            // A single left-to-right row of sub-tab buttons that never wraps, hidden until a
            // server is shown. The top padding of 5 places the 28 px buttons inside the 38 px bar.
            pnlSubNavBar = new FlowLayoutPanel
            {
                Dock          = DockStyle.Top,
                Height        = 38,
                BackColor     = Color.FromArgb(225, 232, 248),
                Visible       = false,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents  = false,
                Padding       = new Padding(6, 5, 0, 0),
            };
            // The 1 px line under the sub-nav bar. It is shown and hidden with the bar.
            pnlSubNavSep = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 1,
                BackColor = Color.FromArgb(180, 195, 220),
                Visible   = false,
            };

            // Clears all per-server tab state. No sub-tab button is active, and the remembered
            // last sub-tab per server starts empty. The server-name map is case-insensitive, so
            // "SRV1" and "srv1" share one entry.
            activeSubNavBtn = null;
            serverLastSubBtn    = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
            // Every *LoadedFor marker starts as an empty string, so no sub-page is recorded as
            // loaded for any server.
            overviewLoadedFor   = "";
            iisLoadedFor        = "";
            certsLoadedFor      = "";
            regLoadedFor        = "";
            cfgLoadedFor        = "";
            gpoLoadedFor        = "";
            rsatLoadedFor       = "";
            // Per-server caches keyed case-insensitively. The label cache holds the summary line's
            // score text and colour, counts text, timed-out flag, multi-role text and colours, and
            // a badge pair. The cards cache holds a built cards panel per server.
            overviewLabelCache  = new Dictionary<string, (string score, Color scoreClr, string counts, bool timedOut, string multiText, Color multiFore, Color multiBack, (bool, string) badge)>(StringComparer.OrdinalIgnoreCase);
            overviewCardsCache  = new Dictionary<string, Panel>(StringComparer.OrdinalIgnoreCase);
            // True when the role includes NDES, CEWS or CEPS, as AppSettings.HasAnyRole judges it.
            isIisRole          = AppSettings.HasAnyRole(role, new[] { "NDES", "CEWS", "CEPS" });

            // ── Sub-nav button row ───────────────────────────────────────────
            var cfgLabel = role switch { "CAs" or "CA" or "Issuing CA" or "Root CA" or "Policy CA" or "Enterprise Root CA" => "  CA Config", "OCSP" => "  OCSP Config", "CDP" => "  CDP Info", "DB" => "  DB Config", "HV" => "  Hyper-V Config", _ => "  IIS Config" };
            // The config button's caption comes from the role through an exact, case-sensitive
            // switch: the six CA role names give "CA Config", OCSP, CDP, DB and HV get their own
            // captions, and every other role falls back to "IIS Config". Whatever the caption, the
            // button opens the "iis" sub-tab. The leading spaces pad the left-aligned text.
            btnSubOverview = CreateSubNavButton("  Overview",     94);
            btnSubConfig   = CreateSubNavButton(cfgLabel,        110);
            btnSubCerts = CreateSubNavButton("  Orphaned Keys", 110);
            btnSubRsat  = CreateSubNavButton("  RSAT Tools",    100);
            btnSubReg   = CreateSubNavButton("  Registry",       90);
            // Only the Registry button depends on the role. Every other sub-tab button is created
            // visible.
            btnSubReg.Visible = RoleHasRegistryPaths(role);
            btnSubCfg   = CreateSubNavButton("  Configs",        86);
            btnSubGpo   = CreateSubNavButton("  GPO",            68);
            // The buttons are added in the order they appear left to right in the flow panel.
            pnlSubNavBar.Controls.Add(btnSubOverview);
            pnlSubNavBar.Controls.Add(btnSubConfig);
            pnlSubNavBar.Controls.Add(btnSubCerts);
            pnlSubNavBar.Controls.Add(btnSubRsat);
            pnlSubNavBar.Controls.Add(btnSubReg);
            pnlSubNavBar.Controls.Add(btnSubCfg);
            pnlSubNavBar.Controls.Add(btnSubGpo);

            // ── Overview panel (scored findings + info cards) ──
            pnlServerOverview = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = ClrBackground };

            // Prominent result-score line pinned to the top.
            pnlOverviewSummary = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(235, 240, 252), Padding = new Padding(14, 0, 14, 0) };
            // A large score figure that shows "—" until an assessment has filled it in.
            lblOverviewScore = new Label
            {
                AutoSize  = false,
                Location  = new Point(14, 8),
                Size      = new Size(130, 42),
                Font      = new Font("Segoe UI", 18f, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 60, 120),
                TextAlign = ContentAlignment.MiddleLeft,
                Text      = "—",
            };
            // Starts at x=148, just past the score label's right edge at 144, and shows run
            // instructions until findings exist.
            lblOverviewCounts = new Label
            {
                AutoSize  = false,
                Location  = new Point(148, 8),
                Size      = new Size(680, 42),
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(60, 60, 80),
                TextAlign = ContentAlignment.MiddleLeft,
                Text      = "Run the assessment (Overview → Run) to populate findings.",
            };
            // A multi-role badge, hidden by default. Its Location is computed by the summary
            // panel's Layout handler below.
            lblMultiRole = new Label
            {
                AutoSize  = false,
                Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                Size      = new Size(270, 30),
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(30, 70, 140),
                BackColor = Color.FromArgb(210, 222, 248),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding   = new Padding(4, 0, 4, 0),
                Visible   = false,
                Text = "",
            };
            // On every layout pass the badge is placed 24 px from the panel's right edge, never
            // left of x=16, and centred vertically. Example: with a 900 px panel and the 270×30
            // badge, it lands at x=606 and y=(58-30)/2=14.
            pnlOverviewSummary.Layout += (_, _) =>
                lblMultiRole.Location = new Point(
                    Math.Max(16, pnlOverviewSummary.Width - lblMultiRole.Width - 24),
                    (pnlOverviewSummary.Height - lblMultiRole.Height) / 2);
            pnlOverviewSummary.Controls.Add(lblOverviewScore);
            pnlOverviewSummary.Controls.Add(lblOverviewCounts);
            pnlOverviewSummary.Controls.Add(lblMultiRole);

            // 1px hairline separating the score line from the cards area.
            var pnlOverviewTopDivider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(200, 210, 235) };

            // The scrolling host for the overview's info cards. It fills the space left below the
            // summary line.
            pnlOverviewCards = new Panel
            {
                Dock       = DockStyle.Fill,
                AutoScroll = true,
                BackColor  = ClrBackground,
                Padding    = new Padding(12, 10, 12, 10),
            };

            // A top status line for data collection, hidden until a collection reports something.
            lblCollectionStatus = new Label
            {
                Dock      = DockStyle.Top,
                AutoSize  = false,
                Height    = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(12, 0, 0, 0),
                Font      = new Font("Segoe UI", 8.5f),
                Visible   = false,
            };

            // The cards panel is added first so it fills. lblCollectionStatus is added last, so it
            // docks outermost at the top, above the summary panel and then the hairline.
            pnlServerOverview.Controls.Add(pnlOverviewCards);
            pnlServerOverview.Controls.Add(pnlOverviewTopDivider);
            pnlServerOverview.Controls.Add(pnlOverviewSummary);
            pnlServerOverview.Controls.Add(lblCollectionStatus);

            // ── RSAT Tools panel ──────────────────────────────────────────────
            lvRsat = new ListView
            {
                Dock          = DockStyle.Fill,
                View          = View.Details,
                FullRowSelect = true,
                GridLines     = false,
                BorderStyle   = BorderStyle.None,
                Font          = new Font("Segoe UI", 8.5f),
                BackColor     = ClrBackground,
                ForeColor     = Color.FromArgb(30, 30, 55),
                HideSelection = false,
                ShowGroups    = true,
            };
            // ShowGroups lets the RSAT rows be grouped under ListView groups when the loader adds
            // them.
            lvRsat.Columns.Add("Tool",     220);
            lvRsat.Columns.Add("Category", 130);
            lvRsat.Columns.Add("Status",    80);
            lvRsat.Columns.Add("Path",     230);

            lblRsatStatus = new Label
            {
                Dock      = DockStyle.Bottom,
                Height    = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 100, 120),
                BackColor = Color.FromArgb(240, 242, 248),
                Padding   = new Padding(10, 0, 0, 0),
                Text      = "Click 'RSAT Tools' to scan for installed Remote Server Administration Tools.",
            };

            // Hidden until the RSAT sub-tab is selected. The list fills the panel and the status
            // strip docks at the bottom.
            pnlRsatContent = new Panel { Dock = DockStyle.Fill, Visible = false };
            pnlRsatContent.Controls.Add(lvRsat);
            pnlRsatContent.Controls.Add(lblRsatStatus);

            // ── Registry inline panel ─────────────────────────────────────────
            pnlInlineReg = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = ClrBackground };

            // 1-row path bar pinned at top.
            rtbRegPath = new RichTextBox
            {
                Dock        = DockStyle.Top,
                Height      = 26,
                ReadOnly    = true,
                BorderStyle = BorderStyle.None,
                BackColor   = Color.FromArgb(240, 244, 252),
                ScrollBars  = RichTextBoxScrollBars.None,
                WordWrap    = false,
                TabStop     = false,
                ShortcutsEnabled = false,
                Padding     = new Padding(8, 4, 0, 0),
            };

            // Panel1 = key tree, Panel2 = pnlRegFlyout (flyout, Right) + dgvRegValues (Fill) inside it.
            regSplit = new SplitContainer
            {
                Dock        = DockStyle.Fill,
                Orientation = Orientation.Vertical,
            };

            // The splitter is sized once, on the first layout pass where the split is at least 300
            // px wide. The ready flag passed by ref stops later layouts from overriding the user's
            // splitter position.
            regSplitReady = false;
            regSplit.Layout += (_, _) => ApplySplitterSafe(regSplit, ref regSplitReady);

            // The registry key tree in Panel1. Its AfterSelect handler expects RegTreeNode nodes
            // and ignores any other kind.
            tvRegKeys = new TreeView
            {
                Dock        = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font        = new Font("Segoe UI", 8.5f),
                BackColor   = ClrBackground,
                ShowLines   = true,
            };

            // DataGridView fills Panel2 alongside the flyout (Right).
            dgvRegValues = new DataGridView
            {
                Dock                         = DockStyle.Fill,
                ReadOnly                     = true,
                AllowUserToAddRows           = false,
                AllowUserToDeleteRows        = false,
                BorderStyle                  = BorderStyle.None,
                BackgroundColor              = Color.White,
                RowHeadersVisible            = false,
                SelectionMode                = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode          = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersHeightSizeMode  = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight          = 26,
                GridColor                    = Color.FromArgb(210, 220, 235),
                CellBorderStyle              = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles    = false,
                AutoGenerateColumns          = false,
            };
            // These header colours take effect only because EnableHeadersVisualStyles is false.
            // With visual styles on, WinForms draws the headers with the system theme instead.
            dgvRegValues.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(70, 100, 150);
            dgvRegValues.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvRegValues.ColumnHeadersDefaultCellStyle.Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            dgvRegValues.DefaultCellStyle.Font = new Font("Segoe UI", 8.5f);
            // The columns have names because the context-menu handlers read cells by name ("Name",
            // "Type", "Value"), not by index.
            dgvRegValues.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name",  HeaderText = "Name",  Width = 180, ReadOnly = true });
            dgvRegValues.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type",  HeaderText = "Type",  Width = 100, ReadOnly = true });
            // The Value column takes all remaining width and wraps long values onto extra lines
            // instead of cutting them off.
            dgvRegValues.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "Value", ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                DefaultCellStyle = { WrapMode = DataGridViewTriState.True } });
            // Dark mode is read from the saved settings once, when the pane is built.
            if (UserSettings.Load().DarkMode) ApplyDgvDarkMode(dgvRegValues);

            // Panel1 of regSplit: tree
            regSplit.Panel1.Controls.Add(tvRegKeys);

            // Registry value flyout: Dock=Right with a title label on top.
            pnlRegFlyout = new Panel
            {
                Dock        = DockStyle.Right,
                Width       = 340,
                BackColor   = Color.FromArgb(245, 247, 255),
                BorderStyle = BorderStyle.None,
                Visible     = false,
            };

            // Separator
            pnlRegFlySep = new Panel
            {
                Dock      = DockStyle.Right,
                Width     = 1,
                BackColor = Color.FromArgb(190, 205, 230),
                Visible   = false,
            };

            // Header label
            lblRegFlyTitle = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 28,
                Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 50, 110),
                BackColor = Color.FromArgb(220, 230, 248),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(8, 0, 0, 0),
            };

            // ✕ close button overlaid on title bar
            btnRegFlyClose = new Button
            {
                Text      = "✕",
                Size      = new Size(22, 22),
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(90, 90, 120),
                BackColor = Color.Transparent,
                Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                TabStop   = false,
            };
            // The close button's first position assumes the 340 px flyout width (x=312). The
            // title's SizeChanged handler then keeps it 28 px from the title's right edge at any
            // width.
            btnRegFlyClose.FlatAppearance.BorderSize = 0;
            btnRegFlyClose.Location = new Point(pnlRegFlyout.Width - 28, 3);
            lblRegFlyTitle.SizeChanged += (_, _) => btnRegFlyClose.Location = new Point(lblRegFlyTitle.Width - 28, 3);
            // Closing hides the flyout and its separator, leaves the value grid visible, and
            // returns focus to the key tree.
            btnRegFlyClose.Click += (_, _) =>
            {
                pnlRegFlyout.Visible  = false;
                pnlRegFlySep.Visible  = false;
                dgvRegValues.Visible  = true;   // dgv Fill'd Panel2, always reclaims full width
                tvRegKeys.Focus();
            };
            // Adding the button as a child of the title label makes it draw on top of the title
            // bar.
            lblRegFlyTitle.Controls.Add(btnRegFlyClose);

            // Body panel — Fill inside pnlRegFlyout.
            pnlRegFlyBody = new FlowLayoutPanel
            {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents  = false,
                AutoScroll    = true,
                Padding       = new Padding(8, 8, 8, 8),
                BackColor     = Color.FromArgb(245, 247, 255),
            };

            // Assemble: header + body inside pnlRegFlyout, then flyout+sep into Panel2.
            pnlRegFlyout.Controls.Add(pnlRegFlyBody);
            // The body is added first so it fills. The title is added last, so it docks at the top
            // of the flyout.
            pnlRegFlyout.Controls.Add(lblRegFlyTitle);

            // Panel2 holds the flyout and its separator, both docked Right, plus the value grid
            // docked Fill.
            regSplit.Panel2.Controls.Add(pnlRegFlyout);
            regSplit.Panel2.Controls.Add(pnlRegFlySep);
            regSplit.Panel2.Controls.Add(dgvRegValues);

            // current inline registry role
            inlineRegRole = "";

            // A click on a value's name opens its explanation flyout (CA and NDES roles).
            dgvRegValues.CellClick += DgvRegValues_CellClick;

            // No server is selected in the registry view yet.
            activeServer = null;

            // Context menu for registry values
            var regValueContextMenu = new ContextMenuStrip();
            // These items are kept in fields because the Opening handler shows or hides the edit
            // item and its separator for each selection.
            miRegCopyName  = new ToolStripMenuItem("Copy Name");
            miRegCopyValue = new ToolStripMenuItem("Copy Value");
            miRegEditSep   = new ToolStripSeparator();
            miRegEdit      = new ToolStripMenuItem("Edit Value…");
            regValueContextMenu.Items.AddRange(new ToolStripItem[] { miRegCopyName, miRegCopyValue, miRegEditSep, miRegEdit });
            // Both copy handlers return early when no row is selected, and a null cell becomes an
            // empty string.
            miRegCopyName.Click  += (_, _) =>
            {
                if (dgvRegValues.SelectedRows.Count == 0) return;
                var name = dgvRegValues.SelectedRows[0].Cells["Name"].Value?.ToString() ?? "";
                Clipboard.SetText(name);
            };
            miRegCopyValue.Click += (_, _) =>
            {
                if (dgvRegValues.SelectedRows.Count == 0) return;
                var val = dgvRegValues.SelectedRows[0].Cells["Value"].Value?.ToString() ?? "";
                Clipboard.SetText(val);
            };
            // Editing needs a selected row, a non-empty selected key path, and a profile whose
            // server matches activeServer and whose roles include inlineRegRole, both compared
            // case-insensitively. A remote profile also needs an elevated host. This is the same
            // rule the Opening handler uses to show the item.
            miRegEdit.Click += (_, _) =>
            {
                if (dgvRegValues.SelectedRows.Count == 0 || string.IsNullOrEmpty(_selectedRegPath)) return;
                var row = dgvRegValues.SelectedRows[0];
                var regValue = new RegValue(
                    row.Cells["Name"].Value?.ToString() ?? "",
                    row.Cells["Type"].Value?.ToString() ?? "",
                    row.Cells["Value"].Value?.ToString() ?? "");
                var pc = _profiles.FirstOrDefault(p =>
                    string.Equals(p.Server, activeServer, StringComparison.OrdinalIgnoreCase)
                    && p.Roles.Any(r => string.Equals(r, inlineRegRole, StringComparison.OrdinalIgnoreCase)));
                if (pc is null) return;
                if (!pc.IsLocalProfile && !HostCapabilities.IsElevated) return;
                var parts = _selectedRegPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                // Drops the last path segment. Example: "HKLM\SOFTWARE\Foo" splits into three
                // parts and becomes "HKLM\SOFTWARE", while a single segment "HKLM" stays "HKLM".
                // Because RemoveEmptyEntries is used, a trailing backslash adds no extra segment.
                string parentPath = parts.Length > 1 ? string.Join('\\', parts.Take(parts.Length - 1).ToArray()) : parts[0];
                EditRegistryValue(pc, inlineRegRole, parentPath, regValue);
            };
            // The name and value copy items stay in the menu but are disabled without a row. Edit
            // and its separator are hidden instead, unless the profile test above passes.
            regValueContextMenu.Opening += (_, _) =>
            {
                bool hasRow = dgvRegValues.SelectedRows.Count > 0;
                miRegCopyName.Enabled  = hasRow;
                miRegCopyValue.Enabled = hasRow;
                var pc = _profiles.FirstOrDefault(p =>
                    string.Equals(p.Server, activeServer, StringComparison.OrdinalIgnoreCase)
                    && p.Roles.Any(r => string.Equals(r, inlineRegRole, StringComparison.OrdinalIgnoreCase)));
                bool canEdit = hasRow && pc is not null && (pc.IsLocalProfile || HostCapabilities.IsElevated);
                miRegEdit.Visible    = canEdit;
                miRegEditSep.Visible = canEdit;
            };
            dgvRegValues.ContextMenuStrip = regValueContextMenu;

            // regSplit is added first so it fills. The path bar is added last, so it docks at the
            // top.
            pnlInlineReg.Controls.Add(regSplit);
            pnlInlineReg.Controls.Add(rtbRegPath);   // Top-docked path bar

            // The path bar changes only when the node has a LivePath. The registry context comes
            // from LiveContext, or from Tag when that is null. Any rows already in the grid go to
            // SavePreviewedValues before the grid is reloaded for the new context, so the old
            // contents are handled before they are replaced.
            tvRegKeys.AfterSelect += async (_, e) =>
            {
                if (e.Node is not RegTreeNode node) return;
                if (node.LivePath is not null)
                {
                    _selectedRegPath = node.LivePath;
                    rtbRegPath.Text = FormatRegPathRich(node.LivePath);
                }

                var ctx = node.LiveContext ?? node.Tag as RegContext;
                if (ctx is null) return;
                if (dgvRegValues.Rows.Count > 0) SavePreviewedValues(ctx);
                await UpdateRegValuesGridAsync(ctx, node.LiveIcon);
            };

            // ── Configs content panel (split: file list left, content right) ─────
            pnlInlineCfg = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = ClrBackground };
            // Panel1 = file tree, Panel2 = header label + content box.
            cfgSplit = new SplitContainer
            {
                Dock        = DockStyle.Fill,
                Orientation = Orientation.Vertical,
            };

            // Uses the same one-shot splitter sizing as the registry split, with its own ready
            // flag.
            cfgSplitReady = false;
            cfgSplit.Layout += (_, _) => ApplySplitterSafe(cfgSplit, ref cfgSplitReady);

            // The file-list host in Panel1. AutoScroll lets a long list of files scroll.
            pnlCfgFiles = new Panel
            {
                Dock       = DockStyle.Fill,
                BackColor  = ClrBackground,
                AutoScroll = true,
                Padding    = new Padding(8, 8, 4, 8),
            };
            cfgSplit.Panel1.Controls.Add(pnlCfgFiles);

            // The file-name header above the content box. It shows a prompt until a file is
            // picked.
            lblCfgTitle = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 26,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 80, 140),
                BackColor = Color.FromArgb(235, 240, 252),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(8, 0, 0, 0),
                Text      = "  Select a file",
            };

            // A read-only monospaced viewer. WordWrap is off and both scroll bars are on, so long
            // config lines keep their layout.
            rtfCfgContent = new RichTextBox
            {
                Dock        = DockStyle.Fill,
                ReadOnly    = true,
                BorderStyle = BorderStyle.None,
                Font        = new Font("Courier New", 8.5f),
                BackColor   = Color.White,
                ScrollBars  = RichTextBoxScrollBars.Both,
                WordWrap    = false,
            };
            // The content box is added first so it fills. The title is added after it and docks at
            // the top.
            cfgSplit.Panel2.Controls.Add(rtfCfgContent);
            cfgSplit.Panel2.Controls.Add(lblCfgTitle);   // Dock.Top
            pnlInlineCfg.Controls.Add(cfgSplit);

            // ── Server GPO content panel ──────────────────────────────────────
            pnlServerGpo  = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = ClrBackground };
            // The GPO view's scroll host, filling pnlServerGpo.
            scrollGpo = new Panel
            {
                Dock       = DockStyle.Fill,
                AutoScroll = true,
                BackColor  = ClrBackground,
            };
            pnlServerGpo.Controls.Add(scrollGpo);

            // Two case-insensitive sets of names, one for GPO fetches still pending and one for
            // fetches that returned no result. Both start empty.
            gpoFetchPending  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            gpoFetchNoResult = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // No server button is active yet, so nothing is highlighted in the sidebar.
            activeServerBtn = null;
            activeServer     = null;

            // Wire up sub-nav button click handlers
            btnSubOverview.Click += (_, _) => SelectServerSubTab("overview");
            // The config button always opens the "iis" sub-tab key, whatever caption it was given
            // for the role.
            btnSubConfig.Click += (_, _) => SelectServerSubTab("iis");
            btnSubCerts.Click += (_, _) => SelectServerSubTab("certs");
            btnSubRsat.Click   += (_, _) => SelectServerSubTab("rsat");
            btnSubReg.Click    += (_, _) => SelectServerSubTab("registry");
            btnSubCfg.Click    += (_, _) => SelectServerSubTab("configs");
            btnSubGpo.Click    += (_, _) => SelectServerSubTab("gpo");

            // Assemble the content area
            pnlIisFill.Controls.Add(pnlServerOverview);
            // Docking runs from the last-added control inward. The sub-nav bar and its line take
            // the full width at the top. The files flyout and its separator then take the right
            // side for the remaining height. The IIS status strip docks at the bottom only under
            // the space left of the flyout. The seven Fill views share whatever remains.
            pnlIisFill.Controls.Add(treeIis);
            pnlIisFill.Controls.Add(pnlCertContent);
            pnlIisFill.Controls.Add(pnlRsatContent);
            pnlIisFill.Controls.Add(pnlInlineReg);
            pnlIisFill.Controls.Add(pnlInlineCfg);
            pnlIisFill.Controls.Add(pnlServerGpo);
            pnlIisFill.Controls.Add(lblIisStatus);       // Bottom
            pnlIisFill.Controls.Add(pnlFileSep);         // Right
            pnlIisFill.Controls.Add(pnlFileFlyout);      // Right (rightmost → outermost)
            pnlIisFill.Controls.Add(pnlSubNavSep);       // Top (below the sub-nav bar)
            pnlIisFill.Controls.Add(pnlSubNavBar);       // Top (outermost)

            // The IIS status line is worked out in layers. A restricted, non-default, named
            // IisTreeTag shows red with its name. Otherwise a string tag starting with "⚠" shows
            // red "Restricted", and anything else, including a null tag or a default IisTreeTag,
            // shows green "Default". The properties panel is then refreshed for the same tag.
            treeIis.AfterSelect += async (_, e) =>
            {
                {
                    var tag = e.Node?.Tag;
                    if (tag is IisTreeTag idTag && idTag.IsRestricted && !idTag.IsDefault && idTag.PropertyName is not null)
                    {
                        lblIisStatus.Text      = $"●  Restricted — {idTag.PropertyName}";
                        lblIisStatus.ForeColor = Color.FromArgb(180, 40, 40);
                    }
                    else
                    {
                        var text  = tag as string;
                        bool r    = text?.StartsWith("⚠") == true;
                        lblIisStatus.Text = r ? "●  Restricted" : "●  Default";
                        lblIisStatus.ForeColor = r ? Color.FromArgb(180, 40, 40) : Color.FromArgb(30, 140, 70);
                    }
                }

                // A default, unrestricted property is looked up in _iisBase by server and then by
                // property name. When it is found, the status line is overwritten with its
                // effective value. Example: PropertyName "x" with a null value shows "○  x  =
                // (empty)  (effective — not in per-site list)".
                if (e.Node?.Tag is IisTreeTag selTag && selTag.IsDefault && !selTag.IsRestricted && selTag.PropertyName is not null)
                {
                    var cacheKey = selTag.ServerName;
                    var baseCh   = _iisBase.TryGetValue(cacheKey, out var bl) ? bl : null;
                    if (baseCh is not null && baseCh.TryGetValue(selTag.PropertyName, out var baseVal))
                    {
                        lblIisStatus.Text =
                            $"○  {selTag.PropertyName}  =  {baseVal ?? "(empty)"}  (effective — not in per-site list)";
                        lblIisStatus.ForeColor = Color.FromArgb(100, 100, 130);
                    }
                }
                await UpdateIisPropertiesPanelAsync(e.Node?.Tag, showLoading: false);
            };

            // Selecting a key row is handled by OnCertSelectionChanged.
            lvCerts.SelectedIndexChanged += OnCertSelectionChanged;

            // Context menu for orphaned key rows
            var certCtx = new ContextMenuStrip();
            // The orphaned-key list has one context-menu action. Its enable logic and its delete
            // action are handled by separate methods, and the flyout's Delete button has its own
            // handler.
            miDeleteCert = new ToolStripMenuItem("Delete Orphaned Key…");
            miDeleteCert.Image = null;
            certCtx.Items.Add(miDeleteCert);
            lvCerts.ContextMenuStrip = certCtx;
            certCtx.Opening += OnCertContextMenuOpening;
            miDeleteCert.Click += OnDeleteOrphanedKeyClick;
            btnCertDelete.Click += OnCertFlyoutDeleteClick;

            // The sidebar is built now only if the detail panel is already visible. Otherwise it
            // waits, and OnDetailVisibleChanged is subscribed to the panel's VisibleChanged event.
            navBuilt = false;
            detail.VisibleChanged += OnDetailVisibleChanged;
            if (detail.Visible) BuildServerNav();

            // The content fill panel is added first and the sidebar last, so the sidebar docks
            // outermost on the left, with the 2 px separator to its right.
            detail.Controls.Add(pnlIisFill);
            detail.Controls.Add(pnlNavSep);
            detail.Controls.Add(pnlServerNav);
        }
    }
}

public partial class MainForm
{
    private sealed partial class InventoryViewState
    {
        /// <summary>
        /// The screen X of the cursor when the grip was pressed. The grip's MouseMove handler
        /// measures the drag distance from this value.
        /// </summary>
        public int _flyDragX0;
        /// <summary>
        /// Set true by the grip's MouseDown. MouseMove resizes the certificate flyout only while
        /// this is true.
        /// </summary>
        public bool _flyDragging;

        /// <summary>A flat sub-tab button for the 38 px sub-nav bar (idle colours; the selected one is recoloured).</summary>
        private static Button CreateSubNavButton(string text, int width)
        {
            // A 28 px button in the 38 px bar, 4 px apart from the next one, using the bar's own
            // background colour. Left-aligned text is why the captions start with spaces.
            var b = new Button
            {
                Text = text, Width = width, Height = 28, Margin = new Padding(0, 0, 4, 0), FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8.5f),
                BackColor = Color.FromArgb(225, 232, 248), ForeColor = Color.FromArgb(30, 60, 120), Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Sizes a two-pane split once it is wide enough (300 px): the left pane gets the width
        /// minus 204, kept within 140..240, and both panes get their minimum sizes.
        /// </summary>
        private static void ApplySplitterSafe(SplitContainer split, ref bool ready)
        {
            // Runs at most once per split. Below 300 px the call returns without setting ready, so
            // a later layout can try again. ready is set before the setters, so even a throwing
            // attempt is not repeated.
            if (ready || split.Width < 300) return;
            ready = true;
            try
            {
                // The left pane is the width minus 204, kept within 140..240. Example: width 500
                // gives min(240, 296) = 240, width 380 gives 176, and width 320 gives 116, raised
                // to 140.
                split.SplitterDistance = Math.Max(140, Math.Min(240, split.Width - 204));
                split.Panel1MinSize = 140;
                split.Panel2MinSize = 180;
            }
            catch (InvalidOperationException) { }
        }
    }
}
