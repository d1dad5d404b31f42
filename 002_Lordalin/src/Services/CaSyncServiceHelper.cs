using System.Diagnostics;
using System.ServiceProcess;
using Lordalin.Helpers;

namespace Lordalin.Services;

/// <summary>
/// Installs, starts, stops, removes, and queries the local 'LordalinCaSync'
/// Windows service (binary: Lordalin.SyncService.exe). Mirrors CA database
/// records into the Lordalin database under a host-resource check
/// (&gt;= 15% free CPU &amp; &gt;= 15% free RAM) so the sync cannot starve
/// the host's other workloads. Runs under the account chosen at install
/// time and is started automatically on boot.
/// </summary>
public static class CaSyncServiceHelper
{
    /// <summary>
    /// Every SCM lookup and sc command keys on this name, so renaming it leaves an already
    /// installed service unmanageable from here.
    /// </summary>
    public const string ServiceName = "LordalinCaSync";
    public const string ServiceDisplayName = "Lordalin CA Database Sync";
    public const string ServiceDescription =
        "Mirrors CA database records into the Lordalin database for fast Cert Finder lookups. " +
        "Checks every 15 seconds that the host has at least 15% free CPU and 15% free RAM. " +
        "Processes up to two CAs concurrently, one row at a time.";

    /// <summary>True if a service with the CaSync name is registered with the SCM.</summary>
    public static bool IsInstalled()
    {
        try
        {
            // Matching is case-insensitive, the same way the SCM treats service names.
            return ServiceController.GetServices()
                .Any(s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            AppLogger.Verbose($"CaSync IsInstalled check failed: {ex.Message}");
            // A failed query reads as "not installed", so Start, Stop and Remove then refuse to
            // act.
            return false;
        }
    }

    /// <summary>Live SCM status of the service, or null if it can't be queried.</summary>
    public static ServiceControllerStatus? GetStatus()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status;   // hits the SCM — actual runtime state
        }
        catch
        {
            // Any failure at all gives null, so callers cannot tell "missing" apart from
            // "unreachable".
            return null;          // not installed or not reachable
        }
    }

    /// <summary>
    /// Starts the service if it is installed and not already running.
    /// </summary>
    public static (bool Ok, string? Error) StartService()
    {
        try
        {
            if (!IsInstalled())
                return (false, $"Service '{ServiceName}' is not installed.");

            using var sc = new ServiceController(ServiceName);
            if (sc.Status == ServiceControllerStatus.Running)
                return (true, $"Service '{ServiceName}' is already running.");

            // Start throws unless the service is Stopped, so a pending or paused state gets up to
            // 15 s to settle first. A TimeoutException from that wait goes to the catch below.
            if (sc.Status != ServiceControllerStatus.Stopped &&
                sc.Status != ServiceControllerStatus.StopPending)
            {
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            }

            sc.Start();
            // If the service is not Running within 30 s this throws, and the call reports a
            // failure even though Start was already issued.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            AuditService.Log("CaSyncServiceStart", ServiceName,
                $"Service '{ServiceName}' started (status={sc.Status}).", true);
            return (true, $"Service '{ServiceName}' started.");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"CaSync StartService failed: {ex.Message}", null);
            AuditService.Log("CaSyncServiceStart", ServiceName, ex.Message, false);
            return (false, ex.Message);
        }
    }

    // True when an exported user-right line such as "SeServiceLogonRight = *S-1-5-19,*S-1-5-20"
    // lists the SID as one of its "*SID" entries (a SID that only starts another one does not count).
    internal static bool RightLineListsSid(string rightLine, string sid) =>
        rightLine.Split('=', ',').Any(e => e.Trim().Equals("*" + sid, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True if <paramref name="account"/> already holds the SE_SERVICE_LOGON_RIGHT
    /// (the "Log on as a service" user right) in local security policy.
    /// </summary>
    public static (bool Granted, string Detail) HasLogonAsServiceRight(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return (false, "No account specified.");

        // The GUID in the name keeps concurrent checks from overwriting each other's export.
        string tempPath = Path.Combine(Path.GetTempPath(), $"lordalin_logoncheck_{Guid.NewGuid():N}.cfg");
        try
        {
            string sid;
            // secedit lists accounts as "*<SID>", so the name must be turned into a SID before the
            // text can be matched.
            try { sid = ((System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(account).Translate(typeof(System.Security.Principal.SecurityIdentifier))).Value; }
            catch (Exception tex) { return (false, $"Could not resolve '{account}' to a SID: {tex.Message}"); }

            var (exit, _) = ProcessHelper.RunProcess("secedit",
                new[] { "/export", "/cfg", tempPath, "/areas", "USER_RIGHTS" },
                timeoutMs: 15_000);
            if (exit != 0) return (false, $"secedit /export failed (exit {exit}).");

            string raw = File.ReadAllText(tempPath, System.Text.Encoding.Unicode);
            // Only the first occurrence is used, and only the text from there to the end of its
            // line is searched.
            int idx = raw.IndexOf("SeServiceLogonRight", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return (false, "SeServiceLogonRight not present in local policy.");
            int lineEnd = raw.IndexOf('\n', idx); if (lineEnd < 0) lineEnd = raw.Length;
            bool has = RightLineListsSid(raw.Substring(idx, lineEnd - idx), sid);
            return (has, has ? $"{account} ({sid}) is in SeServiceLogonRight." : $"{account} ({sid}) is NOT in SeServiceLogonRight.");
        }
        catch (Exception ex)
        {
            return (false, $"Logon-as-service check failed: {ex.Message}");
        }
        finally
        {
            // Cleanup is best effort, so a locked temp file never hides the result.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Grants SE_SERVICE_LOGON_RIGHT ("Log on as a service") to an account
    /// via secedit. SCM does NOT grant this right, so an account bound to a
    /// service without it fails with error 1069 on every start. Requires
    /// elevation. No-op if already granted.
    /// </summary>
    public static (bool Ok, string? Error) GrantLogonAsServiceRight(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return (false, "No account specified.");
        AppLogger.Verbose($"GrantLogonAsServiceRight: begin account='{account}' host={Environment.MachineName}");

        // One base name is shared by the .cfg, .sdb and .log files and the .jfm, so the finally
        // block can remove them all.
        string temp    = Path.Combine(Path.GetTempPath(), $"lordalin_secpol_{Guid.NewGuid():N}");
        string cfgPath = temp + ".cfg";
        string dbPath  = temp + ".sdb";
        string logPath = temp + ".log";
        try
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                // secedit /configure needs elevation, so this check runs before any temp file or
                // policy work.
                if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                    return (false, "Run Lordalin as Administrator — editing User Rights Assignment requires elevation.");
            }

            // Resolve account name → SID.
            string sid;
            try   { sid = ((System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(account).Translate(typeof(System.Security.Principal.SecurityIdentifier))).Value; }
            catch (Exception sidEx) { return (false, $"Could not resolve '{account}' to a SID: {sidEx.Message}"); }

            var (exportExit, exportOutput) = ProcessHelper.RunProcess("secedit",
                new[] { "/export", "/cfg", cfgPath, "/areas", "USER_RIGHTS" },
                timeoutMs: 15_000);
            if (exportExit != 0)
                return (false, $"secedit /export failed (exit {exportExit}): {string.Join(" | ", exportOutput.Where(l => !string.IsNullOrWhiteSpace(l)).Take(3))}");

            // Export is UTF-16 with CRLF line endings.
            string content = File.ReadAllText(cfgPath, System.Text.Encoding.Unicode);

            int idx = content.IndexOf("SeServiceLogonRight", StringComparison.OrdinalIgnoreCase);
            int rightLineEnd = idx >= 0 ? content.IndexOf('\n', idx) : -1;
            if (idx >= 0 && rightLineEnd < 0) rightLineEnd = content.Length;

            // Returning here avoids rewriting local policy when the SID is already listed.
            if (idx >= 0 && RightLineListsSid(content[idx..rightLineEnd], sid))
            {
                AppLogger.Verbose($"GrantLogonAsServiceRight: {sid} already present — no-op.");
                return (true, $"{account} already has 'Log on as a service'.");
            }

            if (idx >= 0)
            {
                // The SID is appended as ",*<SID>" after the last entry on the existing line, so
                // the accounts already listed keep the right.
                int lineEnd = content.IndexOf('\n', idx); if (lineEnd < 0) lineEnd = content.Length;
                string existing = content[idx..lineEnd].TrimEnd('\r');
                // Append the SID to the existing SeServiceLogonRight line.
                content = content[..idx] + existing + ",*" + sid + content[lineEnd..];
            }
            else
            {
                int privIdx = content.IndexOf("[Privilege Rights]", StringComparison.OrdinalIgnoreCase);
                if (privIdx >= 0)
                {
                    // The new line goes straight after the section header line.
                    int insertAt = content.IndexOf('\n', privIdx) + 1;
                    content = content[..insertAt] + "SeServiceLogonRight = *" + sid + "\r\n" + content[insertAt..];
                }
                else
                {
                    // If the export has no section at all, a complete section is appended.
                    content += $"\r\n[Privilege Rights]\r\nSeServiceLogonRight = *{sid}\r\n";
                }
            }

            // Write back as UTF-16 + signature (Unicode BOM) — what secedit expects.
            File.WriteAllText(cfgPath, content, new System.Text.UnicodeEncoding(bigEndian: false, byteOrderMark: true));

            // A fresh database plus "/areas USER_RIGHTS" applies only the user-rights section of
            // the edited cfg to local policy.
            var (importExit, importOutput) = ProcessHelper.RunProcess("secedit",
                new[] { "/configure", "/db", dbPath, "/cfg", cfgPath, "/areas", "USER_RIGHTS", "/log", logPath, "/quiet" },
                timeoutMs: 30_000);
            if (importExit != 0)
            {
                string importErr = string.Join(" | ", importOutput.Where(l => !string.IsNullOrWhiteSpace(l)).Take(5));
                try
                {
                    if (File.Exists(logPath))
                    {
                        string log = File.ReadAllText(logPath);
                        // Only the last 400 characters of the log are kept, because the end of the
                        // log tends to hold the failing entry and the message stays short.
                        importErr += " || log: " + (log.Length <= 400 ? log : log[^400..]).Trim();
                    }
                }
                catch { }
                return (false, $"secedit /configure failed (exit {importExit}): {importErr}");
            }

            AppLogger.Verbose($"GrantLogonAsServiceRight: success for '{account}' (SID={sid}).");
            AuditService.Log("GrantLogonAsService", account,
                $"Log on as a service right granted via secedit (SID={sid})", true);
            return (true, $"Granted 'Log on as a service' to {account}.");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"GrantLogonAsServiceRight failed for '{account}': {ex.Message}", null);
            return (false, ex.Message);
        }
        finally
        {
            // The .jfm file is created beside the .sdb database, so it is removed along with the
            // others.
            foreach (var f in new[] { cfgPath, dbPath, logPath, temp + ".jfm" })
                try { if (File.Exists(f)) File.Delete(f); } catch { }
        }
    }

    /// <summary>
    /// Locate Lordalin.SyncService.exe. Prefers the copy deployed next to
    /// Lordalin.exe; falls back to a dev-build sibling path.
    /// </summary>
    public static string FindServiceBinary()
    {
        // Trailing separators are trimmed so that the ".." segments below climb from the real
        // folder.
        var here = AppContext.BaseDirectory.TrimEnd('\\', '/');

        // 1) Production / deployed layout: service binary next to Lordalin.exe.
        string deployed = Path.Combine(here, "Lordalin.SyncService.exe");
        if (File.Exists(deployed)) return deployed;

        // 2) Dev layout: Lordalin.exe lives at <solution>\Lordalin\bin\Debug\net8.0-windows\;
        //    the service binary is built into <solution>\Lordalin.SyncService\bin\Debug\net8.0-windows\win-x64\
        try
        {
            // Going up four levels passes net8.0-windows, Debug, bin and Lordalin and ends at the
            // solution folder.
            string solutionParent = Path.GetFullPath(Path.Combine(here, "..", "..", "..", ".."));
            string devPath = Path.Combine(solutionParent, "Lordalin.SyncService", "bin", "Debug",
                "net8.0-windows", "win-x64", "Lordalin.SyncService.exe");
            if (File.Exists(devPath)) return devPath;
        }
        catch { /* relative-path computation can throw on bizarre layouts */ }

        // An empty string means the binary was not found. InstallService checks for it.
        return "";
    }

    /// <summary>
    /// Creates the LordalinCaSync service with the given account as Log On account
    /// and the user password as service credential, configures failure recovery,
    /// and starts it.
    /// </summary>
    public static (bool Ok, string? Error) InstallService(string account, string password)
    {
        try
        {
            if (IsInstalled())
                return (false, $"Service '{ServiceName}' is already installed.");

            string binPath = FindServiceBinary();
            if (string.IsNullOrEmpty(binPath))
                return (false, "Could not locate Lordalin.SyncService.exe — build the Lordalin.SyncService project first, or ensure the binary ships alongside Lordalin.exe in the installer.");

            // gMSA ($-suffixed) accounts: no password — omit password= so SCM uses the
            // managed password. Anything else: supply the password.
            bool isGmsa = !string.IsNullOrEmpty(account) && account.TrimEnd().EndsWith("$", StringComparison.Ordinal);

            // sc expects each "key=" and its value as separate arguments, with the space between
            // them.
            var args = new List<string>
            {
                "create", ServiceName,
                "binPath=",     "\"" + binPath + "\"",
                "DisplayName=", ServiceDisplayName,
                "start=",       "auto",
                "obj=",         account,
            };
            if (!isGmsa)
            {
                args.Add("password=");
                args.Add(password ?? "");
            }
            // Service depends on the Server (LanmanServer) service.
            args.Add("depend=");
            args.Add("LanmanServer");

            // Any argument equal to the password is masked in the log, including an empty one when
            // no password was given.
            AppLogger.Verbose($"CaSync InstallService: sc {string.Join(" ", args.Select(a => a == (password ?? "") ? "<password>" : a))}");
            var (exit, output) = ProcessHelper.RunProcess("sc", args.ToArray(), timeoutMs: 30_000);
            string joined = string.Join(" | ", output.Where(l => !string.IsNullOrWhiteSpace(l)).Take(6));
            if (exit != 0)
                return (false, $"sc create failed (exit {exit}): {joined}");

            // Description — purely informational, non-fatal.
            ProcessHelper.RunProcess("sc", new[] { "description", ServiceName, ServiceDescription }, timeoutMs: 10_000);

            // 24-hour failure counter + restart after 5 s, then 15 s, then 30 s.
            ProcessHelper.RunProcess("sc",
                new[] { "failure", ServiceName, "reset=", "86400",
                               "actions=", "restart/5000/restart/15000/restart/30000" },
                timeoutMs: 10_000);

            // If the start fails the service stays registered, so a retry has to call
            // RemoveService first, because InstallService refuses when the service is already
            // installed.
            var (startExit, startOutput) = ProcessHelper.RunProcess("sc", new[] { "start", ServiceName }, timeoutMs: 30_000);
            string startJoined = string.Join(" | ", startOutput.Where(l => !string.IsNullOrWhiteSpace(l)).Take(6));
            if (startExit != 0)
            {
                AuditService.Log("CaSyncServiceInstall", account,
                    $"Service created but failed to start (exit {startExit}): {startJoined}",
                    success: false);
                return (false, $"Service created but failed to start (exit {startExit}): {startJoined}");
            }

            AuditService.Log("CaSyncServiceInstall", account,
                $"Service '{ServiceName}' installed and started (binPath={binPath})",
                success: true);
            return (true, $"Service '{ServiceName}' installed and started.");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"CaSync InstallService failed: {ex.Message}", null);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Graceful stop: asks SCM to transition the service to the Stopped state
    /// without deleting its registration.
    ///
    /// Clears the SCM failure-recovery actions BEFORE Stop — otherwise
    /// SCM may treat the intentional shutdown as a crash and respawn the
    /// service. The recovery actions are restored afterwards (so a future
    /// crash still recovers normally).
    /// </summary>
    public static (bool Ok, string? Error) StopService()
    {
        bool restoreRecovery = false;
        try
        {
            if (!IsInstalled())
                return (false, $"Service '{ServiceName}' is not installed.");

            // 1) Clear failure actions so SCM won't auto-restart after the
            //    intentional Stop.
            try
            {
                // Only an exception stops the restore. A non-zero sc exit still sets the flag, so
                // the finally block always rewrites the same recovery policy used at install.
                ProcessHelper.RunProcess("sc",
                    new[] { "failure", ServiceName, "reset=", "0", "actions=", "" },
                    timeoutMs: 10_000);
                restoreRecovery = true;
            }
            catch (Exception pfEx)
            {
                AppLogger.Warn($"CaSync StopService: could not clear recovery actions before stop: {pfEx.Message}");
            }

            using var sc = new ServiceController(ServiceName);
            // Returning early here still runs the finally block, which restores the recovery
            // actions.
            if (sc.Status == ServiceControllerStatus.Stopped)
                return (true, $"Service '{ServiceName}' is already stopped.");

            // Calling Stop again while StopPending would throw, so in that case the code only
            // waits.
            if (sc.Status != ServiceControllerStatus.StopPending)
                sc.Stop();

            try
            {
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // 2) Graceful stop didn't settle in the window. Force-kill the
                //    backing process so the service is definitively stopped.
                AppLogger.Warn("CaSync StopService: graceful stop timed out — attempting force-kill of LordalinCaSync process.");
                // Kills every process with that image name, not only the one SCM started.
                ForceKillServiceProcess();
                // Refresh is needed because a ServiceController caches Status until it is
                // refreshed.
                sc.Refresh();
                try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); }
                catch { sc.Refresh(); }
            }

            AuditService.Log("CaSyncServiceStop", ServiceName,
                $"Service '{ServiceName}' stopped (status={sc.Status}).", success: true);

            // The result comes from the final status, so a service that is still running after a
            // force-kill returns false.
            bool stopped = sc.Status == ServiceControllerStatus.Stopped;
            return (stopped,
                    stopped
                      ? $"Service '{ServiceName}' stopped."
                      : $"Service '{ServiceName}' did not reach Stopped state (status={sc.Status}).");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"CaSync StopService failed: {ex.Message}", null);
            AuditService.Log("CaSyncServiceStop", ServiceName, ex.Message, false);
            return (false, ex.Message);
        }
        finally
        {
            // 3) Restore the recovery actions whether Stop succeeded or not,
            //    so the service picks up its original restart policy for
            //    the next time it starts.
            if (restoreRecovery)
            {
                try
                {
                    ProcessHelper.RunProcess("sc",
                        new[] { "failure", ServiceName, "reset=", "86400",
                                       "actions=", "restart/5000/restart/15000/restart/30000" },
                        timeoutMs: 10_000);
                }
                catch (Exception pfEx)
                {
                    AppLogger.Warn($"CaSync StopService: could not restore recovery actions after stop: {pfEx.Message}");
                }
            }
        }
    }

    /// <summary>Stops (if needed) and deletes the service.</summary>
    public static (bool Ok, string? Error) RemoveService()
    {
        try
        {
            if (!IsInstalled())
                return (false, $"Service '{ServiceName}' is not installed.");

            // Best-effort stop before deleting.
            try
            {
                using var sc = new ServiceController(ServiceName);
                // Stop is skipped while the service is StopPending, because calling it then would
                // throw.
                if (sc.Status != ServiceControllerStatus.Stopped &&
                    sc.Status != ServiceControllerStatus.StopPending)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception stopEx)
            {
                // A failed stop does not block the delete. sc delete may only mark the service for
                // deletion until it stops.
                AppLogger.Verbose($"CaSync service stop (pre-delete) failed: {stopEx.Message}");
            }

            var (exit, output) = ProcessHelper.RunProcess("sc", new[] { "delete", ServiceName }, timeoutMs: 15_000);
            string joined = string.Join(" | ", output.Where(l => !string.IsNullOrWhiteSpace(l)).Take(6));
            if (exit != 0)
            {
                AuditService.Log("CaSyncServiceRemove", ServiceName,
                    $"sc delete failed (exit {exit}): {joined}", success: false);
                return (false, $"sc delete failed (exit {exit}): {joined}");
            }

            AuditService.Log("CaSyncServiceRemove", ServiceName,
                "Service 'LordalinCaSync' stopped and deleted.", success: true);
            return (true, $"Service '{ServiceName}' removed.");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"CaSync RemoveService failed: {ex.Message}", null);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Best-effort termination of any Lordalin.SyncService.exe process still
    /// running after a failed graceful Stop. Kills every process with that
    /// name (including its process tree).
    /// </summary>
    private static void ForceKillServiceProcess()
    {
        try
        {
            // The lookup uses the process name without ".exe".
            var procs = Process.GetProcessesByName("Lordalin.SyncService");
            if (procs.Length == 0)
            {
                AppLogger.Verbose("CaSync ForceKillServiceProcess: no Lordalin.SyncService process found.");
                return;
            }

            foreach (var p in procs)
            {
                try
                {
                    AppLogger.Warn($"CaSync ForceKillServiceProcess: killing PID {p.Id} (Lordalin.SyncService).");
                    // Child processes are killed too, so none of them keep the binary or its
                    // resources open.
                    p.Kill(entireProcessTree: true);
                    // The wait is bounded to 10 s per process so that a process which is slow to
                    // exit cannot hang Stop.
                    p.WaitForExit(milliseconds: 10_000);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"CaSync ForceKillServiceProcess: kill of PID {p.Id} failed: {ex.Message}");
                }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"CaSync ForceKillServiceProcess: enumeration failed: {ex.Message}");
        }
    }
}
