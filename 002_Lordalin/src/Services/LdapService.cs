using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using Lordalin.Models;

namespace Lordalin.Services
{
    /// <summary>
    /// LDAP/RootDSE facade that works in two modes:
    /// <list type="bullet">
    ///   <item><description><b>Native / current-domain</b> — <see cref="OverrideDomain"/> and
    ///         <see cref="OverrideCredential"/> are both null. All operations are bound to
    ///         the domain the process is running in.</description></item>
    ///   <item><description><b>Explicit cross-forest</b> — both properties are set by the caller
    ///         when templates are designed or published against a target forest.
    ///         All LDAP paths are redirected via <see cref="MakeEntry"/>.</description></item>
    /// </list>
    /// </summary>
    public static partial class LdapService
    {
        private const int _readMask = 131220;
        private const int _writeMask = 852003;

        private static HashSet<string>? _adEsCaHostsCache;

        private const int CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT = 0x00000001;
        private const int CT_FLAG_SUBJECT_ALT_REQUIRE_EMAIL = 0x04000000;
        private const int CT_FLAG_SUBJECT_ALT_REQUIRE_DNS = 0x08000000;
        private const int CT_FLAG_SUBJECT_ALT_REQUIRE_UPN = 0x02000000;
        private const int CT_FLAG_SUBJECT_REQUIRE_COMMON_NAME = 0x40000000;
        private const int CT_FLAG_SUBJECT_REQUIRE_DIRECTORY_PATH = unchecked((int)0x80000000);
        private const int CT_FLAG_PEND_ALL_REQUESTS = 0x00000002;
        private const int CT_FLAG_PUBLISH_TO_DS = 0x00000008;
        private const int CT_FLAG_REMOVE_INVALID_CERTIFICATE_FROM_PERSONAL_STORE = 0x00000400;
        private const int CT_FLAG_AUTO_ENROLLMENT = 0x00000020;
        private const int CT_FLAG_EXPORTABLE_KEY = 0x00000010;
        private const int CT_FLAG_REQUIRE_PRIVATE_KEY_ARCHIVAL = 0x00000001;

        // ── Cross-forest override ──────────────────────────────────────────────

        /// <summary>
        /// Domain to target for LDAP operations. Null = current domain (native mode).
        /// Accepts FQDN ("target.example") or NetBIOS ("TARGET").
        /// Set before any <c>LoadTemplateFromAD.Execute</c> call and clear after.
        /// </summary>
        public static string? OverrideDomain { get; set; }

        /// <summary>
        /// Credentials to authenticate LDAP bind. Null = Windows Authentication (current user).
        /// </summary>
        public static System.Net.NetworkCredential? OverrideCredential { get; set; }

        /// <summary>
        /// Creates a <see cref="DirectoryEntry"/> for <paramref name="path"/>.
        /// When <see cref="OverrideCredential"/> is set, injects the server name from
        /// <see cref="OverrideDomain"/> as the <c>LDAP://</c> connection host, passes
        /// credentials, and uses <see cref="AuthenticationTypes.Secure"/> so LDAP signing
        /// and channel binding are satisfied against strict target DCs.
        /// Without credentials the path is used unchanged.
        /// </summary>
        private static DirectoryEntry MakeEntry(string path)
        {
            // In native mode the entry binds as the current Windows identity. The override domain
            // is ignored unless a credential is also set.
            if (OverrideCredential is null)
                return new DirectoryEntry(path);
            // Credentials and the host rewrite always go together. Changing OverrideDomain alone
            // has no effect on paths built here.
            return new DirectoryEntry(InjectDomain(path),
                OverrideCredential.UserName,
                OverrideCredential.Password,
                AuthenticationTypes.Secure);
        }

