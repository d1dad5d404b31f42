using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Lordalin.AcmeConnector.Tests;

/// <summary>
/// Starts the real connector (Lordalin.AcmeConnector.dll, its own Main) as a child process on a
/// free loopback port, with a temp SQLite database made with the console's AppKv DDL, reached
/// through the AuditDbPath environment setting, and the stand-in CA store in a temp folder.
/// </summary>
public class ConnectorHost : IDisposable
{
    public const string EabKid = "team-a", EabHmac = "c2VjcmV0LWhtYWMta2V5LWZvci10ZXN0cy0wMTIzNDU2";
    public string Dir { get; } = Directory.CreateTempSubdirectory("lordalin-acme-").FullName;
    public string DbPath => Path.Combine(Dir, "lordalin.db");
    public string Base => $"https://127.0.0.1:{Port}";
    public int Port { get; }
    public ChallengeServer Challenges { get; } = new();
    public HttpClient Http { get; } = new(new HttpClientHandler
    {
        UseProxy = false,
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { Timeout = TimeSpan.FromSeconds(60) };
    private readonly Process _proc;

    public ConnectorHost(string licenseStatus)
    {
        Port = FreePort();
        string caStore = Path.Combine(Dir, "ca");
        SetKv("AcmeDirectoryPort", Port.ToString());
        SetKv("AuthorizedDomains", "lordalin.test");
        SetKv("AcmeRestrictedMode", "true");
        SetKv("AcmeCaConfigs", @"ca1.lordalin.test\LORDALIN-CA1;ca2.lordalin.test\LORDALIN-CA2");
        SetKv("AcmeTemplate", "LordalinWebServer");
        SetKv("AcmeClients", JsonSerializer.Serialize(new[] { new { KeyId = EabKid, HmacKey = EabHmac, Enabled = true } }));
        SetKv("LicenseStatus", licenseStatus);
        CaStandIn.Seed(caStore);

        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
        psi.ArgumentList.Add("exec");
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Lordalin.AcmeConnector.dll"));
        psi.Environment["AuditLiveDbType"] = "SQLite";
        psi.Environment["AuditDbPath"] = DbPath;
        psi.Environment["LORDALIN_CA_STORE"] = caStore;
        // The http-01 validator fetches http://NAME/.well-known/... through the machine's proxy
        // setting: here that is the test's own challenge server on loopback.
        psi.Environment["http_proxy"] = $"http://127.0.0.1:{Challenges.Port}";
        psi.Environment["no_proxy"] = "";
        foreach (var v in new[] { "ASPNETCORE_URLS", "ASPNETCORE_HTTP_PORTS", "ASPNETCORE_HTTPS_PORTS", "https_proxy", "HTTPS_PROXY", "all_proxy" })
            psi.Environment.Remove(v);
        _proc = Process.Start(psi)!;
        for (var until = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
        {
            try { if (Http.GetAsync(Base + "/healthz").Result.IsSuccessStatusCode) break; }
            catch when (DateTime.UtcNow < until && !_proc.HasExited) { }
        }
    }

    public void SetKv(string key, string value)
    {
        using var c = new SqliteConnection("Data Source=" + DbPath);
        c.Open();
        using var cmd = c.CreateCommand();
        // The console's own SQLite DDL for AppKv (AuditService), then an upsert with parameters.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS AppKv (Key TEXT PRIMARY KEY NOT NULL, Value TEXT NOT NULL DEFAULT '');" +
                          "INSERT INTO AppKv ([Key],[Value]) VALUES (@k,@v) ON CONFLICT([Key]) DO UPDATE SET [Value]=excluded.[Value]";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    public async Task<string> NonceAsync()
    {
        using var r = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, Base + "/acme/new-nonce"));
        return r.Headers.GetValues("Replay-Nonce").First();
    }

    /// <summary>POSTs a flattened JWS; url defaults to Base + path and the nonce to a fresh one.</summary>
    public async Task<Reply> PostAsync(string path, object? payload, AcmeKey key, string? kid, string? url = null, string? nonce = null)
    {
        string body = key.Sign(payload, url ?? Base + path, nonce ?? await NonceAsync(), kid);
        var content = new StringContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
        using var r = await Http.PostAsync(Base + path, content);
        return new Reply(r.StatusCode, await r.Content.ReadAsStringAsync(), r.Headers.Location?.ToString());
    }

    /// <summary>Registers an account with a valid external account binding; returns its kid URL.</summary>
    public async Task<string> NewAccountAsync(AcmeKey key)
    {
        var r = await PostAsync("/acme/new-account", new { contact = new[] { "mailto:ops@lordalin.test" }, externalAccountBinding = key.Eab(EabKid, EabHmac, Base + "/acme/new-account") }, key, null);
        Assert.Equal(HttpStatusCode.Created, r.Status);
        return r.Location!;
    }

    public void Dispose()
    {
        try { if (!_proc.HasExited) _proc.Kill(entireProcessTree: true); _proc.WaitForExit(10000); } catch { }
        Challenges.Dispose();
        Http.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }
}

/// <summary>The shared connector of the route tests: an install whose LicenseStatus the test set to Licensed.</summary>
public sealed class LicensedConnector : ConnectorHost
{
    public LicensedConnector() : base("Licensed") { }
}

public sealed record Reply(HttpStatusCode Status, string Body, string? Location)
{
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    public string? ProblemType => Body.Length > 0 && Json.TryGetProperty("type", out var t) ? t.GetString() : null;
}

/// <summary>An ES256 account (or certificate) key that signs ACME requests as flattened JWS.</summary>
public sealed class AcmeKey
{
    public ECDsa Ec { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public Dictionary<string, string> Jwk
    {
        get
        {
            var p = Ec.ExportParameters(false);
            return new() { ["crv"] = "P-256", ["kty"] = "EC", ["x"] = B64(p.Q.X!), ["y"] = B64(p.Q.Y!) };
        }
    }

    public string Thumbprint => B64(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Jwk))));

