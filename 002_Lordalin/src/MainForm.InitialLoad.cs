/*
 * Runs the form's startup sequence: it records license state, opens the audit database and copies
 * the older settings into it once, then warms the cache and loads assessment results. Next it
 * reports any outcome left by a previous update and, when enabled, checks for an update and
 * applies it behind a PIN or OTP gate. It then warns about license expiry and loads CA, request
 * and template data from the directory. Heavy work runs in awaited Task.Run blocks one after
 * another, so each step sees what the previous one produced, and UI fields are only touched
 * between awaits or through BeginInvoke. An update that needs a restart exits the app before any
 * directory work starts; a declined credential prompt or a failed CA load closes the form.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    private async Task InitialLoadAsync()
    {
        // Set before the first await, so anything that checks _formReady while the steps below are
        // pending already sees the form as ready.
        _formReady = true;

        // ── Identity + license status — before any license check ──
        _installationId  = AppSettings.GetOrCreateInstallationId();
        // The status is derived from the installation id and the stored activation id, and
        // ApplyLicenseState applies it to the UI before any other step runs.
        _licenseStatus = AppSettings.GetLicenseStatus(_installationId, _settings.ActivationId);
        ApplyLicenseState();

        // Awaited so that the registry permission work finishes before the database and settings
        // steps below start.
        await Task.Run(() => AppSettings.EnsureRegistryPermissions());

        // ── Open audit DB and read all settings from it (one-off registry→DB migration) ──
        await Task.Run(() =>
        {
            // An empty AuditDbPath is passed on as null rather than as an empty string.
            string? liveDbPath = string.IsNullOrEmpty(_settings.AuditDbPath) ? null : _settings.AuditDbPath;
            // Any type other than the exact string "SQLite" is treated as an external server.
            if (_settings.AuditLiveDbType != "SQLite")
            {
                // If loading the password, building the connection string or configuring throws,
                // startup falls back to SQLite at liveDbPath instead of failing.
                try
                {
                    string livePwd   = AppSettings.LoadLiveDbPassword();
                    bool   tlsSetting = _settings.GetLiveDbTlsRequired(_settings.AuditLiveDbType);
                    string connStr   = AuditService.BuildExternalConnStr(
                        _settings.AuditLiveDbType, _settings.AuditLiveDbServer,
                        _settings.AuditLiveDbPort, _settings.AuditLiveDbName,
                        _settings.AuditLiveDbUser, livePwd, _settings.AuditLiveDbWinAuth, tlsSetting);
                    // The file path argument is null because an external backend is reached
                    // through the connection string alone.
                    AuditService.Configure(_settings.AuditLiveDbType, connStr, null);
                }
                catch { AuditService.Configure("SQLite", null, liveDbPath); }
            }
            else
            {
                AuditService.Configure("SQLite", null, liveDbPath);
            }
            // Runs for whichever backend ended up configured, and must come before the GetAppKv
            // check below because that check reads app_kv.
            AuditService.EnsureInitialized();

            // ── Registry-to-DB migration ───────────────
            // Copy the app settings into app_kv so the rest of the startup sequence
            // and all subsequent calls read from the DB.
            // The SettingsMigratedToDb flag prevents this from running on every startup.
            if (AuditService.GetAppKv("SettingsMigratedToDb", "") != "2")
            {
                // Writes without checking for an existing key, so any run that passes the flag
                // check overwrites app_kv with the values from _settings; for example, a stored
                // flag of "1" is not "2", so the copy runs again and the _settings values win.
                void M(string k, string v)  => AuditService.SetAppKv(k, v);

                M("CertExpiryTemplates",    _settings.CertExpiryTemplates);
                M("OrgName",                _settings.OrgName);
                M("OrgCountry",             _settings.OrgCountry);
                M("OrgProvince",            _settings.OrgProvince);
                M("OrgCity",                _settings.OrgCity);
                // Numeric values are copied only when positive, so a zero or negative value leaves
                // that key in app_kv untouched.
                if (_settings.AuditRetentionValue > 0) M("AuditRetentionValue", _settings.AuditRetentionValue.ToString());
                M("AuditRetentionUnit",     _settings.AuditRetentionUnit);
                if (_settings.AuditArchiveDays > 0) M("AuditArchiveDays", _settings.AuditArchiveDays.ToString());
                M("AuditArchiveDbType",     _settings.AuditArchiveDbType);
                M("AuditArchiveDbServer",   _settings.AuditArchiveDbServer);
                // A port of 0 is not written, which leaves any port already stored in the database
                // in place.
                if (_settings.AuditArchiveDbPort > 0) M("AuditArchiveDbPort", _settings.AuditArchiveDbPort.ToString());
                M("AuditArchiveDbName",     _settings.AuditArchiveDbName);
                M("AuditArchiveDbUser",     _settings.AuditArchiveDbUser);
                M("AuditArchiveDbAuthMode", _settings.AuditArchiveDbAuthMode);
                // Booleans are stored as "1" or "0" text, and readers of app_kv must parse that
                // form.
                M("AuditArchiveDbWinAuth",  _settings.AuditArchiveDbWinAuth ? "1" : "0");
                M("LogPath",                _settings.LogPath);
                M("GpoCacheDir",            _settings.GpoCacheDir);
                M("ApprovedReferenceDomains", _settings.ApprovedReferenceDomains);
                M("CaDbSyncEnabled",        _settings.CaDbSyncEnabled ? "1" : "0");
                M("CaDbSyncAccount",        _settings.CaDbSyncAccount);
                M("CaDbSyncIsGmsa",         _settings.CaDbSyncIsGmsa ? "1" : "0");
                // ── Scheduled task names ──
                M("TaskNameCleanCa",           _settings.TaskNameCleanCa);
                M("TaskNameCertExpiryAlert",   _settings.TaskNameCertExpiryAlert);
                M("TaskNameFailedRequestAlert",_settings.TaskNameFailedRequestAlert);
                M("TaskNamePendingAlert",      _settings.TaskNamePendingAlert);
                M("TaskNameDefragCa",          _settings.TaskNameDefragCa);
                M("TaskNameBackupCa",          _settings.TaskNameBackupCa);
                M("TaskNameLordalinBackup",     _settings.TaskNameLordalinBackup);
                // The backup script and destination paths are copied together with the task names.
                M("LordalinBackupScriptPath",   _settings.LordalinBackupScriptPath);
                M("LordalinBackupDestPath",     _settings.LordalinBackupDestPath);

                // ── File migration: logo and doc template from disk → BLOBs ──────
                // Only runs if the path is set but the DB blob is empty.
                if (!string.IsNullOrEmpty(_settings.OrgLogoPath) && System.IO.File.Exists(_settings.OrgLogoPath))
                {
                    // The second tuple element (the stored file name) is discarded; only the byte
                    // content decides whether a blob already exists.
                    var (existingLogo, _) = AuditService.GetAppBlob("OrgLogo");
                    // Null and zero length both count as empty, so a blob already in the database
                    // is never replaced by the file on disk.
                    if (existingLogo == null || existingLogo.Length == 0)
                    {
                        // If reading the file or storing the blob fails, the error is swallowed
                        // and the migration still completes; because the flag is set below, the
                        // file is not tried again on later starts.
                        try
                        {
                            AuditService.SetAppBlob("OrgLogo", System.IO.File.ReadAllBytes(_settings.OrgLogoPath),
                                                    System.IO.Path.GetFileName(_settings.OrgLogoPath));
                            AppLogger.Info("Migrated OrgLogo from file to database.");
                        }
                        catch { }
                    }
                }
                // Same rule as the logo: the template is only loaded when the path is set, the
                // file exists and the stored blob is empty.
                if (!string.IsNullOrEmpty(_settings.DocTemplatePath) && System.IO.File.Exists(_settings.DocTemplatePath))
                {
                    var (existingTmpl, _) = AuditService.GetAppBlob("DocTemplate");
                    if (existingTmpl == null || existingTmpl.Length == 0)
                    {
                        try
                        {
                            AuditService.SetAppBlob("DocTemplate", System.IO.File.ReadAllBytes(_settings.DocTemplatePath),
                                                    System.IO.Path.GetFileName(_settings.DocTemplatePath));
                            AppLogger.Info("Migrated DocTemplate from file to database.");
                        }
                        catch { }
                    }
                }

                // Written last, so an exception thrown by an earlier SetAppKv leaves the flag
                // unset and the whole migration repeats on the next startup.
                AuditService.SetAppKv("SettingsMigratedToDb", "2");
                AppLogger.Info("Registry-to-DB migration complete.");
            }

            // ── Load app-level settings from DB into _settings ────────────
            string log2 = AuditService.GetAppKv("LogPath");
            // An empty LogPath from app_kv falls back to the value in _settings; VerboseLogging is
            // still taken from _settings and not from the database.
            if (string.IsNullOrEmpty(log2) && !string.IsNullOrEmpty(_settings.LogPath))
                log2 = _settings.LogPath; // fallback for upgrade path
            AppLogger.Configure(log2, _settings.VerboseLogging);
            // Must marshal to UI thread.
            try
            {
                // BeginInvoke posts the refresh without waiting for it. The IsDisposed check and
                // the empty catch skip the refresh when the form or its handle is already gone.
                if (!IsDisposed)
                    BeginInvoke(new Action(() => _refreshAppLogFolder?.Invoke()));
            }
            catch { }

            // ── Startup audit event ───────────────────────────────────────
            var asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string verStr = asmVer != null ? $"v{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}.{asmVer.Revision}" : "unknown";
            // Logged after the backend is configured and the migration has run, so the event goes
            // to whichever database is now active.
            AuditService.Log("AppStartup", "Lordalin", verStr);
            AppLogger.Info("AppStartup " + verStr);
        });

        // Pre-warm registry paths model cache on a background thread.
        await Task.Run(() =>
        {
            // The out value is discarded because only the cache side effect matters here; a
            // failure is logged and startup continues.
            try { LoadGpoCache(out _); }
            catch (Exception ex) { AppLogger.Error("LoadGpoCache on startup failed: " + ex.Message); }
        });

        // Load assessment test results from local database
        await LoadAssessmentFromDbAsync();

        // ── SQLite disk-space warning ─────────────────────────────────────────
        if (_settings.AuditLiveDbType == "SQLite")
        {
            // A null result means no percentage was available, and no warning is shown; for
            // example 19.5 warns while exactly 20.0 does not.
            double? freePercent = AuditService.GetSqliteDriveFreePercent();
            if (freePercent.HasValue && freePercent.Value < 20.0)
            {
                // If GetPathRoot returns null, the drive is shown as an empty string in the
                // message.
                string drive = Path.GetPathRoot(AuditService.DbPath) ?? "";
                AppDialog.Show(this,
                    $"Drive {drive} has only {freePercent.Value:F1}% free space remaining.\n\n" +
                    $"The audit database is stored at:\n  {AuditService.DbPath}\n\n" +
                    $"Consider archiving old records or relocating the database to a drive " +
                    $"with more space (App Settings → Database).",
                    "Low Disk Space Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, darkMode: _userSettings.DarkMode);
            }
        }

        // ── Post-restart update result detection ──────────────────────────────
        // Runs before CheckAndApplyAsync so a failure flag left by the previous
        // session is reported to the user.
        try
        {
            // The failure marker is the success flag path with ".err" appended and is checked
            // first; when both files exist, the failure is reported and the plain flag is left for
            // a later start.
            string failFlag = UpdateService.UpdateFlagPath + ".err";
            if (File.Exists(failFlag))
            {
                // The file is deleted before the dialog appears, so the message is shown only
                // once.
                string errMsg = File.ReadAllText(failFlag).Trim();
                File.Delete(failFlag);
                UpdateService.CleanupInstallerTempDir();
                AppDialog.Show(this,
                    Lang.T("The update could not be applied — one or more files could not be replaced.\r\n\r\nThis usually means the update batch script did not run with sufficient privileges.\r\n\r\n{0}", errMsg),
                    Lang.T("Update Failed"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, darkMode: _userSettings.DarkMode);
            }
            else if (File.Exists(UpdateService.UpdateFlagPath))
            {
                string ver = File.ReadAllText(UpdateService.UpdateFlagPath).Trim();
                // Deleting the flag means the tab and section are restored only on the first start
                // after an update.
                File.Delete(UpdateService.UpdateFlagPath);
                UpdateService.CleanupInstallerTempDir();
                // An index of 0 or one outside the page range keeps the current tab; for example,
                // 3 with six pages selects the fourth tab.
                if (_restoreTabIndex > 0 && _restoreTabIndex < _tabs.TabPages.Count)
                    _tabs.SelectedIndex = _restoreTabIndex;
                // A settings section is reopened only when the restored tab is Settings (index 5).
                if (_tabs.SelectedIndex == 5 && !string.IsNullOrEmpty(_restoreSettingsSection))
                    _navigateToSettingsSection?.Invoke(_restoreSettingsSection);
            }
        }
        catch { }

        // ── Auto-update ───────────────────────────────────────────────────────
        // Runs before CA discovery so the process can exit before any LDAP connections open.
        if (_settings.AutoUpdate)
        {
            // The status text is set on the UI thread before the await, so it is visible while the
            // check runs.
            _statusLabel.Text = "Checking for updates…";
            try
            {
                // This result only decides whether to prompt; the apply path further down calls
                // CheckAndApplyAsync again with a progress reporter and false.
                var result = await UpdateService.CheckAndApplyAsync(_settings.UpdateSourceUrl);

                // Any status other than UpdateAvailable skips the prompt and startup continues.
                if (result.Status == UpdateStatus.UpdateAvailable)
                {
                    // Brings the window forward so the prompt is not hidden behind other windows
                    // during startup.
                    BringToFront();
                    Activate();
                    var ans = AppDialog.Show(this,
                        Lang.T("Version {0} is available.\n\nWould you like to update now?", result.NewVersion ?? ""),
                        Lang.T("Update Available"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information, darkMode: _userSettings.DarkMode);

                    if (ans == DialogResult.Yes)
                    {
                        // ── PIN / OTP gate ────────────────────────────────────
                        bool authorised = _settings.BypassPinRequirement;
                        // With the bypass on, no PIN dialog is shown, but an audit entry records
                        // that the bypass was used.
                        if (authorised)
                        {
                            AuditService.Log("PINBypassed", "AppUpdate", "PIN bypass — update authorized");
                        }
                        else
                        {
                            // With no PIN set, the user must create one. Authorisation holds only
                            // if the dialog returns OK and Save succeeds; a save error cancels the
                            // update.
                            if (!_settings.HasPin)
                            {
                                AppDialog.Show(this,
                                    Lang.T("A PIN is required to authorise updates.\n\nPlease create a PIN now. You can manage it later under Settings → App Settings."),
                                    Lang.T("PIN Required"), MessageBoxButtons.OK, MessageBoxIcon.Information, darkMode: _userSettings.DarkMode);
                                using var pinC = new PinDialog(PinDialogMode.Create, _userSettings.DarkMode);
                                if (pinC.ShowDialog(this) == DialogResult.OK)
                                {
                                    _settings.SetPin(pinC.EnteredPin);
                                    try { _settings.Save(); authorised = true; }
                                    catch (Exception pinEx) { AppDialog.Show(this, "Could not save PIN:\n" + pinEx.Message + "\n\nUpdate cancelled.", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, darkMode: _userSettings.DarkMode); }
                                }
                            }
                            else
                            {
                                // The loop ends on a correct PIN or valid OTP, on cancelling the
                                // dialog, or on any answer other than Retry; each failed attempt
                                // is audited with success false.
                                while (true)
                                {
                                    using var pinI = new PinDialog(PinDialogMode.Verify, _userSettings.DarkMode);
                                    if (pinI.ShowDialog(this) != DialogResult.OK)
                                    {
                                        AuditService.Log("PINVerified", "AppUpdate", Lang.T("PIN dialog cancelled — startup update denied"), false);
                                        break;
                                    }
                                    // Either the stored PIN or an OTP that the dialog has
                                    // validated authorises the update, and for an OTP the username
                                    // is added to the audit text.
                                    if (_settings.VerifyPin(pinI.EnteredPin) || pinI.OtpValid)
                                    {
                                        string otpNote = pinI.OtpValid ? Lang.T(" [OTP user: {0}]", pinI.OtpUsername) : "";
                                        AuditService.Log("PINVerified", "AppUpdate", Lang.T("Authorised startup update") + otpNote);
                                        authorised = true;
                                        break;
                                    }
                                    AuditService.Log("PINVerified", "AppUpdate", Lang.T("Incorrect PIN — startup update denied"), false);
                                    if (AppDialog.Show(this, Lang.T("Incorrect PIN. Try again?"),
                                        Lang.T("Access Denied"), MessageBoxButtons.RetryCancel,
                                        MessageBoxIcon.Warning, darkMode: _userSettings.DarkMode) != DialogResult.Retry)
                                        break;
                                }
                            }
                        }
                        // ─────────────────────────────────────────────────────

                        if (authorised)
                        {
                            // A Progress<string> created on the UI thread posts its callbacks back
                            // to that thread, so UpdateService messages can set the status label
                            // directly.
                            var progress = new Progress<string>(msg => _statusLabel.Text = msg);
                            var result2 = await UpdateService.CheckAndApplyAsync(
                                                  _settings.UpdateSourceUrl, progress, false);
                            var sv = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                            // Only three version parts are used here, e.g. "v1.2.3", unlike the
                            // four-part startup event.
                            string sourceLabel = sv != null ? $"v{sv.Major}.{sv.Minor}.{sv.Build}" : "unknown";
                            AppLogger.Info($"Startup Update: {sourceLabel} → v{result2.NewVersion} Status={result2.Status}");
                            // The audit success flag is true for RestartRequired and UpToDate and
                            // false for any other status.
                            AuditService.Log("AppUpdate", _settings.UpdateSourceUrl,
                                $"Status={result2.Status}; NewVersion={result2.NewVersion}; {result2.Message}",
                                result2.Status == UpdateStatus.RestartRequired || result2.Status == UpdateStatus.UpToDate);

                            // The 1.2-second delay leaves the message readable before
                            // Application.Exit; the return keeps the license, credential and CA
                            // steps from running.
                            if (result2.Status == UpdateStatus.RestartRequired)
                            {
                                _statusLabel.Text = result2.Message;
                                await Task.Delay(1200);
                                Application.Exit();
                                return; // process is exiting — skip all remaining init
                            }
                            else
                            {
                                _statusLabel.Text = result2.Message; // e.g. "Update failed: …"
                            }
                        }
                        else
                        {
                            // Only the status text changes, and startup goes on to the license and
                            // CA steps.
                            _statusLabel.Text = "Update cancelled.";
                        }
                    }
                    else
                    {
                        // Answering No also only sets the status text; the update is offered again
                        // on a later start if it is still available.
                        _statusLabel.Text = "Update postponed.";
                    }
                }
                // UpToDate / Failed: continue normally
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Show a brief hint in the status bar — don't block startup
                _statusLabel.Text = $"Update check error: {ex.GetType().Name}";
            }
        }

        // Stores the current license status as text in app_kv; a database error is ignored.
        try { AuditService.SetAppKv("LicenseStatus", _licenseStatus.ToString()); } catch { }

        // Warn if close to expiry — BEFORE the domain dialog so it cannot be blocked.
        if (_licenseStatus == AppSettings.LicenseStatus.Licensed ||
            _licenseStatus == AppSettings.LicenseStatus.TrialActivated)
        {
            // A negative count skips the warning. The window is 2 days for a trial and 30 for a
            // license; for example, a trial with 3 days left gets no warning and a license with 12
            // days left does.
            int daysLeft = AppSettings.GetActivationDaysRemaining(_installationId);
            bool isTrial = _licenseStatus == AppSettings.LicenseStatus.TrialActivated;
            if (daysLeft >= 0 && daysLeft <= (isTrial ? 2 : 30))
            {
                // 0 days uses the "today" text, 1 day uses the singular "day", and any larger
                // count uses "days".
                string expMsg = daysLeft == 0
                    ? (isTrial ? "Your Lordalin trial activation expires today.\n\nContact BrivaRia to purchase a license." : "Your Lordalin license expires today.\n\nContact BrivaRia to renew your activation code.")
                    : (isTrial
                        ? $"Your Lordalin trial activation expires in {daysLeft} day{(daysLeft==1?"":"s")}.\n\nContact BrivaRia to purchase a license."
                        : $"Your Lordalin license expires in {daysLeft} day{(daysLeft==1?"":"s")}.\n\nContact BrivaRia to renew your activation code.");
                AppDialog.Show(this, expMsg, isTrial ? "Trial Expiry Warning" : "License Expiry Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, darkMode: _userSettings.DarkMode);
            }
        }

        // ── Domain membership + credentials (non-domain machines only) ────────
        if (!IsDomainJoined())
        {
            // A machine that is not in a domain must supply credentials; declining closes the form
            // and ends loading.
            if (!ShowDomainCredentialDialog()) { Close(); return; }
        }

        _statusLabel.Text = "Loading CA data...";
        try
        {
            // The directory queries run one after another on the thread pool, and each result is
            // assigned back on the UI thread; the OID map is needed by LoadFailedRequests below.
            _domainName = await Task.Run(LdapService.GetDomainName);
            _caList = await Task.Run(() => LdapService.GetEnterpriseCAList());
            _oidMap = await Task.Run(LdapService.GetTemplateOIDMap);

            // Register CA server names so the IP tooltip in the audit log resolves them
            AppLogger.RegisterServers(
                _caList.Select(c => (c.ServerName, "CA")));

            // Persist discovered CA configs so Settings can autofill on next open
            try
            {
                // CAs with a blank CAConfig are skipped; for example configs "srv1\CA-A" and
                // "srv2\CA-B" give "srv1\CA-A;srv2\CA-B", and an empty list stores "".
                string acmeUrls = string.Join(";", _caList
                    .Where(c => !string.IsNullOrWhiteSpace(c.CAConfig))
                    .Select(c => c.CAConfig));
                AuditService.SetAppKv("AcmeCaConfigs", acmeUrls); // semicolon delimiter; commas inside server names are safe
            }
            catch { }

            // Both the window caption and the custom title label show the discovered domain name.
            Text = $"Lordalin — {_domainName}";
            _lblTitle.Text = $" Lordalin — {_domainName}";

            // Returns the requests together with the CAs that could not be reached; the warning is
            // shown for the latter.
            var (reqs, offlineCAs) = await Task.Run(() => LoadFailedRequests(_caList, _oidMap));
            _allRequests = reqs;
            ShowOfflineWarning(offlineCAs);

            // Grid and stats are populated only after _allRequests is assigned; LoadHealthAsync is
            // not awaited, so health loading runs alongside the steps below.
            PopulateGrid1();
            PopulateStatsCAList();
            LoadHealthAsync();

            // The continuation runs on the thread pool, so the assignment is posted to the UI
            // thread. Checking Count there again keeps a list loaded in the meantime from being
            // replaced. A faulted or empty result leaves the list as it is.
            if (_allTemplates.Count == 0)
            {
                // Kick off template load — grid will be populated when it completes
                _ = Task.Run(() => LdapService.GetTemplateList())
                     .ContinueWith(t =>
                     {
                         if (!t.IsFaulted && t.Result.Count > 0)
                             BeginInvoke(new Action(() =>
                             {
                                 if (_allTemplates.Count == 0) _allTemplates = t.Result;
                             }));
                     }, TaskScheduler.Default);
            }

            // ── Background: seed default PKI monitored group (one-shot) ─────────────
            // Adds "Cert Publishers" when it is found in the domain.
            // Idempotent (one-shot flag) — user-deleted entries stay gone.
            try
            {
                // The key defaults to "0", so only a stored "1" stops the seed; the task is not
                // awaited and does not block startup.
                if (AuditService.GetAppKv("DefaultPkiGroupsSeeded", "0") != "1")
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            // Reads the domain's naming context from RootDSE; if it is empty the
                            // task returns without setting the flag, so seeding is tried again on
                            // the next start.
                            using var rootDse = new System.DirectoryServices.DirectoryEntry("LDAP://RootDSE");
                            string domainDn = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                            if (string.IsNullOrEmpty(domainDn)) return;

                            using var entry = new System.DirectoryServices.DirectoryEntry("LDAP://" + domainDn);
                            // The filter matches the group by sAMAccountName, and SizeLimit 1 with
                            // FindOne returns at most one result.
                            using var searcher = new System.DirectoryServices.DirectorySearcher(entry)
                            {
                                Filter        = "(&(objectClass=group)(sAMAccountName=Cert Publishers))",
                                SearchScope   = System.DirectoryServices.SearchScope.Subtree,
                                SizeLimit     = 1
                            };
                            searcher.PropertiesToLoad.Add("distinguishedName");
                            searcher.PropertiesToLoad.Add("description");
                            var res = searcher.FindOne();
                            if (res != null)
                            {
                                // A missing property yields an empty string, and an empty DN means
                                // the group is not saved.
                                string gdn = res.Properties["distinguishedName"].Count > 0 ? res.Properties["distinguishedName"][0]?.ToString() ?? "" : "";
                                string gdesc = res.Properties["description"].Count > 0 ? res.Properties["description"][0]?.ToString() ?? "" : "";
                                // A group without a description gets a fixed default text.
                                if (string.IsNullOrEmpty(gdesc)) gdesc = "Members of this group are permitted to publish certificates to the directory.";
                                // A group already stored under that name, for example one the user
                                // added, is not added or audited again.
                                if (!string.IsNullOrEmpty(gdn) && !AppSettings.LoadPkiGroupsFull().ContainsKey("Cert Publishers"))
                                {
                                    AppSettings.SavePkiGroup("Cert Publishers", gdn, gdesc, false);
                                    AuditService.Log("AddPkiGroup", "Group=Cert Publishers",
                                        "Seeded as default PKI group (Cert Publishers found in local AD)");
                                }
                            }
                            // Set even when the group was not found, so a search that finishes is
                            // never repeated; an exception skips this line and leaves the flag
                            // unset.
                            AuditService.SetAppKv("DefaultPkiGroupsSeeded", "1");
                        }
                        catch (Exception ex) { AppLogger.Verbose("Default PKI group seed failed: " + ex.Message); }
                    });
                }
            }
            catch (Exception ex) { AppLogger.Verbose("Default PKI group seed dispatch failed: " + ex.Message); }

            // Startup snapshot for all known PKI groups — kick off a best-effort background refresh now.
            try
            {
                // Not awaited. Each stored group is passed as (name, DN), and the delegate maps
                // each directory member to (sAMAccountName, display name, object type, DN) for the
                // snapshot.
                AuditService.RefreshAllGroupSnapshotsAsync(
                    AppSettings.LoadPkiGroupsFull().Select(kv => (kv.Key, kv.Value.Item1)).ToList(), // (groupName, dn) — dn is Item1
                    dn => LdapService.GetGroupMembers(dn)
                            .Select(m => (m.SamAccountName, m.DisplayName, m.ObjectType, m.Dn)),
                    Environment.MachineName); // auto-resolves local builtins on this machine
            }
            catch (Exception ex) { AppLogger.Verbose("Startup group snapshot dispatch failed: " + ex.Message); }
        }
        catch (Exception ex)
        {
            // Any exception from the CA loading block shows this message and closes the form.
            MessageBox.Show(
                $"Failed to load CA data:\n\n{ex.Message}\n\n" +
                "Verify the domain name, credentials, and that your account has CA read permissions.",
                "Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }
}
