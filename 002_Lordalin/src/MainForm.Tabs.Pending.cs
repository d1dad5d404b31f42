/*
 * Builds the Pending tab: a refresh bar, a read-only grid of pending certificate requests with an
 * empty-state label, and three full-size views stacked in the same area (detail, decline and
 * issue) that are switched by toggling Visible. Refresh goes through an optional trial check,
 * hides any open detail and awaits LoadPendingAsync. A grid click looks the row's Req ID up in
 * _pendingDetails and opens the detail view. The Issue, Decline and confirm handlers all act on
 * the shared _currentDetail and do nothing while it is null. When SmtpMode is "None" they skip the
 * email sub-panels and ask for a simple Yes/No confirmation instead.
 */
using Lordalin.Models;

namespace Lordalin;

public partial class MainForm
{
    // ── Tab 2: Pending ────────────────────────────────────────────────────────

    private Panel BuildTabPending()
    {
        var tab = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        // Refresh button above grid (or watermark)
        var topBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(230, 236, 248), Padding = new Padding(8, 0, 8, 0) };
        // Besides going into _trialRefreshButtons, the same button instance is passed to
        // ConsumeTrialRefresh in the click handler below, so the trial check can act on the button
        // that was pressed.
        var btnRefresh = MakeButton("  ↻  Refresh", 8, ClrRefreshGreen, 130);
        _trialRefreshButtons.Add(btnRefresh);
        topBar.Controls.Add(btnRefresh);

        // Selection is one full row at a time and editing is off. Rows grow in height to fit
        // wrapped text. Column widths stay fixed because column autosizing is None, so wide
        // content scrolls horizontally instead of squeezing the columns.
        _gridPending = MakeGrid();
        _gridPending.ReadOnly = true;
        _gridPending.MultiSelect = false;
        _gridPending.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridPending.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        _gridPending.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _gridPending.ScrollBars = ScrollBars.Both;

        // The first argument is the column name and is used as a key elsewhere: the click handler
        // reads the "ReqId" cell by name, so renaming that column breaks the detail lookup. The
        // Status column has an empty header.
        AddColFixed(_gridPending, "Status",    "",            50);
        AddColFixed(_gridPending, "ReqId",     "Req ID",      75);
        AddColFixed(_gridPending, "Requester", "Requester",   200);
        AddColFixed(_gridPending, "Submitted", "Request Date", 150);
        AddColFixed(_gridPending, "CN",        "Common Name", 220);
        AddColFixed(_gridPending, "OU",        "Org Unit",    180);
        AddColFixed(_gridPending, "Template",  "Template",    220);
        AddColFixed(_gridPending, "CAName",    "Issuing CA",  180);

        // Status is centred and drawn in an 11pt bold font. It cannot be sorted by clicking its
        // header.
        _gridPending.Columns["Status"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _gridPending.Columns["Status"]!.DefaultCellStyle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        _gridPending.Columns["Status"]!.SortMode = DataGridViewColumnSortMode.NotSortable;

        // Common Name and Org Unit wrap instead of being clipped, and AllCells row sizing then
        // makes the row taller to show the extra lines.
        foreach (string col in new[] { "CN", "OU" })
        {
            _gridPending.Columns[col]!.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // Mono sizes AllCells rows without the cell padding, so a padded wrapped cell's text no
            // longer fits and is not drawn (the Common Name stayed empty): padding on Windows only.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                _gridPending.Columns[col]!.DefaultCellStyle.Padding = new Padding(4, 3, 4, 3);
        }

        // Watermark: shows when grid is empty / not loaded
        _lblPendingWatermark = MakeEmptyState("No pending requests found.", null, null, new Size(480, 120));
        // The grid starts hidden, so the watermark is what shows until something makes the grid
        // visible.
        _gridPending.Visible = false;

        // Only under a Trial license must ConsumeTrialRefresh return true; if it returns false the
        // click is dropped. Other license states refresh directly. The detail view is hidden
        // before reloading so it cannot stay in front of the refreshed grid.
        btnRefresh.Click += async (_, _) =>
        {
            if (_licenseStatus == Models.AppSettings.LicenseStatus.Trial && !ConsumeTrialRefresh(btnRefresh)) return;
            HidePendingDetail();
            await LoadPendingAsync();
        };

        // Single-click opens details in the detail panel.
        //
        // Only react to clicks on a real data cell; header clicks arrive
        // with RowIndex == -1.
        _gridPending.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            // A null cell value becomes an empty string. Any Req ID without an entry in
            // _pendingDetails is ignored without a message.
            var reqId = _gridPending.Rows[e.RowIndex].Cells["ReqId"].Value?.ToString() ?? "";
            if (!_pendingDetails.TryGetValue(reqId, out var rd)) return;
            ShowPendingDetail(rd);
        };

