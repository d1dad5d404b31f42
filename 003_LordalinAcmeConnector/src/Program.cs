/*
 * Starts the connector as a Windows service with one HTTPS listener whose port and certificate
 * thumbprint come from app KV settings, and whose certificate is picked per handshake by
 * EndpointTlsResolver. A middleware checks /acme and /directory requests against LicenseGate,
 * which caches the LicenseStatus setting for 60 seconds. The routes are /healthz, /directory,
 * /acme/new-nonce and whatever AcmeEndpoints.MapAcme adds. A startup exception is written to a
 * crash file and the Windows event log, then rethrown.
 */
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting;
using System.Text.Json;

namespace Lordalin.AcmeConnector;

public static class Program
{
    public const string ServiceName = "LordalinAcmeConnector";

    public static void Main(string[] args)
    {
        try { MainCore(args); }
        catch (Exception ex)
        {
            TryLogCrash(ex);
            // Rethrowing after logging lets the process still fail, so the service host sees the
            // crash.
            throw;
        }
    }

    private static void MainCore(string[] args)
    {
        var port = AcmeDbAccess.GetAppKvInt("AcmeDirectoryPort", 8443);
        var thumbprint = AcmeDbAccess.GetAppKv("AcmeEndpointCertThumbprint", "");
        // One resolver is captured by the selector below, so its five-minute certificate cache is
        // shared by every handshake on the listener.
        var resolver = new EndpointTlsResolver(thumbprint);
        AcmeFileLog.Info($"ACME Connector starting — port {port}, {(string.IsNullOrEmpty(thumbprint) ? "no TLS thumbprint configured" : "TLS thumbprint " + thumbprint)}.");

        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService(o => o.ServiceName = ServiceName);
        if (OperatingSystem.IsWindows()) builder.Logging.AddEventLog(s => s.SourceName = ServiceName);

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            // The selector runs on each TLS handshake; Resolve returns the cached leaf inside its
            // window and otherwise looks in the store again, so a rotated certificate is picked up
            // without a restart.
            k.ListenAnyIP(port, listen =>
                listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => resolver.Resolve()));
        });

        var app = builder.Build();

        try
        {
            // Any failure here or in the log line is swallowed, so it can never stop the host from
            // reaching Run.
            app.Services.GetService(typeof(Microsoft.Extensions.Logging.ILoggerFactory));
            AcmeFileLog.Info("ACME Connector host built; entering Run.");
        }
        catch { }

        // Liveness: reports the service name, the license state and the current time.
        // Deliberately outside the /acme surface.
        app.MapGet("/healthz", () => Results.Text(
            $"ok\nservice={ServiceName}\nlicensed={LicenseGate.IsLicensed()}\nutc={DateTime.UtcNow:O}",
            "text/plain"));

        // License bar: the ACME surface and the directory run only while the install is fully
        // Licensed. The health probe stays outside the license gate.
        app.Use(async (ctx, next) =>
        {
            // StartsWithSegments matches "/acme" and "/acme/new-order" but not "/acmex";
            // "/directory" must match exactly, and /healthz always passes through.
            if (ctx.Request.Path.StartsWithSegments("/acme") || ctx.Request.Path == "/directory")
            {
                if (!LicenseGate.IsLicensed())
                {
                    // The gate answers 503 with an ACME problem body and returns without calling
                    // next, so no ACME handler runs.
                    ctx.Response.StatusCode = 503;
                    await ctx.Response.WriteAsJsonAsync(AcmeProblem(
                        "urn:ietf:params:acme:error:unauthorized",
                        "The Lordalin ACME Connector requires a full license. It is disabled in trial/expired mode."));
                    return;
                }
            }
            await next();
        });

        // Directory: the only unauthenticated ACME endpoint. URLs are built from the request's
        // scheme and host.
        app.MapGet("/directory", (HttpRequest req) =>
        {
            var origin = $"{req.Scheme}://{req.Host}";
            return Results.Json(new Dictionary<string, object>
            {
                ["newNonce"] = $"{origin}/acme/new-nonce",
                ["newAccount"] = $"{origin}/acme/new-account",
                ["newOrder"] = $"{origin}/acme/new-order",
                ["revokeCert"] = $"{origin}/acme/revoke-cert",
                ["keyChange"] = $"{origin}/acme/key-change",
                ["meta"] = new Dictionary<string, object>
                {
                    ["website"] = "https://lordalin.ca",
                    ["externalAccountRequired"] = AcmeDbAccess.GetAppKvBool("AcmeRestrictedMode", true),
                },
            });
        });

        // Fresh nonce. RFC 8555: GET (and HEAD) on the nonce URL issues one without an order.
        app.MapMethods("/acme/new-nonce", new[] { "GET", "HEAD" }, (HttpRequest req) =>
        {
            // Each call stores a new nonce in NonceStore; it is valid for one use within 30
            // minutes.
            req.HttpContext.Response.Headers["Replay-Nonce"] = NonceStore.Issue();
            req.HttpContext.Response.Headers.CacheControl = "no-store";
            // HEAD is answered with 200, GET with 204; neither writes a body.
            return Results.StatusCode(HttpMethods.IsHead(req.Method) ? 200 : 204);
        });

        AcmeEndpoints.MapAcme(app);
        app.Run();
    }

    private static object AcmeProblem(string type, string detail)
        => new Dictionary<string, object> { ["type"] = type, ["detail"] = detail };

    private static void TryLogCrash(Exception ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrivaRia", "Lordalin", "Logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "acme-connector-crash.log"),
                $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC [{ex.GetType().Name}] {ex.Message}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }

        try
        {
            // Each sink has its own empty catch, so a failed file write doesn't block the event
            // log attempt, and neither hides the original exception.
            using var log = new System.Diagnostics.EventLog("Application") { Source = ServiceName };
            log.WriteEntry($"Lordalin.AcmeConnector failed during startup: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex}", System.Diagnostics.EventLogEntryType.Error);
        }
        catch { }
    }
}

/// <summary>
/// Full-licence gate for the ACME endpoints. Reads the LicenseStatus app KV and caches the answer
/// for 60 seconds; anything other than "Licensed" closes the gate.
/// </summary>
internal static class LicenseGate
{
    private static readonly object _lock = new();
    private static bool _licensed = false;
    private static DateTime _checkedUntilUtc = DateTime.MinValue;

    public static bool IsLicensed()
    {
        lock (_lock)
        {
            // Holding the lock while refreshing means that after expiry only one caller reads the
            // setting, and the rest get the new answer.
            if (DateTime.UtcNow < _checkedUntilUtc)
                return _licensed;
            var kv = AcmeDbAccess.GetAppKv("LicenseStatus", "");
            // Any value other than "Licensed", in any letter case, including a missing or empty
            // one, closes the gate.
            _licensed = string.Equals(kv, "Licensed", StringComparison.OrdinalIgnoreCase);
            _checkedUntilUtc = DateTime.UtcNow.AddSeconds(60);
            // While unlicensed, this warning repeats at most once per 60-second refresh.
            if (!_licensed)
                AcmeFileLog.Warn($"License gate: install is not fully Licensed (status='{kv}') — ACME endpoints return 503.");
            return _licensed;
        }
    }
}
