/*
 * Builds the scheduled-task management UI inside the main form: one reusable window whose host
 * panel shows either the task grid (the "menu") or a single task's page, switched through
 * ShowPanel and BackToMenu. Grid rows carry their routing data. A managed task that exists keeps
 * its key in row.Tag. Rows with "OTHER" in Source keep an empty row.Tag and their name in the
 * TaskName cell. The selection, Open and double-click handlers use these to choose ShowRunEditor,
 * ShowBackupPanel or OpenOtherTask. The backup panel gathers the name, script, destination and
 * schedule and passes them to CreateOrUpdateBackupTask. That method validates them, asks for TOTP,
 * runs schtasks on a worker thread and marshals the outcome back with BeginInvoke. The fields
 * btnBkCreate and lblBkResult are shared between the panel and the backup methods, so
 * ShowBackupPanel must run before those methods are used.
 */
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    private void ShowBackupPanel()
    {
        // An expired license disables the three footer buttons, but every input field stays
        // editable, so settings can still be viewed.
        var accessible = _licenseStatus != AppSettings.LicenseStatus.Expired;

        var container = new Panel { BackColor = ClrBackground };

        #region ── Header ──────────────────────────────────────────────────────
        var header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.FromArgb(220, 230, 248) };
        var btnBack = MakeButton("  ←  Back", 8, Color.FromArgb(100, 115, 140), 100);
        btnBack.Location = new Point(8, 15);
        var titleLbl = new Label { Text = "💾  Backup Lordalin", Location = new Point(118, 10),
            AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) };
        var descLbl  = new Label { Text = "Scheduled local backup of Lordalin configuration, audit database, and logs.", Location = new Point(118, 33),
            Size = new Size(366, 22), Font = new Font("Segoe UI", 7.5f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 90, 130) };
        header.Controls.AddRange(new Control[] { btnBack, titleLbl, descLbl });
        // The refresh is fire-and-forget, so the click returns as soon as the menu is shown and
        // the list fills in afterwards.
        btnBack.Click += (_, _) => { BackToMenu(); _ = _tasksTab.RefreshTasksAsync(); };
        #endregion

        #region ── Scrollable content ──────────────────────────────────────────
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ClrBackground };
        var content = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = ClrBackground, Width = 500 };
        scroll.Controls.Add(content);

        // y is the running top coordinate of the next form row. Each block places its controls at
        // y and then adds its own height, and the final value sizes the content panel.
        int y = 10;

        #region Task Identity
        content.Controls.Add(MakeSectionLabel("  Task Identity", y)); y += 28;

        content.Controls.Add(MakeLabel("Task name:", y));
        // Prefilled from the app key/value store, or empty if nothing is saved. DeleteBackupTask
        // and RunBackupNow read this same key, not the text box.
        var txtBkName = MakeTextBox(AuditService.GetAppKv("TaskNameLordalinBackup", ""), y, 230);
        // The text box was already created at the old y, so advancing y here only moves the hint
        // label that follows down below it.
        y += 30;
        content.Controls.Add(txtBkName);
        content.Controls.Add(new Label { Text = "Registered under \\BrivaRia\\ in Task Scheduler.", Location = new Point(190, y), Size = new Size(300, 18),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Italic), ForeColor = Color.Gray });
        y += 22;
        #endregion

        #region Script
        content.Controls.Add(MakeSectionLabel("  Backup Script", y)); y += 28;
        content.Controls.Add(MakeLabel("Script path (.ps1):", y));
        var txtBkScript = MakeTextBox(AuditService.GetAppKv("LordalinBackupScriptPath", ""), y, 220);
        content.Controls.Add(txtBkScript);
        // x 414 is the text box's x 190 plus its width 220 plus a 4 px gap. y - 1 lines the 26 px
        // button up with the text box.
        var btnBkBrowse = new Button { Text = "…", Location = new Point(414, y - 1), Width = 28, Height = 26,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(200, 210, 235), Font = new Font("Segoe UI", 9f) };
        btnBkBrowse.FlatAppearance.BorderSize = 1; btnBkBrowse.FlatAppearance.BorderColor = Color.FromArgb(160, 178, 215);
        btnBkBrowse.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "Select Backup Script", Filter = "PowerShell Script (*.ps1)|*.ps1|All Files|*.*" };
            // Only an OK result overwrites the field, so cancelling keeps the typed path.
            if (dlg.ShowDialog(this) == DialogResult.OK) txtBkScript.Text = dlg.FileName;
        };
        content.Controls.Add(btnBkBrowse);
        y += 30;
        // The comparison ignores case, so "sqlite" also lists the local audit DB path. Any other
        // type only shows a note that the database is not included.
        string dbPart = string.Equals(_settings.AuditLiveDbType, "SQLite", StringComparison.OrdinalIgnoreCase)
            ? $"\n  • {AuditService.DbPath}  (audit DB — SQLite)"
            : $"\n  • External DB ({_settings.AuditLiveDbType}) — not backed up here; use your DB server's backup tools";
        // The label is information only. The -BackupPath argument it mentions is added by
        // CreateOrUpdateBackupTask in the /TR command.
        var lblBkInfo = new Label
        {
            Text = "The script receives -BackupPath as a parameter with the destination folder.\n" +
                   "Items included in backup:\n" +
                   "  • HKLM\\SOFTWARE\\BrivaRia\\Lordalin  (registry / app settings)" + dbPart + "\n" +
                   $"  • {AppLogger.EffectiveLogDir}  (application logs)",
            Location = new Point(190, y), Size = new Size(296, 72),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Italic), ForeColor = Color.FromArgb(90, 100, 130)
        };
        // The 80 px step clears the label's 72 px height plus a small gap.
        content.Controls.Add(lblBkInfo); y += 80;
        #endregion

        #region Destination
        content.Controls.Add(MakeSectionLabel("  Backup Destination", y)); y += 28;
        content.Controls.Add(MakeLabel("Destination folder:", y));
        var txtBkDest = MakeTextBox(AuditService.GetAppKv("LordalinBackupDestPath", ""), y, 220);
        content.Controls.Add(txtBkDest);
        var btnBkDestBrowse = new Button { Text = "…", Location = new Point(414, y - 1), Width = 28, Height = 26,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(200, 210, 235), Font = new Font("Segoe UI", 9f) };
        btnBkDestBrowse.FlatAppearance.BorderSize = 1; btnBkDestBrowse.FlatAppearance.BorderColor = Color.FromArgb(160, 178, 215);
        btnBkDestBrowse.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "Select backup destination folder" };
            if (dlg.ShowDialog(this) == DialogResult.OK) txtBkDest.Text = dlg.SelectedPath;
        };
        content.Controls.Add(btnBkDestBrowse);
        y += 48;
        #endregion

        #region Schedule
        content.Controls.Add(MakeSectionLabel("  Schedule", y)); y += 28;
        content.Controls.Add(MakeLabel("Frequency:", y));
        var cmbBkFreq = new ComboBox { Location = new Point(190, y), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 8.5f) };
        // These strings must match the "Weekly" and "Monthly" comparisons in
        // CreateOrUpdateBackupTask. Upper-cased, they become the /SC values DAILY, WEEKLY and
        // MONTHLY.
        cmbBkFreq.Items.AddRange(["Daily", "Weekly", "Monthly"]); cmbBkFreq.SelectedIndex = 0;
        content.Controls.Add(cmbBkFreq); y += 42;

        content.Controls.Add(MakeLabel("Day (Weekly):", y));
        var cmbBkDay = new ComboBox { Location = new Point(190, y), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 8.5f) };
        // The abbreviations are passed to schtasks unchanged as /D. Index 6 makes SUN the default.
        cmbBkDay.Items.AddRange(["MON","TUE","WED","THU","FRI","SAT","SUN"]); cmbBkDay.SelectedIndex = 6;
        content.Controls.Add(cmbBkDay); y += 42;

        content.Controls.Add(MakeLabel("Day of month:", y));
        // The range 1..28 keeps the chosen day within the days that every month has.
        var nudBkDom = new NumericUpDown { Location = new Point(190, y), Width = 60, Minimum = 1, Maximum = 28, Value = 1, Font = new Font("Segoe UI", 8.5f) };
        content.Controls.Add(nudBkDom); y += 42;

        content.Controls.Add(MakeLabel("Start time (HH:MM):", y));
        // Later only the shape is checked, with ^\d{1,2}:\d{2}$. "2:00" and "02:00" pass, "2pm"
        // fails, and the value's range is left to schtasks.
        var txtBkTime = MakeTextBox("02:00", y, 80);
        content.Controls.Add(txtBkTime); y += 46;

        // The day pickers are enabled only for their own frequency. Weekly enables the weekday,
        // Monthly enables the day of month, and Daily enables neither.
        cmbBkFreq.SelectedIndexChanged += (_, _) =>
        {
            cmbBkDay.Enabled = cmbBkFreq.SelectedItem?.ToString() == "Weekly";
            nudBkDom.Enabled = cmbBkFreq.SelectedItem?.ToString() == "Monthly";
        };
        // SelectedIndex = 0 (Daily) was set before the handler was attached, so the handler never
        // ran for the starting state. Both pickers are disabled here by hand to match it.
        cmbBkDay.Enabled = false; nudBkDom.Enabled = false;
        #endregion
        #endregion

        #region Footer buttons
        var footerBkts = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(230, 236, 252) };
        // This assigns the field, not a local. Each call of ShowBackupPanel replaces it with the
        // new panel's button, which CreateOrUpdateBackupTask disables while schtasks runs.
        btnBkCreate = new Button { Text = "  ✔  Create / Update Task", Width = 180, Height = 32, Location = new Point(8, 9),
            FlatStyle = FlatStyle.Flat, BackColor = ClrBtnBlue, ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Enabled = accessible };
        btnBkCreate.FlatAppearance.BorderSize = 0;
        var btnBkDelete = new Button { Text = "  🗑  Delete", Width = 90, Height = 32, Location = new Point(196, 9),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(185, 55, 55), ForeColor = Color.White, Font = new Font("Segoe UI", 9f), Enabled = accessible };
        btnBkDelete.FlatAppearance.BorderSize = 0;
        var btnBkRun = new Button { Text = "  ▶  Run Now", Width = 100, Height = 32, Location = new Point(294, 9),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(50, 120, 70), ForeColor = Color.White, Font = new Font("Segoe UI", 9f), Enabled = accessible };
        btnBkRun.FlatAppearance.BorderSize = 0;
        // This is also a field. CreateOrUpdateBackupTask, DeleteBackupTask and RunBackupNow all
        // write their results into the label of the most recently built panel.
        lblBkResult = new Label { Location = new Point(402, 15), AutoSize = true,
            Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(60, 80, 120) };
        footerBkts.Controls.AddRange([btnBkCreate, btnBkDelete, btnBkRun, lblBkResult]);
        #endregion

        #region Events
        // The values are read when the button is clicked, not when the panel is built. Text is
        // trimmed, and "Daily" and "MON" are used only if a list has no selection.
        btnBkCreate.Click += (_, _) => CreateOrUpdateBackupTask(txtBkName.Text.Trim(), txtBkScript.Text.Trim(),
            txtBkDest.Text.Trim(), cmbBkFreq.SelectedItem?.ToString() ?? "Daily", cmbBkDay.SelectedItem?.ToString() ?? "MON",
            (int)nudBkDom.Value, txtBkTime.Text.Trim());
        btnBkDelete.Click += (_, _) => DeleteBackupTask();
        btnBkRun.Click += (_, _) => RunBackupNow();
        #endregion

        container.Controls.AddRange([footerBkts, scroll, header]);

        // Set after every row is placed, so the scroll area reaches the last row plus a 10 px
        // margin.
        content.Height = y + 10;
        ShowPanel(container);
    }

    /// <summary>
    /// Returns to the task list and rebuilds the grid with LoadTasksAsync, without waiting for it.
    /// </summary>
    private void BackToDashboard_Click(object? sender, EventArgs e)
    {
        BackToMenu();
        _ = LoadTasksAsync();
    }

    // ── Dashboard ──────────────────────────────────────────────────────────────

    private DataGridView? taskGrid;
    private Button? btnSelectTask;
    private Label? lblStatus;
    /// <summary>
    /// Holds the current selection for SelectTask_Click. It is either a definition key in selDefKey
    /// or an OTHER row index in selOtherRowIdx. Grid_SelectionChanged resets both first, so at most
    /// one is set.
    /// </summary>
    private string selDefKey = "";
    private int selOtherRowIdx = -1;

    /// <summary>
    /// Rebuilds the grid. First comes one row per scan mode from AllScanModes. Then comes one row
    /// for each task in the task folder whose name is not a known task name.
    /// </summary>
    private async Task LoadTasksAsync()
    {
        // Yields first, so the caller gets control back before the grid is cleared and filled.
        await Task.Yield();
        taskGrid!.Rows.Clear();

        // Get scheduled tasks info
        var scheduled = ScheduledTasksService.GetAll().ToDictionary(t => t.ScanMode, t => t);

        var caNames = new List<string>();
        // The CA lookup runs on the thread pool. Any exception leaves the list empty and does not
        // stop the grid from loading.
        try { caNames = await Task.Run(() => LdapService.GetEnterpriseCAList().Select(c => c.CAName).ToList()); }
        catch { /* ADCS not available */ }

        // Query all tasks in BrivaRia folder from Task Scheduler
        var folderTasks = ScheduledTasksService.GetFolderTasks();

        // Build row data: (displayName, mode string, tag)
        // mode string: ScanMode enum name for known, TaskName for others
        var rowData = new List<(string label, string mode, string tag)>();
        foreach (var (key, displayName) in ScheduledTasksService.AllScanModes())
            rowData.Add((displayName, key, key));

        var taskNameToDisplay = ScheduledTasksService.TaskNamesAndDisplays();
        var allKnownTaskNames = ScheduledTasksService.AllKnownTaskNames();
        foreach (var ti in folderTasks)
        {
            // The comparison ignores case. Known tasks are skipped because they already have a row
            // from the scan-mode loop.
            bool isKnown = allKnownTaskNames.Any(kName => string.Equals(kName, ti.Name, StringComparison.OrdinalIgnoreCase));
            if (isKnown) continue;

            // Uses the known display name if the task name has one, and otherwise resolves a label
            // from the raw name.
            string label = taskNameToDisplay.TryGetValue(ti.Name, out string? displayOfKnown)
                ? displayOfKnown
                : ScheduledTasksService.ResolveCaforgeDisplayName(ti.Name);

            // The "OTHER:" prefix marks rows that are not scan modes. The second loop tests for
            // the prefix and strips it.
            rowData.Add((label, $"OTHER:{ti.Name}", ti.Name));
        }

        foreach (var (label, modeOrKey, _) in rowData)
        {
            if (modeOrKey.StartsWith("OTHER:"))
            {
                // "OTHER:" is 6 characters, so "OTHER:Nightly" gives "Nightly".
                string taskName = modeOrKey[6..];
                bool manExists = ScheduledTasksService.TaskExists(taskName);
                string manStatus = manExists ? ScheduledTasksService.GetLastRunStatus(taskName) : "—";

                // Three raw statuses get friendlier text. Anything else, including "—" for a
                // missing task, is shown unchanged.
                string statusText = manStatus switch
                {
                    "✔ OK-Pending" => "✔ Digests OK ⌛",
                    "✘ Error-Done" => "✘ Last Run Failed",
                    "⌛ Running..." => "⌛ Running...",
                    _ => manStatus
                };
                // Rows.Add returns the new row's index, which is used to fetch the row for
                // filling.
                var row = taskGrid!.Rows[taskGrid.Rows.Add($"  {label}")];
                // OTHER rows keep an empty tag, so the selection handlers open them as other tasks
                // rather than as a definition key.
                row.Tag = "";
                // The Task cell is tagged only when the task is found in Task Scheduler.
                row.Cells["Task"].Tag = manExists ? $"OTHER:{taskName}" : "";
                row.Cells["Source"].Value = "OTHER";
                row.Cells["TaskName"].Value = taskName;
                row.Cells["Status"].Value = statusText;
                row.Cells["LastRun"].Value = "—";
                row.Cells["NextRun"].Value = "—";
                row.Cells["Result"].Value = statusText;
                // Columns from index 2 that are tagged with a CaInfo are the per-CA columns. Every
                // one is set to "—" here, so the "✔" check in SelectTask_Click finds no CA on rows
                // built by this method, and OpenOtherTask shows the local view.
                for (int i = 2; i < taskGrid.Columns.Count; i++) if (taskGrid.Columns[i].Tag is CaInfo) row.Cells[i].Value = "—";
                continue;
            }

            // A key that is not a ScanMode name falls back to CLIENT.
            var mode = Enum.TryParse<ScheduledTasksService.ScanMode>(modeOrKey, out var m) ? m : ScheduledTasksService.ScanMode.CLIENT;
            string internalTaskName = ScheduledTasksService.GetTaskName(mode);
            bool exists = ScheduledTasksService.TaskExists(internalTaskName);
            string status = exists ? ScheduledTasksService.GetLastRunStatus(internalTaskName) : "—";
            string statusDisp = status switch
            {
                "✔ OK-Pending" => "✔ Digests OK ⌛",
                "✘ Error-Done" => "✘ Last Run Failed",
                "⌛ Running..." => "⌛ Running...",
                _ => status
            };
            var normalRow = taskGrid!.Rows[taskGrid.Rows.Add($"  {label}")];
            // A managed task that does not exist gets an empty tag and Source "—".
            // Grid_SelectionChanged then treats it as neither a definition nor an OTHER row, and
            // the Open button stays disabled.
            normalRow.Tag = exists ? modeOrKey : "";
            normalRow.Cells["Task"].Tag = exists ? (object)mode : "";
            normalRow.Cells["Source"].Value = exists ? "Managed" : "—";
            normalRow.Cells["Status"].Value = statusDisp;
            // Shows "—" when the mode has no scheduled entry or its time is null, and otherwise a
            // yyyy-MM-dd HH:mm time.
            normalRow.Cells["LastRun"].Value = scheduled.TryGetValue(mode, out var sched2) ? sched2.LastRun?.ToString("yyyy-MM-dd HH:mm") ?? "—" : "—";
            normalRow.Cells["NextRun"].Value = scheduled.TryGetValue(mode, out var sched3) ? sched3.NextRun?.ToString("yyyy-MM-dd HH:mm") ?? "—" : "—";
            normalRow.Cells["Result"].Value = statusDisp;
            for (int i = 2; i < taskGrid.Columns.Count; i++) if (taskGrid.Columns[i].Tag is CaInfo) normalRow.Cells[i].Value = "—";
        }
        // After a rebuild nothing is selected for Open, so the status is cleared and the button is
        // disabled.
        lblStatus!.Text = "";
        btnSelectTask!.Enabled = false;
    }

    /// <summary>
    /// async void is needed to fit the EventHandler signature.
    /// </summary>
    private async void Refresh_Click(object? sender, EventArgs e)
    {
        await LoadTasksAsync();
    }

    /// <summary>
    /// Clears the previous choice before reading the new one, so Open never acts on a stale
    /// selection.
    /// </summary>
    private void Grid_SelectionChanged(object? sender, EventArgs e)
    {
        selDefKey = "";
        selOtherRowIdx = -1;
        btnSelectTask!.Enabled = false;
        lblStatus!.Text = "";
        // Only the first selected cell counts. MultiSelect is off for the grid built in
        // BuildTaskMgmtMenu.
        if (taskGrid!.SelectedCells.Count == 0) return;
        var cell = taskGrid.SelectedCells[0];
        if (cell.RowIndex < 0) return;
        var row = taskGrid.Rows[cell.RowIndex];
        var key = row.Tag?.ToString() ?? "";
        if (string.IsNullOrEmpty(key))
        {
            // OTHER row — store row index for later use
            if ((row.Cells["Source"].Value?.ToString() ?? "") != "OTHER") return;
            selOtherRowIdx = cell.RowIndex;
            btnSelectTask.Enabled = true;
            return;
        }
        selDefKey = key;
        btnSelectTask.Enabled = true;
    }

    private void SelectTask_Click(object? sender, EventArgs e)
    {
        // OTHER task path
        if (selOtherRowIdx >= 0 && selOtherRowIdx < taskGrid!.Rows.Count)
        {
            string taskName = taskGrid.Rows[selOtherRowIdx].Cells["TaskName"].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(taskName)) return;
            var selectedCas = new List<CaInfo>();
            for (int i = 2; i < taskGrid.Columns.Count; i++)
            {
                if (taskGrid.Columns[i].Tag is not CaInfo ca) continue;
                // A CA is included only if its cell text starts with "✔".
                if ((taskGrid.Rows[selOtherRowIdx].Cells[i].Value?.ToString() ?? "").StartsWith("✔"))
                    selectedCas.Add(ca);
            }
            OpenOtherTask(taskName, selectedCas);
            return;
        }

        if (string.IsNullOrEmpty(selDefKey)) return;
        // "LocalBackup" goes straight to the backup panel. ShowRunEditor would route it the same
        // way.
        if (selDefKey == "LocalBackup") ShowBackupPanel();
        else ShowRunEditor(selDefKey);
    }

    /// <summary>
    /// Opens a row directly, like Open, but reads the clicked row instead of the stored selection.
    /// </summary>
    private void Grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks have a negative index and are ignored.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var row = taskGrid!.Rows[e.RowIndex];
        var key = row.Tag?.ToString() ?? "";
        if (string.IsNullOrEmpty(key))
        {
            if ((row.Cells["Source"].Value?.ToString() ?? "") != "OTHER") return;
            string taskName = row.Cells["TaskName"].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(taskName)) return;
            var selectedCas = new List<CaInfo>();
            for (int i = 2; i < taskGrid.Columns.Count; i++)
            {
                if (taskGrid.Columns[i].Tag is not CaInfo ca) continue;
                if ((row.Cells[i].Value?.ToString() ?? "").StartsWith("✔")) selectedCas.Add(ca);
            }
            OpenOtherTask(taskName, selectedCas);
            return;
        }
        if (key == "LocalBackup") ShowBackupPanel();
        else ShowRunEditor(key);
    }

    // ── Management window (Operations › Scheduled Tasks › Manage Task) ───────────
    // One window; its host shows the task list ("menu") or one task's panel at a time.
    private Form? _taskMgmtWindow;
    /// <summary>
    /// Assigned in BuildTaskMgmtMenu. Until the management window has been built, this is null
    /// despite the null! initializer.
    /// </summary>
    private TasksTabContext _tasksTab = null!;
    private Button btnBkCreate = null!;
    private Label lblBkResult = null!;

    /// <summary>Opens the management window next to the chosen row, on one task.</summary>
    private async void OpenManagementWindow(bool isOther, string nameOrKey, Rectangle anchor)
    {
        // The window is reused. A new one, with a fresh grid and menu, is built only on the first
        // call or after the old one has been disposed.
        if (_taskMgmtWindow == null || _taskMgmtWindow.IsDisposed)
        {
            _taskMgmtWindow = new Form
            {
                Text = "Scheduled Task Management", Size = new Size(920, 660), MinimumSize = new Size(640, 420),
                StartPosition = FormStartPosition.Manual, ShowInTaskbar = false, BackColor = ClrBackground,
                Font = new Font("Segoe UI", 9f)
            };
            _taskPageHost = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            _taskMgmtWindow.Controls.Add(_taskPageHost);
            _taskPageHost.Controls.Add(BuildTaskMgmtMenu());
            if (_userSettings.DarkMode) ApplyDarkModeWalk(_taskMgmtWindow);
        }
        // Places the window just below the anchor, clamped to the screen's working area. For
        // example, with a 1920 px wide area, a 920 px window and anchor.Left 1500: Min(1500, 1000)
        // = 1000 and Max(0, 1000) = 1000, so the window sits flush with the right edge.
        var screen = Screen.FromRectangle(anchor).WorkingArea;
        _taskMgmtWindow.Location = new Point(
            Math.Max(screen.Left, Math.Min(anchor.Left, screen.Right - _taskMgmtWindow.Width)),
            Math.Max(screen.Top, Math.Min(anchor.Bottom + 4, screen.Bottom - _taskMgmtWindow.Height)));
        // An OTHER task opens at once with no CAs, which gives its local schtasks view.
        if (isOther) OpenOtherTask(nameOrKey, new List<CaInfo>());
        if (!_taskMgmtWindow.Visible) _taskMgmtWindow.Show(this);
        _taskMgmtWindow.Activate();
        // A CA task's view reads each CA's state from the list, so it opens once the list's scan is in.
        await _tasksTab.RefreshTasksAsync();
        // BeginInvoke queues the editor to open after the refresh has filled the grid.
        // ShowRunEditor passes the grid to ShowTaskDetail.
        if (!isOther) BeginInvoke(new Action(() => ShowRunEditor(nameOrKey)));
    }

    // The task list: the local backup, the CA tasks and the other tasks, one column per CA (RefreshTasksAsync).
    private Panel BuildTaskMgmtMenu()
    {
        var menu = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
        taskGrid = MakeGrid();
        taskGrid.Dock = DockStyle.Fill;
        taskGrid.ReadOnly = true;
        taskGrid.MultiSelect = false;
        AddCol(taskGrid, "TaskName", "Task Name", 30);
        AddCol(taskGrid, "Source",   "Source",    10);
        taskGrid.SelectionChanged += Grid_SelectionChanged;
        taskGrid.CellDoubleClick  += Grid_CellDoubleClick;

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(230, 236, 252) };
        var btnRefresh = MakeButton("  ↻  Refresh", 8, ClrBtnBlue, 110);
        btnSelectTask  = MakeButton("  ⚙  Open", 126, Color.FromArgb(70, 100, 160), 100);
        var btnBackup  = MakeButton("  💾  Backup Lordalin", 234, Color.FromArgb(50, 120, 70), 170);
        lblStatus = new Label { Location = new Point(414, 15), AutoSize = true, ForeColor = Color.FromArgb(80, 100, 130) };
        btnSelectTask.Enabled = false;
        // The context shares the grid, status label and buttons with TasksTabContext. The menu's
        // Refresh goes through it rather than through LoadTasksAsync.
        _tasksTab = new TasksTabContext { ezo = this, taskGrid = taskGrid, lblStatus = lblStatus, btnSelectTask = btnSelectTask, btnRefresh = btnRefresh };
        btnRefresh.Click    += async (_, _) => await _tasksTab.RefreshTasksAsync();
        btnSelectTask.Click += SelectTask_Click;
        btnBackup.Click     += (_, _) => ShowBackupPanel();
        bar.Controls.AddRange(new Control[] { btnRefresh, btnSelectTask, btnBackup, lblStatus });
        menu.Controls.Add(taskGrid);
        menu.Controls.Add(bar);
        return menu;
    }

    private void ShowPanel(Panel panel) => ShowDetailInPage(panel);

    private void BackToMenu() => GoBack();

    // Positioned form parts of the task panels: section band, field label (x 10), text box (x 190).
    private static Label MakeSectionLabel(string text, int y) => new()
    {
        Text = text, Location = new Point(0, y), Size = new Size(500, 24), TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120), BackColor = Color.FromArgb(220, 230, 248)
    };

    /// <summary>
    /// Placed 3 px below y, so the 20 px label lines up with the text box that MakeTextBox puts at
    /// the same y.
    /// </summary>
    private static Label MakeLabel(string text, int y) => new()
    {
        Text = text, Location = new Point(10, y + 3), Size = new Size(176, 20), Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(40, 50, 80)
    };

    private static TextBox MakeTextBox(string value, int y, int width) => new()
    {
        Text = value, Location = new Point(190, y), Width = width, Font = new Font("Segoe UI", 8.5f)
    };

    /// <summary>
    /// Creates (or replaces) the local backup task under \BrivaRia\: PowerShell runs the script
    /// with -BackupPath, as SYSTEM, on the chosen schedule. The fields are saved once it exists.
    /// </summary>
    private void CreateOrUpdateBackupTask(string name, string script, string dest, string freq, string day, int dom, string time)
    {
        // The checks run in order, and the first failure writes red text and stops before anything
        // is changed.
        void Fail(string msg) { lblBkResult.ForeColor = Color.Red; lblBkResult.Text = msg; }
        if (string.IsNullOrEmpty(name))   { Fail("Task name is required."); return; }
        if (string.IsNullOrEmpty(script)) { Fail("Script path is required."); return; }
        if (string.IsNullOrEmpty(dest))   { Fail("Backup destination is required."); return; }
        // The script, destination and task path are wrapped in double quotes in the arguments
        // below, and a quote inside them would break that quoting.
        if (script.Contains('"') || dest.Contains('"') || name.Contains('"')) { Fail("Names and paths must not contain quote characters."); return; }
        if (!System.Text.RegularExpressions.Regex.IsMatch(time, @"^\d{1,2}:\d{2}$")) { Fail("Start time must be HH:MM."); return; }
        string taskPath = ScheduledTasksService.TaskFolder + name;
        // A null result stops here, before any task is created.
        if (VerifyTotp("Create local task " + taskPath, name) == null) return;

        // /F replaces an existing task of the same name, so one command serves both create and
        // update. For example, Weekly, SUN and 02:00 give /SC WEEKLY /ST 02:00 /RU SYSTEM /D SUN.
        var args = new List<string>
        {
            "/Create", "/F", "/TN", taskPath,
            "/TR", $"powershell.exe -NonInteractive -ExecutionPolicy Bypass -File \"{script}\" -BackupPath \"{dest}\"",
            "/SC", freq.ToUpperInvariant(), "/ST", time, "/RU", "SYSTEM"
        };
        // Daily adds no /D. Monthly passes the day of month as a number.
        if (freq == "Weekly")  { args.Add("/D"); args.Add(day); }
        if (freq == "Monthly") { args.Add("/D"); args.Add(dom.ToString()); }
        lblBkResult.ForeColor = Color.FromArgb(60, 80, 120);
        lblBkResult.Text = "Creating task…";
        btnBkCreate.Enabled = false;
        // Copies the current controls into locals, so the continuation updates the panel that
        // started the call even if ShowBackupPanel later replaces the fields.
        var btn = btnBkCreate; var lbl = lblBkResult;
        Task.Run(() => ProcessHelper.RunProcess("schtasks", args.ToArray(), 20000)).ContinueWith(t =>
        {
            // BeginInvoke needs the form's handle, so without one the result is dropped.
            if (!IsHandleCreated) return;
            if (t.IsFaulted)
            {
                string err = t.Exception?.GetBaseException().Message ?? "Unknown error";
                BeginInvoke(new Action(() => OnBackupTaskCreateFaulted(err, taskPath, btn, lbl)));
                return;
            }
            var (code, lines) = t.Result;
            // Success needs exit code 0 and no output line starting with "ERROR", case ignored.
            bool ok = code == 0 && !lines.Any(l => l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));
            BeginInvoke(new Action(() => OnBackupTaskCreated(ok, lines, name, script, dest, taskPath, freq, time, btn, lbl)));
        });
    }

    private void DeleteBackupTask()
    {
        // Uses the saved task name, not the text box, so the task deleted is the last one saved.
        string name = AuditService.GetAppKv("TaskNameLordalinBackup", "");
        if (string.IsNullOrWhiteSpace(name)) { lblBkResult.ForeColor = Color.Red; lblBkResult.Text = "No backup task has been created."; return; }
        string taskPath = ScheduledTasksService.TaskFolder + name;
        // The default button is No, so pressing Enter does not delete.
        if (MessageBox.Show(this, $"Delete the scheduled task {taskPath}?", "Delete Backup Task",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        if (VerifyTotp("Delete local task " + taskPath, name) == null) return;
        DeleteLocalTask(taskPath, lblBkResult);
    }

    private void RunBackupNow()
    {
        string name = AuditService.GetAppKv("TaskNameLordalinBackup", "");
        if (string.IsNullOrWhiteSpace(name)) { lblBkResult.ForeColor = Color.Red; lblBkResult.Text = "No backup task has been created."; return; }
        // Unlike delete, running the task asks for no confirmation and no TOTP.
        RunLocalTask(ScheduledTasksService.TaskFolder + name, lblBkResult);
    }

    /// <summary>
    /// View of one task: the local backup ("LocalBackup") or a CA task of the Scheduled Tasks tab
    /// ("category--key" or "key"), one tab per CA.
    /// </summary>
    private void ShowRunEditor(string key)
    {
        if (key == "LocalBackup") { ShowBackupPanel(); return; }
        // Keys of the form "category--key" keep only the part after the first "--", so
        // "Audit--CRL" gives "CRL". Keys without "--" pass unchanged.
        ShowTaskDetail(taskGrid!, defs, key.Contains("--") ? key.Substring(key.IndexOf("--", StringComparison.Ordinal) + 2) : key);
    }

    /// <summary>
    /// Page of a task that is not one of the tab's definitions: one tab per CA that holds it
    /// (ShowExternalTask), or its schtasks details on this machine when none, with Run Now and Delete.
    /// </summary>
    private void OpenOtherTask(string taskName, List<CaInfo> selectedCas)
    {
        // If CA columns were ticked, the CA view opens and this local page is not built.
        if (selectedCas.Count > 0) { _tasksTab.ShowExternalTask(taskName, selectedCas); return; }
        var panel = new Panel { BackColor = ClrBackground };
        var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(220, 230, 248) };
        var btnBack = MakeButton("  ←  Back", 8, Color.FromArgb(100, 115, 140), 100);
        btnBack.Location = new Point(8, 10);
        btnBack.Click += (_, _) => { BackToMenu(); _ = _tasksTab.RefreshTasksAsync(); };
        header.Controls.Add(btnBack);
        header.Controls.Add(new Label { Text = taskName, Location = new Point(120, 15), AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });

        var details = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ClrBackground, Padding = new Padding(10) };
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(230, 236, 252) };
        var result = new Label { Location = new Point(250, 15), AutoSize = true, ForeColor = Color.FromArgb(60, 80, 120) };
        var btnRun = MakeButton("  ▶  Run Now", 8, Color.FromArgb(50, 120, 70), 110);
        var btnDel = MakeButton("  🗑  Delete", 126, Color.FromArgb(185, 55, 55), 110);
        // The same license rule as the backup panel: with an expired license the page can be read,
        // but Run Now and Delete are disabled.
        bool canWrite = _licenseStatus != AppSettings.LicenseStatus.Expired;
        btnRun.Enabled = btnDel.Enabled = canWrite;
        footer.Controls.AddRange(new Control[] { btnRun, btnDel, result });
        panel.Controls.Add(details);
        panel.Controls.Add(footer);
        panel.Controls.Add(header);

        // A name that starts with "\" is taken as a full task path. Any other name is placed under
        // the task folder, so "Nightly" becomes TaskFolder + "Nightly".
        string fullName = taskName.StartsWith("\\", StringComparison.Ordinal) ? taskName : ScheduledTasksService.TaskFolder + taskName;
        var txt = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5f), Text = "Reading task…" };
        details.Controls.Add(txt);
        // The verbose list query runs off the UI thread. The text box then shows either its output
        // lines or the exception message.
        _ = Task.Run(() => ProcessHelper.RunProcess("schtasks", new[] { "/Query", "/TN", fullName, "/FO", "LIST", "/V" }, 15000))
            .ContinueWith(t => { if (IsHandleCreated) BeginInvoke(new Action(() =>
                txt.Text = t.IsFaulted ? "Could not query the task: " + t.Exception?.GetBaseException().Message
                                       : string.Join(Environment.NewLine, t.Result.Item2))); });
        btnRun.Click += (_, _) => RunLocalTask(fullName, result);
        btnDel.Click += (_, _) =>
        {
            if (MessageBox.Show(this, $"Delete the scheduled task {fullName}?", "Delete Task", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Delete needs both the confirmation and a successful TOTP check, while Run Now above
            // needs neither.
            if (VerifyTotp("Delete local task " + fullName, taskName) == null) return;
            DeleteLocalTask(fullName, result);
        };
        ShowPanel(panel);
    }
}
