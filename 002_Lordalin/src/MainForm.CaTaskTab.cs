/*
 * Manages scheduled tasks on CA servers from the main form. It holds a completion handler for a
 * local backup task created through schtasks, and a per-tab state class that adds, modifies or
 * removes one task on a single CA or on every CA in the tab's status list. The completion handler
 * may finish off the UI thread, so it makes every control change through BeginInvoke.
 * RunTaskActionAsync first asks for the scope in a modal dialog and builds a string dictionary of
 * task parameters from the tab's field controls. A removal is then confirmed and TOTP-verified
 * before each server is removed and cleaned in turn. Add and Modify are TOTP-verified once and
 * then deployed per server through the owner form. The tab's status and view refresh only when no
 * server failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

#pragma warning disable CS8600, CS8602, CS8604, CS8618, CS8625
public partial class MainForm : Form
{
    // ── CA Task Scheduler Management ─────────────────────────────────────────

    // ── Backup task: schtasks /Create completion ─────────────────────────────
    private void OnBackupTaskCreateCompleted(Task<(int ExitCode, string[] Lines)> t,
        Button btnBkCreate, Label lblBkResult,
        string taskPath, string taskName, string script, string dest, string freq, string time)
    {
        // A faulted task has no result; reading t.Result here would throw, so this branch reports
        // and returns first.
        if (t.IsFaulted)
        {
            // GetBaseException unwraps the AggregateException so the innermost cause's message is
            // shown and logged.
            string fxErr = t.Exception?.GetBaseException().Message ?? "Unknown error";
            AppLogger.Error("schtasks /Create faulted: " + fxErr, null);
            // The button is re-enabled on every path, including this one, so the user can retry.
            BeginInvoke(new Action(() => {
                btnBkCreate.Enabled = true;
                AuditService.Log("CreateLocalTask", taskPath, "Faulted: " + fxErr, false);
                lblBkResult.ForeColor = Color.Red;
                // Long messages are cut to 60 characters plus an ellipsis; a 75-character message
                // shows its first 60 only.
                lblBkResult.Text      = "✗ schtasks failed to launch: "
                    + (fxErr.Length > 60 ? fxErr.Substring(0, 60) + "…" : fxErr);
            }));
            return;
        }

        var (exitCode, lines) = t.Result;
        // Success is a zero exit code or any output line containing SUCCESS in any case, so a
        // nonzero exit that still printed SUCCESS counts as created.
        bool ok = exitCode == 0
            || lines.Any(l => l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase));

        BeginInvoke(new Action(() => {
            btnBkCreate.Enabled = true;
            if (ok)
            {
                // The task name, script and destination are stored as app key-values before the
                // settings save, so they are recorded even if that save fails.
                AuditService.SetAppKv("TaskNameLordalinBackup", taskName);
                AuditService.SetAppKv("LordalinBackupScriptPath", script);
                AuditService.SetAppKv("LordalinBackupDestPath", dest);
                // A save failure is only logged; the task already exists, so the result is still
                // shown as success.
                try
                {
                    _settings.Save();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("_settings.Save failed after backup task creation: " + ex.Message, null);
                }
                AuditService.Log("CreateLocalTask", taskPath, $"Freq={freq}; ST={time}", true);
                lblBkResult.ForeColor = Color.FromArgb(30, 110, 50);
                lblBkResult.Text      = "✔ Task created successfully.";
                return;
            }

            // The error shown is the first line containing ERROR, else the first non-blank line,
            // else a fixed fallback, cut to 80 characters.
            string err = lines.FirstOrDefault(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                ?? lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))
                ?? "Unknown error";
            AuditService.Log("CreateLocalTask", taskPath, "Failed: " + err, false);
            lblBkResult.ForeColor = Color.Red;
            lblBkResult.Text      = "✗ " + (err.Length > 80 ? err.Substring(0, 80) + "…" : err);
        }));
    }

    // ── Per-CA task tab state ────────────────────────────────────────────────
    private sealed class CaTaskTabState
    {
        /// <summary>
        /// The form whose user settings, TOTP check and deploy routine this state relies on; it
        /// must be set before any click handler runs.
        /// </summary>
        public MainForm Owner;

        public List<Control> TabControls = new List<Control>();
        public TextBox  TxtRepeatHours;
        public CheckBox ChkRepeat;
        public ComboBox CmbFreq;
        public ComboBox CmbDay;
        public TextBox  TxtDayOfMonth;
        public Label    LblDayOfMonth;
        public Label    LblHoursUnit;
        /// <summary>
        /// Keyed by parameter name; the known scheduling keys are mapped to fixed parameters and
        /// all other keys are passed through by control type.
        /// </summary>
        public Dictionary<string, Control> FieldControls = new Dictionary<string, Control>();
        /// <summary>
        /// With IsEventTrigger set, the task is built with an event trigger instead of a schedule,
        /// and IsPendingEvent chooses which event set it uses.
        /// </summary>
        public bool  IsEventTrigger;
        public bool  IsPendingEvent;
        public Panel PnlTabStatus;
        public Label LblTabStatus;

        // Target CA of this tab
        public CaInfo Ca;
        public bool   Exists;

        // Task definition
        public Func<string> TaskName;
        public string       ScriptFile;
        public string       NotifyType;

        /// <summary>
        /// For the all-CAs scope, the first item of each tuple becomes the target list.
        /// </summary>
        public List<(CaInfo, bool, string)> CaStatus;
        public Label  LblStatus;
        public Action RefreshStatus;
        public Action RefreshView;
        /// <summary>
        /// Called inside Task.Run, so it runs on a pool thread and returns the exit code and output
        /// lines for one CA.
        /// </summary>
        public Func<CaInfo, (int ExitCode, string[] Lines)> RemoveTaskOnServer;

        internal void AddToTab(params Control[] cc) => TabControls.AddRange(cc);

        /// <summary>
        /// Event handlers must return void, hence async void; each of the three handlers passes the
        /// tab's own CA and Exists flag.
        /// </summary>
        internal async void OnAddClick(object sender, EventArgs e)
            => await RunTaskActionAsync("Add", Ca, Exists);

        internal async void OnModifyClick(object sender, EventArgs e)
            => await RunTaskActionAsync("Modify", Ca, Exists);

        internal async void OnRemoveClick(object sender, EventArgs e)
            => await RunTaskActionAsync("Remove", Ca, Exists);

        internal void OnFreqChanged(object sender, EventArgs e)
        {
            // Weekly shows the day combo, Monthly shows the day-of-month box and its label, and
            // any other choice hides all three.
            bool weekly  = CmbFreq.SelectedItem?.ToString() == "Weekly";
            bool monthly = CmbFreq.SelectedItem?.ToString() == "Monthly";
            CmbDay.Visible        = weekly;
            TxtDayOfMonth.Visible = monthly;
            LblDayOfMonth.Visible = monthly;
        }

        internal void OnRepeatChanged(object sender, EventArgs e)
        {
            TxtRepeatHours.Visible = ChkRepeat.Checked;
            LblHoursUnit.Visible   = ChkRepeat.Checked;
        }

        // ── Add / Modify / Remove on this CA or all CAs ──────────────────
        internal async Task RunTaskActionAsync(string verb, CaInfo targetCa, bool targetExists)
        {
            // Both dialog buttons overwrite this value before closing, so it matters only after an
            // OK result.
            string scopeChoice = "ca";
            var fontBody = new Font("Segoe UI", 9F);
            var fontBold = new Font("Segoe UI", 9F, FontStyle.Bold);

            string prompt     = $"{verb} \"{TaskName()}\" on:";
            string thisCaText = $"This CA only  ({targetCa.CAName})";
            int promptW  = TextRenderer.MeasureText(prompt, fontBody).Width + 12;
            int buttonW  = TextRenderer.MeasureText(thisCaText, fontBold).Width + 24;
            // The width fits the wider of the prompt and the bold button text, but never less than
            // 300; if the button text measures 250, buttonW is 274 and the width is max(300, 298)
            // = 300.
            int dlgW     = Math.Max(300, Math.Max(promptW, buttonW) + 24);
            int btnW     = dlgW - 24;
            // The prompt height is measured with word wrap at the inner width, so a long task name
            // wraps instead of clipping; the two 36-pixel buttons are stacked under it with
            // 8-pixel gaps.
            Size promptSize = TextRenderer.MeasureText(prompt, fontBody,
                new Size(dlgW - 24, int.MaxValue), TextFormatFlags.WordBreak);
            int promptH  = promptSize.Height + 4;
            int btnCaY   = 12 + promptH + 8;
            int btnAllY  = btnCaY + 36 + 8;
            int dlgH     = btnAllY + 36 + 16;

            using var dlgScope = new Form
            {
                Text            = "Apply to…",
                StartPosition   = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox     = false,
                MinimizeBox     = false,
                BackColor       = ClrBackground,
                Font            = fontBody,
            };
            dlgScope.ClientSize = new Size(dlgW, dlgH);

            var lblPrompt = new Label
            {
                Text     = prompt,
                Location = new Point(12, 12),
                Size     = new Size(dlgW - 24, promptH),
                Font     = fontBody,
            };
            var btnThisCa = new Button
            {
                Text      = thisCaText,
                Location  = new Point(12, btnCaY),
                Size      = new Size(btnW, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = ClrBtnBlue,
                ForeColor = Color.White,
                Font      = fontBold,
            };
            var btnAllCas = new Button
            {
                Text      = "All CAs",
                Location  = new Point(12, btnAllY),
                Size      = new Size(btnW, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 100, 160),
                ForeColor = Color.White,
            };
            btnThisCa.FlatAppearance.BorderSize = 0;
            btnAllCas.FlatAppearance.BorderSize = 0;
            // Setting DialogResult closes the modal form; closing it any other way returns a
            // non-OK result and the action is abandoned.
            btnThisCa.Click += (_, _) => { scopeChoice = "ca";  dlgScope.DialogResult = DialogResult.OK; };
            btnAllCas.Click += (_, _) => { scopeChoice = "all"; dlgScope.DialogResult = DialogResult.OK; };
            dlgScope.Controls.AddRange(new Control[] { lblPrompt, btnThisCa, btnAllCas });
            if (Owner._userSettings.DarkMode) ApplyDarkModeWalk(dlgScope);

            if (dlgScope.ShowDialog(Owner) != DialogResult.OK) return;

            List<CaInfo> targets = scopeChoice == "all"
                ? CaStatus.Select(x => x.Item1).ToList()
                : new List<CaInfo> { targetCa };

            // Trailing backslashes are trimmed; the default applies only when there is no
            // ScriptFolder text box, and an empty box yields an empty folder.
            string scriptFolder = (FieldControls.GetValueOrDefault("ScriptFolder") as TextBox)?.Text.Trim().TrimEnd('\\')
                ?? @"C:\PKI\Scripts";

            var taskParams = new Dictionary<string, string>
            {
                ["ScriptFolder"] = scriptFolder,
                ["_ScriptFile"]  = ScriptFile,
            };
            // An event trigger forces ONEVENT regardless of the Freq control; a missing Freq
            // control or an empty selection falls back to Daily.
            taskParams["Frequency"] = IsEventTrigger
                ? "ONEVENT"
                : (FieldControls.GetValueOrDefault("Freq") as ComboBox)?.SelectedItem?.ToString() ?? "Daily";
            // The pending-event case reads the Security log with no provider; otherwise the
            // Application log is filtered by the CA provider.
            taskParams["EventLog"]      = IsEventTrigger ? (IsPendingEvent ? "Security" : "Application") : "";
            taskParams["EventIds"]      = IsEventTrigger ? (IsPendingEvent ? "4886" : "21,22,53,54") : "";
            taskParams["EventProvider"] = IsEventTrigger ? (IsPendingEvent ? "" : "Microsoft-Windows-CertificationAuthority") : "";
            taskParams["DayOfWeek"]     = (FieldControls.GetValueOrDefault("Day") as ComboBox)?.SelectedItem?.ToString() ?? "MON";
            taskParams["DayOfMonth"]    = (FieldControls.GetValueOrDefault("DayOfMonth") as TextBox)?.Text.Trim() ?? "1";
            taskParams["StartTime"]     = (FieldControls.GetValueOrDefault("StartTime") as TextBox)?.Text.Trim() ?? "02:00";
            taskParams["RepeatEnabled"] = ((FieldControls.GetValueOrDefault("RepeatEnabled") as CheckBox)?.Checked ?? false) ? "true" : "false";
            taskParams["RepeatHours"]   = (FieldControls.GetValueOrDefault("RepeatHours") as TextBox)?.Text.Trim() ?? "";
            taskParams["RunAs"]         = "SYSTEM";

            // Task-specific fields go through as they are
            foreach (var field in FieldControls)
            {
                // These keys have already been mapped above, and "Freq" is stored as "Frequency",
                // so they are skipped here.
                if (field.Key is "ScriptFolder" or "Freq" or "Day" or "DayOfMonth"
                              or "StartTime" or "RepeatEnabled" or "RepeatHours")
                    continue;
                // Check boxes become "true"/"false", combos their selected text, text boxes
                // trimmed text, and any other control an empty string.
                taskParams[field.Key] = field.Value switch
                {
                    CheckBox chk => chk.Checked ? "true" : "false",
                    ComboBox cmb => cmb.SelectedItem?.ToString() ?? "",
                    TextBox  txt => txt.Text.Trim(),
                    _            => "",
                };
            }

            // Alert tasks get SMTP settings from user settings. FullTo is the team address list
            // with its trailing semicolons removed, joined to ExtraTo by exactly one semicolon.
            if (NotifyType == "Alert")
            {
                taskParams["From"]       = Owner._userSettings.SmtpFrom;
                taskParams["SmtpServer"] = Owner._userSettings.SmtpServer;
                taskParams["SmtpPort"]   = Owner._userSettings.SmtpPort.ToString();
                string extraTo = taskParams.GetValueOrDefault("ExtraTo", "").Trim();
                taskParams["FullTo"] = string.IsNullOrWhiteSpace(extraTo)
                    ? Owner._userSettings.PkiTeamEmail
                    : Owner._userSettings.PkiTeamEmail.TrimEnd(';') + ";" + extraTo;
            }

            // Removal runs through confirmation, then TOTP, then one server at a time; declining
            // either check aborts before any server is touched.
            if (verb == "Remove")
            {
                if (MessageBox.Show(Owner,
                        $"Remove \"{TaskName()}\" from {(scopeChoice == "all" ? "ALL CAs" : targetCa.CAName)}?\n\n" +
                        $"This deletes the Task Scheduler entry AND the deployed script ({ScriptFile}), " +
                        "its .cmd wrapper, and any state files referenced by the task. A subsequent " +
                        "redeployment will produce a clean install with the latest script content.\n\n" +
                        "This cannot be undone.",
                        "Confirm Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                string removeScope = scopeChoice == "all" ? $"all {targets.Count} CAs" : targetCa.CAName;
                // A null result from VerifyTotp means verification did not pass, so nothing is
                // removed.
                if (Owner.VerifyTotp($"Remove task {TaskName()} from {removeScope}", TaskName()) == null)
                    return;

                string removeFolder = (FieldControls.GetValueOrDefault("ScriptFolder") as TextBox)?.Text.Trim().TrimEnd('\\')
                    ?? @"C:\PKI\Scripts";

                string failText = null;
                foreach (var tgt in targets)
                {
                    LblStatus.ForeColor = Color.FromArgb(80, 100, 130);
                    LblStatus.Text      = $"Removing from {tgt.ServerName}…";
                    // Each server is awaited in turn, and execution resumes on the UI context,
                    // which is why the status label can be set between servers.
                    var (exitCode, lines) = await Task.Run(() => RemoveTaskOnServer(tgt));

                    // This check is stricter than the create check: any ERROR line means failure
                    // even when the exit code is zero.
                    bool removed = !lines.Any(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                        && (exitCode == 0 || lines.Any(l => l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase)));
                    // A server that failed removal is audited as failed and gets no file cleanup;
                    // the final status then reports the failure instead of "Remove complete".
                    if (!removed)
                    {
                        string err = lines.FirstOrDefault(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                            ?? lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))
                            ?? "Unknown error";
                        AuditService.Log("RemoveTask", TaskName(), $"Server={tgt.ServerName}; Failed: {err}", false);
                        // Only the last failure's text is kept; the loop still processes the
                        // remaining servers.
                        failText = $"✗ Remove failed on {tgt.ServerName}: "
                            + (err.Length > 80 ? err.Substring(0, 80) + "…" : err);
                        continue;
                    }

                    AuditService.Log("RemoveTask", TaskName(), "Server=" + tgt.ServerName, true);
                    LblStatus.Text = $"Cleaning script files on {tgt.ServerName}…";
                    // File cleanup runs only after a successful removal, and the returned count of
                    // deleted files goes into the audit entry.
                    int deleted = await SchedTaskCleanupArtifactsAsync(tgt.ServerName, removeFolder, ScriptFile);
                    AuditService.Log("RemoveTaskFiles", TaskName(),
                        $"Server={tgt.ServerName}; Folder={removeFolder}; Deleted={deleted}", true);
                }

                // When any server failed, the failure text replaces the status and no refresh is
                // done.
                if (failText != null)
                {
                    LblStatus.ForeColor = Color.Red;
                    LblStatus.Text      = failText;
                    return;
                }

                LblStatus.ForeColor = Color.FromArgb(30, 130, 60);
                LblStatus.Text      = "✔ Remove complete. Refreshing…";
                RefreshStatus();
                RefreshView();
                return;
            }

            string deployScope = scopeChoice == "all" ? $"all {targets.Count} CAs" : targetCa.CAName;
            // One TOTP check covers every target in the chosen scope.
            if (Owner.VerifyTotp($"{verb} task {TaskName()} on {deployScope}", TaskName()) == null)
                return;

            bool anyFailed = false;
            foreach (var ca in targets)
            {
                // Deploys run one after another; a failure is recorded but does not stop the rest,
                // and the deploy routine writes its own progress to LblStatus.
                if (!await Owner.SchedTaskDeployAndCreateAsync(ca.ServerName, TaskName(), ScriptFile,
                        NotifyType, taskParams, LblStatus))
                    anyFailed = true;
            }

            // After a failure nothing is refreshed, so the last status message stays visible.
            if (!anyFailed)
            {
                RefreshStatus();
                RefreshView();
            }
        }
    }
}
