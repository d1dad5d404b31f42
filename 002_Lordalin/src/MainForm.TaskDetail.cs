/*
 * Builds the drill-down view for one task definition, with one tab per certificate authority and
 * input fields for that task's parameters and schedule. Each tab's installed state is read from
 * the task grid's cell text. The detail view hides the task list in the page host until Back
 * removes and disposes it. Installed tabs start background queries that fill in saved parameters
 * and the last run time. Add, Modify and Remove go to a per-tab state object built from the tab's
 * field dictionary. The Match All checkbox copies field values from the first tab to the others by
 * key.
 */
using Microsoft.Win32;
using System.Security.Principal;
using Lordalin.Services;
using Lordalin.Models;
using Font = System.Drawing.Font;
using Color = System.Drawing.Color;

namespace Lordalin;

/// <summary>Task detail view: each CA in the selection is shown as a sub-tab
/// within the detail view, with a Match All CAs toggle.</summary>
public partial class MainForm : Form
{
    // ══════════════════════════════════════════════════════════════════════════
    //  DRILL-DOWN — SHOW TASK DETAIL
    // ══════════════════════════════════════════════════════════════════════════
    private void ShowTaskDetail(DataGridView taskGrid, (string Key, string Name, Func<string> TaskName, string Script,
        string AppKey, string KV_Trigger, string Description)[] defs, string defKey)
    {
        // On an array of value tuples, FirstOrDefault returns a default tuple whose Key is null
        // when nothing matches, so the next line is the not-found check.
        var def = defs.FirstOrDefault(d => d.Key == defKey);
        if (def.Key == null) return;
        // Only an Expired license blocks the action buttons; any other status counts as valid.
        bool licOk     = _licenseStatus != AppSettings.LicenseStatus.Expired;
        // Only Alert tasks need SMTP, and only when no SMTP server is set; for these the buttons
        // give way to a warning.
        bool needsSmtp = def.AppKey == "Alert" && string.IsNullOrWhiteSpace(_userSettings.SmtpServer);
        int  gridRow   = -1;
        // Finds the grid row whose Tag text equals the definition key; gridRow stays -1 when no
        // row matches, and every state then reads "?".
        for (int r = 0; r < taskGrid.Rows.Count; r++)
            if (taskGrid.Rows[r].Tag?.ToString() == def.Key) { gridRow = r; break; }

        // Used only as the fallback tab list below, so CAs with a blank server name never get a
        // tab.
        var activeCas = _caList.Where(c => !string.IsNullOrWhiteSpace(c.ServerName)).ToList();
        var caStatus  = new List<(CaInfo Ca, bool Exists, string TaskState)>();
        // Starts at column 2, and only columns tagged with a CaInfo are CA columns. A cell reading
        // "✔ Ready" makes Exists true; an empty cell gives "?" and counts as not installed.
        for (int col = 2; col < taskGrid.Columns.Count; col++)
        {
            if (taskGrid.Columns[col].Tag is not CaInfo ca) continue;
            string state = gridRow >= 0 ? (taskGrid.Rows[gridRow].Cells[col].Value?.ToString() ?? "?") : "?";
            caStatus.Add((ca, state.StartsWith("✔"), state));
        }
        // With no CA columns in the grid, every active CA gets a tab marked not installed, with an
        // unknown state.
        if (caStatus.Count == 0)
            caStatus = activeCas.Select(c => (c, false, "?")).ToList();

        var detailPanel = new Panel { BackColor = ClrBackground };

        // Top bar
        var detTop = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.FromArgb(220, 230, 248) };
        // Back goes through GoBack, which removes and disposes this whole detail panel.
        var btnBack = MakeButton("  ←  Back", 8, Color.FromArgb(100, 115, 140), 100);
        btnBack.Location = new Point(8, 15);
        detTop.Controls.AddRange(new Control[]
        {
            btnBack,
            new Label { Text = $"{def.Name}  {def.TaskName()}", Location = new Point(118, 10), AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) },
            new Label { Text = def.Description, Location = new Point(118, 33), Size = new Size(366, 26),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 90, 130) }
        });
        btnBack.Click += (_, _) => GoBack();

        // Match-all bar
        var matchBar = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(232, 238, 255) };
        // Copying needs a second tab, so the checkbox is disabled when only one CA is listed.
        var chkMatch = new CheckBox
        {
            Text = "Match all CAs from first tab",
            Location = new Point(10, 6), AutoSize = true,
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(40, 60, 120),
            Enabled = caStatus.Count > 1
        };
        matchBar.Controls.Add(chkMatch);

        // TabControl
        var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f) };
        // Holds one field dictionary per tab, in tab order, so index 0 is always the first tab's
        // fields, the source for Match All.
        var tabFields = new List<Dictionary<string, Control>>();
        var tabStatusLabels = new List<Label>();

        foreach (var (ca, exists, taskState) in caStatus)
        {
            var tabPage   = new TabPage(ca.CAName) { BackColor = ClrBackground, Padding = new Padding(4) };
            var tabStatus = new Panel { Dock = DockStyle.Top, Height = 28,
                BackColor = exists ? Color.FromArgb(210, 240, 210) : Color.FromArgb(255, 225, 220) };
            var lblTabStatus = new Label
            {
                Text      = exists ? $"✔  Installed on {ca.ServerName}" : $"✗  Not installed on {ca.ServerName}",
                Location  = new Point(8, 6), AutoSize = true,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = exists ? Color.FromArgb(30, 110, 50) : Color.FromArgb(160, 40, 30)
            };
            tabStatus.Controls.Add(lblTabStatus);
            tabStatusLabels.Add(lblTabStatus);

            var tabScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ClrBackground };
            // The inner panel's height is set only at the end from the y cursor, so that the outer
            // panel's AutoScroll can scroll through all rows.
            var tabInner  = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = ClrBackground, Width = 478 };
            tabScroll.Controls.Add(tabInner);

            // d is the running y position. Most rows add 30 pixels, section headers about 30, and
            // every control is placed at the current d before it advances.
            int d         = 8;
            var fields    = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
            var ctrlList  = new List<Control>();

            // ── Script Deployment (only if not installed) ──────────────────
            var txtScriptFolder = MkTxt("C:\\PKI\\Scripts", d, 270);
            txtScriptFolder.Text = @"C:\PKI\Scripts";
            if (!exists)
            {
                // Moved to d + 30 because d is read before the header adds 30. From d = 8 the
                // header sits at 8, the folder row at 38, the file name at 64, and d ends at 88.
                txtScriptFolder.Location = new Point(178, d + 26 + 4);
                void SA(params Control[] cs) { foreach (var c in cs) ctrlList.Add(c); }
                SA(MkSection("📁  Script Deployment", d)); d += 30;
                SA(MkLbl("Script Folder:", d), txtScriptFolder);
                var lblDeploy = new Label { Text = $"File:  {def.Script}",
                    Location = new Point(178, d + 26), AutoSize = true,
                    Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(100, 110, 130) };
                SA(lblDeploy); d += 50;
            }
            fields["ScriptFolder"] = txtScriptFolder;
            d += 4;

            // ── Task Parameters ───────────────────────────────────────────
            void SA2(params Control[] cs) { foreach (var c in cs) ctrlList.Add(c); }
            SA2(MkSection("⚙  Task Parameters", d)); d += 32;

            // These two scripts run from event log triggers rather than on a schedule, which
            // changes the fields and the trigger section below.
            bool isEvtTrig = def.Script is "SendMail-FailedDeniedRequests.ps1"
                                         or "SendMail-PendingRequests.ps1";
            bool isPendEvt = def.Script == "SendMail-PendingRequests.ps1";

            // Each known AppKey registers its inputs under fixed keys, which are case-insensitive
            // because of the dictionary comparer. An unknown AppKey adds only the section header.
            switch (def.AppKey)
            {
                case "Backup":
                    var cmbType = MkCmb(d, 120); cmbType.Items.AddRange(new[] { "Sub", "Root" }); cmbType.SelectedIndex = 0;
                    SA2(MkLbl("CA Type:", d), cmbType); d += 30;
                    var txtPath = MkTxt(@"E:\PKI\Backup", d, -1);
                    txtPath.Text = @"E:\PKI\Backup";
                    SA2(MkLbl("Backup Path:", d), txtPath); d += 30;
                    var txtRet = MkTxt("3", d, 60); txtRet.Text = "3";
                    SA2(MkLbl("Retention Count:", d), txtRet); d += 30;
                    var chkLog = new CheckBox { Text = "Write to Event Log", Location = new Point(178, d), AutoSize = true, Font = new Font("Segoe UI", 9), Checked = true };
                    SA2(chkLog); d += 30;
                    fields["CAType"] = cmbType; fields["BackupPath"] = txtPath; fields["Retention"] = txtRet; fields["AddEventLog"] = chkLog;
                    break;
                case "Cleanup":
                    var txtDays = MkTxt("90", d, 70); txtDays.Text = "90";
                    SA2(MkLbl("Retention (days):", d), txtDays); d += 30;
                    fields["Days"] = txtDays;
                    break;
                case "Defrag":
                    var txtWait = MkTxt("10", d, 60); txtWait.Text = "10";
                    SA2(MkLbl("Service stop wait (min):", d), txtWait); d += 30;
                    var txtLogP = MkTxt(@"C:\Temp\Logs", d, -1);
                    txtLogP.Text = @"C:\Temp\Logs";
                    SA2(MkLbl("Log Folder:", d), txtLogP); d += 30;
                    fields["WaitMins"] = txtWait; fields["LogPath"] = txtLogP;
                    break;
                case "Alert":
                    if (!isEvtTrig)
                    {
                        var txtTemp = MkTxt(@"E:\PKI\Scripts\Temp", d, -1);
                        txtTemp.Text = @"E:\PKI\Scripts\Temp";
                        SA2(MkLbl("Temp Folder:", d), txtTemp); d += 30;
                        fields["ScriptTemp"] = txtTemp;
                    }
                    var chkLogA = new CheckBox { Text = "Write to Event Log", Location = new Point(178, d), AutoSize = true, Font = new Font("Segoe UI", 9), Checked = true };
                    SA2(chkLogA); d += 30;
                    // Templates — only for scheduled mode (event-mode scripts are template-agnostic)
                    if (!isEvtTrig)
                    {
                        // The template list is kept as one semicolon-separated setting and shown
                        // one per line, so "A;B" appears as two lines.
                        string tmplSetting = AuditService.GetAppKv("CertExpiryTemplates", "")
                            .Replace(";", "\r\n");
                        var txtTemplates = new TextBox
                        {
                            Location = new Point(178, d), Size = new Size(270, 70),
                            Font = new Font("Segoe UI", 8.5f),
                            Multiline = true, ScrollBars = ScrollBars.Vertical,
                            Text = tmplSetting
                        };
                        SA2(MkLbl("Templates:", d), txtTemplates); d += 78;
                        fields["Templates"] = txtTemplates;
                    }
                    var txtAddTo = MkTxt("extra@domain.com", d, -1);
                    SA2(MkLbl("Additional Recipients:", d), txtAddTo); d += 30;
                    fields["AddEventLog"] = chkLogA; fields["ExtraTo"] = txtAddTo;
                    break;
            }
            d += 6;

            // ── Schedule / Event Trigger ───────────────────────────────────
            ComboBox? tCmbFreq = null, tCmbDay = null;
            TextBox? tTxtDom = null, tTxtStart = null, tTxtRepHrs = null;
            CheckBox? tChkRep = null;

            if (isEvtTrig)
            {
                // No schedule — just event trigger info
                SA2(MkSection("⚡  Event Trigger", d)); d += 32;
                // The text only describes the trigger; event-triggered tabs get no schedule
                // fields, so those keys are absent from their dictionaries.
                string trigDesc = isPendEvt
                    ? "Triggers on Security event 4886 (pending request)."
                    : "Triggers on Application events 21, 22, 53, 54 (Microsoft-Windows-CertificationAuthority — denied/failed request).";
                var lblTrig = new Label { Text = trigDesc, Location = new Point(8, d), Size = new Size(472, 30),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(60, 80, 120) };
                SA2(lblTrig); d += 36;
            }
            else
            {
                SA2(MkSection("🕐  Schedule", d)); d += 32;
                tCmbFreq = MkCmb(d, 120); tCmbFreq.Items.AddRange(new[] { "Daily", "Weekly", "Monthly" });
                // Defrag defaults to Monthly (index 2); every other scheduled task defaults to
                // Daily.
                tCmbFreq.SelectedIndex = def.AppKey == "Defrag" ? 2 : 0;
                // The weekday picker shares the frequency row and is hidden until Weekly is
                // chosen.
                tCmbDay  = new ComboBox { Location = new Point(306, d), Size = new Size(90, 24),
                    DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9), Visible = false };
                tCmbDay.Items.AddRange(new[] { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" });
                tCmbDay.SelectedIndex = 0;
                SA2(MkLbl("Frequency:", d), tCmbFreq, tCmbDay); d += 30;

                // Day of Month — shown only for Monthly
                tTxtDom = MkTxt("1", d, 50);
                tTxtDom.Text = "1";
                var lblDom2 = MkLbl("Day of Month:", d);
                lblDom2.Visible = false;
                tTxtDom.Visible = false;
                SA2(lblDom2, tTxtDom); d += 30;

                tTxtStart = MkTxt("02:00", d, 80);
                // The box is created with "02:00" and then set by type: Alert starts at 06:00,
                // everything else at 02:00.
                tTxtStart.Text = def.AppKey == "Alert" ? "06:00" : "02:00";
                SA2(MkLbl("Start Time (HH:MM):", d), tTxtStart); d += 30;

                // Repeat — not for Alert
                if (def.AppKey != "Alert")
                {
                    tChkRep = new CheckBox { Text = "Repeat every", Location = new Point(178, d), AutoSize = true, Font = new Font("Segoe UI", 9) };
                    // The hours box starts empty; "4" is only placeholder text, so an unchecked or
                    // unfilled repeat reads as an empty string.
                    tTxtRepHrs = new TextBox { Location = new Point(286, d), Size = new Size(50, 24), Font = new Font("Segoe UI", 9), Visible = false, PlaceholderText = "4" };
                    var lblHrsUnit = new Label { Text = "hr(s)", Location = new Point(343, d + 4), AutoSize = true, Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(80, 100, 130), Visible = false };
                    // The hours box and its unit label are shown only while the repeat checkbox is
                    // checked.
                    tChkRep.CheckedChanged += (_, _) => { tTxtRepHrs.Visible = lblHrsUnit.Visible = tChkRep.Checked; };
                    SA2(MkLbl("Repetition:", d), tChkRep, tTxtRepHrs, lblHrsUnit); d += 30;
                }

                // The handler is attached after the default frequency is set, so it only responds
                // to later changes. It shows the weekday picker for Weekly and the day-of-month
                // row for Monthly.
                tCmbFreq.SelectedIndexChanged += (_, _) =>
                {
                    bool isMon = tCmbFreq.SelectedItem?.ToString() == "Monthly";
                    if (tCmbDay  != null) tCmbDay.Visible  = tCmbFreq.SelectedItem?.ToString() == "Weekly";
                    if (tTxtDom  != null) { lblDom2.Visible = tTxtDom.Visible = isMon; }
                };
                // These schedule keys are registered only in scheduled mode, so Match All skips
                // them whenever the other tab is event-triggered.
                if (tCmbFreq  != null) fields["Freq"]          = tCmbFreq;
                if (tCmbDay   != null) fields["Day"]           = tCmbDay;
                if (tTxtDom   != null) fields["DayOfMonth"]    = tTxtDom;
                if (tTxtStart != null) fields["StartTime"]     = tTxtStart;
                if (tChkRep   != null) fields["RepeatEnabled"] = tChkRep;
                if (tTxtRepHrs!= null) fields["RepeatHours"]   = tTxtRepHrs;
            }

            // ── Load saved params / last-run ──────────────────────────────
            if (exists)
            {
                // Copies the loop values into locals so that each tab's async work keeps its own
                // CA, name and controls.
                var loadCa    = ca;
                string loadName = def.TaskName();
                string loadKey  = def.AppKey;
                string loadScript = def.Script;
                var loadFields = fields;
                var loadStatus = lblTabStatus;
                // The form's fields take the deployed task's values (its XML, and the script for inline ones).
                _ = RefreshSchedTaskDetailsAsync(loadCa.ServerName, loadName, loadKey, loadScript, loadStatus, loadFields);
                // Runs the remote PowerShell query off the UI thread. Doubling single quotes keeps
                // the task name valid inside a PowerShell single-quoted literal, so Bob's becomes
                // 'Bob''s'.
                _ = Task.Run(async () =>
                {
                    var (Success, Output) = await RemotePsService.RunPsFileAsync(
                        loadCa.ServerName,
                        new Dictionary<string, object>(),
                        "Get-ScheduledTask -TaskName '" + loadName.Replace("'", "''") + "' | Get-ScheduledTaskInfo | Select-Object LastRunTime",
                        timeoutSeconds: 15,
                        useCaCredentials: loadCa.UseCredentials,
                        caUsername: loadCa.CredUsername,
                        caPassword: CaCredential.Unprotect(loadCa.CredPasswordEnc));
                    // Results are marshalled back to the UI thread. The guard matters because Back
                    // disposes this panel, so the label may no longer exist when the query
                    // finishes.
                    BeginInvoke(() =>
                    {
                        if (IsDisposed || !loadStatus.IsHandleCreated) return;
                        if (!Success) return;
                        // Tries a slash date such as 05/03/2024 02:00 first. If that text will not
                        // parse in the current culture, it tries the ISO form 2024-03-05 02:00
                        // instead.
                        var match = System.Text.RegularExpressions.Regex.Match(
                            Output, @"\d{2}/\d{2}/\d{4}\s+\d{2}:\d{2}(:\d{2})?");
                        if (match.Success && !DateTime.TryParse(match.Value, out _))
                            match = System.Text.RegularExpressions.Regex.Match(
                                         Output, @"\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}(:\d{2})?");
                        if (!match.Success) return;
                        // Compared with today's midnight, any time later than midnight reads as
                        // "Next … Tomorrow", exactly midnight reads as "Next", and an earlier time
                        // reads as "Last Run". A run today at 02:00 is therefore shown as "▶ Next:
                        // 02:00 Tomorrow".
                        var td  = DateTime.Now.Date;
                        // A value that will not parse becomes MinValue, which matches none of the
                        // cases below, so the label keeps its installed or not-installed text.
                        var ld2 = DateTime.TryParse(match.Value, out var ldt) ? ldt : DateTime.MinValue;
                        string hm = ld2.ToString("HH:mm");
                        if (ld2 > td)       loadStatus.Text = $"▶  Next: {hm} Tomorrow";
                        else if (ld2 == td) loadStatus.Text = $"▶  Next: {hm}";
                        else if (ld2 > DateTime.MinValue) loadStatus.Text = $"Last Run: {ld2:dd/MM/yyyy} {hm}";
                    });
                });
            }

            d += 8;


            // ── Action Buttons ────────────────────────────────────────────
            var pnlActions = new Panel { Location = new Point(0, d), Size = new Size(478, 40), BackColor = Color.FromArgb(240, 244, 255) };
            int bx = 6;
            // Buttons appear only with a valid license and no missing SMTP setting. When both
            // apply, the SMTP warning is shown rather than the license one.
            if (licOk && !needsSmtp)
            {
                // Add and Modify go through the per-CA task state: scope prompt, one-time code,
                // then the script deploy and schtasks create on each target server.
                var caTask = new CaTaskTabState
                {
                    Owner = this, FieldControls = fields, Ca = ca, Exists = exists,
                    TaskName = def.TaskName, ScriptFile = def.Script, NotifyType = def.AppKey,
                    IsEventTrigger = isEvtTrig, IsPendingEvent = isPendEvt, CaStatus = caStatus,
                    PnlTabStatus = tabStatus, LblTabStatus = lblTabStatus, LblStatus = lblTabStatus,
                    RefreshStatus = () => _ = _tasksTab.RefreshTasksAsync(), RefreshView = GoBack,
                    RemoveTaskOnServer = target => DeleteSchedTaskOn(target, def.TaskName)
                };
                // A tab not installed offers only Add. An installed tab offers Modify, Remove and
                // Run, and each button shifts bx by its width plus 8 pixels.
                if (!exists)
                {
                    var btnAdd = MakeButton("  ✚  Add Task", bx, Color.FromArgb(50, 140, 70), 110);
                    btnAdd.Location = new Point(bx, 5); btnAdd.Height = 30;
                    pnlActions.Controls.Add(btnAdd); bx += 118;
                    btnAdd.Click += caTask.OnAddClick;
                }
                else
                {
                    var btnMod = MakeButton("  ✎  Modify", bx, Color.FromArgb(80, 110, 170), 100);
                    btnMod.Location = new Point(bx, 5); btnMod.Height = 30;
                    pnlActions.Controls.Add(btnMod); bx += 108;
                    btnMod.Click += caTask.OnModifyClick;

                    var btnRem = MakeButton("  🗑  Remove", bx, Color.FromArgb(185, 55, 55), 100);
                    btnRem.Location = new Point(bx, 5); btnRem.Height = 30;
                    pnlActions.Controls.Add(btnRem); bx += 108;
                    btnRem.Click += caTask.OnRemoveClick;

                    var btnRun2 = MakeButton("  ▶  Run", bx, Color.FromArgb(30, 120, 60), 90);
                    btnRun2.Location = new Point(bx, 5); btnRun2.Height = 30;
                    pnlActions.Controls.Add(btnRun2);
                    // Run gets the task name delegate rather than a string, along with the tab's
                    // status controls for progress and the result dialog callback.
                    btnRun2.Click += (_, _) => RunSchedTaskAndWait(btnRun2, tabStatus, lblTabStatus, ca, def.TaskName, _tasksTab.ShowRunResultDialog);
                }
            }
            else if (needsSmtp)
            {
                pnlActions.Controls.Add(new Label { Text = "⚠  Configure SMTP in App Settings first.",
                    Location = new Point(bx, 8), AutoSize = true, Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(133, 77, 14) });
            }
            else
            {
                pnlActions.Controls.Add(new Label { Text = "⚠  Active license required.",
                    Location = new Point(bx, 8), AutoSize = true, Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(133, 77, 14) });
            }
            ctrlList.Add(pnlActions);

            // The extra 50 pixels cover the 40-pixel action strip below d plus a margin, so the
            // scroll range reaches the buttons.
            tabInner.Height = d + 50;
            foreach (var ctl in ctrlList)
                tabInner.Controls.Add(ctl);

            tabFields.Add(fields);
            // The Fill panel is added before the Top strip, so the strip takes its 28 pixels at
            // the top and the scroll area fills the rest.
            tabPage.Controls.Add(tabScroll);
            tabPage.Controls.Add(tabStatus);
            tabs.TabPages.Add(tabPage);
        }

        // Copies only when the box becomes checked, as a one-time snapshot. Unchecking does
        // nothing, and later edits on the first tab are not passed on.
        chkMatch.CheckedChanged += (_, _) =>
        {
            if (!chkMatch.Checked || tabFields.Count == 0) return;
            var src = tabFields[0];
            foreach (var dest in tabFields.Skip(1))
                CopyFieldValues(src, dest);
        };

        // Same docking order as in the tabs: the Fill control first, then the Top bars in reverse,
        // so the title bar ends up above the match bar.
        detailPanel.Controls.Add(tabs);
        detailPanel.Controls.Add(matchBar);
        detailPanel.Controls.Add(detTop);

        // The finished panel replaces the task list, with any earlier detail view disposed first.
        ShowDetailInPage(detailPanel);
    }
}

