using System.Diagnostics;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;

namespace Lordalin.Services;

public static partial class LdapService
{
    /// <summary>
    /// Detects all installed roles on <paramref name="dnsName"/> in a single PowerShell remote call.
    /// Returns the list of detected roles and whether the check was authoritative
    /// (<c>false</c> when PowerShell remoting failed, e.g. WS-Management blocked by GPO, so the
    /// caller should leave the stored role untouched rather than interpreting an empty result as
    /// "no roles detected").
    /// </summary>
    private static (IReadOnlyList<string> Roles, bool Authoritative) DetectAllRolesViaPowerShell(string dnsName)
    {
        // Write to a temp .ps1 and run it with -File.
        var scriptPath = Path.Combine(Path.GetTempPath(), $"lordalin_gf_{Guid.NewGuid():N}.ps1");
        try
        {
            var featureList = string.Join(",", _detectionFeatureNames);
            // Single quotes, including the typographic variants PowerShell also treats as quote
            // characters, are doubled so the host name stays one literal inside the single-quoted
            // -ComputerName argument.
            var quotedName = Regex.Replace(dnsName ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0");
            var script =
                $"Invoke-Command -ComputerName '{quotedName}' -ScriptBlock {{" +
                $" Get-WindowsFeature -Name {featureList} | Where-Object {{ $_.Installed }} | ForEach-Object {{ $_.Name }}" +
                $" }}";
            File.WriteAllText(scriptPath, script, Encoding.UTF8);

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NonInteractive -NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null)
                return (Array.Empty<string>(), false);

            // Standard output is read to the end before waiting, so a large output cannot fill the
            // pipe and stall the child process while this thread waits on it.
            // Standard error is drained in the background so a large error text cannot fill its
            // pipe and block the child before standard output closes.
            _ = proc.StandardError.ReadToEndAsync();
            var output = proc.StandardOutput.ReadToEnd();
            // If the wait times out, ExitCode throws because the process is still running; the
            // outer catch then reports the run as non-authoritative.
            proc.WaitForExit(30000); // 30 s
            // Any non-zero exit, including a failed remoting connection, is reported as
            // non-authoritative so the caller keeps the stored role rather than treating it as
            // "nothing installed".
            if (proc.ExitCode != 0)
                return (Array.Empty<string>(), false);

            // Output lines may end in "\r\n"; splitting on '\n' and trimming removes the stray
            // '\r', and the case-insensitive set tolerates differences in feature-name casing.
            var installed = new HashSet<string>(
                output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);

            var roles = new List<string>();

            // ADCS-Cert-Authority: distinguish Root CA from Issuing CA via HKLM IsRoot value.
            // Windows writes IsRoot = 1 under ...\CertSvc\Configuration\{Name}\ for Root CAs.
            var serverCore = false;
            var dbDetected = "";
            if (installed.Contains("ADCS-Cert-Authority"))
            {
                var isRoot = false;
                try
                {
                    // This uses a separate remote registry connection from the later one, so a
                    // failure here only downgrades the CA to "Issuing CA" and does not skip the
                    // Server Core and DB checks.
                    using var hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, dnsName, RegistryView.Registry64);
                    using var cfg = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration");
                    if (cfg != null)
                        isRoot = cfg.GetSubKeyNames().Any(n =>
                        {
                            using var sub = cfg.OpenSubKey(n);
                            // Only a DWORD IsRoot equal to 1 on any configured CA subkey marks the
                            // host as a root CA; a missing value or one of another type counts as
                            // issuing.
                            return sub?.GetValue("IsRoot") is int v && v == 1;
                        });
                }
                catch { /* fall back to ISSUING if HKLM read fails */ }
                roles.Add(isRoot ? "Root CA" : "Issuing CA");
            }

            if (installed.Contains("ADCS-Web-Enrollment")) roles.Add("CAWE");
            if (installed.Contains("ADCS-Online-Cert"))    roles.Add("OCSP");
            if (installed.Contains("ADCS-Device-Enrollment")) roles.Add("NDES");
            if (installed.Contains("ADCS-Enroll-Web-Pol")) roles.Add("CEPS");
            if (installed.Contains("ADCS-Enroll-Web-Svc")) roles.Add("CEWS");

            // Server Core and DB engine detection share one remote HKLM connection.
            try
            {
                // If this connection fails, serverCore stays false and dbDetected stays empty, so
                // MGMT can still be added and DB is left out.
                using var hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, dnsName, RegistryView.Registry64);
                serverCore = IsServerCoreFromHklm(hklm);
                dbDetected = DetectDbEngineFromHklm(hklm);
            }
            catch { }

