/*
 * Drives the Tasks tab: RefreshTasksAsync rebuilds a grid with one column per CA server, a local
 * backup row, a row per entry of defs and an OTHER row per unmanaged task name, filled by schtasks
 * queries run off the UI thread and written back through BeginInvoke. CaTaskScanScope collects
 * every server's results in a concurrent bag before FillTaskGrid reads them, while
 * BackupTaskRowScope updates the backup row on its own. ExternalTaskScope and its per-server
 * ExternalTaskTabScope build a tabbed view of a task not in defs. refreshRunning is set at refresh
 * start and cleared only at the end of FillTaskGrid.
 */
using System.Collections.Concurrent;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class TasksTabContext
    {
        /// <summary>
        /// Builds and shows a modal result box sized to its text. A result counts as success only
        /// when resultCode is 0 and errorMessage is null, so code 0 with a message still shows the
        /// failure styling.
        /// </summary>
        internal void ShowRunResultDialog(string server, string taskName2, int resultCode, string errorMessage)
        {
            bool success = resultCode == 0 && errorMessage == null;
            // Three outcomes: success, resultCode -1 (clock icon, "Task Run Issue"), and any other
            // code, including 0 with an error message, which gets the cross and "exit N" title.
            string icon = success ? "✔" : (resultCode == -1 ? "⏰" : "✗");
            string title = success ? "Task Completed Successfully" : (resultCode == -1 ? "Task Run Issue" : $"Task Completed  (exit {resultCode})");
            Color headerBack = success ? Color.FromArgb(210, 240, 210) : Color.FromArgb(255, 225, 220);
            Color headerFore = success ? Color.FromArgb(30, 110, 50) : Color.FromArgb(160, 40, 30);
            // A supplied errorMessage always wins; otherwise the text depends on success, and the
            // failure text points at the Event Log of the given server.
            string message = errorMessage ?? (success ? "The task completed without errors." : $"The task returned exit code {resultCode}.\n\nA non-zero value indicates an error during task execution.\nCheck the Event Log on {server} for details.");
            int textWidth = 408;
            Font bodyFont = new Font("Segoe UI", 8.5f);
            // When an error message exists the exit code is shown as N/A, since the message then
            // describes the outcome rather than the code.
            string summary = $"Task:     {taskName2}\nServer:  {server}\nResult:   {(errorMessage != null ? "N/A" : resultCode.ToString())}";
            // Both texts are measured with word wrap at the fixed 408 px width so the labels and
            // the dialog height can follow their wrapped height.
            Size summarySize = TextRenderer.MeasureText(summary, bodyFont, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
            Size messageSize = TextRenderer.MeasureText(message, bodyFont, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
            // 56 px leaves room below the 44 px header panel.
            int summaryTop = 56;
            int messageTop = summaryTop + summarySize.Height + 12;
            // Stacks summary, a 12 px gap, message, a 14 px margin and the 44 px footer. Example:
            // summary 45 px and message 30 px give messageTop 56+45+12=113 and clientHeight
            // 113+30+14+44=201.
            int clientHeight = messageTop + messageSize.Height + 14 + 44;
            // The using block disposes the dialog once ShowDialog returns.
            using (Form dlg = new Form
            {
                Text = "Run Scheduled Task — Result",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = MainForm.ClrBackground,
                Font = new Font("Segoe UI", 9f)
            })
            {
                // The client size is set after construction because it depends on the measured
                // height computed above.
                dlg.ClientSize = new Size(440, clientHeight);
                Panel header = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 44,
                    BackColor = headerBack
                };
                header.Controls.Add(new Label
                {
                    Text = icon + "  " + title,
                    Location = new Point(12, 11),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    ForeColor = headerFore
                });
                dlg.Controls.Add(header);
                dlg.Controls.Add(new Label
                {
                    Text = summary,
                    Location = new Point(16, summaryTop),
                    Size = new Size(textWidth, summarySize.Height + 4),
                    Font = bodyFont,
                    ForeColor = Color.FromArgb(40, 50, 80)
                });
                dlg.Controls.Add(new Label
                {
                    Text = message,
                    Location = new Point(16, messageTop),
                    Size = new Size(textWidth, messageSize.Height + 4),
                    Font = bodyFont,
                    ForeColor = Color.FromArgb(60, 70, 100)
                });
                Panel footer = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 44,
                    BackColor = Color.FromArgb(230, 236, 252)
                };
                Button btnOk = new Button
                {
                    Text = "OK",
                    Width = 80,
                    Height = 30,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = MainForm.ClrBtnBlue,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9f),
                    Location = new Point(8, 7)
                };
                btnOk.FlatAppearance.BorderSize = 0;
                // Setting DialogResult before Close makes ShowDialog return OK.
                btnOk.Click += delegate
                {
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                footer.Controls.Add(btnOk);
                dlg.Controls.Add(footer);
                // The dark-mode walk runs after every control is added so it reaches the header,
                // labels and footer.
                if (ezo._userSettings.DarkMode)
                {
                    MainForm.ApplyDarkModeWalk(dlg);
                }
                // Blocks until the user closes the dialog; the form passed as owner keeps it
                // centred on that form.
                dlg.ShowDialog(ezo);
            }
        }
        internal void OnBackClick(object sender, EventArgs e)
        {
            ShowTaskList();
        }
        /// <summary>
        /// Shows a task that defs does not cover, with one tab per CA in presentOn, or a plain
        /// notice when that list is empty, and swaps it into the page in place of the task list.
        /// </summary>
        internal void ShowExternalTask(string taskName, List<CaInfo> presentOn)
        {
            ExternalTaskScope view = new ExternalTaskScope();
            view.tasksTab = this;
            // Display and command names are normalised apart: "Foo\Bar" gives displayName
            // "Foo\Bar" and oTn "\Foo\Bar", and an input that already has the leading backslash
            // keeps it in oTn.
            view.displayName = taskName.TrimStart('\\');
            view.oTn = taskName.StartsWith('\\') ? taskName : ("\\" + taskName);
            Panel page = new Panel
            {
                BackColor = MainForm.ClrBackground
            };
            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 62,
                BackColor = Color.FromArgb(245, 228, 208)
            };
            Button btnBack = ezo.MakeButton("  ←  Back", 8, Color.FromArgb(100, 115, 140), 100);
            btnBack.Location = new Point(8, 15);
            btnBack.Click += delegate
            {
                ShowTaskList();
            };
            Label lblTitle = new Label
            {
                Text = "📋  " + view.displayName,
                Location = new Point(118, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 60, 0)
            };
            Label lblSubtitle = new Label
            {
                Text = Lang.T("External Scheduled Task — not managed by Lordalin"),
                Location = new Point(118, 33),
                Size = new Size(366, 22),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(120, 80, 20)
            };
            header.Controls.AddRange(new Control[] { btnBack, lblTitle, lblSubtitle });
            // Stays null when no server has the task, so nothing later may assume a tab control
            // exists.
            view.tabCtrlO = null;
            if (presentOn.Count == 0)
            {
                Label lblNone = new Label
                {
                    Text = "No servers reported this task as present.",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(100, 110, 130)
                };
                page.Controls.Add(lblNone);
            }
            else
            {
                view.tabCtrlO = new TabControl
                {
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 8.5f)
                };
                foreach (CaInfo ca in presentOn)
                {
                    // Each tab gets its own scope object, so its handlers refer to that tab's
                    // controls and CA rather than the loop variable.
                    ExternalTaskTabScope tab = new ExternalTaskTabScope();
                    tab.externalTask = view;
                    tab.tabPage = new TabPage(ca.CAName)
                    {
                        BackColor = MainForm.ClrBackground,
                        Padding = new Padding(4)
                    };
                    Panel statusBar = new Panel
                    {
                        Dock = DockStyle.Top,
                        Height = 28,
                        BackColor = Color.FromArgb(210, 240, 210)
                    };
                    statusBar.Controls.Add(tab.lblStatus = new Label
                    {
                        Text = Lang.T("✔  Present on {0}", new object[] { ca.ServerName }),
                        Location = new Point(8, 6),
                        AutoSize = true,
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(30, 110, 50)
                    });
                    Panel scrollHost = new Panel
                    {
                        Dock = DockStyle.Fill,
                        AutoScroll = true,
                        BackColor = MainForm.ClrBackground
                    };
                    // The details panel grows and shrinks with its content inside an
                    // auto-scrolling host, so long details scroll rather than clip; it starts with
                    // a placeholder until the details arrive.
                    tab.pnlDetails = new Panel
                    {
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        BackColor = MainForm.ClrBackground,
                        Width = 478
                    };
                    Label lblFetching = new Label
                    {
                        Text = Lang.T("Fetching task details…"),
                        Location = new Point(12, 12),
                        AutoSize = true,
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                        ForeColor = Color.FromArgb(100, 110, 130)
                    };
                    tab.pnlDetails.Controls.Add(lblFetching);
                    scrollHost.Controls.Add(tab.pnlDetails);
                    Panel actions = new Panel
                    {
                        Dock = DockStyle.Bottom,
                        Height = 44,
                        BackColor = Color.FromArgb(230, 220, 210)
                    };
                    // Run and Delete are disabled while the license status is Expired; the same
                    // flag is handed on to the run and delete handlers.
                    tab.canWrite = ezo._licenseStatus != AppSettings.LicenseStatus.Expired;
                    int buttonWidth = ERROR_MORE_DATA;
                    tab.btnRun = ezo.MakeButton("  ▶  Run Now…", 8, Color.FromArgb(30, 120, 50), buttonWidth);
                    tab.btnRun.Height = 30;
                    tab.btnRun.Location = new Point(8, 7);
                    tab.btnRun.Enabled = tab.canWrite;
                    tab.btnDel = ezo.MakeButton("  🗑  Delete Task…", 8, Color.FromArgb(160, 40, 30), buttonWidth);
                    tab.btnDel.Height = 30;
                    // The delete button sits one button width plus an 8 px gap to the right of the
                    // run button.
                    tab.btnDel.Location = new Point(8 + buttonWidth + 8, 7);
                    tab.btnDel.Enabled = tab.canWrite;
                    tab.capturedCa = ca;
                    tab.capturedPnlDet = tab.pnlDetails;
                    tab.capturedPresentOn = presentOn;
                    tab.btnRun.Click += tab.BtnRun_Click;
                    tab.btnDel.Click += tab.BtnDel_Click;
                    actions.Controls.Add(tab.btnRun);
                    actions.Controls.Add(tab.btnDel);
                    // The Fill host is added before the Bottom and Top panels; WinForms docks
                    // later-added controls first, so the host takes only the space they leave.
                    tab.tabPage.Controls.Add(scrollHost);
                    tab.tabPage.Controls.Add(actions);
                    tab.tabPage.Controls.Add(statusBar);
                    tab.externalTask.tabCtrlO.TabPages.Add(tab.tabPage);
                    tab.fetched = false;
                    // Every tab subscribes to the same SelectedIndexChanged event; each handler
                    // checks whether its own page is the selected one.
                    tab.externalTask.tabCtrlO.SelectedIndexChanged += tab.TabCtrlO_SelectedIndexChanged;
                    // Only the first server's tab loads at once, since it is selected when shown;
                    // fetched is set first so the change handler will not load it again.
                    if (presentOn.IndexOf(ca) == 0)
                    {
                        tab.fetched = true;
                        tab.LoadDetailsAsync();
                    }
                }
                page.Controls.Add(view.tabCtrlO);
            }
            // The header is added after the Fill content for the same docking reason as the tab
            // pages.
            page.Controls.Add(header);
            ShowDetail(page);
        }
        internal void OnReturnClick(object sender, EventArgs e)
        {
            ShowTaskList();
        }
        /// <summary>
        /// Rebuilds the grid and starts the server scan; a call made while a refresh is still
        /// running returns at once.
        /// </summary>
        internal async Task RefreshTasksAsync()
        {
            CaTaskScanScope scan = new CaTaskScanScope();
            scan.tasksTab = this;
            if (refreshRunning)
            {
                return;
            }
            // CAs with a blank ServerName are left out, because every query targets a server by
            // name.
            scan.cas = ezo._caList.Where(c => !string.IsNullOrWhiteSpace(c.ServerName)).ToList();
            if (scan.cas.Count == 0)
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = Lang.T("No CAs available. Run a discovery scan on the Assessment tab first.");
                return;
            }
            // From here until FillTaskGrid ends, refresh and task selection are disabled and later
            // calls are turned away.
            refreshRunning = true;
            btnRefresh.Enabled = false;
            btnSelectTask.Enabled = false;
            lblStatus.ForeColor = Color.FromArgb(80, 100, 130);
            lblStatus.Text = Lang.T("Scanning {0} CA server(s)…", new object[] { scan.cas.Count });
            taskGrid.Rows.Clear();
            // The first two columns (task name and source) are kept; every CA column from an
            // earlier refresh is dropped and rebuilt.
            while (taskGrid.Columns.Count > 2)
            {
                taskGrid.Columns.RemoveAt(2);
            }
            foreach (CaInfo ca in scan.cas)
            {
                string columnName = MainForm.MakeHeader(ca.CAName);
                // Columns are keyed by MakeHeader(CAName); a CA whose header already exists gets
                // no second column and shares the existing one. Tag keeps the CaInfo on the
                // column.
                if (!taskGrid.Columns.Contains(columnName))
                {
                    taskGrid.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        Name = columnName,
                        HeaderText = ca.CAName,
                        Width = 200,
                        ReadOnly = true,
                        Tag = ca,
                        DefaultCellStyle = new DataGridViewCellStyle
                        {
                            Alignment = DataGridViewContentAlignment.MiddleCenter,
                            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                            WrapMode = DataGridViewTriState.True
                        }
                    });
                }
            }
            BackupTaskRowScope backup = new BackupTaskRowScope();
            backup.caTaskScan = scan;
            // An empty stored name means no backup task is configured and the row shows "not
            // configured" without running any query.
            backup.tn = AuditService.GetAppKv("TaskNameLordalinBackup", "");
            backup.bkIdx = taskGrid.Rows.Add("💾  Backup Lordalin  …", "Lordalin");
            DataGridViewRow backupRow = taskGrid.Rows[backup.bkIdx];
            // The "LocalBackup" tag marks this row so it is not taken for a defs row, whose Tag is
            // the definition key.
            backupRow.Tag = "LocalBackup";
            backupRow.Cells["Source"].Style.BackColor = Color.FromArgb(235, 245, 255);
            backupRow.Cells["Source"].Style.ForeColor = Color.FromArgb(30, 60, 130);
            backupRow.Cells["Source"].Style.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            // The backup task lives on this machine, so every CA column from index 2 on reads N/A.
            for (int i = 2; i < taskGrid.Columns.Count; i++)
            {
                backupRow.Cells[i].Value = "N/A";
                backupRow.Cells[i].Style.ForeColor = Color.FromArgb(150, 150, 170);
                backupRow.Cells[i].Style.Font = new Font("Segoe UI", 8f, FontStyle.Italic);
            }
            if (!string.IsNullOrWhiteSpace(backup.tn))
            {
                // The local query runs on the thread pool and its continuation updates the row; it
                // is not awaited, so the CA scan begins without waiting for it.
                Task.Run<(int, string[])>(backup.fau).ContinueWith(backup.ShowBackupTaskState);
            }
            else
            {
                backupRow.Cells["TaskName"].Value = "💾  Backup Lordalin  (not configured)";
                backupRow.Cells["TaskName"].Style.ForeColor = Color.FromArgb(140, 140, 140);
            }
            // Each definition gets a row tagged with its Key; FillTaskGrid later finds the row by
            // that tag.
            foreach (var def in defs)
            {
                int rowIndex = taskGrid.Rows.Add(def.Item3(), "Lordalin");
                DataGridViewRow row = taskGrid.Rows[rowIndex];
                row.Tag = def.Item1;
                row.Cells["Source"].Style.BackColor = Color.FromArgb(220, 235, 255);
                row.Cells["Source"].Style.ForeColor = Color.FromArgb(30, 60, 130);
                row.Cells["Source"].Style.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            }
            // Lower-cased names without the leading backslash, matching how QueryCaServers
            // normalises task names it reads.
            scan.knownNames = new HashSet<string>(defs.Select(d => d.Item3().TrimStart('\\').ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
            scan.bag = new ConcurrentBag<(string, string, string, bool, string, string)>();
            // The server queries run off the UI thread; the await resumes only after every server
            // has finished or failed.
            await Task.Run(scan.QueryCaServers);
            // BeginInvoke puts the grid fill on the UI thread of the owning form.
            ezo.BeginInvoke(new Action(scan.FillTaskGrid));
        }
    }
    private sealed partial class BackupTaskContext
    {
        /// <summary>
        /// Controls of the backup-task form; owner supplies the form used as parent for the
        /// pickers.
        /// </summary>
        public TextBox txtBkScript;
        public TextBox txtBkDest;
        public ComboBox cmbBkFreq;
        public ComboBox cmbBkDay;
        public NumericUpDown nudBkDom;
        public TextBox txtBkName;
        public TextBox txtBkTime;
        public Label lblBkResult;
        public Button btnBkCreate;
        public TasksTabContext owner;
        internal void OnBrowseScriptClick(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "PowerShell Scripts|*.ps1|All Files|*.*",
                Title = "Select backup script"
            })
            {
                // The file picker opens in the folder of the current script only when that path
                // names an existing file.
                if (!string.IsNullOrEmpty(txtBkScript.Text) && File.Exists(txtBkScript.Text))
                {
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(txtBkScript.Text);
                }
                if (openFileDialog.ShowDialog(owner.ezo) == DialogResult.OK)
                {
                    txtBkScript.Text = openFileDialog.FileName;
                }
            }
        }
        internal void OnBrowseDestinationClick(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog
            {
                Description = "Select backup destination folder",
            })
            {
                // The folder picker starts at the current destination only when that directory
                // exists.
                if (!string.IsNullOrEmpty(txtBkDest.Text) && Directory.Exists(txtBkDest.Text))
                {
                    folderBrowserDialog.SelectedPath = txtBkDest.Text;
                }
                if (folderBrowserDialog.ShowDialog(owner.ezo) == DialogResult.OK)
                {
                    txtBkDest.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }
        /// <summary>
        /// The day-of-week box is active only for Weekly and the day-of-month box only for Monthly;
        /// Daily, any other item or no selection disables both.
        /// </summary>
        internal void UpdateScheduleFields()
        {
            bool weekly = cmbBkFreq.SelectedItem?.ToString() == "Weekly";
            bool monthly = cmbBkFreq.SelectedItem?.ToString() == "Monthly";
            cmbBkDay.Enabled = weekly;
            nudBkDom.Enabled = monthly;
        }
        internal void OnFrequencyChanged(object sender, EventArgs e)
        {
            UpdateScheduleFields();
        }
    }
}