        /// <summary>
        /// Rewrites the host portion of an <c>LDAP://</c> URL to target
        /// <see cref="OverrideDomain"/>.
        /// <list type="bullet">
        ///   <item><description><c>LDAP://RootDSE</c> → <c>LDAP://target.example/RootDSE</c></description></item>
        ///   <item><description><c>LDAP://DC=x,...</c> → <c>LDAP://target.example/DC=x,...</c></description></item>
        ///   <item><description><c>LDAP://CN=x,...</c> → <c>LDAP://target.example/CN=x,...</c></description></item>
        /// </list>
        /// </summary>
        private static string InjectDomain(string path)
        {
            // With no override domain the path goes through unchanged, even when credentials are
            // set. The bind then uses those credentials against the default server.
            if (string.IsNullOrEmpty(OverrideDomain)) return path;
            const string prefix = "LDAP://";
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return path;

            var remainder = path[prefix.Length..];
            bool looksLikeLdapPath =
                remainder.Equals("RootDSE", StringComparison.OrdinalIgnoreCase)
                || remainder.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
                || remainder.StartsWith("DC=", StringComparison.OrdinalIgnoreCase);

            return looksLikeLdapPath ? $"{prefix}{OverrideDomain}/{remainder}" : path;
        }

        /// <summary>
        /// Creates a <see cref="DirectoryEntry"/> bound to <paramref name="forestRootDns"/>.
        /// Without a user name the current Windows identity is used.
        /// </summary>
        private static DirectoryEntry MakeForeignForestEntry(string forestRootDns, string ldapSubpath,
                                                             string? user, string? password)
        {
            if (string.IsNullOrWhiteSpace(forestRootDns))
                throw new ArgumentException("Forest root DNS is required.", nameof(forestRootDns));
            var path = "LDAP://" + forestRootDns.Trim() + "/" + ldapSubpath;
            // An empty user name binds as the current identity, and the password is ignored.
            if (string.IsNullOrEmpty(user))
                return new DirectoryEntry(path);
            // A null password is sent as an empty string, so a supplied user name always binds
            // with Secure authentication.
            return new DirectoryEntry(path, user, password ?? "", AuthenticationTypes.Secure);
        }
  
