using System.DirectoryServices;
using System.Text;
using Lordalin.Models;
using Microsoft.Win32;

namespace Lordalin.Services;

/// <summary>
/// Group Policy objects of the domain: found in the directory (CN=Policies,CN=System), their
/// Registry.pol files read from SYSVOL (parsed by <see cref="ServerScanService.ParseRegistryPol"/>),
/// and their PKI settings picked out of them.
/// </summary>
public static class GpoService
{
    /// <summary>A GPO: display name, GUID ("{...}"), SYSVOL folder, DNS domain and GPC version.</summary>
    public sealed record GpoInfo(string Name, string Guid, string SysvolPath, string Domain, int GpcVersion = 0)
    {
        /// <summary>"Computer" or "User": the half of the GPO the settings view reads.</summary>
        public string Scope { get; init; } = "Computer";
        /// <summary>Number of registry settings found when the GPO was scanned (0 when not counted).</summary>
        public int SettingsCount { get; init; }
        /// <summary>PKI markers read from the GPO's SYSVOL folder (<see cref="WithGptPki"/>); null when not read.</summary>
        public GptIniInfo? GptIni { get; init; }
        /// <summary>First PKI key of the Machine / User Registry.pol; null when there is none.</summary>
        public string? GptPkiMachineKeyPath { get; init; }
        public string? GptPkiUserKeyPath { get; init; }
    }

    /// <summary>Summary lines for the PKI content of a GPO's Machine and User halves.</summary>
    public sealed record GptIniInfo(string? IniPkiMachine, string? IniPkiUser);

    /// <summary>One setting of a GPO as the GPO views show it.</summary>
    public sealed class GpoPkiSetting
    {
        public GpoPkiSetting() { }

        public GpoPkiSetting(string scope, string category, string setting, string value, string keyPath, byte[]? rawData = null)
        {
            Scope = scope; Category = category; Setting = setting; Value = value; KeyPath = keyPath; RawData = rawData;
        }

        public string  Scope         { get; set; } = "";
        public string  Category      { get; set; } = "";
        public string  Setting       { get; set; } = "";
        public string  Value         { get; set; } = "";
        public string  KeyPath       { get; set; } = "";
        public byte[]? RawData       { get; set; }
        public string  DataType      { get; set; } = "REG_SZ";
        public RegistryValueKind ValueKind { get; set; } = RegistryValueKind.String;
        public string  HumanReadable { get; set; } = "";
    }

    /// <summary>
    /// Result of a scan: the GPOs that carry PKI settings and the domains that could not be read.
    /// GpoName/GpoDomain/GpoGuid/Settings describe the first of them (the one the overview shows).
    /// </summary>
    public sealed class GpoScanResult
    {
        public GpoScanResult(List<GpoInfo> gpos, List<string> unreachableDomains)
        {
            Gpos = gpos; UnreachableDomains = unreachableDomains;
        }

        public List<GpoInfo> Gpos { get; }
        public List<string> UnreachableDomains { get; }
        public string GpoName   => Gpos.FirstOrDefault()?.Name ?? "";
        public string GpoDomain => Gpos.FirstOrDefault()?.Domain ?? "";
        public string GpoGuid   => Gpos.FirstOrDefault()?.Guid ?? "";
        public List<GpoPkiSetting> Settings { get; set; } = new();
    }

    private static readonly string[] _pkiKeyPrefixes =
    {
        @"Software\Policies\Microsoft\Cryptography",
        @"Software\Policies\Microsoft\SystemCertificates",
        @"Software\Microsoft\Cryptography",
        @"Software\Microsoft\SystemCertificates",
        @"System\CurrentControlSet\Services\CertSvc",
    };