public partial class MainForm
{
    private sealed partial class TasksTabContext
    {
        public Button btnRefresh;
        /// <summary>
        /// Guard against overlapping refreshes: set in RefreshTasksAsync and cleared only at the
        /// end of FillTaskGrid.
        /// </summary>
        public bool refreshRunning;
    }
}

public partial class MainForm
{
    private sealed partial class TasksTabContext
    {
        public MainForm ezo;
        public DataGridView taskGrid;
        public Label lblStatus;
        public Button btnSelectTask;
        /// <summary>
        /// Each definition supplies Key (row tag and bag key) and TaskName, evaluated on every use,
        /// for the name to match on each server.
        /// </summary>
        public (string Key, string Name, Func<string> TaskName, string Script, string AppKey, string KV_Trigger, string Description)[] defs = MainForm.defs;

        /// <summary>Shows a detail view in place of the task list.</summary>
        internal void ShowDetail(Panel page) => ezo.ShowDetailInPage(page);

        /// <summary>Back: drops the detail view and shows the task list again.</summary>
        internal void ShowTaskList() => ezo.GoBack();
    }

    /// <summary>One refresh pass over the CA servers: the scheduled tasks each server reports.</summary>
    private sealed partial class CaTaskScanScope
    {
        /// <summary>
        /// knownNames and bag are filled by RefreshTasksAsync before QueryCaServers runs;
        /// FillTaskGrid reads bag after that.
        /// </summary>
        public TasksTabContext tasksTab;
        public List<CaInfo> cas;
        public HashSet<string> knownNames;
        public ConcurrentBag<(string DefKey, string CAName, string Server, bool Exists, string ExtraTasks, string TaskTime)> bag;

