using System.Data;
using System.Data.Common;
using System.DirectoryServices.Protocols;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Collections.Concurrent;
using System.Net.Mail;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Drawing;
using static Lordalin.Models.AppSettings;
using Lordalin.Helpers;
using Lordalin.Services;
using Lordalin.Models;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ================================================================
        // SHARED TASK CREATE FORM FACTORY — v1.1
        // Builds a full-height create-task panel for any task type.
        // Avoids code duplication between CA Servers and Other Servers panes.
        // onBack:   called when the user clicks ← Back
        // onCreate: async (targetServer, parameters) → bool   (true = success)
        // ================================================================
        private Panel BuildSchedTaskCreateForm(
            string taskName, string scriptFile, string taskKey,
            Action onBack,
            Func<string, Dictionary<string,string>, Task<bool>> onCreate,
            bool isModify = false,
            Dictionary<string,string>? preload = null)
        {
            var pnlOuter = new Panel { BackColor = ClrBackground };

            // Sticky header with ← Back
            var pnlHdr = new Panel { Dock = DockStyle.Top, Height = 60,
                                     BackColor = Color.FromArgb(220, 230, 248) };
            var btnBack = MakeButton("  ←  Back", 8, Color.FromArgb(100, 115, 140), 100);
            btnBack.Location = new Point(8, 14);
            var lblSchedTarget = new Label { 
                Name = "lblSchedTarget",
                Text = isModify ? $"Modify Scheduled Task" : $"Create Scheduled Task",
                Location = new Point(120, 10), AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120) };
            var lblTaskName = new Label { Text = taskName,
                Location = new Point(120, 31), AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(70, 90, 130) };
            pnlHdr.Controls.AddRange(new Control[] { btnBack, lblSchedTarget, lblTaskName });
            btnBack.Click += (_, __) => onBack();

            var scrollPane = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                                         BackColor = ClrBackground, Padding = new Padding(0, 4, 0, 4) };
            var pnlContent = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                         BackColor = ClrBackground, Width = 800 };
            scrollPane.Controls.Add(pnlContent);

            int cy = 8;
            var controls = new List<Control>();
            // Pre-populate form controls from existing task (for Modify mode)
            string V(string key, string fb = "") => preload is not null && preload.TryGetValue(key, out var pv) && pv.Length > 0 ? pv : fb;

            var txtScriptPath = AddText("C:\\PKI\\Scripts", cy, 360);
            txtScriptPath.Text = V("ScriptFolder", @"C:\PKI\Scripts");
            if (!isModify)
            {
                txtScriptPath.Location = new Point(230, cy + 28 + 6);
                // Script Deployment: Script Folder
                AddCtrl(MkSect("📁  Script Deployment", cy));
                cy += 34;
                AddCtrl(AddLabel("Script Folder (local):", cy), txtScriptPath);
                AddCtrl(new Label { Text = "Script filename:  " + scriptFile,
                    Location = new Point(230, cy + 26), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(100,110,130) });
                cy += 54;
            }

            cy += 4;
            void AddCtrl(params Control[] cs) { foreach (var c in cs) controls.Add(c); }
            Label MkSect(string text, int y) => new Label {
                Text = text, Location = new Point(8, y), Size = new Size(784, 28),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30,60,120), BackColor = Color.FromArgb(220,230,248),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8,0,0,0) };
            // Field rows: caption at the left, input in the column at x = 230.
            Label AddLabel(string text, int y) => new Label {
                Text = text, Location = new Point(16, y + 4), AutoSize = true,
                Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(40,50,70) };
            TextBox AddText(string placeholder, int y, int width) => new TextBox {
                Location = new Point(230, y), Size = new Size(width, 24),
                Font = new Font("Segoe UI", 9f), PlaceholderText = placeholder };
            ComboBox AddCombo(int y, int width) => new ComboBox {
                Location = new Point(230, y), Size = new Size(width, 24),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
            AddCtrl(MkSect("⚙  Task Parameters", cy));
            cy += 34;

            var taskSpecificControls = new Dictionary<string, Control>();
            // Event-triggered tasks show their trigger details below instead of Frequency/Time/Repeat.
            bool isEventTriggered = scriptFile == "SendMail-PendingRequests.ps1"
                                    || scriptFile == "SendMail-FailedDeniedRequests.ps1";
            bool cbIsPendingEvt   = scriptFile == "SendMail-PendingRequests.ps1";
            switch (taskKey)
            {
                case "Backup":
                    var cmbCaType = AddCombo(cy, 160);
                    cmbCaType.Items.AddRange(new object[] { "Sub", "Root" });
                    cmbCaType.SelectedIndex = 0;
                    if (V("CAType") is { Length: > 0 } vc) cmbCaType.SelectedItem = vc;
                    AddCtrl(AddLabel("CA Type:", cy), cmbCaType);
                    cy += 30;
                    var txtBackupPath = AddText(@"E:\PKI\Backup", cy, 360);
                    txtBackupPath.Text = V("BackupPath", @"E:\PKI\Backup");
                    AddCtrl(AddLabel("Backup Path:", cy), txtBackupPath);
                    cy += 30;
                    var txtRetention = AddText("3", cy, 80);
                    txtRetention.Text = V("Retention", "3");
                    AddCtrl(AddLabel("Retention Count:", cy), txtRetention);
                    AddCtrl(new Label { Text = "most-recent backups to keep",
                        Location = new Point(320, cy + 4), AutoSize = true,
                        Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(80,100,130) });
                    cy += 30;
                    var chkEventLogB = new CheckBox { Text = "Write to Windows Event Log",
                        Location = new Point(230, cy), AutoSize = true,
                        Font = new Font("Segoe UI", 9f),
                        Checked = V("AddEventLog", "true") != "false" };
                    AddCtrl(chkEventLogB);
                    cy += 30;
                    taskSpecificControls["CAType"]      = cmbCaType;
                    taskSpecificControls["BackupPath"]  = txtBackupPath;
                    taskSpecificControls["Retention"]   = txtRetention;
                    taskSpecificControls["AddEventLog"] = chkEventLogB;
                    break;

                case "Cleanup":
                    var txtDays = AddText("90", cy, 80);
                    txtDays.Text = V("Days", "90");
                    AddCtrl(AddLabel("Retention (days):", cy), txtDays);
                    AddCtrl(new Label { Text = "delete records older than this many days",
                        Location = new Point(320, cy + 4), AutoSize = true,
                        Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(80,100,130) });
                    cy += 30;
                    taskSpecificControls["Days"] = txtDays;
                    break;

                case "Defrag":
                    var lblDepNote = new Label {
                        Text = "⚠  The Backup task (Backup-CA.ps1) must be deployed to the same Script Folder. " +
                               "Defrag runs Backup-CA.ps1 before stopping CertSvc; if it isn't present the run aborts.",
                        Location = new Point(16, cy), Size = new Size(764, 38),
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(140, 80, 0),
                        BackColor = Color.FromArgb(255, 246, 220),
                        BorderStyle = BorderStyle.FixedSingle,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(8, 0, 8, 0) };
                    AddCtrl(lblDepNote); cy += 46;

                    var txtWaitMins = AddText("10", cy, 80);
                    txtWaitMins.Text = V("WaitMins", "10");
                    AddCtrl(AddLabel("Service stop wait (min):", cy), txtWaitMins);
                    AddCtrl(new Label { Text = "minutes to wait for CertSvc to stop",
                        Location = new Point(320, cy + 4), AutoSize = true,
                        Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(80,100,130) });
                    cy += 30;
                    var txtLogPathD = AddText(@"C:\Temp\Logs", cy, 360);
                    txtLogPathD.Text = V("LogPath", @"C:\Temp\Logs");
                    AddCtrl(AddLabel("Log Folder:", cy), txtLogPathD);
                    cy += 30;
                    taskSpecificControls["WaitMins"] = txtWaitMins;
                    taskSpecificControls["LogPath"]  = txtLogPathD;
                    break;

                case "Alert":
                    // Alert email-notification task — both event-triggered (pending/denied)
                    // and time-based (expiring/expired) variants share these parameters.
                    // Temp folder — time-based Alert tasks.
                    if (!isEventTriggered)
                    {
                        var txtScriptTemp = AddText(@"E:\PKI\Scripts\Temp", cy, 360);
                        txtScriptTemp.Text = V("ScriptTemp", @"E:\PKI\Scripts\Temp");
                        AddCtrl(AddLabel("Temp Folder:", cy), txtScriptTemp);
                        cy += 30;
                        taskSpecificControls["ScriptTemp"] = txtScriptTemp;
                    }
                    var chkEventDb = new CheckBox { Text = "Write to Windows Event Log",
                        Location = new Point(230, cy), AutoSize = true,
                        Font = new Font("Segoe UI", 9f),
                        Checked = V("AddEventLog", "true") != "false" };
                    AddCtrl(chkEventDb);
                    cy += 34;
                    // Templates (per-block override) — time-based Alert tasks.
                    if (!isEventTriggered)
                    {
                        var _tplRaw = string.IsNullOrWhiteSpace(V("Templates","")) ?
                              AuditService.GetAppKv("CertExpiryTemplates", "").Replace(";", "\n") : "";
                        AddCtrl(AddLabel("Templates (OID/Name,\none per line):", cy));
                        var txtTemplates = new TextBox
                        {
                            Location = new Point(230, cy),
                            Size     = new Size(360, 90),
                            Font     = new Font("Segoe UI", 8.5f),
                            Multiline = true,
                            ScrollBars = ScrollBars.Vertical,
                            PlaceholderText = "1.3.6.1.4.1.311.21.8.xxxx/TemplateName",
                            Text     = V("Templates", _tplRaw)
                        };
                        AddCtrl(txtTemplates);
                        cy += 96;
                        taskSpecificControls["Templates"] = txtTemplates;
                    }
                    var txtExtraTo = AddText("extra1@domain.com;extra2@domain.com", cy, 360);
                    txtExtraTo.Text = V("ExtraTo", "");
                    AddCtrl(AddLabel("Additional Recipients:", cy), txtExtraTo);
                    cy += 30;
                    taskSpecificControls["ExtraTo"] = txtExtraTo;
                    taskSpecificControls["AddEventLog"] = chkEventDb;
                    break;
            }

            // ── Schedule ─────────────────────────────────────────────────────────
            cy += 8;
            ComboBox cmbFreq  = null!;
            ComboBox cmbDay   = null!;
            TextBox  txtDayOfMonth = null!;
            TextBox  txtTime  = null!;
            CheckBox chkRepeat = null!;
            TextBox  txtRepeatHours = null!;

            /* Event-triggered tasks show the trigger details instead of the schedule block. */
            if (isEventTriggered)
            {
                AddCtrl(MkSect("⚡  Event Trigger", cy));
                cy += 34;
                var evtLog     = cbIsPendingEvt ? "Security" : "Application";
                var evtIds     = cbIsPendingEvt ? "4886"
                               : "21, 22, 53, 54";
                var evtNote    = cbIsPendingEvt
                    ? "Triggers when Security event 4886 is logged — Certificate Services received a pending request."
                    : "Triggers when Application events 21/22 (legacy denied/failed) or 53/54 (modern denied/failed, Server 2019+) are logged by the Microsoft-Windows-CertificationAuthority provider.";
                AddCtrl(new Label { Text = evtNote,
                    Location = new Point(16, cy), Size = new Size(768, 46),
                    Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(60,80,120) });
                cy += 54;
                AddCtrl(AddLabel("Event Log:", cy),
                        new Label { Text = evtLog, Location = new Point(230, cy+4),
                            AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                            ForeColor = Color.FromArgb(30,60,120) });
                cy += 30;
                AddCtrl(AddLabel("Event ID(s):", cy),
                        new Label { Text = evtIds, Location = new Point(230, cy+4),
                            AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                            ForeColor = Color.FromArgb(30,60,120) });
                cy += 30;
            } else {
                AddCtrl(MkSect("🕐  Schedule", cy));
                cy += 34;
                cmbFreq = AddCombo(cy, 160);
                cmbFreq.Items.AddRange(new object[] { "Daily", "Weekly", "Monthly" });
                cmbFreq.SelectedIndex = taskKey == "Defrag" ? 2 : 0;
                if (V("Frequency") is { Length: > 0 } vf) cmbFreq.SelectedItem = vf;
                cmbDay = new ComboBox { Location = new Point(398, cy), Size = new Size(100, 24),
                    DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f), Visible = false };
                cmbDay.Items.AddRange(new object[] { "MON","TUE","WED","THU","FRI","SAT","SUN" });
                cmbDay.SelectedIndex = 0;
                if (V("DayOfWeek") is { Length: > 0 } vd) cmbDay.SelectedItem = vd;
                cmbDay.Tag = "dayOfWeek";
                AddCtrl(AddLabel("Frequency:", cy), cmbFreq, cmbDay);
                cy += 30;
                txtDayOfMonth = AddText("1", cy, 60);
                txtDayOfMonth.Text = V("DayOfMonth", "1");
                var lblDom = AddLabel("Day of Month:", cy); lblDom.Visible = false;
                txtDayOfMonth.Visible = false;
                AddCtrl(lblDom, txtDayOfMonth);
                cy += 30;
                txtTime = AddText("02:00", cy, 100);
                txtTime.Text = V("StartTime", taskKey == "Alert" ? "06:00" : "02:00");
                AddCtrl(AddLabel("Start Time (HH:MM):", cy), txtTime);
                cy += 30;

                // ── Repeat interval (not offered for Alert tasks) ────
                if (taskKey != "Alert")
                {
                    bool _prevRepeat = V("RepeatEnabled") == "true";
                    chkRepeat = new CheckBox { Text = "Repeat every",
                        Location = new Point(230, cy), AutoSize = true,
                        Font = new Font("Segoe UI", 9f),
                        Checked = _prevRepeat };
                    txtRepeatHours = new TextBox {
                        Location = new Point(362, cy), Size = new Size(60, 24),
                        Font = new Font("Segoe UI", 9f), PlaceholderText = "4",
                        Text = V("RepeatHours", ""),
                        Visible = _prevRepeat };
                    var lblHoursUnit = new Label { Text = "hour(s)",
                        Location = new Point(430, cy + 4), AutoSize = true,
                        Font = new Font("Segoe UI", 9f),
                        ForeColor = Color.FromArgb(80, 100, 130),
                        Visible = chkRepeat.Checked };
                    chkRepeat.CheckedChanged += (_, __) => {
                        txtRepeatHours.Visible = chkRepeat.Checked;
                        lblHoursUnit.Visible   = chkRepeat.Checked;
                    };
                    AddCtrl(AddLabel("Repetition:", cy), chkRepeat, txtRepeatHours, lblHoursUnit);
                    cy += 30;
                }

                cmbFreq.SelectedIndexChanged += (_, __) => {
                    bool weekly  = cmbFreq.SelectedItem?.ToString() == "Weekly";
                    bool monthly = cmbFreq.SelectedItem?.ToString() == "Monthly";
                    cmbDay.Visible = weekly; txtDayOfMonth.Visible = monthly;
                    lblDom.Visible = monthly;
                };
                // Apply initial visibility per the pre-populated frequency value
                {
                    bool weekly  = cmbFreq.SelectedItem?.ToString() == "Weekly";
                    bool monthly = cmbFreq.SelectedItem?.ToString() == "Monthly";
                    cmbDay.Visible = weekly; txtDayOfMonth.Visible = monthly;
                    lblDom.Visible = monthly;
                }
            }
            // ─────────────────────────────────────────────────────────────────────

            cy += 12;
            var btnCreate = MakeButton(isModify ? "  ✔  Update Scheduled Task" : "  ✔  Create Scheduled Task", 16,
                Color.FromArgb(50, 140, 70), isModify ? 232 : 220);
            btnCreate.Location = new Point(16, cy);
            if (_licenseStatus == LicenseStatus.Expired) btnCreate.Enabled = false;
            var lblFrmStatus = new Label { Location = new Point(260, cy + 6), Size = new Size(500, 22),
                Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(80, 100, 130) };
            AddCtrl(btnCreate, lblFrmStatus);
            cy += 44;

            pnlContent.Height = cy + 16;
            foreach (var c in controls) pnlContent.Controls.Add(c);

            // The form's own state object sends the parameters: the target server (the panel's
            // Tag) first, then the fields, as onCreate takes them.
            btnCreate.Click += new ScriptTaskFormState
            {
                owner = this, pnlOuter = pnlOuter, lblFrmStatus = lblFrmStatus, btnCreate = btnCreate,
                txtScriptPath = txtScriptPath, isModify = isModify, scriptFile = scriptFile, taskKey = taskKey,
                isEventTriggered = isEventTriggered, isPendingEvt = cbIsPendingEvt,
                cmbFreq = cmbFreq, cmbDay = cmbDay, txtDayOfMonth = txtDayOfMonth, txtTime = txtTime,
                chkRepeat = chkRepeat, txtRepeatHours = txtRepeatHours,
                taskSpecificControls = taskSpecificControls, onCreate = onCreate
            }.OnCreateClick;

            pnlOuter.Controls.Add(scrollPane);
            pnlOuter.Controls.Add(pnlHdr);
            return pnlOuter;
        }

        // ================================================================
        // SHARED: target-aware label for the task create form header
        // ================================================================
        private static void SchedTaskFormSetTarget(Panel pnlForm, string server, string caName)
        {
            pnlForm.Tag = server;
            foreach (Control cSub in pnlForm.Controls)
            {
                if (cSub is Panel panel)
                    foreach (Control cc in panel.Controls)
                        if (cc is Label lbl && lbl.Name == "lblSchedTarget") { 
                            string action = lbl.Text.StartsWith("Modify", StringComparison.Ordinal) ? "Modify" : "Create";
                            lbl.Text = $"{action} Scheduled Task on  {caName}  ({server})"; }
            }
        }

        // ================================================================
        // SHARED: async script deploy + schtasks create — v1.1
        // Copies the script to the target server's admin share, then creates
        // the Task Scheduler entry via schtasks.exe /S. Returns true on success.
        // ================================================================
        /// <summary>
        /// Deploys the script to the target server's admin share and creates (or updates) the
        /// Task Scheduler entry.
        ///
        /// Design:
        ///   - The script content comes from GenerateScriptContent for the task type.
        ///   - A companion .cmd wrapper is auto-generated in the script folder.
        ///     The wrapper contains one line: the full powershell.exe invocation with the
        ///     task-specific parameter block derived from the create-task form.
        ///   - The task action is  cmd.exe /c ""<wrapper.cmd>"".
        ///   - The task is idempotent: always created with /F (force-replace if exists).
        ///   - The task runs under the SYSTEM account.
        ///
        /// Equivalent manual schtasks.exe call (what this method runs internally):
        ///   schtasks /Create /S <server> /TN "<taskName>"
        ///     /TR "cmd.exe /c \"\"<ScriptFolder>\\<name>.cmd\"\""
        ///     /SC DAILY /ST <HH:MM> /RL HIGHEST /F /RU SYSTEM
        /// </summary>
        private async Task<bool> SchedTaskDeployAndCreateAsync(
            string server, string taskName, string scriptFile, string taskKey,
            Dictionary<string, string> form, Label lblStatus)
        {
            try
            {
                // ── 1. Resolve paths ────────────────────────────────────────────
                // PowerShell 5.1 handles UTF-8 BOM natively, so no encoding conversion is needed.
                var scriptContent = GenerateScriptContent(taskKey, scriptFile, form);

                // Both script files and the companion .cmd wrapper go to the same local folder.
                var scriptFolder = form.GetValueOrDefault("ScriptFolder", @"C:\PKI\Scripts");
                var localPs1Path = Path.Combine(scriptFolder, scriptFile);
                var uncFolder    = SchedTaskLocalToUnc(server, scriptFolder);

                BeginInvoke(new Action(() => {
                    lblStatus.ForeColor = Color.FromArgb(80, 100, 130);
                    lblStatus.Text = $"Deploying {scriptFile} to {uncFolder}…";
                }));

                // ── 2. Build the PowerShell argument string ──────────────────────
                // This is the exact text that will appear after the script path inside
                // the -File argument, e.g.: -CAType sub  -BackupPath "E:\\PKI\\Backup" -RetentionCount 3
                // It is identical whether run from wrapper or typed manually.
                var psArgs = SchedTaskBuildPsArgs(taskKey, form, localPs1Path);

                // ── 3. Generate the .cmd wrapper on the CA server ───────────────
                // Wrapper is a one-liner that bakes the task-specific param values into
                // a cmd.bat so schtasks has a short, safe TR path and no spaces issue.
                // Example wrapper content:
                //   @echo off
                //   REM Auto-generated by Lordalin — do not edit; regenerated when the scheduled task is recreated.
                //   powershell.exe -NonInteractive -ExecutionPolicy Bypass
                //     -File "E:\PKI\Scripts\Backup-CA.ps1"  -CAType sub -BackupPath "E:\PKI\Backup" ...
                var wrapperFile = Path.ChangeExtension(scriptFile, ".cmd");
                var localWrapperPath = Path.Combine(scriptFolder, wrapperFile);

                var wrapperBody =
                    "@echo off" + Environment.NewLine +
                    "REM Auto-generated by Lordalin — do not edit; regenerated when the scheduled task is recreated." + Environment.NewLine +
                    ($"powershell.exe -NonInteractive -ExecutionPolicy Bypass -File \"{localPs1Path}\" {psArgs}").TrimEnd() + Environment.NewLine;

                // Write both files through the server's admin share.
                await Task.Run(() => {
                    Directory.CreateDirectory(uncFolder);
                    File.WriteAllText(Path.Combine(uncFolder, scriptFile), scriptContent, Encoding.UTF8);
                    File.WriteAllText(Path.Combine(uncFolder, wrapperFile), wrapperBody, Encoding.ASCII);
                });

                // ── 4. Build schtasks.exe args ──────────────────────────────────
                // cmd.exe /c ""<wrapper path>"" — longest part of the task action string.
                var trValue  = $"cmd.exe /c \"\"{localWrapperPath}\"\"";
                var frequency = form.GetValueOrDefault("Frequency", "Daily");
                var dayOfWeek = form.GetValueOrDefault("DayOfWeek", "MON");
                var dayOfMonth = form.GetValueOrDefault("DayOfMonth", "1");
                var startTime  = form.GetValueOrDefault("StartTime", "02:00");

                // Event-triggered task: skip per-schedule args, add /SC ONEVENT + /EC + /MO.
                var isEventTriggered = frequency.Equals("ONEVENT", StringComparison.OrdinalIgnoreCase);

                System.Collections.Generic.List<string> args;
                if (isEventTriggered)
                {
                    var evCategory = form.GetValueOrDefault("EventLog", "Application"); // /EC channel name
                    var evIds      = form.GetValueOrDefault("EventIds", "21,22,53,54"); // comma-sep candidates
                    var evProvider = form.GetValueOrDefault("EventProvider", "Microsoft-Windows-CertificationAuthority");

                    var ids = evIds.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    var idClause = ids.Length == 1
                        ? $"EventID={ids[0]}"
                        : "(" + string.Join(" or ", ids.Select(id => $"EventID={id}")) + ")";
                    var providerClause = string.IsNullOrEmpty(evProvider)
                        ? ""
                        : $"Provider[@Name='{evProvider}'] and ";
                    var modeXPath = $"*[System[{providerClause}{idClause}]]";

                    args = new System.Collections.Generic.List<string>
                    {
                        "/Create", "/S", server,
                        "/TN", taskName,
                        "/TR", trValue,
                        "/SC", "ONEVENT",
                        "/EC", evCategory,
                        "/MO", modeXPath,
                        "/RL", "HIGHEST",
                        "/F"
                    };
                }
                else
                {
                    // Time-triggered task.
                    args = new System.Collections.Generic.List<string>
                    {
                        "/Create", "/S", server,
                        "/TN", taskName,
                        "/TR", trValue,
                        "/SC", frequency.ToUpperInvariant(),
                        "/ST", startTime,
                        "/RL", "HIGHEST",
                        "/F"
                    };
                    if (frequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase))
                        args.AddRange(new[] { "/D", dayOfWeek });
                    if (frequency.Equals("Monthly", StringComparison.OrdinalIgnoreCase))
                        args.AddRange(new[] { "/D", dayOfMonth });
                    // Repeat interval, when enabled on the form.
                    if (form.GetValueOrDefault("RepeatEnabled") == "true"
                        && int.TryParse(form.GetValueOrDefault("RepeatHours", "0"), out int repH) && repH > 0)
                    {
                        args.AddRange(new[] { "/RI", (repH * 60).ToString(), "/DU", "0000:00" });
                    }
                }

                // /RU SYSTEM — the task runs under the SYSTEM account.
                args.AddRange((System.Collections.Generic.IEnumerable<string>)new System.Collections.Generic.List<string> { "/RU", "SYSTEM" });

                BeginInvoke(new Action(() => {
                    lblStatus.Text = $"Creating scheduled task \"{taskName}\" on {server}…";
                }));

                var (exitCode, output) = await Task.Run(() =>
                    ProcessHelper.RunProcess("schtasks", args.ToArray(), 30000));

                bool success = exitCode == 0 || output.Any(l =>
                    l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase) ||
                    l.Contains("successfully", StringComparison.OrdinalIgnoreCase));

                BeginInvoke(new Action(() => {
                    if (success)
                    {
                        lblStatus.ForeColor = Color.FromArgb(30, 130, 60);
                        lblStatus.Text = $"✔ Task \"{taskName}\" created successfully on {server}.";
                    }
                    else
                    {
                        var err = output.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "Unknown error";
                        lblStatus.ForeColor = Color.Red;
                        lblStatus.Text = $"✗ Failed: {(err.Length > 100 ? err[..100] + "…" : err)}";
                    }
                }));
                return success;
            }
            catch (Exception ex)
            {
                BeginInvoke(new Action(() => {
                    lblStatus.ForeColor = Color.Red;
                    lblStatus.Text = $"✗ Error: {ex.Message}";
                }));
                return false;
            }
        }
    }
}