            // RSAT PKI management components → MGMT
            // Gated on !serverCore: if RSAT-ADCS-Mgmt is present on Core we should not tag it as MGMT.
            if (new[] { "RSAT-ADCS", "RSAT-ADCS-Mgmt", "RSAT-Online-Responder" }.Any(installed.Contains)
                && !serverCore)
                roles.Add("MGMT");

            // DB — SQL Server / PostgreSQL / MySQL / MariaDB
            // Emitting "DB" as an explicit role token lets users see at a glance that the
            // host may carry a dual-purpose workload (e.g. CA + local SQL Server express).
            if (!string.IsNullOrEmpty(dbDetected))
            {
                roles.Add("DB");
                AppLogger.Verbose($"DetectAllRolesViaPowerShell [{AppLogger.AnonServer(dnsName)}]: DB engine detected = {dbDetected} (serverCore={serverCore})");
            }

            // HV — Hyper-V
            if (installed.Contains("Hyper-V")) roles.Add("HV");

            // CDP is only a default for plain IIS hosts. If any CA/management role was already
            // positively identified, do not mask the scan with a CDP placeholder.
            var hasCertificateRole = roles.Any(r =>
                r is "Issuing CA" or "Root CA" or "Policy CA" or "Enterprise Root CA" or
                     "OCSP" or "CAWE" or "NDES" or "CEPS" or "CEWS" or "MGMT");
            // The IIS probe runs only when no certificate role and no Hyper-V was found, so a web
            // server that also hosts a CA or VMs is never relabelled as CDP.
            if (installed.Contains("Web-Server") && !hasCertificateRole && !installed.Contains("Hyper-V"))
            {
                // When the IIS probe finds no recognisable certificate roles, the host falls back
                // to the CDP placeholder instead of carrying no tag.
                var iisRoles = DetectAdcsRolesFromIis(dnsName);
                if (iisRoles.Count > 0)
                    roles.AddRange(iisRoles);
                else
                    roles.Add("CDP");
            }