        /// <summary>Queries every CA server in parallel (schtasks /Query /V) and fills the bag.</summary>
        internal void QueryCaServers()
        {
            // One worker per CA with a 20 s timeout; the bag is concurrent because these workers
            // add to it at the same time.
            Parallel.ForEach(cas, ca =>
            {
                try
                {
                    var (c, query) = ProcessHelper.RunProcess("schtasks", ["/Query", "/S", ca.ServerName, "/FO", "CSV", "/NH", "/V"], 20000);
                    // A failed query adds nothing for that CA, not even "missing" entries, so
                    // FillTaskGrid shows "?" in that CA's cells; the empty catch below has the
                    // same effect on exceptions.
                    if (c != 0) return;
                    var onThisCa = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in query)
                    {
                        // Only quoted CSV data lines are parsed; /NH leaves out the header row,
                        // and other output lines are skipped.
                        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("\"")) continue;
                        var p = ParseCsvLine(line);
                        if (p.Count < 2) continue;
                        string taskName = p[1];
                        // FormatTaskTime gets fields 6 and 5 when present and empty strings when
                        // the line is shorter.
                        string time = FormatTaskTime(p.Count > 6 ? p[6].Trim() : "", p.Count > 5 ? p[5].Trim() : "");
                        if (taskName.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                        string baseName = taskName.TrimStart('\\').ToLowerInvariant();
                        bool found = false;
                        foreach (var def in tasksTab.defs)
                        {
                            string expected = def.TaskName().TrimStart('\\').ToLowerInvariant();
                            // A task matches a definition by exact name or by ending with "\name",
                            // so "\Sub\Job" matches a definition named "Job". One line can match
                            // several definitions, and each match is recorded.
                            if (baseName == expected || baseName.EndsWith("\\" + expected, StringComparison.OrdinalIgnoreCase))
                            {
                                bag.Add((def.Key, ca.CAName, ca.ServerName, true, "", time));
                                onThisCa.Add(def.Key);
                                found = true;
                            }
                        }
                        // Any task that matches no definition and no known name is stored with a
                        // null DefKey as an extra task, keyed by its name without the leading
                        // backslash.
                        if (!found && !knownNames.Any(k => baseName == k || baseName.EndsWith("\\" + k, StringComparison.OrdinalIgnoreCase)))
                            bag.Add((null, ca.CAName, ca.ServerName, true, taskName.TrimStart('\\'), time));
                    }
                    // Definitions not seen on this CA get an entry with Exists false, which the
                    // grid shows as "✗ Add".
                    foreach (var def in tasksTab.defs)
                        if (!onThisCa.Contains(def.Key)) bag.Add((def.Key, ca.CAName, ca.ServerName, false, "", ""));
                }
                catch { }
            });
        }

