using System.ServiceProcess;

namespace Lordalin.Services;

/// <summary>
/// Restart helper for the Active Directory Certificate Services daemon on
/// a remote CA host.
/// </summary>
public static class CaServiceControl
{
    private const string ServiceName = "CertSvc";

    /// <summary>
    /// CA config "HOSTNAME\Common Name" → leading hostname.
    /// </summary>
    public static string HostFromConfig(string caConfig)
    {
        if (string.IsNullOrWhiteSpace(caConfig))
            return "";
        int idx = caConfig.IndexOf('\\');
        // With no backslash, or a backslash at position 0, the whole string is returned unchanged.
        // Example: "ca01\Corp Issuing CA" gives "ca01".
        return idx > 0 ? caConfig[..idx] : caConfig;
    }

    /// <summary>
    /// Restarts the CertSvc service on the named host via ServiceController.
    /// </summary>
    public static (bool Ok, string Detail) Restart(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return (false, "No host specified.");

        var stopTimeout = TimeSpan.FromSeconds(45);
        var startTimeout = TimeSpan.FromSeconds(60);

        try
        {
            using var svc = new ServiceController(ServiceName, host);
            // Reading Status makes the controller query the remote service, so a missing service
            // or unreachable host shows up here as InvalidOperationException.
            _ = svc.Status; // forces the controller to bind to the service

            // Stop is skipped when the service is already stopped or stopping, but the wait below
            // still runs so Start is only attempted once it is fully stopped.
            if (svc.Status != ServiceControllerStatus.Stopped &&
                svc.Status != ServiceControllerStatus.StopPending)
            {
                svc.Stop();
            }

            // Waiting for Stopped before Start is required; Start on a service that is still
            // stopping throws InvalidOperationException.
            svc.WaitForStatus(ServiceControllerStatus.Stopped, stopTimeout);

            svc.Start();
            svc.WaitForStatus(ServiceControllerStatus.Running, startTimeout);

            return (true, $"{ServiceName} on {host} restarted.");
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return (false, $"Timed out waiting for {ServiceName} on {host} to change state.");
        }
        catch (InvalidOperationException ex)
        {
            return (false, $"Cannot reach {ServiceName} on {host}: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, $"Restart failed on {host}: {ex.Message}");
        }
    }
}