        public static (bool ok, string diag) TestForeignForestConnection(string forestRootDns,
                                                                         string? user, string? password)
        {
            try
            {
                using var rootDse = MakeForeignForestEntry(forestRootDns, "RootDSE", user, password);
                var configNC = rootDse.Properties["configurationNamingContext"].Value?.ToString() ?? "";
                var defaultNC = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                // A bind can succeed against a server that returns no configuration naming
                // context. That case is reported as a failure rather than a success with empty
                // text.
                if (string.IsNullOrEmpty(configNC))
                    return (false, "Bind succeeded but configurationNamingContext was empty — wrong forest target?");
                return (true, $"Bound to {forestRootDns}. configNC={configNC}; defaultNC={defaultNC}");
            }
            catch (Exception ex)
            {
                // Every exception becomes a diagnostic string, so this method never throws to the
                // caller.
                return (false, $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int DsGetDcName(string ComputerName, string DomainName,
            nint DomainGuid, string SiteName, uint Flags, out nint pDcInfo);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(nint Buffer);

        private const uint DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010;
        private const uint DS_WRITABLE_REQUIRED = 0x00001000;
        private const uint DS_RETURN_DNS_NAME = 0x40000000;

        /// <summary>
        /// Unlike GetEnterpriseCAList, this returns an empty list rather than throwing on failure
        /// or when no CAs exist. It also leaves PublishedTemplates unfilled, even though
        /// certificateTemplates is requested.
        /// </summary>
        public static List<CaInfo> GetEnterpriseCAListForForest(string forestRootDns, string? user, string? password)
        {
            var sw = AppLogger.VerboseStart($"LdapService.GetEnterpriseCAListForForest [{forestRootDns}]");
            var results = new List<CaInfo>();
            try
            {
                using var rootDse = MakeForeignForestEntry(forestRootDns, "RootDSE", user, password);
                var configNC = rootDse.Properties["configurationNamingContext"].Value?.ToString()
                               ?? throw new Exception("Cannot read configurationNamingContext from foreign-forest RootDSE.");

                using var entry = MakeForeignForestEntry(forestRootDns,
                    $"CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNC}",
                    user, password);
                using var searcher = new DirectorySearcher(entry)
                {
                    Filter = "(objectClass=pKIEnrollmentService)",
                    SearchScope = SearchScope.OneLevel,
                    ServerTimeLimit = TimeSpan.FromSeconds(10)
                };
                searcher.PropertiesToLoad.AddRange(new[] { "cn", "dNSHostName", "certificateTemplates" });
                using var found = searcher.FindAll();
                foreach (SearchResult r in found)
                {
                    // Indexing [0] throws when an entry lacks cn or dnsHostName. The whole loop
                    // then stops and only the CAs added so far are returned.
                    var caName = r.Properties["cn"][0]?.ToString() ?? "";
                    var dns = r.Properties["dnsHostName"][0]?.ToString() ?? "";
                    // CAConfig has the form "host\CAName", for example "ca1.example\Example-CA".
                    // An empty host gives "\Example-CA".
                    results.Add(new CaInfo { CAName = caName, CAConfig = dns + "\\" + caName, ServerName = dns });
                }
            }
            catch (Exception ex)
            {
                AppLogger.Verbose($"GetEnterpriseCAListForForest [{forestRootDns}] failed: {ex.GetType().Name}: {ex.Message}");
            }
            // This is always logged as successful, even when the catch ran. Only the count shows
            // whether anything was found.
            AppLogger.VerboseEnd(sw, $"LdapService.GetEnterpriseCAListForForest [{forestRootDns}]", true, results.Count);
            return results;
        }

        /// <summary>
        /// Returns all Enterprise CAs registered in the configurationNamingContext.
        /// Reads CN=Enrollment Services,CN=Public Key Services,CN=Services.
        /// The <c>cn</c> of each pKIEnrollmentService is the CA name, used in
        /// config="dnsHostName\CAName".
        /// </summary>
        public static List<CaInfo> GetEnterpriseCAList()
        {
            var sw = AppLogger.VerboseStart("LdapService.GetEnterpriseCAList");
            using var rootDse = MakeEntry("LDAP://RootDSE");
            var configNC = rootDse.Properties["configurationNamingContext"].Value?.ToString()
                ?? throw new Exception("Cannot read configurationNamingContext from RootDSE.");

            // Pre-build certificateTemplates-CN → displayName map so callers never have to
            // round-trip to AD per CA.
            var templateCnToDisplayName = BuildTemplateCnMap(configNC);

            // Search for all pKIEnrollmentService objects (Enterprise CAs)
            using var entry = MakeEntry("LDAP://CN=Enrollment Services,CN=Public Key Services,CN=Services," + configNC);
            using var searcher = new DirectorySearcher(entry)
            {
                Filter = "(objectClass=pKIEnrollmentService)",
                SearchScope = SearchScope.OneLevel,
                ServerTimeLimit = TimeSpan.FromSeconds(10)
            };
            searcher.PropertiesToLoad.AddRange(new[] { "cn", "dNSHostName", "certificateTemplates" });

            using var results = searcher.FindAll();
            var list = new List<CaInfo>();
            foreach (SearchResult r in results)
            {
                var caName = r.Properties["cn"][0]?.ToString() ?? "";
                var dnsName = r.Properties["dnsHostName"][0]?.ToString() ?? "";
                var info = new CaInfo { CAName = caName, CAConfig = dnsName + "\\" + caName, ServerName = dnsName };
                if (r.Properties.Contains("certificateTemplates"))
                {
                    foreach (var t in r.Properties["certificateTemplates"])
                    {
                        var tCn = t?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(tCn))
                            info.PublishedTemplates.Add(templateCnToDisplayName.TryGetValue(tCn, out var dn) ? dn : tCn);
                    }
                }
                list.Add(info);
            }
            // An empty CA list is treated as an error, so callers never get an empty list from
            // this method. Failures of the directory calls above also propagate, because nothing
            // here catches them.
            if (list.Count == 0)
                throw new Exception("No Enterprise CAs found in Enrollment Services.");
            AppLogger.VerboseEnd(sw, "LdapService.GetEnterpriseCAList", true, list.Count);
            return list;
        }

        /// <summary>
        /// Reads every pKICertificateTemplate in the forest and builds a cn → displayName map.
        /// certificateTemplates on pKIEnrollmentService stores the template CN (short name),
        /// so without this map, PublishedTemplates would only ever contain short names.
        /// Returns an empty map on any failure; callers fall back gracefully.
        /// </summary>
        private static Dictionary<string, string> BuildTemplateCnMap(string configNC)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var entry = MakeEntry("LDAP://CN=Certificate Templates,CN=Public Key Services,CN=Services," + configNC);
                using var searcher = new DirectorySearcher(entry)
                {
                    Filter = "(objectClass=pKICertificateTemplate)",
                    SearchScope = SearchScope.OneLevel,
                    PageSize = 500,
                    ServerTimeLimit = TimeSpan.FromSeconds(10)
                };
                searcher.PropertiesToLoad.AddRange(new[] { "cn", "displayName" });
                using var results = searcher.FindAll();
                foreach (SearchResult r in results)
                {
                    var cn = r.Properties["cn"][0]?.ToString() ?? "";
                    // A template with no displayName falls back to its cn. A missing cn makes [0]
                    // throw, and the catch then drops the map built so far.
                    var displayName = r.Properties["displayName"][0]?.ToString() ?? cn;
                    if (!string.IsNullOrEmpty(cn)) map[cn] = displayName;
                }
            }
            catch { /* fall back to short names */ }
            return map;
        }

