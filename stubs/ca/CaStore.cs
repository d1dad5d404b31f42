// Stand-in for the AD CS CA database (certsrv's request/certificate table, the CA's key and certificate):
// one folder per CA name under $LORDALIN_CA_STORE (default /tmp/lordalin-ca), holding ca.json (key,
// certificate, published templates, request table), <CA>.crt and the published <CA>.crl. The .NET and
// Mono processes share it through a lock file created with O_EXCL and an atomic replace on save.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordalin.Stubs.Ca;

/// <summary>A certificate template published on the stand-in CA.</summary>
public sealed class CaTemplate
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>msPKI-Cert-Template-OID for version 2+ templates; empty for version 1 templates.</summary>
    public string Oid { get; set; } = "";
    /// <summary>CT_FLAG_PEND_ALL_REQUESTS: requests wait for a CA manager.</summary>
    public bool PendAllRequests { get; set; }
    public List<string> Eku { get; set; } = new();
    public int ValidityDays { get; set; } = 365;
    public bool IsCa { get; set; }
}

/// <summary>One row of the CA database (Request and Certificate tables joined, as CVRC_TABLE_REQCERT shows them).</summary>
public sealed class CaRequest
{
    public int RequestId { get; set; }
    /// <summary>Request.Disposition (DB_DISP_*: 9 pending, 20 issued, 21 revoked, 30 failed, 31 denied).</summary>
    public int Disposition { get; set; }
    public string DispositionMessage { get; set; } = "";
    /// <summary>Request.StatusCode (HRESULT).</summary>
    public int StatusCode { get; set; }
    public string RequesterName { get; set; } = "";
    public string CallerName { get; set; } = "";
    public string RequestAttributes { get; set; } = "";
    /// <summary>CertificateTemplate column: the template OID for v2+ templates, the name for v1.</summary>
    public string Template { get; set; } = "";
    public DateTime SubmittedWhenUtc { get; set; }
    public DateTime? ResolvedWhenUtc { get; set; }
    public string RequestSubject { get; set; } = "";
    public string RawRequestB64 { get; set; } = "";
    // Certificate columns (set once issued)
    public string SerialNumber { get; set; } = "";
    public DateTime? NotBeforeUtc { get; set; }
    public DateTime? NotAfterUtc { get; set; }
    public string Subject { get; set; } = "";
    public string CommonName { get; set; } = "";
    public List<string> Sans { get; set; } = new();
    public string Upn { get; set; } = "";
    public string Email { get; set; } = "";
    public string RawCertificateB64 { get; set; } = "";
    public string CertificateHash { get; set; } = "";
    public string PublicKeyAlgorithm { get; set; } = "";
    public int PublicKeyLength { get; set; }
    // Revocation
    public DateTime? RevokedWhenUtc { get; set; }
    public DateTime? RevokedEffectiveWhenUtc { get; set; }
    public int RevokedReason { get; set; }
}

public sealed class CaRsaKey
{
    public string Modulus { get; set; } = "";
    public string Exponent { get; set; } = "";
    public string D { get; set; } = "";
    public string P { get; set; } = "";
    public string Q { get; set; } = "";
    public string DP { get; set; } = "";
    public string DQ { get; set; } = "";
    public string InverseQ { get; set; } = "";

    public static CaRsaKey From(RSAParameters p) => new()
    {
        Modulus = B(p.Modulus), Exponent = B(p.Exponent), D = B(p.D), P = B(p.P), Q = B(p.Q),
        DP = B(p.DP), DQ = B(p.DQ), InverseQ = B(p.InverseQ),
    };

    public RSA ToRsa()
    {
        var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = F(Modulus), Exponent = F(Exponent), D = F(D), P = F(P), Q = F(Q),
            DP = F(DP), DQ = F(DQ), InverseQ = F(InverseQ),
        });
        return rsa;
    }

    private static string B(byte[]? b) => b is null ? "" : Convert.ToBase64String(b);
    private static byte[] F(string s) => Convert.FromBase64String(s);
}

/// <summary>Everything one stand-in CA keeps (ca.json).</summary>
public sealed class CaDb
{
    public string Host { get; set; } = "";
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public CaRsaKey Key { get; set; } = new();
    public string CertificateB64 { get; set; } = "";
    public string KeyIdHex { get; set; } = "";
    public int NextRequestId { get; set; } = 1;
    public long CrlNumber { get; set; }
    public DateTime? CrlThisUpdateUtc { get; set; }
    public DateTime? CrlNextUpdateUtc { get; set; }
    public int CrlPeriodDays { get; set; } = 7;
    /// <summary>Security descriptor of the CA (what ICertAdmin::GetCASecurity returns), SDDL.</summary>
    public string SecuritySddl { get; set; } = "";
    public List<CaTemplate> Templates { get; set; } = new();
    public List<CaRequest> Requests { get; set; } = new();

    [JsonIgnore] public string Folder { get; set; } = "";
    [JsonIgnore] public string Config => Host + "\\" + Name;
    [JsonIgnore] public string CrlPath => Path.Combine(Folder, Name + ".crl");
    [JsonIgnore] public string CertPath => Path.Combine(Folder, Name + ".crt");
    [JsonIgnore] public byte[] CertificateDer => Convert.FromBase64String(CertificateB64);
}

