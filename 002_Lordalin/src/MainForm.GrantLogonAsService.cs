/*
 * Grants the "Log on as a service" right to an account. It exports the local user-rights policy
 * with secedit, adds the account's SID to the SeServiceLogonRight entry in the exported text, and
 * applies it back with secedit /configure. Separate helpers recheck whether an account holds the
 * right and install the sync service. Each of them hands its result to the UI thread through
 * BeginInvoke on the same control, which then updates labels and shared fields on databasePage.
 */
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class LogonRightGrantScope
    {
        /// <summary>
        /// Steps run in a fixed order: admin check, SID lookup, export, edit, configure, cleanup,
        /// audit. Every exception from these steps is caught by the outer handler and shown on the
        /// label, so callers never receive an exception. ShowGranted is posted only on the success
        /// path and the already-granted path.
        /// </summary>
        internal void GrantLogonRight()
        {
            var beginMsg = $"GrantLogonAsService: begin — account='{acct}', host={Environment.MachineName}, user={Environment.UserDomainName}\\{Environment.UserName}";
            AppLogger.Verbose(beginMsg);
            try
            {
                // The identity is disposed right after the role check, and a non-admin caller
                // fails here before any temp file exists.
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    var principal = new System.Security.Principal.WindowsPrincipal(identity);
                    var isAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                    var elevationMsg = $"GrantLogonAsService: elevation check — current identity='{identity.Name}', IsAdmin={isAdmin}, AuthType={identity.AuthenticationType}, Integrity={identity.ImpersonationLevel}";
                    AppLogger.Verbose(elevationMsg);
                    if (!isAdmin)
                        throw new Exception("Run Lordalin as Administrator — editing User Rights Assignment requires elevation.");
                }
                string sid;
                try
                {
                    AppLogger.Verbose($"GrantLogonAsService: resolving '{acct}' to SID via NTAccount.Translate");
                    var account = new System.Security.Principal.NTAccount(acct);
                    // Translate throws for names it cannot map. The handler logs the original
                    // exception type and rethrows a plain Exception that keeps only the message.
                    var sidValue = (System.Security.Principal.SecurityIdentifier)account.Translate(typeof(System.Security.Principal.SecurityIdentifier));
                    sid = sidValue.Value;
                    var resolvedMsg = $"GrantLogonAsService: resolved '{acct}' → SID={sid}";
                    AppLogger.Verbose(resolvedMsg);
                }
                catch (Exception ex)
                {
                    var failMsg = $"GrantLogonAsService: SID resolution failed for '{acct}': {ex.GetType().Name}: {ex.Message}";
                    AppLogger.Error(failMsg);
                    throw new Exception($"Could not resolve '{acct}' to a SID: {ex.Message}");
                }
                // One GUID-based stem per run keeps concurrent runs apart, and cleanup deletes
                // every file by adding a suffix to this stem, the .jfm file included.
                var tmpCfg = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"lordalin_secpol_{Guid.NewGuid():N}");
                var cfgPath = tmpCfg + ".cfg";
                var dbPath = tmpCfg + ".sdb";
                var logPath = tmpCfg + ".log";
                var tempMsg = $"GrantLogonAsService: temp files cfg={cfgPath} db={dbPath} log={logPath}";
                AppLogger.Verbose(tempMsg);
                AppLogger.Verbose("GrantLogonAsService: running secedit /export /areas USER_RIGHTS");
                // If the exit code is non-zero, the run stops before the cfg is read, and the
                // first three non-blank output lines go into the error message.
                var (exportExit, exportLines) = ProcessHelper.RunProcess("secedit", new[] { "/export", "/cfg", cfgPath, "/areas", "USER_RIGHTS" }, 15000);
                var exportMsg = $"GrantLogonAsService: secedit /export exit={exportExit}, output lines={exportLines.Length}";
                AppLogger.Verbose(exportMsg);
                foreach (var l in exportLines.Where(static l => !string.IsNullOrWhiteSpace(l)).Take(10))
                    AppLogger.Verbose($"  secedit/export: {l.TrimEnd()}");
                if (exportExit != 0)
                {
                    var preview = string.Join(" | ", exportLines.Where(static l => !string.IsNullOrWhiteSpace(l)).Take(3));
                    throw new Exception($"secedit /export failed (exit {exportExit}): {preview}");
                }
                string cfg;
                try
                {
                    // The export is read as UTF-16, and the edited text is written back in the
                    // same encoding further down.
                    cfg = System.IO.File.ReadAllText(cfgPath, System.Text.Encoding.Unicode);
                    var info = new System.IO.FileInfo(cfgPath);
                    var sizeMsg = $"GrantLogonAsService: exported cfg — size={info.Length} bytes, chars={cfg.Length}";
                    AppLogger.Verbose(sizeMsg);
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"GrantLogonAsService: failed to read exported cfg '{cfgPath}': {ex.Message}");
                    throw;
                }
                const string key = "SeServiceLogonRight";
                // This finds the first case-insensitive match anywhere in the text and takes the
                // rest of that line up to '\n'. For "SeServiceLogonRight =
                // *S-1-5-19,*S-1-5-20\r\n", the slice keeps the '\r' and is passed to
                // RightLineListsSid to test for the SID.
                var existingLineStart = cfg.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                var alreadyGranted = false;
                if (existingLineStart >= 0)
                {
                    var lineEnd = cfg.IndexOf('\n', existingLineStart);
                    if (lineEnd < 0) lineEnd = cfg.Length;
                    AppLogger.Verbose($"GrantLogonAsService: current line → {cfg[existingLineStart..lineEnd].TrimEnd()}");
                    alreadyGranted = CaSyncServiceHelper.RightLineListsSid(cfg[existingLineStart..lineEnd], sid);
                }
                else
                {
                    AppLogger.Verbose("GrantLogonAsService: no existing SeServiceLogonRight line in export");
                }
                // A "*SID" entry on the SeServiceLogonRight line counts as already granted. In that case
                // nothing is written or configured, and only the exported cfg is deleted.
                if (alreadyGranted)
                {
                    var presentMsg = $"GrantLogonAsService: SID {sid} already present — nothing to do";
                    AppLogger.Verbose(presentMsg);
                    try
                    {
                        System.IO.File.Delete(cfgPath);
                    }
                    catch
                    {
                    }
                    databasePage.appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(ShowGranted));
                    return;
                }
                // This repeats the earlier search, so idx equals existingLineStart for the same
                // text.
                var idx = cfg.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    var lineEnd = cfg.IndexOf('\n', idx);
                    if (lineEnd < 0) lineEnd = cfg.Length;
                    // The '\r' is trimmed so that the new entry follows the last listed SID. The
                    // text spliced back from lineEnd starts at the '\n'. "SeServiceLogonRight =
                    // *S-1-5-20\r\n" becomes "SeServiceLogonRight = *S-1-5-20,*<sid>\n".
                    var line = cfg[idx..lineEnd].TrimEnd('\r');
                    cfg = cfg[..idx] + line + ",*" + sid + cfg[lineEnd..];
                    var appendMsg = $"GrantLogonAsService: appended ,*{sid} to existing {key} line";
                    AppLogger.Verbose(appendMsg);
                }
                else
                {
                    // With no existing right line, a new one is inserted directly after the
                    // section header line. Only if the section is missing entirely is it added at
                    // the end.
                    var sectionIdx = cfg.IndexOf("[Privilege Rights]", StringComparison.OrdinalIgnoreCase);
                    if (sectionIdx >= 0)
                    {
                        var afterSection = cfg.IndexOf('\n', sectionIdx) + 1;
                        cfg = cfg[..afterSection] + $"{key} = *{sid}" + "\r\n" + cfg[afterSection..];
                        var createdMsg = $"GrantLogonAsService: created {key} = *{sid} inside [Privilege Rights]";
                        AppLogger.Verbose(createdMsg);
                    }
                    else
                    {
                        cfg += $"\r\n[Privilege Rights]\r\n{key} = *{sid}\r\n";
                        AppLogger.Verbose($"GrantLogonAsService: appended new [Privilege Rights] section with {key} = *{sid}");
                    }
                }
                try
                {
                    // The text is written as little-endian UTF-16 with a byte order mark, which
                    // matches the encoding used to read the export.
                    System.IO.File.WriteAllText(cfgPath, cfg, new System.Text.UnicodeEncoding(bigEndian: false, byteOrderMark: true));
                    var wroteMsg = $"GrantLogonAsService: wrote modified cfg ({cfg.Length} chars) as UTF-16 LE BOM";
                    AppLogger.Verbose(wroteMsg);
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"GrantLogonAsService: failed to write modified cfg '{cfgPath}': {ex.Message}");
                    throw;
                }
                AppLogger.Verbose($"GrantLogonAsService: running secedit /configure /areas USER_RIGHTS /log {logPath}");
                // Each run uses a new database path. /areas USER_RIGHTS limits the apply to the
                // user-rights section, and /quiet suppresses prompts. The secedit log is read next
                // for diagnostics.
                var (applyExit, applyLines) = ProcessHelper.RunProcess("secedit", new[] { "/configure", "/db", dbPath, "/cfg", cfgPath, "/areas", "USER_RIGHTS", "/log", logPath, "/quiet" }, 30000);
                var applyMsg = $"GrantLogonAsService: secedit /configure exit={applyExit}, output lines={applyLines.Length}";
                AppLogger.Verbose(applyMsg);
                foreach (var l in applyLines.Where(static l => !string.IsNullOrWhiteSpace(l)).Take(15))
                    AppLogger.Verbose($"  secedit/configure: {l.TrimEnd()}");
                var errMsg = "";
                var logText = "";
                // A failure to read the log is only logged. It never stops the grant or changes
                // the result.
                try
                {
                    if (System.IO.File.Exists(logPath))
                    {
                        logText = System.IO.File.ReadAllText(logPath);
                        var logSizeMsg = $"GrantLogonAsService: secedit log size={logText.Length} chars";
                        AppLogger.Verbose(logSizeMsg);
                        foreach (var l in logText.Split('\n').Where(static l => !string.IsNullOrWhiteSpace(l)).TakeLast(20))
                            AppLogger.Verbose($"  secedit/log: {l.TrimEnd()}");
                    }
                    else
                    {
                        AppLogger.Verbose($"GrantLogonAsService: secedit log not produced at {logPath}");
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Verbose($"GrantLogonAsService: reading secedit log failed: {ex.Message}");
                }
                // errMsg stays empty on success. On failure it joins the first five non-blank
                // output lines and the tail of the log.
                if (applyExit != 0)
                {
                    errMsg = string.Join(" | ", applyLines.Where(static l => !string.IsNullOrWhiteSpace(l)).Take(5));
                    if (!string.IsNullOrWhiteSpace(logText))
                    {
                        // Only the last 400 characters of the log are kept. For a 1000-character
                        // log, that is logText[600..].
                        var logTail = logText.Length <= 400 ? logText : logText[^400..];
                        errMsg = $"{errMsg} || log: {logTail.Trim()}".Trim();
                    }
                }
                // Cleanup runs before the failure check, so the temp files are also removed when
                // configure fails. An exception here skips the deletes that follow it in this
                // block.
                try
                {
                    System.IO.File.Delete(cfgPath);
                    System.IO.File.Delete(dbPath);
                    System.IO.File.Delete(tmpCfg + ".jfm");
                    System.IO.File.Delete(logPath);
                }
                catch (Exception ex)
                {
                    AppLogger.Verbose($"secedit temp cleanup failed (best-effort): {ex.Message}");
                }
                // The exception is thrown only after cleanup and reaches the outer handler, which
                // reports it on the label.
                if (applyExit != 0)
                    throw new Exception($"secedit /configure failed (exit {applyExit}): {errMsg}");
                var successMsg = $"GrantLogonAsService: success for '{acct}' (SID={sid})";
                AppLogger.Verbose(successMsg);
                // An audit entry is recorded only after configure exits with 0.
                AuditService.Log("GrantLogonAsService", acct, $"Log on as a service right granted via secedit (SID={sid})", true);
                // The delegate is created once and cached in showGrantedAction for later grants.
                databasePage.appSettingsSection.gjy.gcc.fzg.BeginInvoke(showGrantedAction ??= new Action(ShowGranted));
            }
            catch (Exception ex)
            {
                // The notice captures this scope and the exception, so Show can run later on the
                // UI thread after this method has returned.
                var failure = new GrantFailureNotice { owner = this, ex = ex };
                AppLogger.Error($"GrantLogonAsService failed for '{acct}': {failure.ex.GetType().Name}: {failure.ex.Message}");
                AppLogger.Verbose("GrantLogonAsService stack: " + failure.ex.StackTrace);
                databasePage.appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(failure.Show));
            }
        }
        /// <summary>
        /// This method is posted through BeginInvoke and runs on the UI thread. It sets the result
        /// label to a success message in dark green.
        /// </summary>
        internal void ShowGranted()
        {
            databasePage.lblGrantResult.Text = "✔ Granted to " + acct;
            databasePage.lblGrantResult.ForeColor = System.Drawing.Color.FromArgb(20, 100, 20);
        }
    }
    /// <summary>
    /// Pairs a failed grant's exception with its owning scope. Show writes the exception message in
    /// dark red to the same label ShowGranted uses.
    /// </summary>
    private sealed class GrantFailureNotice
    {
        public Exception ex;
        public LogonRightGrantScope owner;
        internal void Show()
        {
            owner.databasePage.lblGrantResult.Text = "✘ " + ex.Message;
            owner.databasePage.lblGrantResult.ForeColor = System.Drawing.Color.FromArgb(160, 30, 30);
        }
    }
    private sealed class LogonRightCheckScope
    {
        public string acct;
        public AppSettingsDatabasePageScope databasePage;
        /// <summary>
        /// The rights query runs on the caller's thread. If the control has no window handle,
        /// BeginInvoke cannot be used, so the in-flight flag is cleared directly and the result is
        /// dropped. Every path clears _recheckInFlight, so a later recheck can start.
        /// </summary>
        internal void CheckLogonRight()
        {
            var (ok, _) = CaSyncServiceHelper.HasLogonAsServiceRight(acct);
            if (!databasePage.appSettingsSection.gjy.gcc.fzg.IsHandleCreated)
            {
                databasePage._recheckInFlight = false;
                return;
            }
            // Result fields and the flag are updated together on the UI thread before RefreshCaSyncServiceStatus reads
            // them.
            databasePage.appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(() =>
            {
                databasePage._logonAsServiceGranted = ok;
                databasePage._logonCheckedAccount = acct;
                databasePage._recheckInFlight = false;
                databasePage.RefreshCaSyncServiceStatus();
            }));
        }
    }
    private sealed class ServiceInstallScope
    {
        public string acct;
        public string password;
        public AppSettingsDatabasePageScope databasePage;
        /// <summary>
        /// The service owner is recorded under CaSyncServiceOwner as soon as the install succeeds,
        /// before the handle check. A closed window therefore skips only the label update, not that
        /// record.
        /// </summary>
        internal void InstallSyncService()
        {
            var (ok, msg) = CaSyncServiceHelper.InstallService(acct, password);
            if (ok)
                AuditService.SetAppKv("CaSyncServiceOwner", Environment.MachineName);
            if (!databasePage.appSettingsSection.gjy.gcc.fzg.IsHandleCreated) return;
            // On the UI thread, the label shows the helper's message with a check or cross in
            // green or red, and then the service status is refreshed.
            databasePage.appSettingsSection.gjy.gcc.fzg.BeginInvoke(new Action(() =>
            {
                databasePage.lblSvcStatus.Text = $"{(ok ? "✔ " : "✘ ")}{msg}";
                databasePage.lblSvcStatus.ForeColor = ok
                    ? System.Drawing.Color.FromArgb(20, 100, 20)
                    : System.Drawing.Color.FromArgb(160, 30, 30);
                databasePage.RefreshCaSyncServiceStatus();
            }));
        }
    }
}