        /// <summary>
        /// Returns all certificate templates from LDAP:
        ///   (a) pKIEnrollmentService.certificateTemplates — authoritative "Published" source
        ///   (b) pKICertificateTemplate objects — all template metadata
        /// Results are sorted by DisplayName in C#.
        /// </summary>
        public static List<CertificateTemplate> GetTemplateList()
        {
            var sw = AppLogger.VerboseStart("LdapService.GetTemplateList");
            var list = new List<CertificateTemplate>();
            try
            {
                // ── RootDSE: get config NC ────────────────────────────────────────
                using var rootEntry = MakeEntry("LDAP://RootDSE");
                var configNC = rootEntry.Properties["configurationNamingContext"].Value?.ToString();
                // An unreadable configuration naming context returns an empty list instead of
                // throwing.
                if (string.IsNullOrEmpty(configNC)) return list;

                // ── Step A: collect published template CNs from CA entries ────────
                // pKIEnrollmentService has a certificateTemplates (multi-value) attribute
                // listing every template published to that CA — this is the Published set.
                var publishedLookup = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using var caEntry = MakeEntry("LDAP://CN=Enrollment Services,CN=Public Key Services,CN=Services," + configNC);
                    using var caSearcher = new DirectorySearcher(caEntry)
                    {
                        Filter = "(objectClass=pKIEnrollmentService)",
                        SearchScope = SearchScope.OneLevel,
                        ServerTimeLimit = TimeSpan.FromSeconds(10)
                    };
                    caSearcher.PropertiesToLoad.AddRange(new[] { "cn", "certificateTemplates" });
                    using var caResults = caSearcher.FindAll();
                    foreach (SearchResult caResult in caResults)
                    {
                        var caName = caResult.Properties["cn"][0]?.ToString() ?? "";
                        // CAs that publish no templates add nothing. Their absence simply means
                        // those templates are not marked as published.
                        if (!caResult.Properties.Contains("certificateTemplates")) continue;
                        foreach (var tObj in caResult.Properties["certificateTemplates"])
                        {
                            var tName = tObj?.ToString() ?? "";
                            if (string.IsNullOrEmpty(tName)) continue;
                            if (!publishedLookup.TryGetValue(tName, out var caList))
                            {
                                caList = new List<string>();
                                publishedLookup[tName] = caList;
                            }
                            caList.Add(caName);
                        }
                    }
                }
                catch { /* CA entry unavailable — publishedLookup stays empty */ }

                // ── Step B: read all template objects ─────────────────────────────
                var tmplPath = "CN=Certificate Templates,CN=Public Key Services,CN=Services," + configNC;
                using var tmplEntry = MakeEntry("LDAP://" + tmplPath);
                using var searcher = new DirectorySearcher(tmplEntry)
                {
                    Filter = "(objectClass=pKICertificateTemplate)",
                    SearchScope = SearchScope.OneLevel,
                    PageSize = 500,
                    ServerTimeLimit = TimeSpan.FromSeconds(15)
                };
                searcher.PropertiesToLoad.AddRange(new[]
                {
                    "cn","displayName","msPKI-Cert-Template-OID",
                    "msPKI-Template-Schema-Version","msPKI-Minimal-Key-Size",
                    "msPKI-Enrollment-Flag","msPKI-Private-Key-Flag",
                    "msPKI-Certificate-Name-Flag","msPKI-Supersede-Templates",
                    "msPKI-RA-Signature","msPKI-Hash-Algorithm",
                    "pKIExpirationPeriod","pKIOverlapPeriod",
                    "pKIExtendedKeyUsage","pKIKeyUsage","pKIDefaultCSPs",
                    "flags","revision","whenCreated","whenChanged","description"
                });
                using var results = searcher.FindAll();
                foreach (SearchResult r in results)
                {
                    var cn = r.Properties["cn"][0]?.ToString() ?? "";
                    // The keys are lower-case because SearchResult property names are matched
                    // case-insensitively. The lower-case names here reach the same attributes as
                    // the mixed-case names requested above.
                    var display = r.Properties["displayname"][0]?.ToString() ?? cn;
                    var oid = r.Properties["mspki-cert-template-oid"][0]?.ToString() ?? "";
                    var publishedOn = publishedLookup.TryGetValue(cn, out var cas)
                                      ? string.Join(", ", cas) : "";

                    var ct = new CertificateTemplate
                    {
                        DisplayName = display,
                        ShortName = cn,
                        OID = oid,
                        PublishedOn = publishedOn,
                        LdapPath = r.Path,
                        Description = Prop(r, "description"),
                        SchemaVersion = Int32Prop(r, "mspki-template-schema-version"),
                        MinimumKeySize = Int32Prop(r, "mspki-minimal-key-size"),
                        HashAlgorithm = Prop(r, "mspki-hash-algorithm"),
                        EnrollmentFlags = Int32Prop(r, "mspki-enrollment-flag"),
                        PrivateKeyFlags = Int32Prop(r, "mspki-private-key-flag"),
                        CertificateNameFlags = Int32Prop(r, "mspki-certificate-name-flag"),
                        GeneralFlags = Int32Prop(r, "flags"),
                        RASignatureCount = Int32Prop(r, "mspki-ra-signature"),
                        Revision = Int32Prop(r, "revision"),
                        WhenCreated = DateProp(r, "whencreated"),
                        WhenChanged = DateProp(r, "whenchanged"),
                        ValidityPeriod = ParseAdPeriod(r, "pkiexpirationperiod"),
                        RenewalOverlap = ParseAdPeriod(r, "pkioverlapperiod"),
                        KeyUsage = ParseKeyUsage(r),
                        ExtendedKeyUsages = MultiStringProp(r, "pkiextendedkeyusage"),
                        SupersededTemplates = MultiStringProp(r, "mspki-supersede-templates"),
                        DefaultCSPs = MultiStringProp(r, "pkidefaultcsps")
                    };
                    list.Add(ct);
                }
                // The sort is by display name, ignoring case, so that the order is stable for
                // display. Directory return order is not relied on.
                list.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                // Any failure here logs only the exception type, and the method returns whatever
                // templates were collected before the failure.
                AppLogger.Verbose($"  LdapService.GetTemplateList error [{ex.GetType().Name}]");
            }
            AppLogger.VerboseEnd(sw, "LdapService.GetTemplateList", list.Count > 0, list.Count);
            return list;
        }

