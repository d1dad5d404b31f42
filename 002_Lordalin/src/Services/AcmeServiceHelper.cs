using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Lordalin.Helpers;

namespace Lordalin.Services;

/// <summary>
/// Manage the LordalinAcmeConnector Windows service: IsInstalled via ServiceController,
/// sc create -> description -> failure -> start.
/// </summary>
public static class AcmeServiceHelper
{
    public const string ServiceName = "LordalinAcmeConnector";
    public const string ServiceDisplayName = "Lordalin ACME Connector";
    public const string ServiceDescription =
        "Serves the ACME (RFC 8555) directory so Linux/other ACME clients can obtain Server-Authentication " +
        "certificates from ADCS, gated by domain control + Authorized Domains. Runs under the ACME gMSA " +
        "(the issuing template's sole enroller).";

    public static bool IsInstalled()
    {
        // Any failure to enumerate services reads as "not installed", so a later sc create may
        // still fail because the service exists.
        try { return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, ServiceName, System.StringComparison.OrdinalIgnoreCase)); }
        catch (System.Exception ex) { AppLogger.Verbose("Acme IsInstalled check failed: " + ex.Message); return false; }
    }

    public static ServiceControllerStatus? GetStatus()
    {
        // Null means the status could not be read, including when the service does not exist.
        try { using var sc = new ServiceController(ServiceName); return sc.Status; }
        catch { return null; }
    }

    /// <summary>
    /// Create the service bound to <paramref name="gmsaAccount"/> (e.g.
    /// "CONTOSO\LordalinACME$" or just "LordalinACME$"), set its description, wire auto-restart
    /// failure actions, and start it.
    /// </summary>
    public static (bool ok, string message) InstallAndStart(string gmsaAccount)
    {
        try
        {
            // An existing service is only started when it is not already running; its account and
            // binary path are left as they are.
            if (IsInstalled())
            {
                var status = GetStatus();
                if (status == ServiceControllerStatus.Running || status == ServiceControllerStatus.StartPending)
                    return (true, $"Service '{ServiceName}' is already installed.");
                var (xrc, xout) = ProcessHelper.RunProcess("sc", new[] { "start", ServiceName }, 30000);
                string xtail = string.Join(" | ", xout.Where(l => !string.IsNullOrWhiteSpace(l)).Take(6));
                if (xrc != 0) return (false, $"Service '{ServiceName}' is installed but failed to start (exit {xrc}): {xtail}");
                return (true, $"Service '{ServiceName}' is already installed and was started.");
            }

            string account = (gmsaAccount ?? "").Trim();
            if (string.IsNullOrEmpty(account)) return (false, "No gMSA account was provided for the service identity.");
            // Managed service account names end in '$'; the suffix is added only when it is
            // missing, so "LordalinACME" and "LordalinACME$" give the same account.
            if (!account.EndsWith("$", System.StringComparison.Ordinal)) account += "$";
            // A bare account name is qualified with the current user's domain, e.g. "LordalinACME$"
            // becomes "CONTOSO\LordalinACME$".
            if (!account.Contains('\\')) account = System.Environment.UserDomainName + "\\" + account;

            string? binary = AcmeProvisioningService.FindAcmeServiceBinary();
            if (string.IsNullOrEmpty(binary))
                return (false,
                    "Could not locate Lordalin.AcmeConnector.exe — build/ship the Lordalin.AcmeConnector project so the " +
                    "binary sits alongside Lordalin.exe (or in the installer payload).");

            // binPath and obj each need their own space AFTER the '=' (per-pair rule).
            var args = new List<string> { "create", ServiceName, "binPath=", "\"" + binary + "\"", "DisplayName=", ServiceDisplayName,
                                          "start=", "auto", "obj=", account };
            AppLogger.Verbose($"Acme InstallService: sc create {ServiceName} obj={account} binPath=\"{binary}\"");
            var (rc, lines) = ProcessHelper.RunProcess("sc", args.ToArray(), 30000);
            // Only the first six non-blank output lines go into the message, to keep it short.
            string tail = string.Join(" | ", lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(6));
            if (rc != 0) return (false, $"sc create failed (exit {rc}): {tail}");

            // Best-effort description + failure actions (non-fatal).
            ProcessHelper.RunProcess("sc", new[] { "description", ServiceName, ServiceDescription }, 10000);
            // Failure actions restart the service after 5 s, 15 s, then 30 s; the failure count
            // resets after 86400 seconds (one day) without a failure.
            ProcessHelper.RunProcess("sc", new[] { "failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/30000" }, 10000);

            var (src, sout) = ProcessHelper.RunProcess("sc", new[] { "start", ServiceName }, 30000);
            string stail = string.Join(" | ", sout.Where(l => !string.IsNullOrWhiteSpace(l)).Take(6));
            // The service stays installed when start fails, and the next install call tries to
            // start the existing service.
            if (src != 0)
            {
                AuditService.Log("InstallAcmeService", account, $"Service created but failed to start (exit {src}): {stail}", false);
                return (false, $"Service '{ServiceName}' created but failed to start (exit {src}): {stail}. " +
                               "Confirm the gMSA has 'Log on as a service' and this host can retrieve its managed password.");
            }

            AuditService.Log("InstallAcmeService", account, $"Service '{ServiceName}' installed under {account} and started (binPath={binary}).", true);
            return (true, $"Service '{ServiceName}' installed under {account} and started.");
        }
        catch (System.Exception ex)
        {
            AppLogger.Error("Acme InstallAndStart failed: " + ex.Message);
            return (false, ex.Message);
        }
    }

    /// <summary>Stop (best effort) and sc-delete the service.</summary>
    public static (bool ok, string message) RemoveService()
    {
        try
        {
            if (!IsInstalled()) return (true, $"Service '{ServiceName}' is not installed (nothing to remove).");

            try
            {
                using var sc = new ServiceController(ServiceName);
                // Stop is only sent from other states; a service already stopping is left to
                // finish, and the 30 s wait may time out into the catch below.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, System.TimeSpan.FromSeconds(30));
                }
            }
            catch (System.Exception ex) { AppLogger.Verbose("Acme service stop (pre-delete) failed: " + ex.Message); }

            var (rc, lines) = ProcessHelper.RunProcess("sc", new[] { "delete", ServiceName }, 15000);
            string tail = string.Join(" | ", lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(6));
            if (rc != 0)
            {
                AuditService.Log("RemoveAcmeService", ServiceName, $"sc delete failed (exit {rc}): {tail}", false);
                return (false, $"sc delete failed (exit {rc}): {tail}");
            }

            AuditService.Log("RemoveAcmeService", ServiceName, $"Service '{ServiceName}' stopped and deleted.", true);
            return (true, $"Service '{ServiceName}' removed.");
        }
        catch (System.Exception ex)
        {
            AppLogger.Error("Acme RemoveService failed: " + ex.Message);
            return (false, ex.Message);
        }
    }
}