    public string Sign(object? payload, string url, string? nonce, string? kid)
    {
        var header = new Dictionary<string, object> { ["alg"] = "ES256", ["url"] = url };
        if (nonce is not null) header["nonce"] = nonce;
        if (kid is null) header["jwk"] = Jwk; else header["kid"] = kid;
        return Flatten(header, payload, data => Ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>The inner JWS of an external account binding: HS256 over this key's JWK.</summary>
    public object Eab(string kid, string hmacB64Url, string url)
    {
        var header = new Dictionary<string, object> { ["alg"] = "HS256", ["kid"] = kid, ["url"] = url };
        return JsonSerializer.Deserialize<JsonElement>(Flatten(header, Jwk, data => HMACSHA256.HashData(FromB64(hmacB64Url), data)));
    }

    public static string Flatten(object header, object? payload, Func<byte[], byte[]> sign)
    {
        string h = B64(JsonSerializer.SerializeToUtf8Bytes(header));
        string p = payload is null ? "" : payload is string s ? B64(Encoding.UTF8.GetBytes(s)) : B64(JsonSerializer.SerializeToUtf8Bytes(payload));
        string sig = B64(sign(Encoding.ASCII.GetBytes(h + "." + p)));
        return JsonSerializer.Serialize(new { @protected = h, payload = p, signature = sig });
    }

    public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] FromB64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
}

/// <summary>
/// Answers http-01 fetches (http://NAME/.well-known/acme-challenge/TOKEN, sent here as a proxy
/// request) with the key authorization the test registered for TOKEN.
/// </summary>
public sealed class ChallengeServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public Dictionary<string, string> KeyAuths { get; } = new();
    public List<string> Requested { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ChallengeServer()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                using var s = client.GetStream();
                var buf = new byte[8192]; int n = 0;
                while (n < buf.Length && !Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n"))
                { int r = await s.ReadAsync(buf.AsMemory(n)); if (r == 0) break; n += r; }
                string target = Encoding.ASCII.GetString(buf, 0, n).Split(' ')[1];
                lock (Requested) Requested.Add(target);
                string token = target[(target.LastIndexOf('/') + 1)..];
                string? body; lock (KeyAuths) KeyAuths.TryGetValue(token, out body);
                string resp = body is null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}";
                await s.WriteAsync(Encoding.ASCII.GetBytes(resp));
            }
        });
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>Seeds the stand-in CAs (their own seed) into a folder and asks them about a serial there.</summary>
public static class CaStandIn
{
    private static readonly object _lock = new();

    private static T In<T>(string folder, Func<T> f)
    {
        lock (_lock)
        {
            string? before = Environment.GetEnvironmentVariable(Lordalin.Stubs.Ca.CaStore.EnvStore);
            Environment.SetEnvironmentVariable(Lordalin.Stubs.Ca.CaStore.EnvStore, folder);
            try { return f(); }
            finally { Environment.SetEnvironmentVariable(Lordalin.Stubs.Ca.CaStore.EnvStore, before); }
        }
    }

    public static void Seed(string folder) => In(folder, () => Lordalin.Stubs.Ca.CaSeed.Run(false));

    /// <summary>ICertAdmin::IsValidCertificate answers 2 for a revoked serial.</summary>
    public static bool IsRevoked(ConnectorHost host, string serial) => In(Path.Combine(host.Dir, "ca"), () =>
        new[] { Lordalin.Stubs.Ca.CaSeed.Ca1, Lordalin.Stubs.Ca.CaSeed.Ca2 }.Any(ca => new Lordalin.Stubs.Ca.CertAdmin().IsValidCertificate(ca, serial) == 2));
}