public static class CaStore
{
    public const string EnvStore = "LORDALIN_CA_STORE";

    public static string Root
    {
        get
        {
            var v = Environment.GetEnvironmentVariable(EnvStore);
            return string.IsNullOrWhiteSpace(v) ? "/tmp/lordalin-ca" : v!;
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Splits "host\CA Name" (or "host/CA Name", or a bare CA name) into host and CA name.</summary>
    public static (string Host, string Name) ParseConfig(string? config)
    {
        var c = (config ?? "").Trim().Trim('"');
        int i = c.LastIndexOfAny(new[] { '\\', '/' });
        if (i < 0) return ("", c);
        return (c.Substring(0, i).Trim(), c.Substring(i + 1).Trim());
    }

    public static string FolderOf(string caName) => Path.Combine(Root, caName);

    public static bool Exists(string caName) => File.Exists(Path.Combine(FolderOf(caName), "ca.json"));

    /// <summary>Config strings ("host\name") of every CA in the store.</summary>
    public static List<string> ListConfigs()
    {
        var list = new List<string>();
        if (!Directory.Exists(Root)) return list;
        foreach (var dir in Directory.GetDirectories(Root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var f = Path.Combine(dir, "ca.json");
            if (!File.Exists(f)) continue;
            try
            {
                var db = JsonSerializer.Deserialize<CaDb>(File.ReadAllText(f), Json);
                if (db is not null) list.Add(db.Host + "\\" + db.Name);
            }
            catch { }
        }
        return list;
    }

    /// <summary>Resolves a config string to an existing CA or throws the way an unreachable CA fails.</summary>
    public static string ResolveName(string? config)
    {
        var (host, name) = ParseConfig(config);
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(host))
        {
            // No config: the single (first) CA of the store, as certutil picks the default CA.
            var all = ListConfigs();
            if (all.Count == 0) throw Unavailable(config);
            return ParseConfig(all[0]).Name;
        }
        if (!Exists(name)) throw Unavailable(config);
        if (host.Length > 0)
        {
            var db = Read(name);
            if (!string.Equals(db.Host, host, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(db.Host.Split('.')[0], host, StringComparison.OrdinalIgnoreCase))
                throw Unavailable(config);
        }
        return name;
    }

    public static CaException Unavailable(string? config) =>
        new CaException(unchecked((int)0x800706BA),
            $"CCertRequest::Submit: The RPC server is unavailable. 0x800706ba (WIN32: 1722 RPC_S_SERVER_UNAVAILABLE) -- {config}");

    /// <summary>Reads a CA without taking the lock (writers replace the file atomically).</summary>
    public static CaDb Read(string caName)
    {
        var folder = FolderOf(caName);
        var path = Path.Combine(folder, "ca.json");
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                var db = JsonSerializer.Deserialize<CaDb>(File.ReadAllText(path), Json)
                         ?? throw new InvalidDataException("empty CA store file " + path);
                db.Folder = folder;
                return db;
            }
            catch (IOException) when (attempt < 20) { Thread.Sleep(25); }
        }
    }

    /// <summary>Runs <paramref name="work"/> on the CA under its lock and saves the result.</summary>
    public static T Update<T>(string caName, Func<CaDb, T> work)
    {
        using (Lock(caName))
        {
            var db = Read(caName);
            var result = work(db);
            Save(db);
            return result;
        }
    }

    public static void Save(CaDb db)
    {
        Directory.CreateDirectory(db.Folder);
        var path = Path.Combine(db.Folder, "ca.json");
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(db, Json));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>A cross-process lock: a lock file created exclusively (O_CREAT|O_EXCL works alike on Mono and .NET).</summary>
    public static IDisposable Lock(string caName)
    {
        var folder = FolderOf(caName);
        Directory.CreateDirectory(folder);
        var lockPath = Path.Combine(folder, ".lock");
        var start = DateTime.UtcNow;
        while (true)
        {
            try
            {
                var fs = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                fs.Dispose();
                return new LockHandle(lockPath);
            }
            catch (IOException)
            {
                try
                {
                    // A lock left behind by a killed process is broken after 30 seconds.
                    if (File.Exists(lockPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(lockPath) > TimeSpan.FromSeconds(30))
                        File.Delete(lockPath);
                }
                catch { }
                if (DateTime.UtcNow - start > TimeSpan.FromSeconds(60))
                    throw new TimeoutException("CA store lock busy: " + lockPath);
                Thread.Sleep(20);
            }
        }
    }

    private sealed class LockHandle : IDisposable
    {
        private string? _path;
        public LockHandle(string path) { _path = path; }
        public void Dispose()
        {
            if (_path is null) return;
            try { File.Delete(_path); } catch { }
            _path = null;
        }
    }
}

/// <summary>A CA failure carrying its HRESULT (what COM would raise as COMException).</summary>
public sealed class CaException : System.Runtime.InteropServices.COMException
{
    public CaException(int hresult, string message) : base(message, hresult) { }
}
