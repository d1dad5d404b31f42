/*
 * Holds shared state for one assessment run. Worker threads add completed units with
 * AdvanceProgress, which increments workDone atomically and sets the progress bar on the UI
 * thread. A WinForms timer runs OnHeartbeatTick, which reads the counter, reports progress and the
 * last check, and treats the run as stalled after more than 3 seconds without progress. When
 * stalled, it names the servers that have been silent longest. Clearing progressUpdateEnabled
 * makes the next tick stop the timer and show completion. The rest sets GPO scan status text,
 * loads CA health data and tests survey answers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed partial class AssessmentProgressState
        {
            public MainForm owner;

            public Dictionary<string, string> surveyAnswersSnap;

            /// <summary>
            /// Updated with Interlocked and read with Volatile. It can exceed totalWork, so every
            /// display clamps it.
            /// </summary>
            public int workDone;

            public int totalWork;

            public System.Windows.Forms.Timer heartbeatTimer;

            public bool progressUpdateEnabled;

            public DateTime scanStartTime;

            public string lastCheckName;

            /// <summary>
            /// The last counter value seen by a tick and when it last rose. Together they drive
            /// stall detection.
            /// </summary>
            public int _hbLastDone;

            public DateTime _hbLastAdvance;

            /// <summary>
            /// Last activity time per server. serverLastPhase optionally adds the phase name shown
            /// in the stall message.
            /// </summary>
            public ConcurrentDictionary<string, DateTime> serverLastSeen;

            public ConcurrentDictionary<string, string> serverLastPhase;

            public string currentAnalysisPhase = "";

            internal List<CaHealthData> LoadCaHealth()
            {
                return HealthService.GetCAHealthData(this.owner._caList);
            }

            internal bool IsAnswered((string PropertyName, string Checked, string QuestionText, string Section, string Tag, string Details, string Management, (bool IsCompliance, bool IsRule, string LinkLabel, string[] CaControlMaturity)) q)
            {
                // A question counts as answered only when its property has a non-empty snapshot
                // value.
                return surveyAnswersSnap.TryGetValue(q.PropertyName, out var sync) && !string.IsNullOrEmpty(sync);
            }

            internal void AdvanceProgress(int units = 1)
            {
                // Interlocked.Add returns the new total, which is clamped before display. For
                // example, with a total of 50, done 48 and units 5, the bar shows 50. Invoke
                // blocks the worker until the UI has applied the value.
                int count1 = Interlocked.Add(ref this.workDone, units);
                int num = Math.Min(count1, this.totalWork);
                if (this.owner.InvokeRequired)
                    this.owner.Invoke(() => this.owner._assessmentProgressBar.Value = num);
                else
                    this.owner._assessmentProgressBar.Value = num;
            }

            internal void OnHeartbeatTick(object a, EventArgs b)
            {
                // Completion path: stops the timer, fills the bar to its Maximum and shows
                // "Complete ✔".
                if (!this.progressUpdateEnabled)
                {
                    this.heartbeatTimer.Stop();
                    this.owner._assessmentProgressBar.Value = this.owner._assessmentProgressBar.Maximum;
                    this.owner._statusLabel.Text = "Assessment complete.";
                    this.owner._lblAssessSpinner.Text = "Complete ✔";
                    return;
                }
                int count = Volatile.Read(ref this.workDone);
                int num = Math.Min(count, this.totalWork);
                int now = (int)(DateTime.Now - this.scanStartTime).TotalSeconds;
                string label = this.lastCheckName;
                if (count > this._hbLastDone)
                {
                    this._hbLastDone = count;
                    this._hbLastAdvance = DateTime.Now;
                }
                // Stalled means work remains and the counter has not risen for over 3 s. For
                // example, a count stuck at 10 since 12:00:00 is stalled at a 12:00:04 tick.
                bool stalled = count < this.totalWork && (DateTime.Now - this._hbLastAdvance).TotalSeconds > 3.0;
                this.owner._assessmentProgressBar.Value = num;
                if (stalled)
                {
                    var now2 = DateTime.Now;
                    // Lists servers silent for over 3 s, such as "ca01 (7s [templates])".
                    var waiting = this.serverLastSeen
                        .Where(kv => (now2 - kv.Value).TotalSeconds > 3)
                        .Select(kv => $"{kv.Key} ({(int)(now2 - kv.Value).TotalSeconds}s"
                                    + (this.serverLastPhase.TryGetValue(kv.Key, out var ph) ? $" [{ph}]" : "") + ")")
                        .ToList();
                    string who = waiting.Count > 0
                        ? string.Join(", ", waiting)
                        : (this.currentAnalysisPhase.Length > 0 ? this.currentAnalysisPhase : "unknown");
                    this.owner._statusLabel.Text =
                        $"Assessment running — {count} / {this.totalWork} — waiting on: {who} ({now}s elapsed)";
                    // The overview label shows the waiting target only when no specific server is
                    // listed.
                    if (waiting.Count == 0)
                        this.owner._lblOvStatus.Text = $"Waiting on: {who} ({now}s)…";
                }
                else
                {
                    this.owner._statusLabel.Text = string.IsNullOrEmpty(label)
                        ? $"Assessment running — {count} / {this.totalWork} checks… ({now}s)"
                        : $"Assessment running — {count} / {this.totalWork} — last: {label} ({now}s)";
                    // The phase is echoed to the overview label except during "server scans".
                    if (this.currentAnalysisPhase != "server scans" && !string.IsNullOrEmpty(this.currentAnalysisPhase))
                        this.owner._lblOvStatus.Text = this.currentAnalysisPhase + "…";
                }
            }

            internal void ShowGpoProgress()
            {
                this.owner._lblGpoStatus.Visible = true;
                this.owner._pbGpoProgress.Style = ProgressBarStyle.Marquee;
                this.owner._pbGpoProgress.Visible = true;
            }

            internal void SetGpoQueryingStatus()
            {
                this.owner._lblGpoStatus.Text = "GPO scan: querying Active Directory…";
            }

            internal void SetGpoTimedOutStatus()
            {
                this.owner._lblGpoStatus.Text = "GPO scan: AD query timed out — no cache available, skipping.";
            }

            internal void SetGpoSyncingStatus()
            {
                this.owner._lblGpoStatus.Text = "GPO scan: syncing SYSVOL to local cache…";
            }

            internal void UpdateProgressMaximum()
            {
                // Should run once totalWork is final, because the clamped values written to the
                // bar assume Maximum equals totalWork.
                this.owner._assessmentProgressBar.Maximum = Volatile.Read(ref this.totalWork);
            }
        }
    }
}
