/*
 * Runs the database page of the settings form. It flags a changed live-database type, rebuilds the
 * per-CA sync progress rows, and keeps the sync service's buttons and status text matched to the
 * service control manager and to the stored owner machine. A WinForms timer rebuilds the progress
 * rows and re-reads the service state on each tick. The timer starts after the form is shown or
 * when the page becomes visible, and it stops when the page hides. Granting and checking the logon
 * right, installing, starting and stopping all run on Task.Run, and the start and stop workers
 * marshal their results back with BeginInvoke. The fields _logonCheckedAccount,
 * _logonAsServiceGranted and _recheckInFlight carry the logon-right check result from one call of
 * UpdateCaSyncServiceStatus to the next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lordalin;

public partial class MainForm
{
    private sealed partial class AppSettingsDatabasePageScope
    {
        public Label lblDbMigrateWarn;
        /// <summary>
        /// Baseline index of the live DB type combo; UpdateDbMigrateWarning shows the warning
        /// whenever the current selection differs from it.
        /// </summary>
        public int _originalDbTypeIdx;
        public Label lblGrantResult;
        public CheckBox chkSyncSameAcct;
        public Button btnGrantLogonSvc;
        public Label lblProgressOverall;
        public Label lblProgressHeader;
        public Panel pnlProgressRows;
        public Panel pnlSyncService;
        public System.Windows.Forms.Timer progressTimer;
        /// <summary>
        /// Account the last logon-right check applied to. _logonAsServiceGranted counts only while
        /// this equals the preferred account, compared case-insensitively. StartLogonAsServiceCheck
        /// resets it to empty when no account is configured.
        /// </summary>
        public string _logonCheckedAccount;
        public bool _logonAsServiceGranted;
        public Button btnEnableSvc;
        public Button btnRemoveSvc;
        public Button btnResetSync;
        public Button btnStopSvc;
        public Label lblSvcStatus;
        /// <summary>
        /// Set by StartLogonAsServiceCheck before it queues a check; while it is true, further
        /// check requests return early.
        /// </summary>
        public bool _recheckInFlight;
        public Label lblSqlitePath;
        public Label lblSqlitePathHint;
        public Panel pnlLiveDb;
        public Label lblArchiveSep;
        public int prevSyncServiceHeight;
        public int archiveStartY;
        public int engineRowY;
        public int chkCaDbSyncY;
        public AppSettingsSectionScope appSettingsSection;

        /// <summary>
        /// Owning form, reached through the section scope's member chain; every dialog, BeginInvoke
        /// and settings read on this page goes through it.
        /// </summary>
        private MainForm HostForm => appSettingsSection.gjy.gcc.fzg;

        // ── Helper: warn when DB TYPE is changed after migration (stored values use old type) ──
        internal void UpdateDbMigrateWarning()
        {
            // Example: with the baseline at 0, picking index 2 shows the warning, and picking 0
            // again hides it.
            lblDbMigrateWarn!.Visible = appSettingsSection.cmbLiveDbType!.SelectedIndex != _originalDbTypeIdx;
        }

        internal void CmbLiveDbType_DbSy(object? sender, EventArgs e)
        {
            UpdateDbMigrateWarning();
        }

        // ── Grant "Log on as a service" right ─────────────────────────
        internal void BtnGrantLogonSvc_Click(object? sender, EventArgs e)
        {
            var grant = new LogonRightGrantScope();
            grant.databasePage = this;
            // Uses the live DB user when the shared-account box is ticked, otherwise the separate
            // sync account. Trimming makes a whitespace-only entry count as empty.
            grant.acct = (chkSyncSameAcct!.Checked ? appSettingsSection.txtLiveUser!.Text : appSettingsSection.txtSyncAccount!.Text).Trim();
            if (string.IsNullOrEmpty(grant.acct))
            {
                lblGrantResult!.Text      = "Enter an account name first.";
                lblGrantResult!.ForeColor = Color.FromArgb(160, 80, 0);
                return;
            }
            lblGrantResult!.Text      = "Granting...";
            lblGrantResult!.ForeColor = Color.Gray;
            // The grant runs off the UI thread, and the grant scope reports its own result through
            // its databasePage back-reference.
            System.Threading.Tasks.Task.Run(grant.GrantLogonRight);
        }

        /// <summary>
        /// The leading check mark is what PnlAuditService_Enter_DbSy tests with StartsWith, so
        /// changing this text changes when that handler rechecks.
        /// </summary>
        internal void ShowLogonAlreadyGranted()
        {
            lblGrantResult!.Text      = "✔ Already granted.";
            lblGrantResult!.ForeColor = Color.FromArgb(20, 100, 20);
        }

        // ── Per-CA progress section ───────────────────────────────────────────
        /// <summary>
        /// Repositions the overall-percentage label so it sits to the right of the "Sync Progress"
        /// header, and caps its width so the long status text wraps inside the card rather than
        /// bleeding off the right edge. Called whenever the CA Sync Service section is laid out.
        /// </summary>
        internal void LayoutProgressHeader()
        {
            lblProgressOverall!.Left = lblProgressHeader!.Right + 14;
            // Example: 790 - 62 gives a card width of 728. If the header's Right is 300, the
            // label's Left becomes 314 and its width cap 414. The cap never drops below 200, and a
            // zero MaximumSize height lets wrapped text grow downward.
            int cardW = 790 - 62;
            int width = Math.Max(200, cardW - lblProgressOverall.Left);
            lblProgressOverall.MaximumSize = new Size(width, 0);
        }

        internal void PnlSyncService_Layout(object? sender, EventArgs e)
        {
            LayoutProgressHeader();
        }

        internal void UpdateProgressSection()
        {
            // Layout is suspended while rows are replaced. The loop walks backwards because
            // disposing a control also removes it from the panel, which shifts later indices.
            pnlProgressRows!.SuspendLayout();
            for (int i = pnlProgressRows!.Controls.Count - 1; i >= 0; i--)
            {
                var old = pnlProgressRows.Controls[i];
                // Each row label was built with its own Font, so that font is disposed along with
                // the label; progress bars carry no custom font.
                var oldFont = old is Label ? old.Font : null;
                old.Dispose();
                oldFont?.Dispose();
            }
            pnlProgressRows!.Controls.Clear();

            var progress = Services.AuditService.GetCaSyncProgress();

            // No per-CA rows yet: the overall label explains the service state instead, and the
            // panel shrinks to a single 22 px row.
            if (progress.PerCa.Count == 0)
            {
                bool svcInstalled = Services.CaSyncServiceHelper.IsInstalled();
                var  svcStatus    = Services.CaSyncServiceHelper.GetStatus();
                bool svcRunning   = svcStatus == System.ServiceProcess.ServiceControllerStatus.Running
                                 || svcStatus == System.ServiceProcess.ServiceControllerStatus.StartPending;
                // Give the user something actionable while the service spins up or hasn't been
                // installed yet — instead of a blank "collecting data" line that looks stuck.
                lblProgressOverall!.Text = !svcInstalled
                    ? "LordalinCaSync service is not installed — click Enable Service above."
                    : svcRunning
                        ? "LordalinCaSync service is running — first per-CA progress row appears within ~15 s."
                        : "LordalinCaSync service is installed but stopped — click Start Service above.";
                lblProgressOverall.ForeColor = Color.FromArgb(130, 130, 150);
                pnlProgressRows!.Height = 22;
            }
            else
            {
                lblProgressOverall!.ForeColor = Color.FromArgb(20, 90, 160);
                // OverallPct and both totals come from the service as they are. While TotalCaMax
                // is 0, only the synced count is shown, because there is no total to divide by.
                lblProgressOverall.Text = progress.TotalCaMax > 0
                    ? $"Overall:  {progress.OverallPct:F1}%  ({progress.TotalSynced:N0} of ~{progress.TotalCaMax:N0})"
                    : $"Overall:  {progress.TotalSynced:N0} row(s) synced · CA max pending first probe";

                // Each CA takes a 22 px row, so three CAs end with y = 66.
                int y = 0;
                foreach (var row in progress.PerCa)
                {
                    // "Probed" = CA's true MAX is known — either a real actual-rows count, an HWM,
                    // synced rows or a max request id. A row that has never been probed still
                    // shows an explicit placeholder instead of being silently skipped.
                    bool probed = row.CaMaxRequestId > 0 || row.SyncedRows > 0
                                  || row.HighWaterMark > 0 || row.CaActualRows > 0;
                    var lbl = new Label
                    {
                        Text      = row.SourceCa,
                        AutoSize  = false,
                        Size      = new Size(200, 20),
                        Location  = new Point(0, y),
                        Font      = new Font("Segoe UI", 8.5f),
                        ForeColor = Color.FromArgb(40, 60, 100),
                        TextAlign = ContentAlignment.MiddleLeft,
                        AutoEllipsis = true
                    };

                    if (probed)
                    {
                        // Prefer the real CA total (CaActualRows) over HWM as the denominator;
                        // fall back to HWM only for a CA that has never been probed.
                        long denominator = row.CaActualRows > 0 ? row.CaActualRows : row.HighWaterMark;
                        double caPct = denominator > 0 ? Math.Min(100.0, 100.0 * row.SyncedRows / denominator) : -1;
                        var bar = new ProgressBar
                        {
                            Location = new Point(206, y + 2),
                            Size     = new Size(200, 14),
                            Minimum  = 0,
                            Maximum  = 100,
                            Value    = caPct < 0 ? 0 : (int)Math.Round(caPct),
                            Style    = ProgressBarStyle.Continuous
                        };
                        string basis = row.CaActualRows > 0 ? "actual" : "hwm";
                        string pctStr = caPct < 0
                            ? $"probing… · phase={row.Phase}"
                            : $"{caPct:F1}%  ·  {row.SyncedRows:N0} / {denominator:N0} ({basis})  ·  phase={row.Phase}";
                        var pctLbl = new Label
                        {
                            Text      = pctStr,
                            AutoSize  = false,
                            Size      = new Size(320, 20),
                            Location  = new Point(412, y),
                            Font      = new Font("Segoe UI", 8.0f),
                            ForeColor = Color.FromArgb(80, 80, 110),
                            TextAlign = ContentAlignment.MiddleLeft,
                            AutoEllipsis = true
                        };
                        pnlProgressRows!.Controls.AddRange(new Control[] { lbl, bar, pctLbl });
                    }
                    else
                    {
                        // Unprobed rows still get a row, with the CA name and an italic
                        // placeholder where the bar and percentage would go.
                        var naLbl = new Label
                        {
                            Text      = "not a CA host or never probed — sync skipped",
                            AutoSize  = false,
                            Size      = new Size(520, 20),
                            Location  = new Point(206, y),
                            Font      = new Font("Segoe UI", 8.0f, FontStyle.Italic),
                            ForeColor = Color.FromArgb(130, 130, 150),
                            TextAlign = ContentAlignment.MiddleLeft,
                            AutoEllipsis = true
                        };
                        pnlProgressRows!.Controls.AddRange(new Control[] { lbl, naLbl });
                    }

                    y += 22;
                }
                // With three rows the panel becomes 66 + 2 = 68. The minimum of 22 keeps one empty
                // row's height.
                pnlProgressRows!.Height = Math.Max(22, y + 2);
            }

            // Layout resumes only after every row is added. The section height is then rebuilt
            // from the panel height; with 68 it comes to 20 + 10 + 76 + 8 + 68 + 6 = 188.
            pnlProgressRows!.ResumeLayout(true);

            // Resize the sync section to fit rows (header row=20, gap=10, pnlProgressRows)
            pnlSyncService!.Height = 20 + 10 + 76 + 8 + pnlProgressRows!.Height + 6;
        }

        /// <summary>
        /// Each refresh sits in its own try, so an exception in one still lets the other run.
        /// Errors are swallowed, so the timer keeps ticking and the next tick tries again.
        /// </summary>
        internal void ProgressTimer_Tick(object? sender, EventArgs e)
        {
            // Only update when Database tab is visible.
            if (appSettingsSection.scDatabase!.Visible)
            {
                try { UpdateProgressSection(); } catch { }
                // Reconcile Remove/Enable Service against the actual SCM state — also picks up
                // service installs/removals that didn't go through this form.
                try { UpdateCaSyncServiceStatus(); } catch { }
            }
            else
            {
                // A hidden tab stops the timer; ScDatabase_VisibleChanged starts it again when the
                // tab returns.
                progressTimer!.Stop();
            }
        }

        /// <summary>
        /// Shown handler. It only queues the work, so population happens after the handler returns
        /// rather than inside it.
        /// </summary>
        internal void FormMain_Shown(object? sender, EventArgs e)
        {
            // Form is fully drawn — BeginInvoke a full section-relayout then populate progress.
            HostForm.BeginInvoke(new Action(PopulateProgressAfterShown));
        }

        internal void PopulateProgressAfterShown()
        {
            // Failures are ignored here as in the timer tick; the timer picks up whatever this
            // first pass could not fill.
            try { UpdateProgressSection(); } catch { }
            try { UpdateCaSyncServiceStatus(); } catch { }

            // Start timer AFTER first populate so interval doesn't overlap
            if (appSettingsSection.scDatabase!.Visible)
                progressTimer!.Start();
        }

        /// <summary>
        /// Starting an already-enabled WinForms timer, or stopping a disabled one, changes nothing,
        /// so repeated visibility events do no harm.
        /// </summary>
        internal void ScDatabase_VisibleChanged(object? sender, EventArgs e)
        {
            if (appSettingsSection.scDatabase!.Visible)
            {
                // Tab became visible — populate immediately so the user never sees blank stats
                try { UpdateProgressSection(); }    catch { }
                try { UpdateCaSyncServiceStatus(); } catch { }
                progressTimer!.Start();
            }
            else
                progressTimer!.Stop();
        }

        /// <summary>
        /// Returns the first non-empty trimmed value. With the shared-account box ticked the order
        /// is: the live user field, the stored key "Live_&lt;type&gt;_User" (for example
        /// "Live_SqlServer_User", with the type defaulting to SQLite), the stored AuditLiveDbUser
        /// key, then the settings field. Without it the order is the sync account field, then the
        /// stored CaDbSyncAccount. Any exception yields "", which every caller treats as no
        /// account.
        /// </summary>
        internal string GetPreferredServiceAccount()
        {
            try
            {
                if (chkSyncSameAcct != null && chkSyncSameAcct.Checked)
                {
                    var fromField = appSettingsSection.txtLiveUser?.Text?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(fromField)) return fromField;
                    var dbType    = HostForm._settings.AuditLiveDbType ?? "SQLite";
                    var forType   = Services.AuditService.GetAppKv("Live_" + dbType + "_User", "").Trim();
                    if (!string.IsNullOrEmpty(forType)) return forType;
                    var global    = Services.AuditService.GetAppKv("AuditLiveDbUser", "").Trim();
                    if (!string.IsNullOrEmpty(global))  return global;
                    return (HostForm._settings.AuditLiveDbUser ?? "").Trim();
                }
                var field = appSettingsSection.txtSyncAccount?.Text?.Trim() ?? "";
                if (!string.IsNullOrEmpty(field)) return field;
                return Services.AuditService.GetAppKv("CaDbSyncAccount", "").Trim();
            }
            catch { return ""; }
        }

        internal void UpdateCaSyncServiceStatus()
        {
            // External means a non-empty type other than SQLite, compared case-insensitively. An
            // empty type counts as not external, and the whole sync panel is then disabled.
            bool isExternal = !string.IsNullOrEmpty(HostForm._settings.AuditLiveDbType) &&
                              !HostForm._settings.AuditLiveDbType.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            pnlSyncService!.Enabled = isExternal;
            bool installed  = Services.CaSyncServiceHelper.IsInstalled();
            var  svcStatus  = Services.CaSyncServiceHelper.GetStatus();
            bool running    = svcStatus == System.ServiceProcess.ServiceControllerStatus.Running ||
                              svcStatus == System.ServiceProcess.ServiceControllerStatus.StartPending;
            string acct     = GetPreferredServiceAccount();
            bool checkedForAcct = !string.IsNullOrEmpty(acct) &&
                                  string.Equals(_logonCheckedAccount, acct, StringComparison.OrdinalIgnoreCase);
            // A stored positive result only counts if the check was made for exactly this account,
            // so typing a different account name drops the granted state.
            bool granted    = _logonAsServiceGranted && checkedForAcct;

            // Only one Lordalin installation may manage the service at a time.
            string owner          = Services.AuditService.GetAppKv("CaSyncServiceOwner", "");
            string machine        = Environment.MachineName;
            // An empty owner means no machine has claimed the service. An owner equal to this
            // machine name, ignoring case, keeps control here.
            bool   ownedElsewhere = !string.IsNullOrEmpty(owner) &&
                                    !owner.Equals(machine, StringComparison.OrdinalIgnoreCase);

            // Enable and Remove swap places on the installed flag, so exactly one is visible.
            // Enable also needs an external DB, an account and no foreign owner.
            btnEnableSvc!.Enabled = isExternal && !installed && !string.IsNullOrEmpty(acct) && !ownedElsewhere;
            btnEnableSvc!.Visible = !installed;
            btnRemoveSvc!.Enabled = isExternal && installed && !ownedElsewhere;
            btnRemoveSvc!.Visible = installed;

            // Reset is allowed only while the service is not installed.
            btnResetSync!.Enabled              = isExternal && !installed;

            btnStopSvc!.Enabled = installed;
            btnStopSvc!.Visible = installed;
            // StartPending counts as running, so the button offers Stop while the service is still
            // coming up.
            if (running)
            {
                btnStopSvc!.Text      = "  ⏸  Stop Service";
                btnStopSvc!.BackColor = Color.FromArgb(180, 120, 40);
            }
            else
            {
                btnStopSvc!.Text      = "  ▶  Start Service";
                btnStopSvc!.BackColor = Color.FromArgb(40, 120, 70);
            }

            // The first matching case wins. For example, SQLite overrides a foreign owner, and an
            // installed, running service reports its account even before any logon-right check has
            // finished.
            if (!isExternal)
                lblSvcStatus!.Text = "CA Sync Service requires an external database (SqlServer / MySQL / PostgreSQL). Switch from SQLite to enable sync.";
            else if (ownedElsewhere)
                lblSvcStatus!.Text = $"CA Sync Service is already installed by Lordalin on '{owner}'. Remove it there before installing from this machine.";
            else if (installed && running)
                lblSvcStatus!.Text = $"Service running as {acct}.";
            else if (installed)
                lblSvcStatus!.Text = $"Service stopped. Last configured account: {acct}.";
            else if (string.IsNullOrEmpty(acct))
                lblSvcStatus!.Text = "Enter a service account above.";
            else if (!checkedForAcct)
                lblSvcStatus!.Text = $"Checking 'Log on as a service' right for {acct}…";
            else if (!granted)
                lblSvcStatus!.Text = $"⚠ '{acct}' may need 'Log on as a service'. Click Enable to proceed — the installer will attempt to grant the right.";
            else
                lblSvcStatus!.Text = $"ⓘ Service is not installed yet. {acct} has 'Log on as a service' — click Enable Service to install.";

            // This method runs on every tick and keystroke, so it only asks for a check when an
            // account exists, has not been checked, and the service is not installed.
            // StartLogonAsServiceCheck's in-flight flag blocks duplicates.
            if (!string.IsNullOrEmpty(acct) &&
                !checkedForAcct &&
                !installed)
            {
                StartLogonAsServiceCheck();
            }
        }

        /// <summary>
        /// Blank account: the check state is cleared and the status recomputed. That cannot loop,
        /// because with an empty account the condition above is false.
        /// </summary>
        internal void StartLogonAsServiceCheck()
        {
            var check = new LogonRightCheckScope();
            check.databasePage = this;
            check.acct = GetPreferredServiceAccount();
            if (string.IsNullOrWhiteSpace(check.acct))
            {
                _logonAsServiceGranted   = false;
                _logonCheckedAccount     = "";
                UpdateCaSyncServiceStatus();
                return;
            }
            // The in-flight test comes after the blank-account branch, so clearing the state still
            // happens while a check is pending.
            if (_recheckInFlight) return;
            _recheckInFlight = true;

            System.Threading.Tasks.Task.Run(check.CheckLogonRight);
        }

        /// <summary>
        /// These DbSy handlers only recompute the status. That also queues a new logon-right check
        /// when the preferred account now differs from the one last checked.
        /// </summary>
        internal void ChkSyncSameAcct_DbSy(object? sender, EventArgs e)
        {
            UpdateCaSyncServiceStatus();
        }

        internal void ChkSyncGmsa_DbSy(object? sender, EventArgs e)
        {
            UpdateCaSyncServiceStatus();
        }

        internal void TxtSyncAccount_DbSy(object? sender, EventArgs e) => UpdateCaSyncServiceStatus();

        // Entering the grant card re-runs the check when the result already shows as granted.
        internal void PnlAuditService_Enter_DbSy(object? sender, EventArgs e)
        {
            if (lblGrantResult!.Text.StartsWith("✔", StringComparison.Ordinal))
                StartLogonAsServiceCheck();
        }

        // When the user changes the DB credentials (shared account/password), refresh the
        // service status so the Enable button's enabled state tracks the CURRENT account.
        internal void TxtLivePwd_DbSy(object? sender, EventArgs e)
        {
            UpdateCaSyncServiceStatus();
        }

        internal void BtnEnableSvc_Click(object? sender, EventArgs e)
        {
            var install = new ServiceInstallScope();
            install.databasePage = this;
            install.acct = GetPreferredServiceAccount();
            if (string.IsNullOrWhiteSpace(install.acct))
            {
                lblSvcStatus!.Text      = "✘ No service account configured.";
                lblSvcStatus!.ForeColor = Color.FromArgb(160, 30, 30);
                return;
            }
            // A gMSA is assumed when its box is ticked (only without the shared account) or when
            // the name already ends in "$". A missing "$" is appended, for example "svc-sync"
            // becomes "svc-sync$", and no password is collected.
            bool usingGmsa = (!chkSyncSameAcct!.Checked && appSettingsSection.chkSyncGmsa!.Checked) || install.acct.EndsWith("$", StringComparison.Ordinal);
            if (usingGmsa && !install.acct.EndsWith("$", StringComparison.Ordinal)) install.acct = install.acct + "$";

            install.password = "";
            if (!usingGmsa)
            {
                // The password comes from the same source the account did: the live DB password
                // with the shared account, otherwise the sync password.
                install.password = chkSyncSameAcct!.Checked ? appSettingsSection.txtLivePwd!.Text : appSettingsSection.txtSyncPassword!.Text;
                if (string.IsNullOrEmpty(install.password))
                {
                    AppDialog.Show(HostForm,
                        $"A password is required to install the service under '{install.acct}'.\n\n" +
                        "Enter the account password in the credentials section above, then click " +
                        "Enable Service again. For gMSA accounts, tick 'Use a gMSA for the sync " +
                        "service' — no password is needed.",
                        "Password Required", MessageBoxButtons.OK, MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1, HostForm._userSettings.DarkMode);
                    return;
                }
            }

            lblSvcStatus!.Text      = "Installing service…";
            lblSvcStatus!.ForeColor = Color.Gray;

            // Refuse to install when another machine already manages the service.
            string owner = Services.AuditService.GetAppKv("CaSyncServiceOwner", "");
            if (!string.IsNullOrEmpty(owner) &&
                !owner.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                AppDialog.Show(HostForm,
                    $"The CA Sync Service is already installed by Lordalin on '{owner}'.\n\n" +
                    $"Only one Lordalin installation may manage the service at a time. Open " +
                    $"Lordalin on that server and click Remove Service before installing from this machine.",
                    "CA Sync Service already installed", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, HostForm._userSettings.DarkMode);
                return;
            }

            // Enable is disabled during the background install; the next UpdateCaSyncServiceStatus
            // recomputes its state.
            btnEnableSvc!.Enabled   = false;
            System.Threading.Tasks.Task.Run(install.InstallSyncService);
        }

        internal void BtnStopSvc_Click(object? sender, EventArgs e)
        {
            // The state is read fresh from the service control manager, so the click acts on the
            // real state even if the button text is stale. Only stopping asks for confirmation.
            var svcStatus   = Services.CaSyncServiceHelper.GetStatus();
            bool running    = svcStatus == System.ServiceProcess.ServiceControllerStatus.Running ||
                              svcStatus == System.ServiceProcess.ServiceControllerStatus.StartPending;
            // This stops ALL CA sync, not just one table or connection — say that plainly.
            if (running)
            {
                if (AppDialog.Show(HostForm,
                        "Stop the LordalinCaSync service?\n\nSync activity on all CAs will pause until the service is started again.\nThe service remains installed — use Remove Service to uninstall completely.",
                        "Stop CA Sync Service",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1,
                        HostForm._userSettings.DarkMode) != DialogResult.Yes) return;
            }

            lblSvcStatus!.Text        = running ? "Stopping service…" : "Starting service…";
            lblSvcStatus!.ForeColor   = Color.Gray;
            // Disabled until the worker's callback runs UpdateCaSyncServiceStatus, which
            // re-enables it whenever the service is installed.
            btnStopSvc!.Enabled       = false;
            if (running)
                System.Threading.Tasks.Task.Run(StopServiceInBackground);
            else
                System.Threading.Tasks.Task.Run(StartServiceInBackground);
        }

        internal void StopServiceInBackground()
        {
            var (ok, msg) = Services.CaSyncServiceHelper.StopService();
            // BeginInvoke needs a window handle; if the form has none, the result is dropped and
            // no UI is touched.
            if (!HostForm.IsHandleCreated) return;
            HostForm.BeginInvoke(() =>
            {
                lblSvcStatus!.Text      = (ok ? "✔ " : "✘ ") + msg;
                lblSvcStatus!.ForeColor = ok ? Color.FromArgb(20, 100, 20)
                                             : Color.FromArgb(160, 30, 30);
                UpdateCaSyncServiceStatus();
            });
        }

        internal void StartServiceInBackground()
        {
            // Same flow as StopServiceInBackground, using StartService and its result message.
            var (ok, msg) = Services.CaSyncServiceHelper.StartService();
            if (!HostForm.IsHandleCreated) return;
            HostForm.BeginInvoke(() =>
            {
                lblSvcStatus!.Text      = (ok ? "✔ " : "✘ ") + msg;
                lblSvcStatus!.ForeColor = ok ? Color.FromArgb(20, 100, 20)
                                             : Color.FromArgb(160, 30, 30);
                UpdateCaSyncServiceStatus();
            });
        }
    }
}
