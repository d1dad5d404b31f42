/*
 * Manages scheduled tasks on remote CA servers through the schtasks command line. Details
 * hydration queries a deployed task in the background and hands the result to the UI thread.
 * RunSchedTaskAndWait starts a task, polls it until it stops running or five minutes pass, then
 * audits and reports the result. OtherTaskTab holds one external-task tab: it asks for the run
 * scope, requires TOTP verification, runs the task through a supplied delegate on each target,
 * then refreshes the details. SchedTaskScopeChoice records which scope button closed a modal
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── Scheduled Task details hydration (fire-and-forget) ──────────────────────
        // Fetch the full /Query /V and apply it to the Details pane. Swallows failures —
        // a transient schtasks failure during a refresh must never surface as an error dialog.
        private async Task RefreshSchedTaskDetailsAsync(
            string caName, string taskName, string keyFp, string taskToRun,
            Control statusControl, Dictionary<string, Control> controls)
        {
            // This stays null when the query throws, and the catch returns before anything reaches
            // the UI.
            Dictionary<string, string>? deployed = null;
            try
            {
                // With ConfigureAwait(false) the rest of the method may run on a pool thread, so
                // controls are only touched inside the BeginInvoke delegate below.
                deployed = await QuerySchedTaskForModifyAsync(caName, taskName, keyFp, taskToRun).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the exception type and message are logged, and the Details pane keeps
                // whatever it already showed.
                AppLogger.Verbose($"SchedTaskHydrate: query failed for {taskName} on {AppLogger.AnonServer(caName)}: {ex.GetType().Name}: {ex.Message}");
                return;
            }
            // A null or empty result leaves the existing field values in place rather than
            // blanking them.
            if (deployed == null || deployed.Count == 0) return;

            try
            {
                // BeginInvoke needs a live form handle. The form can still be disposed after this
                // check, and the catch below covers that case.
                if (IsDisposed) return;
                // Hand WinForms off to the UI thread without blocking this background thread.
                BeginInvoke(new Action(() =>
                {
                    // The delegate runs some time after it is queued, so the pane may already be
                    // gone. statusControl is the control whose disposal makes the whole controls
                    // dictionary be skipped.
                    if (statusControl.IsDisposed) return;
                    ApplyDeployedFieldsToControls(deployed, controls);
                }));
            }
            catch (Exception ex)
            {
                AppLogger.Verbose("SchedTaskHydrate: apply dispatch failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // ── Scope prompt for a scheduled task: this CA only, or every CA that has it ──
        private sealed class SchedTaskScopeChoice
        {
            /// <summary>
            /// This is null until a button is clicked, so a dialog closed any other way leaves it
            /// null. The two buttons set "ca" and "all".
            /// </summary>
            public string? ScopeChoice;
            public Form DlgScope;

            public SchedTaskScopeChoice(Form dlgScope)
            {
                DlgScope = dlgScope;
            }

            internal void OnThisCaClick(object? sender, EventArgs e)
            {
                ScopeChoice = "ca";
                // DialogResult is set before Close so ShowDialog returns OK to the caller.
                DlgScope.DialogResult = DialogResult.OK;
                DlgScope.Close();
            }

            internal void OnAllCasClick(object? sender, EventArgs e)
            {
                ScopeChoice = "all";
                DlgScope.DialogResult = DialogResult.OK;
                DlgScope.Close();
            }
        }

        /// <summary>
        /// The task name is read from the delegate on each call, and /F deletes without a
        /// confirmation prompt. The timeout is 15000 ms.
        /// </summary>
        private static (int, string[]) DeleteSchedTaskOn(CaInfo target, Func<string> taskName) =>
            ProcessHelper.RunProcess("schtasks",
                new[] { "/Delete", "/S", target.ServerName, "/TN", taskName(), "/F" }, 15000);

        // ── Run a scheduled task on one CA and wait for it to finish ─────────────────
        /// <summary>
        /// Starts the task with schtasks /Run, then polls /Query every 2 seconds (up to 5 minutes)
        /// until it leaves the Running state, and reports its Last Run Result. The tab status
        /// banner shows progress and is restored afterwards.
        /// </summary>
        private async void RunSchedTaskAndWait(Button btnRun, Panel pnlTabStatus, Label lblTabStatus,
                                               CaInfo ca, Func<string> taskName,
                                               Action<string, string, int, string?> reportResult)
        {
            // Disabling the button stops a second run from starting while this one is polling. The
            // finally block re-enables it on every exit path.
            btnRun.Enabled = false;
            // The banner's colours and text are saved here and restored in finally, including
            // after the early returns.
            var savedBack = pnlTabStatus.BackColor;
            var savedFore = lblTabStatus.ForeColor;
            var savedText = lblTabStatus.Text;
            pnlTabStatus.BackColor = Color.FromArgb(220, 235, 255);
            lblTabStatus.ForeColor = Color.FromArgb(30, 80, 140);
            lblTabStatus.Text = "▶  Starting on " + ca.ServerName + "…";
            try
            {
                // The process runs on a pool thread so the form stays responsive. Without
                // ConfigureAwait(false), execution resumes on the UI thread, so the label updates
                // after this line are safe.
                var (exit, output) = await Task.Run(() => ProcessHelper.RunProcess("schtasks",
                    new[] { "/Run", "/S", ca.ServerName, "/TN", taskName() }, 15000));
                // The start counts as failed on a nonzero exit code or on any output line
                // containing ERROR in any case.
                if (exit != 0 || output.Any(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase)))
                {
                    // The message is the first ERROR line, else the first non-blank line, else a
                    // fallback. For example, exit code 1 with empty output gives "Exit code 1".
                    var err = output.FirstOrDefault(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                           ?? output.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? $"Exit code {exit}";
                    AuditService.Log("RunScheduledTask", taskName(), "Server=" + ca.ServerName + "; StartFailed=" + err, false);
                    // -1 is the result code reported for start failures and timeouts.
                    reportResult(ca.ServerName, taskName(), -1, "Failed to start: " + err);
                    return;
                }

                lblTabStatus.Text = "⏳  Running on " + ca.ServerName + "…";
                int lastResult = -1;
                bool finished = false;
                int waited = 0;
                // waited counts seconds in steps of 2, so there are at most 150 polls. The wall
                // time is longer, because each query adds its own duration.
                while (waited < 300)
                {
                    await Task.Delay(2000);
                    waited += 2;
                    var (qExit, qOutput) = await Task.Run(() => ProcessHelper.RunProcess("schtasks",
                        new[] { "/Query", "/S", ca.ServerName, "/TN", taskName(), "/FO", "LIST", "/V" }, 15000));
                    // A failed query is skipped but still counts toward the five-minute limit.
                    if (qExit != 0) continue;

                    // Split(':', 2) keeps everything after the first colon, so "Status: Ready"
                    // yields "Ready". A missing line yields "".
                    var status = qOutput.FirstOrDefault(l => l.StartsWith("Status:", StringComparison.OrdinalIgnoreCase))
                                     ?.Split(':', 2).ElementAtOrDefault(1)?.Trim() ?? "";
                    var result = qOutput.FirstOrDefault(l => l.StartsWith("Last Result:", StringComparison.OrdinalIgnoreCase))
                                     ?.Split(':', 2).ElementAtOrDefault(1)?.Trim() ?? "";
                    // Any status other than Running ends the wait, including an empty status
                    // caused by a missing Status line.
                    if (!string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase))
                    {
                        // If Last Result does not parse as a decimal int, TryParse sets
                        // lastResult to 0, which the audit below then records as success.
                        int.TryParse(result, out lastResult);
                        finished = true;
                        break;
                    }
                }

                // finished is false only when all 300 seconds were used without seeing a
                // non-Running status.
                if (!finished)
                {
                    AuditService.Log("RunScheduledTask", taskName(), "Server=" + ca.ServerName + "; TimedOut", false);
                    reportResult(ca.ServerName, taskName(), -1, "Task did not complete within 5 minutes.");
                    return;
                }

                // The audit records success only for a Last Result of exactly 0.
                AuditService.Log("RunScheduledTask", taskName(), $"Server={ca.ServerName}; Result={lastResult}", lastResult == 0);
                reportResult(ca.ServerName, taskName(), lastResult, null);
            }
            finally
            {
                btnRun.Enabled = true;
                pnlTabStatus.BackColor = savedBack;
                lblTabStatus.ForeColor = savedFore;
                lblTabStatus.Text = savedText;
            }
        }

        // ── One-off Run External Task ────────────────────────────────────────────
        /// <summary>
        /// State of one external-task tab. Fires the task on-demand (schtasks /Run) on this CA or,
        /// when it is also deployed on sibling CAs, on all of them. The task runs under whatever
        /// account it's registered to — nothing is impersonated.
        /// </summary>
        private sealed class OtherTaskTab
        {
            /// <summary>
            /// The null! fields are dereferenced by the handlers without checks, so they must be
            /// assigned before any handler runs.
            /// </summary>
            public MainForm Owner = null!;
            public string DisplayName = "";
            public string TaskName = "";
            public TabControl TabCtrl = null!;
            public TabPage TabPage = null!;
            public Label LblStatus = null!;
            /// <summary>
            /// When this holds more than one CA, OnRunClick offers the all-CAs scope instead of a
            /// plain confirmation.
            /// </summary>
            public List<CaInfo> PresentOn = new();
            public CaInfo Ca = null!;
            public Button BtnRun = null!;
            public bool CanWrite;
            public Button BtnDel = null!;
            public Panel PnlDetails = null!;
            public Panel CapturedPnlDet = null!;
            public bool Fetched;
            /// <summary>
            /// This is called once per target, each time on a pool thread.
            /// </summary>
            public Func<CaInfo, (int, string[])> RunOnTarget = null!;
            public Func<Task> FetchDetailsAsync = null!;

            internal async void OnRunClick(object? sender, EventArgs e)
            {
                bool allCas = false;
                // In the scope dialog, Yes means all CAs, No means this server only, and Cancel
                // aborts.
                if (PresentOn.Count > 1)
                {
                    var servers = string.Join(", ", PresentOn.Select(c => c.ServerName));
                    var answer = AppDialog.Show(Owner,
                        Lang.T("Run \"{0}\" on:\n\n  • This server only ({1})\n  • All CAs that have this task ({2} servers: {3})\n\nClick Yes to run on ALL CAs, or No to run on this server only.\nClick Cancel to abort.",
                               DisplayName, Ca.ServerName, PresentOn.Count, servers),
                        Lang.T("Run Scope"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1, Owner._userSettings.DarkMode);
                    if (answer == DialogResult.Cancel) return;
                    allCas = answer == DialogResult.Yes;
                }
                else if (AppDialog.Show(Owner,
                        Lang.T("Run \"{0}\" on {1} now?\n\nThe task will be triggered immediately using the credentials it is registered to run under. Its scheduled triggers are unchanged.",
                               DisplayName, Ca.ServerName),
                        Lang.T("Run External Task"), MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1, Owner._userSettings.DarkMode) != DialogResult.Yes)
                {
                    return;
                }

                // The all-CAs scope runs on every entry in PresentOn, in list order and one target
                // at a time.
                var targets = allCas ? PresentOn : new List<CaInfo> { Ca };
                var scopeText = allCas ? Lang.T("all {0} CAs", targets.Count) : Ca.ServerName;
                // A null return from VerifyTotp aborts before the button is disabled, so the user
                // can retry immediately.
                if (Owner.VerifyTotp("Run remote task " + TaskName + " on " + scopeText, "RunTask") == null)
                {
                    LblStatus.ForeColor = Color.Red;
                    LblStatus.Text = Lang.T("✗ Verification failed — task not started.");
                    return;
                }

                BtnRun.Enabled = false;
                LblStatus.ForeColor = Color.FromArgb(80, 100, 130);
                LblStatus.Text = Lang.T("Running \"{0}\" on {1}…", DisplayName, scopeText);

                int succeeded = 0;
                var errors = new List<string>();
                foreach (var target in targets)
                {
                    var (exit, output) = await Task.Run(() => RunOnTarget(target));
                    // A target succeeds only when no line contains ERROR and either the exit code
                    // is 0 or a line contains SUCCESS. For example, exit 1 with a SUCCESS line
                    // passes, and exit 0 with an ERROR line fails.
                    var ok = !output.Any(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                             && (exit == 0 || output.Any(l => l.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase)));
                    if (ok)
                    {
                        succeeded++;
                        AuditService.Log("RunOtherTask", TaskName, "Server=" + target.ServerName, true);
                    }
                    else
                    {
                        var err = output.FirstOrDefault(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                               ?? output.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "Unknown error";
                        // The status text cuts each error to 80 characters plus an ellipsis, while
                        // the audit entry below keeps the full line.
                        errors.Add(target.ServerName + ": " + (err.Length > 80 ? err.Substring(0, 80) + "…" : err));
                        AuditService.Log("RunOtherTask", TaskName, "Server=" + target.ServerName + ";Error=" + err, false);
                    }
                }

                // The button comes back only when the user can write, not simply because the run
                // finished.
                BtnRun.Enabled = CanWrite;
                if (errors.Count == 0)
                {
                    LblStatus.ForeColor = Color.FromArgb(30, 130, 60);
                    // With no errors, a succeeded count of 1 means exactly one target, so naming
                    // Ca.ServerName is accurate.
                    LblStatus.Text = succeeded == 1
                        ? Lang.T("✔ \"{0}\" triggered on {1}. Last Run Time updates after the task completes.", DisplayName, Ca.ServerName)
                        : Lang.T("✔ \"{0}\" triggered on {1} server(s). Last Run Time updates after each task completes.", DisplayName, succeeded);
                }
                else
                {
                    LblStatus.ForeColor = Color.Red;
                    LblStatus.Text = Lang.T("✗ {0} error(s): {1}", errors.Count, string.Join("; ", errors));
                    if (succeeded > 0)
                        LblStatus.Text += Lang.T(" ({0} succeeded)", succeeded);
                }

                // The details refresh shows the new Last Run Time. A refresh failure is ignored,
                // so it cannot replace the run status shown above.
                try { await FetchDetailsAsync(); } catch { }
            }

            /// <summary>
            /// This always queries Ca, whatever targets the last run used.
            /// </summary>
            internal (int, string[]) QueryVerbose() =>
                ProcessHelper.RunProcess("schtasks",
                    new[] { "/Query", "/S", Ca.ServerName, "/TN", TaskName, "/FO", "LIST", "/V" }, 15000);

            // Details are fetched once, the first time the tab is shown.
            internal async void OnTabSelected(object? sender, EventArgs e)
            {
                // Fetched is set before the await, so selecting the tab again during a fetch does
                // not start a second one. A failed fetch is also not retried when the tab is
                // reselected.
                if (TabCtrl.SelectedTab != TabPage || Fetched) return;
                Fetched = true;
                await FetchDetailsAsync();
            }
        }
    }
}
