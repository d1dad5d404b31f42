/*
 * Runs the PKI group membership page: a left column of tiles, one per configured group, and a
 * right pane listing the selected group's directory members with add, remove, filter and close
 * actions. Clicking a tile records the group as current and reads its members on a worker thread
 * into a cache; the list view and the member search both render from that cache. _currentGroupDn
 * is the shared state: it enables the toolbar, lets a stale member read be dropped, and is cleared
 * by the close button. Add and remove each need TOTP verification, write an audit entry per
 * change, and reload the members afterwards.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Builds the page; the member list controls are kept in fields because the group tiles and the
    /// actions reach them after the build.
    /// </summary>
    private Panel BuildTabOpsGroups()
    {
        var tab = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        var fontSub  = new Font("Segoe UI", 8.5f);
        var fontBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        var clrHdr   = Color.FromArgb(30, 60, 120);

        _pnlGroupList = new Panel
        {
            Dock      = DockStyle.Left,
            Width     = 220,
            BackColor = ClrBtnBlue,
            AutoScroll = true
        };

        var divider = new Panel
        {
            Dock      = DockStyle.Left,
            Width     = 1,
            BackColor = Color.FromArgb(200, 210, 230)
        };

        var rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        _pnlMbrToolbar = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 40,
            BackColor = Color.FromArgb(230, 236, 252),   // #e6ecfc
            Padding   = new Padding(8, 0, 8, 0)
        };

        _lblGroupTitle = new Label
        {
            Text      = "Select a group",
            AutoSize  = false,
            Dock      = DockStyle.Left,
            Width     = 240,
            Font      = fontBold,
            ForeColor = clrHdr,
            TextAlign = ContentAlignment.MiddleLeft
        };

        _btnAddMember = new Button
        {
            Text      = "  ＋  Add Member",
            Width     = 130,
            Height    = 28,
            Location  = new Point(260, 6),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 120, 20),
            ForeColor = Color.White,
            Font      = fontSub,
            Cursor    = Cursors.Hand,
            Enabled   = false
        };
        _btnAddMember.FlatAppearance.BorderSize = 0;

        _btnRemoveMember = new Button
        {
            Text      = "  ✕  Remove Selected",
            Width     = 150,
            Height    = 28,
            Location  = new Point(398, 6),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(160, 30, 30),
            ForeColor = Color.White,
            Font      = fontSub,
            Cursor    = Cursors.Hand,
            Enabled   = false
        };
        _btnRemoveMember.FlatAppearance.BorderSize = 0;

        _txtMemberSearch = new TextBox
        {
            Width       = 220,
            Height      = 26,
            Anchor      = AnchorStyles.Top | AnchorStyles.Right,
            Font        = fontSub,
            Enabled     = false,
            PlaceholderText = Lordalin.Helpers.Lang.T("Search members…")
        };

        _btnMemberSearch = new Button
        {
            Text      = "  🔍  " + Lordalin.Helpers.Lang.T("Search"),
            Width     = 100,
            Height    = 28,
            Anchor    = AnchorStyles.Top | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = ClrBtnBlue,
            ForeColor = Color.White,
            Font      = fontSub,
            Cursor    = Cursors.Hand,
            Enabled   = false
        };
        _btnMemberSearch.FlatAppearance.BorderSize = 0;

        // Right-anchor search controls on resize
        _pnlMbrToolbar.Resize += (_, __) =>
        {
            // Keeps the search button and box to the left of the close button as the toolbar width
            // changes.
            _btnMemberSearch.Left = _pnlMbrToolbar.ClientSize.Width - _btnCloseMembers.Width - _btnMemberSearch.Width - 8;
            _txtMemberSearch.Left = _btnMemberSearch.Left - _txtMemberSearch.Width - 4;
        };

        _pnlMbrToolbar.Controls.AddRange(new Control[]
            { _lblGroupTitle, _btnAddMember, _btnRemoveMember, _txtMemberSearch, _btnMemberSearch });

        // Must come after the search controls exist, because it positions them relative to the
        // close button it adds.
        PositionMbrToolbarButtons();

        _lblStatus = new Label
        {
            Dock      = DockStyle.Bottom,
            Height    = 24,
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic),
            ForeColor = Color.FromArgb(80, 80, 110),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(10, 0, 0, 0),
            BackColor = Color.FromArgb(220, 228, 245)
        };

        _lstMembers = new ListView
        {
            Dock     = DockStyle.Fill,
            View     = View.Details,
            FullRowSelect = true,
            GridLines     = true,
            MultiSelect   = true,
            Font          = fontSub,
            BackColor     = Color.White
        };
        _lstMembers.Columns.Add("Display Name", 200);
        _lstMembers.Columns.Add("Account", 160);
        _lstMembers.Columns.Add("Type", 70);
        _lstMembers.Columns.Add("Distinguished Name", 380);

        _lstMembers.SelectedIndexChanged += (_, __) => UpdateMemberActionButtons();

        rightPanel.Controls.Add(_lstMembers);
        rightPanel.Controls.Add(_lblStatus);
        rightPanel.Controls.Add(_pnlMbrToolbar);

        // Starts with no group selected, so UpdateMemberActionButtons would leave every toolbar
        // action disabled.
        _currentGroupDn = null;
        _currentGroupName = null;
        _membersCache = new List<(string, string, string, string)>();

        _btnMemberSearch.Click += (_, __) => PerformMemberSearch();
        _txtMemberSearch.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) PerformMemberSearch(); };

        _btnAddMember.Click    += async (_, __) => await AddMemberAsync();
        _btnRemoveMember.Click += async (_, __) => await RemoveMemberAsync();

        // Rebuilds the group tiles each time the tab becomes visible, so group changes made in
        // Settings show up without a restart.
        tab.VisibleChanged += (_, __) =>
        {
            if (tab.Visible)
                _ = LoadGroupListAsync();
        };

        // The Fill panel goes in first so the Left-docked list and divider, docked first as the
        // last added, claim their width before it fills the rest.
        tab.Controls.Add(rightPanel);
        tab.Controls.Add(divider);
        tab.Controls.Add(_pnlGroupList);

        return tab;
    }
}

// ── Operations › PKI Groups: state and actions of the membership page ──
public partial class MainForm
{
    private Panel    _pnlGroupList     = null!;
    private Panel    _pnlMbrToolbar    = null!;
    private Label    _lblGroupTitle    = null!;
    private Button   _btnAddMember     = null!;
    private Button   _btnRemoveMember  = null!;
    private TextBox  _txtMemberSearch  = null!;
    private Button   _btnMemberSearch  = null!;
    // Closes the member view of the selected group; sits at the right end of the toolbar.
    private readonly Button _btnCloseMembers = new()
    {
        Text = "✕", Width = 32, Height = 28, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = Color.FromArgb(80, 80, 110)
    };
    private Label    _lblStatus        = null!;
    private ListView _lstMembers       = null!;
    private string?  _currentGroupDn;
    private string?  _currentGroupName;
    // Members of the selected group as last read: (display name, account, type, DN).
    private List<(string, string, string, string)> _membersCache = new();

    /// <summary>
    /// The Contains check makes this safe to call more than once: the close button is added and its
    /// Click handler attached only the first time.
    /// </summary>
    private void PositionMbrToolbarButtons()
    {
        if (!_pnlMbrToolbar.Controls.Contains(_btnCloseMembers))
        {
            _btnCloseMembers.FlatAppearance.BorderSize = 0;
            _btnCloseMembers.Click += (_, __) => CloseGroupMembers();
            _pnlMbrToolbar.Controls.Add(_btnCloseMembers);
        }
        // Positions run from right to left, close, then search button, then search box, with 4-
        // and 8-pixel gaps.
        _btnCloseMembers.Location = new Point(_pnlMbrToolbar.ClientSize.Width - _btnCloseMembers.Width - 4, 6);
        _btnMemberSearch.Location = new Point(_btnCloseMembers.Left - _btnMemberSearch.Width - 8, 6);
        _txtMemberSearch.Location = new Point(_btnMemberSearch.Left - _txtMemberSearch.Width - 4, 8);
    }

    /// <summary>
    /// Every toolbar action depends on having a current group DN; Remove also needs at least one
    /// selected member.
    /// </summary>
    private void UpdateMemberActionButtons()
    {
        bool hasGroup = !string.IsNullOrEmpty(_currentGroupDn);
        _btnAddMember.Enabled    = hasGroup;
        _btnRemoveMember.Enabled = hasGroup && _lstMembers.SelectedItems.Count > 0;
        _txtMemberSearch.Enabled = hasGroup;
        _btnMemberSearch.Enabled = hasGroup;
        _btnCloseMembers.Enabled = hasGroup;
    }

    /// <summary>
    /// Clears all per-group state so that Add, Remove and search have no group to act on until a
    /// tile is clicked again.
    /// </summary>
    private void CloseGroupMembers()
    {
        _currentGroupDn = null;
        _currentGroupName = null;
        _membersCache = new List<(string, string, string, string)>();
        _lstMembers.Items.Clear();
        _lblGroupTitle.Text = "Select a group";
        _lblStatus.Text = "";
        UpdateMemberActionButtons();
    }

    /// <summary>Group tiles from the configured PKI groups (Settings › Groups).</summary>
    private async Task LoadGroupListAsync()
    {
        // The configured groups map a display name to a group DN; they are read on a worker
        // thread.
        var groups = await Task.Run(() => AppSettings.LoadPkiGroups());
        _pnlGroupList.SuspendLayout();
        _pnlGroupList.Controls.Clear();
        if (groups.Count == 0)
        {
            _pnlGroupList.Controls.Add(new Label
            {
                Text = Lang.T("No PKI groups configured. Add them in Settings › Groups."), Dock = DockStyle.Top,
                Height = 60, ForeColor = Color.White, Padding = new Padding(8), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic)
            });
        }
        // Docked Top tiles stack in reverse order of adding, so the names are added in reverse.
        foreach (var kv in groups.OrderByDescending(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            string name = kv.Key, dn = kv.Value;
            var tile = new Button
            {
                Text = "  " + name, Dock = DockStyle.Top, Height = 34, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White, BackColor = ClrBtnBlue, Font = new Font("Segoe UI", 9f), Cursor = Cursors.Hand, Tag = dn
            };
            tile.FlatAppearance.BorderSize = 0;
            // Each tile captures its own name and DN, so a click loads that group no matter which
            // tile was built last.
            tile.Click += async (_, __) => await LoadGroupMembersAsync(name, dn);
            _pnlGroupList.Controls.Add(tile);
        }
        _pnlGroupList.ResumeLayout();
        // After a rebuild, the selected group is read again if it is still configured, looked up
        // by name; otherwise the member pane is closed.
        if (_currentGroupName != null && groups.TryGetValue(_currentGroupName, out var curDn))
            await LoadGroupMembersAsync(_currentGroupName, curDn);
        else
            CloseGroupMembers();
    }

    private async Task LoadGroupMembersAsync(string name, string dn)
    {
        // The current group is recorded before the await so that the stale-read check below can
        // compare against whatever was clicked last.
        _currentGroupName = name;
        _currentGroupDn   = dn;
        _lblGroupTitle.Text = name;
        _lblStatus.Text = "Reading members of " + name + "…";
        // An empty DN yields an empty member list without a directory read.
        var members = string.IsNullOrEmpty(dn)
            ? new List<(string DisplayName, string SamAccountName, string ObjectType, string Dn)>()
            : await Task.Run(() => LdapService.GetGroupMembers(dn));
        // A newer selection made while reading wins.
        if (!string.Equals(_currentGroupDn, dn, StringComparison.OrdinalIgnoreCase)) return;
        _membersCache = members.Select(m => (m.DisplayName, m.SamAccountName, m.ObjectType, m.Dn)).ToList();
        // The filter box is cleared because the new cache replaces whatever the old filter applied
        // to.
        _txtMemberSearch.Text = "";
        ShowMembers(_membersCache);
        UpdateMemberActionButtons();
    }

    /// <summary>
    /// Renders any subset of the cache; each item's Tag holds the member DN that RemoveMemberAsync
    /// passes to the directory.
    /// </summary>
    private void ShowMembers(List<(string, string, string, string)> members)
    {
        _lstMembers.BeginUpdate();
        _lstMembers.Items.Clear();
        foreach (var (display, sam, type, dn) in members)
        {
            var it = new ListViewItem(display) { Tag = dn };
            it.SubItems.Add(sam);
            it.SubItems.Add(type);
            it.SubItems.Add(dn);
            _lstMembers.Items.Add(it);
        }
        _lstMembers.EndUpdate();
        // The two counts tell a filtered view from the full one: 3 of 12 cached prints "3 of 12
        // member(s) match", while a filter that matches all 12 prints the full-group form.
        _lblStatus.Text = members.Count == _membersCache.Count
            ? $"{members.Count} member(s) in {_currentGroupName}"
            : $"{members.Count} of {_membersCache.Count} member(s) match";
    }

    // Filters the cached members by display name, account or DN; an empty box shows all.
    private void PerformMemberSearch()
    {
        string q = _txtMemberSearch.Text.Trim();
        // Filtering works only on the cache and never reads the directory again, and the Type
        // column is not searched.
        ShowMembers(q.Length == 0 ? _membersCache
            : _membersCache.Where(m => m.Item1.Contains(q, StringComparison.OrdinalIgnoreCase)
                                    || m.Item2.Contains(q, StringComparison.OrdinalIgnoreCase)
                                    || m.Item4.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList());
        // Re-rendering clears the list selection, so the Remove button has to be updated.
        UpdateMemberActionButtons();
    }

    private async Task AddMemberAsync()
    {
        if (string.IsNullOrEmpty(_currentGroupDn)) return;
        // The group is copied before the dialog opens so the add targets this group even if the
        // current selection changes meanwhile; a missing name falls back to the DN.
        string groupDn = _currentGroupDn!, groupName = _currentGroupName ?? groupDn;

        // Ask for an account name, then let the user pick among the directory matches.
        using var dlg = new Form
        {
            Text = "Add Member — " + groupName, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(560, 330), Font = new Font("Segoe UI", 9f)
        };
        var txt = new TextBox { Location = new Point(12, 12), Width = 420 };
        var btnFind = new Button { Text = "Search", Location = new Point(440, 10), Width = 108, Height = 26 };
        var lv = new ListView { Location = new Point(12, 44), Size = new Size(536, 236), View = View.Details, FullRowSelect = true, MultiSelect = false };
        lv.Columns.Add("Display Name", 180); lv.Columns.Add("Account", 140); lv.Columns.Add("Type", 70); lv.Columns.Add("Distinguished Name", 300);
        var btnOk = new Button { Text = "Add", Location = new Point(360, 290), Width = 90, Height = 28, Enabled = false, DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", Location = new Point(458, 290), Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        // Searches the directory synchronously with the trimmed text and replaces the result list;
        // each row keeps the principal's DN in its Tag.
        void Find()
        {
            lv.Items.Clear();
            foreach (var p in LdapService.SearchForPrincipal(txt.Text.Trim()))
            {
                var it = new ListViewItem(p.DisplayName) { Tag = p.Dn };
                it.SubItems.Add(p.SamAccountName); it.SubItems.Add(p.ObjectType); it.SubItems.Add(p.Dn);
                lv.Items.Add(it);
            }
        }
        btnFind.Click += (_, __) => Find();
        // SuppressKeyPress stops the Enter key from reaching the text box once the search has run.
        txt.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Find(); } };
        lv.SelectedIndexChanged += (_, __) => btnOk.Enabled = lv.SelectedItems.Count == 1;
        dlg.Controls.AddRange(new Control[] { txt, btnFind, lv, btnOk, btnCancel });
        dlg.CancelButton = btnCancel;
        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
        // The selection count is checked again after the dialog, so an OK without exactly one
        // picked principal adds nothing.
        if (dlg.ShowDialog(this) != DialogResult.OK || lv.SelectedItems.Count != 1) return;
        string memberDn = lv.SelectedItems[0].Tag as string ?? "";
        string memberName = lv.SelectedItems[0].Text;
        if (memberDn.Length == 0) return;

        // One TOTP check covers the single add; its text names the member and group for the
        // operator.
        string? authUser = VerifyTotp($"Add {memberName} to group {groupName}", "AddGroupMember");
        if (authUser == null)
        {
            MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            AuditService.Log("AddGroupMember", groupDn, "Member=" + memberDn + "; TOTP verification failed or cancelled", false);
            return;
        }
        string auth = string.IsNullOrEmpty(authUser) ? "" : "; AuthUser=" + authUser;
        try
        {
            await Task.Run(() => LdapService.AddGroupMember(groupDn, memberDn));
            AuditService.Log("AddGroupMember", groupDn, "Member=" + memberDn + auth, true);
        }
        catch (Exception ex)
        {
            AuditService.Log("AddGroupMember", groupDn, "Member=" + memberDn + "; " + ex.Message + auth, false);
            MessageBox.Show("Could not add the member:\n" + ex.Message, "Add Member", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Runs only on success; it also makes this group current again, even if another tile was
        // clicked while the dialog was open.
        await LoadGroupMembersAsync(groupName, groupDn);
    }

    private async Task RemoveMemberAsync()
    {
        if (string.IsNullOrEmpty(_currentGroupDn) || _lstMembers.SelectedItems.Count == 0) return;
        string groupDn = _currentGroupDn!, groupName = _currentGroupName ?? groupDn;
        // Takes every selected row and drops any without a DN tag, so nameless rows without a
        // directory identity are never sent for removal.
        var picked = _lstMembers.SelectedItems.Cast<ListViewItem>()
            .Select(i => (Name: i.Text, Dn: i.Tag as string ?? "")).Where(p => p.Dn.Length > 0).ToList();
        if (picked.Count == 0) return;
        // The confirmation lists at most the first 10 names but states the full count; No is the
        // default button.
        if (MessageBox.Show($"Remove {picked.Count} member(s) from {groupName}?\n\n" + string.Join("\n", picked.Take(10).Select(p => "  " + p.Name)),
                "Remove Members", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // One TOTP verification covers the whole batch.
        string? authUser = VerifyTotp($"Remove {picked.Count} member(s) from group {groupName}", "RemoveGroupMember");
        if (authUser == null)
        {
            MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            AuditService.Log("RemoveGroupMember", groupDn, "TOTP verification failed or cancelled", false);
            return;
        }
        string auth = string.IsNullOrEmpty(authUser) ? "" : "; AuthUser=" + authUser;
        var failures = new List<string>();
        // Removals run one at a time; each success or failure gets its own audit entry, and a
        // failure does not stop the members after it.
        foreach (var (name, dn) in picked)
        {
            try
            {
                await Task.Run(() => LdapService.RemoveGroupMember(groupDn, dn));
                AuditService.Log("RemoveGroupMember", groupDn, "Member=" + dn + auth, true);
            }
            catch (Exception ex)
            {
                failures.Add(name + ": " + ex.Message);
                AuditService.Log("RemoveGroupMember", groupDn, "Member=" + dn + "; " + ex.Message + auth, false);
            }
        }
        // All failures are shown together in one message box, one line per member.
        if (failures.Count > 0)
            MessageBox.Show("Some members could not be removed:\n\n" + string.Join("\n", failures), "Remove Members", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Reloads even after partial failure, so the list shows which members were actually
        // removed.
        await LoadGroupMembersAsync(groupName, groupDn);
    }
}
