using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Builds the group membership monitor inside the given detail panel: a header with Refresh, a
    /// 240 px tile list on the left, a 1 px divider and a scrolling detail area on the right.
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
        // The instruction label stays in the right panel until a group is selected.
        pnlRight.Controls.Add(lblInstruct);

        Panel? activeTile = null;
        var _selectedGroupOnRefresh = "";


        // Refresh repopulates through the same routine as the first load, on the same three
        // panels.
        btnRefresh.Click += async (_, _) => await PopulateGroupsPanel(detail, pnlList, pnlRight);

        detail.VisibleChanged += async (_, _) =>
        {
            // Loads the groups only the first time the panel becomes visible; once the list holds
            // tiles, later visibility changes leave it alone and only the Refresh button reloads
            // it.
            if (!detail.Visible || pnlList.Controls.Count > 0) return;
            await PopulateGroupsPanel(detail, pnlList, pnlRight);
        };

        detail.Controls.Add(pnlRight);       // Fill first → DockStyle.Fill
        detail.Controls.Add(panelDivider);   // Left divider
        detail.Controls.Add(pnlList);        // Left tile panel
        // Controls dock in reverse order of addition, so the header added last claims the top
        // strip first, then the list and divider take the left edge, and pnlRight fills whatever
        // space remains.
        detail.Controls.Add(panelHdr);       // Top — added last so it docks first
    }

}