            // The result is authoritative even when the list is empty; MergeRoles then strips
            // unprotected managed tokens from storage.
            return (roles, true);
        }
        catch { return (Array.Empty<string>(), false); }
        finally
        {
            // The temp script is deleted on every path, including early returns and exceptions; a
            // delete failure is ignored so it cannot hide the detection result.
            try { File.Delete(scriptPath); } catch { }
        }
    }

    /// <summary>
    /// Merges detected roles with the existing stored role string.
    /// Without authoritative detection the merge is additive, except that stored CA tokens are
    /// dropped when CAWE is detected without any CA role, and stored CEWS is dropped when CEPS
    /// is detected without CEWS.
    /// </summary>
    /// <param name="authoritative">
    /// When <c>true</c>, the detector's result is treated as authoritative — an empty
    /// <paramref name="detectedRoles"/> then means "no managed roles installed", so the managed-ADCS
    /// tokens are stripped from the stored role, except the protected ones (Root CA/Issuing CA/
    /// Policy CA/Enterprise Root CA/OCSP), which are preserved. Non-ADCS tokens are always
    /// preserved. The default (<c>false</c>) keeps the conservative additive-only behavior for
    /// detectors whose empty result is indistinguishable from a network failure.
    /// </param>
    public static string MergeRoles(string storedRole, IReadOnlyList<string> detectedRoles, bool authoritative = false)
    {
        // An empty detection must be handled before anything else: when it is not authoritative,
        // it is indistinguishable from a network failure and must not change storage.
        if (detectedRoles.Count == 0)
        {
            if (!authoritative)
                return storedRole;

            // Authoritative empty result: strip managed tokens that are not protected.
            // Non-ADCS tokens survive untouched.
            var storedEmpty = AppSettings.SplitRoles(storedRole);
            var keptEmpty = storedEmpty
                .Where(r => !_adcsManagedRoles.Contains(r) || _protectedFromAutoStrip.Contains(r))
                .ToList();
            if (storedEmpty.Any(r => _protectedFromAutoStrip.Contains(r) && _adcsManagedRoles.Contains(r)))
                AppLogger.Verbose($"MergeRoles: preserved protected role(s) against authoritative-empty detection on stored=\"{storedRole}\"");
            // When nothing would be stripped, the stored string is returned as is, so its original
            // order and casing survive and callers can detect "no change" by comparing strings.
            if (keptEmpty.Count == storedEmpty.Count) return storedRole;   // nothing to strip
            // If stripping would remove every token, the stored value is kept rather than replaced
            // by an empty role string.
            return keptEmpty.Count == 0 ? storedRole : string.Join(", ", keptEmpty.OrderBy(_roleOrder));
        }

        // The authoritative path rebuilds the role set from detection instead of merging, so a
        // managed token that is stale, for example CAWE after its removal, disappears.
        if (authoritative)
        {
            // Machine-state detection: trust it outright. Build the set from detectedRoles,
            // keeping only non-managed tokens from storage (e.g. WEB, CA, antivirus names).
            // This ensures stale managed tokens get replaced rather than merged together.
            //
            // One exception survives the rebuild: protected tokens (Root CA/Issuing CA/Policy
            // CA/Enterprise Root CA/OCSP) that are already in storage but absent from this
            // detection run are kept rather than stripped.
            var detected = detectedRoles
                .Select(r => r.Equals("CA", StringComparison.OrdinalIgnoreCase) ? "Issuing CA" : r)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var r in AppSettings.SplitRoles(storedRole))
            {
                if (!_adcsManagedRoles.Contains(r))
                {
                    detected.Add(r);
                    continue;
                }
                // Protected tokens survive a detection run that misses them, since a CA or OCSP
                // role is not dropped on a single scan; unprotected managed tokens are dropped.
                if (_protectedFromAutoStrip.Contains(r) && !detected.Contains(r))
                {
                    detected.Add(r);
                    AppLogger.Verbose($"MergeRoles: preserved protected role \"{r}\" against authoritative detection on stored=\"{storedRole}\"");
                }
            }
            var result = string.Join(", ", detected.OrderBy(_roleOrder));
            // The comparison ignores case, so a result that differs only in casing keeps the
            // stored string and does not count as a change.
            if (!result.Equals(storedRole, StringComparison.OrdinalIgnoreCase))
                return result;
            return storedRole;
        }

        // The non-authoritative path is additive: stored tokens stay unless one of the two removal
        // rules below applies.
        var set = AppSettings.SplitRoles(storedRole)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // If CAWE is detected without an Issuing/Root CA, remove stored CA tokens
        var hasCaWebEnrollment = detectedRoles.Any(r => r.Equals("CAWE", StringComparison.OrdinalIgnoreCase));
        var hasIssuingOrRoot = detectedRoles.Any(r =>
            r.Equals("CA", StringComparison.OrdinalIgnoreCase) ||
            r.Equals("Issuing CA", StringComparison.OrdinalIgnoreCase) ||
            r.Equals("Root CA", StringComparison.OrdinalIgnoreCase) ||
            r.Equals("Policy CA", StringComparison.OrdinalIgnoreCase) ||
            r.Equals("Enterprise Root CA", StringComparison.OrdinalIgnoreCase));
        // Detecting CAWE with no CA role is taken to mean a separate web-enrollment host, so CA
        // tokens on it are removed; for example, stored "Issuing CA, CAWE" with detected [CAWE]
        // becomes "CAWE".
        if (hasCaWebEnrollment && !hasIssuingOrRoot)
        {
            set.RemoveWhere(r =>
                r.Equals("CA", StringComparison.OrdinalIgnoreCase) ||
                r.Equals("Issuing CA", StringComparison.OrdinalIgnoreCase) ||
                r.Equals("Root CA", StringComparison.OrdinalIgnoreCase) ||
                r.Equals("Policy CA", StringComparison.OrdinalIgnoreCase) ||
                r.Equals("Enterprise Root CA", StringComparison.OrdinalIgnoreCase));
        }

        // If CEPS is detected without CEWS, remove a stored CEWS.
        var hasCeps = detectedRoles.Any(r => r.Equals("CEPS", StringComparison.OrdinalIgnoreCase));
        var hasCews = detectedRoles.Any(r => r.Equals("CEWS", StringComparison.OrdinalIgnoreCase));
        // For example, stored "CEPS, CEWS" with detected [CEPS] becomes "CEPS".
        if (hasCeps && !hasCews)
        {
            set.Remove("CEWS");
        }

        var hasChange = false;
        foreach (var role in detectedRoles)
        {
            var normalized = role.Equals("CA", StringComparison.OrdinalIgnoreCase) ? "Issuing CA" : role;
            // set.Add returns false for tokens already stored under any casing, so re-detecting
            // existing roles alone does not force a rewrite.
            if (set.Add(normalized)) hasChange = true;
        }

        var originalSet = AppSettings.SplitRoles(storedRole)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This catches changes made only by removal, where set.Add never reported anything new.
        if (!set.SetEquals(originalSet)) hasChange = true;

        // The stored string is returned unchanged when the set is the same, which keeps the user's
        // existing order and formatting.
        if (!hasChange) return storedRole;

        return string.Join(", ", set.OrderBy(_roleOrder));
    }

    // ─── ADCS / PKIADDS ──────────────────────────────────────────────────────

    /// <summary>
    /// Returns the DNS name of the current domain (e.g. "DOMAIN.LOCAL") and the
    /// full distinguished name of the domain root (e.g. "DC=domain,DC=local").
    /// </summary>
    public static (string DnsName, string DomainDn) GetDomainRoot()
    {
        using var root = MakeEntry("LDAP://RootDSE");
        // If the naming context cannot be read, this throws instead of returning an empty domain,
        // which would make later LDAP paths malformed.
        var defaultNc = root.Properties["defaultNamingContext"].Value?.ToString()
                        ?? throw new Exception("Cannot read defaultNamingContext.");
        // Convert "DC=domain,DC=local" → "domain.local"
        var dnsName = string.Join(".",
            defaultNc.Split(',')
                     .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                     .Select(p => p[3..]));
        return (dnsName, defaultNc);
    }

    /// <summary>
    /// Returns the direct OU children of <paramref name="parentDn"/> using a one-level LDAP search.
    /// Each child's <see cref="OuNode.HasChildren"/> is determined by a quick existence check.
    /// </summary>
    public static List<OuNode> GetOuChildren(string parentDn)
    {
        var result = new List<OuNode>();
        try
        {
            using var entry = MakeEntry($"LDAP://{parentDn}");
            using var searcher = new DirectorySearcher(entry)
            {
                Filter      = "(objectClass=organizationalUnit)",
                SearchScope = SearchScope.OneLevel,
                PageSize    = 500
            };
            searcher.PropertiesToLoad.AddRange(new[] { "name", "distinguishedName" });
            using var results = searcher.FindAll();
            foreach (SearchResult s in results)
            {
                var name = Prop(s, "name");
                var dn   = Prop(s, "distinguishedName");
                // Entries without a distinguished name are skipped because they cannot be browsed
                // or queried further.
                if (string.IsNullOrEmpty(dn)) continue;
                // This runs one extra LDAP search per child OU, so expanding a node costs N+1
                // queries for N children.
                var hasChildren = OuHasChildren(dn);
                result.Add(new OuNode(name, dn, hasChildren));
            }
            // Sort alphabetically
            result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }
        catch { /* return whatever was collected */ }
        // On any LDAP failure the list collected up to that point is returned, unsorted if the
        // failure came during enumeration; the caller cannot tell this apart from a complete
        // listing.
        return result;
    }

    /// <summary>
    /// Returns all computer objects in <paramref name="ouDn"/>, including those in nested OUs.
    /// Each entry is a (DnsHostName, cn) pair. If DnsHostName is unavailable the cn is returned
    /// in both positions so the caller can always use Item1 as the best-effort host reference.
    /// </summary>
    public static List<(string DnsHost, string Cn)> GetComputersInOu(string ouDn)
    {
        var results = new List<(string DnsHost, string Cn)>();
        // Unlike the OU browser, this method has no catch, so bind or search failures reach the
        // caller.
        using var root     = MakeEntry($"LDAP://{ouDn.Trim()}");
        using var searcher = new DirectorySearcher(root)
        {
            Filter      = "(objectClass=computer)",
            SearchScope = SearchScope.Subtree,
            PageSize    = 1000
        };
        searcher.PropertiesToLoad.AddRange(new[] { "dNSHostName", "cn" });
        using var res = searcher.FindAll();
        foreach (SearchResult r in res)
        {
            var dns = Prop(r, "dNSHostName");
            var cn  = Prop(r, "cn");
            // dNSHostName is often missing on computers that were never joined or are stale, so
            // falling back to cn keeps DnsHost non-empty whenever cn is present.
            results.Add((DnsHost: dns.Length > 0 ? dns : cn, Cn: cn));
        }
        results.Sort((a, b) => string.Compare(a.DnsHost, b.DnsHost, StringComparison.OrdinalIgnoreCase));
        return results;
    }

    private static bool OuHasChildren(string dn)
    {
        try
        {
            using var entry = MakeEntry($"LDAP://{dn}");
            using var s = new DirectorySearcher(entry)
            {
                Filter      = "(objectClass=organizationalUnit)",
                SearchScope = SearchScope.OneLevel,
                SizeLimit   = 1
            };
            return s.FindOne() != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the names (cn attribute) of all Enterprise CA objects registered in
    /// Enrollment Services in AD.
    /// </summary>
    public static HashSet<string> GetEnrollmentServicesCaNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Any failure, including the config naming-context lookup, yields an empty set, so
            // callers treat every CA as unenrolled rather than failing.
            var configNc = GetConfigNC();
            using var root = MakeEntry(
                $"LDAP://CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNc}");
            using var searcher = new DirectorySearcher(root)
            {
                Filter = "(objectClass=pKIEnrollmentService)",
                SearchScope = SearchScope.OneLevel
            };
            searcher.PropertiesToLoad.Add("cn");
            using var results = searcher.FindAll();
            foreach (SearchResult r in results)
                if (r.Properties["cn"].Count > 0)
                    names.Add(r.Properties["cn"][0]?.ToString() ?? "");
        }
        catch { /* not connected or no PKI management rights */ }
        return names;
    }

    /// <summary>
    /// Scans a PKIADDS container (NTAuthCertificates, KRA, OID, etc.) and returns
    /// a list of PkiAddsObject records for display.
    /// </summary>
    public static List<PkiAddsObject> ScanPkiContainer(
        string containerCn,
        IReadOnlyCollection<string> enrolledCaNames,
        IReadOnlyCollection<string>? ldapCdpCas = null,
        IReadOnlyCollection<string>? ldapAiaCas = null,
        IReadOnlyDictionary<string, string>? caServerMap = null)
    {
        var results = new List<PkiAddsObject>();
        try
        {
            var configNc = GetConfigNC();
            var containerDn = $"CN={containerCn},CN=Public Key Services,CN=Services,{configNc}";

            // Container names are compared case-insensitively, and both spaced and unspaced
            // spellings are accepted; any unlisted container goes to the generic cert/CRL scanner.
            results = containerCn.ToUpperInvariant() switch
            {
                "NTAUTHCERTIFICATES"  => ScanNTAuthCertificates(containerDn, enrolledCaNames),
                "ENROLLMENTSERVICES" or "ENROLLMENT SERVICES" => ScanEnrollmentServices(containerDn),
                "OID"                => ScanOidContainer(containerDn, configNc),
                "KRA"                => ScanKraContainer(containerDn),
                "CERTIFICATION AUTHORITIES" or "CERTIFICATIONAUTHORITIES"
                                     => ScanCertificationAuthorities(containerDn, enrolledCaNames,
                                                    GetEnrollmentServicesCaIssuers()),
                "CDP"                => ScanCdpContainer(containerDn, enrolledCaNames, caServerMap ?? new Dictionary<string, string>(), ldapCdpCas),
                _                    => ScanCertCrlContainer(containerDn, containerCn, enrolledCaNames, ldapCdpCas, ldapAiaCas)
            };
        }
        catch (Exception ex)
        {
            // A failure is reported as an "Error" row and not thrown, so one unreadable container
            // does not stop a multi-container scan.
            results.Add(new PkiAddsObject { Name = "Error", ObjectClass = "error", Status = "Error",
                RiskLevel = "None", Detail = ex.Message, Explanation = "An error occurred while reading this container from Active Directory. Check that the account has read access to the Configuration partition." });
        }
        return results;
    }

    private static List<PkiAddsObject> ScanNTAuthCertificates(string containerDn,
        IReadOnlyCollection<string> enrolledCaNames)
    {
        var results = new List<PkiAddsObject>();
        try
        {
            // Derive configNc from containerDn so the method is self-contained and testable
            // without reconstructing the prefix from the caller's configNc variable.
            var configNc = containerDn.StartsWith(
                "CN=NTAuthCertificates,CN=Public Key Services,CN=Services,", StringComparison.OrdinalIgnoreCase)
                ? containerDn["CN=NTAuthCertificates,CN=Public Key Services,CN=Services,".Length..]
                : "";
            // Step 1: Build a map of Enrollment Services cn → set of cert thumbprints.
            var eeCertsByBase = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(configNc))
            {
                try
                {
                    using var eeRoot = MakeEntry(
                        $"LDAP://CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNc}");
                    using var s = new DirectorySearcher(eeRoot)
                    {
                        Filter = "(objectClass=pKIEnrollmentService)",
                        SearchScope = SearchScope.OneLevel
                    };
                    s.PropertiesToLoad.AddRange(new[] { "cn", "cACertificate" });
                    using var eeResults = s.FindAll();
                    foreach (SearchResult r in eeResults)
                    {
                        // A pKIEnrollmentService entry with no cn is skipped because thumbprints
                        // are keyed by cn.
                        var eeName = r.Properties["cn"]?[0]?.ToString();
                        if (string.IsNullOrEmpty(eeName)) continue;
                        var thumbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int j = 0; j < r.Properties["cACertificate"].Count; j++)
                        {
                            if (r.Properties["cACertificate"][j] is byte[] eeRaw)
                                // Use X509Certificate2.Thumbprint (the SHA-1 of the DER blob), which is
                                // what certutil, openssl, and every other toolchain report and compare
                                // against. Both sides are compared in the same canonical form.
                                try
                                {
                                    using var eeCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(eeRaw);
                                    thumbs.Add(eeCert.Thumbprint);
                                }
                                catch { /* skip malformed blobs */ }
                        }
                        // CAs with no parseable certificates get no map entry, which later means
                        // "unknown thumbprints" and not "mismatch".
                        if (thumbs.Count > 0)
                            eeCertsByBase[eeName] = thumbs;
                    }
                }
                catch { }
            }

            using var ntAuthEntry = MakeEntry($"LDAP://{containerDn}");
            var props = ntAuthEntry.Properties["cACertificate"];
            for (int i = 0; i < props.Count; i++)
            {
                if (props[i] is not byte[] raw) continue;

                var (name, issuer, notAfter) = ParseCertFields(raw);
                // Expiry is checked first in the ranking below, so an expired certificate is rated
                // Low even when its CA is unknown.
                var isExpired = notAfter < DateTimeOffset.UtcNow;

                // Check if this cert is from an enrolled CA (exact or substring match on the name).
                var matchedCaName = enrolledCaNames.FirstOrDefault(ca =>
                    name.Equals(ca, StringComparison.OrdinalIgnoreCase) ||
                    name.Contains(ca, StringComparison.OrdinalIgnoreCase) ||
                    ca.Contains(name, StringComparison.OrdinalIgnoreCase));
                var isEnrolled = matchedCaName != null;

                // Cross-check: does the thumbprint of this NTAuth entry appear among the
                // thumbprints of certs registered for the matched CA in Enrollment Services?
                // When no thumbprints are known for the matched CA, the entry is not penalised.
                bool thumbprintMatches = false;
                if (isEnrolled && matchedCaName != null)
                {
                    if (eeCertsByBase.TryGetValue(matchedCaName, out var matchedCaThumbs))
                    {
                        try
                        {
                            using var ntAuthCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(raw);
                            thumbprintMatches = matchedCaThumbs.Contains(ntAuthCert.Thumbprint);
                        }
                        catch { thumbprintMatches = true; } // parse failure — don't penalise
                    }
                    else
                    {
                        // A known CA name with no recorded thumbprints is treated as a match, as
                        // the comment above describes.
                        thumbprintMatches = true;
                    }
                }

                string status, risk, explanation;
                if (isExpired)
                {
                    status = "Informational"; risk = "Low";
                    explanation = "This certificate in NTAuthCertificates has passed its validity period. Expired CA certificates are harmless for ongoing operations but represent cleanup opportunities. Windows automatically stops trusting expired certs for smart card logon.\r\n" +
                        $"Remove with: certutil -dspublish -f <certfile> -delstore NTAuth";
                }
                else if (!isEnrolled)
                {
                    // Unrecognised CA — does not map to any CA registered in Enrollment Services and is not being
                    // assessed by this tool.
                    status = "Critical"; risk = "Critical";
                    explanation = $"This CA certificate in NTAuthCertificates does NOT correspond to any CA registered in Enrollment Services and is not being assessed by this tool. NTAuthCertificates controls which CAs are trusted for smart card logon and client authentication. An unrecognised CA here could allow certificates from an external or rogue CA to authenticate domain users. Investigate immediately.\r\n" +
                        $"Issuer: {issuer}\r\n" +
                        $"Remove with: certutil -dspublish -f <certfile> -delstore NTAuth";
                }
                else if (thumbprintMatches)
                {
                    // NTAuth cert's thumbprint matches a CA registered in Enrollment Services — the healthy case.
                    status = "Good"; risk = "None";
                    explanation = $"The certificate for '{name}' is registered in NTAuthCertificates and its thumbprint matches the certificate registered in Enrollment Services. This is the expected configuration for an issuing CA performing domain authentication.";
                }
                else
                {
                    // Name is recognised but the thumbprint differs, e.g. after a CA certificate renewal,
                    // a stale cert not yet removed, or a different cert saved under the same CA name.
                    status = "Low"; risk = "Low";
                    explanation = $"The certificate for '{name}' in NTAuthCertificates does not match the thumbprint registered in Enrollment Services. This CA is being assessed by the tool so the CA is known, but the certificate difference should be investigated.\r\n" +
                        $"\r\nVerify the NTAuthCertificates entry: certutil -viewstore -enterprise NTAuthCA" +
                        $"\r\nCompare thumbprints against the CA certificate in Enrollment Services." +
                        $"\r\nIf the cert was legitimately renewed, re-publish: certutil -dspublish -f <ca.cer> NTAuthCA";
                }

                results.Add(new PkiAddsObject
                {
                    Name                = name,
                    ObjectClass         = "cACertificate",
                    DistinguishedName   = containerDn,
                    Status              = status,
                    RiskLevel           = risk,
                    Detail              = $"Issuer: {issuer}  |  Expires: {notAfter:yyyy-MM-dd}",
                    Explanation         = explanation,
                    NotAfter            = notAfter,
                    RawData             = raw
                });
            }

            // The "(empty)" row stands in for a container that exists but holds no certificate
            // blobs, unlike the "Not found" case below.
            if (results.Count == 0)
                results.Add(new PkiAddsObject { Name = "(empty)", ObjectClass = "", Status = "OK",
                    RiskLevel = "None", Detail = "No cACertificate blobs found in NTAuthCertificates.",
                    Explanation = "NTAuthCertificates is empty. Smart card logon will not work unless this container is populated with issuing CA certificates." });

            // Advisory header row
            results.Insert(0, new PkiAddsObject
            {
                Name = "Advisory", ObjectClass = "advisory", Status = "OK", RiskLevel = "None",
                Detail = "NTAuthCertificates is only required for smart card logon and certificate-based domain authentication.",
                Explanation = "NTAuthCertificates tells Windows which CAs are trusted to issue certificates for smart card logon, S/MIME, and other certificate-based authentication methods.\r\n\r\n" +
                    "If your organisation does NOT use smart card certificates or certificate-based client authentication of any kind, the CA certificates in this container should be reviewed and removed to reduce the attack surface.\r\n\r\n" +
                    "A CA in NTAuthCertificates that issues certificates with the Smart Card Logon or Client Authentication EKU can be used to authenticate as any domain user — making this container highly security-sensitive.\r\n\r\n" +
                    "Confirm with your PKI and identity teams that each entry is intentional before removing."
            });
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.ErrorCode == unchecked((int)0x80072030))
        {
            // This HRESULT is the "no such object" result from the directory; a missing container
            // is reported as a Good row, not an error.
            results.Add(new PkiAddsObject
            {
                Name = "Not found", ObjectClass = "advisory", Status = "Good",
                RiskLevel = "None", Detail = "NTAuthCertificates object does not exist in AD.",
                Explanation = "The NTAuthCertificates object was not found in the Configuration partition. " +
                    "This means no CA certificates are trusted for smart card logon or certificate-based domain authentication in this forest.\r\n\r\n" +
                    "If smart card logon is required, re-publish with:\r\n  certutil -dspublish -f <ca.cer> NTAuthCA"
            });
        }
        catch (Exception ex) { results.Add(new PkiAddsObject { Name = "Error", Status = "Error", RiskLevel = "None", Detail = ex.Message, Explanation = "Could not read NTAuthCertificates. Verify AD read permissions." }); }
        // Any other failure is also returned as a row, so callers always receive a list and never
        // an exception.
        return results;
    }
}
