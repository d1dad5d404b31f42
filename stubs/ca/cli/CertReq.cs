// Stand-in for certreq.exe against the stand-in CA (CaStore): -new (INF → key + PKCS#10), -submit
// (with -config and -attrib) and -retrieve, with certreq's own output lines ("RequestId: N", ...).
using System.Security.Cryptography;
using Lordalin.Stubs.Ca;

namespace Lordalin.Stubs.Ca.Cli;

/// <summary>Stand-in for the machine key store certreq -new creates keys in (certutil -dump shows the container).</summary>
public static class KeyStore
{
    public static string Folder => Path.Combine(CaStore.Root, "keys");

    public static string Save(RSA key, byte[] spki)
    {
        Directory.CreateDirectory(Folder);
        var container = "lordalin-" + CaCrypto.Hex(CaCrypto.KeyIdentifier(spki)).Substring(0, 16);
        var p = key.ExportParameters(true);
        File.WriteAllText(Path.Combine(Folder, container + ".json"), System.Text.Json.JsonSerializer.Serialize(CaRsaKey.From(p)));
        return container;
    }

    public static string? ContainerFor(byte[] spki)
    {
        var container = "lordalin-" + CaCrypto.Hex(CaCrypto.KeyIdentifier(spki)).Substring(0, 16);
        return File.Exists(Path.Combine(Folder, container + ".json")) ? container : null;
    }
}