        /// <summary>Writes the scan into the grid (runs on the UI thread) and ends the refresh.</summary>
        internal void FillTaskGrid()
        {
            // Fills each defs row per CA column, then appends OTHER rows, updates the status line
            // and releases the refresh guard.
            var grid = tasksTab.taskGrid;
            foreach (var def in tasksTab.defs)
            {
                // Rows are found by Tag equal to the definition Key; the backup row's
                // "LocalBackup" tag and OTHER rows' null tag never match.
                DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag?.ToString() == def.Key);
                if (row == null) continue;
                foreach (var ca in cas)
                {
                    string header = MakeHeader(ca.CAName);
                    if (!grid.Columns.Contains(header)) continue;
                    // No entry for a pair means that CA's query failed; with duplicate matches the
                    // bag's order decides which entry is taken.
                    var entry = bag.FirstOrDefault(x => x.DefKey == def.Key && x.CAName == ca.CAName);
                    // Shows "?" with no entry, "✗ Add" when missing, else "✔ Modify" plus the
                    // formatted time on a second line when there is one.
                    string txt = entry == default ? "?" : !entry.Exists ? "✗ Add"
                        : string.IsNullOrEmpty(entry.TaskTime) ? "✔ Modify" : "✔ Modify\r\n" + entry.TaskTime;
                    row.Cells[header].Value = txt;
                    ColorTaskCell(row.Cells[header], txt);
                }
            }
            // Extra tasks are grouped by name ignoring case and sorted, giving one OTHER row per
            // distinct name.
            var extras = bag.Where(x => x.DefKey == null && !string.IsNullOrEmpty(x.ExtraTasks))
                .GroupBy(x => x.ExtraTasks, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key).ToList();
            foreach (var grp in extras)
            {
                var row = grid.Rows[grid.Rows.Add(grp.Key, "OTHER")];
                row.Tag = null;
                row.Cells["Source"].Style.BackColor = Color.FromArgb(245, 235, 220);
                row.Cells["Source"].Style.ForeColor = Color.FromArgb(100, 60, 20);
                row.Cells["Source"].Style.Font = new Font("Segoe UI", 8, FontStyle.Bold);
                // Each server that reported the name ticks its own column; other CA columns in
                // that row stay empty.
                foreach (var entry in grp)
                {
                    string header = MakeHeader(entry.CAName);
                    if (!grid.Columns.Contains(header)) continue;
                    var cell = row.Cells[header];
                    cell.Value = string.IsNullOrEmpty(entry.TaskTime) ? "✔" : "✔\r\n" + entry.TaskTime;
                    cell.Style.BackColor = Color.FromArgb(218, 245, 218);
                    cell.Style.ForeColor = Color.FromArgb(30, 110, 50);
                }
            }
            // Counts are per (definition, CA) pair: three definitions present on two CAs give 6
            // present, and a failed CA adds to neither count.
            int missing = bag.Count(x => x.DefKey != null && !x.Exists);
            int existing = bag.Count(x => x.DefKey != null && x.Exists);
            tasksTab.lblStatus.ForeColor = Color.FromArgb(60, 80, 120);
            tasksTab.lblStatus.Text = Lang.T("{0} Lordalin task(s) present · {1} missing · {2} other task(s) discovered", existing, missing, extras.Count);
            // Re-enables the controls and clears the guard on the UI thread, letting the next
            // refresh run.
            tasksTab.btnRefresh.Enabled = true;
            tasksTab.btnSelectTask.Enabled = true;
            tasksTab.refreshRunning = false;
        }
    }

    /// <summary>The local backup task's row: looked up on this machine after the CA scan starts.</summary>
    private sealed partial class BackupTaskRowScope
    {
        public CaTaskScanScope caTaskScan;
        public string tn;
        public int bkIdx;

        /// <summary>
        /// Queries the configured backup task on this machine alone (no /S), with an 8 s timeout.
        /// </summary>
        internal (int, string[]) fau() =>
            ProcessHelper.RunProcess("schtasks", ["/Query", "/TN", ScheduledTasksService.TaskFolder + tn, "/FO", "CSV", "/NH", "/V"], 8000);

        /// <summary>Marks the backup row present (with its times) or missing, on the UI thread.</summary>
        internal void ShowBackupTaskState(Task<(int, string[])> t)
        {
            var ctx = caTaskScan.tasksTab;
            // If the query threw or the grid is gone, the row keeps its placeholder text.
            if (t.IsFaulted || ctx.taskGrid.IsDisposed) return;
            var (c, lines) = t.Result;
            // Present only when schtasks exits 0 and some output line contains the task name.
            bool exists = c == 0 && lines.Any(l => l.IndexOf(tn, StringComparison.OrdinalIgnoreCase) >= 0);
            string time = "";
            // The first quoted line is parsed for the time fields, the same way as in the CA scan.
            var csv = exists ? lines.FirstOrDefault(l => l.StartsWith("\"")) : null;
            if (csv != null)
            {
                var p = ParseCsvLine(csv);
                time = FormatTaskTime(p.Count > 6 ? p[6].Trim() : "", p.Count > 5 ? p[5].Trim() : "");
            }
            string text = exists ? (string.IsNullOrEmpty(time) ? "💾  Backup Lordalin  ✔" : "💾  Backup Lordalin  ✔\r\n         " + time) : "💾  Backup Lordalin  ✗";
            Color color = exists ? Color.FromArgb(30, 110, 50) : Color.FromArgb(160, 40, 30);
            // The cell is updated through BeginInvoke because this continuation does not run on
            // the UI thread.
            ctx.ezo.BeginInvoke(new Action(() =>
            {
                // The grid may have been disposed or its rows cleared after the query began; the
                // checks keep bkIdx from indexing a missing row.
                if (ctx.taskGrid.IsDisposed || bkIdx >= ctx.taskGrid.Rows.Count) return;
                var cell = ctx.taskGrid.Rows[bkIdx].Cells["TaskName"];
                cell.Value = text;
                cell.Style.ForeColor = color;
                cell.Style.WrapMode = DataGridViewTriState.True;
            }));
        }
    }

    /// <summary>The view of a task Lordalin does not manage: one tab per server that has it.</summary>
    private sealed partial class ExternalTaskScope
    {
        public TasksTabContext tasksTab;
        public string displayName;
        /// <summary>
        /// Name with a leading backslash, used for schtasks; displayName keeps the form without it.
        /// </summary>
        public string oTn;
        public TabControl tabCtrlO;
    }

    /// <summary>One server's tab of an external task: its details and Run / Delete buttons.</summary>
    private sealed partial class ExternalTaskTabScope
    {
        public ExternalTaskScope externalTask;
        public TabPage tabPage;
        public Panel pnlDetails;
        public bool canWrite;
        public Button btnRun;
        public Button btnDel;
        public CaInfo capturedCa;
        public Panel capturedPnlDet;
        public List<CaInfo> capturedPresentOn;
        /// <summary>
        /// Set once this tab's detail load has started, so switching back to the tab does not load
        /// again.
        /// </summary>
        public bool fetched;
        public Label lblStatus;

        /// <summary>Run Now: the external-task tab's run (scope, one-time code, schtasks /Run, status, details).</summary>
        internal void BtnRun_Click(object sender, EventArgs e) => new OtherTaskTab
        {
            Owner = externalTask.tasksTab.ezo, DisplayName = externalTask.displayName, TaskName = externalTask.oTn, TabCtrl = externalTask.tabCtrlO, TabPage = tabPage,
            LblStatus = lblStatus, PresentOn = capturedPresentOn, Ca = capturedCa, BtnRun = btnRun, CanWrite = canWrite, BtnDel = btnDel,
            PnlDetails = pnlDetails, CapturedPnlDet = capturedPnlDet, Fetched = fetched,
            RunOnTarget = target => RunRemoteTask(target, externalTask.oTn), FetchDetailsAsync = LoadDetailsAsync
        }.OnRunClick(sender, e);

        /// <summary>Delete: removes the task from this server or from every server that has it.</summary>
        internal void BtnDel_Click(object sender, EventArgs e)
        {
            // The two callbacks let the delete flow return to the task list and start a new
            // refresh without awaiting it.
            var ctx = externalTask.tasksTab;
            ctx.ezo.DeleteExternalTask(capturedCa, capturedPresentOn, externalTask.oTn, externalTask.displayName, btnDel, canWrite, lblStatus,
                () => ctx.ShowTaskList(), () => _ = ctx.RefreshTasksAsync());
        }

        /// <summary>Loads this server's details of the task into the tab.</summary>
        internal Task LoadDetailsAsync() => externalTask.tasksTab.ezo.LoadExternalTaskDetailsAsync(capturedCa, externalTask.oTn, pnlDetails, capturedPnlDet);

        /// <summary>Tab switch: the first time this tab is selected its details are loaded.</summary>
        internal void TabCtrlO_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each tab's handler runs on every tab switch; only the handler whose page is now
            // selected, and which has not loaded yet, goes on.
            if (fetched || externalTask.tabCtrlO.SelectedTab != tabPage) return;
            // The flag is set before the load starts, so selecting the tab again while it loads
            // does not start a second load.
            fetched = true;
            _ = LoadDetailsAsync();
        }
    }
}
