/*
 * Builds the AD Groups tab: a left list with one tile per configured PKI group, coloured by
 * whether the audit store reports membership changes, and a right detail area showing the group's
 * saved member snapshot and its change log. Clicking a tile highlights it and rebuilds the detail
 * area from AuditService. The Refresh button reads each group's members through LdapService on a
 * background thread and saves them as snapshots. It then rebuilds the list and shows the group
 * that was selected before the scan again. The local functions share the captured activeTile
 * variable, and the form field _selectedGroupOnRefresh carries the selection across the list
 * rebuild.
 */
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    #region AD Groups tab

    /// <summary>
    /// Builds and returns the tab root, with all behaviour in local functions that capture pnlList,
    /// pnlRight, btnRefresh and activeTile, so each call gets its own panels and handlers; the
    /// group list is filled once before the root is returned.
    /// </summary>
    private Panel BuildAdGroupsPanel()
    {
        // The sub-panels below are placed from root's Width and Height before root is docked, so
        // root starts at a page size and their anchors keep them in place when it is resized.
        Panel root = new()
        {
            BackColor = Color.FromArgb(245, 247, 250),
            Size      = new Size(1000, 570),
            Dock      = DockStyle.Fill,
            Name      = "___"
        };

        // ── Left: group list panel ──────────────────────────────────────
        Panel pnlList = new()
        {
            BackColor = Color.FromArgb(242, 245, 252),
            BorderStyle = BorderStyle.FixedSingle,
            Location  = new Point(10, 10),
            Size      = new Size(218, 500),
            Anchor    = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
        };

        // ── Right: detail area ──────────────────────────────────────────
        Panel pnlRight = new()
        {
            BackColor  = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Location   = new Point(236, 10),
            Size       = new Size(root.Width - 250, 500),
            Anchor     = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        // ── Button: Refresh ──────────────────────────────────────────────
        Button btnRefresh = new()
        {
            Text       = Lang.T("  🔄  Refresh"),
            Size       = new Size(140, 38),
            Location   = new Point(8, root.Height - 52),
            BackColor  = Color.FromArgb(46, 90, 168),
            ForeColor  = Color.White,
            FlatStyle  = FlatStyle.Flat,
            Font       = new Font("Segoe UI", 10, FontStyle.Bold),
            Anchor     = AnchorStyles.Bottom | AnchorStyles.Left,
            Cursor     = Cursors.Hand
        };
        btnRefresh.FlatAppearance.BorderSize = 0;

        // ── Track which tile is active ───────────────────────────────────
        Panel? activeTile = null;

        // ── Show detail for a group ──────────────────────────────────────
        void ShowGroupDetail(string groupName)
        {
            pnlRight.SuspendLayout();
            // The old detail is disposed, not just removed, so its grids and labels release their
            // handles; the list is copied because disposing removes each from the collection.
            foreach (Control c in pnlRight.Controls.Cast<Control>().ToList())
                c.Dispose();
            pnlRight.Controls.Clear();

            // Snapshot
            var members = AuditService.LoadGroupSnapshot(groupName);

            // Changes log
            var changes = AuditService.LoadGroupChanges(groupName, 100);

            // y is the running top edge of the stacked detail: each control is placed at y, then y
            // moves past that control's Bottom plus a small gap.
            int y = 8;

            // ── Header ──
            Label lbl = new()
            {
                Text      = Lang.T("Current Members ({0})", members.Count),
                Location  = new Point(8, y),
                AutoSize  = true,
                Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = clrText
            };
            pnlRight.Controls.Add(lbl);
            y = lbl.Bottom + 6;

            // Zero members shows the hint whether the group was never scanned or was scanned and
            // stored as empty; both cases reach this branch.
            if (members.Count == 0)
            {
                Label empty = new()
                {
                    Text      = Lang.T("No snapshot yet — click Refresh to scan."),
                    Location  = new Point(8, y),
                    AutoSize  = true,
                    Font      = new Font("Segoe UI", 9f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(140, 140, 140)
                };
                pnlRight.Controls.Add(empty);
                y = empty.Bottom + 12;
            }
            else
            {
                DataGridView dgvSnap = new()
                {
                    Location     = new Point(8, y),
                    Width        = pnlRight.ClientSize.Width - 32,
                    AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                    ColumnHeadersHeight = 24,
                    RowHeadersVisible = false,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    ReadOnly     = true,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    BorderStyle  = BorderStyle.FixedSingle,
                    Font         = new Font("Segoe UI", 8.5f),
                    BackgroundColor = Color.White,
                    GridColor    = Color.FromArgb(220, 225, 235)
                };
                dgvSnap.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                dgvSnap.Columns.Add(new DataGridViewTextBoxColumn { Name = "Display",    HeaderText = Lang.T("Display Name"), Width = 200 });
                dgvSnap.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sam",        HeaderText = Lang.T("SAM Account"),  Width = 160 });
                dgvSnap.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type",       HeaderText = Lang.T("Type"),         Width = 80 });

                // The snapshot tuple's second item fills Display Name and its first fills SAM
                // Account, so the column order differs from the tuple order.
                foreach (var m in members)
                    dgvSnap.Rows.Add(m.Item2, m.Item1, m.Item3);

                // The height fits the rows at an assumed 22 px each, plus the 24 px header and a 4
                // px allowance, capped at 300: 5 members give 24+110+4=138, and 14 give 336, which
                // is capped to 300 and makes the grid scroll.
                dgvSnap.Height = Math.Min(300, dgvSnap.ColumnHeadersHeight + members.Count * 22 + 4);
                pnlRight.Controls.Add(dgvSnap);
                y = dgvSnap.Bottom + 16;
            }

            // ── Header 2 ──
            lbl = new Label
            {
                Text      = Lang.T("Change History ({0})", changes.Count),
                Location  = new Point(8, y),
                AutoSize  = true,
                Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = clrText
            };
            pnlRight.Controls.Add(lbl);
            y = lbl.Bottom + 6;

            if (changes.Count == 0)
            {
                Label empty = new()
                {
                    Text      = Lang.T("No membership changes recorded."),
                    Location  = new Point(8, y),
                    AutoSize  = true,
                    Font      = new Font("Segoe UI", 9f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(140, 140, 140)
                };
                pnlRight.Controls.Add(empty);
            }
            else
            {
                DataGridView dgvLog = new()
                {
                    Location     = new Point(8, y),
                    Width        = pnlRight.ClientSize.Width - 32,
                    AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                    ColumnHeadersHeight = 24,
                    RowHeadersVisible = false,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    ReadOnly     = true,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    BorderStyle  = BorderStyle.FixedSingle,
                    Font         = new Font("Segoe UI", 8.5f),
                    BackgroundColor = Color.White,
                    GridColor    = Color.FromArgb(220, 225, 235)
                };
                dgvLog.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                dgvLog.Columns.Add(new DataGridViewTextBoxColumn { Name = "When",    HeaderText = Lang.T("Detected At"), Width = 170 });
                dgvLog.Columns.Add(new DataGridViewTextBoxColumn { Name = "Change",  HeaderText = Lang.T("Change"),      Width = 75 });
                dgvLog.Columns.Add(new DataGridViewTextBoxColumn { Name = "Member",  HeaderText = Lang.T("Member"),      Width = 200 });
                dgvLog.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sam",     HeaderText = Lang.T("SAM Account"), Width = 150 });
                dgvLog.Columns.Add(new DataGridViewTextBoxColumn { Name = "By",      HeaderText = Lang.T("Detected By"), Width = 120 });

                foreach (var ch in changes)
                {
                    // Rows.Add returns the new row's index, which is used to colour that single
                    // row.
                    int rowIdx = dgvLog.Rows.Add(ch.DetectedAt, ch.ChangeType, ch.MemberDisplay, ch.MemberSam, ch.DetectedBy);
                    // Only the exact string "Added" gets the green background; any other
                    // ChangeType value, including unexpected ones, is shown red.
                    dgvLog.Rows[rowIdx].DefaultCellStyle.BackColor =
                        ch.ChangeType == "Added"
                            ? Color.FromArgb(224, 248, 224)   // light green
                            : Color.FromArgb(255, 230, 230);  // light red
                }

                // The same sizing rule is used with a 400 px cap: 10 changes give 24+220+4=248,
                // and 18 changes give 420, which is capped to 400.
                dgvLog.Height = Math.Min(400, dgvLog.ColumnHeadersHeight + changes.Count * 22 + 4);
                pnlRight.Controls.Add(dgvLog);
            }

            // Applies the layout deferred since the SuspendLayout at the start, after every
            // control is in place.
            pnlRight.ResumeLayout(true);
        }

        // ── Populate group list ──────────────────────────────────────────
        void RefreshList()
        {
            pnlList.SuspendLayout();
            pnlList.Controls.Clear();

            // Settings and change status are reloaded on each call, so the tiles follow the
            // current state. changeStatus maps a group name to a pair: a flag for recorded changes
            // and a date string.
            var groups = AppSettings.LoadPkiGroupsFull();
            var changeStatus = AuditService.GetGroupChangeStatus();

            // Highlight the chosen tile and show its group
            void SelectTile(Panel t)
            {
                // The previous tile is set back to its status colour, looked up by its Tag in the
                // changeStatus captured by this RefreshList call.
                if (activeTile != null)
                {
                    bool was = changeStatus.TryGetValue((string)activeTile.Tag!, out var s2) && s2.Item1;
                    activeTile.BackColor = was ? clrOrange : clrGreen;
                }

                activeTile = t;
                // The selection colour replaces the status colour until another tile is chosen.
                t.BackColor = Color.FromArgb(200, 220, 255);
                ShowGroupDetail((string)t.Tag!);
            }

            // With no groups configured, only a hint is shown, and layout is still resumed before
            // the early return.
            if (groups.Count == 0)
            {
                Label noConfig = new()
                {
                    Text      = Lang.T("No PKI groups configured.\nAdd groups in\nSettings → PKI Groups."),
                    Location  = new Point(8, 16),
                    AutoSize  = true,
                    Font      = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(120, 130, 150)
                };
                pnlList.Controls.Add(noConfig);
                pnlList.ResumeLayout(true);
                return;
            }

            int y = 6;

            // Groups are sorted by name for a stable order. Each tile takes 52 px plus a 4 px gap,
            // so tile n (counting from 0) starts at 6+56n; the third tile starts at 118.
            foreach (var (gName, _) in groups.OrderBy(g => g.Key))
            {
                // A group missing from changeStatus counts as unchanged, and its empty lastDate
                // gives the caption "Not yet scanned".
                bool hasChanges = changeStatus.TryGetValue(gName, out var st) && st.Item1;
                string lastDate = changeStatus.TryGetValue(gName, out var st2) ? st2.Item2 : "";

                Panel tile = new()
                {
                    Location  = new Point(4, y),
                    Width     = pnlList.ClientSize.Width - 10,
                    Height    = 52,
                    BackColor = hasChanges ? clrOrange : clrGreen,
                    Tag       = gName,
                    Cursor    = Cursors.Hand
                };
                // Anchoring left and right lets the tile's width follow the list panel when it is
                // resized.
                tile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                Label lblDot = new()
                {
                    Text      = hasChanges ? "●" : "●",
                    Location  = new Point(8, 16),
                    AutoSize  = true,
                    Font      = new Font("Segoe UI", 10f),
                    ForeColor = hasChanges ? Color.FromArgb(180, 90, 0) : Color.FromArgb(40, 130, 60),
                    BackColor = Color.Transparent
                };

                Label lblName = new()
                {
                    Text      = gName,
                    Location  = new Point(26, 8),
                    Width     = tile.Width - 30,
                    Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 50, 100),
                    BackColor = Color.Transparent,
                    AutoEllipsis = true
                };

                // The caption is chosen in order: recorded changes first, then a known date with
                // no changes, then not yet scanned.
                Label lblDate = new()
                {
                    Text      = hasChanges ? Lang.T("Membership changed") : lastDate.Length > 0 ? Lang.T("No changes") : Lang.T("Not yet scanned"),
                    Location  = new Point(26, 28),
                    Width     = tile.Width - 30,
                    Font      = new Font("Segoe UI", 7.5f),
                    ForeColor = Color.FromArgb(80, 90, 120),
                    BackColor = Color.Transparent,
                    AutoEllipsis = true
                };

                tile.Controls.AddRange(new Control[] { lblDot, lblName, lblDate });

                // Wire up click on tile and all children
                tile.Click += (s, e) => SelectTile(tile);
                // The labels cover most of the tile and receive their own clicks, so each child
                // gets a handler that selects the same captured tile.
                foreach (Control c in tile.Controls)
                    c.Click += (s, e) => SelectTile(tile);

                pnlList.Controls.Add(tile);
                y += tile.Height + 4;
            }

            pnlList.ResumeLayout(true);
        }

        // ── Refresh all groups ───────────────────────────────────────────
        async void RefreshGroups(object? s, EventArgs e)
        {
            // The button is disabled while the scan runs so scans cannot overlap. The finally
            // block restores its state and text whether the scan succeeds or fails.
            btnRefresh.Enabled = false;
            btnRefresh.Text = Lang.T("  ⏳  Scanning…");
            AuditService.Log("GroupRefreshStart", "AD Groups", "Group membership refresh initiated by " + Environment.UserName, true);

            int groupCount = 0;
            try
            {
                // The selection is saved before the tiles are replaced by RefreshList; an empty
                // string means no tile was selected.
                _selectedGroupOnRefresh = (activeTile?.Tag as string) ?? "";

                var groups = AppSettings.LoadPkiGroupsFull();
                string host = Environment.MachineName;
                groupCount = groups.Count;

                // LDAP reads and snapshot saves run on a thread-pool thread. The code after the
                // await resumes on the UI thread through the WinForms synchronization context, so
                // it can touch controls.
                await Task.Run(() =>
                {
                    // Only the group name and DN are used. An exception for any group ends the
                    // loop, keeps the snapshots already saved for earlier groups, and goes to the
                    // catch block.
                    foreach (var (gName, (gDn, _, _)) in groups)
                    {
                        var raw = LdapService.GetGroupMembers(gDn);
                        // The first two items of each LDAP member tuple are swapped before the
                        // snapshot is saved; the other two keep their places.
                        var members = raw.Select(m => (m.Item2, m.Item1, m.Item3, m.Item4));
                        AuditService.SaveGroupSnapshot(gName, gDn, members, host);
                    }
                });

                // The completion entry is written only after every group has been scanned and
                // saved.
                AuditService.Log("GroupRefreshComplete", "AD Groups", $"Scanned {groupCount} group(s) by {Environment.UserName}", true);

                RefreshList();
                // Only the detail area is rebuilt here; this code does not highlight any tile in
                // the new list.
                if (_selectedGroupOnRefresh.Length > 0)
                    ShowGroupDetail(_selectedGroupOnRefresh);
            }
            catch (Exception ex)
            {
                // On failure the error is logged and shown, and the list is not rebuilt, so the
                // tiles keep their state from before the scan.
                AuditService.Log("GroupRefreshFailed", "AD Groups", ex.Message, false);
                MessageBox.Show(this, Lang.T("Group scan failed: {0}", ex.Message), "Refresh", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                btnRefresh.Enabled = true;
                btnRefresh.Text = Lang.T("  🔄  Refresh");
            }
        }

        // ── Wire-up ─────────────────────────────────────────────────────

        btnRefresh.Click += RefreshGroups;

        // Re-pivot change status colors when results come in
        void OnAuditChanged(object? s, EventArgs e)
        {
            // The list is rebuilt only while detail.Visible is true.
            if (detail.Visible) RefreshList();
        }

        // The handler is called once directly at build time with a null sender.
        OnAuditChanged(null, EventArgs.Empty);

        RefreshList();

        // ── Assemble ───────────────────────────────────────────────────

        pnlRight.SuspendLayout();
        pnlList.ResumeLayout(true);
        pnlRight.ResumeLayout(true);

        // The three children are added to root, and the caller places root.
        root.Controls.Add(pnlList);
        root.Controls.Add(pnlRight);
        root.Controls.Add(btnRefresh);

        return root;
    }

    #endregion
}

public partial class MainForm
{
    /// <summary>
    /// Holds the name of the group selected when a refresh began; RefreshGroups sets it before
    /// scanning and reads it after the list is rebuilt.
    /// </summary>
    private string _selectedGroupOnRefresh;
    // Group tile colours: orange for a group with recorded changes, green for an unchanged one.
    private static readonly Color clrOrange = Color.FromArgb(255, 232, 200);
    private static readonly Color clrGreen  = Color.FromArgb(218, 242, 222);
    /// <summary>
    /// Colour used for the detail headers.
    /// </summary>
    private static readonly Color clrText   = Color.FromArgb(30, 50, 90);
}