public static class CertReq
{
    public static int Run(string[] args)
    {
        string? verb = null, config = null;
        var attribs = new List<string>();
        var pos = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            var o = a.StartsWith('-') || a.StartsWith('/') ? "-" + a.TrimStart('-', '/').ToLowerInvariant() : "";
            switch (o)
            {
                case "-config": config = i + 1 < args.Length ? args[++i] : null; continue;
                case "-attrib": if (i + 1 < args.Length) attribs.Add(args[++i]); continue;
                case "-q": case "-f": case "-machine": case "-user": continue;
                case "-new": case "-submit": case "-retrieve": case "-accept": verb = o; continue;
            }
            if (o.Length > 0 && verb is null) { verb = o; continue; }
            pos.Add(a);
        }
        try
        {
            return verb switch
            {
                "-new" => New(pos),
                "-submit" => Submit(config, string.Join("\n", attribs), pos),
                "-retrieve" => Retrieve(config, pos),
                _ => Fail($"Unknown arg: {verb}", CaAuthority.E_INVALIDARG),
            };
        }
        catch (Exception ex)
        {
            return Fail(ex.Message, ex.HResult);
        }
    }

    private static int Fail(string message, int hr)
    {
        Console.WriteLine($"Certreq: {message} 0x{hr:x8}");
        return 1;
    }

    private static int New(List<string> pos)
    {
        if (pos.Count < 2) throw new CaException(CaAuthority.E_INVALIDARG, "The parameter is incorrect. -- certreq -new PolicyFileIn RequestFileOut");
        var sections = ParseInf(File.ReadAllLines(pos[0]));
        var req = sections.GetValueOrDefault("NewRequest") ?? new();
        var attrs = sections.GetValueOrDefault("RequestAttributes") ?? new();
        var extSection = sections.GetValueOrDefault("Extensions") ?? new();

        int bits = req.TryGetValue("KeyLength", out var kl) && int.TryParse(kl, out var b) ? b : 2048;
        using var key = RSA.Create();
        if (key.KeySize != bits) key.KeySize = bits;
        var subject = CaCrypto.EncodeName(req.GetValueOrDefault("Subject") ?? "");
        var exts = new List<(string, bool, byte[])>();
        if (extSection.TryGetValue("2.5.29.17", out var san))
        {
            // 2.5.29.17 = "{text}dns=a&dns=b" (continued lines already joined by ParseInf)
            var text = san.Replace("{text}", "");
            var entries = text.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(e =>
            {
                int eq = e.IndexOf('=');
                var kind = eq > 0 ? e.Substring(0, eq).Trim().ToLowerInvariant() : "dns";
                var v = eq > 0 ? e.Substring(eq + 1).Trim() : e.Trim();
                return (kind == "email" ? "rfc822" : kind == "url" ? "uri" : kind) + ":" + v;
            }).ToList();
            if (entries.Count > 0) exts.Add((CaCrypto.OidSan, false, CaCrypto.BuildSan(entries)));
        }
        var pairs = new Dictionary<string, string>();
        foreach (var kv in attrs) pairs[kv.Key] = kv.Value;
        var csr = CaCrypto.CreateCsr(key, subject, exts, pairs);
        var spki = CaCrypto.RsaSpki(key.ExportParameters(false));
        KeyStore.Save(key, spki);
        File.WriteAllText(pos[1], CaCrypto.Pem("NEW CERTIFICATE REQUEST", csr));
        Console.WriteLine($"CertReq: Request Created");
        return 0;
    }

    private static Dictionary<string, Dictionary<string, string>> ParseInf(string[] lines)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? cur = null;
        string? lastKey = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                result[line.Trim('[', ']').Trim()] = cur;
                lastKey = null;
                continue;
            }
            int eq = line.IndexOf('=');
            if (cur is null || eq <= 0) continue;
            var k = line.Substring(0, eq).Trim();
            var v = line.Substring(eq + 1).Trim().Trim('"');
            if (k.Equals("_continue_", StringComparison.OrdinalIgnoreCase) && lastKey is not null)
            {
                cur[lastKey] += v;
                continue;
            }
            cur[k] = v;
            lastKey = k;
        }
        return result;
    }

    private static int Submit(string? config, string attributes, List<string> pos)
    {
        if (pos.Count < 1) throw new CaException(CaAuthority.E_INVALIDARG, "The parameter is incorrect. -- certreq -submit RequestFileIn");
        var text = File.ReadAllText(pos[0]);
        var name = CaStore.ResolveName(config);
        var row = CaStore.Update(name, db => CaAuthority.Submit(db, text, attributes));
        return Report(CaStore.Read(name), row, pos.Count > 1 ? pos[1] : null, pos.Count > 2 ? pos[2] : null);
    }

    private static int Retrieve(string? config, List<string> pos)
    {
        if (pos.Count < 1 || !int.TryParse(pos[0], out var id))
            throw new CaException(CaAuthority.E_INVALIDARG, "The parameter is incorrect. -- certreq -retrieve RequestId");
        var db = CaStore.Read(CaStore.ResolveName(config));
        return Report(db, CaAuthority.Find(db, id), pos.Count > 1 ? pos[1] : null, pos.Count > 2 ? pos[2] : null);
    }

    private static int Report(CaDb db, CaRequest row, string? certOut, string? chainOut)
    {
        Console.WriteLine($"RequestId: {row.RequestId}");
        Console.WriteLine($"RequestId: \"{row.RequestId}\"");
        switch (row.Disposition)
        {
            case CaAuthority.DB_DISP_ISSUED:
                if (certOut is not null)
                    File.WriteAllText(certOut, CaCrypto.Pem("CERTIFICATE", Convert.FromBase64String(row.RawCertificateB64)));
                if (chainOut is not null)
                    File.WriteAllText(chainOut, CaCrypto.Pem("PKCS7",
                        CaCrypto.DegeneratePkcs7(new[] { Convert.FromBase64String(row.RawCertificateB64), db.CertificateDer })));
                Console.WriteLine("Certificate retrieved(Issued) Issued");
                return 0;
            case CaAuthority.DB_DISP_PENDING:
                Console.WriteLine($"Certificate request is pending: {row.DispositionMessage} (0)");
                return 0;
            case CaAuthority.DB_DISP_REVOKED:
                Console.WriteLine($"Certificate retrieved(Revoked) {row.DispositionMessage}");
                return 1;
            case CaAuthority.DB_DISP_DENIED:
                Console.WriteLine($"Certificate not issued (Denied) {row.DispositionMessage}");
                return 1;
            default:
                Console.WriteLine($"Certificate not issued (Error) {row.DispositionMessage}");
                return 1;
        }
    }
}
