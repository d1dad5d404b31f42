using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin;

public partial class MainForm
{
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
            // Right-aligns from the close button's width, so _btnCloseMembers must already exist
            // when the toolbar first resizes; the handler does not check for null.
            _btnMemberSearch.Left = _pnlMbrToolbar.ClientSize.Width - _btnCloseMembers.Width - _btnMemberSearch.Width - 8;
            // The search box sits 4 px to the left of the search button, so its position depends
            // on the line above running first.
            _txtMemberSearch.Left = _btnMemberSearch.Left - _txtMemberSearch.Width - 4;
        };

        _pnlMbrToolbar.Controls.AddRange(new Control[]
            { _lblGroupTitle, _btnAddMember, _btnRemoveMember, _txtMemberSearch, _btnMemberSearch });

        // Called once after the controls are added, because the resize handler does not run until
        // the toolbar changes size.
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

        // Multi-select means the action buttons are re-evaluated whenever the selection count
        // changes, including to zero.
        _lstMembers.SelectedIndexChanged += (_, __) => UpdateMemberActionButtons();

        rightPanel.Controls.Add(_lstMembers);
        rightPanel.Controls.Add(_lblStatus);
        // Added last so it docks first at the top; the status label then takes the bottom and the
        // member list fills what is left.
        rightPanel.Controls.Add(_pnlMbrToolbar);

        _currentGroupDn = null;
        _currentGroupName = null;
        // Cleared whenever the tab is rebuilt, so a search can never run against members left from
        // an earlier build.
        _membersCache = new List<(string, string, string, string)>();

        _btnMemberSearch.Click += (_, __) => PerformMemberSearch();
        // Enter in the search box runs the same search as the button.
        _txtMemberSearch.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) PerformMemberSearch(); };

        _btnAddMember.Click    += async (_, __) => await AddMemberAsync();
        _btnRemoveMember.Click += async (_, __) => await RemoveMemberAsync();

        tab.VisibleChanged += (_, __) =>
        {
            // Unlike the ACME tab, the group list reloads every time the tab becomes visible, even
            // when it already holds entries.
            if (tab.Visible)
                _ = LoadGroupListAsync();
        };

        tab.Controls.Add(rightPanel);
        tab.Controls.Add(divider);
        // Docked controls are laid out in reverse order of addition: the group list (added last)
        // takes the left 220 px, then the 1 px divider, and the right panel fills the rest.
        tab.Controls.Add(_pnlGroupList);

        return tab;
    }
}
