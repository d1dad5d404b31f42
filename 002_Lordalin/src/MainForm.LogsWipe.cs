using System;
using Lordalin.Services;
using Lordalin.Helpers;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ══════════════════════════════════════════════════════════════════════
        //  LOGS TAB
        // ══════════════════════════════════════════════════════════════════════

        #region Logs Tab

        // ── Log scan state ──────
        private volatile bool  _logSyncBusy;
        // Persistent stop signal for the log reader.  Set only by:
        //   • StopLogSyncAndWipe()  (user clicks Wipe DB)
        //   • Main-window close handler in MainForm.cs
        // DO NOT expose a button that sets this true — reader-pause is automatic.
        private volatile bool  _logSyncStop;
        // Serialize log-magic run requests so timer/roundup/manual triggers cannot
        // overlap full Read Log passes and hammer CAs concurrently.
        private volatile bool  _logMagicRunQueued;

        // Clears all certificate tables + per-CA HWMs (Windows event logs not touched).
        // Called by the "Wipe Log Database…" button in UserSettings → Logs tab.
        void StopLogSyncAndWipe()
        {
            // Stops scheduled log-magic runs while leaving any queued user run intact.
            _logMagicEnabledSnapshot = false; // keep _logMagicRunQueued as-is so a user-initiated run can still proceed
            // The stop flag stays set after the wipe; only the named callers set it.
            _logSyncStop = true;
            _hasPendingLogSyncRequest = false;
            // Zero is passed as the argument; the returned count feeds the task state display.
            var found = _logMagicSync?.CancelAllCaTasks(0) ?? 0;
            SetLogCaTasksState(0, found);
            Database.ClearAllCertificateTablesAndHwm();
            // The label may already be disposed during shutdown, so failures are swallowed.
            try { _lblLogsSyncStatus.Text = Lang.T("Certificate tables and CA read tracking cleared."); } catch { }
            var t = _logSyncRunTask;
            // A still-running pass is not awaited; its completion later updates the label on the
            // UI thread.
            if (t != null && !t.IsCompleted)
                _ = t.ContinueWith(
                    _ => BeginInvoke(() => { try { _lblLogsSyncStatus.Text = Lang.T("Certificate tables and CA read tracking cleared.  (Previous run stopped.)"); } catch { } }),
                    System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
                    System.Threading.Tasks.TaskScheduler.Default);
        }

        void BtnWipeLogDatabase_Click(object? sender, EventArgs e)
        {
            var r = MessageBox.Show(
                Lang.T("This will erase all local copies of certificates from:\n\n" +
                "  •  Live CA Details\n" +
                "  •  Lordalin DB  (certificates and CA read log)\n" +
                "  •  All CA Sync DB  (CertificateRecords, certlog_records, ca_sync_entries)\n\n" +
                "Windows Event Logs are not affected.\n" +
                "Use Check for Missing from Event Logs to rebuild from Event Logs.\n\n" +
                "Disabling CA Sync via this button will not delete the scheduled task or data file."),
                Lang.T("Wipe Log Database"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (r != DialogResult.OK) return;

            // Flag is raised around the wipe and setting changes so other handlers can tell a wipe
            // is in progress.
            _wipingLogDatabase = true;
            StopLogSyncAndWipe();

            // Disable CA Sync: turn off every setting that would cause a re-sync.
            // The checkboxes live in the Live CA Details tab and are read directly from widgets.
            if (_chkLiveCaEnableEventLog.Checked || _chkLiveCaEnableCaDb.Checked)
            {
                // Both checkboxes are cleared before saving so the saved settings and the
                // reconfigured tasks see CA Sync off.
                _chkLiveCaEnableEventLog.Checked = false;
                _chkLiveCaEnableCaDb.Checked     = false;
                // Pending saves and sync requests are dropped so a deferred handler cannot
                // re-enable sync.
                _hasPendingLiveCaSave   = false;
                _hasPendingLogSyncRequest = false;
                SaveLogsTabSettings();
                ApplyConfiguredCaSyncTasks();
                // Worker tasks and timer are stopped after the settings are applied.
                LogMagicWorker.CancelAllCaTasks(0);
                LogMagicWorker.StopTimer();
            }

            RefreshSyncStatus();
            // Cleared before grid refreshes, so those reloads run as normal.
            _wipingLogDatabase = false;

            // Refresh every grid that might still show rows from the deleted databases.
            try { DisplayCertificatesFromDb(); }   catch { }   // Live CA Details tab
            try { LoadLordalinDb(); }               catch { }   // Lordalin DB tab
            try { RefreshCaSyncDbTab(); }          catch { }   // CA Sync DB tab
            try
            {
                // A pass already in progress is not interrupted; the message says it ends after
                // the current pass.
                _lblLogsSyncStatus.Text = _logSyncBusy
                    ? Lang.T("Log database wiped.  CA Sync disabled.  Scan is stopping after current pass.")
                    : Lang.T("Log database wiped.  CA Sync disabled.");
            }
            catch { }
        }

        void BtnDhProposalCertThumbprint_Click(object? sender, EventArgs e)
        {
                // Hard guard: bail out when the current thread's stack is too small.
                if (!CodeReviewStackProbe.EnsureMinStackBytesAndLog(
                        Lordalin.CodeReviewStackProbe.MinLogsTabTcpProbeStackBytes,
                        "BtnDhProposalCertThumbprint_Click"))
                    return;

                // The dialog receives the current in-memory certificate list and runs modally over
                // this form.
                var f = new DhProposalCertThumbprintForm(_allCertificates);
                f.ShowDialog(this);
        }

        #endregion
    }
}
