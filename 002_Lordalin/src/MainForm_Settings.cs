/*
 * Drives the database page of the settings tab: it removes the CA sync service and purges synced
 * rows after confirmation (with a PIN check for the purge), enables controls for the chosen
 * database engine, places the right column, copies or opens logged values, and checks whether a
 * service account holds the 'Log on as a service' right. Slow calls run through Task.Run and hand
 * results back to the UI thread with BeginInvoke on the control reached via
 * appSettingsSection.gjy.gcc.fzg. Refreshes asked for before that control has a window handle wait
 * for its HandleCreated event. GrantCheckState, GrantCheck and GrantCheckResult share the last
 * checked account, so a late result for an older account is dropped.
 */
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin;

// ─── Settings tab ─────────────────────────────────────────────────────────

public partial class MainForm
{
    private sealed partial class AppSettingsDatabasePageScope
    {
        // Cached delegates of the background remove and purge work.
        public Action? removeServiceAction;
        public Action? purgeSyncDataAction;

        // Refreshes the CA sync service panel (status, account, logon right).
        internal void RefreshCaSyncServiceStatus() => UpdateCaSyncServiceStatus();

        // Refreshes the sync progress section once the form can take UI work.
        internal void RefreshProgressSection() => UpdateProgressSection();

        /// <summary>
        /// Asks for Yes/No confirmation, then shows a pending status and disables the remove button
        /// before handing the removal to a worker thread. Any answer other than Yes leaves the
        /// panel untouched. Nothing in this method enables the button again.
        /// </summary>
        internal void OnRemoveServiceClick(object? sender, EventArgs e)
        {
            if (AppDialog.Show(appSettingsSection.gjy.gcc.fzg,
                "Stop and uninstall the LordalinCaSync service?\n\n" +
                "Synced certificate data in the Lordalin database will be retained. " +
                "Use Reset DB Sync afterwards to purge it if desired.",
                "Remove CA Sync Service", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, appSettingsSection.gjy.gcc.fzg._userSettings.DarkMode)
                != DialogResult.Yes)
                return;

            lblSvcStatus.Text      = "Stopping and removing service…";
            lblSvcStatus.ForeColor = Color.Gray;
            btnRemoveSvc.Enabled   = false;

            // The delegate is created on the first click and cached in removeServiceAction, so
            // later clicks reuse the same Action instance.
            Task.Run(removeServiceAction ?? (removeServiceAction = RemoveServiceInBackground));
        }

        /// <summary>
        /// Runs off the UI thread. Only a successful removal clears the stored CaSyncServiceOwner
        /// app key; a failure leaves it as it was.
        /// </summary>
        internal void RemoveServiceInBackground()
        {
            var (ok, msg) = CaSyncServiceHelper.RemoveService();
            if (ok) AuditService.SetAppKv("CaSyncServiceOwner", "");
            // BeginInvoke needs a window handle, so without one the outcome is not shown and only
            // the key update above takes effect.
            if (!appSettingsSection.gjy.gcc.fzg.IsHandleCreated) return;
            appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(() =>
            {
                // For example, ok true with message M shows '✔ M' in dark green, and a failure
                // shows '✘ M' in dark red, before the whole panel is refreshed.
                lblSvcStatus.Text      = $"{(ok ? "✔ " : "✘ ")}{msg}";
                lblSvcStatus.ForeColor = ok ? Color.FromArgb(20, 100, 20) : Color.FromArgb(160, 30, 30);
                RefreshCaSyncServiceStatus();
            }));
        }

