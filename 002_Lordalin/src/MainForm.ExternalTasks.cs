/*
 * Manages Windows scheduled tasks for the form by running the schtasks command-line tool. It can
 * delete a named task on one or more remote CA servers, query a remote task's details and show
 * them, run or delete a local backup task, and report the result of creating one. Every schtasks
 * call goes through ProcessHelper.RunProcess with a timeout argument of 15000 on a worker thread.
 * The results then come back to the UI thread, where they set a status label and write an audit
 * entry. Success is judged from the exit code and from "SUCCESS" or "ERROR" text in the output.
 * FirstErrorLine and Truncate turn failed output into short messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        #region ── External tasks ────────────────────────────────────────────────
        /// <summary>
        /// Asks the user to confirm the delete scope, then requires TOTP verification before any
        /// process starts. It deletes the task from each chosen CA one after another and reports
        /// successes and failures together.
        /// </summary>
        private async void DeleteExternalTask(CaInfo capturedCa, List<CaInfo> capturedPresentOn, string taskName, string displayName,
            Button btnDel, bool canWrite, Label statusLabel, Action onDeletedEverywhere, Action reloadTasks)
        {
            bool deleteAll = false;
            // The three-way choice appears only when the task exists on two or more CAs: Yes means
            // all of them, No means this server only, and Cancel aborts. With zero or one CA, a
            // plain Yes/No confirmation is shown instead.
            if (capturedPresentOn.Count > 1)
            {
                string serverList = string.Join(", ", capturedPresentOn.Select(c => c.ServerName));
                DialogResult scope = AppDialog.Show(this,
                    Lang.T("Delete \"{0}\" from:\n\n  • This server only ({1})\n  • All CAs that have this task ({2} servers: {3})\n\nClick Yes to delete from ALL CAs, or No to delete from this server only.\nClick Cancel to abort.",
                        displayName, capturedCa.ServerName, capturedPresentOn.Count, serverList),
                    Lang.T("Delete Scope"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                if (scope == DialogResult.Cancel) return;
                deleteAll = scope == DialogResult.Yes;
            }
            else if (AppDialog.Show(this,
                    Lang.T("Delete \"{0}\" from {1}?\n\nThis will permanently remove the scheduled task from the remote server.", displayName, capturedCa.ServerName),
                    Lang.T("Delete External Task"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, _userSettings.DarkMode) != DialogResult.Yes)
            {
                return;
            }

            // For example, if the task is present on three CAs and the user clicks Yes, all three
            // become targets and scopeText becomes "all 3 CAs".
            List<CaInfo> targets = deleteAll ? capturedPresentOn : new List<CaInfo> { capturedCa };
            string scopeText = deleteAll ? Lang.T("all {0} CAs", targets.Count) : capturedCa.ServerName;

            // A null result means verification failed. The button has not been disabled yet at
            // this point, so it stays usable.
            if (VerifyTotp("Delete remote task " + taskName + " on " + scopeText, "DeleteTask") == null)
            {
                statusLabel.ForeColor = Color.Red;
                statusLabel.Text = Lang.T("✗ Verification failed — task not deleted.");
                return;
            }

            // The button stays disabled during the awaits so a second delete cannot start. It is
            // re-enabled only on the error path, and after full success it stays disabled.
            btnDel.Enabled = false;
            statusLabel.ForeColor = Color.FromArgb(80, 100, 130);
            statusLabel.Text = Lang.T("Deleting \"{0}\" from {1}…", displayName, scopeText);

            int deleted = 0;
            var errors = new List<string>();
            // Each delete is awaited before the next one starts. A failure on one server does not
            // stop the deletes on the remaining servers.
            foreach (CaInfo target in targets)
            {
                var (exitCode, lines) = await Task.Run(() => DeleteRemoteTask(target, taskName));
                // Any output line containing "ERROR" marks the delete as failed, whatever the exit
                // code. Otherwise it succeeds on exit code 0 or on any "SUCCESS" line. So exit 1
                // with a "SUCCESS:" line counts as deleted, while exit 0 with an "ERROR:" line
                // counts as failed.
                bool ok = !lines.Any(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                          && (exitCode == 0 || lines.Any(l => l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase)));
                if (ok)
                {
                    deleted++;
                    AuditService.Log("DeleteOtherTask", taskName, "Server=" + target.ServerName, true);
                }
                else
                {
                    string err = FirstErrorLine(lines);
                    errors.Add(target.ServerName + ": " + Truncate(err, 80));
                    AuditService.Log("DeleteOtherTask", taskName, "Server=" + target.ServerName + ";Error=" + err, false);
                }
            }

            // onDeletedEverywhere runs only when every target succeeded. A partial success still
            // reloads the task list but skips this callback.
            if (errors.Count == 0)
            {
                statusLabel.ForeColor = Color.FromArgb(30, 130, 60);
                statusLabel.Text = deleted == 1
                    ? Lang.T("✔ \"{0}\" deleted from {1}. Refreshing…", displayName, capturedCa.ServerName)
                    : Lang.T("✔ \"{0}\" deleted from {1} server(s). Refreshing…", displayName, deleted);
                onDeletedEverywhere();
                reloadTasks();
            }
            else
            {
                statusLabel.ForeColor = Color.Red;
                statusLabel.Text = Lang.T("✗ {0} error(s): {1}", errors.Count, string.Join("; ", errors));
                if (deleted > 0)
                {
                    statusLabel.Text = statusLabel.Text + Lang.T(" ({0} succeeded)", deleted);
                    reloadTasks();
                }
                // The button's enabled state is restored from canWrite, so it returns only for
                // users allowed to write.
                btnDel.Enabled = canWrite;
            }
        }

        /// <summary>
        /// The query's exit code is ignored. If no key/value pairs can be parsed, the details panel
        /// shows its "could not retrieve" message.
        /// </summary>
        private async Task LoadExternalTaskDetailsAsync(CaInfo capturedCa, string taskName, Panel pnlDetails, Panel capturedPnlDet)
        {
            var (_, lines) = await Task.Run(() => ProcessHelper.RunProcess("schtasks",
                new[] { "/Query", "/S", capturedCa.ServerName, "/TN", taskName, "/FO", "LIST", "/V" }, 15000, default(CancellationToken)));

            var kv = new List<(string Key, string Value)>();
            foreach (string line in lines)
            {
                // Each line is split at its first colon only, so "Next Run Time: 10:00:00 AM"
                // gives the key "Next Run Time" and the value "10:00:00 AM".
                int colon = line.IndexOf(':');
                // Lines with no colon, or with a colon at index 0, have no key and are skipped.
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (!string.IsNullOrEmpty(key) && key != "Schedule")
                    kv.Add((key, value));
            }

            // The form or panel may have been closed while the query ran. Calling BeginInvoke on a
            // disposed form would throw.
            if (IsDisposed || pnlDetails.IsDisposed) return;
            BeginInvoke(new Action(() => ShowExternalTaskDetails(pnlDetails, capturedPnlDet, kv)));
        }

        /// <summary>
        /// Rebuilds the detail panel from scratch on the UI thread. It checks again for disposal,
        /// because the panel can close between BeginInvoke and this call.
        /// </summary>
        private static void ShowExternalTaskDetails(Panel pnlDetails, Panel capturedPnlDet, List<(string Key, string Value)> kv)
        {
            if (pnlDetails.IsDisposed) return;
            capturedPnlDet.Controls.Clear();

            if (kv.Count == 0)
            {
                capturedPnlDet.Controls.Add(new Label
                {
                    Text = Lang.T("Could not retrieve task details.\nVerify network access and permissions."),
                    Location = new Point(12, 12), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(160, 60, 40)
                });
                return;
            }

            // Keys in this list are shown first, in this order. Every other key sorts at 999, and
            // because OrderBy is stable, those keys keep their output order after the listed ones.
            string[] priority =
            {
                "TaskName", "Status", "Run As User", "Next Run Time", "Last Run Time", "Last Result", "Task To Run",
                "Schedule Type", "Start Time", "Start Date", "Days", "Months", "Author", "Comment",
                "Scheduled Task State", "Stop Task If Runs X Hours and X Mins"
            };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = kv.OrderBy(x =>
            {
                int idx = Array.IndexOf(priority, x.Key);
                return idx >= 0 ? idx : 999;
            }).ToList();

            int y = 10;
            foreach (var (key, value) in ordered)
            {
                // Keys are de-duplicated case-insensitively after sorting, so the first occurrence
                // wins.
                if (!seen.Add(key)) continue;
                // Rows with the value "N/A", "Disabled" or an empty value are hidden.
                if (value == "N/A" || value == "Disabled" || value == "") continue;

                capturedPnlDet.Controls.Add(new Label
                {
                    Text = key + ":", Location = new Point(8, y + 2), Size = new Size(170, 22),
                    Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(80, 90, 110)
                });
                capturedPnlDet.Controls.Add(new Label
                {
                    Text = value, Location = new Point(178, y + 2), Size = new Size(296, 22),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 40, 70), AutoEllipsis = true
                });
                // Each row takes 26 pixels. With three shown rows, y ends at 10 + 78 = 88 and the
                // panel height becomes 96.
                y += 26;
            }
            capturedPnlDet.Height = y + 8;
        }

        /// <summary>
        /// Returns the schtasks exit code and output lines for starting the named task on the
        /// target's server.
        /// </summary>
        private static (int, string[]) RunRemoteTask(CaInfo target, string taskName) =>
            ProcessHelper.RunProcess("schtasks", new[] { "/Run", "/S", target.ServerName, "/TN", taskName }, 15000, default(CancellationToken));

        /// <summary>
        /// /F makes schtasks delete without asking its own confirmation prompt.
        /// </summary>
        private static (int, string[]) DeleteRemoteTask(CaInfo target, string taskName) =>
            ProcessHelper.RunProcess("schtasks", new[] { "/Delete", "/S", target.ServerName, "/TN", taskName, "/F" }, 15000, default(CancellationToken));
        #endregion

        #region ── Local backup task ─────────────────────────────────────────────
        /// <summary>
        /// Handles the result of creating the local backup task. On success, the task name, script
        /// path and destination path are stored as app key/values before the settings are saved.
        /// </summary>
        private void OnBackupTaskCreated(bool ok, string[] lines, string taskName, string scriptPath, string destPath,
            string taskPath, string freq, string startTime, Button btnBkCreate, Label lblBkResult)
        {
            btnBkCreate.Enabled = true;
            if (ok)
            {
                AuditService.SetAppKv("TaskNameLordalinBackup", taskName);
                AuditService.SetAppKv("LordalinBackupScriptPath", scriptPath);
                AuditService.SetAppKv("LordalinBackupDestPath", destPath);
                // A failed settings save is only logged. The task already exists, so the result is
                // still reported as success.
                try { _settings.Save(); }
                catch (Exception ex) { AppLogger.Error("_settings.Save failed after backup task creation: " + ex.Message, null); }
                AuditService.Log("CreateLocalTask", taskPath, "Freq=" + freq + "; ST=" + startTime, true);
                lblBkResult.ForeColor = Color.FromArgb(30, 110, 50);
                lblBkResult.Text = "✔ Task created successfully.";
                return;
            }

            // The first ERROR line, or else the first non-blank line, becomes the shown and
            // audited message.
            string err = FirstErrorLine(lines);
            AuditService.Log("CreateLocalTask", taskPath, "Failed: " + err, false);
            lblBkResult.ForeColor = Color.Red;
            lblBkResult.Text = "✗ " + Truncate(err, 80);
        }

        /// <summary>
        /// This path covers schtasks failing to launch at all, as opposed to schtasks reporting an
        /// error. The message is cut to 60 characters.
        /// </summary>
        private void OnBackupTaskCreateFaulted(string fxErr, string taskPath, Button btnBkCreate, Label lblBkResult)
        {
            btnBkCreate.Enabled = true;
            AuditService.Log("CreateLocalTask", taskPath, "Faulted: " + fxErr, false);
            lblBkResult.ForeColor = Color.Red;
            lblBkResult.Text = "✗ schtasks failed to launch: " + Truncate(fxErr, 60);
        }

        /// <summary>
        /// No /S is passed, so this deletes the task on the local machine. ContinueWith runs off
        /// the UI thread, so label updates and audit entries are marshalled through BeginInvoke.
        /// </summary>
        private void DeleteLocalTask(string taskPath, Label lblBkResult)
        {
            Task.Run(() => ProcessHelper.RunProcess("schtasks", new[] { "/Delete", "/TN", taskPath, "/F" }, 15000, default(CancellationToken)))
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException so the inner launch
                        // error is the message recorded.
                        string fxErr = t.Exception?.GetBaseException().Message ?? "Unknown error";
                        AppLogger.Error("schtasks /Delete faulted: " + fxErr, null);
                        BeginInvoke(new Action(() =>
                        {
                            AuditService.Log("DeleteLocalTask", taskPath, "Faulted: " + fxErr, false);
                            lblBkResult.ForeColor = Color.Red;
                            lblBkResult.Text = "✗ schtasks failed to launch.";
                        }));
                        return;
                    }

                    var (exitCode, lines) = t.Result;
                    // Unlike the remote delete, "ERROR" lines do not override the result here.
                    // Exit code 0 or any "SUCCESS" line counts as deleted.
                    bool ok = exitCode == 0 || lines.Any(l => l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase));
                    BeginInvoke(new Action(() =>
                    {
                        AuditService.Log("DeleteLocalTask", taskPath, ok ? "Deleted" : "Failed", ok);
                        lblBkResult.ForeColor = ok ? Color.FromArgb(30, 110, 50) : Color.Red;
                        lblBkResult.Text = ok ? "✔ Task deleted." : "✗ Delete failed.";
                    }));
                });
        }

        /// <summary>
        /// Follows the same launch, fault and success handling as DeleteLocalTask, but starts the
        /// local task with /Run instead of deleting it.
        /// </summary>
        private void RunLocalTask(string taskPath, Label lblBkResult)
        {
            Task.Run(() => ProcessHelper.RunProcess("schtasks", new[] { "/Run", "/TN", taskPath }, 15000, default(CancellationToken)))
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        string fxErr = t.Exception?.GetBaseException().Message ?? "Unknown error";
                        AppLogger.Error("schtasks /Run faulted: " + fxErr, null);
                        BeginInvoke(new Action(() =>
                        {
                            AuditService.Log("RunLocalTask", taskPath, "Faulted: " + fxErr, false);
                            lblBkResult.ForeColor = Color.Red;
                            lblBkResult.Text = "✗ schtasks failed to launch.";
                        }));
                        return;
                    }

                    var (exitCode, lines) = t.Result;
                    bool ok = exitCode == 0 || lines.Any(l => l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase));
                    BeginInvoke(new Action(() =>
                    {
                        AuditService.Log("RunLocalTask", taskPath, ok ? "Started" : "Failed", ok);
                        lblBkResult.ForeColor = ok ? Color.FromArgb(30, 110, 50) : Color.Red;
                        lblBkResult.Text = ok ? "✔ Task started." : "✗ Run failed.";
                    }));
                });
        }
        #endregion

        #region ── Create task form ──────────────────────────────────────────────
        /// <summary>
        /// Holds the preload values, the back-button callback and the control list used while
        /// building the create-task form. Controls must be set before Add is called.
        /// </summary>
        private sealed class TaskFormBuilder
        {
            public Dictionary<string, string> Preload;
            public Action OnBack;
            public List<Control> Controls;

            internal string Pre(string key, string def = "")
            {
                // Returns def when Preload is null, the key is missing or the stored value is
                // empty. For example, Pre("Freq", "DAILY") with no Preload gives "DAILY".
                string value = Preload?.GetValueOrDefault(key);
                return string.IsNullOrEmpty(value) ? def : value;
            }

            internal void BtnBack_Click(object sender, EventArgs e) => OnBack();

            internal void Add(params Control[] ctrls) => Controls.AddRange(ctrls);
        }
        #endregion

        /// <summary>
        /// Prefers the first line containing "ERROR", then the first non-blank line. "Unknown
        /// error" is returned for empty or all-blank output.
        /// </summary>
        private static string FirstErrorLine(string[] lines) =>
            lines.FirstOrDefault(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
            ?? lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))
            ?? "Unknown error";

        /// <summary>
        /// Text of length max or less is returned unchanged. A 100-character text with max 80
        /// becomes its first 80 characters plus "…", 81 characters in all.
        /// </summary>
        private static string Truncate(string text, int max) =>
            text.Length > max ? text.Substring(0, max) + "…" : text;
    }
}
