/*
 * Runs a series of independent Active Directory Certificate Services and domain audit checks and
 * collects their results as PkiRiskFinding entries in one list. RootDSE supplies the configuration
 * and default naming contexts. Every later section reuses them to build LDAP paths, the domain DNS
 * name and SYSVOL paths. The sections read remote DC and CA registries, containers under Public
 * Key Services, an LDAPS probe and GPO files in SYSVOL. Each section sits in its own try block, so
 * a failure drops only that section's findings. Many sections add one finding per flagged object
 * and a single Good finding when nothing is flagged.
 */
using System.DirectoryServices;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    // Forest-level AD CS ESC checks (ESC9–ESC16) and related PKI posture checks
    private static List<PkiRiskFinding> GatherForestEscFindings(
        IReadOnlyList<string> markedGroups,
        IReadOnlyCollection<string>? monitoredCaNames = null)
    {
        // Findings are appended in section order, and this same list is returned whole at the end.
        // If RootDSE cannot be read, it is returned empty.
        var list = new List<PkiRiskFinding>();

        string configNC, baseDN;
        try
        {
            // Both naming contexts are required. If the bind fails or either attribute is missing,
            // the method returns an empty list and runs no check at all. configNC roots the Public
            // Key Services paths, and baseDN roots the domain searches and the DNS name
            // derivations below.
            using var root = new DirectoryEntry("LDAP://RootDSE");
            configNC = root.Properties["configurationNamingContext"].Value?.ToString()
                ?? throw new InvalidOperationException("configurationNamingContext unavailable");
            baseDN   = root.Properties["defaultNamingContext"].Value?.ToString()
                ?? throw new InvalidOperationException("defaultNamingContext unavailable");
        }
        catch { return list; }

        // ── ESC10: StrongCertificateBindingEnforcement on each DC ────────
        var privSidNames = new[] { "Domain Admins", "Enterprise Admins" };
        try
        {
            // DC enumeration failure skips the whole ESC10 section silently. A failure for one DC
            // skips only that DC, through the inner catch.
            var dcs = LdapService.GetAllDomainControllers();
            foreach (var dc in dcs)
            {
                try
                {
                    // Opens HKLM on the DC over the remote registry service. Access denied, an
                    // unreachable host or a stopped service throws into the per-DC catch, so that
                    // DC produces no ESC10 finding of any kind.
                    using var dcBase = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, dc);
                    using var kdc = dcBase.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\Kdc");
                    // Only a DWORD comes back as an int, so a value stored with another registry
                    // type is treated like an absent value. The mapping is: null or 2 gives Good,
                    // 0 gives Critical, and every other integer (1, or for example 3) falls to the
                    // High branch.
                    int? strength = kdc?.GetValue("StrongCertificateBindingEnforcement") is int v ? v : null;

                    // Trace: a DC with the value set to 1 skips this branch and the 0 branch and
                    // is reported High. A DC with no Kdc key at all has kdc null, so strength is
                    // null and it is reported Good.
                    if (strength == null || strength == 2)
                    {
                        // 2 = Full enforcement / null = OS default post-Nov-2023 (Full enforcement)
                        list.Add(new PkiRiskFinding("Security", "Good",
                            dc, "Domain Controller",
                            Lang.T("ESC10 — Certificate Authentication Binding Not Fully Enforced on DC") + " — " + dc,
                            strength == 2
                                ? Lang.T("StrongCertificateBindingEnforcement is explicitly set to Full Enforcement (2) on DC {0}.", dc)
                                : Lang.T("StrongCertificateBindingEnforcement registry value is absent on DC {0} — DCs with the November 2023 or later Windows update are in Full Enforcement mode by default (KB5032196).", dc),
                            Source: "Registry"));
                    }
                    else if (strength == 0)
                        list.Add(new PkiRiskFinding("Security", "Critical",
                            dc, "Domain Controller",
                            Lang.T("ESC10 — Certificate Authentication Binding Not Fully Enforced on DC") + " — " + dc,
                            Lang.T("StrongCertificateBindingEnforcement is explicitly Disabled (0) on DC {0} — certificate authentication can be abused via ESC9/ESC10.", dc),
                            Lang.T("Set HKLM\\SYSTEM\\CurrentControlSet\\Services\\Kdc\\StrongCertificateBindingEnforcement=2 on all DCs to enable full enforcement mode (KB5014754). Requires May 2022 or later security update."), "Registry"));
                    else // 1 = compatibility mode
                        list.Add(new PkiRiskFinding("Security", "High",
                            dc, "Domain Controller",
                            Lang.T("ESC10 — Certificate Authentication Binding Not Fully Enforced on DC") + " — " + dc,
                            Lang.T("StrongCertificateBindingEnforcement is explicitly set to Compatibility mode ({0}) on DC {1} — certificate authentication can be abused via ESC9/ESC10.", strength, dc),
                            Lang.T("Set StrongCertificateBindingEnforcement=2 on all DCs to enable full enforcement (KB5014754)."), "Registry"));
                }
                catch { /* registry read failed — skip this DC */ }
            }
        }
        catch { /* DC enumeration failed */ }

        // ── ESC11: IF_LOCKICERTREQUEST flag on each CA's InterfaceFlags ──
        try
        {
            // Each enterprise CA from LdapService is checked through its host's remote registry.
            // Entries without a ServerName cannot be reached and are skipped without a finding.
            var cas = LdapService.GetEnterpriseCAList();
            foreach (var ca in cas)
            {
                if (string.IsNullOrEmpty(ca.ServerName)) continue;
                try
                {
                    using var caBase = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ca.ServerName);
                    using var configKey = caBase.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration");
                    // Each subkey under CertSvc\Configuration is one CA instance on that server,
                    // so a host with several instances yields one finding per instance. If the
                    // Configuration key is missing, the empty array makes the loop a no-op and no
                    // finding is added.
                    foreach (var subName in configKey?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        // The null-forgiving operator relies on the loop body running only when
                        // configKey returned subkey names.
                        using var caKey = configKey!.OpenSubKey(subName);
                        if (caKey == null) continue;
                        // An InterfaceFlags value that is missing or not a DWORD counts as 0 and
                        // is reported High. Example: 0x641 & 0x200 = 0x200, so Good; 0x441 & 0x200
                        // = 0, so High.
                        int iflags = caKey.GetValue("InterfaceFlags") is int v ? v : 0;
                        if ((iflags & 0x200) != 0)
                        {
                            list.Add(new PkiRiskFinding("Security", "Good",
                                ca.ServerName, "Issuing CA",
                                Lang.T("ESC11 — CA RPC Interface Accepts NTLM-Relayed Certificate Requests") + " — " + subName,
                                Lang.T("IF_LOCKICERTREQUEST flag is set on CA '{0}' — RPC interface rejects NTLM-relayed certificate requests.", subName),
                                Source: "Registry"));
                        }
                        else
                        {
                            list.Add(new PkiRiskFinding("Security", "High",
                                ca.ServerName, "Issuing CA",
                                Lang.T("ESC11 — CA RPC Interface Accepts NTLM-Relayed Certificate Requests") + " — " + subName,
                                Lang.T("IF_LOCKICERTREQUEST flag is absent on CA '{0}' — RPC interface accepts NTLM-relayed certificate requests (ESC11).", subName),
                                Lang.T("Set InterfaceFlags |= 0x200: certutil -setreg CA\\InterfaceFlags +IF_LOCKICERTREQUEST, then restart CertSvc. This forces the CA to require Kerberos (not NTLM) for RPC enrollment, preventing relay attacks."), "Registry"));
                        }
                    }
                }
                catch { /* registry read failed — skip */ }
            }
        }
        catch { /* CA enumeration failed */ }

        // ── LDAPS Availability (any LDAP / AD CS query above could be silently downgraded to port 389 cleartext) ──
        try
        {
            // Builds the domain DNS name from the DC= components of the default naming context.
            // Example: "DC=corp, DC=example,DC=com" gives "corp.example.com". TrimStart handles
            // spaces after commas, and Substring(3) strips the "DC=" prefix.
            var domainFqdn = string.Join(".",
                baseDN.Split(',').Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(p => { string s = p.TrimStart(); return s.Substring(3, s.Length - 3); }));
            bool ldapsAvail = false;
            string ldapsErr = "";
            try
            {
                // The probe targets the domain name rather than a specific DC, so it reaches
                // whichever DC the name resolves to. The 8-second timeout bounds how long an
                // unreachable port can stall the scan.
                var probeId = new System.DirectoryServices.Protocols.LdapDirectoryIdentifier(domainFqdn, 636);
                var probeConn = new System.DirectoryServices.Protocols.LdapConnection(probeId)
                {
                    Timeout = TimeSpan.FromSeconds(8)
                };
                using (probeConn)
                {
                    // SSL must be enabled before Bind so the session negotiates TLS on 636.
                    // Referral chasing is off so the probe stays on the one server. Bind uses the
                    // current user's credentials, and any exception, such as a handshake failure,
                    // certificate validation failure or timeout, leaves ldapsAvail false.
                    probeConn.SessionOptions.SecureSocketLayer = true;
                    probeConn.SessionOptions.ReferralChasing = System.DirectoryServices.Protocols.ReferralChasingOptions.None;
                    probeConn.Bind();
                    ldapsAvail = true;
                }
            }
            catch (Exception ldapsProbeEx) { ldapsErr = ldapsProbeEx.Message; }

            // The outcome is one domain-level finding. Exactly one of Good or High is added unless
            // building the finding itself throws into the outer catch.
            if (ldapsAvail)
            {
                list.Add(new PkiRiskFinding("Security", "Good",
                    domainFqdn, "Domain",
                    Lang.T("LDAPS Availability"),
                    Lang.T("LDAPS (TCP 636) is available on domain '{0}'. Active Directory queries can be made over an encrypted channel.", domainFqdn),
                    Source: "Network Probe"));
            }
            else
            {
                // The probe's exception message is embedded in the description so the cause of the
                // failure is visible in the report.
                list.Add(new PkiRiskFinding("Security", "High",
                    domainFqdn, "Domain",
                    Lang.T("LDAPS Availability"),
                    Lang.T("LDAPS (TCP 636) is not available on domain '{0}'. All Active Directory queries use " +
                        "plaintext LDAP (port 389), exposing directory data to network sniffing. Probe error: {1}",
                        domainFqdn, ldapsErr),
                    Lang.T("Configure LDAPS on all Domain Controllers by enrolling DCs with a certificate " +
                        "that has the Server Authentication EKU (issued by an enterprise CA). The DC will " +
                        "automatically begin accepting LDAPS on port 636. Also enforce LDAP channel binding " +
                        "and signing via Group Policy: 'Domain Controller: LDAP server channel binding token " +
                        "requirements = Always' and 'Domain controller: LDAP server signing requirements = " +
                        "Require signing'. References: MS KB4520412, NIST SP 800-207."),
                    "Network Probe"));
            }
        }
        catch { }

        // ── CA RPC Encryption: IF_ENFORCEENCRYPTICERTREQUEST on each CA's InterfaceFlags ──
        try
        {
            // Re-queries the CA list and reopens each registry independently of ESC11, so a
            // failure in one section does not suppress the other.
            var cas = LdapService.GetEnterpriseCAList();
            foreach (var ca in cas)
            {
                if (string.IsNullOrEmpty(ca.ServerName)) continue;
                try
                {
                    using var caBase = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ca.ServerName);
                    using var configKey = caBase.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration");
                    foreach (var subName in configKey?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using var caKey = configKey!.OpenSubKey(subName);
                        if (caKey is null) continue;
                        int iflags = caKey.GetValue("InterfaceFlags") is int v ? v : 0;
                        // Same per-instance walk and InterfaceFlags bit as ESC11
                        // (IF_ENFORCEENCRYPTICERTREQUEST, 0x200). As before, a missing value counts
                        // as 0 and is reported High.
                        if ((iflags & 0x200) != 0)
                        {
                            // Unlike most findings here, the description is passed untranslated
                            // with a {0} placeholder, and the instance name travels separately in
                            // FindingArgs.
                            list.Add(new PkiRiskFinding("Security", "Good",
                                ca.ServerName, "Issuing CA",
                                Lang.T("CA RPC Encryption") + " — " + subName,
                                "CA '{0}' has IF_ENFORCEENCRYPTICERTREQUEST set — all RPC/DCOM connections to this CA are encrypted.",
                                Source: "Registry") { FindingArgs = [subName] });
                        }
                        else
                        {
                            list.Add(new PkiRiskFinding("Security", "High",
                                ca.ServerName, "Issuing CA",
                                Lang.T("CA RPC Encryption") + " — " + subName,
                                "CA '{0}' does not require RPC encryption (InterfaceFlags is missing 0x200). " +
                                "Management traffic to this CA — certutil, MMC snap-in, and DCOM enrollment requests — " +
                                "is transmitted without encryption and is subject to network interception.",
                                "Enable RPC encryption: certutil -setreg CA\\InterfaceFlags +0x200, then restart " +
                                "CertSvc (net stop certsvc && net start certsvc). This forces all DCOM/RPC connections " +
                                "to this CA to use packet-level encryption. Note: remote certutil and MMC management " +
                                "require the same flag to be set before they will negotiate encrypted connections.",
                                Source: "Registry") { FindingArgs = [subName] });
                        }
                    }
                }
                catch { /* registry read failed — skip */ }
            }
        }
        catch { /* CA enumeration failed */ }

        // ── ESC9: CT_FLAG_NO_SECURITY_EXTENSION on certificate templates ─
        try
        {
            // Templates live directly under the Certificate Templates container, so a OneLevel
            // search is enough. Paging at 500 lets forests with many templates return all of them,
            // and the server limit caps the query at 10 seconds.
            var templateContainer = $"CN=Certificate Templates,CN=Public Key Services,CN=Services,{configNC}";
            using var entry = new DirectoryEntry($"LDAP://{templateContainer}");
            using var searcher = new DirectorySearcher(entry)
            {
                Filter = "(objectClass=pKICertificateTemplate)",
                PageSize = 500,
                SearchScope = SearchScope.OneLevel,
                ServerTimeLimit = TimeSpan.FromSeconds(10),
            };
            searcher.PropertiesToLoad.AddRange(new[] { "cn", "displayName", "msPKI-Enrollment-Flag" });

            bool anyEsc9 = false;
            using var esc9Results = searcher.FindAll();
            foreach (SearchResult sr in esc9Results)
            {
                // Only an integer flag value is evaluated. Any other value type counts as 0, so
                // that template is skipped.
                int flags = sr.Properties["msPKI-Enrollment-Flag"]?[0] is int fi ? fi : 0;
                // Example: flags 0x00080021 & 0x00080000 is non-zero, so the template is reported.
                // Flags 0x00000021 give 0, so it is skipped.
                if ((flags & 0x00080000) == 0) continue;
                anyEsc9 = true;
                // The display name falls back to cn, then to "Unknown", so every finding title
                // carries some name.
                var displayName = sr.Properties["displayName"]?[0]?.ToString()
                    ?? sr.Properties["cn"]?[0]?.ToString() ?? "Unknown";
                list.Add(new PkiRiskFinding("Security", "High",
                    "Certificate Templates", "Template Design",
                    Lang.T("ESC9 — Certificate Template Missing SID Security Extension") + " — " + displayName,
                    Lang.T("Template '{0}' has CT_FLAG_NO_SECURITY_EXTENSION set (msPKI-Enrollment-Flag & 0x80000) — SID-based binding enforcement can be bypassed (ESC9).", displayName),
                    Lang.T("Remove the CT_FLAG_NO_SECURITY_EXTENSION flag from the template's msPKI-Enrollment-Flag attribute. This flag disables the SID security extension in issued certificates, enabling impersonation attacks (KB5014754)."), "LDAP / AD"));
            }

            // The Good finding needs a completed search with no flagged template. Any exception in
            // this section yields no ESC9 finding at all.
            if (!anyEsc9)
                list.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("ESC9 — Certificate Template SID Security Extension"),
                    Lang.T("No certificate templates have CT_FLAG_NO_SECURITY_EXTENSION set — SID binding enforcement is not bypassed."),
                    Source: "LDAP / AD"));
        }
        catch { /* LDAP query failed */ }

        // ── ESC13: OID objects with msDS-OIDToGroupLink ──────────────────
        // Pre-requisite for ESC13: an OID object with msDS-OIDToGroupLink pointing
        // to a group — enrolling in a template linked to that OID grants group membership.
        try
        {
            // Privilege is decided by name, not by SID. A link matches when the group's CN equals
            // one of these names, or when the full DN contains one anywhere. Example:
            // "CN=Helpdesk,OU=Domain Admins Delegation,DC=corp,DC=example,DC=com" matches through
            // the OU component.
            var privGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "Domain Admins", "Enterprise Admins", "Administrators",
                  "Schema Admins", "Group Policy Creator Owners" };

            // The Subtree search with a presence filter returns every OID object under the OID
            // container that carries a group link, including nested ones.
            using var oidEntry = new DirectoryEntry($"LDAP://CN=OID,CN=Public Key Services,CN=Services,{configNC}");
            using var oidSearcher = new DirectorySearcher(oidEntry)
            {
                Filter = "(msDS-OIDToGroupLink=*)",
                PageSize = 200,
                SearchScope = SearchScope.Subtree,
                ServerTimeLimit = TimeSpan.FromSeconds(10),
            };
            oidSearcher.PropertiesToLoad.AddRange(new[] { "cn", "msDS-OIDToGroupLink" });

            bool anyGroupLink = false;
            using var oidResults = oidSearcher.FindAll();
            foreach (SearchResult sr in oidResults)
            {
                anyGroupLink = true;
                var oidName = sr.Properties["cn"]?[0]?.ToString() ?? "Unknown";
                // Only the first value of the link attribute is examined. A missing value becomes
                // an empty DN, which gives an empty group name below.
                var groupDn = sr.Properties["msDS-OIDToGroupLink"]?[0]?.ToString() ?? "";
                var groupName = "";
                // Captures the first RDN value up to the next comma. Example: "CN=Domain
                // Admins,CN=Users,DC=corp,DC=example,DC=com" gives "Domain Admins". An empty DN
                // fails the match and leaves groupName empty.
                var grpMatch = Regex.Match(groupDn, @"^CN=([^,]+)", RegexOptions.IgnoreCase);
                if (grpMatch.Success) groupName = grpMatch.Groups[1].Value;

                if (privGroupNames.Any(p =>
                    groupName.Equals(p, StringComparison.OrdinalIgnoreCase) ||
                    groupDn.Contains(p, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(new PkiRiskFinding("Security", "Critical",
                        "Active Directory", "PKI Configuration",
                        Lang.T("ESC13 — OID Group Link") + " — " + oidName,
                        Lang.T("OID object '{0}' has msDS-OIDToGroupLink pointing to privileged group '{1}' ({2}). Enrolling in a template associated with this OID automatically grants membership in this privileged group.", oidName, groupName, groupDn),
                        Lang.T("Remove the msDS-OIDToGroupLink attribute from OID object(s) that link to privileged groups. If group-link OIDs are required, link only to non-privileged, operationally necessary groups. Reference: ESC13 — Certified Pre-Owned follow-up research."), "LDAP / AD"));
                }
                else
                {
                    // Non-privileged links are still listed as Informational, so every group link
                    // in the forest appears in the report.
                    list.Add(new PkiRiskFinding("Security", "Informational",
                        "Active Directory", "PKI Configuration",
                        Lang.T("ESC13 — OID Group Link") + " — " + oidName,
                        Lang.T("OID object '{0}' has msDS-OIDToGroupLink set to '{1}' (non-privileged group). Verify this group link is intentional and the linked group has appropriate membership controls.", oidName, groupName), Source: "LDAP / AD"));
                }
            }

            // A Good finding is added only when the search returned no linked OID objects.
            if (!anyGroupLink)
                list.Add(new PkiRiskFinding("Security", "Good",
                    "Active Directory", "PKI Configuration",
                    Lang.T("ESC13 — OID Group Link"),
                    Lang.T("No OID objects with msDS-OIDToGroupLink were found — OID group link attack surface is not present."),
                    Source: "LDAP / AD"));
        }
        catch { /* LDAP query failed */ }

        // ── ESC14: Privileged accounts with weak certificate-to-account mappings ──
        try
        {
            bool anyWeak = false;
            bool anyWeakQueryFailed = false;
            // privSidNames, declared at the ESC10 section, holds just Domain Admins and Enterprise
            // Admins, so only members of those two groups are examined here and in ESC15.
            foreach (var groupName in privSidNames)
            {
                try
                {
                    // The group is found by sAMAccountName with SizeLimit 1. A group that is not
                    // found is skipped without setting the failure flag, so the Good result can
                    // still be emitted.
                    using var domEntry = new DirectoryEntry($"LDAP://{baseDN}");
                    using var gs = new DirectorySearcher(domEntry)
                    {
                        Filter = $"(&(objectClass=group)(sAMAccountName={groupName}))",
                        SizeLimit = 1,
                        ServerTimeLimit = TimeSpan.FromSeconds(10),
                    };
                    gs.PropertiesToLoad.Add("distinguishedName");
                    var gr = gs.FindOne();
                    if (gr == null) continue;
                    var groupDn = gr.Properties["distinguishedName"]?[0]?.ToString() ?? "";

                    // The matching-rule OID 1.2.840.113556.1.4.1941 is
                    // LDAP_MATCHING_RULE_IN_CHAIN, so members of nested groups are included. Only
                    // user objects that already hold an altSecurityIdentities value are returned.
                    using var ms = new DirectorySearcher(domEntry)
                    {
                        Filter = $"(&(objectClass=user)(altSecurityIdentities=*)(memberOf:1.2.840.113556.1.4.1941:={groupDn}))",
                        PageSize = 200,
                        ServerTimeLimit = TimeSpan.FromSeconds(10),
                    };
                    ms.PropertiesToLoad.AddRange(new[] { "sAMAccountName", "altSecurityIdentities" });

                    using var msResults = ms.FindAll();
                    foreach (SearchResult sr in msResults)
                    {
                        var acctName = sr.Properties["sAMAccountName"]?[0]?.ToString() ?? "Unknown";
                        var astMappings = new List<string>();
                        // All values of the multi-valued attribute are collected, because one
                        // account can hold several mappings and any one of them can be weak.
                        foreach (var m in sr.Properties["altSecurityIdentities"])
                        {
                            var s = m?.ToString();
                            if (s != null) astMappings.Add(s);
                        }

                        // Weak mappings: UPN-based or RFC822-based (not SID or Issuer+SubjectKey)
                        bool weakMapping = astMappings.Any(m =>
                            m.StartsWith("X509:<UPN>", StringComparison.OrdinalIgnoreCase) ||
                            m.StartsWith("X509:<RFC822>", StringComparison.OrdinalIgnoreCase));

                        if (!weakMapping) continue;
                        anyWeak = true;

                        list.Add(new PkiRiskFinding("Security", "High",
                            "Active Directory", "Privileged Accounts",
                            Lang.T("ESC14 — Privileged Account Has Weak Certificate-to-Account Mapping") + " — " + acctName,
                            Lang.T("Account '{0}' (member of {1}) has weak certificate mapping (UPN/email) in altSecurityIdentities — susceptible to certificate impersonation (ESC14).", acctName, groupName),
                            Lang.T("Replace UPN and email-based mappings with strong explicit mappings (X509:<SKI> or X509:<SHA1-PUKEY>) for all privileged accounts. Weak mappings allow an attacker with a certificate containing the target UPN/email to authenticate as the privileged account (KB5014754)."), "LDAP / AD"));
                    }
                }
                catch { anyWeakQueryFailed = true; /* group or account query failed */ }
            }
            // The Good finding is emitted only when no weak mapping was found and no group or
            // account query failed inside the inner catch.
            if (!anyWeak && !anyWeakQueryFailed)
                list.Add(new PkiRiskFinding("Security", "Good",
                    "Active Directory", "Privileged Accounts",
                    Lang.T("ESC14 — Certificate-to-Account Mapping on Privileged Accounts"),
                    Lang.T("No privileged accounts (Domain Admins / Enterprise Admins) have weak UPN or email certificate mappings in altSecurityIdentities."),
                    Source: "LDAP / AD"));
        }
        catch { /* LDAP query failed */ }

        // ── ESC15: Shadow Credentials (msDS-KeyCredentialLink) ────────────
        // Flags privileged accounts with any msDS-KeyCredentialLink value. This attribute
        // is normally empty. A non-empty value indicates either a legitimate KeyCredential
        // enrollment (e.g. Windows Hello for Business / Azure AD Kerberos) or a shadow
        // credentials attack where an attacker with write access to the attribute has
        // injected their own public key to enable certificate-based authentication as
        // the target account.
        // ───────────────────────────────────────────────────────────────────────────
        try
        {
            bool anyKeyCredLink = false;
            bool anyKeyCredQueryFailed = false;

            // Mirrors the ESC14 loop: the same two groups, the same transitive membership search
            // and the same failure flag that blocks the Good result. Here the filter is on
            // msDS-KeyCredentialLink.
            foreach (var groupName in privSidNames)
            {
                try
                {
                    using var domEntry = new DirectoryEntry($"LDAP://{baseDN}");
                    using var gs = new DirectorySearcher(domEntry)
                    {
                        Filter = $"(&(objectClass=group)(sAMAccountName={groupName}))",
                        SizeLimit = 1,
                        ServerTimeLimit = TimeSpan.FromSeconds(10),
                    };
                    gs.PropertiesToLoad.Add("distinguishedName");
                    var gr = gs.FindOne();
                    if (gr == null) continue;
                    var groupDn = gr.Properties["distinguishedName"]?[0]?.ToString() ?? "";

                    using var ms = new DirectorySearcher(domEntry)
                    {
                        Filter = $"(&(objectClass=user)(msDS-KeyCredentialLink=*)(memberOf:1.2.840.113556.1.4.1941:={groupDn}))",
                        PageSize = 200,
                        ServerTimeLimit = TimeSpan.FromSeconds(10),
                    };
                    ms.PropertiesToLoad.AddRange(new[] { "sAMAccountName", "msDS-KeyCredentialLink" });

                    using var msResults = ms.FindAll();
                    foreach (SearchResult sr in msResults)
                    {
                        var acctName = sr.Properties["sAMAccountName"]?[0]?.ToString() ?? "Unknown";
                        // Only the number of values is reported, and their content is not parsed.
                        // Any non-empty attribute on a privileged member therefore produces a High
                        // finding.
                        var keyCredCount = sr.Properties["msDS-KeyCredentialLink"].Count;

                        // The flag is set inside the result loop, so reaching it means at least
                        // one privileged account carries key credentials.
                        anyKeyCredLink = true;
                        list.Add(new PkiRiskFinding("Security", "High",
                            "Active Directory", "Privileged Accounts",
                            Lang.T("ESC15 — Shadow Credentials") + " — " + acctName,
                            Lang.T("Account '{0}' (member of {1}) has {2} msDS-KeyCredentialLink entry/entries — possible Shadow Credentials backdoor.", acctName, groupName, keyCredCount),
                            Lang.T("Investigate and remove unexpected msDS-KeyCredentialLink entries from privileged accounts. Legitimate entries exist only when Windows Hello for Business or Azure AD Kerberos is in use. Use WhiskerTool or DSInternals to audit and remove unauthorized key credentials."), "LDAP / AD"));
                    }
                }
                catch { anyKeyCredQueryFailed = true; /* group or account query failed */ }
            }
            // As with ESC14, a failed group query suppresses the Good result.
            if (!anyKeyCredLink && !anyKeyCredQueryFailed)
                list.Add(new PkiRiskFinding("Security", "Good",
                    "Active Directory", "Privileged Accounts",
                    Lang.T("ESC15 — Shadow Credentials"),
                    Lang.T("No privileged accounts (Domain Admins / Enterprise Admins) have msDS-KeyCredentialLink entries."),
                    Source: "LDAP / AD"));
        }
        catch { /* LDAP query failed */ }

        // ── ESC16: NTAuthCertificates — Unauthorized CA Check ─────────────
        // NTAuthCertificates stores the trusted CA certificates in AD that can
        // authenticate domain users. An unauthorized CA in this store is a critical
        // backdoor: certificates issued by an untrusted CA can log in to the domain.
        // This check verifies all certs in NTAuthCA match a known CA on the network.
        //
        // Beyond simple CN matching, the *thumbprint* of each cert is compared against
        // the cACertificate values published in the CN=Enrollment Services container.
        // A subject-name match with a mismatched thumbprint is a strong indicator of
        // a certificate substitution attack (ESC16 variant) and is reported Critical.
        try
        {
            // Get NTAuthCertificates
            var monitored = monitoredCaNames ?? Array.Empty<string>();
            // Binds directly to the NTAuthCertificates object. Its cACertificate attribute holds
            // one DER-encoded certificate per trusted CA.
            using var ntEntry = new DirectoryEntry($"LDAP://CN=NTAuthCertificates,CN=Public Key Services,CN=Services,{configNC}");
            var cacertProperty = ntEntry.Properties["cACertificate"];

            // Authorized set built from AD Enrollment Services:
            //   authorizedNamesForMembership: every EnrollmentService CN, used to evaluate
            //                                 NTAuthCert membership.
            //   enrollmentByCn:               EnrollmentService CN -> set of thumbprints
            //                                 published in CN=Enrollment Services.
            // A cert whose subject matches a monitored CA name is also treated as authorized.
            var authorizedNamesForMembership = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var enrollmentByCn = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // If reading Enrollment Services fails, the empty catch leaves both collections empty.
            // Membership then depends only on the monitored names, and no thumbprint comparison
            // can run.
            try
            {
                using var enrollEntry = new DirectoryEntry($"LDAP://CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNC}");
                using var enrollSearcher = new DirectorySearcher(enrollEntry)
                {
                    Filter = "(objectClass=pKIEnrollmentService)",
                    PageSize = 200,
                        SearchScope = SearchScope.OneLevel,
                    ServerTimeLimit = TimeSpan.FromSeconds(10),
                };
                enrollSearcher.PropertiesToLoad.AddRange(new[] { "cn", "cACertificate" });
                using var esResults = enrollSearcher.FindAll();
                foreach (SearchResult sr in esResults)
                {
                    // An enrollment object without a cn is ignored entirely, so it contributes
                    // neither a name nor thumbprints.
                    var caCn = sr.Properties["cn"]?[0]?.ToString();
                    if (string.IsNullOrEmpty(caCn)) continue;

                    // Every Enrollment Service object represents a real, enrolled CA -
                    // include it in the authorized membership set regardless of whether
                    // it is in the visible monitored list.
                    authorizedNamesForMembership.Add(caCn);

                    var thumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // A CA can publish several certificates, for example after renewal, so every
                    // parsable value goes into the CA's set. Values that fail to parse are dropped
                    // silently.
                    for (int i = 0; i < sr.Properties["cACertificate"].Count; i++)
                    {
                        if (sr.Properties["cACertificate"][i] is byte[] rawCert)
                        {
                            try
                            {
                                using var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(rawCert);
                                // Thumbprint is the SHA-1 hash as hex. The set's case-insensitive
                                // comparer keeps the comparison independent of letter case.
                                thumbprints.Add(x509.Thumbprint);
                            }
                            catch { }
                        }
                    }
                    // CAs with no parsable certificate get no dictionary entry. A later NTAuth
                    // certificate matched to such a CA therefore skips the thumbprint check and
                    // counts as registered.
                    if (thumbprints.Count > 0)
                        enrollmentByCn[caCn] = thumbprints;
                }
            }
            catch { }

            bool anyUnauthorized = false;
            bool anyMismatch = false;
            // An empty or missing NTAuth store runs no loop iteration and sets neither flag, so
            // the Good finding below is still emitted.
            if (cacertProperty != null && cacertProperty.Count > 0)
            {
                foreach (var certValue in cacertProperty)
                {
                    // Only byte-array values are parsed. A certificate that fails to parse is
                    // swallowed by the catch below and affects neither flag.
                    if (certValue is not byte[] rawCert) continue;
                    try
                    {
                        using var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(rawCert);
                        var subject = x509.Subject;
                        // Takes the first "CN=" in the subject string up to the next comma,
                        // trimmed. A subject without any CN component is skipped without a
                        // finding.
                        var cnMatch = Regex.Match(subject, @"CN=([^,]+)", RegexOptions.IgnoreCase);
                        if (!cnMatch.Success) continue;
                        var certCn = cnMatch.Groups[1].Value.Trim();
                        if (string.IsNullOrEmpty(certCn)) continue;

                        // Auxiliary signal: does the cert subject also match a monitored CA?
                        bool matchesMonitored = monitored is not null &&
                            (monitored.Contains(certCn) ||
                             monitored.Any(n => certCn.StartsWith(n, StringComparison.OrdinalIgnoreCase) ||
                                                n.StartsWith(certCn, StringComparison.OrdinalIgnoreCase)));

                        // Primary membership check: every cert in NTAuthCertificates should
                        // correspond to an AD Enrollment Service object.
                        bool matchesEnrollment = authorizedNamesForMembership.Count > 0 &&
                            (authorizedNamesForMembership.Contains(certCn) ||
                             authorizedNamesForMembership.Any(n =>
                                 certCn.StartsWith(n, StringComparison.OrdinalIgnoreCase) ||
                                 n.StartsWith(certCn, StringComparison.OrdinalIgnoreCase)));

                        // Matching is a case-insensitive prefix test in both directions. Example:
                        // certCn "Corp-Issuing-CA" matches an enrollment name "Corp-Issuing" and
                        // also "Corp-Issuing-CA-2". Only a certificate that matches neither set is
                        // reported Critical, and continue skips the thumbprint check for it.
                        if (!matchesMonitored && !matchesEnrollment)
                        {
                            anyUnauthorized = true;
                            list.Add(new PkiRiskFinding("Security", "Critical",
                                "Active Directory", "PKI Configuration",
                                Lang.T("ESC16 — Unauthorized CA in NTAuthCertificates") + " — " + certCn,
                                Lang.T("Certificate from '{0}' is in NTAuthCertificates but does not match any monitored CA or AD Enrollment Services object — an unauthorized CA may be trusted for domain authentication.", subject),
                                Lang.T("Review the NTAuthCertificates store immediately. Remove any unauthorized CA certificates. Use: certutil -viewstore -enterprise NTAuthCA to list all entries. An unauthorized CA in NTAuthCertificates can issue certificates trusted for domain logon."), "LDAP / AD"));
                            continue;
                        }

                        // Membership is OK, but check whether the certificates published in
                        // CN=Enrollment Services under the same CN carry a different thumbprint.
                        var matchedEnrollmentCn = authorizedNamesForMembership.Count > 0
                            ? (authorizedNamesForMembership.Contains(certCn)
                                ? certCn
                                : authorizedNamesForMembership.FirstOrDefault(n =>
                                    certCn.Contains(n, StringComparison.OrdinalIgnoreCase) ||
                                    n.Contains(certCn, StringComparison.OrdinalIgnoreCase)))
                            : null;
                        // Starts true, so a mismatch is reported only when an enrollment CN was
                        // found and that CN has a thumbprint set. Name matching here uses Contains
                        // in both directions, which is looser than the StartsWith test above, and
                        // the first hit wins. If the match came only from monitored names,
                        // matchedEnrollmentCn is null and the certificate passes.
                        bool thumbprintRegistered = true;
                        if (matchedEnrollmentCn != null && enrollmentByCn.TryGetValue(matchedEnrollmentCn, out var registered))
                        {
                            // Example: the NTAuth copy of "Corp-Issuing-CA" hashes to a thumbprint
                            // missing from every certificate published under that CN in Enrollment
                            // Services. Contains returns false, and a Critical mismatch is added.
                            thumbprintRegistered = registered.Contains(x509.Thumbprint);
                        }

                        if (!thumbprintRegistered)
                        {
                            anyMismatch = true;
                            list.Add(new PkiRiskFinding("Security", "Critical",
                                "Active Directory", "PKI Configuration",
                                Lang.T("ESC16 — NTAuthCertificates — Cert Mismatch") + ": " + certCn,
                                Lang.T("The certificate for '{0}' in NTAuthCertificates does NOT match the certificate registered in Enrollment Services. This is a strong indicator of a certificate substitution attack — a rogue CA may be trusted for domain authentication under the identity of a legitimate CA.", certCn),
                                Lang.T("Immediately compare thumbprints: certutil -viewstore -enterprise NTAuthCA. Remove the mismatched entry and re-publish the correct CA certificate if needed."), "LDAP / AD"));
                        }
                    }
                    catch { /* cert parse failed */ }
                }
            }

            // One Good finding covers both checks. It appears when no certificate was flagged,
            // including when the store is empty or every entry failed to parse.
            if (!anyUnauthorized && !anyMismatch)
                list.Add(new PkiRiskFinding("Security", "Good",
                    "Active Directory", "PKI Configuration",
                    Lang.T("ESC16 — Unauthorized CA in NTAuthCertificates"),
                    Lang.T("All certificates in NTAuthCertificates correspond to known CA enrollment services and their thumbprints match — no unauthorized or tampered CA certificates detected."),
                    Source: "LDAP / AD"));
        }
        catch { /* LDAP query failed */ }

        // ── Domain Controller Registry Object Access Audit ─────────────────
        // Audit of registry modification events on Domain Controllers is prerequisite
        // to any registry-based ESC mitigation being trustworthy: if an attacker can
        // seed an ESC malconfiguration by silently writing registry keys, the
        // assessment cannot distinguish benign state from adversarial state without
        // the audit trail.
        //
        // Evaluation order (Default Domain Controllers Policy):
        //   1. audit.csv - Audit Registry subcategory with a non-"No Auditing" setting
        //   2. GptTmpl.inf [Event Audit] - AuditObjectAccess (classic audit policy)
        //
        // Both are read from SYSVOL, so no registry RPC to DCs is needed.
        //
        // Reference: Microsoft KB2202233; NIST SP 800-53 AU-2, AU-12
        // ───────────────────────────────────────────────────────────────────────────
        try
        {
            // The GPO GUID locates the Default Domain Controllers Policy folder in SYSVOL. The
            // subcategory GUID is compared against column 3 of audit.csv.
            const string DDCP_GPO = "{6AC1786C-016F-11D2-945F-00C04FB984F9}";
            const string RegistrySubcategory = "{0CCE921E-69AE-11D9-BED3-505054503030}";

            // Example: "DC=corp,DC=example,DC=com" gives dnsName "corp.example.com" and
            // friendlyDomainName "corp". The friendly name falls back to "Active Directory" only
            // when baseDN has no DC= component.
            var dnsName = string.Join(".",
                baseDN.Split(',').Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(p => { string s = p.TrimStart(); return s.Substring(3, s.Length - 3); }));
            var friendlyDomainName =
                baseDN.Split(',').Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(p => { string s = p.TrimStart(); return s.Substring(3, s.Length - 3); }).FirstOrDefault()
                      ?? "Active Directory";

            // The UNC path uses the domain DNS name, so the read reaches SYSVOL on whichever DC
            // serves the domain share. File I/O failures fall into the section's catch and produce
            // no finding.
            var sysvolPath = $@"\\{dnsName}\SYSVOL\{dnsName}\Policies\{DDCP_GPO}";
            var gptTmplPath = Path.Combine(sysvolPath, @"MACHINE\Microsoft\Windows NT\SecEdit\GptTmpl.inf");
            var auditCsvPath = Path.Combine(sysvolPath, @"MACHINE\Microsoft\Windows NT\Audit\audit.csv");

            // -- Read classic audit policy from DDCP's GptTmpl.inf [Event Audit] -----
            int classicAudit = -1; // -1 = not configured; 0 = No auditing; non-zero = some audit
            // A missing GptTmpl.inf leaves classicAudit at -1, which means not configured. Only
            // the first AuditObjectAccess line counts. A line without "=" or with a non-integer
            // value ends the scan, still at -1. Example: "AuditObjectAccess = 3" sets 3.
            if (File.Exists(gptTmplPath))
            {
                foreach (var line in File.ReadAllLines(gptTmplPath))
                {
                    var trimmed = line.Trim();
                    if (!trimmed.StartsWith("AuditObjectAccess", StringComparison.OrdinalIgnoreCase)) continue;
                    var eqIdx = trimmed.IndexOf('=');
                    if (eqIdx < 0) break;
                    var value = trimmed[(eqIdx + 1)..].Trim();
                    if (!int.TryParse(value, out var parsed)) break;
                    classicAudit = parsed;
                    break;
                }
            }

            // -- Read advanced audit policy from GPO's audit.csv for Registry subcategory --
            string? registAudit = null; // "No Auditing", "Success", "Failure", "Success and Failure"
            // Skip(1) drops the header row. The plain comma split does not handle quoted fields,
            // and rows with fewer than 5 columns are ignored.
            if (File.Exists(auditCsvPath))
            {
                foreach (var line in File.ReadAllLines(auditCsvPath).Skip(1))
                {
                    var cols = line.Split(',');
                    if (cols.Length < 5) continue;
                    // audit.csv rows: Machine Name, Policy Target, Subcategory, Subcategory
                    // GUID, Inclusion Setting, Exclusion Setting.
                    var subcategory = cols[2].Trim();
                    var subcategoryGuid = cols[3].Trim();
                    var inclusionSetting = cols[4].Trim();
                    // A row matches by subcategory GUID or by either name. The first matching row
                    // decides. An empty or "No Auditing" inclusion setting stops the scan and
                    // leaves registAudit null.
                    if (subcategoryGuid.Equals(RegistrySubcategory, StringComparison.OrdinalIgnoreCase) ||
                        subcategory.Equals("Audit Registry", StringComparison.OrdinalIgnoreCase) ||
                        subcategory.Equals("Registry", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(inclusionSetting) || inclusionSetting.Equals("No Auditing", StringComparison.OrdinalIgnoreCase)) break;
                        registAudit = inclusionSetting;
                        break;
                    }
                }
            }

            // Precedence: Advanced Audit Policy wins. Otherwise classicAudit 1 or more gives Low,
            // 0 gives High, and -1 gives Moderate. Example: audit.csv absent and AuditObjectAccess
            // = 3 gives Low.
            if (registAudit is not null)
            {
                list.Add(new PkiRiskFinding("Security", "Good", friendlyDomainName, "Domain Controller",
                    Lang.T("DC Registry Object Access Audit"),
                    Lang.T("Registry Object Access auditing is configured via Advanced Audit Policy in the Default Domain Controllers Policy (Audit Registry: {0}). Registry modifications on DCs — including CA configuration keys — will generate audit events.", registAudit),
                    Source: "GPO / SYSVOL"));
            }
            else if (classicAudit >= 1)
            {
                list.Add(new PkiRiskFinding("Security", "Low", friendlyDomainName, "Domain Controller",
                    Lang.T("DC Registry Object Access Audit"),
                    Lang.T("Registry Object Access auditing is configured via Classic Audit Policy only (AuditObjectAccess = {0}) in the Default Domain Controllers Policy. The Advanced Audit Policy subcategory (Audit Registry) is not configured in the DDCP. Classic Audit Policy is less granular and Microsoft recommends migrating all audit settings to Advanced Audit Policy.", classicAudit),
                    Lang.T("Migrate all audit policy settings from Classic Audit Policy to Advanced Audit Policy subcategories in the DDCP. Enable 'Audit Registry' (Object Access category) with Success and Failure. Once Advanced Audit Policy is in place, remove [Event Audit] entries from the GPO to avoid policy conflict. Reference: Microsoft KB2202233, NIST SP 800-53 AU-2, AU-12."), "GPO / SYSVOL"));
            }
            else if (classicAudit == 0)
            {
                list.Add(new PkiRiskFinding("Security", "High", friendlyDomainName, "Domain Controller",
                    Lang.T("DC Registry Object Access Audit"),
                    Lang.T("The Default Domain Controllers Policy explicitly disables Object Access auditing (AuditObjectAccess = 0). Registry access on DCs — including modifications to CA configuration keys — will not be audited."),
                    Lang.T("Set AuditObjectAccess = 3 (Success and Failure) in the DDCP [Event Audit] section. Path: Default Domain Controllers Policy → Computer Configuration → Windows Settings → Security Settings → Local Policies → Audit Policy → Audit object access. Reference: NIST SP 800-53 AU-2, AU-12."), "GPO / SYSVOL"));
            }
            else
            {
                list.Add(new PkiRiskFinding("Security", "Moderate", friendlyDomainName, "Domain Controller",
                    Lang.T("DC Registry Object Access Audit"),
                    Lang.T("AuditObjectAccess is not configured in the Default Domain Controllers Policy, and the Advanced Audit Policy subcategory (Audit Registry) was not found in audit.csv. Without an explicit policy setting, registry access auditing on DCs depends on local policy — which may be absent or overridden."),
                    Lang.T("Configure registry auditing via Advanced Audit Policy in the DDCP: enable the 'Audit Registry' subcategory (Object Access category) with Success and Failure. Reference: NIST SP 800-53 AU-2, AU-12."), "GPO / SYSVOL"));
            }
        }
        catch { /* SYSVOL access failed — skip silently */ }

        // ── Domain Controller Audit Policy Consistency ────────
        // Microsoft explicitly warns against mixing Classic Audit Policy
        // ([Event Audit] in GptTmpl.inf) and Advanced Audit Policy (audit.csv)
        // configuration simultaneously on the same system. When both are configured,
        // the effective audit policy is non-deterministic and may differ between
        // individual DCs in the same domain.
        //
        // Evaluation: the GPOs linked to the Domain Controllers OU and its parent
        // containers are enumerated via GpoService, and each GPO that configures both
        // Classic and Advanced Audit Policy is reported.
        //
        // Reference: Microsoft KB2202233, NIST SP 800-53 AU-2
        // ──────────────────────────────────────────────────────────────────────────
        try
        {
            var dnsName = string.Join(".",
                baseDN.Split(',')
                      .Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(p => { string s = p.TrimStart(); return s.Substring(3, s.Length - 3); }));
            var friendlyDomainName =
                baseDN.Split(',').Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(p => { string s = p.TrimStart(); return s.Substring(3, s.Length - 3); }).FirstOrDefault()
                      ?? "Active Directory";
            // The Domain Controllers OU is assumed to sit directly under the domain root.
            // GpoService receives it along with the DNS name to resolve the linked GPOs' SYSVOL
            // paths.
            var dcsOu = $"OU=Domain Controllers,{baseDN}";

            // Use GpoService to collect all GPOs linked to DCs OU (and parents).
            var linkedGpos = GpoService.GetLinkedGpoSysvolPaths(dcsOu, dnsName);

            var gpoWithClassic = new List<string>();
            bool anyClassic = false;
            bool anyAdvanced = false;

            // The third tuple element is not used. Each GPO is checked separately, so the
            // any-flags record whether any linked GPO set classic or advanced auditing at all.
            foreach (var (gpoDisplayName, gpSysvolPath, _) in linkedGpos)
            {
                var (classic, advanced) = GpoService.CheckGpoAuditPolicyConflict(gpSysvolPath);
                if (classic || advanced)
                {
                    if (classic) anyClassic = true;
                    if (advanced) anyAdvanced = true;
                }
                // Only a single GPO that configures both counts as a conflict. Classic settings in
                // one GPO and advanced settings in another fall through to the Good branch.
                if (classic && advanced)
                {
                    gpoWithClassic.Add(gpoDisplayName); // same GPO has both - strongest signal
                }
            }

            if (gpoWithClassic.Count > 0)
            {
                list.Add(new PkiRiskFinding("Security", "High", friendlyDomainName, "Domain Controller",
                    Lang.T("Audit Policy Conflict"),
                    Lang.T("{0} GPO(s) applied to Domain Controllers configure both Classic Audit Policy ([Event Audit] section) and Advanced Audit Policy (audit.csv / [Advanced Audit Policy Configuration]) simultaneously: {1}. Effective audit policy on DCs is non-deterministic — depends on SCENoApplyLegacyAuditPolicy and may vary between individual DCs.", gpoWithClassic.Count, string.Join(", ", gpoWithClassic)),
                    Lang.T("Remove Classic Audit Policy [Event Audit] entries from every conflicting GPO and configure audit requirements exclusively through Advanced Audit Policy subcategories. Reference: Microsoft KB2202233, NIST SP 800-53 AU-2."), "GPO / SYSVOL"));
            }
            else if (!anyClassic && !anyAdvanced)
            {
                // Reached when no linked GPO holds any audit setting. The description separates
                // the zero-GPO case, where nothing could be read, from GPOs that were read but
                // contain nothing.
                list.Add(new PkiRiskFinding("Security", "Informational", friendlyDomainName, "Domain Controller",
                    Lang.T("Audit Policy Conflict"),
                    linkedGpos.Count == 0
                        ? Lang.T("No GPOs linked to the Domain Controllers OU or parent containers could be read. DC audit policy could not be assessed.")
                        : Lang.T("No audit policy settings found in any of the {0} GPO(s) linked to the Domain Controllers OU and parent containers. DC auditing may rely on local policy — consistency cannot be guaranteed.", linkedGpos.Count),
                    Lang.T("Configure audit policy exclusively via Advanced Audit Policy in a GPO linked to the DC OU. Reference: NIST SP 800-53 AU-2, AU-12."), "GPO / SYSVOL"));
            }
            else
            {
                list.Add(new PkiRiskFinding("Security", "Good", friendlyDomainName, "Domain Controller",
                    Lang.T("Audit Policy Conflict"),
                    Lang.T("No Classic/Advanced Audit Policy conflicts detected across {0} GPO(s) linked to the Domain Controllers OU and parent containers.", linkedGpos.Count),
                    Source: "GPO / SYSVOL"));
            }
        }
        catch { }

        // ── Orphaned AD CS OID Objects ────────────────────────────────────
        // AD CS stores OID objects in
        // CN=OID,CN=Public Key Services,CN=Services,CN=Configuration,{domain}.
        // An OID carrying msPKI-Cert-Template-OID links it to a template.
        // When a template is deleted from AD, its OID object is left behind as
        // an "orphaned OID". Accumulated orphaned OIDs misrepresent the forest's
        // template surface area.
        // ──────────────────────────────────────────────────────────────────
        try
        {
            var oidContainerDn = $"CN=OID,CN=Public Key Services,CN=Services,{configNC}";
            // Only the first DC= label is used, for example "corp", as the finding's target name,
            // with "Active Directory" as the fallback.
            var dnsName2       =
                baseDN.Split(',')
                      .Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(p => { string s = p.TrimStart(); return s.Substring(3, s.Length - 3); })
                      .FirstOrDefault()
                ?? "Active Directory";

            // Collect all existing template OIDs
            var templateOids = LdapService.GetTemplateOids(configNC);

            // Read all OID objects and check each for an orphaned link
            var orphanedOids   = new List<string>();   // name of orphaned OID
            var orphanedOidVals = new List<string>();  // OID value
            using var oidEntry = new DirectoryEntry($"LDAP://{oidContainerDn}");
            // Enterprise OID objects sit directly in the OID container, so OneLevel suffices. The
            // result set holds only the three loaded attributes.
            using var oidSearcher = new DirectorySearcher(oidEntry)
            {
                Filter          = "(objectClass=msPKI-Enterprise-Oid)",
                SearchScope     = SearchScope.OneLevel,
            };
            oidSearcher.PropertiesToLoad.AddRange(new[]
            {
                "cn", "displayName", "msPKI-Cert-Template-OID"
            });

            using var oidResults = oidSearcher.FindAll();
            foreach (SearchResult sr in oidResults)
            {
                // OID objects without a template OID value are never counted as orphaned, whatever
                // else they contain.
                var oidVal = sr.Properties["msPKI-Cert-Template-OID"].Count > 0
                    ? sr.Properties["msPKI-Cert-Template-OID"][0]?.ToString() ?? ""
                    : "";

                // An OID is considered orphaned when its msPKI-Cert-Template-OID value
                // does not correspond to any certificate template in AD.
                if (!string.IsNullOrEmpty(oidVal) && !templateOids.Contains(oidVal))
                {
                    var oidName = sr.Properties["displayName"].Count > 0
                        ? sr.Properties["displayName"][0]?.ToString() ?? ""
                        : "";
                    var cnTmp = sr.Properties["cn"].Count > 0
                        ? sr.Properties["cn"][0]?.ToString() ?? ""
                        : "";
                    // The display name falls back to cn. If both are missing, an empty string is
                    // listed.
                    orphanedOids.Add(string.IsNullOrEmpty(oidName)
                        ? cnTmp
                        : oidName);
                    orphanedOidVals.Add(oidVal);
                }
            }

            if (orphanedOids.Count > 0)
            {
                // The description lists at most 10 names. Example: 13 orphans gives the first 10
                // names plus " (+3 more)", while the count shown is still 13.
                var orphanList = string.Join(", ",
                    orphanedOids.Take(10)) +
                    (orphanedOids.Count > 10 ? $" (+{orphanedOids.Count - 10} more)" : "");
                list.Add(new PkiRiskFinding("AD CS / PKI", "Low",
                    dnsName2, "Active Directory",
                    Lang.T("Orphaned OID Objects in AD"),
                    Lang.T("{0} orphaned OID object(s) found in the AD OID container whose OID value is not referenced by any certificate template: {1}. Orphaned OIDs accumulate when certificate templates are deleted from AD without removing the corresponding OID registration.", orphanedOids.Count, orphanList),
                    Lang.T("Remove each orphaned OID object using: certutil -oid <oid> delete (run once per OID). Verify the template is truly deleted before removing its OID registration. Reference: MS-CRTD §2.2.2 (msPKI-Enterprise-Oid), certutil documentation."), "LDAP / AD"));
            }
            else
            {
                list.Add(new PkiRiskFinding("AD CS / PKI", "Good",
                    dnsName2, "Active Directory",
                    Lang.T("Orphaned OID Objects in AD"),
                    Lang.T("No orphaned OID objects detected. All OID entries in the AD OID container are referenced by an existing certificate template."),
                    Source: "LDAP / AD"));
            }
        }
        catch { }

        // ── CA Computer Account Membership in Cert Publishers ─────────────
        // The computer account of every Issuing CA should be a member of the
        // Cert Publishers group in Active Directory. Without this membership the CA
        // cannot publish issued certificates to the userCertificate attribute of the
        // recipient AD object; this breaks certificate lookup for smartcard logon and
        // S/MIME correspondent resolution.
        // ──────────────────────────────────────────────────────────────────
        try
        {
            var checkDnsName =
                baseDN.Split(',')
                      .Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(p => { string s = p.TrimStart(); return s.Substring(3, s.Length - 3); })
                      .FirstOrDefault()
                ?? "Active Directory";
            var enrollContainer = $"CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNC}";

            // Collect CA server names from the Enrollment Services container
            var caServerEntries = new List<(string caName, string dnsHost)>();
            // CAs come straight from Enrollment Services rather than LdapService. An entry without
            // dNSHostName is left out and never checked.
            using var caSearcher = new DirectorySearcher(new DirectoryEntry($"LDAP://{enrollContainer}"))
            {
                Filter      = "(objectClass=pKIEnrollmentService)",
                SearchScope = SearchScope.OneLevel,
            };
            caSearcher.PropertiesToLoad.AddRange(new[] { "cn", "dNSHostName" });
            using var caResults = caSearcher.FindAll();
            foreach (SearchResult sr in caResults)
            {
                var caCn = sr.Properties["cn"].Count > 0
                    ? sr.Properties["cn"][0]?.ToString() ?? "" : "";
                var dnsHost = sr.Properties["dNSHostName"].Count > 0
                    ? sr.Properties["dNSHostName"][0]?.ToString() ?? "" : "";
                if (!string.IsNullOrEmpty(dnsHost))
                    caServerEntries.Add((caCn, dnsHost));
            }

            // With no CA host collected, this section adds no finding at all.
            if (caServerEntries.Count > 0)
            {
                // Read the Cert Publishers group members from AD
                var certPublishersDn = $"CN=Cert Publishers,CN=Users,{baseDN}";
                var certPublisherHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Cert Publishers is expected at CN=Users under the domain root. If the bind or
                // property read throws, the section's catch drops the check entirely.
                using var cpEntry = new DirectoryEntry($"LDAP://{certPublishersDn}");
                var memberProp = cpEntry.Properties["member"];
                // Only direct members are read from the member attribute. A CA computer that
                // belongs through a nested group is not seen. Example:
                // "CN=CA01,OU=Servers,DC=corp,DC=example,DC=com" gives "CA01".
                for (int i = 0; i < memberProp.Count; i++)
                {
                    var memberDn = memberProp[i]?.ToString() ?? "";
                    // The first CN= component of each member DN, without a trailing $.
                    var cnVal = memberDn.Split(',')
                                        .FirstOrDefault(p => p.TrimStart().StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
                    var hostVal = (cnVal?.TrimStart()[3..] ?? "").TrimEnd('$');
                    certPublisherHosts.Add(hostVal);
                }

                // Check each CA against the membership
                var missingCa = new List<string>();
                foreach (var (caName, dnsHost) in caServerEntries)
                {
                    // Compares only the first DNS label. Example: "ca01.corp.example.com" gives
                    // "ca01", which matches "CA01" through the case-insensitive set.
                    var hostnameOnly = dnsHost.Split('.')[0]; // Host name without domain suffix
                    if (!certPublisherHosts.Contains(hostnameOnly))
                        missingCa.Add(caName);
                }

                // Any CA whose host label is missing from the group produces one Moderate finding
                // listing every such CA by its cn. Otherwise one Good finding is added with the CA
                // count.
                if (missingCa.Count > 0)
                {
                    list.Add(new PkiRiskFinding("AD CS / PKI", "Moderate",
                        checkDnsName, "Certificate Authority",
                        Lang.T("CA Computer Account in Cert Publishers"),
                        Lang.T("{0} Enterprise CA(s) whose computer account is not a member of the Cert Publishers group in Active Directory: {1}. Without this membership the CA cannot publish issued certificates to the userCertificate attribute of recipient AD objects, causing certificate lookup failures for smartcard logon and S/MIME.", missingCa.Count, string.Join(", ", missingCa)),
                        Lang.T("Add each CA computer account to the Cert Publishers group in Active Directory. In ADUC: Active Directory Users and Computers → Builtin → Cert Publishers → Add Member → select {CASERVER}$ computer account. Or via PowerShell: Add-ADGroupMember -Identity 'Cert Publishers' -Members (Get-ADComputer CASERVER). Reference: Microsoft ADCS installation guide, RFC 4523."), "LDAP / AD"));
                }
                else
                {
                    list.Add(new PkiRiskFinding("AD CS / PKI", "Good",
                        checkDnsName, "Certificate Authority",
                        Lang.T("CA Computer Account in Cert Publishers"),
                        Lang.T("All {0} Enterprise CA computer account(s) are members of the Cert Publishers group. Issued certificates can be published to recipient AD user objects to support smartcard logon and S/MIME.", caServerEntries.Count),
                        Source: "LDAP / AD"));
                }
            }
        }
        catch { }

        // Returns everything gathered. Sections that failed leave no entry, so an absent check
        // means it could not run, not that it passed.
        return list;
    }
}