        /// <summary>
        /// Returns a lookup of OID → DisplayName for all templates, and of name (cn) → DisplayName.
        /// </summary>
        public static Dictionary<string, string> GetTemplateOIDMap()
        {
            var sw = AppLogger.VerboseStart("LdapService.GetTemplateOIDMap");
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // RootDSE for config NC
                using var rootEntry = MakeEntry("LDAP://RootDSE");
                var configNC = rootEntry.Properties["configurationNamingContext"].Value?.ToString();
                if (string.IsNullOrEmpty(configNC)) return map;

                var tmplPath = "CN=Certificate Templates,CN=Public Key Services,CN=Services," + configNC;
                using var tmplEntry = MakeEntry("LDAP://" + tmplPath);
                using var searcher = new DirectorySearcher(tmplEntry)
                {
                    Filter = "(objectClass=pKICertificateTemplate)",
                    SearchScope = SearchScope.OneLevel,
                    PageSize = 500
                };
                searcher.PropertiesToLoad.AddRange(new[] { "cn", "displayName", "msPKI-Cert-Template-OID" });
                using var results = searcher.FindAll();
                foreach (SearchResult r in results)
                {
                    var oid = r.Properties["mspki-cert-template-oid"][0]?.ToString();
                    var disp = r.Properties["displayname"][0]?.ToString();
                    // Templates missing an OID or a display name are skipped. Where two templates
                    // share an OID, the one seen later wins.
                    if (!string.IsNullOrEmpty(oid) && !string.IsNullOrEmpty(disp))
                        map[oid] = disp;
                    // A version 1 template is stored on the CA by its name (cn), so the name
                    // maps to the display name too.
                    var cn = r.Properties["cn"][0]?.ToString();
                    if (!string.IsNullOrEmpty(cn) && !string.IsNullOrEmpty(disp))
                        map[cn] = disp;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Verbose($"  LdapService.GetTemplateOIDMap error [{ex.GetType().Name}]");
            }
            AppLogger.VerboseEnd(sw, "LdapService.GetTemplateOIDMap", map.Count > 0, map.Count);
            return map;
        }

