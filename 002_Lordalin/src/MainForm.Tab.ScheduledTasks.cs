/*
 * Builds the scheduled tasks tab: a grid with one row per known CA maintenance task, a bottom
 * toolbar with Refresh and Manage Task, and a zero-width side panel. A refresh queries Task
 * Scheduler through schtasks and matches each definition's configured task name against the
 * returned rows. It then fills the status, next-run and last-run columns. Row selection records
 * either a definition key or the row index of a task whose Source is Other. Manage Task hands that
 * choice, together with the name cell's screen rectangle, to OpenManagementWindow. The refresh and
 * flyout-close actions are stored in the _scanOtherTasks and _closeSchedTaskFlyout fields instead
 * of staying local.
 */
using System.Text.Json;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Returns the tab panel. Rows appear only when the refresh stored in _scanOtherTasks runs.
    /// </summary>
    private Panel BuildTabScheduledTasks()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        // Each definition's position in this array is also its grid row index, because the refresh
        // clears the grid and adds rows in array order; the selection handler relies on that.
        // getName reads the configured task name on every call, so a changed setting takes effect
        // on the next refresh.
        var defs = new (string key, string icon, Func<string?> getName, string script,
                        string cat, string schedule, string desc)[]
        {
            ("Backup",       "💾", () => AuditService.GetAppKv("TaskNameBackupCa",             ""), "Backup-CA.ps1",
             "Backup", "Scheduled",
             "Backs up all CA artifacts required for disaster recovery, including the database, registry, CertEnroll folder, and configuration files. The private key must be backed up separately per documented procedures."),
            ("Cleanup",      "🧹", () => AuditService.GetAppKv("TaskNameCleanCa",              ""), "Clean-CA.ps1",
             "Cleanup", "Scheduled",
             "Removes expired certificate records, failed requests, and pending requests older than the configured threshold from the CA database."),
            ("Defrag",       "🔧", () => AuditService.GetAppKv("TaskNameDefragCa",             ""), "Defrag-CA.ps1",
             "Defrag", "Scheduled",
             "Defragments the ADCS certificate database using ESENTUTL. The CertSvc service will be stopped temporarily during the operation."),
            ("AlertExpiry",  "📧", () => AuditService.GetAppKv("TaskNameCertExpiryAlert",      ""), "SendMail-CertExpiry.ps1",
             "Alert", "Query Based",
             "Sends certificate expiry digest emails to the PKI admins group and CC list. Alerts are issued at 30, 15, and 7 days before expiry for configured templates."),
            ("AlertFailed",  "⚠",  () => AuditService.GetAppKv("TaskNameFailedRequestAlert",   ""), "SendMail-FailedDeniedRequests.ps1",
             "Alert", "Event Triggered",
             "Sends an email to the PKI admins group and CC list when a new failed certificate request is detected."),
            ("AlertPending", "📬", () => AuditService.GetAppKv("TaskNamePendingAlert",           ""), "SendMail-PendingRequests.ps1",
             "Alert", "Event Triggered",
             "Sends an email to the PKI admins group and CC list when a new pending certificate request is awaiting approval."),
        };

        // ── Toolbar ───────────────────────────────────────────────────────────
        var panelTop = new Panel { Dock = DockStyle.Bottom, Height = 48,
            BackColor = Color.FromArgb(245, 245, 250) };

        var btnRefresh    = MakeButton("  🔍  Refresh", 8,   ClrBtnBlue,                  116);
        var btnSelectTask = MakeButton("  ⚙  Manage Task", 132, Color.FromArgb(70, 100, 160), 130);
        var lblStatus     = new Label
        {
            Location = new Point(270, 14), AutoSize = true,
            Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(80, 100, 130)
        };
        // Manage Task stays disabled until a row has been selected.
        btnSelectTask.Enabled = false;
        panelTop.Controls.AddRange([btnRefresh, btnSelectTask, lblStatus]);

        // Prevents overlapping refreshes. The flag is checked and set on the UI thread before the
        // first await.
        bool    refreshRunning = false;

        // ── Side panel ────────────────────────────────────────────────────────
        var pnlFlyout = new Panel { Dock = DockStyle.Left, Width = 0, BackColor = ClrBackground };

        var pnlFlyoutBorder = new Panel
            { Dock = DockStyle.Right, Width = 2, BackColor = Color.FromArgb(185, 200, 225) };
        pnlFlyout.Controls.Add(pnlFlyoutBorder);

        Button? btnApply       = null;

        // ── Task desc table ───────────────────────────────────────────────────
        var taskGrid = MakeGrid();
        taskGrid.Dock                 = DockStyle.Fill;
        taskGrid.SelectionMode        = DataGridViewSelectionMode.FullRowSelect;
        taskGrid.MultiSelect          = false;
        taskGrid.ReadOnly             = true;
        taskGrid.RowHeadersVisible    = false;
        taskGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        taskGrid.RowTemplate.Height   = 36;
        taskGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        AddCol(taskGrid, "TaskName", "Task Name", 240);
        // Column order follows the refresh's Rows.Add: name, script, source, category, schedule,
        // next run, last run, status.
        AddCol(taskGrid, "Script",   "Script",     120);
        AddCol(taskGrid, "Source",   "Source",      80);
        AddCol(taskGrid, "Category", "Category",    90);
        AddCol(taskGrid, "Schedule", "Schedule",   110);
        AddCol(taskGrid, "NextRun",  "Next Run",   130);
        AddCol(taskGrid, "LastRun",  "Last Run",   130);
        AddCol(taskGrid, "Status",   "Status",     110);

        // selDefKey holds the key of a selected defined task, and selOtherRowIdx holds the row of
        // a selected Other task. Selecting one resets the other to "" or -1.
        string selDefKey   = "";
        int    selOtherRowIdx = -1;

        taskGrid.SelectionChanged += (_, _) =>
        {
            if (taskGrid.SelectedRows.Count == 0) return;
            var idx = taskGrid.SelectedRows[0].Index;

            // A null Source cell counts as "" and is handled as a defined task.
            var source = taskGrid.Rows[idx].Cells["Source"].Value as string ?? "";
            if (source == "Other")
            {
                // Reselecting the same Other row changes nothing.
                if (idx == selOtherRowIdx) return;

                selOtherRowIdx = idx;
                selDefKey      = "";
                btnSelectTask.Enabled = true;
                return;
            }

            // Defined task
            if (idx >= defs.Length) return;
            // The row index maps straight to defs because defined rows are added first and in
            // order; rows beyond the definitions leave the selection state unchanged.
            var def = defs[idx];
            if (def.key == selDefKey) return;

            selDefKey      = def.key;
            selOtherRowIdx = -1;
            btnSelectTask.Enabled = true;
        };

        btnSelectTask.Click += (_, _) =>
        {
            if (selDefKey == "")
            {
                // An empty selDefKey means an Other row or no selection at all. The range check
                // covers the -1 state and rows that a refresh has removed.
                if (selOtherRowIdx < 0 || selOtherRowIdx >= taskGrid.Rows.Count) return;

                var name     = taskGrid.Rows[selOtherRowIdx].Cells["TaskName"].Value as string ?? "";

                // ── Management (manage other task) ───────────────────────────
                var fi = taskGrid.RectangleToScreen(
                    taskGrid.GetCellDisplayRectangle(
                        taskGrid.Columns["TaskName"].Index, selOtherRowIdx, false));
                // The true flag marks an Other task, which is passed by its grid name; the
                // rectangle is the name cell in screen coordinates.
                OpenManagementWindow(true, name, fi);
                return;
            }

            // First always finds a match, because selDefKey is only ever set from a defs entry.
            var d = defs.First(x => x.key == selDefKey);
            var rowFI = taskGrid.RectangleToScreen(
                taskGrid.GetCellDisplayRectangle(
                    taskGrid.Columns["TaskName"].Index, selOtherRowIdx, false));
            // Defined tasks are identified as category--key, for example "Alert--AlertExpiry",
            // which TaskNameFromDef splits again after the "--".
            OpenManagementWindow(false, d.cat + "--" + d.key, rowFI);
        };

        taskGrid.CellDoubleClick += (_, e) =>
        {
            // Double-clicks on the header row (-1) or on rows beyond the definitions are ignored.
            // Other double-clicks reuse the Manage Task click for the current selection.
            if (e.RowIndex < 0 || e.RowIndex >= defs.Length) return;
            btnSelectTask.PerformClick();
        };

        // ── Refresh ───────────────────────────────────────────────────────────
        btnRefresh.Click += async (_, _) => await _scanOtherTasks();
        // The Refresh handler reads this field when it is clicked, so assigning the field after
        // subscribing still works.
        _scanOtherTasks = async () =>
        {
            // Only one refresh at a time
            if (refreshRunning) return;
            refreshRunning     = true;
            btnRefresh.Enabled = false;
            lblStatus.Text     = Lang.T("Refreshing…");
            lblStatus.ForeColor = Color.FromArgb(80, 100, 130);

            // The selected Other task is remembered by name, because Rows.Clear below invalidates
            // the row indices.
            var prevOtherName = taskGrid.Rows
                .Cast<DataGridViewRow>()
                .FirstOrDefault(r => r.Index == selOtherRowIdx
                    && (r.Cells["Source"].Value as string) == "Other")
                ?.Cells["TaskName"].Value as string;

            // A selected defined task is remembered by its configured task name.
            var prevDefVal = selDefKey == "" ? ""
                : TaskNameFromDef(selDefKey);

            var st = await TaskSchedulerService.GetCaTasksStatusAsync();
            // If clearing raises SelectionChanged with no rows selected, the handler returns
            // early, so selDefKey and selOtherRowIdx keep their values through the rebuild.
            taskGrid.Rows.Clear();
            for (int i = 0; i < defs.Length; i++)
            {
                var d    = defs[i];
                // A missing name becomes "". That never matches a status, because tasks with empty
                // names are filtered out of the query result, so the row shows Not registered.
                var name = d.getName() ?? "";
                // Matching here is exact and case-sensitive, whereas the query merged duplicate
                // names ignoring case.
                var tsk  = st.FirstOrDefault(s => s.Name == name);

                string status, nex, last;
                Color  fore;
                if (tsk == null)
                {
                    status = Lang.T("Not registered"); fore = Color.FromArgb(160, 175, 200);
                    nex    = "—";                      last  = "—";
                }
                else if (tsk.Ready == "Disabled")
                {
                    // A disabled task has no next run, so the Next Run column shows its last run
                    // instead.
                    var ln = LastRunToNextRun(tsk.LastRun);
                    status = Lang.T("Disabled");
                    fore   = Color.FromArgb(160, 175, 200);
                    nex = ln; 
                    last = tsk.LastRun;
                }
                else
                {
                    nex = NextRunToNextRun(tsk.NextRun);
                    last = tsk.LastRun;
                    // A result of "0x0" shows as Success, "0x1" and "0" as Running, an empty
                    // result as Ready, and any other value as its raw code.
                    status = tsk.LastResult switch
                    {
                        "0x0"        => Lang.T("Success"),
                        "0x1"        => Lang.T("Running"),
                        "0"          => Lang.T("Running"),
                        ""           => Lang.T("Ready"),
                        _            => Lang.T("{0}", tsk.LastResult)
                    };
                    // These same results, or a null one, are drawn in blue-grey; any other result
                    // code is drawn in a brown tone.
                    fore   = tsk.LastResult is "0x0" or "0x1" or "0" or "" or null
                             ? Color.FromArgb(120, 145, 185)
                             : Color.FromArgb(180, 120, 80);
                }

                // Values are passed in grid column order, and Source is always "App" for defined
                // tasks.
                int ri = taskGrid.Rows.Add(name,
                                           scriptAbbreviation(d.script),
                                           "App", categoryAbbreviation(d.cat), 
                                           d.schedule, 
                                           nex, last, status);


                var row = taskGrid.Rows[ri];
                row.Height                        = 36;
                row.Cells["Source"].Style.ForeColor    = Color.FromArgb(100, 120, 160);
                row.Cells["Category"].Style.ForeColor  = Color.FromArgb(110, 130, 170);
                row.Cells["Schedule"].Style.ForeColor  = Color.FromArgb(90, 110, 155);
                // "—" marks a missing time and uses the same faded color as unregistered rows.
                row.Cells["LastRun"].Style.ForeColor  =
                    last == "—"
                        ? Color.FromArgb(160, 175, 200)
                        : Color.FromArgb(60, 90, 160);
                row.Cells["NextRun"].Style.ForeColor  =
                    nex  == "—"
                        ? Color.FromArgb(160, 175, 200)
                        : Color.FromArgb(60, 90, 160);
                row.Cells["Status"].Style.ForeColor    = fore;
            }

            // Restore selection to the task that was selected before
            if (prevOtherName != null)
            {
                // The row is found by name, so the task is reselected even if its row has moved.
                var row = taskGrid.Rows
                    .Cast<DataGridViewRow>()
                    .FirstOrDefault(r => (r.Cells["TaskName"].Value as string) == prevOtherName);
                if (row != null)
                    row.Selected = true;
            }
            else if (prevDefVal != "")
            {
                // Every definition whose configured name equals the remembered one is selected
                // again.
                for (int i = 0; i < defs.Length; i++)
                    if (TaskNameFromDef(defs[i].key) == prevDefVal)
                        taskGrid.Rows[i].Selected = true;
            }

            // The loop adds one row per definition, so with six definitions this text reads "6
            // tasks".
            lblStatus.Text      = taskGrid.Rows.Count == 0
                ? Lang.T("No scheduled tasks found under task category '{0}'.", TskMgmtUtil.TaskCategory)
                : $"{taskGrid.Rows.Count} tasks";
            lblStatus.ForeColor = Color.FromArgb(80, 100, 130);
            btnRefresh.Enabled  = true;
            // Clearing the flag lets the next Refresh click run.
            refreshRunning      = false;
        };
        // Clicks the apply button when one has been assigned, and does nothing while btnApply is
        // null.
        _closeSchedTaskFlyout = () => btnApply?.PerformClick();

        // The Fill grid is added first so that the side panel and bottom toolbar, added later,
        // dock before it.
        panel.Controls.Add(taskGrid);
        panel.Controls.Add(pnlFlyout);
        panel.Controls.Add(panelTop);
        return panel;
    }

    // ── Scheduled Tasks tab helpers ─────────────────────────────────────────────
    /// <summary>Configured Task Scheduler name of a CA task definition ("" when not set).</summary>
    private static string TaskNameFromDef(string defKey)
    {
        // Keeps the part after the first "--", so "Alert--AlertExpiry" becomes "AlertExpiry"; a
        // key without "--" is used whole.
        string key = defKey.Contains("--") ? defKey.Substring(defKey.IndexOf("--", StringComparison.Ordinal) + 2) : defKey;
        // Invokes the matching entry's TaskName delegate, so the name is read at call time. A null
        // delegate or a null result yields "".
        return defs.FirstOrDefault(d => d.Key == key).TaskName?.Invoke() ?? "";
    }

    // Next-run column of a disabled task: it has no next run, so its last run is shown.
    private static string LastRunToNextRun(string lastRun)
    {
        // An unparseable time, or one from 1999 or earlier, gives "—". Otherwise the result is
        // "disabled · last " followed by the time as yyyy-MM-dd HH:mm.
        string f = FormatSchedTime(lastRun);
        return f == "—" ? "—" : "disabled · last " + f;
    }

    private static string NextRunToNextRun(string nextRun) => FormatSchedTime(nextRun);

    // schtasks prints "N/A" or a 1999 date for a task that never ran / has no next run.
    private static string FormatSchedTime(string value) =>
        DateTime.TryParse(value, out var d) && d.Year > 1999 ? d.ToString("yyyy-MM-dd HH:mm") : "—";

    // "Backup-CA.ps1" → "Backup-CA"
    private static string scriptAbbreviation(string script) => Path.GetFileNameWithoutExtension(script);

    // Category column text: the category, capped at 8 characters.
    private static string categoryAbbreviation(string category) =>
        category.Length <= 8 ? category : category.Substring(0, 8);

    /// <summary>Task Scheduler folder of the console's tasks.</summary>
    private static class TskMgmtUtil
    {
        /// <summary>
        /// The folder path comes from ScheduledTasksService and is shared by the schtasks query and
        /// the empty-grid message.
        /// </summary>
        public static string TaskCategory => ScheduledTasksService.TaskFolder;
    }

    /// <summary>State of the tasks in the console's Task Scheduler folder on this machine (schtasks).</summary>
    private static class TaskSchedulerService
    {
        /// <summary>
        /// The fields are trimmed schtasks CSV columns, and Name is relative to the console's
        /// folder.
        /// </summary>
        public sealed record TaskStatus(string Name, string Ready, string LastRun, string NextRun, string LastResult);

        public static Task<List<TaskStatus>> GetCaTasksStatusAsync() => Task.Run(() =>
        {
            try
            {
                // Queries only the console's folder, in CSV format with the verbose columns, which
                // include Last Run Time, Next Run Time and Last Result.
                var (code, lines) = ProcessHelper.RunProcess("schtasks",
                    new[] { "/Query", "/TN", TskMgmtUtil.TaskCategory, "/FO", "CSV", "/V" }, 15000);
                // A non-zero exit code gives an empty list, and every row then shows Not
                // registered.
                if (code != 0) return new List<TaskStatus>();
                // A missing column reads as "" instead of throwing.
                string V(Dictionary<string, string> r, string c) => r.TryGetValue(c, out var v) ? v.Trim() : "";
                // Blank lines are dropped before parsing. The folder string is removed from each
                // TaskName and leading backslashes are trimmed, which leaves the bare task name.
                // Rows with empty names are dropped, and only the first row per name, ignoring
                // case, is kept.
                return ScheduledTasksService.ParseCsv(lines.Where(l => l.Length > 0))
                    .Select(r => new TaskStatus(
                        V(r, "TaskName").Replace(TskMgmtUtil.TaskCategory, "").TrimStart('\\'),
                        V(r, "Status"), V(r, "Last Run Time"), V(r, "Next Run Time"), V(r, "Last Result")))
                    .Where(t => t.Name.Length > 0)
                    .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any failure is logged at verbose level and treated as no tasks, so the refresh
                // still completes.
                AppLogger.Verbose("Scheduled tasks query failed: " + ex.Message);
                return new List<TaskStatus>();
            }
        });
    }
}
