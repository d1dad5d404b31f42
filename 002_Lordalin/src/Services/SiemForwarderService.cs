/*
 * Forwards audit events to a configured security event collector in the background. Send loads the
 * settings, stops when no collector type is set, and starts a task that picks one sender by the
 * SiemType string. Each sender reads its endpoint, credential and options from that settings
 * object and returns whether the collector accepted the event. The HTTP senders share the JSON
 * shape built by BuildEventPayload, while the syslog sender wraps a LEEF or CEF line whose fields
 * pass through Esc. Failures are logged verbosely rather than thrown back to the caller.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Lordalin.Models;

namespace Lordalin.Services
{
    /// <summary>
    /// Holds no fields, so concurrent Send calls share no state; each sender creates and disposes
    /// its own client and request.
    /// </summary>
    public static class SiemForwarderService
    {
        // ----- Contract -----
        public sealed record SiemEvent(
            int    EventId,
            string Action,
            string Category,
            string Description,
            string Actor,
            string Machine,
            string Target,
            string Details,
            bool   Success,
            DateTime TimestampUtc);

        // ----- Public entry -----
        // Fire-and-forget. No-op when SIEM is disabled or set to None. Caller never needs to await this.
        public static void Send(SiemEvent evt)
        {
            // Settings are read on the caller's thread at every call and captured by the
            // background task, so a settings change takes effect from the next event on.
            AppSettings cfg;
            try { cfg = AppSettings.Load(); }
            catch (Exception ex) { AppLogger.Verbose("SIEM: cannot load settings: " + ex.Message); return; }

            // The comparison with "None" is case-sensitive; any other unrecognised value falls to
            // the default arm below and is logged as a false result.
            if (string.IsNullOrWhiteSpace(cfg.SiemType) || cfg.SiemType == "None")
                return;

            // The task is discarded on purpose, and every exception inside it is caught, so
            // nothing surfaces to the caller or goes unobserved.
            _ = Task.Run(async () =>
            {
                // The five-second limit bounds the HTTP senders only; the token source is disposed
                // when the lambda finishes.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                try
                {
                    bool ok = cfg.SiemType switch
                    {
                        "Splunk"    => await SendSplunkAsync(cfg, evt, cts.Token),
                        "Sentinel"  => await SendSentinelAsync(cfg, evt, cts.Token),
                        "QRadar"    => SendQRadarSyslog(cfg, evt),
                        "Elastic"   => await SendElasticAsync(cfg, evt, cts.Token),
                        "Securonix" => await SendSecuronixAsync(cfg, evt, cts.Token),
                        _           => false
                    };
                    if (!ok) AppLogger.Verbose($"SIEM[{cfg.SiemType}] send returned false for action={evt.Action} id={evt.EventId}");
                }
                catch (Exception ex) { AppLogger.Verbose($"SIEM[{cfg.SiemType}] send failed for action={evt.Action}: {ex.GetType().Name}: {ex.Message}"); }
            });
        }

        // ----- Vendors -----

        private static async Task<bool> SendSplunkAsync(AppSettings cfg, SiemEvent evt, System.Threading.CancellationToken ct)
        {
            // Both an endpoint and a token are required; without them nothing is sent and Send
            // logs a false result.
            if (string.IsNullOrWhiteSpace(cfg.SiemEndpoint) || string.IsNullOrWhiteSpace(cfg.SiemToken)) return false;
            // When SiemIndex is blank, index is set to null, and default serializer options still
            // write it as "index": null.
            var payload = JsonSerializer.Serialize(new
            {
                time = new DateTimeOffset(evt.TimestampUtc, TimeSpan.Zero).ToUnixTimeSeconds(),
                host = evt.Machine,
                source = "Lordalin",
                sourcetype = string.IsNullOrWhiteSpace(cfg.SiemLogType) ? "lordalin:audit" : cfg.SiemLogType,
                index = string.IsNullOrWhiteSpace(cfg.SiemIndex) ? null : cfg.SiemIndex,
                @event = BuildEventPayload(evt),
            });
            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Post, cfg.SiemEndpoint!)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json"),
            };
            // TryAddWithoutValidation lets the non-standard "Splunk <token>" scheme pass without
            // header parsing.
            req.Headers.TryAddWithoutValidation("Authorization", "Splunk " + cfg.SiemToken);
            using var resp = await http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }

        private static async Task<bool> SendSentinelAsync(AppSettings cfg, SiemEvent evt, System.Threading.CancellationToken ct)
        {
            // The workspace id and the base64 shared key reuse the endpoint and secondary endpoint
            // settings, trimmed so stray spaces do not reach the host name or the key decoder.
            var workspaceId = (cfg.SiemEndpoint ?? "").Trim();
            var sharedKey   = (cfg.SiemSecondaryEndpoint ?? "").Trim();   // base64 shared key from Log Analytics workspace
            if (string.IsNullOrEmpty(workspaceId) || string.IsNullOrEmpty(sharedKey)) return false;

            var logType = string.IsNullOrWhiteSpace(cfg.SiemLogType) ? "Lordalin" : cfg.SiemLogType!;
            // The event is wrapped in a one-element JSON array.
            var json = JsonSerializer.Serialize(new[] { BuildEventPayload(evt) });
            // The body is encoded once, so the length that is signed matches the bytes actually
            // sent. For a body of 300 UTF-8 bytes, the second line of the signed string is "300".
            var bodyBytes = Encoding.UTF8.GetBytes(json);

            // RFC1123 date format per Sentinel/Log Analytics HTTP Data Collector API.
            var rfc1123 = DateTime.UtcNow.ToString("r", System.Globalization.CultureInfo.InvariantCulture);

            // Signature = HMAC-SHA256 over the canonical string, base64-encoded.
            var stringToSign = $"POST\n{bodyBytes.Length}\napplication/json\nx-ms-date:{rfc1123}\n/api/logs";
            byte[] keyBytes;
            // A key that is not valid base64 is logged and makes the method return false before
            // any request is built.
            try { keyBytes = Convert.FromBase64String(sharedKey); }
            catch { AppLogger.Verbose("SIEM[Sentinel]: shared key is not valid base64 — signature cannot be computed."); return false; }

            using var hmac = new HMACSHA256(keyBytes);
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            var authHeader = "SharedKey " + workspaceId + ":" + signature;

            // The workspace id becomes part of the host name, so it must be a bare id and not a
            // URL.
            var uri = $"https://{workspaceId}.ods.opinsights.azure.com/api/logs?api-version=2016-04-01";
            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new ByteArrayContent(bodyBytes),
            };
            // ByteArrayContent carries no content type of its own; this value must match the
            // "application/json" inside the signed string.
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            req.Headers.TryAddWithoutValidation("Authorization", authHeader);
            req.Headers.TryAddWithoutValidation("Log-Type", logType);
            // The same rfc1123 value that was signed is sent here; formatting the time a second
            // time could produce a different second and break the signature.
            req.Headers.TryAddWithoutValidation("x-ms-date", rfc1123);
            req.Headers.TryAddWithoutValidation("time-generated-field", "TimestampUtc");
            using var resp = await http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }

        private static bool SendQRadarSyslog(AppSettings cfg, SiemEvent evt)
        {
            if (string.IsNullOrWhiteSpace(cfg.SiemEndpoint)) return false;
            // SiemPort is used only when it is greater than zero; otherwise the port falls back to
            // 514.
            var port = cfg.SiemPort > 0 ? cfg.SiemPort! : 514;
            // An unset format means LEEF, and any value other than "CEF" (in any case) also gives
            // LEEF.
            var useCef = (cfg.SiemFormat ?? "LEEF").Equals("CEF", StringComparison.OrdinalIgnoreCase);

            string body = useCef ? FormatCef(evt) : FormatLeef(evt);
            // Syslog local0 facility + severity (info / warning). Header format is RFC5424-ish.
            int severity = evt.Success ? 6 /*info*/ : 4 /*warning*/;
            // With local0 as facility 16, success gives priority 8*16+6 = 134 and failure gives
            // 8*16+4 = 132.
            int priority = 8 * 16 + severity;   // local0 + severity
            // The header carries the send time and this host's name, while the body keeps the
            // event's own timestamp and machine.
            string header = $"<{priority}>1 {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {Environment.MachineName} Lordalin - - - ";
            var framed = Encoding.UTF8.GetBytes(header + body);

            try
            {
                // Only "TCP" (in any case) selects TCP; null or any other value sends over UDP.
                if (string.Equals(cfg.SiemProtocol, "TCP", StringComparison.OrdinalIgnoreCase))
                {
                    using var tcp = new TcpClient();
                    var iar = tcp.BeginConnect(cfg.SiemEndpoint!, port, null, null);
                    // This sender is not given the cancellation token, so it uses its own
                    // three-second connect wait; on timeout the client is disposed by its using
                    // declaration.
                    if (!iar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3))) return false;
                    tcp.EndConnect(iar);
                    using var ns = tcp.GetStream();
                    ns.Write(framed, 0, framed.Length);
                    // A trailing newline marks the end of a message on the TCP stream; UDP sends
                    // one datagram per message and needs no terminator.
                    var nl = new[] { (byte)'\n' };
                    ns.Write(nl, 0, 1);
                }
                else
                {
                    using var udp = new UdpClient();
                    udp.Send(framed, framed.Length, cfg.SiemEndpoint!, port);
                }
                // True means only that the bytes left this host; UDP gives no confirmation of
                // delivery.
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Verbose($"SIEM[QRadar]: syslog send to {cfg.SiemEndpoint}:{port}/{cfg.SiemProtocol} failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        private static async Task<bool> SendElasticAsync(AppSettings cfg, SiemEvent evt, System.Threading.CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(cfg.SiemEndpoint) || string.IsNullOrWhiteSpace(cfg.SiemToken)) return false;
            var endpoint = cfg.SiemEndpoint!.TrimEnd('/');

            string payload;
            if (endpoint.EndsWith("/_bulk", StringComparison.OrdinalIgnoreCase))
            {
                // NDJSON for _bulk: an action header line first, then the JSON body line.
                var header = JsonSerializer.Serialize(new { index = new { _index = string.IsNullOrWhiteSpace(cfg.SiemLogType) ? "lordalin-audit" : cfg.SiemLogType } });
                var body   = JsonSerializer.Serialize(BuildEventPayload(evt));
                payload = header + "\n" + body + "\n";
            }
            else
            {
                // Any other path receives a single JSON document with no action line.
                payload = JsonSerializer.Serialize(BuildEventPayload(evt));
            }

            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/x-ndjson"),
            };
            // The token is sent under the "ApiKey" authorization scheme.
            req.Headers.TryAddWithoutValidation("Authorization", "ApiKey " + cfg.SiemToken);
            using var resp = await http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }

        private static async Task<bool> SendSecuronixAsync(AppSettings cfg, SiemEvent evt, System.Threading.CancellationToken ct)
        {
            // The SiemEndpoint is expected to be the full ingestion URL provisioned by the Securonix tenant.
            if (string.IsNullOrWhiteSpace(cfg.SiemEndpoint) || string.IsNullOrWhiteSpace(cfg.SiemToken)) return false;
            var payload = JsonSerializer.Serialize(BuildEventPayload(evt));
            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Post, cfg.SiemEndpoint!)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json"),
            };
            // The token goes in an X-API-Key header rather than in Authorization.
            req.Headers.TryAddWithoutValidation("X-API-Key", cfg.SiemToken);
            using var resp = await http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }

        // ----- Helpers -----

        private static object BuildEventPayload(SiemEvent e) => new
        {
            timestamp = e.TimestampUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            eventId   = e.EventId,
            action    = e.Action,
            category  = e.Category,
            description = e.Description,
            actor     = e.Actor,
            machine   = e.Machine,
            target    = e.Target,
            details   = e.Details,
            success   = e.Success,
            source    = "Lordalin",
        };

        // LEEF 2.0: LEEF:2.0|Vendor|Product|Version|EventID|<tab-delimited attributes>
        public static string FormatLeef(SiemEvent e)
            => $"LEEF:2.0|BrivaRia|Lordalin|1.0|{e.EventId}|"
             + $"cat={Esc(e.Category)}\tact={Esc(e.Action)}\tactor={Esc(e.Actor)}\t"
             + $"src={Esc(e.Machine)}\ttarget={Esc(e.Target)}\tmsg={Esc(e.Description)}\t"
             + $"details={Esc(e.Details)}\toutcome={(e.Success ? "success" : "failure")}\t"
             + $"ts={e.TimestampUtc:yyyy-MM-ddTHH:mm:ss.fffZ}";

        // CEF:0 with space-delimited extension.
        public static string FormatCef(SiemEvent e)
        {
            // The severity is 3 for success and 6 for failure.
            int sev = e.Success ? 3 : 6;
            // The rt value is milliseconds since the Unix epoch, so 1970-01-01T00:00:01Z gives
            // 1000.
            var ext = $"act={Esc(e.Action)} cat={Esc(e.Category)} suser={Esc(e.Actor)} src={Esc(e.Machine)} "
                    + $"dhost={Esc(e.Target)} msg={Esc(e.Description)} outcome={(e.Success ? "success" : "failure")} "
                    + $"rt={new DateTimeOffset(e.TimestampUtc, TimeSpan.Zero).ToUnixTimeMilliseconds()}";
            // The header carries the event id and the action text as given, while the escaped
            // fields go in the extension after the last pipe.
            return $"CEF:0|BrivaRia|Lordalin|1.0|{e.EventId}|{e.Action}|{sev}|{ext}";
        }

        // LEEF/CEF escape: backslash, pipe, equals, and any control char collapsed to a space.
        private static string Esc(string? v)
        {
            // Null or empty values become an empty string, so the field is written with nothing
            // after its equals sign, for example "act=".
            if (string.IsNullOrEmpty(v)) return "";
            // Backslashes are doubled first so the escapes added afterwards are not doubled again.
            // For example, "a|b" becomes "a\|b"; if pipes were escaped first, the backslash pass
            // would turn it into "a\\|b".
            return v.Replace("\\", "\\\\")
                    .Replace("|",  "\\|")
                    .Replace("=",  "\\=")
                    .Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        }
    }
}
