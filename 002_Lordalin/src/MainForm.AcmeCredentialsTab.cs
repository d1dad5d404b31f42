/*
 * Builds two tabs of the main form in code. One tab lists ACME client HMAC credentials from
 * AcmeClientStore and lets the user generate, revoke or remove them. The other tab lists the
 * configured PKI groups and adds or removes group members through LdapService. Each builder
 * creates its controls and wires handlers as closures over local state: the grid, the current
 * group's DN and name, and a cache of members. Each tab reloads its data whenever it becomes
 * visible, and changes are recorded with AuditService.Log. Directory calls run on a worker through
 * Task.Run, and their results are applied on the UI thread after await.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Helpers;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        #region ACME Credentials

        /// <summary>
        /// Lays out a toolbar above a read-only grid. The local RefreshGrid is the only code that
        /// fills the grid; it runs after each successful change, on Refresh, and whenever the tab
        /// is shown.
        /// </summary>
        private void BuildAcmeCredentialsTab(Panel tab)
        {
            tab.BackColor = ClrBtnGray;

            // The toolbar is 1080 by 44 pixels at the origin, so the grid below starts at y 44,
            // directly under it.
            Panel pnlToolbar = new Panel
            {
                Location = new Point(0, 0),
                Width = 1080, Height = 44,
                BackColor = ClrBtnBlue
            };

            Label lblHint = new Label
            {
                Text = "MANAGE ACME client HMAC credentials (start the ACME service after creating one — certificate credentials only)",
                Location = new Point(10, 13), AutoSize = true, Font = fontBold,
                BackColor = Color.Transparent, ForeColor = Color.White
            };

            // The buttons sit 10 px apart along the toolbar, at x 10, 170, 260 and 350; the first
            // is 150 wide and the rest are 80.
            Button btnGenerate = MakeButton("Generate Credential", 10, 6, 150, 32);
            Button btnRefresh = MakeButton("Refresh", 170, 6, 80, 32);
            Button btnRevoke = MakeButton("Revoke", 260, 6, 80, 32);
            Button btnRemove = MakeButton("Remove", 350, 6, 80, 32);

            pnlToolbar.Controls.AddRange(new Control[] { lblHint, btnGenerate, btnRefresh, btnRevoke, btnRemove });

            // Because AutoGenerateColumns is false, rows come only from RefreshGrid's Rows.Add
            // calls, which fill the columns declared below in order.
            DataGridView grid = new DataGridView
            {
                Location = new Point(0, 44), Width = 1080, Height = 356,
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = ClrGridBg, BorderStyle = BorderStyle.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                Font = fontSub
            };
            ApplyGridDarkTheme(grid);
            // Rows.Add fills these columns by position, so reordering the columns means reordering
            // the Add arguments too. The column names are lookup keys: Cells["KeyId"] identifies
            // the selected credential and Cells["Status"] drives the row colouring.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "KeyId",        HeaderText = "Key ID",          Width = 240 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CreatedAt",    HeaderText = "Created",         Width = 140 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status",       HeaderText = "Status",          Width = 80  });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ChangeTicket", HeaderText = "Change Ticket",   Width = 140 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SourceIp",     HeaderText = "Source IP",       Width = 130 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ServerOwner",  HeaderText = "Server Owner",    Width = 140 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RevokedAt",    HeaderText = "Revoked",         Width = 140 });

            tab.Controls.Add(pnlToolbar);
            tab.Controls.Add(grid);

            // Clears the grid and rebuilds every row from AcmeClientStore.Load, so no stale rows
            // survive a change. Each row is coloured only after it is added, because
            // ApplyGridRowColor reads that row's Status cell.
            void RefreshGrid()
            {
                grid.Rows.Clear();
                foreach (var c in AcmeClientStore.Load())
                {
                    // The store keeps no revocation time, so the Revoked column stays empty; the
                    // Status column tells an active credential from a revoked one.
                    int r = grid.Rows.Add(c.KeyId, c.Created, c.Enabled ? "Active" : "Revoked", c.ChangeTicket, c.SourceIp, c.ServerOwner, "");
                    ApplyGridRowColor(grid.Rows[r]);
                }
            }

            btnGenerate.Click += (s, e) =>
            {
                // The licence check comes first, so an unlicensed user gets only the licence
                // notice and never the credential prompt.
                if (!RequireLicensed()) return;
                // False from PromptAcmeClient means the user backed out, so nothing is stored,
                // logged or shown.
                if (!PromptAcmeClient(out string ticket, out string ip, out string owner)) return;
                try
                {
                    // This call and everything after it in the block share one catch. A failure in
                    // the audit log, the secret display or the refresh is therefore also reported
                    // as a save failure.
                    var cred = AcmeClientStore.Add(ticket, ip, owner);
                    AuditService.Log("GenerateAcmeClientKey", cred.KeyId, $"CMT={cred.ChangeTicket}; IP={cred.SourceIp}; Owner={cred.ServerOwner}", true);
                    // ShowAcmeSecret receives the whole new credential; the grid has no column for
                    // the secret.
                    ShowAcmeSecret(cred);
                    RefreshGrid();
                }
                catch (System.Exception ex) { MessageBox.Show(this, "Could not save the credential:\n\n" + ex.Message, "Generate", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };

            btnRefresh.Click += (s, e) => RefreshGrid();

            btnRevoke.Click += (s, e) =>
            {
                if (!RequireLicensed()) return;
                // On an empty grid CurrentRow is null, and the null-conditional yields null, so
                // the handler returns without asking anything.
                string kid = grid.CurrentRow?.Cells["KeyId"].Value as string;
                if (kid == null) return;
                // Button2 (No) is the default button, so pressing Enter on the warning does not
                // revoke.
                var ans = MessageBox.Show(this,
                    "Revoke ACME client credential\n\n" + kid + "\n\nThe client will no longer be able to enrol.",
                    "Revoke", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (ans != System.Windows.Forms.DialogResult.Yes) return;
                // When Revoke reports false, nothing is logged and the grid is not refreshed.
                if (AcmeClientStore.Revoke(kid))
                {
                    AuditService.Log("RevokeAcmeClientKey", kid, "Revoked", true);
                    RefreshGrid();
                }
            };
            // Follows the same flow as Revoke: licence check, selected key, a confirmation that
            // defaults to No, then log and refresh only when the store reports success.
            btnRemove.Click += (s, e) =>
            {
                if (!RequireLicensed()) return;
                string kid = grid.CurrentRow?.Cells["KeyId"].Value as string;
                if (kid == null) return;
                var ans = MessageBox.Show(this, "Permanently remove ACME client credential\n\n" + kid, "Remove",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (ans != System.Windows.Forms.DialogResult.Yes) return;
                if (AcmeClientStore.Remove(kid))
                {
                    AuditService.Log("RemoveAcmeClientKey", kid, "Removed", true);
                    RefreshGrid();
                }
            };

            // VisibleChanged also fires when the tab is hidden, so the Visible check limits the
            // reload to showing the tab. Data changed while the tab was hidden then appears.
            tab.VisibleChanged += (s, e) => { if (tab.Visible) RefreshGrid(); };
        }

        /// <summary>
        /// Returns true only for LicenseStatus.Licensed. Any other status shows the notice and
        /// returns false, and the callers simply return.
        /// </summary>
        private bool RequireLicensed()
        {
            if (_licenseStatus == AppSettings.LicenseStatus.Licensed) return true;
            MessageBox.Show(this, "ACME client credentials require a full Lordalin license.", "Full license required",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        #endregion

        #region Group Members

        // Joins the DC= parts of a DN with dots, giving an empty string when there are none.
        private static string DomainFromDn(string? dn)
        {
            if (string.IsNullOrEmpty(dn)) return "";
            // Example: "CN=Svc01,OU=Apps,DC=corp,DC=example,DC=com" yields the parts corp, example
            // and com, joined as "corp.example.com". The "DC=" prefix match ignores case, and
            // Substring(3) drops the prefix.
            var parts = dn.Split(',').Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(3));
            return string.Join(".", parts);
        }

        /// <summary>
        /// A column on the left holds one clickable tile per configured PKI group; clicking a tile
        /// loads that group's members into the list on the right. The handlers share state through
        /// locals: currentGroupDn, currentGroupName, membersCache and lstMembers.Tag.
        /// </summary>
        private void BuildGroupMembersTab(Panel tab)
        {
            tab.BackColor = ClrBtnGray;

            // AutoScroll lets a long list of group tiles scroll inside the fixed 380 px height.
            Panel pnlGroupList = new Panel
            {
                Location = new Point(0, 0),
                Width = 220,
                Height = 380,
                BackColor = Color.FromArgb(22, 40, 70),
                AutoScroll = true
            };

            Label lblGroupHeader = new Label
            {
                Text = "  PKI Groups",
                Location = new Point(0, 0),
                Width = 220,
                Height = 30,
                BackColor = Color.FromArgb(15, 30, 55),
                ForeColor = Color.FromArgb(180, 210, 255),
                Font = fontBold,
                TextAlign = ContentAlignment.MiddleLeft
            };
            pnlGroupList.Controls.Add(lblGroupHeader);

            // Both stay null until a group is clicked. Add Member returns early while
            // currentGroupDn is null, and Remove Member does the same.
            string? currentGroupName = null;
            string? currentGroupDn = null;
            // Holds the whole member list of the current group. The search filter only narrows
            // what is shown and never edits this list; LoadMembersAsync replaces it with the query
            // result.
            List<(string Name, string Type, string BackendId, string Dn)> membersCache = new();

            Label lblGroupTitle = new Label
            {
                Text = Lang.T("(select a group)"),
                Location = new Point(236, 10),
                Width = 836,
                Height = 22,
                Font = fontBold,
                ForeColor = Color.FromArgb(30, 30, 80),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };

            ListView lstMembers = new ListView
            {
                Location = new Point(236, 44),
                Width = 836,
                Height = 336,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = true,
                Font = fontSub
            };
            lstMembers.Columns.Add("Name", 320);
            lstMembers.Columns.Add("Domain", 190);
            lstMembers.Columns.Add("Type", 90);
            lstMembers.Columns.Add("Backend ID", 320);

            // The toolbar is placed at the bottom of the tab's display area. Its bottom, left and
            // right anchors keep it there and stretch it when the tab resizes.
            Panel pnlMbrToolbar = new Panel
            {
                Location = new Point(0, tab.DisplayRectangle.Height - 44),
                Width = tab.DisplayRectangle.Width,
                Height = 44,
                BackColor = ClrBtnBlue,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            Button btnAddMember = MakeButton("Add Member", 10, 6, 140, 32);
            // Add Member is enabled only after a group's members have loaded without error.
            btnAddMember.Enabled = false;

            Button btnRemoveMember = MakeButton("Remove Member", 365, 6, 165, 32);
            btnRemoveMember.Enabled = false;

            ToolTip tip = new ToolTip();
            tip.SetToolTip(btnRemoveMember, "Added memberships of directory (AD / OpenLDAP) groups can't be removed here — manage membership in Active Directory Users & Computers / your directory directly.");

            TextBox txtMemberSearch = new TextBox
            {
                Width = 200,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            // The x position given here is temporary; PositionSearchControls sets the real
            // location.
            Button btnMemberSearch = MakeButton("Search", 0, 6, 70, 32);  // Location set in toolbar-size handler
            btnMemberSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnMemberSearch.Enabled = false;

            // Right-aligns Search 8 px from the toolbar's edge and places the text box 6 px to its
            // left. Example: with a 1080 px toolbar the button lands at x 1002 (1080 − 70 − 8) and
            // the box at x 796 (1002 − 200 − 6).
            void PositionSearchControls()
            {
                btnMemberSearch.Location = new Point(pnlMbrToolbar.ClientSize.Width - btnMemberSearch.Width - 8, 6);
                txtMemberSearch.Location = new Point(btnMemberSearch.Location.X - txtMemberSearch.Width - 6, 7);
            }
            pnlMbrToolbar.SizeChanged += (s, e) => PositionSearchControls();

            // The status line sits 24 px above the bottom toolbar, in line with the member list.
            Label lblStatus = new Label
            {
                Text = Lang.T("Select a PKI group on the left."),
                Location = new Point(236, pnlMbrToolbar.Location.Y - 24),
                Width = tab.DisplayRectangle.Width - 240,
                Height = 20,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = fontSub,
                ForeColor = Color.FromArgb(60, 60, 100),
                BackColor = Color.Transparent
            };

            // Remove is enabled only while rows are selected and lstMembers.Tag holds a group DN,
            // which LoadMembersAsync sets.
            lstMembers.SelectedIndexChanged += (s, e) =>
                btnRemoveMember.Enabled = lstMembers.SelectedItems.Count > 0 && (string?)lstMembers.Tag != null;

            // Keeps cached members whose name, type, backend ID or DN contains the trimmed filter,
            // ignoring case. An empty or all-space filter shows the whole cache. Example: " svc "
            // becomes "svc" and matches a value containing "SVC".
            void ApplyMemberFilter(string filter)
            {
                string f = (filter ?? "").Trim();
                var visible = string.IsNullOrEmpty(f)
                    ? membersCache
                    : membersCache.Where(m => (m.Name ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                                           || (m.Type ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                                           || (m.BackendId ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                                           || (m.Dn ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                // BeginUpdate and EndUpdate stop the list from repainting after each item during
                // the rebuild.
                lstMembers.BeginUpdate();
                lstMembers.Items.Clear();
                foreach (var m in visible)
                {
                    // By position the cached tuple holds GetGroupMembers' display name, account
                    // name, object type and DN; the columns are Name, Domain, Type and Backend ID.
                    var item = new ListViewItem(m.Name);
                    item.SubItems.Add(DomainFromDn(m.Dn));
                    item.SubItems.Add(m.BackendId);
                    item.SubItems.Add(m.Dn);
                    // The member DN in Tag is what Remove Member reads back; items whose Tag is
                    // null or empty are skipped there.
                    item.Tag = m.Dn;
                    lstMembers.Items.Add(item);
                }
                lstMembers.EndUpdate();

                // Resets the colour because an earlier failed load may have left the status text
                // red.
                lblStatus.ForeColor = Color.FromArgb(60, 60, 100);
                // Example: 12 cached members, 3 of them matching "svc", gives "3 of 12 member(s)
                // match 'svc'" followed by the group name.
                lblStatus.Text = string.IsNullOrEmpty(f)
                    ? Lang.T("{0} member(s)  ·  {1}", membersCache.Count, currentGroupName ?? "")
                    : Lang.T("{0} of {1} member(s) match '{2}'  ·  {3}", visible.Count, membersCache.Count, f, currentGroupName ?? "");
            }

            // Records the new current group first, then clears the list, the cache and the search
            // box and disables every action. This keeps anything from acting on the previous group
            // while the query runs. Only a successful load re-enables Add and Search; on failure
            // the cache stays empty and the error is shown in red.
            async Task LoadMembersAsync(string groupDn, string groupName)
            {
                currentGroupDn = groupDn;
                currentGroupName = groupName;
                lstMembers.Tag = groupDn;
                lblGroupTitle.Text = groupName;
                lblStatus.Text = Lang.T("Loading members…");
                lstMembers.Items.Clear();
                membersCache.Clear();
                txtMemberSearch.Text = "";
                txtMemberSearch.Enabled = false;
                btnMemberSearch.Enabled = false;
                btnAddMember.Enabled = false;
                btnRemoveMember.Enabled = false;
                // Highlights the clicked tile by matching its Tag, which BuildGroupButtons sets to
                // the group DN; all other tiles return to normal blue.
                foreach (Panel gp in pnlGroupList.Controls.OfType<Panel>())
                    gp.BackColor = (string?)gp.Tag == groupDn
                        ? Color.FromArgb(50, 100, 180)
                        : ClrBtnBlue;

                try
                {
                    // GetGroupMembers runs on a worker thread. The await resumes on the UI thread,
                    // which the control updates after it require.
                    membersCache = await Task.Run(() => LdapService.GetGroupMembers(groupDn));
                    // The search box was cleared above, so the list starts out showing every
                    // member.
                    ApplyMemberFilter("");
                    btnAddMember.Enabled = true;
                    // Search stays disabled for a group with no members.
                    txtMemberSearch.Enabled = membersCache.Count > 0;
                    btnMemberSearch.Enabled = membersCache.Count > 0;
                }
                catch (System.Exception ex)
                {
                    lblStatus.Text = Lang.T("Error loading members: {0}", ex.Message);
                    lblStatus.ForeColor = Color.FromArgb(160, 30, 30);
                }
            }

            btnMemberSearch.Click += (s, e) => ApplyMemberFilter(txtMemberSearch.Text);
            // Enter applies the filter and suppresses the key, so the text box neither beeps nor
            // takes the keystroke. Escape clears the box and shows all members again.
            txtMemberSearch.KeyDown += (s, e) =>
            {
                if (e.KeyCode == System.Windows.Forms.Keys.Enter)
                {
                    e.Handled = true; e.SuppressKeyPress = true;
                    ApplyMemberFilter(txtMemberSearch.Text);
                    return;
                }
                if (e.KeyCode == System.Windows.Forms.Keys.Escape)
                {
                    txtMemberSearch.Text = "";
                    ApplyMemberFilter("");
                }
            };

            // Clears the panel and rebuilds it from AppSettings.LoadPkiGroupsFull, so changes to
            // the group settings show up each time the tab is shown.
            void BuildGroupButtons()
            {
                pnlGroupList.Controls.Clear();

                var groups = AppSettings.LoadPkiGroupsFull();
                // The first tile goes at y 42 and each next one 52 px lower (94, 146, …), leaving
                // a 2 px gap under each 50 px tile.
                int top = 42;

                if (groups.Count == 0)
                {
                    Label lblEmpty = new Label
                    {
                        Text = "No PKI groups configured.\nAdd groups in App Settings\n→ PKI Groups.",
                        AutoSize = false,
                        Location = new Point(8, top), Width = 200, Height = 70,
                        Font = fontSub,
                        ForeColor = Color.FromArgb(200, 220, 255),
                        TextAlign = ContentAlignment.TopLeft
                    };
                    pnlGroupList.Controls.Add(lblEmpty);
                    return;
                }

                // Tiles are ordered by group name, the dictionary key.
                foreach (var kvp in groups.OrderBy(k => k.Key))
                {
                    string gName = kvp.Key;
                    string gDn = kvp.Value.DN;
                    string gRemark = kvp.Value.Description;

                    Panel gp = new Panel
                    {
                        Tag = gDn,
                        Location = new Point(0, top),
                        Width = 220,
                        Height = 50,
                        BackColor = ClrBtnBlue,
                        Cursor = Cursors.Hand
                    };
                    Label lblName = new Label
                    {
                        Text = "  " + gName,
                        Location = new Point(0, 4),
                        Width = 216,
                        Height = 20,
                        AutoEllipsis = true,
                        Font = fontBold,
                        ForeColor = Color.White,
                        Cursor = Cursors.Hand
                    };
                    Label lblRemark = new Label
                    {
                        Text = string.IsNullOrEmpty(gRemark) ? "" : "  " + Lang.T(gRemark),
                        Location = new Point(0, 26),
                        Width = 216,
                        Height = 18,
                        AutoEllipsis = true,
                        Font = new Font("Segoe UI", 7.5f),
                        ForeColor = Color.FromArgb(180, 210, 255),
                        Cursor = Cursors.Hand
                    };
                    gp.Controls.AddRange(new Control[] { lblName, lblRemark });
                    // gName and gDn are declared inside the loop, so each handler captures its own
                    // group. The same handler goes on the tile and both of its labels, so a click
                    // anywhere on the tile loads that group.
                    EventHandler click = async (s, e) => await LoadMembersAsync(gDn, gName);
                    gp.Click += click;
                    lblName.Click += click;
                    lblRemark.Click += click;
                    pnlGroupList.Controls.Add(gp);
                    top += 52;
                }

                // The dark-mode walk runs after the tiles exist, because they are new controls
                // created with light colours.
                if (_userSettings.DarkMode)
                    ApplyDarkModeWalk(pnlGroupList);
            }

            // Each click builds a new modal search dialog. A successful add reloads the member
            // list behind the dialog while the dialog stays open for further adds.
            btnAddMember.Click += async (s, e) =>
            {
                if (currentGroupDn == null) return;

                Form dlg = new Form
                {
                    Text = Lang.T("Add Member to {0}", currentGroupName),
                    Width = 560, Height = 420,
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false,
                    Font = fontSub
                };

                Label lblSearch = new Label
                {
                    Text = "Search:",
                    Location = new Point(10, 14), AutoSize = true
                };
                TextBox txtSearch = new TextBox { Location = new Point(65, 10), Width = 350 };
                Button btnDoSearch = new Button { Text = "Search", Location = new Point(425, 8), Width = 100, Height = 26, FlatStyle = FlatStyle.Flat, BackColor = ClrBtnBlue, ForeColor = Color.White };
                btnDoSearch.FlatAppearance.BorderSize = 0;

                ListView lstResults = new ListView
                {
                    Location = new Point(10, 46),
                    Width = 520, Height = 290,
                    View = View.Details,
                    FullRowSelect = true, GridLines = true, MultiSelect = false,
                    Font = fontSub
                };
                lstResults.Columns.Add("Display Name", 200);
                lstResults.Columns.Add("Account", 130);
                lstResults.Columns.Add("Type", 70);

                Button btnAddConfirm = new Button { Text = "Add to Group", Location = new Point(10, 346), Width = 120, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(20, 120, 20), ForeColor = Color.White, Enabled = false };
                btnAddConfirm.FlatAppearance.BorderSize = 0;

                Button btnCloseAdd = new Button { Text = "Close", Location = new Point(440, 346), Width = 90, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(120, 120, 130), ForeColor = Color.White };
                btnCloseAdd.FlatAppearance.BorderSize = 0;
                btnCloseAdd.Click += (s2, e2) => dlg.Close();

                Label lblDlgStatus = new Label { Location = new Point(140, 352), Width = 290, AutoSize = false, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 80, 110) };

                lstResults.SelectedIndexChanged += (s2, e2) => btnAddConfirm.Enabled = lstResults.SelectedItems.Count > 0;

                // A blank query does nothing. Otherwise the old results are cleared and Add is
                // disabled until the user selects a new result.
                async Task DoSearch()
                {
                    string q = txtSearch.Text.Trim();
                    if (string.IsNullOrEmpty(q)) return;
                    lblDlgStatus.Text = "Searching…"; lstResults.Items.Clear();
                    btnAddConfirm.Enabled = false;
                    try
                    {
                        var results = await Task.Run(() => LdapService.SearchForPrincipal(q));
                        lstResults.BeginUpdate();
                        foreach (var (displayName, account, type, dn) in results)
                        {
                            var item = new ListViewItem(displayName);
                            item.SubItems.Add(account);
                            item.SubItems.Add(type);
                            // The principal's DN rides in Tag and is the value passed to
                            // AddGroupMember.
                            item.Tag = dn;
                            lstResults.Items.Add(item);
                        }
                        lstResults.EndUpdate();
                        lblDlgStatus.Text = results.Count == 0 ? "No results." : $"{results.Count} result(s)";
                        lblDlgStatus.ForeColor = Color.FromArgb(60, 60, 100);
                    }
                    catch (System.Exception ex) { lblDlgStatus.Text = "Search error: " + ex.Message; lblDlgStatus.ForeColor = Color.FromArgb(160, 30, 30); }
                }

                btnDoSearch.Click += async (s2, e2) => await DoSearch();
                txtSearch.KeyDown += async (s2, e2) => { if (e2.KeyCode == System.Windows.Forms.Keys.Enter) { e2.Handled = true; await DoSearch(); } };
                // The double-click acts only while Add is enabled, so it cannot start a second add
                // while one is running.
                lstResults.DoubleClick += async (s2, e2) => { if (lstResults.SelectedItems.Count > 0 && btnAddConfirm.Enabled) btnAddConfirm.PerformClick(); };

                btnAddConfirm.Click += async (s2, e2) =>
                {
                    if (lstResults.SelectedItems.Count == 0) return;
                    string memberDn = (string?)lstResults.SelectedItems[0].Tag ?? "";
                    if (string.IsNullOrEmpty(memberDn)) return;
                    // Add is disabled during the call to prevent a double submit. Only a failure
                    // re-enables it; after success, selecting a result enables it again.
                    btnAddConfirm.Enabled = false;
                    lblDlgStatus.Text = "Adding…";
                    try
                    {
                        // currentGroupDn was checked before the dialog opened, and the modal
                        // dialog keeps the group tiles unreachable, so it still holds that group
                        // here.
                        await Task.Run(() => LdapService.AddGroupMember(currentGroupDn!, memberDn));
                        AuditService.Log("AddGroupMember", "Group=" + currentGroupName, "Member=" + memberDn, true);
                        lblDlgStatus.Text = "Member added.";
                        lblDlgStatus.ForeColor = Color.FromArgb(20, 120, 20);
                        if (currentGroupDn != null && currentGroupName != null)
                            _ = LoadMembersAsync(currentGroupDn, currentGroupName);
                    }
                    catch (System.Exception ex) { lblDlgStatus.Text = "Failed: " + ex.Message; lblDlgStatus.ForeColor = Color.FromArgb(160, 30, 30); btnAddConfirm.Enabled = true; }
                };

                dlg.Controls.AddRange(new Control[] { lblSearch, txtSearch, btnDoSearch, lstResults, btnAddConfirm, btnCloseAdd, lblDlgStatus });
                if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
                dlg.ShowDialog(this);
            };

            btnRemoveMember.Click += async (s, e) =>
            {
                if (currentGroupDn == null || lstMembers.SelectedItems.Count == 0) return;

                // Pairs each selected item's text with the DN in its Tag, dropping items that have
                // no DN.
                var toRemove = lstMembers.SelectedItems.Cast<ListViewItem>()
                    .Select(i => (Name: i.Text, Dn: (string?)i.Tag ?? ""))
                    .Where(x => !string.IsNullOrEmpty(x.Dn)).ToList();
                if (toRemove.Count == 0) return;

                string names = string.Join(", ", toRemove.Select(x => x.Name));
                var confirmResult = MessageBox.Show(this,
                    $"Remove {toRemove.Count} member(s) from {currentGroupName}?\n\n{names}",
                    "Confirm Remove",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirmResult != System.Windows.Forms.DialogResult.Yes)
                {
                    // A cancelled confirmation is still audited, as an unsuccessful removal that
                    // lists the names.
                    AuditService.Log("RemoveGroupMember", "Group=" + currentGroupName,
                        $"User cancelled at confirmation — {toRemove.Count} member(s) not removed: {names}", false);
                    return;
                }

                btnRemoveMember.Enabled = false;
                lblStatus.Text = "Removing…";
                // The group is copied before the awaits. Each removal and its log entry then use
                // the confirmed group, even if another tile is clicked while the removals run.
                string removeGroupDn = currentGroupDn;
                string? removeGroupName = currentGroupName;

                List<string> errors = new List<string>();
                // Members are removed one at a time. A failure is collected and does not stop the
                // rest, and each member gets its own audit entry with its own success flag.
                foreach (var (name, dn) in toRemove)
                {
                    bool removeOk = true;
                    try
                    {
                        await Task.Run(() => LdapService.RemoveGroupMember(removeGroupDn, dn));
                    }
                    catch (System.Exception ex)
                    {
                        errors.Add(name + ": " + ex.Message);
                        removeOk = false;
                    }
                    AuditService.Log("RemoveGroupMember", "Group=" + removeGroupName,
                        "Member=" + name + "; DN=" + dn, removeOk);
                }

                // The list is always reloaded afterwards. Errors are shown after the reload so
                // its status text does not replace them.
                if (currentGroupDn != null && currentGroupName != null)
                    await LoadMembersAsync(currentGroupDn, currentGroupName);
                if (errors.Count > 0)
                {
                    // Every failure is listed on the one status line, separated by " | ".
                    lblStatus.Text = "Errors: " + string.Join("  |  ", errors);
                    lblStatus.ForeColor = Color.FromArgb(160, 30, 30);
                }
            };

            pnlMbrToolbar.Controls.AddRange(new Control[] { btnAddMember, btnRemoveMember, txtMemberSearch, btnMemberSearch });
            // Placing the search controls once here gives them a correct position before any
            // resize event fires.
            PositionSearchControls();

            tab.Controls.Add(pnlGroupList);
            tab.Controls.Add(lblStatus);
            tab.Controls.Add(lblGroupTitle);
            tab.Controls.Add(lstMembers);
            tab.Controls.Add(pnlMbrToolbar);

            tab.VisibleChanged += (s, e) =>
            {
                // Rebuilding on each show reflects group settings changed while the tab was
                // hidden.
                if (tab.Visible) BuildGroupButtons();
            };
        }

        #endregion
    }

    public partial class MainForm
    {
        /// <summary>
        /// White background for the credentials grid; in dark mode ApplyGridDarkTheme supplies the
        /// dark palette instead.
        /// </summary>
        private static Color ClrGridBg = Color.White;
        /// <summary>
        /// Shared static instances used by the labels, grids and lists on both tabs.
        /// </summary>
        private static readonly Font fontBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        private static readonly Font fontSub = new Font("Segoe UI", 8.5f);

        /// <summary>A flat blue toolbar button at (x, y) of the given size.</summary>
        private static Button MakeButton(string text, int x, int y, int width, int height)
        {
            // Each button gets its own bold 9 pt font, unlike the shared fonts above.
            var b = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(width, height), BackColor = ClrBtnBlue,
                ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand
            };
            // Setting BorderSize to 0 removes the outline the flat style would otherwise draw.
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>Grid colours of the current theme: the dark palette when dark mode is on.</summary>
        private void ApplyGridDarkTheme(DataGridView grid)
        {
            // In light mode the grid keeps the colours it was built with.
            if (_userSettings.DarkMode) ApplyDgvDarkMode(grid);
        }

        /// <summary>A revoked credential's row is shaded red; an active one keeps the grid colours.</summary>
        private static void ApplyGridRowColor(DataGridViewRow row)
        {
            // Compares the Status text with "Revoked", ignoring case; RefreshGrid writes that text
            // for a disabled credential. Active rows are left alone, and because each refresh
            // creates new rows they start with default styles.
            bool revoked = string.Equals(row.Cells["Status"].Value?.ToString(), "Revoked", StringComparison.OrdinalIgnoreCase);
            if (revoked)
            {
                row.DefaultCellStyle.BackColor = ClrDenied;
                row.DefaultCellStyle.ForeColor = Color.FromArgb(120, 20, 20);
            }
        }
    }
}
