/*
 * Helpers for a main form that draws its own title bar, resize grips and navigation tabs, and for
 * its About, Operational Tasks and Health View areas, followed by small predicates over XML "add"
 * entries, IIS bindings and certificate entries. The title bar hands drags to Windows' own move
 * loop, and the grips are laid out between the title and status panels. Switching an Operational
 * Tasks section reads the shared `_currentOpsSection` to close the previous section's flyouts
 * before overwriting it. It then loads data for the new section, using the `_pendingLoaded` and
 * `_templatesLoaded` flags for one-time loads, and saves the choice to user settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    #region Window chrome

    void MinimizeWindow() => WindowState = FormWindowState.Minimized;

    /// <summary>
    /// Anything other than Maximized, including Minimized, becomes Maximized; only Maximized goes
    /// back to Normal.
    /// </summary>
    void ToggleMaximizeWindow() =>
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

    /// <summary>
    /// Shows the overlapping-squares glyph while maximized and the single square otherwise, so it
    /// reflects the state at the time of the call.
    /// </summary>
    void UpdateMaximizeGlyph(Button btnWinMax) =>
        btnWinMax.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";

    /// <summary>
    /// A left double-click toggles maximize; a single left press inside the edge band starts a
    /// native window move.
    /// </summary>
    void TitleBarMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // Clicks is 2 on the second press of a double-click, so the toggle returns before any drag
        // begins.
        if (e.Clicks == 2)
        {
            ToggleMaximizeWindow();
            return;
        }

        // Leave the outer edges to the resize grips.
        var pt = PointToClient(Cursor.Position);
        // A 6-pixel band on every side is left alone so presses there reach the resize grips
        // instead of moving the window.
        if (pt.X < 6 || pt.X > ClientSize.Width - 6 || pt.Y < 6 || pt.Y > ClientSize.Height - 6) return;

        const int WM_NCLBUTTONDOWN = 0xA1;
        const int HTCAPTION        = 2;
        // The press is re-sent as a non-client press on the caption, so Windows runs its own move
        // loop. Mouse capture is released first so the clicked control does not keep the mouse.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
    }

    /// <summary>
    /// Remembers which tab was selected when status text is present, and resets to -1 once the text
    /// is empty. If `_tabs` is null while text is present, the stored value is left unchanged.
    /// </summary>
    void TrackStatusOwningTab()
    {
        if (_tabs != null && !string.IsNullOrEmpty(_statusLabel.Text))
        {
            _statusOwningTab = _tabs.SelectedIndex;
            return;
        }
        if (string.IsNullOrEmpty(_statusLabel.Text))
            _statusOwningTab = -1;
    }

    /// <summary>
    /// Owner-draws one navigation tab. Colors depend on dark mode and on whether this is the
    /// selected index.
    /// </summary>
    void DrawNavTabItem(DrawItemEventArgs e)
    {
        bool selected = e.Index == _tabs.SelectedIndex;
        Color back, fore;
        if (_userSettings.DarkMode)
        {
            back = selected ? DkNavAct : DkNav;
            fore = Color.White;
            // While drawing item 0 in dark mode, a strip the full width of the tab control is
            // painted in the nav color. This fills the 2-pixel gaps and the area past the last tab
            // before the other items are drawn over it.
            if (e.Index == 0)
            {
                var strip = new Rectangle(0, e.Bounds.Top, _tabs.Width, e.Bounds.Height);
                using var stripBrush = new SolidBrush(DkNav);
                e.Graphics.FillRectangle(stripBrush, strip);
            }
        }
        else
        {
            back = selected ? Color.FromArgb(220, 235, 255) : ClrBtnBlue;
            fore = selected ? Color.FromArgb(20, 60, 120) : Color.White;
        }

        // Each item is inset 2 pixels on each side, leaving a 4-pixel gap between neighbouring
        // tabs.
        var rect = new Rectangle(e.Bounds.X + 2, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height);
        using var brush = new SolidBrush(back);
        e.Graphics.FillRectangle(brush, rect);
        TextRenderer.DrawText(e.Graphics, _tabs.TabPages[e.Index].Text, _tabs.Font, rect, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// Grips are 5 pixels wide and span the space between whichever of the title and status panels
    /// are visible. For example, a 600-pixel client height with a 32-pixel title and 24-pixel
    /// status gives grips 544 tall starting at y 32. The height is clamped to 0 when the panels
    /// overlap.
    /// </summary>
    void LayoutSideGrips(Panel pnlTitle, Panel pnlStatus, EdgeResizer gripLeft, EdgeResizer gripRight)
    {
        int top    = pnlTitle.Visible ? pnlTitle.Height : 0;
        int bottom = pnlStatus.Visible ? pnlStatus.Height : 0;
        int height = Math.Max(0, ClientSize.Height - top - bottom);
        gripLeft.Bounds  = new Rectangle(0, top, 5, height);
        gripRight.Bounds = new Rectangle(ClientSize.Width - 5, top, 5, height);
    }

    /// <summary>
    /// The bottom grip is the last 5 pixels of the status panel, across its full width.
    /// </summary>
    static void LayoutStatusGrip(Panel pnlStatus, EdgeResizer statusGripB) =>
        statusGripB.Bounds = new Rectangle(0, pnlStatus.Height - 5, pnlStatus.Width, 5);

    #endregion

    #region About panel

    /// <summary>
    /// Centers the picture and label as one block of picture height plus a 12-pixel gap plus 30.
    /// For example, a 400-high panel with a 128-high picture gives a block of 170 and a top of 200
    /// - 85 = 115, never less than 8. A zero-sized panel is skipped.
    /// </summary>
    static void CenterAboutContent(Panel pnl, PictureBox pic, Label lbl)
    {
        int w = pnl.Width;
        int h = pnl.Height;
        if (w <= 0 || h <= 0) return;

        int block = pic.Height + 12 + 30;
        int top   = Math.Max(8, h / 2 - block / 2);
        pic.Location = new Point(w / 2 - pic.Width / 2, top);
        // The label keeps a 20-pixel margin each side but is never narrower than 40.
        lbl.Size     = new Size(Math.Max(40, w - 40), 40);
        lbl.Location = new Point(20, pic.Bottom + 12);
    }

    static void CenterAboutContentIfVisible(Panel pnl, PictureBox pic, Label lbl)
    {
        if (pnl.Visible) CenterAboutContent(pnl, pic, lbl);
    }

    #endregion

    #region Operational tasks

    /// <summary>
    /// The clicked nav panel's Tag holds the section name, which is matched against the section
    /// tuples to choose the visible panel.
    /// </summary>
    void SelectOpsSection(Panel btn, (string Name, string Caption, Panel Panel)[] sections, Panel pnlNav)
    {
        string section = (string)btn.Tag;

        // These checks compare against the section being left, so they must run before
        // `_currentOpsSection` is overwritten.
        if (_currentOpsSection == "Pending Requests") HidePendingDetail();
        if (_currentOpsSection == "Failed & Denied")  HideFailedDetail(false);
        if (_currentOpsSection == "Scheduled Tasks")  _closeSchedTaskFlyout();
        _currentOpsSection = section;

        foreach (var (name, _, panel) in sections)
            panel.Visible = name == section;

        // Restyles every Panel in the nav; other control types are skipped. In dark mode all child
        // text is white; in light mode the active item gets dark-blue text on a pale background.
        foreach (Control c in pnlNav.Controls)
        {
            if (c is not Panel navBtn) continue;
            bool active = navBtn == btn;
            if (_userSettings.DarkMode)
            {
                navBtn.BackColor = active ? DkNavAct : DkNav;
                foreach (Control child in navBtn.Controls)
                    child.ForeColor = Color.White;
                continue;
            }
            navBtn.BackColor = active ? Color.FromArgb(220, 235, 255) : ClrBtnBlue;
            foreach (Control child in navBtn.Controls)
                child.ForeColor = active ? Color.FromArgb(20, 60, 120) : Color.White;
        }

        // Failed & Denied, Review CRL, Health View and Scheduled Tasks reload on every visit.
        // Pending Requests and Templates load only once, because their flag is set before the load
        // starts.
        if (section == "Failed & Denied")
            LoadFailedAsync();
        if (section == "Pending Requests" && !_pendingLoaded)
        {
            _pendingLoaded = true;
            LoadPendingAsync();
        }
        if (section == "Templates" && !_templatesLoaded)
        {
            _templatesLoaded = true;
            _loadTemplates();
        }
        if (section == "Review CRL")
            _loadReviewCrls();
        if (section == "Health View")
        {
            LoadDiskDataAsync();
            if (_diskGrid.Rows.Count > 0) ResizeDiskColumns();
            _pnlUrlFlyout.Visible = false;
            _grid2.ClearSelection();
            _grid2.CurrentCell = null;
        }
        if (section == "Scheduled Tasks")
            _scanOtherTasks();

        // The chosen section is saved on every switch, including reselecting the current one.
        _userSettings.LastOpsSection = section;
        _userSettings.Save();
    }

    void OpenOpsHelp()
    {
        // Selects tab 5 before asking the navigation callbacks to open the Help section and topic;
        // each callback is skipped when null.
        _tabs.SelectedIndex = 5;
        _navigateToSettingsSection?.Invoke("Help");
        _navigateToHelpTopic?.Invoke("Operational Tasks");
    }

    static void FitTaskCards(Panel scroll, FlowLayoutPanel flow)
    {
        // Cards take the scroll area's width less 40, but never less than 400. The flow panel is 4
        // pixels wider than the cards.
        int width = Math.Max(400, scroll.ClientSize.Width - 40);
        flow.Width = width + 4;
        foreach (Control c in flow.Controls)
            c.Width = width;
    }

    /// <summary>
    /// Holds the controls of one task card plus its description text and border color; Arrange
    /// positions them top to bottom.
    /// </summary>
    sealed class OpsTaskCard
    {
        public required Panel Card { get; init; }
        public required Label Number { get; init; }
        public required Label Priority { get; init; }
        public required Label Title { get; init; }
        public required Label Description { get; init; }
        public required Label StepsHeader { get; init; }
        public required List<Label> Steps { get; init; }
        public required Label RefsHeader { get; init; }
        public required List<LinkLabel> References { get; init; }
        public required string DescriptionText { get; init; }
        public Color BorderColor { get; init; }

        public void PaintBorder(PaintEventArgs e)
        {
            using var pen = new Pen(BorderColor, 1f);
            e.Graphics.DrawRectangle(pen, new Rectangle(0, 0, Card.Width - 1, Card.Height - 1));
        }

        /// <summary>
        /// Stacks the header row, description, steps and references, measuring wrapped text so each
        /// label is as tall as its content. With a width of 500 and a description measuring 40, y
        /// runs 12, 40, then 94 at the steps header. Cards narrower than 100 are left untouched.
        /// </summary>
        public void Arrange()
        {
            int w = Card.ClientSize.Width;
            if (w < 100) return;

            int y = 12;
            Number.Location   = new Point(16, y + 1);
            Number.Size       = new Size(28, 22);
            Priority.Location = new Point(50, y + 1);
            Priority.Size     = new Size(72, 20);
            Title.Location    = new Point(130, y);
            Title.Size        = new Size(Math.Max(60, w - 146), 22);
            y += 28;

            Description.Location = new Point(16, y);
            // Measuring with an unbounded height returns the height the text needs when wrapped at
            // w - 32; 4 pixels are added as padding.
            Description.Size = new Size(w - 32,
                TextRenderer.MeasureText(DescriptionText, Description.Font, new Size(w - 32, int.MaxValue), TextFormatFlags.WordBreak).Height + 4);
            y += Description.Height + 10;

            StepsHeader.Location = new Point(16, y);
            y += 20;
            foreach (var step in Steps)
            {
                step.Location = new Point(28, y);
                int h = TextRenderer.MeasureText(step.Text, step.Font, new Size(w - 44, int.MaxValue), TextFormatFlags.WordBreak).Height + 4;
                step.Size = new Size(w - 44, h);
                y += h + 2;
            }
            y += 8;

            RefsHeader.Location = new Point(16, y);
            y += 20;
            foreach (var link in References)
            {
                link.Location = new Point(28, y);
                link.Size     = new Size(w - 44, 18);
                y += 20;
            }
            y += 12;

            // The card height becomes the final y, so it grows or shrinks to fit its content plus
            // a 12-pixel bottom margin.
            Card.Height = y;
        }
    }

    #endregion

    #region Health view

    /// <summary>
    /// The selected row's Tag must be an int index within `_healthData`. The CA is then found by
    /// name or config, case-insensitively. Null is returned if there is no selection, the Tag is
    /// bad or the index is out of range, and the lookup also yields null when no CA matches.
    /// </summary>
    CaInfo? GetSelectedHealthCa()
    {
        if (_grid2.SelectedRows.Count == 0) return null;
        if (_grid2.SelectedRows[0].Tag is not int idx) return null;
        if (idx < 0 || idx >= _healthData.Count) return null;

        var health = _healthData[idx];
        return _caList.FirstOrDefault(c =>
            string.Equals(c.CAName, health.CAName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.CAConfig, health.CAConfig, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The button is enabled only when the app setting AllowCaServiceRestart is "1", at least one
    /// CA has a config with a resolvable host, and Manage CA is granted on at least one of them.
    /// </summary>
    void UpdateRestartCaButton(Button btnRestartCa, ToolTip ttRestart)
    {
        if (AuditService.GetAppKv("AllowCaServiceRestart", "0") != "1")
        {
            btnRestartCa.Enabled = false;
            string tip = "Restart CA Service is an opt-in feature.\nEnable it under Settings → Security → CA Service Control → \"Allow CA service restart from Health View\".\nYour Manage CA permission is not checked until this switch is turned on.";
            ttRestart.SetToolTip(btnRestartCa, tip);
            AppLogger.Info("Restart CA Service disabled: org-wide kill switch AllowCaServiceRestart=0.");
            return;
        }

        var pickable = _caList
            .Where(c => !string.IsNullOrWhiteSpace(c.CAConfig) &&
                        !string.IsNullOrWhiteSpace(CaServiceControl.HostFromConfig(c.CAConfig)))
            .ToList();
        if (pickable.Count == 0)
        {
            btnRestartCa.Enabled = false;
            ttRestart.SetToolTip(btnRestartCa, "No CAs with a resolvable host are available to restart.");
            return;
        }

        string? grantedCa = null;
        string firstReason = "";
        // CAs are checked in list order and the loop stops at the first grant. If none is granted,
        // the tooltip shows the reason from the first CA, or a generic message when that reason
        // was empty.
        foreach (var ca in pickable)
        {
            var (granted, reason) = CaManageRoleService.CheckManageCa(ca.CAConfig);
            if (string.IsNullOrEmpty(firstReason)) firstReason = reason;
            if (granted)
            {
                grantedCa = ca.CAName;
                break;
            }
        }

        btnRestartCa.Enabled = grantedCa != null;
        ttRestart.SetToolTip(btnRestartCa, grantedCa != null
            ? "Restart CertSvc on a selected CA. Manage CA role confirmed (e.g. '" + grantedCa + "')."
            : string.IsNullOrEmpty(firstReason) ? "You do not hold Manage CA on any configured CA." : firstReason);
        AppLogger.Info($"Restart CA Service — kill switch ON, pickable={pickable.Count}, enabled={btnRestartCa.Enabled}, grantedCa={grantedCa ?? "(none)"}.");
    }

    /// <summary>
    /// Posts the update to the UI thread's message queue, so it runs after the current event
    /// handler returns.
    /// </summary>
    void QueueRestartCaButtonUpdate(Button btnRestartCa, ToolTip ttRestart) =>
        BeginInvoke(new Action(() => UpdateRestartCaButton(btnRestartCa, ttRestart)));

    void UpdateRestartCaButtonIfVisible(Panel toolbar, Button btnRestartCa, ToolTip ttRestart)
    {
        if (toolbar.Visible) UpdateRestartCaButton(btnRestartCa, ttRestart);
    }

    static void PositionRestartCaButton(Panel toolbar, Button btnRestartCa) =>
        btnRestartCa.Location = new Point(Math.Max(0, toolbar.ClientSize.Width - btnRestartCa.Width - 8), 8);

    static bool TrySplitHealthPanes(SplitContainer split)
    {
        // Below 244 pixels two 120-pixel panes cannot both fit, so nothing changes. The splitter
        // is centered before the minimums are applied so the current distance already satisfies
        // them.
        if (split.Height < 244) return false;
        split.SplitterDistance = split.Height / 2;
        split.Panel1MinSize = 120;
        split.Panel2MinSize = 120;
        return true;
    }

    static bool TrySplitDiskEventsPanes(SplitContainer diskEventsSplit)
    {
        // Same pattern as the health split, across the width with 200-pixel minimums.
        if (diskEventsSplit.Width < 400) return false;
        diskEventsSplit.SplitterDistance = diskEventsSplit.Width / 2;
        diskEventsSplit.Panel1MinSize = 200;
        diskEventsSplit.Panel2MinSize = 200;
        return true;
    }

    void OpenCaEventFromGrid(DataGridViewCellEventArgs e)
    {
        // Header clicks (RowIndex -1) and out-of-range rows are ignored. Empty cells become empty
        // strings, and nothing happens if no navigation callback is set.
        if (e.RowIndex < 0 || e.RowIndex >= _caEventsGrid.Rows.Count) return;

        var row    = _caEventsGrid.Rows[e.RowIndex];
        string server = row.Cells["CeServer"].Value?.ToString() ?? "";
        string level  = row.Cells["CeLevel"].Value?.ToString() ?? "";
        string id     = row.Cells["CeId"].Value?.ToString() ?? "";
        if (_navigateToEventLogs != null)
        {
            _statusLabel.Text = $"Opening Event {id} on {server}…";
            _navigateToEventLogs(server, level, id);
        }
    }

    void CloseUrlFlyout()
    {
        _pnlUrlFlyout.Visible = false;
        _grid2.ClearSelection();
    }

    /// <summary>
    /// Keeps the close button 32 pixels in from the right edge of the title label.
    /// </summary>
    void PositionFlyoutCloseButton(Button btnCloseFlyout) =>
        btnCloseFlyout.Location = new Point(_lblUrlTitle.Width - 32, 4);

    List<CaHealthData> QueryCaHealthData() => HealthService.GetCAHealthData(_caList);

    void VerifyHealthChains() => HealthService.VerifyWithChain(_healthData);

    #endregion

    #region Shared helpers

    static IEnumerable<XElement> AddEntries(XElement section) => section.Elements("add");

    static bool IsUriEntry(XElement e) =>
        string.Equals(e.Attribute("key")?.Value, "URI", StringComparison.OrdinalIgnoreCase);

    static string? EntryAddress(XElement e) => (string?)e.Attribute("address");

    /// <summary>
    /// A null address is false. The prefix test also accepts "https".
    /// </summary>
    static bool IsHttpAddress(string? address) =>
        address?.StartsWith("http", StringComparison.OrdinalIgnoreCase) ?? false;

    static IEnumerable<IisService.BindingInfo> SiteBindings(IisService.SiteInfo site) => site.Bindings;

    static bool IsHttpsBinding(IisService.BindingInfo b) =>
        b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires an https binding with a non-blank thumbprint.
    /// </summary>
    static bool IsHttpsBindingWithCert(IisService.BindingInfo b) =>
        b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(b.CertThumbprint);

    static string BindingThumbprint(IisService.BindingInfo b) => b.CertThumbprint;

    /// <summary>
    /// Removes spaces and uppercases the thumbprint so thumbprints written in different formats
    /// compare equal.
    /// </summary>
    static string NormalizeThumbprint(IisService.BindingInfo b) =>
        b.CertThumbprint.Replace(" ", "").ToUpperInvariant();

    static bool HasValue(string t) => !string.IsNullOrEmpty(t);

    static string TrimPart(string p) => p.Trim();

    static bool IsDcComponent(string p) => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops the three-character "DC=" prefix, so "DC=corp" yields "corp".
    /// </summary>
    static string DcComponentValue(string p) => p.Substring(3);

    static string Quote(string s) => "\"" + s + "\"";

    static string QuotedHeader(DataGridViewColumn c) => "\"" + c.HeaderText + "\"";

    /// <summary>
    /// Only the first tuple item is tested for "Kerberos", case-insensitively.
    /// </summary>
    static bool IsKerberosEntry((string, string, string, string) e) =>
        e.Item1.IndexOf("Kerberos", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Backslashes become slashes so either separator works; any segment containing "mscep"
    /// matches, as in "Sites/CertSrv/mscep".
    /// </summary>
    static bool HasMscepSegment(string key) =>
        key.Replace('\\', '/').Split('/')
           .Any(seg => seg.IndexOf("mscep", StringComparison.OrdinalIgnoreCase) >= 0);

    static bool IsMscepApp(IisService.AppInfo app) =>
        app.Path.TrimStart('/').IndexOf("mscep", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Matches a segment containing "mscep" or one that is exactly "CertSrv", ignoring case.
    /// </summary>
    static bool IsEnrollmentSegment(string seg) =>
        seg.IndexOf("mscep", StringComparison.OrdinalIgnoreCase) >= 0 ||
        seg.Equals("CertSrv", StringComparison.OrdinalIgnoreCase);

    static bool MentionsHttps(string binding) => binding.Contains("https", StringComparison.OrdinalIgnoreCase);

    static string CertValidTo(CertificateEntry e) => e.ValidTo;

    static bool IsOnlineResponderName(string p) =>
        p.Contains("Online Responder", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A Purpose mentioning either "OCSP" or "Response Signing" counts as an OCSP signing
    /// certificate.
    /// </summary>
    static bool IsOcspSigningCert(CertificateEntry e) =>
        e.Purpose.Contains("OCSP", StringComparison.OrdinalIgnoreCase) ||
        e.Purpose.Contains("Response Signing", StringComparison.OrdinalIgnoreCase);

    #endregion
}
