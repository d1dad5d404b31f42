/*
 * Builds a tab that creates, runs and deletes one local Windows scheduled task for the backup
 * script, and keeps a task grid showing which of the defined maintenance tasks each CA server has.
 * All task work goes through schtasks via ProcessHelper.RunProcess on pool threads, and every
 * result comes back to the UI thread through BeginInvoke before a control is touched. Refresh
 * queries all CA servers in parallel into a shared bag, then rewrites the grid cells and the
 * extra-task rows in one UI pass. Bulk run, delete and status act on every CA with a server name
 * and report in non-modal output windows, whose open count shows in the task window caption.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>
    /// Lays out the backup controls once and wires the Create, Run and Delete handlers, which share
    /// the name box and the result label; the label is the only place results appear on this tab.
    /// </summary>
    private void BuildBackupTab()
    {
        var panel = _backupTabPanel;

        panel.Controls.Add(new Label
        {
            Text = Lang.T("Schedule the Lordalin backup script as a local Windows Task Scheduler task on this machine."),
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(90, 75, 60),
            Size = new Size(980, 24),
            Location = new Point(10, 10)
        });

        // ── Task definition ───────────────────────────────────────────────────
        var gbTask = new GroupBox { Text = Lang.T("Task Definition"), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Location = new Point(10, 42), Size = new Size(980, 294) };

        gbTask.Controls.Add(new Label { Text = Lang.T("Task Name  *"), Font = new Font("Segoe UI", 9F), Location = new Point(10, 28), AutoSize = true });
        // Name, script and destination start from the stored app values, and a successful Create
        // writes them back, so the last working set reappears next time.
        var txtBkName = new TextBox { Text = AuditService.GetAppKv("TaskNameLordalinBackup", ""), Font = new Font("Segoe UI", 9F), Location = new Point(140, 25), Size = new Size(420, 24) };
        gbTask.Controls.Add(txtBkName);

        gbTask.Controls.Add(new Label { Text = Lang.T("Script Path  *"), Font = new Font("Segoe UI", 9F), Location = new Point(10, 60), AutoSize = true });
        var txtBkScript = new TextBox { Text = AuditService.GetAppKv("LordalinBackupScriptPath", ""), Font = new Font("Segoe UI", 9F), Location = new Point(140, 57), Size = new Size(785, 24) };
        gbTask.Controls.Add(txtBkScript);

        gbTask.Controls.Add(new Label { Text = Lang.T("Destination Path  *"), Font = new Font("Segoe UI", 9F), Location = new Point(10, 90), AutoSize = true });
        var txtBkDest = new TextBox { Text = AuditService.GetAppKv("LordalinBackupDestPath", ""), Font = new Font("Segoe UI", 9F), Location = new Point(140, 87), Size = new Size(785, 24) };
        gbTask.Controls.Add(txtBkDest);

        gbTask.Controls.Add(new Label { Text = Lang.T("Frequency"), Font = new Font("Segoe UI", 9F), Location = new Point(10, 125), AutoSize = true });
        var cmbBkFreq = new ComboBox { Font = new Font("Segoe UI", 9F), Location = new Point(140, 122), Size = new Size(160, 24), DropDownStyle = ComboBoxStyle.DropDownList };
        // These strings are upper-cased into the /SC argument and compared literally when /D is
        // added, so they must stay the untranslated English names.
        cmbBkFreq.Items.AddRange(["Daily", "Weekly", "Monthly"]);
        cmbBkFreq.SelectedIndex = 0;
        gbTask.Controls.Add(cmbBkFreq);

        gbTask.Controls.Add(new Label { Text = Lang.T("Weekly day"), Font = new Font("Segoe UI", 9F), Location = new Point(320, 125), AutoSize = true });
        var cmbBkDay = new ComboBox { Font = new Font("Segoe UI", 9F), Location = new Point(420, 122), Size = new Size(130, 24), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbBkDay.Items.AddRange(["SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT"]);
        cmbBkDay.SelectedIndex = 0;
        gbTask.Controls.Add(cmbBkDay);

        gbTask.Controls.Add(new Label { Text = Lang.T("Monthly day"), Font = new Font("Segoe UI", 9F), Location = new Point(578, 125), AutoSize = true });
        // Capped at 28, which every month has, so a monthly task never names a day that is missing
        // in shorter months.
        var nudBkDom = new NumericUpDown { Minimum = 1, Maximum = 28, Value = 1, Font = new Font("Segoe UI", 9F), Location = new Point(678, 122), Size = new Size(65, 24) };
        gbTask.Controls.Add(nudBkDom);

        gbTask.Controls.Add(new Label { Text = Lang.T("Start time (HH:MM)"), Font = new Font("Segoe UI", 9F), Location = new Point(10, 155), AutoSize = true });
        var txtBkTime = new TextBox { Text = "03:00", Font = new Font("Segoe UI", 9F), Location = new Point(140, 152), Size = new Size(80, 24) };
        gbTask.Controls.Add(txtBkTime);

        // Status line shared by all three buttons: blue while schtasks runs, green on success, red
        // on failure or a failed check.
        var lblBkResult = new Label { Text = "", Font = new Font("Segoe UI", 8.5F), AutoSize = false, Size = new Size(950, 22), Location = new Point(10, 185) };
        gbTask.Controls.Add(lblBkResult);

        // ── Action buttons ────────────────────────────────────────────────────
        var btnBkCreate = new Button { Text = Lang.T("Create Task"), Font = new Font("Segoe UI", 9F, FontStyle.Bold), BackColor = Color.FromArgb(218, 245, 218), ForeColor = Color.FromArgb(30, 110, 50), FlatStyle = FlatStyle.Flat, Size = new Size(200, 42), Location = new Point(10, 220) };
        var btnBkRun = new Button { Text = Lang.T("Run Task Now"), Font = new Font("Segoe UI", 9F, FontStyle.Bold), BackColor = Color.FromArgb(218, 232, 255), FlatStyle = FlatStyle.Flat, Size = new Size(170, 42), Location = new Point(220, 220) };
        var btnBkDelete = new Button { Text = Lang.T("Delete Task"), Font = new Font("Segoe UI", 9F, FontStyle.Bold), BackColor = Color.FromArgb(255, 228, 222), ForeColor = Color.FromArgb(170, 40, 20), FlatStyle = FlatStyle.Flat, Size = new Size(160, 42), Location = new Point(400, 220) };
        gbTask.Controls.Add(btnBkCreate);
        gbTask.Controls.Add(btnBkRun);
        gbTask.Controls.Add(btnBkDelete);

        panel.Controls.Add(gbTask);

        // ── Create ────────────────────────────────────────────────────────────
        btnBkCreate.Click += (_, _) =>
            {
                // Each field is trimmed before the checks, so a name of only spaces counts as
                // empty.
                var tn = txtBkName.Text.Trim();
                var script = txtBkScript.Text.Trim();
                var dest = txtBkDest.Text.Trim();
                var time = txtBkTime.Text.Trim();
                if (string.IsNullOrEmpty(tn)) { lblBkResult.ForeColor = Color.Red; lblBkResult.Text = "Task name is required."; return; }
                if (string.IsNullOrEmpty(script)) { lblBkResult.ForeColor = Color.Red; lblBkResult.Text = "Script path is required."; return; }
                if (string.IsNullOrEmpty(dest)) { lblBkResult.ForeColor = Color.Red; lblBkResult.Text = "Backup destination is required."; return; }
                // The paths are wrapped in double quotes inside the action string below, so a
                // quote inside a path would end that argument early.
                if (script.Contains('"') || dest.Contains('"')) { lblBkResult.ForeColor = Color.Red; lblBkResult.Text = "Paths must not contain quote characters."; return; }
                // Checks the shape only: one or two hour digits, a colon, two minute digits;
                // "3:00" and "03:00" pass, "03:0" and "0300" fail.
                if (!System.Text.RegularExpressions.Regex.IsMatch(time, @"^\d{1,2}:\d{2}$")) { lblBkResult.ForeColor = Color.Red; lblBkResult.Text = "Start time must be HH:MM."; return; }
                // A null result from the one-time-code check cancels the create before any
                // schtasks call, and nothing is saved.
                if (VerifyTotp($"Create local task {ScheduledTasksService.TaskFolder}{tn}", tn) == null) { return; }
                var freq = cmbBkFreq.SelectedItem?.ToString() ?? "Daily";
                // The action runs PowerShell non-interactively with the execution policy bypassed,
                // passing the destination as the script's -BackupPath argument.
                var action = $"powershell.exe -NonInteractive -ExecutionPolicy Bypass -File \"{script}\" -BackupPath \"{dest}\"";
                var taskPath = ScheduledTasksService.TaskFolder + tn;
                // /F replaces an existing task of the same name, and /RU SYSTEM runs it as the
                // local system account; Daily becomes /SC DAILY.
                var args = new List<string>
                {
                    "/Create", "/F", "/TN", taskPath, "/TR", action,
                    "/SC", freq.ToUpperInvariant(), "/ST", time,
                    "/RU", "SYSTEM"
                };
                // Only Weekly and Monthly get /D: a weekday code such as MON, or the day of month
                // 1 to 28 as a number.
                if (freq == "Weekly") { args.Add("/D"); args.Add(cmbBkDay.SelectedItem?.ToString() ?? "SUN"); }
                if (freq == "Monthly") { args.Add("/D"); args.Add(nudBkDom.Value.ToString()); }
                lblBkResult.ForeColor = Color.FromArgb(60, 80, 120);
                lblBkResult.Text = "Creating task…";
                // The button stays disabled until one of the two continuation paths below enables
                // it again, so a second click cannot start an overlapping create.
                btnBkCreate.Enabled = false;
                // The 20000 ms value is handed to RunProcess with the arguments; the call runs on
                // a pool thread so the form stays responsive.
                Task.Run(() => ProcessHelper.RunProcess("schtasks", [.. args], 20000))
                .ContinueWith(t =>
                {
                    // Task.Run on Windows uses ThreadPool threads with no SynchronizationContext — any
                    // direct UI access from a ContinueWith would be unsafe. Always dispatch via
                    // BeginInvoke to run on the UI thread.
                    if (t.IsFaulted) {
                        // A faulted task means schtasks could not be run at all, distinct from it
                        // running and reporting an error; the base exception message is logged
                        // first, off the UI thread.
                        var fxErr = t.Exception?.GetBaseException().Message ?? "Unknown error";
                        AppLogger.Error($"schtasks /Create faulted: {fxErr}");
                        BeginInvoke(() =>
                        {
                            btnBkCreate.Enabled = true;
                            AuditService.Log("CreateLocalTask", taskPath, $"Faulted: {fxErr}", false);
                            lblBkResult.ForeColor = Color.Red;
                            // Long messages are cut to 60 characters plus an ellipsis: a
                            // 100-character message shows its first 60.
                            lblBkResult.Text = $"✗ schtasks failed to launch: {(fxErr.Length > 60 ? fxErr[..60] + "…" : fxErr)}";
                        });
                        return;
                    }
                    var (c, lines) = t.Result;
                    // Success is exit code 0 or any output line containing SUCCESS in any case, so
                    // either signal alone is enough.
                    var ok = c == 0 || lines.Any(l => l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase)); BeginInvoke(() =>
                        {
                            btnBkCreate.Enabled = true;
                            if (ok)
                            {
                                // Stored values change only after a confirmed create, so a failed
                                // attempt leaves the previous name and paths in place.
                                AuditService.SetAppKv("TaskNameLordalinBackup", tn);
                                AuditService.SetAppKv("LordalinBackupScriptPath", script);
                                AuditService.SetAppKv("LordalinBackupDestPath", dest);
                                // A settings save failure is logged and ignored; the task exists
                                // by now, so the result still reports success.
                                try { _settings.Save(); }
                                catch (Exception ex) { AppLogger.Error($"_settings.Save failed after backup task creation: {ex.Message}"); }
                                AuditService.Log("CreateLocalTask", taskPath, $"Freq={freq}; ST={time}", true);
                                lblBkResult.ForeColor = Color.FromArgb(30, 110, 50);
                                lblBkResult.Text = "✔ Task created successfully.";
                            }
                            else
                            {
                                // The message shown is the first line containing ERROR, else the
                                // first non-blank line, else "Unknown error"; it is cut to 80
                                // characters plus an ellipsis.
                                var err = lines.FirstOrDefault(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase)) ?? lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "Unknown error";
                                AuditService.Log("CreateLocalTask", taskPath, $"Failed: {err}", false);
                                lblBkResult.ForeColor = Color.Red;
                                lblBkResult.Text = $"✗ {(err.Length > 80 ? err[..80] + "…" : err)}";
                            }
                        });
                });
            };

        // ── Delete ────────────────────────────────────────────────────────────
        btnBkDelete.Click += (_, _) =>
            {
                var tn = txtBkName.Text.Trim();
                // An empty name does nothing, with no message.
                if (string.IsNullOrEmpty(tn)) { return; }
                var taskPath = ScheduledTasksService.TaskFolder + tn;
                // Delete asks for Yes first and then for the one-time code; refusing either ends
                // the handler before schtasks runs.
                if (AppDialog.Show(this, $"Delete the \"{tn}\" scheduled task from this machine?\n\nThis cannot be undone.", "Delete Task",
                   MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, _userSettings.DarkMode) !=
                   DialogResult.Yes)
                { return; }
                if (VerifyTotp($@"Delete local task {taskPath}", taskPath) == null) { return; }
                lblBkResult.ForeColor = Color.FromArgb(60, 80, 120);
                lblBkResult.Text = "Deleting…";
                // /F deletes without the schtasks prompt, since the confirmation has already been
                // given in the dialog.
                Task.Run(() => ProcessHelper.RunProcess("schtasks", ["/Delete", "/TN", taskPath, "/F"], 15000))
                .ContinueWith(t =>
                {
                    // Always dispatch to UI thread — Task.Run ThreadPool has no SyncContext.
                    if (t.IsFaulted) {
                        var fxErr = t.Exception?.GetBaseException().Message ?? "Unknown error";
                        AppLogger.Error($"schtasks /Delete faulted: {fxErr}");
                        BeginInvoke(() =>
                        {
                            AuditService.Log("DeleteLocalTask", taskPath, $"Faulted: {fxErr}", false);
                            lblBkResult.ForeColor = Color.Red;
                            lblBkResult.Text = "✗ schtasks failed to launch.";
                        });
                        return;
                    }
                    var (c, lines) = t.Result;
                    // As with Create, exit code 0 or any SUCCESS line counts as deleted.
                    var ok = c == 0 || lines.Any(l => l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase)); BeginInvoke(() =>
                        {
                            AuditService.Log("DeleteLocalTask", taskPath, ok ? "Deleted" : "Failed", ok);
                            lblBkResult.ForeColor = ok ? Color.FromArgb(30, 110, 50) : Color.Red;
                            lblBkResult.Text = ok ? "✔ Task deleted." : "✗ Delete failed.";
                        });
                });
            };

        // ── Run ───────────────────────────────────────────────────────────────
        btnBkRun.Click += (_, _) =>
            {
                var tn = txtBkName.Text.Trim();
                // Run has neither a confirmation nor a one-time-code check; an empty name does
                // nothing.
                if (string.IsNullOrEmpty(tn)) { return; }
                var taskPath = ScheduledTasksService.TaskFolder + tn;
                lblBkResult.ForeColor = Color.FromArgb(60, 80, 120);
                lblBkResult.Text = "Starting task…";
                Task.Run(() => ProcessHelper.RunProcess("schtasks", ["/Run", "/TN", taskPath], 15000))
                .ContinueWith(t =>
                {
                    // Always dispatch to UI thread — Task.Run ThreadPool has no SyncContext.
                    if (t.IsFaulted) {
                        var fxErr = t.Exception?.GetBaseException().Message ?? Lang.T("Unknown error");
                        AppLogger.Error($"schtasks /Run faulted: {fxErr}");
                        BeginInvoke(() =>
                        {
                            AuditService.Log("RunLocalTask", taskPath, $"Faulted: {fxErr}", false);
                            lblBkResult.ForeColor = Color.Red;
                            lblBkResult.Text = "✗ schtasks failed to launch.";
                        });
                        return;
                    }
                    var (c, _) = t.Result;
                    // Unlike Create and Delete, only exit code 0 counts as triggered; output text
                    // is not checked.
                    var ok = c == 0; BeginInvoke(() =>
                        {
                            AuditService.Log("RunLocalTask", taskPath, ok ? Lang.T("Triggered") : Lang.T("Failed"), ok);
                            lblBkResult.ForeColor = ok ? Color.FromArgb(30, 110, 50) : Color.Red;
                            lblBkResult.Text = ok ? Lang.T("✔ Task triggered.") : Lang.T("✗ Failed to trigger.");
                        });
                });
            };
    }

    // ================================================================== TASK MANAGER DATA
    private void RefreshTasks()
    {
        // Guards against overlapping refreshes; the flag and the button are reset only at the end
        // of the UI continuation.
        if (refreshRunning) { return; }
        refreshRunning = true;
        btnRefresh.Enabled = false;
        // Only CAs with a server name are queried and shown; the same filter is used for the bulk
        // actions below.
        var cas = _caList.Where(c => !string.IsNullOrWhiteSpace(c.ServerName)).ToList();
        // shared across parallel CA queries
        var allFoundTasks = new ConcurrentBag<(string DefKey, string CAName, string Server, bool Exists, string ExtraTasks, string TaskTime)>();
        // Lower-cased definition names without the leading backslash, used to tell definition
        // tasks from extra ones.
        var knownNames = defs.Select(d => d.TaskName().TrimStart('\\').ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Local backup task row
        var tn = AuditService.GetAppKv("TaskNameLordalinBackup", "");
        // The local backup row is the grid row whose name starts with the disk emoji; without such
        // a row the local query is skipped.
        var bkIdx = -1;
        for (var r = 0; r < taskGrid.Rows.Count; r++)
        {
            if (taskGrid.Rows[r].Cells["TaskName"].Value?.ToString()?.StartsWith("💾") == true) { bkIdx = r; break; }
        }
        if (bkIdx >= 0)
        {
            // Queries only the configured backup task on this machine, verbose CSV without a
            // header, so fields can be read by position.
            Task.Run(() => ProcessHelper.RunProcess("schtasks", ["/Query", "/TN", ScheduledTasksService.TaskFolder + tn, "/FO", "CSV", "/NH", "/V"], 8000))
            .ContinueWith(t =>
            {
                // A failed launch leaves the backup row unchanged.
                if (t.IsFaulted || taskGrid.IsDisposed) { return; }
                var (c, lines) = t.Result;
                // The task counts as present only with exit code 0 and some output line containing
                // the stored name.
                var exists = c == 0 && lines.Any(l => l.Contains(tn, StringComparison.OrdinalIgnoreCase));
                var timeDisplay = "";
                if (exists)
                {
                    var csvLine = lines.FirstOrDefault(l => l.StartsWith("\""));
                    if (csvLine != null)
                    {
                        var p = ParseCsvLine(csvLine);
                        // Field 5 is passed as the last run and field 6 as the next run, so the
                        // row shows "Next: …" when field 6 has a time and falls back to "Last: …".
                        var taskTime = p.Count > 5 ? p[5].Trim() : "";
                        timeDisplay = FormatTaskTime(p.Count > 6 ? p[6].Trim() : "", taskTime);
                    }
                }
                // The second line is indented under the name and shown because the cell's wrap
                // mode is set below.
                var nameText = exists
                    ? (string.IsNullOrEmpty(timeDisplay) ? "💾  Backup Lordalin  ✔" : "💾  Backup Lordalin  ✔\r\n         " + timeDisplay)
                    : "💾  Backup Lordalin  ✗";
                var nameColor = exists ? Color.FromArgb(30, 110, 50) : Color.FromArgb(160, 40, 30);
                BeginInvoke(() =>
                {
                    // The grid may have changed between the query and this callback, so the
                    // captured row index is checked against the current row count.
                    if (taskGrid.IsDisposed || bkIdx >= taskGrid.Rows.Count) { return; }
                    var nameCell = taskGrid.Rows[bkIdx].Cells["TaskName"];
                    nameCell.Value = nameText;
                    nameCell.Style.ForeColor = nameColor;
                    nameCell.Style.WrapMode = DataGridViewTriState.True;
                });
            });
        }

        // Run all CA queries in parallel, then marshal the results back via BeginInvoke
        Task.Run(() => Parallel.ForEach(cas, ca =>
        {
            // Each CA runs on its own Parallel.ForEach worker; any exception is swallowed, so one
            // bad server leaves only its own cells at "?".
            try
            {
                // Lists every task on the remote server in verbose CSV form without a header.
                var (c, query) = ProcessHelper.RunProcess("schtasks", ["/Query", "/S", ca.ServerName, "/FO", "CSV", "/NH", "/V"], 20000);
                // A non-zero exit adds nothing for this CA, which later shows as "?" in each of
                // its cells.
                if (c != 0) { return; }

                var tasksOnThisCa = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var line in query)
                {
                    // Only quoted CSV lines are data rows; blank lines and other output are
                    // skipped.
                    if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("\"")) { continue; }
                    var p = ParseCsvLine(line);
                    if (p.Count < 2) { continue; }
                    // Field 1 is the full task path with its leading backslash.
                    var taskName = p[1];
                    var taskTime = p.Count > 5 ? p[5].Trim() : "";
                    var nextRunAt = p.Count > 6 ? p[6].Trim() : "";
                    var taskTimeDisplay = FormatTaskTime(nextRunAt, taskTime);
                    // Tasks under the \Microsoft\ folder are left out of both the definition
                    // matches and the extra list.
                    if (taskName.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) { continue; }

                    // Path lower-cased without its leading backslash, the same form as the
                    // definition names, so the two compare directly.
                    var baseName = taskName.TrimStart('\\').ToLowerInvariant();
                    var found = false;
                    foreach (var def in defs)
                    {
                        var expectedName = def.TaskName().TrimStart('\\').ToLowerInvariant();
                        // A task matches when its path equals the definition name or ends in a
                        // backslash plus that name, so a definition named "x" also matches
                        // "folder\x" in any subfolder.
                        if (baseName == expectedName || baseName.EndsWith("\\" + expectedName, StringComparison.OrdinalIgnoreCase))
                        {
                            allFoundTasks.Add((def.Key, ca.CAName, ca.ServerName, true, "", taskTimeDisplay));
                            tasksOnThisCa.Add(def.Key);
                            found = true;
                        }
                    }
                    // A task matching no definition is recorded as an extra, with a null key and
                    // its path without the leading backslash.
                    if (!found && !knownNames.Any(k => baseName == k || baseName.EndsWith("\\" + k, StringComparison.OrdinalIgnoreCase)))
                    {
                        allFoundTasks.Add((null, ca.CAName, ca.ServerName, true, taskName.TrimStart('\\'), taskTimeDisplay));
                    }
                }
                // Each definition not found on this reachable CA gets a not-present entry, which
                // the grid shows as "✗ Add".
                foreach (var def in defs)
                {
                    if (!tasksOnThisCa.Contains(def.Key))
                    {
                        allFoundTasks.Add((def.Key, ca.CAName, ca.ServerName, false, "", ""));
                    }
                }
            }
            catch { }
        }))
        .ContinueWith(_ => BeginInvoke(() =>
        {
            // Runs on the UI thread after all CA queries finish, rewriting each definition row's
            // per-CA cells from the bag.
            for (var i = 0; i < defs.Length; i++)
            {
                var def = defs[i];
                DataGridViewRow? row = null;
                // Definition rows are found by their Tag holding the definition key; a definition
                // without a row is skipped.
                for (var r = 0; r < taskGrid.Rows.Count; r++)
                {
                    if (taskGrid.Rows[r].Tag?.ToString() == def.Key) { row = taskGrid.Rows[r]; break; }
                }
                if (row == null) { continue; }
                foreach (var ca in cas)
                {
                    var header = MakeHeader(ca.CAName);
                    if (!taskGrid.Columns.Contains(header)) { continue; }
                    var cell = row.Cells[header];
                    // Takes one matching entry; a default tuple means this CA gave no result for
                    // this definition.
                    var entry = allFoundTasks.FirstOrDefault(x => x.DefKey == def.Key && x.CAName == ca.CAName);
                    // Cell text: "?" for no result, "✗ Add" for missing, "✔ Modify" with the task
                    // time on a second line when one is known; ColorTaskCell colours it by its
                    // first character.
                    var txt = entry == default ? "?" :
                              !entry.Exists ? "✗ Add" :
                              string.IsNullOrEmpty(entry.TaskTime) ? "✔ Modify" :
                              "✔ Modify" + "\r\n" + entry.TaskTime;
                    cell.Value = txt;
                    ColorTaskCell(cell, txt);
                }
            }
            // Extra tasks: the OTHER rows of an earlier refresh are removed first, so each one is
            // listed once.
            for (var r = taskGrid.Rows.Count - 1; r >= 0; r--)
            {
                // Walks backwards so RemoveAt does not shift the rows still to be checked.
                if (taskGrid.Rows[r].Cells["Source"].Value?.ToString() == "OTHER") { taskGrid.Rows.RemoveAt(r); }
            }
            // Extra tasks are grouped by path without regard to case and sorted by name, giving
            // one row per distinct path across all CAs.
            var extras = allFoundTasks
                .Where(x => x.DefKey == null && !string.IsNullOrEmpty(x.ExtraTasks))
                .GroupBy(x => x.ExtraTasks, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key).ToList();
            foreach (var grp in extras)
            {
                // New extra rows get the path and "OTHER" in their first two cells and a null Tag,
                // so the definition lookup above never picks them.
                var rowIdx = taskGrid.Rows.Add(grp.Key, "OTHER");
                var row = taskGrid.Rows[rowIdx];
                row.Tag = null;
                row.Cells["Source"].Style.BackColor = Color.FromArgb(245, 235, 220);
                row.Cells["Source"].Style.ForeColor = Color.FromArgb(100, 60, 20);
                row.Cells["Source"].Style.Font = new Font("Segoe UI", 8, FontStyle.Bold);
                foreach (var entry in grp)
                {
                    var header = MakeHeader(entry.CAName);
                    if (!taskGrid.Columns.Contains(header)) { continue; }
                    var cell = row.Cells[header];
                    cell.Value = string.IsNullOrEmpty(entry.TaskTime) ? "✔" : "✔\r\n" + entry.TaskTime;
                    cell.Style.BackColor = Color.FromArgb(218, 245, 218);
                    cell.Style.ForeColor = Color.FromArgb(30, 110, 50);
                }
            }
            // Counts bag entries, not distinct tasks: with 2 CAs queried and 6 definitions, one CA
            // having 4 of them and the other unreachable gives 4 present and 2 missing.
            var missing = allFoundTasks.Count(x => x.DefKey != null && !x.Exists);
            var existing = allFoundTasks.Count(x => x.DefKey != null && x.Exists);
            lblStatus.ForeColor = Color.FromArgb(60, 80, 120);
            lblStatus.Text = Lang.T("{0} Lordalin task(s) present · {1} missing · {2} other task(s) discovered", existing, missing, extras.Count);
            btnRefresh.Enabled = true;
            // Cleared only here, so a refresh started while this one runs is ignored instead of
            // queued.
            refreshRunning = false;
        }));
    }

    /// <summary>
    /// Deletes one defined task from every CA server after a one-time-code check, then refreshes
    /// the grid.
    /// </summary>
    private void DeleteSelectedTask(string defKey)
    {
        var def = defs.FirstOrDefault(d => d.Key == defKey);
        if (def == default) { return; }
        // The server list is taken before the code check so the prompt can name every server that
        // will be touched.
        var cas = _caList.Where(c => !string.IsNullOrWhiteSpace(c.ServerName)).ToList();
        // taskPath is stored in the audit log and in TOTP metadata.
        var taskPath = def.TaskName();
        // A null result from the code check cancels the deletion before any server is contacted.
        if (VerifyTotp($@"Bulk-delete scheduled task {taskPath} from: {string.Join(", ", cas.Select(c => c.ServerName))}", taskPath) == null) { return; }
        Task.Run(() =>
        {
            var deleted = 0;
            var firstError = "";
            // Servers are handled one after another, off the UI thread. A failure on one server
            // does not stop the rest, and only the first error is kept for display.
            foreach (var ca in cas)
            {
                // /F deletes without a prompt; the exit code alone decides whether a server counts
                // as deleted.
                var (c, _) = ProcessHelper.RunProcess("schtasks", ["/Delete", "/S", ca.ServerName, "/TN", taskPath, "/F"], 15000);
                if (c == 0) { deleted++; }
                else if (string.IsNullOrEmpty(firstError)) { firstError = Lang.T("delete returned exit code {0} on {1}", c, ca.ServerName); }
            }
            BeginInvoke(() =>
            {
                // The log entry records the count, for example "Deleted from 2/3" when one of
                // three servers failed.
                AuditService.Log("BulkDeleteDup", taskPath, $"Deleted from {deleted}/{cas.Count}", true);
                if (!string.IsNullOrEmpty(firstError))
                {
                    XtraOutputForm.ShowText(this, _userSettings.DarkMode, Lang.T("Task Manager Delete Result"),
                        Lang.T("Deleted from {0}/{1} CA server(s)", deleted, cas.Count) + Environment.NewLine + firstError, UpdateXtraBadge);
                }
                // Refreshes after every bulk delete so the grid shows the new state of each
                // server.
                RefreshTasks();
            });
        });
    }
    /// <summary>
    /// Triggers one defined task on every CA server, one after another, and lists each server's
    /// outcome in an output window.
    /// </summary>
    private void RunTask(string defKey)
    {
        var def = defs.FirstOrDefault(d => d.Key == defKey);
        if (def == default) { return; }
        var cas = _caList.Where(c => !string.IsNullOrWhiteSpace(c.ServerName)).ToList();
        // The sequential loop runs off the UI thread; the audit entry and the output window are
        // created on the UI thread through BeginInvoke.
        Task.Run(() =>
        {
            var results = new List<string>();
            var allOk = true;
            foreach (var ca in cas)
            {
                var (c, l) = ProcessHelper.RunProcess("schtasks", ["/Run", "/S", ca.ServerName, "/TN", def.TaskName()], 15000);
                // One failing server makes the whole run logged as failed, while the rest are
                // still triggered.
                if (c != 0) { allOk = false; }
                var output = string.Join(" ", l).Trim();
                // Each line reads "CAName: Triggered", or the failure with the schtasks output
                // joined into one line.
                results.Add($"{ca.CAName}: {(c == 0 ? Lang.T("Triggered") : Lang.T("Failed: {0}", output))}");
            }
            BeginInvoke(() =>
            {
                AuditService.Log("BulkRunTask", ScheduledTasksService.TaskFolder + def.TaskName(), string.Join("; ", results), allOk);
                XtraOutputForm.ShowText(this, _userSettings.DarkMode, Lang.T("Task Manager — Run"), string.Join(Environment.NewLine, results), UpdateXtraBadge);
            });
        });
    }
    /// <summary>
    /// Shows the schtasks LIST details of one defined task for each CA server in one output window,
    /// server blocks separated by a rule.
    /// </summary>
    private void ShowStatus(string defKey)
    {
        var def = defs.FirstOrDefault(d => d.Key == defKey);
        if (def == default) { return; }
        var cas = _caList.Where(c => !string.IsNullOrWhiteSpace(c.ServerName)).ToList();
        // The separator is 52 double-line characters plus a newline, placed between blocks only.
        var sep = new string('═', 52) + Environment.NewLine;
        Task.Run(() =>
        {
            var blocks = cas.Select(ca =>
           {
               var (c, l) = ProcessHelper.RunProcess("schtasks", ["/Query", "/S", ca.ServerName, "/TN", def.TaskName(), "/FO", "LIST"], 15000);
               // A filled dot marks exit code 0 and a hollow dot any other code, followed by the
               // CA name, server and the raw output lines.
               return $"{(c == 0 ? "●" : "○")} {ca.CAName} ({ca.ServerName}):{Environment.NewLine}{string.Join(Environment.NewLine, l)}";
           });
            BeginInvoke(() => XtraOutputForm.ShowText(this, _userSettings.DarkMode, Lang.T("Task Manager — Status: {0}", def.TaskName()), string.Join(sep, blocks), UpdateXtraBadge));
        });
    }
}

public partial class MainForm
{
    /// <summary>
    /// Refresh button; it is disabled while a refresh runs and re-enabled when the refresh
    /// completes.
    /// </summary>
    private Button btnRefresh;
    /// <summary>
    /// Set when RefreshTasks starts and cleared in its final UI continuation; it blocks a second
    /// refresh meanwhile.
    /// </summary>
    private bool refreshRunning;

    /// <summary>
    /// Badge of the Task Manager output windows: the task window's caption counts the result
    /// windows still open, so one left behind another window can be found.
    /// </summary>
    private void UpdateXtraBadge()
    {
        // Does nothing when the task window is not open, so output windows may close after it
        // without error.
        if (_taskMgmtWindow == null || _taskMgmtWindow.IsDisposed) return;
        int open = XtraOutputForm.OpenCount;
        _taskMgmtWindow.Text = "Scheduled Task Management"
            + (open > 0 ? "  ·  " + Lang.T("{0} output window(s) open", open) : "");
    }

    /// <summary>
    /// Non-modal result window of the Task Manager actions (run, status, delete): the text read-only
    /// in a fixed-width box, with Copy and Close. onOpenCountChanged runs when it opens and closes.
    /// </summary>
    private sealed class XtraOutputForm : Form
    {
        /// <summary>
        /// Every output window currently open, added on show and removed on close; OpenCount reads
        /// its size.
        /// </summary>
        private static readonly List<XtraOutputForm> _open = new();
        public static int OpenCount => _open.Count;

        /// <summary>
        /// Creates, styles and shows one window, and reports the count change both after showing
        /// and after closing.
        /// </summary>
        public static void ShowText(IWin32Window owner, bool darkMode, string title, string text, Action onOpenCountChanged)
        {
            var form = new XtraOutputForm(title, text);
            if (darkMode) ApplyDarkModeWalk(form);
            // Added before Show, so the count already includes this window when the callback runs
            // below.
            _open.Add(form);
            // The close handler removes this exact window and then reports, so the caption falls
            // back once the last one closes.
            form.FormClosed += (_, _) => { _open.Remove(form); onOpenCountChanged?.Invoke(); };
            form.Show(owner);
            // Called after Show so the badge counts the new window immediately.
            onOpenCountChanged?.Invoke();
        }

        /// <summary>
        /// Private, so windows are only made through ShowText and are always counted in the open
        /// list.
        /// </summary>
        private XtraOutputForm(string title, string text)
        {
            Text = title;
            Size = new Size(720, 460);
            MinimumSize = new Size(420, 260);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = ClrBackground;
            Font = new Font("Segoe UI", 9f);
            var txt = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
                ScrollBars = ScrollBars.Both, Font = new Font("Consolas", 9f), Text = text ?? ""
            };
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.FromArgb(230, 236, 252) };
            var btnCopy = new Button { Text = Lang.T("Copy"), Location = new Point(8, 7), Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat, BackColor = ClrBtnBlue, ForeColor = Color.White };
            var btnClose = new Button { Text = Lang.T("Close"), Location = new Point(116, 7), Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(100, 115, 140), ForeColor = Color.White };
            // Copies nothing when the box is empty.
            btnCopy.Click += (_, _) => { if (txt.Text.Length > 0) Clipboard.SetText(txt.Text); };
            btnClose.Click += (_, _) => Close();
            bar.Controls.AddRange(new Control[] { btnCopy, btnClose });
            Controls.Add(txt);
            Controls.Add(bar);
            // Escape closes the window through the Close button.
            CancelButton = btnClose;
        }
    }
}

public partial class MainForm
{
    /// <summary>
    /// The scheduled tasks Lordalin installs on each CA server: key, display name, the task name
    /// configured in app settings, the script it runs, its kind and trigger, and a description.
    /// </summary>
    private static readonly (string Key, string Name, Func<string> TaskName, string Script, string AppKey, string KV_Trigger, string Description)[] defs =
    {
        ("Backup", "Backup CA", () => AuditService.GetAppKv("TaskNameBackupCa", "") ?? "", "Backup-CA.ps1", "Backup", "Scheduled",
         "Backs up all CA artifacts required for disaster recovery, including the database, registry, CertEnroll folder, and configuration files. The private key must be backed up separately per documented procedures."),
        ("Cleanup", "Clean CA", () => AuditService.GetAppKv("TaskNameCleanCa", "") ?? "", "Clean-CA.ps1", "Cleanup", "Scheduled",
         "Removes expired certificate records, failed requests, and pending requests older than the configured threshold from the CA database."),
        ("Defrag", "Defrag CA", () => AuditService.GetAppKv("TaskNameDefragCa", "") ?? "", "Defrag-CA.ps1", "Defrag", "Scheduled",
         "Defragments the ADCS certificate database using ESENTUTL. The CertSvc service will be stopped temporarily during the operation."),
        ("AlertExpiry", "Certificate Expiry Alert", () => AuditService.GetAppKv("TaskNameCertExpiryAlert", "") ?? "", "SendMail-CertExpiry.ps1", "Alert", "Query Based",
         "Sends certificate expiry digest emails to the PKI admins group and CC list. Alerts are issued at 30, 15, and 7 days before expiry for configured templates."),
        ("AlertFailed", "Failed Request Alert", () => AuditService.GetAppKv("TaskNameFailedRequestAlert", "") ?? "", "SendMail-FailedDeniedRequests.ps1", "Alert", "Event Triggered",
         "Sends an email to the PKI admins group and CC list when a new failed certificate request is detected."),
        ("AlertPending", "Pending Request Alert", () => AuditService.GetAppKv("TaskNamePendingAlert", "") ?? "", "SendMail-PendingRequests.ps1", "Alert", "Event Triggered",
         "Sends an email to the PKI admins group and CC list when a new pending certificate request is awaiting approval."),
    };

    /// <summary>Grid column name of a CA's task column.</summary>
    private static string MakeHeader(string caName) => "CA_" + caName;

    /// <summary>A schtasks CSV line split into its fields (quotes removed).</summary>
    private static List<string> ParseCsvLine(string line) => SplitCsvLine(line).ToList();

    /// <summary>
    /// The time shown under a task: its next run, or its last run when no next run is scheduled.
    /// schtasks writes "N/A" for a time that does not apply.
    /// </summary>
    private static string FormatTaskTime(string nextRun, string lastRun)
    {
        // A value counts only when it is not blank and not "N/A" in any case.
        static bool Has(string v) => !string.IsNullOrWhiteSpace(v) && !v.Equals("N/A", StringComparison.OrdinalIgnoreCase);
        // Next run wins: next "N/A" and last blank gives an empty string, so no time line is added
        // to the cell.
        if (Has(nextRun)) return Lang.T("Next: {0}", nextRun);
        if (Has(lastRun)) return Lang.T("Last: {0}", lastRun);
        return "";
    }

    /// <summary>Colours a CA cell of the task grid: green when installed, red when missing, grey when unknown.</summary>
    private static void ColorTaskCell(DataGridViewCell cell, string text)
    {
        // The first character decides: "✔" green, "✗" red, anything else, such as "?", grey.
        if (text.StartsWith("✔")) { cell.Style.BackColor = Color.FromArgb(218, 245, 218); cell.Style.ForeColor = Color.FromArgb(30, 110, 50); }
        else if (text.StartsWith("✗")) { cell.Style.BackColor = Color.FromArgb(255, 228, 225); cell.Style.ForeColor = Color.FromArgb(160, 40, 30); }
        else { cell.Style.BackColor = Color.FromArgb(240, 240, 244); cell.Style.ForeColor = Color.FromArgb(120, 120, 140); }
    }
}
