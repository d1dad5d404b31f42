/*
 * Builds the PKI group membership view: a header with a Refresh button, a list of group tiles on
 * the left and a detail area on the right, then fills them from Active Directory.
 * PopulateGroupsPanel reads each configured group's members on a pool thread and saves a snapshot
 * through AuditService. It then reads the change status and draws one tile per group. Clicking a
 * tile passes that group's already-read members to ShowGroupDetail, which loads the group's logged
 * changes and rebuilds the right panel. Loading runs when the panel becomes visible with an empty
 * list, and again on each Refresh click.
 */
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Lays out the static parts of the group view and wires the two triggers that load it. Nothing
    /// is read from AD until the panel is shown or Refresh is clicked.
    /// </summary>
    private void BuildAssessmentGroupsPanel(Panel detail)
    {
        var clrGreen  = Color.FromArgb(210, 245, 210);
        var clrOrange = Color.FromArgb(255, 235, 190);
        var clrText   = Color.FromArgb(30, 60, 120);

        // ── Header ────────────────────────────────────────────────────────────
        var panelHdr = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(230, 236, 248) };
        var lblHdr = new Label
        {
            Text = Lang.T("PKI Groups — Membership Monitor"),
            Location = new Point(14, 12), AutoSize = true,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = clrText
        };
        // The right anchor keeps the button against the header's right edge while docking resizes
        // the header.
        var btnRefresh = new Button
        {
            Text = Lang.T("  🔄  Refresh"),
            Location = new Point(panelHdr.Width - 140, 8), Size = new Size(128, 30),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(180, 210, 255),
            ForeColor = clrText, Font = new Font("Segoe UI", 9f),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        btnRefresh.FlatAppearance.BorderColor = Color.FromArgb(140, 170, 220);
        panelHdr.Controls.Add(lblHdr);
        panelHdr.Controls.Add(btnRefresh);

        // ── Left: group list ──────────────────────────────────────────────────
        var pnlList = new Panel
        {
            Dock = DockStyle.Left, Width = 240,
            BackColor = Color.FromArgb(240, 244, 252), AutoScroll = true
        };

        // ── 1 px divider ──────────────────────────────────────────────────────
        var panelDivider = new Panel
        {
            Dock = DockStyle.Left, Width = 1,
            BackColor = Color.FromArgb(200, 210, 230)
        };

        // ── Right: member detail ──────────────────────────────────────────────

        var pnlRight = new Panel
        {
            Dock = DockStyle.Fill, BackColor = ClrBackground,
            AutoScroll = true, Padding = new Padding(16)
        };
        var lblInstruct = new Label
        {
            Text = Lang.T("Select a group on the left to view its members and change history."),
            AutoSize = true, Font = new Font("Segoe UI", 10f),
            ForeColor = Color.FromArgb(120, 130, 150), Location = new Point(20, 20)
        };
        pnlRight.Controls.Add(lblInstruct);

        Panel? activeTile = null;
        var _selectedGroupOnRefresh = "";


        // Each click rereads every group and saves a new snapshot for each one, so repeated
        // refreshes can log further changes.
        btnRefresh.Click += async (_, _) => await PopulateGroupsPanel(detail, pnlList, pnlRight);

        detail.VisibleChanged += async (_, _) =>
        {
            // Loads only when the panel has just become visible and the list is still empty.
            // PopulateGroupsPanel adds a "Reading groups…" label at once, so later visibility
            // changes do not reload and only Refresh does.
            if (!detail.Visible || pnlList.Controls.Count > 0) return;
            await PopulateGroupsPanel(detail, pnlList, pnlRight);
        };

        detail.Controls.Add(pnlRight);       // Fill first → DockStyle.Fill
        detail.Controls.Add(panelDivider);   // Left divider
        detail.Controls.Add(pnlList);        // Left tile panel
        detail.Controls.Add(panelHdr);       // Top — added last so it docks first
    }


    /// <summary>
    /// Reads each configured PKI group from AD, saves it as the new membership snapshot (changes
    /// since the last one are logged), and lists the groups as tiles: green without logged
    /// changes, orange with. A tile shows the group's members and change history on the right.
    /// </summary>
    private async Task PopulateGroupsPanel(Panel detail, Panel pnlList, Panel pnlRight)
    {
        var clrGreen  = Color.FromArgb(210, 245, 210);
        var clrOrange = Color.FromArgb(255, 235, 190);
        var clrText   = Color.FromArgb(30, 60, 120);
        // The current Windows user name is passed to every snapshot save as the one who detected
        // the changes.
        string detectedBy = Environment.UserName;

        // Clearing first and showing a placeholder label gives feedback while the background read
        // runs; the clear after the await removes the label again.
        pnlList.Controls.Clear();
        pnlList.Controls.Add(new Label { Text = Lang.T("Reading groups…"), Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 6, 0, 0) });

        // LDAP reads and snapshot saves run on a pool thread so the form stays responsive. Groups
        // come out sorted by name, ignoring case, which is also the order the tiles end up in.
        var groups = await Task.Run(() =>
        {
            var list = new List<(string Name, string Dn, List<(string DisplayName, string SamAccountName, string ObjectType, string Dn)> Members)>();
            foreach (var kv in Models.AppSettings.LoadPkiGroups().OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // A group with an empty DN is not queried. It gets an empty member list, and its
                // snapshot is still saved with no members.
                var members = string.IsNullOrEmpty(kv.Value) ? new() : LdapService.GetGroupMembers(kv.Value);
                // The snapshot receives member tuples with the account name first, unlike the
                // display-name-first order that the lookup returns.
                AuditService.SaveGroupSnapshot(kv.Key, kv.Value,
                    members.Select(m => (m.SamAccountName, m.DisplayName, m.ObjectType, m.Dn)), detectedBy);
                list.Add((kv.Key, kv.Value, members));
            }
            return list;
        });
        // Change status is read only after every snapshot has been saved, so changes logged by
        // this refresh already color the tiles.
        var status = await Task.Run(AuditService.GetGroupChangeStatus);

        pnlList.SuspendLayout();
        pnlList.Controls.Clear();
        if (groups.Count == 0)
            pnlList.Controls.Add(new Label { Text = Lang.T("No PKI groups configured."), Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 6, 0, 0) });
        // Tracks the outlined tile among this refresh's tiles. Every Select closure shares this
        // variable, so selecting one tile removes the border from the previous one.
        Panel? activeTile = null;
        // Docked Top tiles stack in reverse order of adding.
        foreach (var g in Enumerable.Reverse(groups))
        {
            // A group that is missing from the status map counts as unchanged and gets a green
            // tile.
            bool changed = status.TryGetValue(g.Name, out var st) && st.HasChanges;
            var tile = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = changed ? clrOrange : clrGreen, Cursor = Cursors.Hand, Padding = new Padding(10, 4, 4, 4) };
            // For a group named Admins with 3 members and logged changes, the text is "Admins",
            // then "3 member(s)  ·  changes logged" on a second line.
            var lbl = new Label
            {
                Text = g.Name + "\n" + string.Format(Lang.T("{0} member(s)"), g.Members.Count) + (changed ? "  ·  " + Lang.T("changes logged") : ""),
                Dock = DockStyle.Fill, ForeColor = clrText, Font = new Font("Segoe UI", 8.5f), Cursor = Cursors.Hand
            };
            tile.Controls.Add(lbl);
            // Select is declared inside the loop so it captures this iteration's tile and group.
            // The members it shows are the ones read during this refresh, not reread from AD.
            void Select()
            {
                if (activeTile != null) activeTile.BorderStyle = BorderStyle.None;
                activeTile = tile;
                tile.BorderStyle = BorderStyle.FixedSingle;
                ShowGroupDetail(pnlRight, g.Name, g.Dn, g.Members);
            }
            tile.Click += (_, _) => Select();
            // The label fills the tile and receives the clicks over it, so it needs the same
            // handler as the tile.
            lbl.Click  += (_, _) => Select();
            pnlList.Controls.Add(tile);
        }
        pnlList.ResumeLayout();
    }

    /// <summary>
    /// Rebuilds the right panel from scratch for one group, using the supplied member list plus the
    /// change history loaded for the group name on the calling thread.
    /// </summary>
    private static void ShowGroupDetail(Panel pnlRight, string name, string dn,
        List<(string DisplayName, string SamAccountName, string ObjectType, string Dn)> members)
    {
        pnlRight.SuspendLayout();
        pnlRight.Controls.Clear();
        // History is looked up by the group's configured name, the same key that
        // PopulateGroupsPanel passes to SaveGroupSnapshot.
        var history = AuditService.LoadGroupChanges(name);
        var lvChanges = new ListView { Dock = DockStyle.Top, Height = 220, View = View.Details, FullRowSelect = true, GridLines = true, Font = new Font("Segoe UI", 8.5f) };
        lvChanges.Columns.Add("Detected", 140); lvChanges.Columns.Add("Change", 80); lvChanges.Columns.Add("Member", 200);
        lvChanges.Columns.Add("Type", 70); lvChanges.Columns.Add("Detected by", 120);
        foreach (var c in history)
        {
            var it = new ListViewItem(c.DetectedAt);
            // A change entry without a display name falls back to its account name.
            it.SubItems.Add(c.ChangeType); it.SubItems.Add(string.IsNullOrEmpty(c.MemberDisplay) ? c.MemberSam : c.MemberDisplay);
            it.SubItems.Add(c.MemberType); it.SubItems.Add(c.DetectedBy);
            lvChanges.Items.Add(it);
        }
        var lvMembers = new ListView { Dock = DockStyle.Top, Height = 260, View = View.Details, FullRowSelect = true, GridLines = true, Font = new Font("Segoe UI", 8.5f) };
        lvMembers.Columns.Add("Display Name", 200); lvMembers.Columns.Add("Account", 150); lvMembers.Columns.Add("Type", 70); lvMembers.Columns.Add("Distinguished Name", 360);
        foreach (var m in members)
        {
            var it = new ListViewItem(m.DisplayName);
            it.SubItems.Add(m.SamAccountName); it.SubItems.Add(m.ObjectType); it.SubItems.Add(m.Dn);
            lvMembers.Items.Add(it);
        }
        Label Head(string t) => new Label { Text = t, Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120), TextAlign = ContentAlignment.BottomLeft };
        // Docked Top: added bottom-up.
        pnlRight.Controls.Add(lvChanges);
        pnlRight.Controls.Add(Head(string.Format(Lang.T("Change history ({0})"), history.Count)));
        pnlRight.Controls.Add(lvMembers);
        pnlRight.Controls.Add(Head(string.Format(Lang.T("Members ({0})"), members.Count)));
        // Because Top docking is applied bottom-up, the panel reads from the top: name and DN,
        // members heading, members list, history heading, history list.
        pnlRight.Controls.Add(new Label { Text = name + "   " + dn, Dock = DockStyle.Top, Height = 24, ForeColor = Color.FromArgb(90, 100, 120) });
        pnlRight.ResumeLayout();
    }
}