public partial class MainForm
{
    // ── Task detail form helpers: caption column at x 20, inputs at x 178 ──────────────────
    private static Label MkLbl(string text, int y) =>
        new Label { Text = text, Location = new Point(20, y + 3), Size = new Size(154, 20),
            Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(40, 60, 100) };

    /// <summary>An input at (178, y); a width of -1 takes the standard long width of 420.</summary>
    private static TextBox MkTxt(string text, int y, int width) =>
        new TextBox { Text = text, Location = new Point(178, y), Width = width < 0 ? 420 : width, Font = new Font("Segoe UI", 9f) };

    /// <summary>
    /// Drop-down list style means the user can only pick an existing item, never type free text.
    /// </summary>
    private static ComboBox MkCmb(int y, int width) =>
        new ComboBox { Location = new Point(178, y), Width = width, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };

    /// <summary>
    /// Section headers sit at x 10, left of the caption column, in bold.
    /// </summary>
    private static Label MkSection(string title, int y) =>
        new Label { Text = title, Location = new Point(10, y), AutoSize = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) };

    /// <summary>Match All CAs: copies every field the two tabs share from the first tab to another.</summary>
    private static void CopyFieldValues(Dictionary<string, Control> src, Dictionary<string, Control> dest)
    {
        // Keys missing from the destination are skipped, so only fields that both tabs registered
        // are copied.
        foreach (var kv in src)
        {
            if (!dest.TryGetValue(kv.Key, out var target)) continue;
            switch (kv.Value)
            {
                // Controls are matched by type on both sides. A pair of mismatched types falls
                // through to the default branch and copies Text.
                case CheckBox c when target is CheckBox t: t.Checked = c.Checked; break;
                // Copies by position and only when the index fits the target's items. An index of
                // -1 also passes, which clears the target's selection.
                case ComboBox c when target is ComboBox t: if (c.SelectedIndex < t.Items.Count) t.SelectedIndex = c.SelectedIndex; break;
                // Clamps to the target's range: with a target range of 1–10, a source value of 15
                // becomes 10.
                case NumericUpDown c when target is NumericUpDown t: t.Value = Math.Max(t.Minimum, Math.Min(t.Maximum, c.Value)); break;
                default: target.Text = kv.Value.Text; break;
            }
        }
    }

    // The task page: the list is shown in _taskPageHost; a detail view replaces it until Back.
    private Panel _taskPageHost;
    /// <summary>
    /// Null while the task list is showing; it holds the current detail panel otherwise.
    /// </summary>
    private Control _taskDetailPage;

    private void ShowDetailInPage(Panel detail)
    {
        // Nothing is shown until the page host has been assigned.
        if (_taskPageHost == null) return;
        // Removes any detail view already open, so at most one detail panel is ever in the host.
        GoBack();
        _taskDetailPage = detail;
        detail.Dock = DockStyle.Fill;
        // The existing children are hidden before the detail panel is added, so the new panel
        // itself stays visible.
        foreach (Control c in _taskPageHost.Controls) c.Visible = false;
        _taskPageHost.Controls.Add(detail);
        detail.BringToFront();
    }

    /// <summary>
    /// Undoes ShowDetailInPage by removing and disposing the detail panel, then showing every
    /// remaining child of the host.
    /// </summary>
    private void GoBack()
    {
        // Does nothing when no detail view is open, which lets ShowDetailInPage call it
        // unconditionally.
        if (_taskPageHost == null || _taskDetailPage == null) return;
        _taskPageHost.Controls.Remove(_taskDetailPage);
        // Disposal also ends the controls used by pending background callbacks, which is why those
        // callbacks check IsDisposed and IsHandleCreated.
        _taskDetailPage.Dispose();
        _taskDetailPage = null;
        foreach (Control c in _taskPageHost.Controls) c.Visible = true;
    }
}
