using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Lordalin.Services;

public static partial class LdapService
{
    // Uses the ServerLevels registry key when present; otherwise falls back to
    // role-specific registry sentinels.
    private static (List<string> roles, bool levelsKeyPresent) DetectAllRolesFromHklm(
        RegistryKey hklm,
        HashSet<string>? adEnterpriseCaHosts = null,
        string? serverShortName = null)
    {
        // Read once and kept open for the whole method; the finally block disposes it, so the
        // local Feature helper can read it on every call.
        var levelsKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Server\ServerLevels");
        try
        {
        var roles = new List<string>();
        bool levelsKeyPresent;

        // When ServerLevels exists, its feature flags are the source for every role. The registry
        // sentinels below are read only when it is absent.
        if (levelsKey != null)
        {
            levelsKeyPresent = true;
            // A feature counts only when its value is a DWORD equal to 1. A missing value or any
            // other type reads as null and gives false.
            bool Feature(string name) => (int?)levelsKey.GetValue(name) == 1;

            if (Feature("ADCS-Cert-Authority"))
            {
                bool isRoot = false;
                try
                {
                    using var cfgKey = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration");
                    if (cfgKey != null)
                    {
                        // Check every CA instance — any IsRoot=1 means this physical server
                        // hosts a Root CA.  Using only the first instance would miss cases
                        // where a Root CA instance is not sorted first (non-deterministic).
                        foreach (var instanceName in cfgKey.GetSubKeyNames())
                        {
                            using var instKey = cfgKey.OpenSubKey(instanceName);
                            if (instKey?.GetValue("IsRoot") is int v && v == 1)
                            {
                                isRoot = true;
                                break;   // no need to check further instances
                            }
                        }
                    }
                }
                catch { }
                // A CA feature always yields exactly one CA role. It is "Root CA" if any instance
                // has IsRoot=1, else "Issuing CA". A read failure also falls back to "Issuing CA".
                roles.Add(isRoot ? "Root CA" : "Issuing CA");
            }
            if (Feature("ADCS-Web-Enrollment"))      roles.Add("CAWE");
            if (Feature("ADCS-Online-Cert"))         roles.Add("OCSP");
            if (Feature("ADCS-Device-Enrollment"))   roles.Add("NDES");
            if (Feature("ADCS-Enroll-Web-Pol"))      roles.Add("CEPS");
            if (Feature("ADCS-Enroll-Web-Svc"))      roles.Add("CEWS");

            var isCoreLvl = IsServerCoreFromHklm(hklm);
            // MGMT needs at least one of the three RSAT flags and a host that is not Server Core.
            // Any() stops at the first flag that is set.
            if (new[] { "RSAT-ADCS", "RSAT-ADCS-Mgmt", "RSAT-Online-Responder" }.Any(Feature)
                    && !isCoreLvl)
                roles.Add("MGMT");

            // DB is added whichever engine is found. The engine name is used only as a non-empty
            // test.
            var dbLvl = DetectDbEngineFromHklm(hklm);
            if (!string.IsNullOrEmpty(dbLvl)) roles.Add("DB");
        }
        else
        {
            levelsKeyPresent = false;
            // Fall back to CertSvc\Configuration (requires service to have been configured)
            try
            {
                using var cfgKey2 = hklm.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration");
                // With no CertSvc\Configuration key, or one with no instance subkeys, no CA role
                // is added at all. This differs from the ServerLevels branch, where the feature
                // flag alone adds one.
                var instances = cfgKey2?.GetSubKeyNames() ?? Array.Empty<string>();
                if (instances.Length > 0)
                {
                    bool isRoot = false;
                    foreach (var instanceName in instances)
                    {
                        using var instKey = cfgKey2!.OpenSubKey(instanceName);
                        if (instKey?.GetValue("IsRoot") is int v && v == 1)
                        {
                            isRoot = true;
                            break;
                        }
                    }
                    roles.Add(isRoot ? "Root CA" : "Issuing CA");
                }
            }
            catch { }

            // Each sentinel has its own try, so a denied or failed open on one key does not stop
            // the remaining role checks.
            try { using var r = hklm.OpenSubKey(@"SOFTWARE\Microsoft\CertSrv"); if (r != null) roles.Add("CAWE"); } catch { }
            try { using var r = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OCSPSvc"); if (r != null) roles.Add("OCSP"); } catch { }
            try { using var r = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\MSCEP"); if (r != null) roles.Add("NDES"); } catch { }
            // CEPS: only present on a Windows DC/CA that runs the Certificate Enrollment Policy
            // Web Service.  The CEPS-specific key is SOFTWARE\Microsoft\Cryptography\PolicyServers,
            // and it must hold at least one subkey.
            try { using var r = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\PolicyServers"); if (r?.GetSubKeyNames().Length > 0) roles.Add("CEPS"); } catch { }
            // CEWS: use the CES top-level key, which must hold at least one subkey.
            try
            {
                using var r = hklm.OpenSubKey(@"SOFTWARE\Microsoft\CES");
                if (r?.GetSubKeyNames().Length > 0) roles.Add("CEWS");
            }
            catch { }

            // MGMT fallback: the RSAT Certificate Services tools capability, not counted
            // on Server Core.
            bool isCore = IsServerCoreFromHklm(hklm);
            try
            {
                using var r = hklm.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Rsat.CertificateServices.Tools~~~~0.0.1.0");
                // isCore is read before this try, so a Server Core host gives no MGMT even when
                // the RSAT tools key exists.
                if (r != null && !isCore) roles.Add("MGMT");
            }
            catch { }

            var dbRole = DetectDbEngineFromHklm(hklm);
            if (!string.IsNullOrEmpty(dbRole)) roles.Add("DB");
        }

        // Remove spurious "Issuing CA" when the AD enterprise-CA whitelist is available
        // but this host is not listed in it.  Servers that have orphaned CertSvc config
        // registry keys (non-canonical CA name, never finished configuration, etc.) should
        // not show Issuing/Root CA in the report.
        if (adEnterpriseCaHosts != null && adEnterpriseCaHosts.Count > 0
            && serverShortName != null && roles.Contains("Issuing CA")
            && !adEnterpriseCaHosts.Contains(serverShortName))
        {
            roles.Remove("Issuing CA");
        }

        // levelsKeyPresent tells callers whether the roles came from ServerLevels flags or from
        // the sentinel fallback.
        return (roles, levelsKeyPresent);
        }
        finally
        {
            levelsKey?.Dispose();
        }
    }

    // -------------------------------------------------------------------------
    // Server-side AD enterprise CA whitelist
    //
    // Queries the ADCS Enrollment Services container (CN=Enrollment Services,CN=Public Key
    // Services,CN=Services,<config NC>) for pKIEnrollmentService objects.  Each object's
    // dNSHostName is added to the returned set (both FQDN and bare hostname).
    //
    // The set is empty on non-domain-joined machines — callers must skip the gate when empty.
    // The result is cached for 30 minutes.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns the host names (FQDN and short name) of the enterprise CAs published
    /// under CN=Enrollment Services.  An empty set means "unknown" and should not be
    /// used to filter roles.
    /// </summary>
    public static HashSet<string> GetAdEnterpriseCaHostNames()
    {
        // 30-minute cache: CA membership changes very rarely; avoids repeated LDAP round-trips
        // within a single inventory session while still recovering if the cache is stale.
        var now = DateTime.UtcNow;
        // The cache check is not locked. Concurrent callers may each run the query, and the last
        // one to finish sets the cache.
        if (_adEsCaHostsCache != null && now - _adEsCaHostsCacheTime < TimeSpan.FromMinutes(30))
            return _adEsCaHostsCache;

        // Case-insensitive matching, so "CA01" and "ca01.corp" still match short names taken from
        // DNS names in any case.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var rootDse = MakeEntry("LDAP://RootDSE");
            var configNC = rootDse.Properties["configurationNamingContext"].Value?.ToString() ?? "";
            // Without a configuration naming context there is no container to query. The empty
            // result returns here without being cached, so the next call tries again.
            if (string.IsNullOrEmpty(configNC)) return result;

            // Use a 10-second explicit timeout rather than relying on the default AD client
            // timeout (which can be "infinite" on misconfigured or degraded systems).
            using var searcher = new DirectorySearcher(
                MakeEntry($"LDAP://CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNC}"))
            {
                Filter          = "(objectClass=pKIEnrollmentService)",
                SearchScope     = SearchScope.OneLevel,
                ServerTimeLimit = TimeSpan.FromSeconds(10),
            };
            searcher.PropertiesToLoad.Add("dNSHostName");
            using var results = searcher.FindAll();
            foreach (SearchResult sr in results)
            {
                var fqdn = sr.Properties["dNSHostName"]?[0]?.ToString() ?? "";
                if (string.IsNullOrEmpty(fqdn)) continue;
                result.Add(fqdn);
                // Split('.')[0] turns "ca01.corp.example" into "ca01", which matches the short
                // name callers pass. A name with no dot is added twice, and the set ignores the
                // duplicate.
                result.Add(fqdn.Split('.')[0]);   // also add short name
            }
        }
        catch { } // returns empty set on failure — treat as "unknown, allow" at call sites

        // The cache is written after a failure too. An empty set from an error is reused for the
        // full 30 minutes.
        _adEsCaHostsCache     = result;
        _adEsCaHostsCacheTime = DateTime.UtcNow;
        return result;
    }

    // -------------------------------------------------------------------------
    // AD scan — find Windows servers then probe each for ADCS roles
    // -------------------------------------------------------------------------
    public static List<(string dns, string? role, string os)> ScanForAdcsServers(
        Action<string>? progress, List<string>? unresponsive,
        string? ouPath = null)
    {
        var results = new List<(string dns, string? role, string os)>();
        var serverObjects = new List<(string dns, string name, string os)>();

        // 1. Find all Windows Server computer objects
        try
        {
            // If the user supplied an OU path, scope to that OU; otherwise use the
            // domain root.
            DirectoryEntry searchRoot;
            if (!string.IsNullOrWhiteSpace(ouPath))
            {
                // The OU path is used as given after Trim and should be a distinguished name. A
                // bad path throws and is wrapped as "AD query failed".
                searchRoot = MakeEntry("LDAP://" + ouPath.Trim());
            }
            else
            {
                using var rootDse = MakeEntry("LDAP://RootDSE");
                var defaultNc = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                searchRoot = MakeEntry("LDAP://" + defaultNc);
            }
            // The using covers both branches' searchRoot; in the RootDSE branch only rootDse is
            // disposed before this point.
            using (searchRoot)
            using (var searcher = new DirectorySearcher(searchRoot)
            {
                Filter      = "(&(objectClass=computer)(operatingSystem=*Server*))",
                SearchScope = SearchScope.Subtree,
                PageSize    = 1000,
            })
            {
                searcher.PropertiesToLoad.Add("dNSHostName");
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertiesToLoad.Add("operatingSystem");
                // PageSize 1000 turns on paged results, so domains above the server's size limit
                // still return every computer.
                using var computers = searcher.FindAll();
                foreach (SearchResult sr in computers)
                {
                    var dns  = Prop(sr, "dNSHostName");
                    var name = Prop(sr, "cn");
                    var os   = Prop(sr, "operatingSystem");
                    // When dNSHostName is empty, the cn is used as the host to probe. Entries with
                    // neither are skipped in the probe loop.
                    serverObjects.Add((dns.Length > 0 ? dns : name, name, os));
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"AD query failed: {ex.Message}", ex);
        }

        var scope = string.IsNullOrWhiteSpace(ouPath) ? "AD" : $"OU: {ouPath.Trim()}";
        progress?.Invoke($"Found {serverObjects.Count} Windows Server computer object(s) in {scope}. Probing for ADCS roles…");

        // 2. Probe each for ADCS roles
        foreach (var (dns, name, osStr) in serverObjects)
        {
            if (string.IsNullOrEmpty(dns)) continue;
            progress?.Invoke($"Checking {dns}…");
            string? role = null;
            var isUnreachable = false;
            try
            {
                using var rk = RegistryKey.OpenRemoteBaseKey(
                    RegistryHive.LocalMachine, dns, RegistryView.Registry64);
                // AD path: no server-side enterprise whitelist available; pass null.
                role = DetectAllRolesFromHklm(rk).roles.FirstOrDefault(r =>
                    r is "Root CA" or "Issuing CA" or "OCSP" or "NDES" or "CEPS" or "CEWS" or "CAWE" or "MGMT");
            }
            catch { isUnreachable = true; }
            if (isUnreachable)
                unresponsive!.Add(dns);
            else if (role is not null)
                results.Add((dns, role, osStr));
        }

        // 3. Also include domain controllers that are not already listed, provided they
        //    answer on a management port (WinRM, RPC or SMB). Those that don't are added
        //    to the unresponsive list.
        try
        {
            // Hosts are matched by their DNS name as stored. A DC stored by cn instead of FQDN
            // will not match here and is probed again.
            var alreadyChecked = new HashSet<string>(
                results.Select(r => r.dns), StringComparer.OrdinalIgnoreCase);
            var dcs = GetAllDomainControllers();
            progress?.Invoke($"Found {dcs.Count} domain controller(s). Verifying remote manageability…");
            foreach (var dc in dcs)
            {
                // DCs that already have an ADCS role keep that role and are not re-added as
                // "Domain Controller".
                if (string.IsNullOrWhiteSpace(dc) || alreadyChecked.Contains(dc)) continue;
                progress?.Invoke($"Verifying domain controller {dc}…");
                var (reachable, proof) = ProbeRemoteManageability(dc);
                if (reachable)
                {
                    progress?.Invoke($"  {dc} is manageable ({proof}) — adding as Domain Controller.");
                    // DCs added here carry an empty OS string, since no operatingSystem value is
                    // read for them.
                    results.Add((dc, "Domain Controller", ""));
                    alreadyChecked.Add(dc);
                }
                else
                {
                    progress?.Invoke($"  {dc} is not remotely manageable (no WinRM/RPC/SMB) — skipped.");
                    // The Contains check stops a DC already listed as unresponsive from the probe
                    // loop from being added twice.
                    if (!unresponsive!.Contains(dc)) unresponsive.Add(dc);
                }
            }
        }
        catch (Exception ex)
        {
            // A DC discovery failure is reported and logged but does not discard the ADCS results
            // found so far.
            progress?.Invoke($"Domain-controller discovery skipped: {ex.Message}");
            AppLogger.Verbose($"ScanForAdcsServers: DC discovery failed: {ex.Message}");
        }

        return results;
    }

    /// <summary>
    /// Confirms a host responds to actual management protocols rather than just
    /// being in DNS (which would inflate our manageable-host counts). Probes the
    /// three standard Windows management stacks:
    ///   - WinRM HTTP (port 5985) or HTTPS (port 5986)  — modern server management
    ///   - RPC endpoint mapper (port 135)                — WMI / RPC-DCOM
    ///   - SMB (port 445)                                — file shares
    /// Any single positive response is sufficient — we are confirming the machine is
    /// actually alive and reachable over a management channel, not the protocol mix.
    /// </summary>
    public static (bool ok, string proof) ProbeRemoteManageability(string host)
    {
        var hits = new List<string>();
        // All probes run one after another with a 1.5 s limit each. An unreachable host costs up
        // to 6 s (four connects), and the second WinRM port is tried only if 5985 fails.
        if (TcpOpen(host, 5985, 1500) || TcpOpen(host, 5986, 1500)) hits.Add("WinRM");
        if (TcpOpen(host, 135, 1500))                                hits.Add("RPC/WMI");
        if (TcpOpen(host, 445, 1500))                                hits.Add("SMB");
        return (hits.Count > 0, string.Join(",", hits));
    }

    private static bool TcpOpen(string host, int port, int timeoutMs)
    {
        try
        {
            using var tc = new TcpClient();
            // Wait returning false leaves the connect running; the using disposes the client,
            // which ends it. Connected is checked as well because the task may finish without
            // connecting. Faults surface from Wait as an exception and give false.
            return tc.ConnectAsync(host, port).Wait(timeoutMs) && tc.Connected;
        }
        catch { return false; }
    }

    // -------------------------------------------------------------------------
    // Role detection via remote registry, with an IIS fallback
    // -------------------------------------------------------------------------
    public static string? DetectServerRole(string dnsName)
    {
        try
        {
            using var rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, dnsName, RegistryView.Registry64);

            // Short name as in the whitelist: "ca01.corp" gives "ca01".
            var shortName = dnsName.Split('.')[0];
            // Fetch the AD enterprise-CA whitelist once upfront (result is cached).
            var adCaHosts = GetAdEnterpriseCaHostNames();
            // Unlike the AD scan, "DB" is accepted here as a reported role.
            var adcsRole = DetectAllRolesFromHklm(rk, adCaHosts, shortName).roles
                .FirstOrDefault(r => r is "Root CA" or "Issuing CA" or "OCSP" or "NDES" or "CEPS" or "CEWS" or "CAWE" or "MGMT" or "DB");
            if (adcsRole is not null) return adcsRole;

            // Fall back to IIS app-pool/application paths for NDES/CEP/CEWS custom-suffix installs
            {
                using var w3Svc = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W3SVC");
                if (w3Svc != null)
                {
                    var iisRoles = DetectAdcsRolesFromIis(dnsName);
                    if (iisRoles.Count > 0) return iisRoles[0];
                    // Any IIS host with no ADCS application matched is reported as "CDP". This
                    // also happens when the IIS query itself failed, because that returns an empty
                    // list.
                    return "CDP"; // IIS present but no ADCS App Pool → CRL Distribution Point
                }
            }

            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Queries the remote host's IIS configuration (app pool names + application paths)
    /// to detect ADCS web components that don't appear in the standard registry sentinels —
    /// specifically NDES, CEP (Certificate Enrollment Policy Web Service), and
    /// CES (Certificate Enrollment Web Service) running as IIS applications under an
    /// administrator-chosen site/app-pool suffix.
    /// Returns roles like "NDES", "CEWS", "CEPS" in detection order. Empty list if nothing found.
    /// </summary>
    private static List<string> DetectAdcsRolesFromIis(string dnsName)
    {
        var roles = new List<string>();
        try
        {
            var iisInfo = IisService.GetInfo(dnsName);
            // An IIS query error yields an empty list, which callers cannot tell apart from "no
            // roles".
            if (iisInfo is null || iisInfo.Error is not null) return roles;

            var pools = (iisInfo.AppPools ?? new List<IisService.AppPoolInfo>())
                .Select(p => p.Name ?? "").ToList();
            var apps  = (iisInfo.Sites ?? new List<IisService.SiteInfo>())
                .SelectMany(s => s.Apps ?? new List<IisService.AppInfo>())
                .Select(a => (path: a.Path ?? "", pool: a.AppPool ?? "")).ToList();

            // NDES — SCEP app pool name, or /mscep application path
            if (pools.Any(n => n.Equals("SCEP", StringComparison.OrdinalIgnoreCase)) ||
                apps.Any(a => a.pool.Equals("SCEP", StringComparison.OrdinalIgnoreCase)
                           || a.path.IndexOf("/mscep", StringComparison.OrdinalIgnoreCase) >= 0))
                roles.Add("NDES");

            // CEWS — default path /CertSrv_CES_Kerberos or /CertSrv_CES_UsernamePassword
            if (apps.Any(a => a.path.IndexOf("_CES_", StringComparison.OrdinalIgnoreCase) >= 0
                           || a.pool.IndexOf("_CES_", StringComparison.OrdinalIgnoreCase) >= 0
                           || a.pool.Equals("ADCS-Web-Svc", StringComparison.OrdinalIgnoreCase)))
                roles.Add("CEWS");

            // CEP — default path /CertSrv_CEP_<auth>; logical name "ADPolicyProvider_CEP_*"
            if (apps.Any(a => a.path.IndexOf("_CEP_", StringComparison.OrdinalIgnoreCase) >= 0
                           || a.path.IndexOf("ADPolicyProvider_CEP", StringComparison.OrdinalIgnoreCase) >= 0
                           || a.pool.IndexOf("_CEP_", StringComparison.OrdinalIgnoreCase) >= 0
                           || a.pool.Equals("ADCS-Web-Pol", StringComparison.OrdinalIgnoreCase)))
                roles.Add("CEPS");

            // CAWE — /CertSrv application present and none of the specialized ADCS sub-roles matched
            if (apps.Any(a => a.path.Equals("/CertSrv", StringComparison.OrdinalIgnoreCase))
                && !roles.Contains("NDES") && !roles.Contains("CEWS") && !roles.Contains("CEPS"))
                roles.Add("CAWE");

            // Store counts only — no site names or suffixes (site names expose the customer's
            // ADCS-role naming convention, e.g. "PKI-WEB-EC-<suffix>").
            AppLogger.Verbose($"DetectAdcsRolesFromIis [{AppLogger.AnonServer(dnsName)}]: " +
                $"appPools={pools.Count} apps={apps.Count} roles=[{string.Join(",", roles)}]");
        }
        catch (Exception ex)
        {
            // Without this log a timeout / refused / wrong-port failure is indistinguishable
            // from "no ADCS roles present" both in the main log and the LDAP log.
            AppLogger.Verbose($"DetectAdcsRolesFromIis [{AppLogger.AnonServer(dnsName)}]: " +
                $"{ex.GetType().Name}: {ex.Message}");
        }
        return roles;
    }

    private static bool IsServerCoreFromHklm(RegistryKey hklm)
    {
        try
        {
            using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key or value yields "", so the host is treated as not Server Core.
            return (k?.GetValue("InstallationType")?.ToString() ?? "")
                   .Trim().Equals("Server Core", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the first engine found in order SQL Server, MySQL, PostgreSQL, or "" for none.
    /// Callers treat any non-empty value as the DB role.
    /// </summary>
    private static string DetectDbEngineFromHklm(RegistryKey hklm)
    {
        // SQL Server — native instance names (preferred) then Wow6432 mirror
        try
        {
            using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            // SQL Server is known by instance values under the key. The other engines are known by
            // subkeys.
            if (k?.GetValueNames().Length > 0) return "SQL Server";
        }
        catch { }
        try
        {
            using var k = hklm.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (k?.GetValueNames().Length > 0) return "SQL Server";
        }
        catch { }

        // MySQL / MariaDB — MySQL uses "SOFTWARE\MySQL AB"; MariaDB uses "SOFTWARE\MariaDB"
        foreach (var subKey in new[] {
            @"SOFTWARE\MySQL AB",
            @"SOFTWARE\WOW6432Node\MySQL AB",
            @"SOFTWARE\MariaDB",
            @"SOFTWARE\WOW6432Node\MariaDB" })
        {
            try
            {
                using var k = hklm.OpenSubKey(subKey);
                if (k?.GetSubKeyNames().Length > 0) return "MySQL";
            }
            catch { }
        }

        // PostgreSQL
        foreach (var subKey in new[] {
            @"SOFTWARE\PostgreSQL\Installations",
            @"SOFTWARE\WOW6432Node\PostgreSQL\Installations" })
        {
            try
            {
                using var k = hklm.OpenSubKey(subKey);
                if (k?.GetSubKeyNames().Length > 0) return "PostgreSQL";
            }
            catch { }
        }

        return "";
    }

    private static int CountRsatFeatures(RegistryKey hklm)
    {
        try
        {
            using var levelsKey = hklm.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Server\ServerLevels");
            if (levelsKey == null) return 0;
            // Only DWORD values equal to 1 count. For example, RSAT-ADCS=1, RSAT-DNS=0 and
            // RSAT-AD=1 give 2.
            return levelsKey.GetValueNames().Count(n =>
                n.StartsWith("RSAT",StringComparison.OrdinalIgnoreCase)
                && levelsKey.GetValue(n) is int v && v == 1);
        }
        catch { return 0; }
    }

    /// <summary>
    /// ZIP-side mirror of <see cref="DetectAllRolesFromHklm"/>: parses an on-host
    /// collection json into the equivalent role list so original-mode ZIPs produce
    /// the same authoritative CA/MGMT/DB/RSAT tags as the live LDAP path.
    /// </summary>
    public static (IReadOnlyList<string> roles, bool featureListKnown) DetectAllRolesFromCollection(
        Models.ServerCollectionData data)
    {
        // An empty feature list is treated as "not collected", and each feature check then falls
        // back to registry sentinels.
        var featKnown = data.InstalledFeatureNames.Count > 0;

        // InstalledFeatureNames holds the names of the installed features only, so a listed
        // name is evidence the feature is installed. Returns null when no feature list was
        // collected.
        bool? rsatFeatureInstalled(string name)
        {
            // null means unknown, so callers can fall back to sentinels only in that case; false
            // means collected but not installed.
            if (!featKnown) return null;
            var match = data.InstalledFeatureNames
                .Where(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The collector stores only installed features, so a listed name is installed.
            return match.Any();
        }

        var roles = new List<string>();

        // Root CA / Issuing CA: mirrors DetectAllRolesFromHklm `isRoot` loop.
        bool? hasCertService = rsatFeatureInstalled("ADCS-Cert-Authority");
        // hasCertService is true or null here. A null (unknown) value still allows the CA role
        // from registry evidence alone. No AD whitelist is applied on this path.
        if (hasCertService != false)
        {
            bool configSubKeyExists = data.KeyExists(@"SYSTEM\CurrentControlSet\Services\CertSvc");
            if (configSubKeyExists)
            {
                var instances = data.RegSubKeyNames(@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration");
                if (instances.Count > 0)
                {
                    bool isRoot = instances.Any(i => data.RegDword(
                        @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration\" + i, "IsRoot") == 1);
                    roles.Add(isRoot ? "Root CA" : "Issuing CA");
                }
                else if (hasCertService == true)
                {
                    // Feature installed but config key empty (rare; service not configured).
                    roles.Add("Issuing CA");
                }
            }
            else if (hasCertService == true)
            {
                // A known-installed feature without any CertSvc key still gives "Issuing CA",
                // since IsRoot cannot be read.
                roles.Add("Issuing CA");
            }
        }

        // CAWE / OCSP / NDES / CEPS / CEWS — an installed feature counts; when the
        // feature list is unknown, the "registry key present" sentinel from HKLM
        // exports is accepted instead.
        var cawe = rsatFeatureInstalled("ADCS-Web-Enrollment");
        if (cawe == true || (cawe == null &&
                 data.KeyExists(@"SOFTWARE\Microsoft\CertSrv")))
            roles.Add("CAWE");
        var ocsp = rsatFeatureInstalled("ADCS-Online-Cert");
        // This key name is spelled "OcspSvc", while the live path checks "OCSPSvc". Whether they
        // match depends on how KeyExists compares names.
        if (ocsp == true || (ocsp == null &&
            data.KeyExists(@"SYSTEM\CurrentControlSet\Services\OcspSvc")))
            roles.Add("OCSP");
        var ndes = rsatFeatureInstalled("ADCS-Device-Enrollment");
        if (ndes == true || (ndes == null &&
            data.KeyExists(@"SOFTWARE\Microsoft\Cryptography\MSCEP")))
            roles.Add("NDES");
        var ceps = rsatFeatureInstalled("ADCS-Enroll-Web-Pol");
        if (ceps == true || (ceps == null &&
            (data.KeyExists(@"SOFTWARE\Microsoft\Cryptography\PolicyServers")
             && data.RegSubKeyNames(@"SOFTWARE\Microsoft\Cryptography\PolicyServers").Count > 0)))
            roles.Add("CEPS");
        var cews = rsatFeatureInstalled("ADCS-Enroll-Web-Svc");
        if (cews == true || (cews == null &&
            (data.KeyExists(@"SOFTWARE\Microsoft\CES")
             && data.RegSubKeyNames(@"SOFTWARE\Microsoft\CES").Count > 0)))
            roles.Add("CEWS");

        // MGMT — mirrors DetectAllRolesFromHklm. LDAP path drops cap-tool MGMT on Core
        // (the cap-tool exists on Core too, but LDAP's isCore guard suppresses);
        // we follow LDAP's behavior so predictions agree.
        bool isCore = string.Equals(
            data.OsInstallationType?.Trim(), "Server Core", StringComparison.OrdinalIgnoreCase);

        bool mgmtFeatFound = false;
        bool mgmtFeatKnown = false;
        foreach (var n in new[] { "RSAT-ADCS", "RSAT-ADCS-Mgmt", "RSAT-Online-Responder" })
        {
            var dw = data.RegDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Server\ServerLevels", n);
            if (dw != null) { mgmtFeatKnown = true; if (dw == 1) mgmtFeatFound = true; }
        }
        // MGMT follows the ServerLevels DWORDs when any of them was captured. The uninstall-key
        // fallback is used only when none were, and never on Server Core.
        if (mgmtFeatFound && !isCore) roles.Add("MGMT");
        else if (!mgmtFeatKnown && !isCore)
        {
            if (data.KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Rsat.CertificateServices.Tools~~~~0.0.1.0"))
                roles.Add("MGMT");
        }

        // DB — mirrors DetectDbEngineFromHklm path list. SQL Server instances are values
        // ("path#name" entries), not subkeys.
        bool dbSql      = data.RegStrings.Keys.Concat(data.RegDWords.Keys).Any(k =>
                             k.StartsWith(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL#", StringComparison.OrdinalIgnoreCase)
                          || k.StartsWith(@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL#", StringComparison.OrdinalIgnoreCase));
        bool dbMysql    = data.RegSubKeyNames(@"SOFTWARE\MySQL AB").Count > 0
                       || data.RegSubKeyNames(@"SOFTWARE\WOW6432Node\MySQL AB").Count > 0
                       || data.RegSubKeyNames(@"SOFTWARE\MariaDB").Count > 0
                       || data.RegSubKeyNames(@"SOFTWARE\WOW6432Node\MariaDB").Count > 0;
        bool dbPostgres = data.RegSubKeyNames(@"SOFTWARE\PostgreSQL\Installations").Count > 0
                       || data.RegSubKeyNames(@"SOFTWARE\WOW6432Node\PostgreSQL\Installations").Count > 0;
        if (dbSql || dbMysql || dbPostgres) roles.Add("DB");

        return (roles, featKnown);
    }

    public static (IReadOnlyList<string> roles, bool anyFeatureKeyPresent) DetectAllRolesLive(string dnsName)
    {
        // PowerShell results win whenever they carry a feature list. Remote registry is used only
        // when they do not.
        var (psRoles, psFeatKnown) = DetectAllRolesViaPowerShell(dnsName);
        if (psFeatKnown)
            return (psRoles, true);
        try
        {
            using var rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, dnsName, RegistryView.Registry64);
            var shortName = dnsName.Split('.')[0];
            var adCaHosts = GetAdEnterpriseCaHostNames();
            var result    = DetectAllRolesFromHklm(rk, adCaHosts, shortName);
            return (result.roles, result.levelsKeyPresent);
        }
        catch { return (Array.Empty<string>(), false); }
    }
}