    private static readonly Dictionary<string, string> _knownSettings = new(StringComparer.OrdinalIgnoreCase)
    {
        [@"Software\Policies\Microsoft\Cryptography\AutoEnrollment|AEPolicy"] = "Certificate auto-enrollment (7 = enroll, renew and update)",
        [@"Software\Policies\Microsoft\Cryptography\AutoEnrollment|OfflineExpirationPercent"] = "Expiration notification threshold (percent of lifetime)",
        [@"Software\Policies\Microsoft\Cryptography\AutoEnrollment|OfflineExpirationStoreNames"] = "Stores checked for expiring certificates",
        [@"Software\Policies\Microsoft\SystemCertificates\EFS|EfsConfiguration"] = "EFS configuration (1 = EFS disabled)",
        [@"Software\Policies\Microsoft\SystemCertificates\Root\ProtectedRoots|Flags"] = "Protected roots flags",
        [@"Software\Policies\Microsoft\SystemCertificates\AuthRoot|DisableRootAutoUpdate"] = "Automatic root certificate update disabled",
        [@"Software\Policies\Microsoft\Cryptography\PolicyServers|Flags"] = "Certificate enrollment policy server flags",
        [@"Software\Microsoft\Cryptography\Protect\Providers\df9d8cd0-1501-11d1-8c7a-00c04fc297eb|ProtectionPolicy"] = "DPAPI protection policy",
    };