        /// <summary>
        /// The gates run in order: a notice when there is nothing to purge, then the destructive
        /// confirmation, then the PIN check, and only then the background purge. Every early return
        /// leaves the database untouched.
        /// </summary>
        internal void OnResetDbSyncClick(object? sender, EventArgs e)
        {
            var (total, onCa, missing, bySource) = AuditService.GetCaSyncRowCounts();
            // With a total of 0, only an information box appears and no confirmation or PIN is
            // asked.
            if (total == 0)
            {
                AppDialog.Show(appSettingsSection.gjy.gcc.fzg, "There is no synced CA data to purge.", "Reset DB Sync",
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                    appSettingsSection.gjy.gcc.fzg._userSettings.DarkMode);
                return;
            }

            // Counts use N0 formatting, so 12345 records read as '12,345' under an en-US culture.
            if (AppDialog.Show(appSettingsSection.gjy.gcc.fzg,
                    $"This will permanently delete {total:N0} synced certificate record(s) " +
                    $"({onCa:N0} present on CA, {missing:N0} marked missing) " +
                    $"from the Lordalin database and reset the per-CA sync cursor.\n\n" +
                    $"The CA databases themselves are not touched.\n\nProceed?",
                    "Reset CA DB Sync",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                    appSettingsSection.gjy.gcc.fzg._userSettings.DarkMode)
                != DialogResult.Yes)
                return;

            // The PIN is asked for only when one is configured and the bypass setting is off.
            // Otherwise the purge starts straight after confirmation.
            if (appSettingsSection.gjy.gcc.fzg._settings.HasPin && !appSettingsSection.gjy.gcc.fzg._settings.BypassPinRequirement)
            {
                using var pinDlg = new PinDialog(PinDialogMode.Verify, appSettingsSection.gjy.gcc.fzg._userSettings.DarkMode, false);
                if (pinDlg.ShowDialog(appSettingsSection.gjy.gcc.fzg) != DialogResult.OK)
                {
                    // A cancelled dialog is written to the audit log as a denied reset, and
                    // nothing else happens.
                    AuditService.Log("CaSyncReset", "Lordalin", "PIN dialog cancelled — reset denied", false);
                    return;
                }
                // The reset is allowed when either the entered PIN passes VerifyPin or the dialog
                // reports a valid OTP.
                bool validPin = appSettingsSection.gjy.gcc.fzg._settings.VerifyPin(pinDlg.EnteredPin) || pinDlg.OtpValid;
                if (!validPin)
                {
                    AuditService.Log("CaSyncReset", "Lordalin", "Incorrect PIN — reset denied", false);
                    AppDialog.Show(appSettingsSection.gjy.gcc.fzg, Lang.T("Incorrect PIN. Reset cancelled."), Lang.T("Access Denied"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                        appSettingsSection.gjy.gcc.fzg._userSettings.DarkMode);
                    return;
                }
            }

            // Cached on first use in purgeSyncDataAction, in the same way as removeServiceAction.
            Task.Run(purgeSyncDataAction ?? (purgeSyncDataAction = PurgeSyncDataInBackground));
        }

        /// <summary>
        /// A negative count from PurgeAllCaSyncData means failure. Zero or more is the number of
        /// deleted rows, so 0 shows '✔ Purged 0 synced record(s).'
        /// </summary>
        internal void PurgeSyncDataInBackground()
        {
            long removed = AuditService.PurgeAllCaSyncData();
            appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(() =>
            {
                if (removed < 0)
                {
                    lblSvcStatus.Text      = "✘ Reset failed — see audit log.";
                    lblSvcStatus.ForeColor = Color.FromArgb(160, 30, 30);
                }
                else
                {
                    lblSvcStatus.Text      = $"✔ Purged {removed:N0} synced record(s).";
                    lblSvcStatus.ForeColor = Color.FromArgb(20, 100, 20);
                }
                RefreshCaSyncServiceStatus();
            }));
        }