        // ── Detail panel ──────────────────────────────────────────────────────
        _pnlPendingDetail = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false };

        // Header controls use absolute x positions: Back at 8, the title from 120 to 770, Issue at
        // 780 with width 110 (ending at 890), and Decline at 898, which leaves an 8 px gap between
        // the two action buttons.
        var detailHeader = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(230, 236, 248), Padding = new Padding(8, 0, 8, 0) };
        var btnBack      = MakeButton("  ← Back",    8, ClrBtnGray, 100);
        _lblDetailTitle  = new Label  { AutoSize = false, Location = new Point(120, 0), Size = new Size(650, 48), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(30,60,120) };
        var btnIssue    = MakeButton("  ✓  Issue",   780, ClrBtnGreen, 110);
        var btnDecline  = MakeButton("  ✗  Decline", 898, ClrBtnRed, 110);
        detailHeader.Controls.AddRange(new Control[] { btnBack, _lblDetailTitle, btnIssue, btnDecline });

        var detailBody = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 8), BackColor = ClrBackground };
        _rtfPendingDetail = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = ClrBackground, Font = new Font("Segoe UI", 9.5F), ScrollBars = RichTextBoxScrollBars.Vertical };
        detailBody.Controls.Add(_rtfPendingDetail);

        // The Fill body is added before the Top header because WinForms docks the last-added
        // control first. This lets the header claim its 48 px strip and the body fill the rest.
        _pnlPendingDetail.Controls.Add(detailBody);
        _pnlPendingDetail.Controls.Add(detailHeader);

        btnBack.Click    += (_, _) => HidePendingDetail();
        btnIssue.Click   += (_, _) =>
        {
            if (_currentDetail == null) return;
            // With no mail configured, a confirmation box replaces the issue sub-panel. Its
            // default button is Yes, whereas the decline box below defaults to No.
            if (_userSettings.SmtpMode == "None")
            {
                if (MessageBox.Show($"Issue certificate for request {_currentDetail.RequestId}?\n\nNo notification email will be sent.", "Confirm Issue", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
                // The task is discarded, so this handler returns without awaiting the issue. The
                // decline path, by contrast, awaits its call.
                _ = IssuePendingRequestAsync(_currentDetail);
            }
            else ShowPendingIssue(_currentDetail);
        };
        btnDecline.Click += async (_, _) =>
        {
            if (_currentDetail == null) return;
            if (_userSettings.SmtpMode == "None")
            {
                // The request is copied into a local so that the message text and the decline call
                // both use the same object.
                var rd = _currentDetail;
                var confirm = MessageBox.Show(this, $"Decline request {rd.RequestId} from {rd.CAName}?\n\nNo notification email will be sent.", "Confirm Decline", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (confirm == DialogResult.Yes) await DeclinePendingRequestAsync(rd);
            }
            else ShowPendingDecline(_currentDetail);
        };

        // ── Decline sub-panel ─────────────────────────────────────────────────
        _pnlPendingDecline = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false };

        var dHeader = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(230, 236, 248), Padding = new Padding(8,0,8,0) };
        var dBack   = MakeButton("  ← Back", 8, ClrBtnGray, 100);
        _lblDeclineTitle = new Label { AutoSize = false, Location = new Point(120, 0), Size = new Size(700, 48), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(30,60,120) };
        // Confirm Decline starts disabled, and nothing in this method enables it. Like the issue
        // confirm button, it is registered in _readOnlyGuards.
        _btnConfirmDecline = MakeButton("  ✗  Confirm Decline", 900, ClrBtnRed, 160);
        _btnConfirmDecline.Enabled = false;
        _readOnlyGuards.Add(_btnConfirmDecline);
        dHeader.Controls.AddRange(new Control[] { dBack, _lblDeclineTitle, _btnConfirmDecline });

        var dRight = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Padding = new Padding(16, 24, 24, 16) };
        var dEmailLbl   = new Label { Text = "Email Preview:", Dock = DockStyle.Top, Height = 22, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(30,60,120) };
        _rtfDeclineBody = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = new Font("Segoe UI", 9F), BackColor = Color.FromArgb(248, 250, 255), BorderStyle = BorderStyle.FixedSingle };
        dRight.Controls.Add(_rtfDeclineBody);
        dRight.Controls.Add(dEmailLbl);

        // Inside the 420 px left column, children are placed by absolute Location, so the panel
        // Padding does not move them. At x=32 with width 356 they end at 388, leaving 32 px at the
        // right edge. The reasons list spans y 108 to 368, and the custom-reason label sits below
        // it at 376.
        var dLeft = new Panel { Dock = DockStyle.Left, Width = 420, BackColor = ClrBackground, Padding = new Padding(32, 24, 16, 16) };
        var dEmailLbl2   = new Label { Text = "Certificate Requester EMAIL:", Location = new Point(32, 24), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(30,60,120) };
        _txtDeclineEmail = new TextBox { Location = new Point(32, 48), Width = 356, Font = new Font("Segoe UI", 10F) };
        var dReasonsLbl  = new Label { Text = "Decline Reasons:", Location = new Point(32, 84), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(30,60,120) };
        // The reasons list is created empty here. It stacks its entries vertically without
        // wrapping and scrolls once they exceed 260 px.
        _pnlDeclineReasons = new FlowLayoutPanel { Location = new Point(32, 108), Size = new Size(356, 260), FlowDirection = FlowDirection.TopDown, AutoScroll = true, WrapContents = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
        var dCustomLbl   = new Label { Text = "Custom Reason (optional):", Location = new Point(32, 376), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(30,60,120) };
        _txtCustomReason = new TextBox { Location = new Point(32, 398), Width = 356, Font = new Font("Segoe UI", 9F), PlaceholderText = "Enter a custom decline reason…" };
        dLeft.Controls.Add(dEmailLbl2);
        dLeft.Controls.Add(_txtDeclineEmail);
        dLeft.Controls.Add(dReasonsLbl);
        dLeft.Controls.Add(_pnlDeclineReasons);
        dLeft.Controls.Add(dCustomLbl);
        dLeft.Controls.Add(_txtCustomReason);

        // Add order Fill, then Left, then Top makes the header dock first, the form column take
        // the left 420 px, and the email preview fill what remains.
        _pnlPendingDecline.Controls.Add(dRight);
        _pnlPendingDecline.Controls.Add(dLeft);
        _pnlPendingDecline.Controls.Add(dHeader);

        // Back returns to the detail view, not the grid, and leaves _currentDetail unchanged.
        dBack.Click += (_, _) => { _pnlPendingDecline.Visible = false; _pnlPendingDetail.Visible = true; };
        // The request is read from _currentDetail when the button is clicked, not when the panel
        // was opened.
        _btnConfirmDecline.Click += async (_, _) => { if (_currentDetail != null) await DeclinePendingRequestAsync(_currentDetail); };

        // ── Issue sub-panel ───────────────────────────────────────────────────
        _pnlPendingIssue = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false };

        var iHeader = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(230, 236, 248), Padding = new Padding(8,0,8,0) };
        var iBack   = MakeButton("  ← Back", 8, ClrBtnGray, 100);
        _lblIssueTitle = new Label { AutoSize = false, Location = new Point(120, 0), Size = new Size(700, 48), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(20, 100, 40) };
        var iConfirm = MakeButton("  ✓  Confirm & Issue", 900, ClrBtnGreen, 170);
        _readOnlyGuards.Add(iConfirm);
        iHeader.Controls.AddRange(new Control[] { iBack, _lblIssueTitle, iConfirm });

        var iRight      = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Padding = new Padding(16, 24, 24, 16) };
        var iEmailLbl   = new Label { Text = "Email Preview:", Dock = DockStyle.Top, Height = 22, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(30,60,120) };
        _rtfIssueBody   = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = new Font("Segoe UI", 9F), BackColor = Color.FromArgb(248, 250, 255), BorderStyle = BorderStyle.FixedSingle };
        iRight.Controls.Add(_rtfIssueBody);
        iRight.Controls.Add(iEmailLbl);

        var iLeft       = new Panel { Dock = DockStyle.Left, Width = 420, BackColor = ClrBackground, Padding = new Padding(32, 24, 16, 16) };
        var iEmailLbl2  = new Label { Text = "Certificate Requester EMAIL:", Location = new Point(32, 24), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(30,60,120) };
        _txtIssueEmail  = new TextBox { Location = new Point(32, 48), Width = 356, Font = new Font("Segoe UI", 10F) };
        var iHint       = new Label { Text = "Leave blank to issue without sending a notification.", Location = new Point(32, 76), Size = new Size(356, 18), Font = new Font("Segoe UI", 8.5F, FontStyle.Italic), ForeColor = Color.FromArgb(100, 100, 120) };
        iLeft.Controls.Add(iEmailLbl2);
        iLeft.Controls.Add(_txtIssueEmail);
        iLeft.Controls.Add(iHint);

        _pnlPendingIssue.Controls.Add(iRight);
        _pnlPendingIssue.Controls.Add(iLeft);
        _pnlPendingIssue.Controls.Add(iHeader);

        // As with the decline sub-panel, Back only swaps visibility back to the detail view.
        iBack.Click += (_, _) => { _pnlPendingIssue.Visible = false; _pnlPendingDetail.Visible = true; };
        iConfirm.Click += async (_, _) => { if (_currentDetail != null) await IssuePendingRequestAsync(_currentDetail); };

        // The grid, the watermark and the three views all share the area below the top bar. Which
        // one is seen depends only on their Visible flags. topBar is added last, so it docks first
        // and stays across the top of all of them.
        tab.Controls.Add(_gridPending);
        tab.Controls.Add(_lblPendingWatermark);
        tab.Controls.Add(_pnlPendingDetail);
        tab.Controls.Add(_pnlPendingDecline);
        tab.Controls.Add(_pnlPendingIssue);
        tab.Controls.Add(topBar);
        return tab;
    }
}
