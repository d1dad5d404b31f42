using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lordalin.Models
{
    /// <summary>
    /// Typed data bag populated by the collector on a remote server.
    /// Carries the registry snapshot and related data gathered there.
    /// </summary>
    public class ServerCollectionData
    {
        /// <summary>Schema version — increment when making breaking changes to the JSON structure.</summary>
        public int SchemaVersion { get; set; } = 1;

        // ── Metadata ──────────────────────────────────────────────────────────

        /// <summary>Local time on the remote server when collection ran (round-trip format).</summary>
        public string CollectedAt { get; set; } = "";

        /// <summary>Machine name reported by the scan engine.</summary>
        public string Hostname { get; set; } = "";

        /// <summary>Comma-separated role tokens, e.g. "CA", "NDES,CEP", etc.</summary>
        public string Role { get; set; } = "";

        /// <summary>Whether the server reported itself as domain-joined. Null if not collected.</summary>
        public bool? PartOfDomain { get; set; }

        /// <summary>
        /// True when <see cref="PartOfDomain"/> says so; when it was not collected,
        /// falls back to the Netlogon DnsDomainName registry value.
        /// </summary>
        public bool IsDomainJoined
        {
            get
            {
                bool? partOfDomain = PartOfDomain;
                if (!partOfDomain.HasValue)
                {
                    // Example: with PartOfDomain null and a non-blank DnsDomainName, the result is
                    // true. If the value is missing or whitespace, the result is false.
                    return !string.IsNullOrWhiteSpace(RegStr(@"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "DnsDomainName"));
                }

                return partOfDomain.Value;
            }
        }

        // ── Registry snapshot ─────────────────────────────────────────────────

        /// <summary>Registry paths that exist as keys.</summary>
        public HashSet<string> RegExists { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Numeric registry values keyed by <c>"path#valueName"</c>.</summary>
        public Dictionary<string, int> RegDWords { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>String registry values keyed by <c>"path#valueName"</c>.</summary>
        public Dictionary<string, string> RegStrings { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Direct subkey names of each tracked root, keyed by full registry path.</summary>
        public Dictionary<string, List<string>> RegSubKeys { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>REG_BINARY values encoded as hex strings, keyed by <c>"path#valueName"</c>.</summary>
        public Dictionary<string, string> RegBinaries { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>REG_MULTI_SZ values keyed by <c>"path#valueName"</c>.</summary>
        public Dictionary<string, List<string>> RegMultiStrings { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        // ── Additional collected data ──────────────────────────────────────

        /// <summary>DisplayName values from HKLM Uninstall keys — used to check feature installation.</summary>
        public List<string> InstalledProducts { get; set; } = new List<string>();

        /// <summary>Richer per-product entries from the Uninstall registry keys.</summary>
        public List<InstalledProductEntry> InstalledProductEntries { get; set; } = new List<InstalledProductEntry>();

        /// <summary>Names of Windows optional features that are installed.</summary>
        public HashSet<string> InstalledFeatureNames { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Date string from the last ESENT backup event, or empty string if not found in the log.</summary>
        public string EsentLastBackupDate { get; set; } = "";

        public bool EsentBackupConfirmed { get; set; }

        public bool IisInstalled { get; set; }

        /// <summary>IIS Default Web Site HTTPS bindings (e.g. ["0.0.0.0:443"]).</summary>
        public List<string> IisDefaultSiteBindings { get; set; } = new List<string>();

        /// <summary>Application pool name -> identity type (SpecificUser, ApplicationPoolIdentity, LocalSystem, etc.).</summary>
        public Dictionary<string, string> IisAppPoolAccounts { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Normalised certificate thumbprints from IIS HTTPS-protocol bindings.</summary>
        public List<string> IisHttpsBindingThumbprints { get; set; } = new List<string>();

        /// <summary>Value of the IIS allowDoubleEscaping setting. -1 = not present.</summary>
        public int IisAllowDoubleEscaping { get; set; } = -1;

        /// <summary>File names present in the IIS CDP web root.</summary>
        public List<string> CdpWebRootFiles { get; set; } = new List<string>();

        /// <summary>Local Administrators group members.</summary>
        public List<string> LocalAdministratorMembers { get; set; } = new List<string>();

        /// <summary>Account lockout threshold from local security policy. -1 = not collected.</summary>
        public int LocalLockoutThreshold { get; set; } = -1;

        /// <summary>Account lockout duration from local security policy. -1 = not collected.</summary>
        public int LocalLockoutDurationMin { get; set; } = -1;

        public bool LocalPolicyHasClassicAudit { get; set; }

        public bool LocalPolicyHasAdvancedAudit { get; set; }

        // ── User Rights Assignment ─────────────────────

        /// <summary>SeDenyInteractiveLogonRight members (Deny log on locally).</summary>
        public List<string> SeDenyInteractiveLogonRight { get; set; } = new List<string>();

        /// <summary>SeDenyNetworkLogonRight members (Deny access from network).</summary>
        public List<string> SeDenyNetworkLogonRight { get; set; } = new List<string>();

        /// <summary>SeDenyRemoteInteractiveLogonRight members (Deny log on through RDP).</summary>
        public List<string> SeDenyRemoteInteractiveLogonRight { get; set; } = new List<string>();

        /// <summary>SeAssignPrimaryTokenPrivilege members (Replace a process-level token).</summary>
        public List<string> SeAssignPrimaryTokenPrivilege { get; set; } = new List<string>();

        /// <summary>Count of CA transaction log files. -1 = not collected.</summary>
        public int CaTransactionLogCount { get; set; } = -1;

        public bool AuditCsvPresent { get; set; }
        public string AuditCsvContent { get; set; } = "";
        public string CaPolicyInfContent { get; set; } = "";
        /// <summary>web.config content keyed by site type ("pki" or "pkiclient").</summary>
        public Dictionary<string, string> WebConfigFiles { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Full text of C:\Windows\System32\inetsrv\config\applicationHost.config.</summary>
        public string ApplicationHostConfigContent { get; set; } = "";
        public string AdministrationConfigContent { get; set; } = "";

        /// <summary>
        /// Keys compare case-insensitively.
        /// </summary>
        public Dictionary<string, string> CertEnrollInfFiles { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>IIS application path (e.g. "/CertSrv") to app pool name mapping.</summary>
        public Dictionary<string, string> IisAppToPool { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Enrollment server URLs (CEP/CES URLs).</summary>
        public List<string> EnrollmentServerUrls { get; set; } = new List<string>();

        // ── OS Version info ───────────────────────────────────────────────

        /// <summary>OS build number, e.g. "6.3.9600", from the OS registry key.</summary>
        public string OsBuildNumber { get; set; } = "";

        /// <summary>OS display version string, e.g. "21H2", from DisplayVersion registry value.</summary>
        public string OsDisplayVersion { get; set; } = "";

        /// <summary>OS product name, e.g. "Microsoft Windows Server 2019 Standard", from the OS registry key.</summary>
        public string OsProductName { get; set; } = "";

        /// <summary>OS installation type, e.g. "Server" or "Client", from the OS registry key.</summary>
        public string OsInstallationType { get; set; } = "";

        /// <summary>Date string from the last hotfix install date registry value.</summary>
        public string LastHotfixInstallDate { get; set; } = "";

        // ── Certificate inventory ──────────────

        /// <summary>Certificates found on the server.</summary>
        public List<CertificateEntry> CertificateEntries { get; set; } = new List<CertificateEntry>();

        public List<RsatToolEntry> RsatToolEntries { get; set; } = new List<RsatToolEntry>();

        /// <summary>Count of CertSvc Error events. -1 = not collected.</summary>
        public int CaEventErrorCount { get; set; } = -1;

        /// <summary>Count of CertSvc Warning events. -1 = not collected.</summary>
        public int CaEventWarningCount { get; set; } = -1;

        /// <summary>Distinct CertSvc error messages from the Application event log.</summary>
        public List<string> CaEventTopErrors { get; set; } = new List<string>();

        // ── Firewall rules ──────────

        /// <summary>Firewall rule value strings from the GPO policy registry key.</summary>
        public List<string> FirewallGpoRuleValues { get; set; } = new List<string>();

        /// <summary>Firewall rule value strings from the local SharedAccess policy registry key.</summary>
        public List<string> FirewallLocalRuleValues { get; set; } = new List<string>();

        // ── NDES service identity ─────────────────────────────────────────

        /// <summary>
        /// DACL of the service certificate private key used by the NDES service account.
        /// Empty if collection was not possible.
        /// </summary>
        public string NdesServiceCertKeyAcls { get; set; } = "";

        /// <summary>
        /// Version string of the collector used to gather this data,
        /// e.g. "4.1.12.0". Empty for older ZIPs.
        /// </summary>
        public string CollectorVersion { get; set; } = "";

        // ── GPO policy attribution ────────────────────────────────────────

        /// <summary>Applied GPOs for this server.</summary>
        public List<AppliedGpoEntry> AppliedGpos { get; set; } = new List<AppliedGpoEntry>();

        /// <summary>Effective policy registry settings.</summary>
        public List<GpoRegistrySetting> LocalPolicySettings { get; set; } = new List<GpoRegistrySetting>();

        // ── Registry lookup helpers ───────────────────────────────────────

        public bool KeyExists(string path)
        {
            // The lookup ignores case because RegExists uses OrdinalIgnoreCase. Otherwise the path
            // must match the stored form exactly, with no trailing-backslash normalisation.
            return RegExists.Contains(path);
        }

        /// <summary>DWORD value, falling back to a string value that parses as an integer.</summary>
        public int? RegDword(string path, string val)
        {
            // Built with the same "path#valueName" join the maps are keyed by. A difference in
            // either part misses the value.
            string key = path + "#" + val;
            if (RegDWords.TryGetValue(key, out int number))
            {
                return number;
            }

            // A decimal string such as "1" parses. Text like "0x1" does not parse and falls
            // through to null.
            if (RegStrings.TryGetValue(key, out string? text) && int.TryParse(text, out int parsed))
            {
                return parsed;
            }

            // Null means the value is absent from both maps, which is distinct from a stored zero.
            return null;
        }

        /// <summary>String value, falling back to a DWORD value formatted invariantly.</summary>
        public string? RegStr(string path, string val)
        {
            // String values take precedence; a DWORD is used only when no string is stored under
            // the same key.
            string key = path + "#" + val;
            if (RegStrings.TryGetValue(key, out string? text))
            {
                return text;
            }

            if (RegDWords.TryGetValue(key, out int number))
            {
                // Invariant formatting renders -5 as "-5" whatever the UI culture is.
                return number.ToString(CultureInfo.InvariantCulture);
            }

            return null;
        }

        public IReadOnlyList<string> RegSubKeyNames(string path)
        {
            // A missing path returns an empty array, never null. When the path is present, the
            // stored list itself is returned, not a copy.
            return RegSubKeys.TryGetValue(path, out List<string>? names) ? names : Array.Empty<string>();
        }

        public string? RegBinary(string path, string val)
        {
            // Returns the hex text exactly as stored, or null when absent.
            return RegBinaries.TryGetValue(path + "#" + val, out string? hex) ? hex : null;
        }

        public IReadOnlyList<string> RegMultiStr(string path, string val)
        {
            // Like RegSubKeyNames, this returns an empty list rather than null, and the stored
            // list itself when present.
            return RegMultiStrings.TryGetValue(path + "#" + val, out List<string>? items) ? items : Array.Empty<string>();
        }

        /// <summary>Rebuilds the firewall rule lists from the collected registry string values.</summary>
        public void PopulateFirewallRuleLists()
        {
            // Cleared first so that repeated calls rebuild the lists instead of appending
            // duplicates.
            FirewallGpoRuleValues.Clear();
            FirewallLocalRuleValues.Clear();

            // The output order follows dictionary enumeration, not registry order.
            foreach (var (key, value) in RegStrings)
            {
                // Empty rule strings are skipped so they never appear as rules.
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                // Because the prefix ends in '#', it matches only values stored directly under
                // this exact key path, not under its subkeys.
                if (key.StartsWith(@"SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules#", StringComparison.OrdinalIgnoreCase))
                {
                    FirewallGpoRuleValues.Add(value);
                }
                else if (key.StartsWith(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules#", StringComparison.OrdinalIgnoreCase))
                {
                    FirewallLocalRuleValues.Add(value);
                }
            }
        }
    }

    /// <summary>
    /// One effective registry setting traceable to at least one applied GPO.
    /// </summary>
    public class GpoRegistrySetting
    {
        /// <summary>Full registry key path, e.g. "SOFTWARE\Policies\Microsoft\Windows NT\Certificate Service".</summary>
        public string Key       { get; set; } = "";
        /// <summary>Value name within the key.</summary>
        public string ValueName { get; set; } = "";
        /// <summary>
        /// Effective value data.
        /// Use <see cref="Type"/> to know how to parse it.
        /// </summary>
        public string Data      { get; set; } = "";
        /// <summary>
        /// Registry value type, matching <see cref="Microsoft.Win32.RegistryValueKind"/>:
        /// 1 = REG_SZ, 2 = REG_EXPAND_SZ, 3 = REG_BINARY, 4 = REG_DWORD, 7 = REG_MULTI_SZ.
        /// </summary>
        public int  Type        { get; set; }
        /// <summary>"Computer" for a Machine Registry.pol, "User" for a User one.</summary>
        public string Scope     { get; set; } = "Computer";
    }

    /// <summary>
    /// Free-space snapshot for one drive on a PKI server.
    /// </summary>
    public class DiskSpaceInfo
    {
        public string ServerName { get; set; } = "";
        public string Role       { get; set; } = "";
        public string Drive      { get; set; } = "";
        public long   TotalBytes { get; set; }
        public long   FreeBytes  { get; set; }
        /// <summary>
        /// A zero total gives 0 instead of dividing by zero. Example: 25 GB free out of 100 GB
        /// gives 25.0.
        /// </summary>
        public double FreePct    => TotalBytes > 0 ? (double)FreeBytes / TotalBytes * 100.0 : 0;
    }

    /// <summary>
    /// Per-server IIS health snapshot.
    /// </summary>
    public class IisServerHealth
    {
        public string ServerName    { get; set; } = "";
        /// <summary>Space-delimited role set, e.g. <c>"CDP NDES"</c> or <c>"CEP CES_Kerberos"</c>.</summary>
        public string Role          { get; set; } = "";
        /// <summary>Raw W3SVC service status string (<c>"Running"</c>, <c>"Stopped"</c>, etc.).</summary>
        public string W3SvcStatus   { get; set; } = "Unknown";
        public bool   Port443Open   { get; set; }
        public bool   NdesScepReachable    { get; set; }
        public bool   CepsServiceReachable { get; set; }
        public bool   CewsServiceReachable { get; set; }
        public bool   IsCdp         { get; set; }

        /// <summary>NDES only: NotBefore of the RA cert. Null if not found.</summary>
        public DateTime? NdesRaCertNotBefore   { get; set; }
        /// <summary>NDES only: earliest expiry among the RA certs. Null if not found.</summary>
        public DateTime? NdesRaCertEarliestExpiry { get; set; }

        // ── convenience role flags ─────────────────────────────────────────
        public bool IsNdes { get => AppSettings.HasRole(Role, "NDES"); }
        /// <summary>
        /// Role tokens are tested through AppSettings.HasRole against the Role string.
        /// </summary>
        public bool IsCeps { get => AppSettings.HasRole(Role, "CEPS"); }
        public bool IsCews { get => AppSettings.HasRole(Role, "CEWS"); }

        /// <summary>True when the role-appropriate application endpoint responds on port 443.</summary>
        public bool ReachabilityOk =>
            IsNdes ? NdesScepReachable :
            IsCeps ? CepsServiceReachable :
            IsCews ? CewsServiceReachable :
            Port443Open;

        public string ReachabilityFailLabel =>
            IsNdes ? "mscep.dll Unavailable" :
            IsCeps ? "service.svc Unavailable" :
            IsCews ? "service.svc Unavailable" :
            "443 Unavailable";

        /// <summary>Normalised health label: "OK", "IIS Stopped", or a reachability failure label.</summary>
        public string OverallStatus =>
            W3SvcStatus == "Running" && ReachabilityOk ? "OK" :
            W3SvcStatus != "Running"                   ? "IIS Stopped" :
            ReachabilityFailLabel;
    }
}