        /// <summary>
        /// Runs the progress refresh on the UI thread. It is queued at once when the handle exists;
        /// otherwise it is attached to HandleCreated, which stays subscribed and so also fires if
        /// the handle is created again.
        /// </summary>
        internal void QueueDeferredUpdate()
        {
            if (appSettingsSection.gjy.gcc.fzg.IsHandleCreated)
                appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(RefreshProgressSection));
            else
                appSettingsSection.gjy.gcc.fzg.HandleCreated += OnHandleCreatedDeferredUpdate;
        }

        internal void OnHandleCreatedDeferredUpdate(object? sender, EventArgs e) =>
            appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(RefreshProgressSection));

        /// <summary>
        /// Same deferral pattern as QueueDeferredUpdate, but for the service status panel.
        /// </summary>
        internal void QueueSyncPanelUpdate()
        {
            if (appSettingsSection.gjy.gcc.fzg.IsHandleCreated)
                appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(RefreshCaSyncServiceStatus));
            else
                appSettingsSection.gjy.gcc.fzg.HandleCreated += OnHandleCreatedSyncPanelUpdate;
        }

        internal void OnHandleCreatedSyncPanelUpdate(object? sender, EventArgs e) =>
            appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(RefreshCaSyncServiceStatus));

        /// <summary>
        /// Refreshes the service panel only when the database section becomes visible. Any
        /// exception from the refresh is swallowed, so it does not propagate out of the visibility
        /// event.
        /// </summary>
        internal void OnDatabaseVisibilityChanged(object? sender, EventArgs e) { if (appSettingsSection.scDatabase.Visible) { try { RefreshCaSyncServiceStatus(); } catch { } } }

        internal void UpdateEngineControls()
        {
            // Index 0 and any unmatched index, including -1 for no selection, fall back to SQLite.
            var type = appSettingsSection.cmbLiveDbType.SelectedIndex switch { 1 => "SqlServer", 2 => "MySQL", 3 => "PostgreSQL", _ => "SQLite" };
            bool isSQLite = type == "SQLite", isSS = type == "SqlServer";
            int authIdx = appSettingsSection.cmbLiveAuthMode.SelectedIndex;
            // Auth index 1 sets winAuth. Index 2 with a user name ending in '$' (trailing spaces
            // ignored), such as 'svcsync$', sets uidIsGmsa, which disables the password box and
            // its show-password box.
            bool winAuth = authIdx == 1, uidIsGmsa = authIdx == 2 && appSettingsSection.txtLiveUser.Text.TrimEnd().EndsWith("$");

            lblSqlitePath.Enabled = isSQLite; appSettingsSection.gjy.gcc.fzg._txtAuditDbSettings.Enabled = isSQLite;
            appSettingsSection.btnSqliteBrowse.Enabled = isSQLite; lblSqlitePathHint.Enabled = isSQLite;
            pnlLiveDb.Enabled = !isSQLite;

            // The auth selector is enabled only for SqlServer, yet winAuth and uidIsGmsa still
            // follow its current index for every engine.
            appSettingsSection.lblLiveAuthMode.Enabled = isSS; appSettingsSection.cmbLiveAuthMode.Enabled = isSS;
            appSettingsSection.txtLiveUser.Enabled = !winAuth;
            // Disabled credential boxes get a fixed light grey background instead of the system
            // window colour.
            appSettingsSection.txtLiveUser.BackColor = winAuth ? Color.FromArgb(230,230,230) : SystemColors.Window;
            appSettingsSection.txtLivePwd.Enabled = !winAuth && !uidIsGmsa;
            appSettingsSection.txtLivePwd.BackColor = (winAuth || uidIsGmsa) ? Color.FromArgb(230,230,230) : SystemColors.Window;
            appSettingsSection.chkLiveShowPwd.Enabled = !winAuth && !uidIsGmsa;
            appSettingsSection.lblLiveGmsa.Visible = uidIsGmsa;
            appSettingsSection.chkLiveWinAuth.Checked = winAuth;

            // Any engine or auth change clears the previous test result and hides the apply
            // button, so an earlier result is not shown against changed settings.
            appSettingsSection.lblLiveTestResult.Text = ""; appSettingsSection.btnLiveApply.Visible = false;

            // Archive controls are SQLite-only
            bool archiveEnabled = isSQLite;
            lblArchiveSep.Enabled = archiveEnabled;
            appSettingsSection.lblArchiveDays.Enabled = archiveEnabled; appSettingsSection.numArchiveDays.Enabled = archiveEnabled;
            appSettingsSection.lblArchiveDaysUnit.Enabled = archiveEnabled; appSettingsSection.btnArchiveNow.Enabled = archiveEnabled;
            appSettingsSection.lblArchiveType.Enabled = archiveEnabled; appSettingsSection.cmbArchiveType.Enabled = archiveEnabled;
            // The archive DB panel shows only for SQLite with an archive type other than index 0.
            appSettingsSection.pnlArchiveDb.Visible = archiveEnabled && appSettingsSection.cmbArchiveType.SelectedIndex != 0;
        }

        internal void OnEngineSelectionChanged(object? sender, EventArgs e) => UpdateEngineControls();
        internal void OnAuthModeChanged(object? sender, EventArgs e) => UpdateEngineControls();
        /// <summary>
        /// Keeps the controls below the sync panel in step with its height. For example, growing
        /// from 120 to 160 gives a delta of 40, which moves every control whose Top is at or below
        /// archiveStartY down by 40. archiveStartY moves too, so the next resize uses the new
        /// boundary.
        /// </summary>
        internal void OnSyncServicePanelResized(object? sender, EventArgs e)
        {
            int delta = pnlSyncService.Height - prevSyncServiceHeight;
            if (delta == 0) return;
            prevSyncServiceHeight = pnlSyncService.Height;
            int liftAbove = archiveStartY; // only lift controls at/below archive start
            foreach (Control c in appSettingsSection.scDatabase.Controls)
                if (c.Top >= liftAbove) c.Top += delta;
            archiveStartY += delta;
        }

        /// <summary>
        /// Puts the live DB box and the grant controls in a column starting at half the width, but
        /// never left of 440. A width of 1000 gives prefW 500 and boxW max(320, 1000-500-20)=480. A
        /// width of 700 gives prefW 440 and boxW 320, which is wider than the 240 left.
        /// </summary>
        internal void LayoutRightColumn()
        {
            int w = appSettingsSection.scDatabase.ClientSize.Width;
            // Nothing is placed at a zero or negative client width; a later Resize or Layout event
            // repeats the layout.
            if (w <= 0) return;
            int prefW = Math.Max(440, w / 2), rightMargin = 20;
            int boxW = Math.Max(320, w - prefW - rightMargin);
            pnlLiveDb.Location = new Point(prefW, engineRowY); pnlLiveDb.Width = boxW;
            // btnGrantLogonSvc can be null here, so only it is guarded; lblGrantResult is placed
            // 30 px below it regardless.
            if (btnGrantLogonSvc != null) btnGrantLogonSvc.Location = new Point(prefW, chkCaDbSyncY - 2);
            lblGrantResult.Location = new Point(prefW, chkCaDbSyncY + 28); lblGrantResult.Width = Math.Max(320, w - prefW - rightMargin);
        }

        internal void OnDatabaseSectionResized(object? sender, EventArgs e) => LayoutRightColumn();
        internal void OnDatabaseSectionLayout(object? sender, EventArgs e) => LayoutRightColumn();
    }

    /// <summary>
    /// Per-entry data for the copy and open-in-Explorer handlers: valCap is the text that is copied
    /// and pc is the path that is opened.
    /// </summary>
    private sealed class LogValueActions
    {
        public string valCap = null!;
        public string? pc;
        public MainForm.SettingsTabScope context = null!;

        /// <summary>
        /// Any exception from the clipboard copy is swallowed, so the click does nothing visible on
        /// failure.
        /// </summary>
        internal void OnCopyValueClick(object? sender, EventArgs e)
        {
            try
            {
                context.fzg.TryCopyToClipboard(valCap, false);
            }
            catch { }
        }

        internal void OnOpenInExplorerClick(object? sender, EventArgs e)
        {
            try
            {
                // A directory opens directly, an existing file opens its parent folder, and any
                // other value goes to explorer.exe as given. For example, C:\Logs\app.log opens
                // C:\Logs.
                string arg = Directory.Exists(pc) ? pc! : File.Exists(pc) ? Path.GetDirectoryName(pc)! : pc!;
                System.Diagnostics.Process.Start("explorer.exe", arg);
            }
            catch { }
        }
    }

    /// <summary>
    /// Shared state for the logon-right check: the spinner frame index and account, the timer that
    /// animates the label, and _lastGrantCheckedAcct. That field both skips repeat checks and lets
    /// GrantCheckResult ignore results for an account that is no longer current.
    /// </summary>
    private sealed class GrantCheckState
    {
        public int _grantSpinIdx;
        public string _grantSpinAcct     = "";
        public System.Windows.Forms.Timer _grantSpinTimer = null!;
        public string _lastGrantCheckedAcct = "";
        public Panel pnlSyncSeparateCreds = null!;
        public MainForm.AppSettingsDatabasePageScope database = null!;

        internal void OnGrantSpinTick(object? sender, EventArgs e)
        {
            // The modulo wraps the index, so with 4 frames it goes 1, 2, 3, 0, 1 on each tick.
            _grantSpinIdx = (_grantSpinIdx + 1) % _spinFrames.Length;
            database.lblGrantResult.Text =
                $"🔒  Checking 'Log on as a service' for {_grantSpinAcct}{_spinFrames[_grantSpinIdx]}";
        }

        internal void StartGrantSpinner(string acct)
        {
            // Restarting resets the frame to 0 and shows it at once, without waiting for the first
            // tick.
            _grantSpinAcct = acct; _grantSpinIdx = 0;
            database.lblGrantResult.ForeColor = Color.FromArgb(80, 110, 170);
            database.lblGrantResult.Text = $"🔒  Checking 'Log on as a service' for {acct}{_spinFrames[0]}";
            _grantSpinTimer.Start();
        }

        internal void StopGrantSpinner() => _grantSpinTimer.Stop();

        /// <summary>
        /// Takes the live DB user when the same-account box is checked, otherwise the separate sync
        /// account. If that text box is blank, it falls back to the matching stored app key and
        /// ignores read errors.
        /// </summary>
        internal void CheckLogonAsServiceRight()
        {
            var    useDbCreds  = database.chkSyncSameAcct.Checked;
            string acct = useDbCreds ? database.appSettingsSection.txtLiveUser.Text.Trim() : database.appSettingsSection.txtSyncAccount.Text.Trim();

            if (string.IsNullOrEmpty(acct))
            {
                try
                {
                    acct = (useDbCreds
                        ? AuditService.GetAppKv("AuditLiveDbUser",   "") ?? ""
                        : AuditService.GetAppKv("CaDbSyncAccount",   "") ?? "").Trim();
                }
                catch { }
            }

            // With no account at all, the spinner stops, the grant button is disabled and the last
            // checked account is cleared, so the next non-empty entry is checked again.
            if (string.IsNullOrEmpty(acct))
            {
                StopGrantSpinner();
                database.btnGrantLogonSvc.Enabled = false;
                database.lblGrantResult.Text      = "Enter a service account first.";
                database.lblGrantResult.ForeColor = Color.FromArgb(80, 80, 110);
                _lastGrantCheckedAcct     = "";
                return;
            }

            // Skip re-running secedit if account hasn't changed
            if (string.Equals(acct, _lastGrantCheckedAcct, StringComparison.OrdinalIgnoreCase)) return;
            // Recorded before the worker starts. If another account is typed meanwhile, it
            // replaces this value and the older result is discarded in GrantCheckResult.Apply.
            _lastGrantCheckedAcct = acct;

            database.btnGrantLogonSvc.Enabled = false;
            StartGrantSpinner(acct);

            // Each check gets its own GrantCheck holding the account it started for, so the result
            // can be matched to it later.
            var check = new GrantCheck { acct = acct, owner = this };
            Task.Run(new Action(check.Run));
        }

        internal void OnSameAccountChanged(object? sender, EventArgs e)
        {
            // The separate credentials panel is editable only while the same-account box is
            // unchecked.
            pnlSyncSeparateCreds.Enabled = !database.chkSyncSameAcct.Checked;
            CheckLogonAsServiceRight();
        }

        /// <summary>
        /// Only the field that currently supplies the account triggers a recheck; edits to the
        /// other field are ignored.
        /// </summary>
        internal void OnSyncAccountChanged(object? sender, EventArgs e) { if (!database.chkSyncSameAcct.Checked) CheckLogonAsServiceRight(); }
        internal void OnLiveUserChanged(object? sender, EventArgs e) { if (database.chkSyncSameAcct.Checked)  CheckLogonAsServiceRight(); }
        /// <summary>
        /// Defers the check until the form has a handle, using the same pattern as
        /// QueueDeferredUpdate.
        /// </summary>
        internal void QueueGrantCheck() { if (database.appSettingsSection.gjy.gcc.fzg.IsHandleCreated) database.appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(CheckLogonAsServiceRight)); else database.appSettingsSection.gjy.gcc.fzg.HandleCreated += OnHandleCreatedGrantCheck; }
        internal void OnHandleCreatedGrantCheck(object? sender, EventArgs e) => database.appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(CheckLogonAsServiceRight));
    }

    private sealed class GrantCheck
    {
        public string acct = null!;
        public GrantCheckState owner = null!;

        /// <summary>
        /// Runs on a worker thread. Without a window handle, the result is dropped and the spinner
        /// keeps running.
        /// </summary>
        internal void Run()
        {
            var (granted, _) = CaSyncServiceHelper.HasLogonAsServiceRight(acct);
            if (!owner.database.appSettingsSection.gjy.gcc.fzg.IsHandleCreated) return;
            var result = new GrantCheckResult { granted = granted, check = this };
            owner.database.appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(result.Apply));
        }
    }

    private sealed class GrantCheckResult
    {
        public bool granted;
        public GrantCheck check = null!;

        internal void Apply()
        {
            // The case-insensitive match mirrors the skip in CheckLogonAsServiceRight, so a result
            // for an account that is no longer current is ignored and its spinner is left to the
            // newer check.
            if (!string.Equals(check.acct, check.owner._lastGrantCheckedAcct, StringComparison.OrdinalIgnoreCase)) return;
            check.owner.StopGrantSpinner();
            // A granted right leaves the grant button disabled with a success message. Otherwise
            // the button is enabled and the label is cleared.
            if (granted)
            {
                check.owner.database.btnGrantLogonSvc.Enabled = false;
                check.owner.database.lblGrantResult.Text      = $"✔ {check.acct} already has 'Log on as a service'.";
                check.owner.database.lblGrantResult.ForeColor = Color.FromArgb(20, 100, 20);
            }
            else
            {
                check.owner.database.btnGrantLogonSvc.Enabled = true;
                check.owner.database.lblGrantResult.Text      = "";
                check.owner.database.lblGrantResult.ForeColor = Color.FromArgb(80, 80, 110);
            }
        }
    }

    private sealed partial class LogonRightGrantScope
    {
        /// <summary>
        /// Holds the account and database page for the grant action, plus an optional delegate in
        /// showGrantedAction.
        /// </summary>
        public string acct = null!;
        public MainForm.AppSettingsDatabasePageScope databasePage = null!;
        public Action? showGrantedAction;
    }
}
