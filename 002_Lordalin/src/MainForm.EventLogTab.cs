/*
 * Builds and runs the Event Logs tab of the main form: a filter bar, a target-host picker with
 * remote Log and Source lists, an event grid with a detail pane under it, and a status line with a
 * sliding progress bar. BuildEventLogTab creates, docks and wires every control once. Picking a
 * host or a log only fills the Log and Source lists from that machine's event log service; it
 * never loads the grid. PopulateEvtGrid puts rows in the grid and stores each row's full message
 * and key/value data in its Tag, and ShowEventDetail reads them back when one row is selected.
 * evtAllRows keeps the last full result, so ApplyMsgFilter can narrow the grid by message text
 * without querying again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Runs once to create the tab page. Controls are created first, then added to docked panels in
    /// reverse visual order, then handlers are wired. The fetch, export, level and ID handlers go
    /// to a separate scope object rather than to methods of this form.
    /// </summary>
    private void BuildEventLogTab()
    {
        // The tab page is created before anything reads eventLogTab.BackColor for the status label
        // further down, so this has to stay first.
        eventLogTab = new TabPage("Event Logs");
        var panel = new Panel { Dock = DockStyle.Fill };

        // Controls
        var lblFrom  = Lbl(Lang.T("From"),      10,  12, 34);
        // Both date pickers and the "To" label are hidden further down and only appear when the
        // timeframe list is on its Custom entry.
        evtDtpFrom   = new DateTimePicker { Left = 48, Top = 10, Width = 155, Format = DateTimePickerFormat.Short };
        evtLblTo2    = Lbl(Lang.T("To"),        213, 12, 26);
        evtDtpTo     = new DateTimePicker { Left = 243, Top = 10, Width = 155, Format = DateTimePickerFormat.Short };

        // Each timeframe item is an anonymous object with Text and Hours. Hours 0 means All, a
        // positive number is a window in hours (168 is 7 days), and -1 marks Custom.
        var lblTf    = Lbl(Lang.T("Timeframe"), 415, 12, 72);
        _evtCmbTimeframe = new ComboBox
        {
            Left = 492, Top = 9, Width = 150,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Right-clicking the timeframe list resets it to All. Setting the index also raises
        // SelectedIndexChanged, and the explicit call below hides the custom date fields again
        // either way.
        _evtCmbTimeframe.MouseDown += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                _evtCmbTimeframe.SelectedIndex = 0; // All
                SetTimeframeCustomMode(false);
            }
        };

        // Populate timeframe options — add a new label here to add an option
        void AddTf(string label, int hours) =>
            _evtCmbTimeframe.Items.Add(new { Text = label, Hours = hours });

        // The order here fixes the indexes used elsewhere: All is 0, Last 8h is 4, and Custom is
        // the last entry.
        AddTf(Lang.T("All"),      0);
        AddTf(Lang.T("Last 1h"),  1);
        AddTf(Lang.T("Last 2h"),  2);
        AddTf(Lang.T("Last 4h"),  4);
        AddTf(Lang.T("Last 8h"),  8);
        AddTf(Lang.T("Last 24h"), 24);
        AddTf(Lang.T("Last 48h"), 48);
        AddTf(Lang.T("Last 7d"),  168);
        AddTf(Lang.T("Last 14d"), 336);
        AddTf(Lang.T("Last 30d"), 720);
        AddTf(Lang.T("Custom…"),  -1);

        // DisplayMember "Text" makes the list show each anonymous item's label instead of its
        // ToString form.
        _evtCmbTimeframe.DisplayMember = "Text";
        // Index 4 is the fifth item added above, Last 8h (Hours = 8). If an option is inserted
        // earlier in the list, this index has to move with it.
        _evtCmbTimeframe.SelectedIndex = 4; // default: Last 8h
        // The items are anonymous types, so Hours is read through dynamic. Only the Custom entry
        // (Hours == -1) shows the date pickers; any other choice hides them.
        _evtCmbTimeframe.SelectedIndexChanged += (_, _) =>
            SetTimeframeCustomMode(_evtCmbTimeframe.SelectedItem is { } tf && (int)((dynamic)tf).Hours == -1);

        // The level list shows EvtLevelNames translated through Lang.T, in the same order, so a
        // selected index maps back to the untranslated name at that position.
        var lblLevel  = Lbl(Lang.T("Level:"),    670, 12, 46);
        _evtCmbLevel = new ComboBox
        {
            Left = 720, Top = 9, Width = 130,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        _evtCmbLevel.Items.AddRange(EvtLevelNames.Select(Lang.T).ToArray());
        // Index 0 is "All", so no level filter applies at start.
        _evtCmbLevel.SelectedIndex = 0;

        // The Event ID box has no handler of its own here; its key handling is wired to the scope
        // object at the end of the method.
        var lblId    = Lbl(Lang.T("Event ID:"),  862, 12, 58);
        _evtTxtId     = new TextBox { Left = 920, Top = 9, Width = 80 };

        var lblMsg   = Lbl(Lang.T("Message:"),    1012, 12, 58);
        evtTxtMsg    = new TextBox { Left = 1069, Top = 9, Width = 280 };

        // Fetch and Export get their Click handlers at the end of the method, after the scope
        // object exists.
        _evtBtnFetch  = new Button { Text = Lang.T("Fetch Logs"), Left = 1357, Top = 7, Width = 96, Height = 28 };
        evtBtnExport = new Button { Text = Lang.T("Export"),     Left = 1461, Top = 7, Width = 80, Height = 28 };

        // Pressing Enter in the message box starts a fetch by clicking the Fetch button in code,
        // so both paths run the same handler.
        evtTxtMsg.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) _evtBtnFetch.PerformClick(); };

        // The bar's controls keep their places inside their own strip at the top of the dock stack.
        var evtBar = new Panel { Dock = DockStyle.Top, Height = 42 };
        // The bar keeps absolute Left/Top positions inside its own Dock=Top strip, so adding or
        // removing a control here does not shift the others.
        evtBar.Controls.AddRange([lblFrom, evtDtpFrom, evtLblTo2, evtDtpTo, lblTf, _evtCmbTimeframe,
                                  lblLevel, _evtCmbLevel, lblId, _evtTxtId, lblMsg, evtTxtMsg,
                                  _evtBtnFetch, evtBtnExport]);

        // Hide custom date fields by default
        evtDtpFrom.Visible = false;
        // Custom mode starts hidden. This matches the default Last 8h selection, whose Hours is
        // not -1.
        evtLblTo2.Visible  = false;
        evtDtpTo.Visible   = false;

        // Event detail drawer — shown below the grid (split panel)
        evtDetailHeader = new Panel
        {
            Dock    = DockStyle.Top,
            Height  = 28,
            Visible = false
        };
        // The close button has no Dock or Anchor. The header's Layout handler puts it 4 px from
        // the right edge and centres it vertically; for example a 28 px header and a 22 px button
        // give y = 3.
        btnEvtDetailClose = new Button
        {
            Text      = "✕",
            Width     = 22,
            Height    = 22,
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderSize = 0 },
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 8, FontStyle.Bold),
            Cursor    = Cursors.Hand
        };
        // Manually anchor to top-right
        evtDetailHeader.Layout += (_, _) =>
            btnEvtDetailClose.Location = new Point(
                evtDetailHeader.Width - btnEvtDetailClose.Width - 4,
                (evtDetailHeader.Height - btnEvtDetailClose.Height) / 2);

        // The title fills whatever is left of the header beside the close button. ShowEventDetail
        // and the close handler both rewrite its text and colour.
        lblEvtDetailTitle = new Label
        {
            Dock      = DockStyle.Fill,
            Text      = Lang.T("  Select an event to view details"),
            Font      = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.White
        };
        // The close button is added before the Fill label so it is on top in z-order and the label
        // does not paint over it.
        evtDetailHeader.Controls.AddRange([btnEvtDetailClose, lblEvtDetailTitle]);

        // The read-only rich text box is the body of the detail pane. ShowEventDetail rebuilds its
        // whole content on each selection, with fonts and colours applied run by run.
        evtDetailRtf = new RichTextBox
        {
            Dock        = DockStyle.Fill,
            ReadOnly     = true,
            BorderStyle  = BorderStyle.None,
            Font         = new Font("Segoe UI", 8.5f),
            Padding      = new Padding(12, 8, 12, 8),
            ScrollBars   = RichTextBoxScrollBars.Vertical
        };

        // Main grid split: grid on top, detail below
        evtSplit = new SplitContainer
        {
            Dock             = DockStyle.Fill,
            Orientation      = Orientation.Horizontal,
            SplitterDistance = 700,
            SplitterWidth    = 5,
            BorderStyle      = BorderStyle.None,
            Panel2Collapsed  = true
        };

        // Top: grid area with header strip
        var evtGridArea = new Panel { Dock = DockStyle.Fill };
        // The grid is added before the 4 px header strip. Dock=Top on the later-added strip puts
        // it above the grid, and the Fill grid takes the rest.
        evtGridArea.Controls.Add(evtDgv);
        evtGridArea.Controls.Add(evtHeaderPanel);

        // Bottom: detail panel
        var detailPanel = new Panel { Dock = DockStyle.Fill };
        detailPanel.Controls.Add(evtDetailRtf);   // fills remaining space
        detailPanel.Controls.Add(evtDetailHeader); // Dock=Top, sits above

        // Grid area goes in the upper pane and the detail panel in the lower one, because the
        // split's orientation is horizontal.
        evtSplit.Panel1.Controls.Add(evtGridArea);
        evtSplit.Panel2.Controls.Add(detailPanel);

        // Never collapse — use a width-1 splitter line instead.
        evtSplit.Panel2Collapsed = false;
        // A 1 px splitter on a LightBlue background shows as a thin line between the grid and the
        // detail pane.
        evtSplit.SplitterWidth   = 1;
        evtSplit.BackColor       = Color.LightBlue;

        // Set 55% stacked split after the form has fully laid out.
        bool evtSplitReady = false;
        evtSplit.Layout += (_, _) =>
        {
            // This runs on every layout pass but sets the split only once: the first time the
            // container is at least 200 px tall. Earlier passes during form construction have no
            // real height yet.
            if (evtSplitReady || evtSplit.Height < 200) return;
            evtSplitReady = true;
            // The grid gets 55% of the height, with at least 120 px. For example a height of 800
            // gives 440 px; a height of 200 gives 110, which is raised to 120.
            evtSplit.SplitterDistance = Math.Max(120, evtSplit.Height * 55 / 100);
            // Panel2MinSize is set only after the distance, so the 160 px minimum is not checked
            // against a container that is still being sized.
            evtSplit.Panel2MinSize    = 160;
        };

        // The split is added first, so it docks last and fills the space left after the Top and
        // Bottom strips added after it.
        panel.Controls.Add(evtSplit);

        // Hint label shown when server is "All Servers"
        evtLblHint = new Label
        {
            Dock      = DockStyle.Top,
            Height    = 32,
            Padding   = new Padding(8, 7, 4, 4),
            Text      = Lang.T("Select a single server above, then choose a Log and Event Source to filter."),
            BackColor = Color.FromArgb(253, 246, 220),
            ForeColor = Color.FromArgb(140, 100, 20),
            Font      = new Font("Segoe UI", 8.5f)
        };

        // Log row — remote only
        evtLblLog = new Label
        {
            Left    = 8,  Top = 9, Width = 30, Height = 16,
            Text    = Lang.T("Log:"),
            Font    = new Font("Segoe UI", 9),
            Visible = false
        };
        // Log selection drives LogSelectionChanged, which refills the Source list from the chosen
        // log on the selected host.
        evtCmbLog = new ComboBox
        {
            Left          = 42,
            Top           = 7,
            Width         = 470,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Enabled       = true,
            Visible       = false
        };
        evtCmbLog.SelectedIndexChanged += LogSelectionChanged;

        // Source row — remote only
        evtLblSource = new Label
        {
            Left    = 8,   Top = 39, Width = 54, Height = 16,
            Text    = Lang.T("Source:"),
            Font    = new Font("Segoe UI", 9),
            Visible = false
        };
        // The Source list has no handler here; it only holds the value the fetch reads. Its first
        // entry is always the "— All Sources —" placeholder.
        evtCmbSource = new ComboBox
        {
            Left          = 64,
            Top           = 37,
            Width         = 470,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible       = false
        };

        // ── Target host combobox (top of filter panel) ───────────────────────
        var evtLblServer = new Label
        {
            Dock      = DockStyle.Top,
            Height    = 26,
            Padding   = new Padding(8, 4, 4, 4),
            Text      = Lang.T("Target Host:"),
            BackColor = Color.FromArgb(240, 244, 255),
            ForeColor = Color.FromArgb(20, 50, 110),
            Font      = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        // The host list is filled by RefreshEvtCmbServer. Entry 0 is always "All Servers", and the
        // remote filters depend on that exact text.
        _evtCmbServer = new ComboBox
        {
            Dock          = DockStyle.Top,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font          = new Font("Segoe UI", 9)
        };

        // ── Filter sub-panel (below the combobox) ────────────────────────────
        evtFilterRow = new Panel
        {
            Dock    = DockStyle.Top,
            Height  = 72
        };
        // Inside the 72 px filter row, the Log and Source controls sit at fixed rows (Top 7 and
        // 37). The hint label is docked at the top and is shown only when the Log and Source
        // controls are hidden.
        evtFilterRow.Controls.Add(evtLblLog);
        evtFilterRow.Controls.Add(evtCmbLog);
        evtFilterRow.Controls.Add(evtLblSource);
        evtFilterRow.Controls.Add(evtCmbSource);
        evtFilterRow.Controls.Add(evtLblHint);

        // Add in reverse visual order (Dock=Top stacks last-added at top)
        panel.Controls.Add(evtFilterRow);
        // Dock=Top controls stack in reverse of the order they are added. The resulting
        // top-to-bottom order is: filter bar, host list, host label, filter row.
        panel.Controls.Add(evtLblServer);
        panel.Controls.Add(_evtCmbServer);
        panel.Controls.Add(evtBar);

        // Changing the host only reshapes the filters. The tab's VisibleChanged event reloads the
        // host list from settings each time the tab is shown.
        _evtCmbServer.SelectedIndexChanged += EndpointFilterChanged;
        eventLogTab.VisibleChanged += EndpointRefreshNoReselect;

        // Status bar with animated progress indicator (shown while fetching)
        evtLblStatus = new Label
        {
            Dock      = DockStyle.Bottom,
            Height    = 36,
            Padding   = new Padding(8, 9, 4, 4),
            Text      = "",
            BackColor = eventLogTab.BackColor
        };

        // A 6 px strip above the status text. It is blank unless evtSpinTimer is running, because
        // its Paint handler draws nothing while the timer is off.
        evtSpinPanel = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 6,
            BackColor = Color.FromArgb(210, 228, 255),
            Visible   = false
        };
        // The offset lives in a local captured by both the Tick and Paint lambdas, so it persists
        // across ticks without a field.
        int evtBarOffset = 0;
        const int evtBarW = 120;
        evtSpinTimer = new System.Windows.Forms.Timer { Interval = 12 };
        evtSpinTimer.Tick += (_, _) =>
        {
            // Every 12 ms the offset moves 4 px and wraps at panel width + 120. The 120 px
            // gradient is drawn from offset − 120, so it slides in from the left edge and fully
            // off the right before wrapping. For example, at width 880 the cycle is 1000 px, which
            // is 250 ticks, about 3 s.
            evtBarOffset = (evtBarOffset + 4) % (evtSpinPanel.Width + evtBarW);
            evtSpinPanel.Invalidate();
        };
        evtSpinPanel.Paint += (_, e) =>
        {
            if (!evtSpinTimer.Enabled) return;
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(evtBarOffset - evtBarW, 0, evtBarW, evtSpinPanel.Height),
                Color.FromArgb(0, 80, 200), Color.FromArgb(140, 185, 255), 0f);
            e.Graphics.FillRectangle(brush, evtBarOffset - evtBarW, 0, evtBarW, evtSpinPanel.Height);
        };

        // The status label is added after the spinner strip. Among the Bottom-docked controls it
        // therefore takes the lowest slot, and the strip sits just above it.
        panel.Controls.Add(evtSpinPanel);
        panel.Controls.Add(evtLblStatus);

        // Show the detail of a single selected row
        evtDgv.SelectionChanged += (_, _) =>
        {
            // While PopulateEvtGrid is clearing and refilling rows, selection events are ignored,
            // so the detail pane does not render a row that is about to go. Selecting several rows
            // leaves the last detail in place.
            if (evtPopulating) return;
            if (evtDgv.SelectedRows.Count == 1)
                ShowEventDetail(evtDgv.SelectedRows[0]);
        };

        // When the detail panel closes, clear grid selection
        btnEvtDetailClose.Click += (_, _) =>
        {
            // Clearing the selection does not call ShowEventDetail, because the handler above only
            // acts when exactly one row is selected. The pane is therefore reset by hand here,
            // with colours chosen for dark or light mode.
            evtDgv.ClearSelection();
            evtDetailHeader.BackColor = evtDark ? DkSurface : Color.FromArgb(220, 228, 244);
            lblEvtDetailTitle.ForeColor = evtDark ? DkFgMuted : Color.FromArgb(20, 50, 110);
            lblEvtDetailTitle.Text = "Select an event to view details";
            evtDetailRtf.Clear();
        };

        // The page's fetch closure: Fetch counts the Trial refresh before it queries.
        var evtScope = new EventsTabScope { flh = new hg { fin = new AssessmentPageScope { ffp = this } } };
        // All four handlers go to instance methods of the scope object built just above, so they
        // share that object's state.
        _evtBtnFetch.Click  += evtScope.OnFetchClick;
        evtBtnExport.Click += evtScope.OnExportClick;
        _evtCmbLevel.SelectedIndexChanged += evtScope.OnLevelChanged;
        _evtTxtId.KeyDown += evtScope.OnIdKeyDown;

        eventLogTab.Controls.Add(panel);
    }

    /// <summary>
    /// Shows or hides the custom date fields beside the timeframe list; the filter controls keep their places.
    /// </summary>
    private void SetTimeframeCustomMode(bool custom)
    {
        // Only visibility changes, so the timeframe list and the controls after it stay at their
        // fixed positions whether or not the date fields show.
        evtDtpFrom.Visible      = custom;
        evtLblTo2.Visible       = custom;
        evtDtpTo.Visible        = custom;
    }

    /// <summary>
    /// Fills the detail pane from one grid row. Cells are read by the column names set in
    /// NewEventGrid, and the message text comes from the row's Tag. It then writes header fields,
    /// the message laid out by tabs, and the optional key/value list into the rich text box in that
    /// order.
    /// </summary>
    private void ShowEventDetail(DataGridViewRow row)
    {
        // A cell with a null value becomes an empty string, so every interpolation below gets
        // text.
        string time      = row.Cells["EvtTime"].Value?.ToString()      ?? "";
        string server    = row.Cells["EvtServer"].Value?.ToString()    ?? "";
        string role      = row.Cells["EvtRole"].Value?.ToString()      ?? "";
        string log       = row.Cells["EvtLog"].Value?.ToString()       ?? "";
        string source    = row.Cells["EvtSource"].Value?.ToString()    ?? "";
        string eventId   = row.Cells["EvtId"].Value?.ToString()        ?? "";
        string level     = row.Cells["EvtLevel"].Value?.ToString()     ?? "";

        // Full message from hidden tag; fall back to truncated cell
        string fullMsg = "";
        List<(string key, string val)>? eventData = null;
        // PopulateEvtGrid stores (observed, rawData) in Tag. That named tuple has the same runtime
        // type as ValueTuple<string, List<(string, string)>>, so this branch takes both parts. A
        // plain string Tag supplies the message only.
        if (row.Tag is ValueTuple<string, List<(string, string)>> tagTuple)
        {
            fullMsg   = tagTuple.Item1;
            eventData = tagTuple.Item2;
        }
        else if (row.Tag is string tagStr) fullMsg = tagStr;
        // If Tag gave no text, or an empty message, the grid's EvtMsg cell is used instead.
        if (string.IsNullOrEmpty(fullMsg))
            fullMsg = row.Cells["EvtMsg"].Value?.ToString() ?? "";

        // Color the detail header by level
        Color levelHdr = level switch
        {
            "Critical" or "Error" => Color.FromArgb(200, 40,  40),
            "Warning"             => Color.FromArgb(180, 120,  0),
            _                     => Color.FromArgb(44,  100, 170)
        };
        // The header colour follows the level text: red for Critical or Error, amber for Warning,
        // and blue for every other value, including Info and the logon levels.
        evtDetailHeader.BackColor = levelHdr;
        lblEvtDetailTitle.ForeColor = Color.White;
        lblEvtDetailTitle.Text = $"  {level}  —  Event {eventId}  —  {source}";

        if (!evtDetailRtf.IsHandleCreated) _ = evtDetailRtf.Handle; // force handle creation
        // The box is emptied before writing, so each selection replaces the previous detail
        // instead of adding to it.
        evtDetailRtf.Clear();

        // Label, value and divider colours are picked once per call from evtDark and then used by
        // the two local helpers below.
        Color labelClr   = evtDark ? Color.FromArgb(130, 175, 255) : Color.FromArgb(60, 80, 140);
        Color valueClr   = evtDark ? DkFg                          : Color.FromArgb(20, 20, 40);
        Color dividerClr = evtDark ? Color.FromArgb(70, 80, 110)   : Color.FromArgb(180, 190, 210);

        // Writes a bold label padded to 18 characters, then the value in the value colour, and
        // ends the line. Because the text is always appended at the end, each run takes the
        // selection font and colour set just before it.
        void AddField(string label, string value, bool valueIsBold = false)
        {
            evtDetailRtf.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            evtDetailRtf.SelectionColor = labelClr;
            evtDetailRtf.AppendText(label.PadRight(18));
            evtDetailRtf.SelectionFont  = new Font("Segoe UI", 8.5f, valueIsBold ? FontStyle.Bold : FontStyle.Regular);
            evtDetailRtf.SelectionColor = valueClr;
            evtDetailRtf.AppendText(value + "\n");
        }

        // A line of 72 box-drawing characters in a smaller 7 pt font, used to separate sections.
        void AddDivider()
        {
            evtDetailRtf.SelectionFont  = new Font("Segoe UI", 7f);
            evtDetailRtf.SelectionColor = dividerClr;
            evtDetailRtf.AppendText(new string('─', 72) + "\n");
        }

        AddField("Time",     time);
        AddField("Server",   server, true);
        AddField("Role",     role);
        AddField("Log",      log);
        AddField("Source",   source);
        AddField("Event ID", eventId, true);
        AddField("Level",    level,   true);
        AddDivider();

        // Message header
        evtDetailRtf.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        evtDetailRtf.SelectionColor = labelClr;
        evtDetailRtf.AppendText("Message\n");
        AddDivider();

        // Each \n in the event data = new paragraph.
        // Leading tabs on a line = increasing indentation level (each tab = 16px).
        // "Key:\tvalue" lines are rendered as a bullet, bold key, and value.
        string[] lines       = fullMsg.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

        // Each line is trimmed only at the end, so leading tabs survive to set the depth. A blank
        // line becomes an empty paragraph.
        foreach (string rawLine in lines)
        {
            string line = rawLine.TrimEnd();
            if (string.IsNullOrEmpty(line)) { evtDetailRtf.AppendText("\n"); continue; }

            // Count leading tabs → indentation depth
            int depth = 0;
            // Depth is the number of leading tabs. For example "\t\tName:\tx" gives depth 2 and an
            // indent of 32 px.
            string trimmed2 = line.TrimStart('\t');
            depth = line.Length - trimmed2.Length;

            // Key:\tValue form → render as bullet + bold key + value
            bool isArrayHeader = trimmed2.EndsWith(':') && !trimmed2.Contains('\t');
            // The first tab after the leading ones splits key from value, and trailing colons are
            // dropped from the key. Tabs later in the value become two spaces. For example
            // "Name:\tA\tB" is shown as "• Name:  A  B".
            if (trimmed2.Contains('\t'))
            {
                int colon  = trimmed2.IndexOf('\t');
                string key = trimmed2[..colon].TrimEnd(':');
                string val = trimmed2[(colon + 1)..].Replace("\t", "  ");

                // Indent is set before the append and reset to 0 after it, so the indent applies
                // only to this paragraph and not to the lines that follow.
                evtDetailRtf.SelectionIndent      = depth * 16;
                evtDetailRtf.SelectionHangingIndent = 0;
                evtDetailRtf.SelectionFont        = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                evtDetailRtf.SelectionColor       = labelClr;
                evtDetailRtf.AppendText("• " + key + ":  ");
                evtDetailRtf.SelectionFont        = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                evtDetailRtf.SelectionColor       = valueClr;
                evtDetailRtf.AppendText(val + "\n");
                evtDetailRtf.SelectionIndent      = 0;
            }
            else if (isArrayHeader)
            {
                // Array key header (e.g. "Data:", "DataItemName:") — bold label
                evtDetailRtf.SelectionIndent  = depth * 16;
                // A line that ends with ':' and has no tab after its leading tabs is shown as a
                // bold header on its own line at its depth.
                evtDetailRtf.SelectionFont    = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                evtDetailRtf.SelectionColor   = labelClr;
                evtDetailRtf.AppendText(trimmed2 + "\n");
                evtDetailRtf.SelectionIndent  = 0;
            }
            else
            {
                // Any other line is plain text at its depth. Indented lines also get two leading
                // spaces.
                evtDetailRtf.SelectionIndent  = depth * 16;
                evtDetailRtf.SelectionFont    = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                evtDetailRtf.SelectionColor   = valueClr;
                evtDetailRtf.AppendText((depth > 0 ? "  " : "") + trimmed2 + "\n");
                evtDetailRtf.SelectionIndent  = 0;
            }
        }

        // ── Raw event XML section ──────────────────────────────────────
        if (eventData != null && eventData.Count > 0)
        {
            // The key/value section is added only when the Tag carried a non-empty list. A string
            // Tag or an empty list leaves the pane ending at the message.
            evtDetailRtf.AppendText("\n");
            AddDivider();
            evtDetailRtf.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            evtDetailRtf.SelectionColor = labelClr;
            evtDetailRtf.AppendText("Event XML\n");
            AddDivider();
            // Each pair goes through AddField. Values are bold only for the key "Event Record ID"
            // (exact case) and for the two RequestID keys (compared ignoring case).
            foreach (var (k, v) in eventData)
                AddField(k, v,
                    valueIsBold: k == "Event Record ID" ||
                          k.Equals("Data: RequestID",   StringComparison.OrdinalIgnoreCase) ||
                          k.Equals("Data: Request ID",  StringComparison.OrdinalIgnoreCase));
        }

        // Reset to top — RTF control preserves SelectionStart across AppendText calls,
        // which would leave the view scrolled to wherever the last formatted range was.
        // A deferred BeginInvoke re-scrolls after any pending paint.
        evtDetailRtf.Select(0, 0);
        // Scroll to the top right away, and again through BeginInvoke after pending messages are
        // processed. BeginInvoke needs a handle, which is why it is checked first.
        evtDetailRtf.ScrollToCaret();
        if (evtDetailRtf.IsHandleCreated)
            evtDetailRtf.BeginInvoke(() => { evtDetailRtf.Select(0, 0); evtDetailRtf.ScrollToCaret(); });
    }

    // ── Endpoint filter ───────────────────────────────────────────────────

    private void EndpointRefreshNoReselect(object? s, EventArgs e)
    {
        // VisibleChanged also fires when the tab is hidden. The reload happens only on the way to
        // visible.
        if (!eventLogTab.Visible) return;

        // The current host choice is kept if it still exists in settings.
        RefreshEvtCmbServer();
    }

    private void RefreshEvtCmbServer()
    {
        // Recompute list from AppSettings + reselect current selection if still present
        var sel = _evtCmbServer.SelectedItem?.ToString() ?? "";
        // The previous choice is captured as text before clearing, so it can be found again by
        // exact match. If it is gone, the list falls back to index 0, "All Servers".
        _evtCmbServer.Items.Clear();
        _evtCmbServer.Items.Add("All Servers");
        // Host names are the keys of the saved server map, sorted with the default string
        // ordering.
        foreach (var srv in AppSettings.LoadPkiServers().Keys.OrderBy(x => x))
            _evtCmbServer.Items.Add(srv);
        int idx = _evtCmbServer.FindStringExact(sel);
        _evtCmbServer.SelectedIndex = idx >= 0 ? idx : 0;
    }

    /// <summary>
    /// When the Target Host selection changes, toggle the filter controls and remote source panel.
    /// Never triggers a fetch — the user must click Fetch Logs.
    /// </summary>
    private async void EndpointFilterChanged(object? s, EventArgs e)
    {
        // A null selection counts as "All Servers", which hides the remote filters and shows the
        // hint.
        string sel        = _evtCmbServer.SelectedItem?.ToString() ?? "All Servers";
        bool isSingle     = sel != "All Servers";
        evtLblHint.Visible   = !isSingle;
        evtLblLog.Visible    = isSingle;
        evtCmbLog.Visible    = isSingle;
        evtLblSource.Visible = isSingle;
        evtCmbSource.Visible = isSingle;
        // Both lists are cleared even for "All Servers", so no log or source from an earlier host
        // stays behind while hidden.
        evtCmbLog.Items.Clear();
        evtCmbSource.Items.Clear();
        if (!isSingle) return;

        // The placeholder goes in before the remote query, so the list is usable at once. Setting
        // index 0 raises LogSelectionChanged, which returns early because "— All Logs —" is
        // selected.
        evtCmbLog.Items.Add("— All Logs —");
        evtCmbLog.SelectedIndex = 0;
        evtCmbSource.Items.Add("— All Sources —");
        evtCmbSource.SelectedIndex = 0;

        // Async fetch of remote log names
        List<string> logs = await Task.Run(() =>
        {
            // The remote query runs on a pool thread. Any failure, such as an unreachable host or
            // a refused session, yields an empty list, leaving only the placeholder entry.
            try
            {
                // The session is opened against the selected host name and disposed after the
                // names are read. Blank names are dropped, and the rest are sorted ignoring case.
                using var session = new System.Diagnostics.Eventing.Reader.EventLogSession(sel);
                return session.GetLogNames()
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch { return new List<string>(); }
        });

        // After the await, execution is back on the UI thread, and the names are added in one
        // batch between BeginUpdate and EndUpdate.
        evtCmbLog.BeginUpdate();
        foreach (var name in logs) evtCmbLog.Items.Add(name);
        evtCmbLog.EndUpdate();
    }

    /// <summary>
    /// When the Log combobox changes (remote only), fetch publisher names from that log.
    /// Never triggers an EVTX grid fetch.
    /// </summary>
    private async void LogSelectionChanged(object? s, EventArgs e)
    {
        // Null selections fall back to the placeholder texts, and that triggers the early return
        // below.
        string logSel = evtCmbLog.SelectedItem?.ToString() ?? "— All Logs —";
        string srvSel = _evtCmbServer.SelectedItem?.ToString() ?? "All Servers";

        // The Source list is reset to its placeholder on every log change, before the early
        // return, so it never keeps sources from another log.
        evtCmbSource.Items.Clear();
        evtCmbSource.Items.Add("— All Sources —");
        evtCmbSource.SelectedIndex = 0;

        if (logSel == "— All Logs —" || srvSel == "All Servers") return;

        List<string> sources = await Task.Run(() =>
        {
            try
            {
                // Provider names come from the chosen log's configuration on the remote host.
                // Failures return an empty list, just as log names do.
                using var session = new System.Diagnostics.Eventing.Reader.EventLogSession(srvSel);
                var config = new System.Diagnostics.Eventing.Reader.EventLogConfiguration(logSel, session);
                return config.ProviderNames
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch { return new List<string>(); }
        });

        // Results are added on the UI thread after the await.
        evtCmbSource.BeginUpdate();
        foreach (var p in sources) evtCmbSource.Items.Add(p);
        evtCmbSource.EndUpdate();
    }

    // ── Grid population ───────────────────────────────────────────────────

    private void PopulateEvtGrid(IEnumerable<(DateTime time, string server, string role, string log, string source, int id, string level,
                               string msg, string observed, List<(string key, string val)> rawData)> rows)
    {
        // Suppress SelectionChanged during rebuild — Rows.Clear() and Tag reset
        // would otherwise fire the handler after this method returns.
        evtPopulating = true;
        // Layout is suspended for the whole rebuild. Clearing the rows first means the grid always
        // shows exactly the given sequence.
        evtDgv.SuspendLayout();
        evtDgv.Rows.Clear();
        foreach (var (t, srv, rol, logName, src, id, lvl, msg, observed, rawData) in rows)
        {
            // Time is formatted as sortable text ("2024-05-01 13:05:09" style), and the cells
            // follow the column order from NewEventGrid. The message cell gets msg, while the Tag
            // keeps observed, which ShowEventDetail prefers.
            int ri = evtDgv.Rows.Add(t.ToString("yyyy-MM-dd HH:mm:ss"),
                                      srv, rol, logName, src, id, lvl, msg);
            // The tuple stored here is what ShowEventDetail pattern-matches to recover the full
            // message and the key/value list.
            evtDgv.Rows[ri].Tag = (observed, rawData);
            var style = evtDgv.Rows[ri].DefaultCellStyle;
            // Row background follows the level text. Critical and Error share a pink, and any
            // unlisted level is white.
            style.BackColor = lvl switch
            {
                "Critical"    => Color.FromArgb(255, 230, 230),
                "Error"       => Color.FromArgb(255, 230, 230),
                "Warning"     => Color.FromArgb(255, 248, 210),
                "Logon"       => Color.FromArgb(230, 246, 232),
                "Logon Fail"  => Color.FromArgb(255, 238, 215),
                "Logoff"      => Color.FromArgb(235, 240, 252),
                _             => Color.White
            };
            // Text colour by level. Warning has no entry, so it gets the default dark text on its
            // yellow background.
            style.ForeColor = lvl switch
            {
                "Critical"    => Color.FromArgb(160,   0,   0),
                "Error"       => Color.FromArgb(180,  20,  20),
                "Logon"       => Color.FromArgb( 0, 110,  40),
                "Logon Fail"  => Color.FromArgb(160,  80,   0),
                "Logoff"      => Color.FromArgb( 30,  60, 140),
                _             => Color.FromArgb( 20,  20,  40)
            };
        }
        // Suppress row-selection highlight after fill — no row should appear pre-selected
        evtDgv.ClearSelection();
        // The flag is cleared only after ClearSelection, so any selection events raised during the
        // rebuild are ignored.
        evtDgv.ResumeLayout();
        evtPopulating = false;
    }

    private void ApplyMsgFilter()
    {
        // The expression is trimmed first, so a box holding only spaces shows every stored row.
        string expr = evtTxtMsg.Text.Trim();
        if (string.IsNullOrEmpty(expr))
        {
            PopulateEvtGrid(evtAllRows);
            evtLblStatus.Text = evtAllRows.Count == 0
                ? Lang.T("No matching events found.")
                : Lang.T("{0} event(s).  Double-click a row to copy the message.", evtAllRows.Count);
            return;
        }

        // Only each row's msg field is matched, against the stored full result, and the count
        // message reports matches out of all stored events.
        var filtered = evtAllRows.Where(r => MainForm.MatchesSearch(r.msg, expr)).ToList();
        PopulateEvtGrid(filtered);
        evtLblStatus.Text = filtered.Count == 0
            ? Lang.T("No events match the filter \"{0}\".", expr)
            : Lang.T("{0} of {1} event(s) match filter \"{2}\".", filtered.Count, evtAllRows.Count, expr);
    }
}

public partial class MainForm
{
    private Button btnEvtDetailClose;
    private TabPage eventLogTab;
    private Button evtBtnExport;
    private ComboBox evtCmbLog;
    private ComboBox evtCmbSource;
    private Panel evtDetailHeader;
    private RichTextBox evtDetailRtf;
    private DateTimePicker evtDtpFrom;
    private DateTimePicker evtDtpTo;
    private Panel evtFilterRow;
    private Label evtLblHint;
    private Label evtLblLog;
    private Label evtLblSource;
    private Label evtLblStatus;
    /// <summary>
    /// True only while PopulateEvtGrid is running; the grid's selection handler checks it.
    /// </summary>
    private bool evtPopulating;
    private Panel evtSpinPanel;
    private System.Windows.Forms.Timer evtSpinTimer;
    private SplitContainer evtSplit;
    private TextBox evtTxtMsg;
    private Label lblEvtDetailTitle;
}

public partial class MainForm
{
    /// <summary>
    /// The "To" label between the date pickers. It is a field so SetTimeframeCustomMode can show
    /// and hide it with them.
    /// </summary>
    private Label evtLblTo2;
    /// <summary>The Event Logs level list's names (shown through Lang.T); the fetch and the finding link read the same names.</summary>
    private static readonly string[] EvtLevelNames = { "All", "Error + Critical", "Warning+", "Info", "Logon", "Logon Fail", "Logoff" };
    /// <summary>
    /// The 4 px strip docked above the grid inside the grid area.
    /// </summary>
    private Panel evtHeaderPanel = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = ClrGridHeader };
    private DataGridView evtDgv = NewEventGrid();
    /// <summary>
    /// Missing settings count as light mode.
    /// </summary>
    private bool evtDark => _userSettings?.DarkMode == true;
    /// <summary>
    /// The last full result. ApplyMsgFilter reads it to refill the grid, and the list object itself
    /// is never replaced.
    /// </summary>
    private readonly List<(DateTime time, string server, string role, string log, string source, int id, string level,
        string msg, string observed, List<(string key, string val)> rawData)> evtAllRows = new();

    /// <summary>The event grid: one row per event, columns named as ShowEventDetail reads them.</summary>
    private static DataGridView NewEventGrid()
    {
        // The grid is read-only with full-row selection. That is what makes SelectedRows.Count ==
        // 1 in the selection handler mean one clicked event.
        var dgv = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 8.5f)
        };
        // Column names must match the names ShowEventDetail reads from cells. The seven
        // fixed-width columns come before the message column, which takes the remaining width.
        foreach (var (name, header, width) in new[] { ("EvtTime", "Time", 130), ("EvtServer", "Server", 130), ("EvtRole", "Role", 100),
                     ("EvtLog", "Log", 110), ("EvtSource", "Source", 150), ("EvtId", "Event ID", 70), ("EvtLevel", "Level", 80) })
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "EvtMsg", HeaderText = "Message", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        return dgv;
    }

    /// <summary>A plain label at (x, y) of the given width, for the filter row.</summary>
    private static Label Lbl(string text, int x, int y, int w) =>
        new Label { Text = text, Left = x, Top = y, Width = w, Height = 18, Font = new Font("Segoe UI", 9f) };

    /// <summary>The message filter: '+' separates alternatives, '&amp;' joins terms, * and ? are wildcards.</summary>
    internal static bool MatchesSearch(string text, string expr) =>
        expr.Split('+', StringSplitOptions.RemoveEmptyEntries).Any(alt => MessageMatchesTerm(text, alt));
}
