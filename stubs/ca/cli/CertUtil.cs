// Stand-in for certutil.exe against the stand-in CA (CaStore): -view (with -restrict, -out, -maxcount,
// csv), -resubmit, -deny, -revoke, -deleterow, -crl, -ca.cert, -CAInfo, -CATemplates, -getreg, -ping,
// -dump, -verify (CRL against its issuer), -getcrls and -InstallDefaultTemplates (DefaultTemplates.cs),
// with certutil's own output shapes.
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Lordalin.Stubs.Ca.Cli;

public static class CertUtil
{
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase)
        { "-q", "-f", "-v", "-silent", "-machine", "-user", "-enterprise", "-gmt", "-seconds", "-nocr", "-split" };
    private static readonly HashSet<string> ValueOptions = new(StringComparer.OrdinalIgnoreCase)
        { "-config", "-restrict", "-out", "-maxcount", "-p", "-t", "-csp" };

    public static string FormatDate(DateTime utc) => utc.ToLocalTime().ToString("M/d/yyyy h:mm tt", Us);

    public static int Run(string[] args)
    {
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? verb = null;
        var pos = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a.StartsWith('-') || a.StartsWith('/'))
            {
                var o = "-" + a.TrimStart('-', '/');
                if (ValueOptions.Contains(o) && i + 1 < args.Length) { opts[o] = args[++i]; continue; }
                if (Flags.Contains(o)) { opts[o] = "1"; continue; }
                if (verb is null) { verb = o; continue; }
            }
            pos.Add(a);
        }
        if (verb is null)
        {
            Console.WriteLine("CertUtil: missing verb");
            return 1;
        }
        opts.TryGetValue("-config", out var config);
        string verbName = verb.TrimStart('-');
        try
        {
            int rc = verb.ToLowerInvariant() switch
            {
                "-view" => View(config, opts, pos),
                "-resubmit" => Resubmit(config, pos),
                "-deny" => Deny(config, pos),
                "-revoke" => Revoke(config, pos),
                "-deleterow" => DeleteRow(config, pos),
                "-crl" => Crl(config),
                "-ca.cert" => CaCert(config, pos),
                "-cainfo" => CaInfo(config),
                "-catemplates" => CaTemplates(config),
                "-getreg" => GetReg(config, pos),
                "-ping" => Ping(config),
                "-dump" => Dump(pos),
                "-verify" => Verify(pos),
                "-getcrls" => GetCrls(config),
                "-installdefaulttemplates" => DefaultTemplates.Install(),
                _ => Unknown(verb),
            };
            if (rc == 0 && !(verb.Equals("-view", StringComparison.OrdinalIgnoreCase) && pos.Any(p => p.Equals("csv", StringComparison.OrdinalIgnoreCase))))
                Console.WriteLine($"CertUtil: {verb} command completed successfully.");
            return rc;
        }
        catch (Exception ex)
        {
            int hr = ex.HResult;
            string code = $"0x{hr:x8}";
            string win32 = (hr & 0xFFFF0000) == 0x80070000 ? $" (WIN32: {hr & 0xFFFF})" : $" ({hr})";
            Console.WriteLine($"CertUtil: {verb} command FAILED: {code}{win32}");
            Console.WriteLine("CertUtil: " + ex.Message);
            return 1;
        }
    }

    private static int Unknown(string verb)
    {
        Console.WriteLine($"CertUtil: Unknown arg: {verb}");
        Console.WriteLine("CertUtil: -? command FAILED: 0x80070057 (WIN32: 87 ERROR_INVALID_PARAMETER)");
        return 1;
    }

    private static CaDb Open(string? config) => CaStore.Read(CaStore.ResolveName(config));

    private static int ParseId(List<string> pos, string what)
    {
        if (pos.Count == 0 || !int.TryParse(pos[0], out var id))
            throw new CaException(CaAuthority.E_INVALIDARG, $"The parameter is incorrect. -- {what}");
        return id;
    }

    // ─── -view ────────────────────────────────────────────────────────────

    private static readonly Regex Clause = new(@"^\s*([A-Za-z][A-Za-z0-9.]*)\s*(<=|>=|<|>|==|=)\s*(.*?)\s*$");

    private static int View(string? config, Dictionary<string, string> opts, List<string> pos)
    {
        bool csv = pos.Any(p => p.Equals("csv", StringComparison.OrdinalIgnoreCase));
        var db = Open(config);

        var restrictions = new List<(int, int, int, object?)>();
        if (opts.TryGetValue("-restrict", out var restrict) && !string.IsNullOrWhiteSpace(restrict))
        {
            foreach (var part in restrict.Split(','))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                var m = Clause.Match(part);
                if (!m.Success) throw Invalid("restriction " + part);
                int col = CaSchema.IndexOf(m.Groups[1].Value);
                if (col < 0) throw Invalid("column " + m.Groups[1].Value);
                int seek = m.Groups[2].Value switch
                {
                    "<" => CertView.CVR_SEEK_LT, "<=" => CertView.CVR_SEEK_LE, ">" => CertView.CVR_SEEK_GT,
                    ">=" => CertView.CVR_SEEK_GE, _ => CertView.CVR_SEEK_EQ,
                };
                restrictions.Add((col, seek, CertView.CVR_SORT_NONE, RestrictValue(CaSchema.Columns[col], m.Groups[3].Value.Trim().Trim('"'))));
            }
        }

        int[] cols;
        bool fullView = !opts.ContainsKey("-out");
        if (!fullView && opts["-out"].Trim() != "*")
        {
            var list = new List<int>();
            foreach (var n in opts["-out"].Split(','))
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                int c = CaSchema.IndexOf(n.Trim());
                if (c < 0) throw Invalid("column " + n.Trim());
                list.Add(c);
            }
            cols = list.ToArray();
        }
        else
        {
            cols = Enumerable.Range(0, CaSchema.Columns.Length).ToArray();
        }

        var rows = CertView.Query(db, restrictions);
        if (opts.TryGetValue("-maxcount", out var mc) && int.TryParse(mc, out var max) && max >= 0)
            rows = rows.Take(max).ToList();

        if (csv)
        {
            Console.WriteLine(string.Join(",", cols.Select(c => Quote(CaSchema.Columns[c].DisplayName))));
            foreach (var r in rows)
                Console.WriteLine(string.Join(",", cols.Select(c => Quote(CsvValue(CaSchema.Columns[c], Shown(CaSchema.Columns[c], r, db))))));
            return 0;
        }

        int n2 = 0;
        foreach (var r in rows)
        {
            n2++;
            Console.WriteLine($"Row {n2}:");
            foreach (var c in cols)
            {
                var col = CaSchema.Columns[c];
                var v = Shown(col, r, db);
                if (col.Type == CaColumn.PROPTYPE_BINARY && v is byte[] bytes)
                {
                    Console.WriteLine($"  {col.DisplayName}:");
                    Console.Write(CaCrypto.Pem(col.Name == "Request.RawRequest" ? "NEW CERTIFICATE REQUEST" : "CERTIFICATE", bytes, "\n"));
                    Console.WriteLine();
                }
                else
                {
                    // A multi-line value continues on deeper-indented lines.
                    var text = TextValue(col, v, r).Replace("\r", "").Replace("\n", "\n    ");
                    Console.WriteLine($"  {col.DisplayName}: {text}");
                }
            }
            if (fullView)
            {
                WriteAttributes(r);
                WriteExtensions(r);
            }
            Console.WriteLine();
        }
        Console.WriteLine($"Maximum Row Index: {n2}");
        Console.WriteLine();
        Console.WriteLine($"{n2} Rows");
        return 0;
    }

    /// <summary>A cell as certutil shows it: a template OID is followed by the template's name.</summary>
    private static object? Shown(CaColumn col, CaRequest r, CaDb db)
    {
        var v = col.Get(r, db);
        if (col.Name == "CertificateTemplate" && v is string s && s.Length > 0 && char.IsDigit(s[0]))
        {
            var t = db.Templates.FirstOrDefault(x => x.Oid == s);
            if (t is not null) return s + " " + t.Name;
        }
        return v;
    }

    private static CaException Invalid(string what) =>
        new(CaAuthority.E_INVALIDARG, $"The parameter is incorrect. -- {what}");

    private static object RestrictValue(CaColumn col, string v)
    {
        switch (col.Type)
        {
            case CaColumn.PROPTYPE_LONG:
                if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Convert.ToInt64(v.Substring(2), 16);
                return long.Parse(v, CultureInfo.InvariantCulture);
            case CaColumn.PROPTYPE_DATE:
            {
                var lower = v.ToLowerInvariant();
                if (lower.StartsWith("now"))
                {
                    var m = Regex.Match(lower, @"^now\s*([+-])\s*(\d+):(\d+)$");
                    var now = DateTime.UtcNow;
                    if (m.Success)
                    {
                        var span = TimeSpan.FromDays(int.Parse(m.Groups[2].Value)) + TimeSpan.FromHours(int.Parse(m.Groups[3].Value));
                        return m.Groups[1].Value == "+" ? now + span : now - span;
                    }
                    return now;
                }
                if (DateTime.TryParse(v, Us, DateTimeStyles.AssumeLocal, out var d)) return d.ToUniversalTime();
                return DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).ToUniversalTime();
            }
            default:
                return v;
        }
    }

    private static string Quote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    private static string CsvValue(CaColumn col, object? v)
    {
        if (v is null) return "EMPTY";
        return col.Type switch
        {
            CaColumn.PROPTYPE_LONG => col.Name == "Request.StatusCode" ? $"0x{Convert.ToInt32(v):x}" : Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture),
            CaColumn.PROPTYPE_DATE => FormatDate((DateTime)v),
            CaColumn.PROPTYPE_BINARY => Base64Lines((byte[])v),
            _ => v.ToString() ?? "",
        };
    }

    private static string Base64Lines(byte[] b)
    {
        var s = Convert.ToBase64String(b);
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i += 64)
        {
            if (i > 0) sb.Append('\n');
            sb.Append(s, i, Math.Min(64, s.Length - i));
        }
        return sb.ToString();
    }

    private static string TextValue(CaColumn col, object? v, CaRequest r)
    {
        if (v is null) return "EMPTY";
        switch (col.Type)
        {
            case CaColumn.PROPTYPE_LONG:
            {
                long n = Convert.ToInt64(v);
                if (col.Name == "Request.Disposition") return $"0x{n:x} ({n}) -- {CaAuthority.DispositionLabel((int)n)}";
                if (col.Name == "Request.StatusCode") return n == 0 ? "0x0 (WIN32: 0 ERROR_SUCCESS) -- The operation completed successfully." : $"0x{(int)n:x} ({(int)n}) -- {StatusText((int)n)}";
                if (col.Name == "Request.RevokedReason") return $"0x{n:x} ({n}) -- {ReasonName((int)n)}";
                return $"0x{n:x} ({n})";
            }
            case CaColumn.PROPTYPE_DATE: return FormatDate((DateTime)v);
            default:
            {
                var str = v.ToString() ?? "";
                int sp = str.IndexOf(' ');
                if (col.Name == "CertificateTemplate" && sp > 0 && char.IsDigit(str[0]))
                    return "\"" + str.Substring(0, sp) + "\" " + str.Substring(sp + 1);
                return "\"" + str + "\"";
            }
        }
    }

    private static string StatusText(int hr) => hr switch
    {
        CaAuthority.CERTSRV_E_UNSUPPORTED_CERT_TYPE => "The requested certificate template is not supported by this CA.",
        CaAuthority.CERTSRV_E_NO_CERT_TYPE => "The request contains no certificate template information.",
        CaAuthority.CRYPT_E_ASN1_BADTAG => "ASN1 bad tag value met.",
        _ => "Error",
    };

    public static string ReasonName(int reason) => reason switch
    {
        0 => "Unspecified", 1 => "Key Compromise", 2 => "CA Compromise", 3 => "Affiliation Changed",
        4 => "Superseded", 5 => "Cessation of Operation", 6 => "Certificate Hold", 8 => "Remove From CRL",
        9 => "Privilege Withdrawn", 10 => "AA Compromise", _ => "Unknown",
    };

    private static void WriteAttributes(CaRequest r)
    {
        var attrs = CaAuthority.ParseAttributes(r.RequestAttributes);
        Console.WriteLine($"  Request Attributes: {attrs.Count}");
        foreach (var kv in attrs)
            Console.WriteLine($"    {kv.Key}: \"{kv.Value}\"");
        Console.WriteLine();
    }

    private static void WriteExtensions(CaRequest r)
    {
        List<(string Oid, bool Critical, byte[] Value)> exts = new();
        try
        {
            if (r.RawCertificateB64.Length > 0)
            {
                using var cert = new X509Certificate2(Convert.FromBase64String(r.RawCertificateB64));
                foreach (var e in cert.Extensions) exts.Add((e.Oid?.Value ?? "", e.Critical, e.RawData));
            }
            else if (r.RawRequestB64.Length > 0)
            {
                exts = CaCrypto.ParseCsr(Convert.FromBase64String(r.RawRequestB64)).Extensions;
            }
        }
        catch { }
        Console.WriteLine($"  Certificate Extensions: {exts.Count}");
        foreach (var (oid, crit, value) in exts)
        {
            Console.WriteLine($"    {oid}: Flags = {(crit ? 1 : 0)}, Length = {value.Length:x}");
            Console.WriteLine("    " + ExtensionName(oid));
            foreach (var line in ExtensionLines(oid, value))
                foreach (var part in line.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    Console.WriteLine("        " + part.Trim());
            Console.WriteLine();
        }
    }

    private static string ExtensionName(string oid) => oid switch
    {
        "2.5.29.17" => "Subject Alternative Name",
        "2.5.29.15" => "Key Usage",
        "2.5.29.19" => "Basic Constraints",
        "2.5.29.37" => "Enhanced Key Usage",
        "2.5.29.14" => "Subject Key Identifier",
        "2.5.29.35" => "Authority Key Identifier",
        "2.5.29.31" => "CRL Distribution Points",
        CaCrypto.OidTemplateInfo => "Certificate Template Information",
        CaCrypto.OidTemplateName => "Certificate Template Name (Certificate Type)",
        _ => oid,
    };

    private static IEnumerable<string> ExtensionLines(string oid, byte[] value)
    {
        switch (oid)
        {
            case "2.5.29.17":
                foreach (var e in CaCrypto.ReadSan(value))
                {
                    int c = e.IndexOf(':');
                    string kind = e.Substring(0, c), v = e.Substring(c + 1);
                    yield return kind switch
                    {
                        "dns" => "DNS Name=" + v,
                        "rfc822" => "RFC822 Name=" + v,
                        "upn" => "Other Name:",
                        "ip" => "IP Address=" + v,
                        "uri" => "URL=" + v,
                        _ => v,
                    };
                    if (kind == "upn") yield return "     Principal Name=" + v;
                }
                break;
            case "2.5.29.37":
            {
                var ekus = new X509EnhancedKeyUsageExtension(new AsnEncodedData(oid, value), false).EnhancedKeyUsages;
                foreach (var o in ekus) yield return $"{o.FriendlyName ?? o.Value} ({o.Value})";
                break;
            }
            case CaCrypto.OidTemplateInfo:
            {
                var r = new AsnReader(value, AsnEncodingRules.DER).ReadSequence();
                yield return "Template=" + r.ReadObjectIdentifier();
                if (r.HasData) yield return "Major Version Number=" + r.ReadInteger();
                if (r.HasData) yield return "Minor Version Number=" + r.ReadInteger();
                break;
            }
            case CaCrypto.OidTemplateName:
                yield return CaCrypto.TemplateFromExtensions(new[] { (oid, false, value) });
                break;
            default:
                yield return new AsnEncodedData(oid, value).Format(false);
                break;
        }
    }

    // ─── admin verbs ─────────────────────────────────────────────────────

    private static int Resubmit(string? config, List<string> pos)
    {
        int id = ParseId(pos, "RequestId");
        var name = CaStore.ResolveName(config);
        int disp = CaStore.Update(name, db => CaAuthority.Resubmit(db, id));
        if (disp == CaAuthority.CR_DISP_ISSUED)
        {
            Console.WriteLine("Certificate issued.");
            return 0;
        }
        var row = CaAuthority.Find(CaStore.Read(name), id);
        Console.WriteLine($"Certificate not issued: {row.DispositionMessage}");
        return 1;
    }

    private static int Deny(string? config, List<string> pos)
    {
        int id = ParseId(pos, "RequestId");
        CaStore.Update(CaStore.ResolveName(config), db => { CaAuthority.DenyPending(db, id); return 0; });
        return 0;
    }

    private static int Revoke(string? config, List<string> pos)
    {
        if (pos.Count == 0) throw Invalid("SerialNumber");
        string serial = pos[0];
        int reason = 0;
        if (pos.Count > 1)
        {
            var rs = pos[1];
            if (!int.TryParse(rs, out reason))
            {
                reason = rs.ToLowerInvariant() switch
                {
                    "crl_reason_key_compromise" => 1, "crl_reason_ca_compromise" => 2,
                    "crl_reason_affiliation_changed" => 3, "crl_reason_superseded" => 4,
                    "crl_reason_cessation_of_operation" => 5, "crl_reason_certificate_hold" => 6,
                    "crl_reason_remove_from_crl" => 8, "unrevoke" => 8, _ => throw Invalid("Reason " + rs),
                };
            }
        }
        CaStore.Update(CaStore.ResolveName(config), db => { CaAuthority.Revoke(db, serial, reason, null); return 0; });
        Console.WriteLine(reason == 8
            ? $"Unrevoking \"{serial}\""
            : $"Revoking \"{serial}\" -- Reason: {ReasonName(reason)}");
        return 0;
    }

    private static int DeleteRow(string? config, List<string> pos)
    {
        int id = ParseId(pos, "RowId");
        CaStore.Update(CaStore.ResolveName(config), db => { CaAuthority.DeleteRow(db, id); return 0; });
        Console.WriteLine("Rows deleted: 1");
        return 0;
    }

    private static int Crl(string? config)
    {
        CaStore.Update(CaStore.ResolveName(config), db => CaAuthority.PublishCrl(db));
        return 0;
    }

    // The CA's published CRL, with the dates the console reads.
    private static int GetCrls(string? config)
    {
        var db = Open(config);
        if (!File.Exists(db.CrlPath) || !TryCrl(File.ReadAllBytes(db.CrlPath), out var crl))
            throw new CaException(unchecked((int)0x80092004), "Cannot find object or property. 0x80092004 (-2146885628 CRYPT_E_NOT_FOUND)");
        Console.WriteLine("CRL[0]:");
        Console.WriteLine("  ThisUpdate: " + FormatDate(crl.ThisUpdate));
        Console.WriteLine("  NextUpdate: " + FormatDate(crl.NextUpdate));
        Console.WriteLine($"  CRL Entries: {crl.Entries.Count}");
        return 0;
    }

    private static int CaCert(string? config, List<string> pos)
    {
        var db = Open(config);
        if (pos.Count == 0) throw Invalid("OutCACertFile");
        File.WriteAllBytes(pos[0], db.CertificateDer);
        using var cert = new X509Certificate2(db.CertificateDer);
        Console.WriteLine($"CA cert[0]: 3 -- Valid");
        Console.WriteLine($"  Subject: {cert.Subject}");
        Console.WriteLine($"  Output Length = {db.CertificateDer.Length}");
        return 0;
    }

    private static int CaInfo(string? config)
    {
        var db = Open(config);
        using var cert = new X509Certificate2(db.CertificateDer);
        Console.WriteLine($"CA name: {db.Name}");
        Console.WriteLine($"Sanitized CA short name (DS name): {db.Name}");
        Console.WriteLine("CA type: 0 -- Enterprise Root CA");
        Console.WriteLine("    ENUM_ENTERPRISE_ROOTCA -- 0");
        Console.WriteLine("CA cert count: 1");
        Console.WriteLine("CA cert[0]: 3 -- Valid");
        Console.WriteLine("KRA cert count: 0");
        Console.WriteLine("CRL[0]: " + (File.Exists(db.CrlPath) ? "3 -- Valid" : "0 -- Not published"));
        Console.WriteLine($"DNS Name: {db.Host}");
        Console.WriteLine($"Advanced Server: 1");
        Console.WriteLine($"CA cert NotBefore: {FormatDate(cert.NotBefore.ToUniversalTime())}");
        Console.WriteLine($"CA cert NotAfter: {FormatDate(cert.NotAfter.ToUniversalTime())}");
        if (db.CrlNextUpdateUtc is DateTime next) Console.WriteLine($"CRL NextUpdate: {FormatDate(next)}");
        return 0;
    }

    private static int CaTemplates(string? config)
    {
        var db = Open(config);
        foreach (var t in db.Templates)
            Console.WriteLine($"{t.Name}: {(t.DisplayName.Length > 0 ? t.DisplayName : t.Name)} -- Auto-Enroll");
        return 0;
    }

    private static int Ping(string? config)
    {
        var db = Open(config);
        Console.WriteLine($"Connecting to {db.Config} ...");
        Console.WriteLine($"Server \"{db.Name}\" ICertRequest2 interface is alive (0ms)");
        return 0;
    }

    // ─── -getreg ─────────────────────────────────────────────────────────

    private static int GetReg(string? config, List<string> pos)
    {
        var db = Open(config);
        var path = (pos.Count > 0 ? pos[0] : "").Replace('/', '\\').Trim('\\');
        var reg = Registry(db);
        string root = $"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\CertSvc\\Configuration\\{db.Name}";
        var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (parts.Count == 0 || !parts[0].Equals("CA", StringComparison.OrdinalIgnoreCase))
            throw new CaException(unchecked((int)0x80070002), "The system cannot find the file specified. 0x80070002 (WIN32: 2 ERROR_FILE_NOT_FOUND)");
        parts.RemoveAt(0);
        // A sub key (CA\CSP) lists its values; a value name prints that value.
        var key = parts.Count > 0 && reg.Keys.Any(k => k.Equals(parts[0], StringComparison.OrdinalIgnoreCase)) ? reg.Keys.First(k => k.Equals(parts[0], StringComparison.OrdinalIgnoreCase)) : "";
        var values = reg[key];
        if (parts.Count == 0 || (parts.Count == 1 && key.Length > 0))
        {
            Console.WriteLine($"{root}{(key.Length > 0 ? "\\" + key : "")}:");
            Console.WriteLine();
            Console.WriteLine("Values:");
            foreach (var kv in values) WriteRegValue(kv.Key, kv.Value);
            return 0;
        }
        var valueName = parts[parts.Count - 1];
        var match = values.FirstOrDefault(kv => kv.Key.Equals(valueName, StringComparison.OrdinalIgnoreCase));
        if (match.Key is null)
            throw new CaException(unchecked((int)0x80070002), "The system cannot find the file specified. 0x80070002 (WIN32: 2 ERROR_FILE_NOT_FOUND)");
        Console.WriteLine($"{root}{(key.Length > 0 ? "\\" + key : "")}:");
        Console.WriteLine();
        WriteRegValue(match.Key, match.Value);
        return 0;
    }

    private static void WriteRegValue(string name, object value)
    {
        switch (value)
        {
            case int n:
                Console.WriteLine($"  {name} REG_DWORD = {n:x} ({n})");
                break;
            case string[] multi:
                Console.WriteLine($"  {name} REG_MULTI_SZ =");
                for (int i = 0; i < multi.Length; i++) Console.WriteLine($"    {i}: {multi[i]}");
                Console.WriteLine();
                break;
            default:
                Console.WriteLine($"  {name} REG_SZ = {value}");
                break;
        }
    }

    private static Dictionary<string, List<KeyValuePair<string, object>>> Registry(CaDb db)
    {
        var ca = new List<KeyValuePair<string, object>>
        {
            new("Active", db.Name),
            new("AuditFilter", 127),
            new("CACertPublicationURLs", new[]
            {
                @"1:C:\Windows\system32\CertSrv\CertEnroll\%1_%3%4.crt",
                "2:ldap:///CN=%7,CN=AIA,CN=Public Key Services,CN=Services,%6%11",
                "2:http://%1/CertEnroll/%1_%3%4.crt",
            }),
            new("CRLPublicationURLs", new[]
            {
                @"65:C:\Windows\system32\CertSrv\CertEnroll\%3%8%9.crl",
                "79:ldap:///CN=%7%8,CN=%2,CN=CDP,CN=Public Key Services,CN=Services,%6%10",
                "6:http://%1/CertEnroll/%3%8%9.crl",
            }),
            new("CRLPeriod", "Days"),
            new("CRLPeriodUnits", db.CrlPeriodDays),
            new("CRLDeltaPeriod", "Days"),
            new("CRLDeltaPeriodUnits", 0),
            new("CRLOverlapPeriod", "Hours"),
            new("CRLOverlapUnits", 0),
            new("CAType", 0),
            new("CommonName", db.Name),
            new("CAServerName", db.Host),
            new("DSConfigDN", "CN=Configuration,DC=lordalin,DC=test"),
            new("ValidityPeriod", "Years"),
            new("ValidityPeriodUnits", 2),
            new("ClockSkewMinutes", 10),
            new("LogLevel", 3),
            new("InterfaceFlags", 0x641),
            new("SubjectTemplate", new[] { "EMail", "CommonName", "OrganizationUnit", "Organization", "Locality", "State", "DomainComponent", "Country" }),
        };
        var csp = new List<KeyValuePair<string, object>>
        {
            new("Provider", "Microsoft Software Key Storage Provider"),
            new("ProviderType", 0),
            new("HashAlgorithm", 0x800c),
            new("CNGHashAlgorithm", "SHA256"),
            new("CNGPublicKeyAlgorithm", "RSA"),
            new("MachineKeyset", 1),
        };
        var policy = new List<KeyValuePair<string, object>>
        {
            new("EditFlags", 0x11014e),
            new("RequestDisposition", 1),
        };
        return new(StringComparer.OrdinalIgnoreCase) { [""] = ca, ["CSP"] = csp, ["PolicyModules"] = policy };
    }

    // ─── -dump / -verify ─────────────────────────────────────────────────

    private static byte[] ReadDer(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var text = Encoding.ASCII.GetString(bytes);
        if (text.Contains("-----BEGIN")) return CaCrypto.DecodeRequestText(text);
        return bytes;
    }

    private static int Dump(List<string> pos)
    {
        if (pos.Count == 0) throw Invalid("file");
        var der = ReadDer(pos[0]);
        if (TryCrl(der, out var crl))
        {
            Console.WriteLine("X509 Certificate Revocation List:");
            Console.WriteLine("Version: 2");
            Console.WriteLine("Signature Algorithm:");
            Console.WriteLine("    Algorithm ObjectId: 1.2.840.113549.1.1.11 sha256RSA");
            Console.WriteLine("Issuer:");
            Console.WriteLine("    " + CaCrypto.NameToString(crl.Issuer));
            Console.WriteLine();
            Console.WriteLine(" ThisUpdate: " + FormatDate(crl.ThisUpdate));
            Console.WriteLine(" NextUpdate: " + FormatDate(crl.NextUpdate));
            Console.WriteLine($"CRL Entries: {crl.Entries.Count}");
            foreach (var (serial, when) in crl.Entries)
            {
                Console.WriteLine("  Serial Number: " + CaCrypto.Hex(serial));
                Console.WriteLine("  Revocation Date: " + FormatDate(when));
                Console.WriteLine();
            }
            return 0;
        }
        try
        {
            using var cert = new X509Certificate2(der);
            Console.WriteLine("X509 Certificate:");
            Console.WriteLine("Version: 3");
            Console.WriteLine("Serial Number: " + cert.SerialNumber.ToLowerInvariant());
            Console.WriteLine("Issuer:");
            Console.WriteLine("    " + cert.Issuer);
            Console.WriteLine();
            Console.WriteLine(" NotBefore: " + FormatDate(cert.NotBefore.ToUniversalTime()));
            Console.WriteLine(" NotAfter: " + FormatDate(cert.NotAfter.ToUniversalTime()));
            Console.WriteLine();
            Console.WriteLine("Subject:");
            Console.WriteLine("    " + cert.Subject);
            Console.WriteLine("Cert Hash(sha1): " + cert.Thumbprint.ToLowerInvariant());
            return 0;
        }
        catch (CryptographicException) { }
        var csr = CaCrypto.ParseCsr(der);
        Console.WriteLine("PKCS10 Certificate Request:");
        Console.WriteLine("Version: 1");
        Console.WriteLine("Subject:");
        Console.WriteLine("    " + csr.Subject);
        foreach (var kv in csr.NameValuePairs) Console.WriteLine($"    {kv.Key}: {kv.Value}");
        var container = KeyStore.ContainerFor(csr.SubjectPublicKeyInfo);
        if (container is not null)
        {
            Console.WriteLine();
            Console.WriteLine("  Key Container = " + container);
            Console.WriteLine("  Provider = Microsoft Software Key Storage Provider");
        }
        return 0;
    }

    private sealed class ParsedCrl
    {
        public byte[] Tbs = Array.Empty<byte>();
        public byte[] Signature = Array.Empty<byte>();
        public string SigOid = "";
        public byte[] Issuer = Array.Empty<byte>();
        public DateTime ThisUpdate, NextUpdate;
        public List<(byte[], DateTime)> Entries = new();
    }

    private static DateTime ReadTime(AsnReader r)
    {
        var tag = r.PeekTag();
        return (tag.HasSameClassAndValue(Asn1Tag.UtcTime) ? r.ReadUtcTime() : r.ReadGeneralizedTime()).UtcDateTime;
    }

    private static bool TryCrl(byte[] der, out ParsedCrl crl)
    {
        crl = new ParsedCrl();
        try
        {
            var outer = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            crl.Tbs = outer.ReadEncodedValue().ToArray();
            crl.SigOid = outer.ReadSequence().ReadObjectIdentifier();
            crl.Signature = outer.ReadBitString(out _);
            var tbs = new AsnReader(crl.Tbs, AsnEncodingRules.DER).ReadSequence();
            if (tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)) tbs.ReadInteger();
            else return false;
            tbs.ReadSequence();
            crl.Issuer = tbs.ReadEncodedValue().ToArray();
            var t = tbs.PeekTag();
            if (!t.HasSameClassAndValue(Asn1Tag.UtcTime) && !t.HasSameClassAndValue(Asn1Tag.GeneralizedTime)) return false;
            crl.ThisUpdate = ReadTime(tbs);
            crl.NextUpdate = ReadTime(tbs);
            if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
            {
                var list = tbs.ReadSequence();
                while (list.HasData)
                {
                    var e = list.ReadSequence();
                    var serial = e.ReadIntegerBytes().ToArray();
                    crl.Entries.Add((serial, ReadTime(e)));
                }
            }
            return true;
        }
        catch { return false; }
    }

    private static int Verify(List<string> pos)
    {
        if (pos.Count < 2) throw Invalid("CRL and issuer certificate");
        var der = ReadDer(pos[0]);
        using var issuer = new X509Certificate2(ReadDer(pos[1]));
        if (!TryCrl(der, out var crl))
            throw new CaException(CaAuthority.CRYPT_E_ASN1_BADTAG, "ASN1 bad tag value met. 0x8009310b (ASN: 267 CRYPT_E_ASN1_BADTAG)");
        var hash = crl.SigOid switch
        {
            "1.2.840.113549.1.1.5" => HashAlgorithmName.SHA1,
            "1.2.840.113549.1.1.12" => HashAlgorithmName.SHA384,
            "1.2.840.113549.1.1.13" => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256,
        };
        bool ok;
        using (var rsa = issuer.GetRSAPublicKey())
        {
            if (rsa is not null) ok = rsa.VerifyData(crl.Tbs, crl.Signature, hash, RSASignaturePadding.Pkcs1);
            else
            {
                using var ec = issuer.GetECDsaPublicKey();
                ok = ec is not null && ec.VerifyData(crl.Tbs, crl.Signature, hash, DSASignatureFormat.Rfc3279DerSequence);
            }
        }
        bool nameOk = CaCrypto.NameToString(crl.Issuer) == issuer.Subject || crl.Issuer.SequenceEqual(issuer.SubjectName.RawData);
        if (!ok || !nameOk)
        {
            Console.WriteLine("ERROR: CRL signature or issuer does not match the certificate: " + issuer.Subject);
            throw new CaException(unchecked((int)0x80090006), "Invalid Signature. 0x80090006 (-2146893818 NTE_BAD_SIGNATURE)");
        }
        Console.WriteLine("CRL verifies with issuer: " + issuer.Subject);
        Console.WriteLine($"  ThisUpdate: {FormatDate(crl.ThisUpdate)}");
        Console.WriteLine($"  NextUpdate: {FormatDate(crl.NextUpdate)}");
        return 0;
    }
}