    /// <summary>True when the key path is one of the PKI / certificate policy keys.</summary>
    public static bool IsPkiKey(string keyPath) =>
        _pkiKeyPrefixes.Any(p => keyPath.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Category of a registry key as the GPO views filter it.</summary>
    public static string CategoriseKey(string keyPath)
    {
        var k = keyPath ?? "";
        bool Has(string s) => k.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
        if (Has(@"\AutoEnrollment")) return "Autoenroll";
        if (Has(@"\PolicyServers") || Has(@"\EnrollmentPolicy")) return "Policy";
        if (Has(@"\CertificateTemplateCache") || Has(@"\Templates")) return "Template";
        if (Has(@"\CRL") || Has(@"\OID\EncodingType 0\CertDllCreateCertificateChainEngine\Config")) return "CRL";
        if (Has(@"\Services\CertSvc")) return "Server";
        if (Has(@"\SystemCertificates\NTAuth") || Has(@"\Directory")) return "AD";
        if (Has(@"\SystemCertificates") || Has(@"\EFS") || Has(@"\Protect")) return "Security";
        return "Client";
    }

    /// <summary>Human description of a known PKI setting; "" when unknown.</summary>
    public static string DescribeSetting(string keyPath, string valueName) =>
        _knownSettings.TryGetValue($"{(keyPath ?? "").TrimEnd('\\')}|{valueName}", out var d) ? d : "";

    // ── Registry.pol ─────────────────────────────────────────────────────────

    /// <summary>Every entry of a Registry.pol file (empty when missing or not a PReg file).</summary>
    public static List<GpoRegistrySetting> ParseRegistryPolFull(string polPath) =>
        ServerScanService.ParseRegistryPol(polPath);

    /// <summary>Every entry of a Registry.pol file as GPO settings of the given scope.</summary>
    public static List<GpoPkiSetting> ReadPolFile(string polPath, string scope) =>
        ParseRegistryPolFull(polPath).Select(s => ToSetting(s, scope)).ToList();

    /// <summary>
    /// The PKI entries of the Registry.pol of a GPO folder's scope ("User" reads User\Registry.pol,
    /// anything else Machine\Registry.pol), each copied from <paramref name="template"/> with the
    /// entry's key, value name, data and type.
    /// </summary>
    public static List<GpoSettingRecord> RecordsFromRegPolFile(string sysvolPath, string scope, GpoSettingRecord template)
    {
        var list = new List<GpoSettingRecord>();
        if (string.IsNullOrEmpty(sysvolPath)) return list;
        string half = string.Equals(scope, "User", StringComparison.OrdinalIgnoreCase) ? "User" : "Machine";
        foreach (var s in ParseRegistryPolFull(Path.Combine(sysvolPath, half, "Registry.pol")).Where(s => IsPkiKey(s.Key)))
        {
            var ps = ToSetting(s, scope);
            list.Add(new GpoSettingRecord
            {
                GpoName = template.GpoName, GpoGuid = template.GpoGuid, GpoDomain = template.GpoDomain,
                Scope = template.Scope, Category = ps.Category, CategoryName = ps.Category,
                SettingName = ps.Setting, Value = ps.Value, KeyPath = s.Key,
                DataType = ps.DataType, HumanReadable = ps.HumanReadable, RawData = ps.RawData, ValueKind = ps.ValueKind,
            });
        }
        return list;
    }

    private static GpoPkiSetting ToSetting(GpoRegistrySetting s, string scope)
    {
        var kind = Enum.IsDefined(typeof(RegistryValueKind), s.Type) ? (RegistryValueKind)s.Type : RegistryValueKind.Unknown;
        byte[]? raw = null;
        if (kind is RegistryValueKind.Binary or RegistryValueKind.Unknown or RegistryValueKind.None)
            try { raw = Convert.FromBase64String(s.Data); } catch (FormatException) { }
        return new GpoPkiSetting(scope, CategoriseKey(s.Key), string.IsNullOrEmpty(s.ValueName) ? "(default)" : s.ValueName,
                                 s.Data, s.Key, raw)
        {
            ValueKind = kind,
            DataType = kind switch
            {
                RegistryValueKind.String => "REG_SZ", RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
                RegistryValueKind.DWord => "REG_DWORD", RegistryValueKind.QWord => "REG_QWORD",
                RegistryValueKind.MultiString => "REG_MULTI_SZ", RegistryValueKind.Binary => "REG_BINARY",
                _ => "REG_NONE",
            },
            HumanReadable = DescribeSetting(s.Key, s.ValueName),
        };
    }

    /// <summary>
    /// The GPO with its PKI markers read from its SYSVOL folder (found in the directory by name when
    /// the GPO carries none): per half, the first PKI key of its Registry.pol and a status line.
    /// GptIni stays null when the folder cannot be reached.
    /// </summary>
    public static GpoInfo WithGptPki(GpoInfo gpo)
    {
        if (string.IsNullOrEmpty(gpo.SysvolPath) && FindGpo(gpo.Name) is { } found)
            gpo = gpo with { Guid = found.Guid, SysvolPath = found.SysvolPath };
        if (string.IsNullOrEmpty(gpo.SysvolPath) || !Directory.Exists(gpo.SysvolPath)) return gpo;
        string? FirstPkiKey(string half) =>
            ParseRegistryPolFull(Path.Combine(gpo.SysvolPath, half, "Registry.pol")).FirstOrDefault(s => IsPkiKey(s.Key))?.Key;
        string Status(string? key, string half) => key != null ? "✓ ADCS settings found"
            : File.Exists(Path.Combine(gpo.SysvolPath, half, "Registry.pol")) ? "✗ ADCS settings NOT found" : "✗ No PKI section in GPT.ini";
        string? machine = FirstPkiKey("Machine"), user = FirstPkiKey("User");
        return gpo with
        {
            GptIni = new GptIniInfo(Status(machine, "Machine"), Status(user, "User")),
            GptPkiMachineKeyPath = machine, GptPkiUserKeyPath = user,
        };
    }

    /// <summary>Every registry setting of both halves of a GPO.</summary>
    public static List<GpoPkiSetting> GetAllRegistrySettings(GpoInfo gpo)
    {
        if (string.IsNullOrEmpty(gpo.SysvolPath)) return new();
        var list = ReadPolFile(Path.Combine(gpo.SysvolPath, "Machine", "Registry.pol"), "Computer");
        list.AddRange(ReadPolFile(Path.Combine(gpo.SysvolPath, "User", "Registry.pol"), "User"));
        return list;
    }

    /// <summary>The PKI settings of a GPO (both halves); an unreadable SYSVOL gives one "Error" row.</summary>
    public static List<GpoPkiSetting> GetPkiSettings(GpoInfo gpo)
    {
        try
        {
            if (!string.IsNullOrEmpty(gpo.SysvolPath) && !Directory.Exists(gpo.SysvolPath))
                return new() { new GpoPkiSetting("—", "Error", "SYSVOL not reachable", gpo.SysvolPath, "") };
            return GetAllRegistrySettings(gpo).Where(s => IsPkiKey(s.KeyPath)).ToList();
        }
        catch (Exception ex)
        {
            return new() { new GpoPkiSetting("—", "Error", "SYSVOL read failed", ex.Message, "") };
        }
    }

    /// <summary>The PKI settings of the GPO with this display name in the current domain.</summary>
    public static List<GpoPkiSetting> GetSettings(string gpoName)
    {
        var gpo = FindGpo(gpoName);
        return gpo == null ? new() : GetPkiSettings(gpo);
    }

    /// <summary>The GPO with this display name in the current domain; null when there is none.</summary>
    private static GpoInfo? FindGpo(string gpoName) => EnumerateGpos(null, new List<string>())
        .FirstOrDefault(g => g.Name.Equals(gpoName, StringComparison.OrdinalIgnoreCase));

    // ── Directory ────────────────────────────────────────────────────────────

    /// <summary>All GPOs of the current domain that hold PKI settings, with the first one's settings.</summary>
    public static GpoScanResult ScanForPkiGpos(Action<string>? progress)
    {
        var unreachable = new List<string>();
        var found = new List<GpoInfo>();
        List<GpoPkiSetting>? firstSettings = null;
        foreach (var gpo in EnumerateGpos(progress, unreachable))
        {
            progress?.Invoke($"Reading {gpo.Name}…");
            var settings = GetPkiSettings(gpo).Where(s => s.Category != "Error").ToList();
            if (settings.Count == 0) continue;
            found.Add(gpo with { SettingsCount = settings.Count });
            firstSettings ??= settings;
        }
        progress?.Invoke($"{found.Count} GPO(s) with PKI settings");
        return new GpoScanResult(found, unreachable) { Settings = firstSettings ?? new() };
    }

    /// <summary>All GPOs of the current domain (no SYSVOL reads).</summary>
    public static List<GpoInfo> ScanForPkiGposOnly(Action<string>? progress) =>
        EnumerateGpos(progress, new List<string>());

    private static List<GpoInfo> EnumerateGpos(Action<string>? progress, List<string> unreachable)
    {
        var list = new List<GpoInfo>();
        string domain = "";
        try
        {
            var (dns, domainDn) = LdapService.GetDomainRoot();
            domain = dns;
            progress?.Invoke($"Searching GPOs in {dns}…");
            using var entry = new DirectoryEntry($"LDAP://CN=Policies,CN=System,{domainDn}");
            using var searcher = new DirectorySearcher(entry, "(objectClass=groupPolicyContainer)",
                new[] { "displayName", "name", "gPCFileSysPath", "versionNumber" }, SearchScope.OneLevel) { PageSize = 500 };
            using var results = searcher.FindAll();
            foreach (SearchResult r in results)
            {
                string guid = First(r, "name");
                string name = First(r, "displayName");
                string path = First(r, "gPCFileSysPath");
                int.TryParse(First(r, "versionNumber"), out int ver);
                list.Add(new GpoInfo(name.Length > 0 ? name : guid, guid, path, dns, ver));
            }
        }
        catch (Exception ex)
        {
            unreachable.Add(domain.Length > 0 ? domain : ex.Message);
        }
        return list.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>True when any GPO sets EfsConfiguration = 1 (EFS disabled).</summary>
    public static bool IsEfsDisabledByAnyGpo(List<GpoInfo> gpos) =>
        gpos.Any(g => GetAllRegistrySettings(g).Any(s =>
            s.KeyPath.TrimEnd('\\').Equals(@"Software\Policies\Microsoft\SystemCertificates\EFS", StringComparison.OrdinalIgnoreCase)
            && s.Setting.Equals("EfsConfiguration", StringComparison.OrdinalIgnoreCase) && s.Value.Trim() == "1"));

    /// <summary>
    /// Classic audit policy in the GPO's GptTmpl.inf ([Event Audit]) and advanced audit policy
    /// (Audit\audit.csv with entries) under Machine\Microsoft\Windows NT.
    /// </summary>
    public static (bool Classic, bool Advanced) CheckGpoAuditPolicyConflict(string gpoSysvolPath)
    {
        bool classic = false, advanced = false;
        try
        {
            var inf = Path.Combine(gpoSysvolPath, "Machine", "Microsoft", "Windows NT", "SecEdit", "GptTmpl.inf");
            if (File.Exists(inf))
            {
                bool inSection = false;
                foreach (var line in File.ReadAllLines(inf))
                {
                    var t = line.Trim();
                    if (t.StartsWith("[")) { inSection = t.Equals("[Event Audit]", StringComparison.OrdinalIgnoreCase); continue; }
                    if (inSection && t.StartsWith("Audit", StringComparison.OrdinalIgnoreCase) && t.Contains('=')) { classic = true; break; }
                }
            }
            var csv = Path.Combine(gpoSysvolPath, "Machine", "Microsoft", "Windows NT", "Audit", "audit.csv");
            if (File.Exists(csv))
                advanced = File.ReadAllLines(csv).Skip(1).Any(l => l.Trim().Length > 0);
        }
        catch { }
        return (classic, advanced);
    }

    /// <summary>DN of the computer account and its DNS domain; nulls when not found.</summary>
    public static (string? ComputerDn, string? Domain) GetComputerOuDn(string computerName)
    {
        try
        {
            var (dns, domainDn) = LdapService.GetDomainRoot();
            using var entry = new DirectoryEntry($"LDAP://{domainDn}");
            using var searcher = new DirectorySearcher(entry,
                $"(&(objectCategory=computer)(sAMAccountName={EscapeLdap(computerName)}$))", new[] { "distinguishedName" });
            var r = searcher.FindOne();
            return r == null ? (null, null) : (First(r, "distinguishedName"), dns);
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// GPOs linked (and not disabled) on the object's container and every parent up to the
    /// domain, nearest first: (GPO GUID, SYSVOL folder of the GPO, DN of the container it is linked at).
    /// </summary>
    public static List<(string Guid, string SysvolPath, string LinkDn)> GetLinkedGpoSysvolPaths(string dn, string domain)
    {
        var result = new List<(string, string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parts = dn.Split(',');
        for (int i = 0; i < parts.Length; i++)
        {
            string containerDn = string.Join(",", parts.Skip(i));
            if (!(containerDn.StartsWith("OU=", StringComparison.OrdinalIgnoreCase) || containerDn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                using var entry = new DirectoryEntry("LDAP://" + containerDn);
                var gpLink = entry.Properties["gPLink"]?.Value?.ToString() ?? "";
                foreach (var (guid, _, disabled) in ParseGpLink(gpLink))
                    if (!disabled && seen.Add(guid))
                        result.Add((guid, $@"\\{domain}\SysVol\{domain}\Policies\{guid}", containerDn));
            }
            catch { }
            if (containerDn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)) break;
        }
        return result;
    }

    /// <summary>Every container whose gPLink names the GPO: (container DN, gPLink text, enforced, link disabled).</summary>
    public static List<(string Dn, string GpLink, bool Enforced, bool Disabled)> GetGpoLinkLocations(string gpoGuid)
    {
        var list = new List<(string, string, bool, bool)>();
        try
        {
            var (_, domainDn) = LdapService.GetDomainRoot();
            using var entry = new DirectoryEntry($"LDAP://{domainDn}");
            using var searcher = new DirectorySearcher(entry, $"(gPLink=*{EscapeLdap(gpoGuid)}*)", new[] { "distinguishedName", "gPLink" }) { PageSize = 500 };
            using var results = searcher.FindAll();
            foreach (SearchResult r in results)
            {
                var link = First(r, "gPLink");
                foreach (var (guid, enforced, disabled) in ParseGpLink(link))
                    if (guid.Equals(gpoGuid, StringComparison.OrdinalIgnoreCase))
                        list.Add((First(r, "distinguishedName"), link, enforced, disabled));
            }
        }
        catch { }
        return list;
    }

    /// <summary>GPOs linked to a server's computer account (read from the directory).</summary>
    public static List<AppliedGpoEntry> GetAppliedGposViaLdap(string server)
    {
        var list = new List<AppliedGpoEntry>();
        var (computerDn, domain) = GetComputerOuDn(server.Split('.')[0]);
        if (computerDn == null || domain == null) return list;
        int order = 1;
        foreach (var (guid, sysvol, linkDn) in GetLinkedGpoSysvolPaths(computerDn, domain))
        {
            string name = guid;
            try
            {
                var (_, domainDn) = LdapService.GetDomainRoot();
                using var de = new DirectoryEntry($"LDAP://CN={guid},CN=Policies,CN=System,{domainDn}");
                name = de.Properties["displayName"]?.Value?.ToString() ?? guid;
            }
            catch { }
            var e = new AppliedGpoEntry { Guid = guid, Name = name, Link = linkDn, Order = order++ };
            e.Settings.AddRange(ParseRegistryPolFull(Path.Combine(sysvol, "Machine", "Registry.pol")));
            list.Add(e);
        }
        return list;
    }

    /// <summary>
    /// Copies every GPO folder's Machine and User Registry.pol from the remote Policies folder into
    /// <paramref name="localPolicies"/> as {guid}.pol (Machine) and {guid}.user.pol.
    /// </summary>
    public static (bool Ok, string Message) BulkSyncFromRemote(string remotePolicies, string localPolicies)
    {
        try
        {
            if (!Directory.Exists(remotePolicies)) return (false, "Not reachable: " + remotePolicies);
            Directory.CreateDirectory(localPolicies);
            int copied = 0;
            foreach (var dir in Directory.GetDirectories(remotePolicies))
            {
                var guid = Path.GetFileName(dir);
                var machine = Path.Combine(dir, "Machine", "Registry.pol");
                var user = Path.Combine(dir, "User", "Registry.pol");
                if (File.Exists(machine)) { File.Copy(machine, Path.Combine(localPolicies, guid + ".pol"), true); copied++; }
                if (File.Exists(user)) File.Copy(user, Path.Combine(localPolicies, guid + ".user.pol"), true);
            }
            return (true, $"{copied} policy file(s) copied");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>gPLink "[LDAP://cn={GUID},cn=policies,...;0][...]": (GUID, enforced, disabled) per link.</summary>
    internal static IEnumerable<(string Guid, bool Enforced, bool Disabled)> ParseGpLink(string gpLink)
    {
        foreach (var part in (gpLink ?? "").Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int open = part.IndexOf('{'), close = part.IndexOf('}');
            if (open < 0 || close < open) continue;
            int semi = part.LastIndexOf(';');
            int.TryParse(semi >= 0 ? part.Substring(semi + 1) : "0", out int opts);
            yield return (part.Substring(open, close - open + 1).ToUpperInvariant(), (opts & 2) != 0, (opts & 1) != 0);
        }
    }

    private static string First(SearchResult r, string prop) =>
        r.Properties.Contains(prop) && r.Properties[prop].Count > 0 ? r.Properties[prop][0]?.ToString() ?? "" : "";

    private static string EscapeLdap(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s ?? "")
            sb.Append(c switch { '*' => @"\2a", '(' => @"\28", ')' => @"\29", '\\' => @"\5c", '\0' => @"\00", _ => c.ToString() });
        return sb.ToString();
    }
}