        /// <summary>
        /// Looks up a user's mail attribute by sAMAccountName. Returns null if not found.
        /// </summary>
        public static string? GetUserEmail(string requesterName)
        {
            try
            {
                var sam = requesterName.Contains('\\') ? requesterName[(requesterName.IndexOf('\\') + 1)..] : requesterName;
                // The account name is escaped before it goes into the filter, so characters such
                // as '*' or ')' cannot change the query.
                string filter = $"(&(objectClass=user)(sAMAccountName={EscapeLdapFilter(sam)}))";

                DirectorySearcher searcher;
                // The cross-forest branch needs both a credential and a domain, which matches the
                // condition MakeEntry and InjectDomain use to redirect.
                if (OverrideCredential is not null && !string.IsNullOrEmpty(OverrideDomain))
                {
                    // Cross-forest: read the base DN from the target domain's RootDSE
                    // and search from there.
                    var rootEntry = MakeEntry("LDAP://RootDSE");
                    // MakeEntry redirects this RootDSE to OverrideDomain, so baseDn is the target
                    // domain's default naming context.
                    var baseDn = rootEntry.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                    searcher = new DirectorySearcher(MakeEntry($"LDAP://{OverrideDomain}/{baseDn}"))
                    { Filter = filter };
                }
                else
                {
                    // With no search root given, the searcher starts at the current domain's
                    // default naming context.
                    searcher = new DirectorySearcher { Filter = filter };
                }

                using (searcher)
                {
                    searcher.PropertiesToLoad.Add("mail");
                    // A missing user or a user with no mail both give null. So does any exception,
                    // through the catch below.
                    return searcher.FindOne()?.Properties["mail"]?[0]?.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Looks up a computer's dNSHostName by sAMAccountName. Returns null if not found.
        /// </summary>
        public static string? GetComputerDnsName(string samAccountName)
        {
            try
            {
                // This applies the same escaping and the same cross-forest rule as GetUserEmail.
                // Computer sAMAccountNames usually end in '$', and the caller must include it.
                string filter = $"(&(objectClass=computer)(sAMAccountName={EscapeLdapFilter(samAccountName)}))";

                DirectorySearcher searcher;
                if (OverrideCredential is not null && !string.IsNullOrEmpty(OverrideDomain))
                {
                    var rootEntry = MakeEntry("LDAP://RootDSE");
                    var baseDn = rootEntry.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                    searcher = new DirectorySearcher(MakeEntry($"LDAP://{OverrideDomain}/{baseDn}"))
                    { Filter = filter };
                }
                else
                {
                    searcher = new DirectorySearcher { Filter = filter };
                }

                using (searcher)
                {
                    searcher.PropertiesToLoad.Add("dNSHostName");
                    return searcher.FindOne()?.Properties["dNSHostName"]?[0]?.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the DNS domain name of the current (or overridden) domain from RootDSE.
        /// </summary>
        public static string GetDomainName()
        {
            try
            {
                using var rootEntry = MakeEntry("LDAP://RootDSE");
                // With an empty naming context, Join gives an empty string, not "Unknown Domain".
                // That text appears only when an exception is thrown.
                var nc = rootEntry.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                // Convert DC=contoso,DC=com → contoso.com
                return string.Join(".",
                    nc.Split(',', StringSplitOptions.RemoveEmptyEntries)
                      .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(p => p[3..]));
            }
            catch { return "Unknown Domain"; }
        }

        /// <summary>
        /// Adds the template to the CA's certificateTemplates multi-value attribute.
        /// Equivalent to running:
        ///   Add-CATemplate -Name &lt;shortName&gt; -CAName &lt;caName&gt;
        /// </summary>
        public static void PublishTemplateToCA(string caName, string templateShortName)
        {
            AppLogger.Verbose($"LdapService.PublishTemplateToCA: CA={caName} Template={templateShortName}");
            using var root = MakeEntry("LDAP://RootDSE");
            var configNC = root.Properties["configurationNamingContext"].Value?.ToString()
                        ?? throw new InvalidOperationException("Cannot read configurationNamingContext from RootDSE.");
            // caName is placed into the DN without escaping. A CA name containing ',' or '=' would
            // yield a different DN.
            var caPath = $"LDAP://CN={caName}," +
                         $"CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNC}";

            using var ca = MakeEntry(caPath);
            // The value comparison below is case-insensitive, so publishing the same template in
            // different case does not add a second value.
            var pv = ca.Properties["certificateTemplates"];

            // Skip if already published — idempotent against re-runs.
            foreach (object? existing in pv)
            {
                if (string.Equals(existing?.ToString(), templateShortName, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Verbose($"LdapService.PublishTemplateToCA: [{caName}] already has {templateShortName}; no-op");
                    return;
                }
            }
            // The add and commit happen only after the scan finds no match, so repeat calls write
            // nothing.
            pv.Add(templateShortName);
            // CommitChanges writes the whole change to the CA object. Directory errors such as
            // access denied propagate to the caller.
            ca.CommitChanges();
            AppLogger.Verbose($"LdapService.PublishTemplateToCA: committed {templateShortName} to {caName}");
        }

        /// <summary>
        /// Removes a specific certificate template from a CA's certificateTemplates attribute.
        /// Equivalent to: Remove-CATemplate -Name &lt;shortName&gt; -CAName &lt;caName&gt;.
        /// Silently no-ops if the template is not in the attribute.
        /// </summary>
        public static void UnpublishTemplateFromCA(string caName, string templateShortName)
        {
            AppLogger.Verbose($"LdapService.UnpublishTemplateFromCA: CA={caName} Template={templateShortName}");
            using var root = MakeEntry("LDAP://RootDSE");
            var configNC = root.Properties["configurationNamingContext"].Value?.ToString()
                        ?? throw new InvalidOperationException("Cannot read configurationNamingContext from RootDSE.");
            var caPath = $"LDAP://CN={caName}," +
                         $"CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNC}";

            using var ca = MakeEntry(caPath);
            var pv = ca.Properties["certificateTemplates"];

            // Locate the matching entry (case-insensitive match against current attribute contents)
            // and remove the actual value object that matched.
            object? toRemove = null;
            foreach (object? existing in pv)
            {
                if (string.Equals(existing?.ToString(), templateShortName, StringComparison.OrdinalIgnoreCase))
                {
                    // The value object that was actually stored is removed, not the caller's
                    // string, so a difference in letter case still matches.
                    toRemove = existing;
                    break;
                }
            }
            if (toRemove is null)
            {
                AppLogger.Verbose($"LdapService.UnpublishTemplateFromCA: [{caName}] did not list {templateShortName}; no-op");
                return;
            }

            // Only the first match is removed. If the attribute held duplicates differing only in
            // case, the others remain.
            pv.Remove(toRemove);
            ca.CommitChanges();
            AppLogger.Verbose($"LdapService.UnpublishTemplateFromCA: committed removal of {templateShortName} from {caName}");
        }

        // ── Private helpers ───────────────────────────────────────────

        private static int Int32Prop(SearchResult r, string name)
            => r.Properties.Contains(name) && r.Properties[name][0] is int i ? i : 0;

        private static string DateProp(SearchResult r, string name)
        {
            if (!r.Properties.Contains(name)) return "";
            try
            {
                var val = r.Properties[name][0];
                // DateTime values are shown as local time in the form "yyyy-MM-dd HH:mm", for
                // example "2024-03-01 14:05". Other types fall back to ToString.
                if (val is DateTime dt) return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                return val?.ToString() ?? "";
            }
            catch { return ""; }
        }

        private static List<string> MultiStringProp(SearchResult r, string name)
        {
            var list = new List<string>();
            if (!r.Properties.Contains(name)) return list;
            foreach (var v in r.Properties[name])
            {
                var s = v?.ToString();
                // Null and empty values are dropped, so the list only ever holds non-empty
                // strings.
                if (s is not null && s.Length > 0) list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// An OID with no friendly name is returned unchanged, so the result is never null.
        /// </summary>
        public static string EkuOidName(string oid)
            => _ekuNames.TryGetValue(oid, out var n) ? n : oid;


        // ── Domain Controller discovery ──────────────────────────────────────

        /// <summary>
        /// Returns all domain controllers in the current domain.
        /// Tries DirectoryContext first (works in native AD sessions), then falls
        /// back to a direct LDAP search against the computer objects with
        /// userAccountControl SERVER_TRUST_ACCOUNT (0x2000) set.
        /// Returns an empty list on failure.
        /// </summary>
        public static List<string> GetAllDomainControllers()
        {
            var list = new List<string>();

            // 1. DirectoryContext — works in a native interactive AD session
            try
            {
                // With override settings, the target domain is contacted using the supplied
                // credentials. Otherwise the process's own domain is used.
                var domain = (OverrideCredential is not null && !string.IsNullOrEmpty(OverrideDomain))
                    ? Domain.GetDomain(new DirectoryContext(
                        DirectoryContextType.Domain, OverrideDomain,
                        OverrideCredential.UserName, OverrideCredential.Password))
                    : Domain.GetCurrentDomain();
                using (domain)
                {
                    foreach (DomainController dc in domain.DomainControllers)
                        if (!string.IsNullOrWhiteSpace(dc.Name))
                            list.Add(dc.Name);
                }
            }
            catch { /* fall through to LDAP search */ }

            // The LDAP search runs only when the first method found nothing. Its results are never
            // merged with those of the first method.
            if (list.Count > 0) return list;

            // 2. Direct LDAP search for computer objects with DC attribute set
            try
            {
                using var root = MakeEntry("LDAP://RootDSE");
                var nc = root.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                using var dse = MakeEntry("LDAP://" + nc);
                using var searcher = new DirectorySearcher(dse)
                {
                    Filter = "(&(objectClass=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))",
                    PageSize = 200,
                    ServerTimeLimit = TimeSpan.FromSeconds(10)
                };
                searcher.PropertiesToLoad.Add("dNSHostName");
                using var results = searcher.FindAll();
                foreach (System.DirectoryServices.SearchResult r in results)
                {
                    // Indexing [0] throws for a DC object that has no dNSHostName. The catch then
                    // returns the names collected so far.
                    var dns = r.Properties["dNSHostName"]?[0]?.ToString();
                    if (!string.IsNullOrWhiteSpace(dns)) list.Add(dns);
                }
            }
            catch { }
            return list;
        }
    }
}
