/*
 * Looks up directory objects and reads their access and audit rules through
 * System.DirectoryServices, in a few groups of static helpers. The per-DC checks bind to each
 * domain controller by name and search there, so each result shows that one controller's copy. The
 * ACL helpers bind to one object by path, read its DACL or SACL and reduce the rules to flags or
 * principal names. The group and principal helpers search the default naming context and share
 * Prop to read one value per attribute. Most readers catch failures and return empty or false
 * results; AddGroupMember and RemoveGroupMember let exceptions reach the caller.
 */
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Lordalin.Models;

namespace Lordalin.Services;

public static partial class LdapService
{
    /// <summary>
    /// Returns one result per domain controller, sorted by DC name; a controller that fails gives a
    /// result with Error set instead of stopping the run.
    /// </summary>
    public static List<AdDcCheckResult> CheckComputerOnAllDCs(string computerName)
    {
        // Only the first label is kept, because the search matches cn, which holds the short name:
        // "ws01.example.local" becomes "ws01".
        var simpleName = computerName.Contains('.')
            ? computerName.Substring(0, computerName.IndexOf('.'))
            : computerName;

        var escaped = EscapeLdapFilter(simpleName);
        // The lambda runs on up to eight threads at once, so results go into a thread-safe bag;
        // the bag keeps no order, hence the sort at the end.
        var bag     = new System.Collections.Concurrent.ConcurrentBag<AdDcCheckResult>();

        System.Threading.Tasks.Parallel.ForEach(GetAllDomainControllers(),
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 8 },
            dc =>
            {
                var r = new AdDcCheckResult { DCName = dc };
                try
                {
                    // The naming context is read from this controller's own RootDSE so that the
                    // search below is bound to the same controller.
                    using var rootDse = MakeEntry($"LDAP://{dc}/RootDSE");
                    var baseNC = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                    using var searchRoot = MakeEntry($"LDAP://{dc}/{baseNC}");
                    using var searcher = new DirectorySearcher(searchRoot)
                    {
                        Filter    = $"(&(objectClass=computer)(cn={escaped}))",
                        SizeLimit = 1,
                    };
                    searcher.PropertiesToLoad.AddRange(["dNSHostName", "whenChanged"]);
                    var res = searcher.FindOne();
                    r.ObjectFound = res != null;
                    if (res != null)
                    {
                        var wc = res.Properties["whenChanged"]?[0];
                        // A DateTime value is written as "yyyy-MM-dd HH:mm:ss"; any other type
                        // falls back to ToString, and a missing value gives "".
                        r.WhenChanged = wc is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss") : wc?.ToString() ?? "";
                    }
                }
                catch (Exception ex) { r.Error = ex.Message; }
                bag.Add(r);
            });

        return bag.OrderBy(r => r.DCName).ToList();
    }

    /// <summary>
    /// Same per-DC fan-out as CheckComputerOnAllDCs, but it searches the certificate templates
    /// container under the configuration naming context. For a found template it also lists who may
    /// enroll.
    /// </summary>
    public static List<AdDcCheckResult> CheckTemplateOnAllDCs(string templateName)
    {
        var escaped = EscapeLdapFilter(templateName);
        var bag     = new System.Collections.Concurrent.ConcurrentBag<AdDcCheckResult>();

        System.Threading.Tasks.Parallel.ForEach(GetAllDomainControllers(),
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 8 },
            dc =>
            {
                var r = new AdDcCheckResult { DCName = dc };
                try
                {
                    using var rootDse = MakeEntry($"LDAP://{dc}/RootDSE");
                    var configNC = rootDse.Properties["configurationNamingContext"].Value?.ToString() ?? "";
                    using var ctRoot = MakeEntry(
                        $"LDAP://{dc}/CN=Certificate Templates," +
                        $"CN=Public Key Services,CN=Services,{configNC}");
                    using var searcher = new DirectorySearcher(ctRoot)
                    {
                        Filter    = $"(|(cn={escaped})(displayName={escaped}))",
                        SizeLimit = 1,
                    };
                    searcher.PropertiesToLoad.AddRange(["cn", "displayName", "whenChanged"]);
                    
                    var res = searcher.FindOne();
                    r.ObjectFound = res != null;
                    if (res != null)
                    {
                        // Get whenChanged timestamp
                        var wc = res.Properties["whenChanged"]?[0];
                        r.WhenChanged = wc is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss") : wc?.ToString() ?? "";
                        
                        // Also check enrollment rights for this template
                        using var entry = res.GetDirectoryEntry();
                        // This inner catch lets an ACL read failure leave ObjectFound and
                        // WhenChanged as they are, with EnrollPrincipals possibly empty.
                        try
                        {
                            var sec = entry.ObjectSecurity;
                            var rules = sec.GetAccessRules(true, true, typeof(NTAccount));
                            foreach (ActiveDirectoryAccessRule rule in rules)
                            {
                                if (rule.AccessControlType != AccessControlType.Allow) continue;
                                if (!rule.ActiveDirectoryRights.HasFlag(ActiveDirectoryRights.ExtendedRight)) continue;
                                // An extended-right rule with an empty ObjectType grants every
                                // extended right, so enroll is included.
                                bool allRights = rule.ObjectType == Guid.Empty;
                                if (rule.ObjectType == _enrollGuid || allRights)
                                    r.EnrollPrincipals.Add(rule.IdentityReference.Value);
                            }
                        }
                        catch { /* enrollment check optional */ }
                    }
                }
                catch (Exception ex) 
                { 
                    // Any failure in this outer block reports the template as not found on this
                    // controller, even if the search had already found it.
                    r.ObjectFound = false;
                    r.Error = ex.Message; 
                }
                bag.Add(r);
            });

        return bag.OrderBy(r => r.DCName).ToList();
    }

    /// <summary>
    /// Escapes special LDAP filter characters per RFC 4515.
    /// Prevents LDAP injection via crafted object names or queries.
    /// </summary>
    private static string EscapeLdapFilter(string value) =>
        value.Replace("\\", "\\5c").Replace("*", "\\2a")
             .Replace("(", "\\28").Replace(")", "\\29")
             .Replace("\0", "\\00");

    /// <summary>
    /// Returns one tuple per principal that has an Allow rule on the object, sorted by name without
    /// regard to case. If reading the ACL throws, the catch keeps whatever was collected up to that
    /// point, which may be nothing.
    /// </summary>
    public static List<(string Principal, bool FullControl, bool CanRead, bool CanModify, bool Enroll, bool AutoEnroll)>
        GetTemplateEnrollmentAcl(string ldapPath)
    {
        var enrollSet     = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var autoEnrollSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Track raw ADS_RIGHT_* int per principal
        var rightsMap     = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var entry = MakeEntry(ldapPath);
            // The masks are set before ObjectSecurity is read, because they decide which parts of
            // the descriptor are loaded.
            entry.Options.SecurityMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl;
            var sec = entry.ObjectSecurity;
            var rules = sec.GetAccessRules(true, true, typeof(NTAccount));

            foreach (ActiveDirectoryAccessRule rule in rules)
            {
                if (rule.AccessControlType != AccessControlType.Allow) continue;
                var principal = rule.IdentityReference.Value;
                rightsMap.TryGetValue(principal, out int existing);
                // A principal may have several Allow rules, so their rights are ORed into one
                // value: rules granting ReadProperty and WriteProperty give one entry with both
                // bits set.
                rightsMap[principal] = existing | (int)rule.ActiveDirectoryRights;

                if (rule.ActiveDirectoryRights.HasFlag(ActiveDirectoryRights.ExtendedRight))
                {
                    // An empty ObjectType stands for all extended rights, so such a rule counts
                    // for both enroll and autoenroll.
                    bool allRights = rule.ObjectType == Guid.Empty;
                    if (rule.ObjectType == _enrollGuid || allRights)
                        enrollSet.Add(principal);
                    if (rule.ObjectType == _autoEnrollGuid || allRights)
                        autoEnrollSet.Add(principal);
                }
            }
        }
        catch { }

        // The sorted set fixes the output order and merges names that differ only in case.
        var all = new SortedSet<string>(rightsMap.Keys, StringComparer.OrdinalIgnoreCase);
        all.UnionWith(enrollSet);
        all.UnionWith(autoEnrollSet);
        return all.Select(p =>
        {
            rightsMap.TryGetValue(p, out int r);
            // Full Control = GENERIC_ALL  OR  (ReadProperty + WriteProperty + ExtendedRight)
            bool fullControl = (r & unchecked((int)0x10000000)) != 0
                            || ((r & _readMask) == _readMask && (r & _writeMask) == _writeMask
                                && (r & (int)ActiveDirectoryRights.ExtendedRight) != 0);
            // CanRead and CanModify here test single bits of the combined rights value, using the
            // constants named on these lines.
            bool canRead   = (r & CT_FLAG_SUBJECT_REQUIRE_DIRECTORY_PATH) != 0; // GenericRead
            bool canModify = (r & CT_FLAG_SUBJECT_REQUIRE_COMMON_NAME) != 0;  // GenericWrite
            // The tuple's CanRead and CanModify fields take these wider values: true under full
            // control, under the single bit above, or when every bit of the read or write mask is
            // present.
            bool showRead   = fullControl || canRead   || (r & _readMask)  == _readMask;
            bool showModify = fullControl || canModify || (r & _writeMask) == _writeMask;
            return (p, fullControl, showRead, showModify, enrollSet.Contains(p), autoEnrollSet.Contains(p));
        }).ToList();
    }

    // ── OU LDAP helpers ──────────────────────────────────────────────────────

    /// <summary>Returns the Configuration NC DN from RootDSE.</summary>
    public static string GetConfigNC()
    {
        // A serverless RootDSE binds to whatever controller the platform picks; a missing value
        // throws rather than returning an empty name.
        using var rootDse = MakeEntry("LDAP://RootDSE");
        return rootDse.Properties["configurationNamingContext"].Value?.ToString()
            ?? throw new InvalidOperationException("Cannot read configurationNamingContext from RootDSE.");
    }

    // ── Object ACL / SACL LDAP helpers ──────────────────────────────────────

    public static string GetDefaultNC()
    {
        // Same as GetConfigNC but for the domain's default naming context, and it throws in the
        // same way.
        using var rootDse = MakeEntry("LDAP://RootDSE");
        return rootDse.Properties["defaultNamingContext"].Value?.ToString()
            ?? throw new InvalidOperationException("Cannot read defaultNamingContext from RootDSE.");
    }

    /// <summary>
    /// Lists names of principals that hold explicit Allow rules with write-type rights, leaving out
    /// the well-known and listed principals; inherited rules are ignored. A principal with several
    /// matching rules appears once per rule, and any failure returns what was gathered so far.
    /// </summary>
    public static List<string> GetObjectDangerousWritePrincipals(string ldapPath)
    {
        var result = new List<string>();
        try
        {
            using var entry = MakeEntry(ldapPath);
            var sec = entry.ObjectSecurity;
            // Rules are read as SecurityIdentifier so the SID checks below work on raw SIDs,
            // whatever the name lookup does.
            var rules = sec.GetAccessRules(true, false, typeof(SecurityIdentifier));
            foreach (ActiveDirectoryAccessRule rule in rules)
            {
                if (rule.AccessControlType != AccessControlType.Allow) continue;
                if (((int)rule.ActiveDirectoryRights & 0x500C0020) == 0) continue;
                if (rule.IdentityReference is not SecurityIdentifier sid) continue;
                var sidStr = sid.Value;
                // These are the well-known SIDs for Local System, Builtin Administrators and
                // Enterprise Domain Controllers.
                if (sidStr is "S-1-5-18" or "S-1-5-32-544" or "S-1-5-9") continue;
                // Suffix matching catches domain-relative SIDs whose domain part varies, using the
                // values in _safeSidSuffixes.
                if (_safeSidSuffixes.Any(s => sidStr.EndsWith(s, StringComparison.Ordinal))) continue;
                string name;
                // A SID that cannot be translated is reported as its SID string, and that string
                // is then checked against _safePrincipalNames.
                try { name = sid.Translate(typeof(NTAccount)).Value; } catch { name = sidStr; }
                if (!_safePrincipalNames.Contains(name))
                    result.Add(name);
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Returns true when the object has at least one explicit audit rule; any error, such as
    /// lacking the right to read the SACL, also returns false.
    /// </summary>
    public static bool GetObjectHasSaclAudit(string ldapPath)
    {
        try
        {
            using var entry = MakeEntry(ldapPath);
            // Reading the SACL needs this mask set first; without it the audit rules are not
            // loaded.
            entry.Options.SecurityMasks = SecurityMasks.Sacl;
            var sec = entry.ObjectSecurity;
            var rules = sec.GetAuditRules(true, false, typeof(SecurityIdentifier));
            return rules.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>Returns SACL presence and whether any rule targets Everyone with meaningful modify-write events.</summary>
    public static (bool HasSacl, bool HasEveryoneWriteAudit) GetObjectSaclAuditDetail(string ldapPath)
    {
        try
        {
            // Shares the SACL loading and error handling of GetObjectHasSaclAudit; a read failure
            // returns (false, false).
            using var entry = MakeEntry(ldapPath);
            entry.Options.SecurityMasks = SecurityMasks.Sacl;
            var sec = entry.ObjectSecurity;
            var rules = sec.GetAuditRules(true, false, typeof(SecurityIdentifier));
            if (rules.Count == 0) return (false, false);

            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            bool hasEveryoneWrite = false;
            foreach (ActiveDirectoryAuditRule rule in rules)
            {
                // Only rules for the World SID (Everyone) count here; rules for other principals
                // are left out of the second flag.
                if (rule.IdentityReference is SecurityIdentifier sid && sid.Equals(worldSid))
                {
                    // Check for flags (ReadControl | WriteProperty | Self | DeleteChild | CreateChild)
                    const int modifyWriteMask = 0x0002_002B;
                    // Both conditions must hold: a rule that audits only failures does not count,
                    // even if it has the right bits.
                    if (((int)rule.ActiveDirectoryRights & modifyWriteMask) != 0 &&
                        rule.AuditFlags.HasFlag(AuditFlags.Success))
                    { hasEveryoneWrite = true; break; }
                }
            }
            return (true, hasEveryoneWrite);
        }
        catch { return (false, false); }
    }

    /// <summary>Parses the pKIExpirationPeriod or pKIOverlapPeriod 8-byte FILETIME LE into a human-readable period.</summary>
    private static string ParseAdPeriod(SearchResult r, string name)
    {
        // The period is stored as a negative count of 100-ns ticks; the sign is flipped and the
        // largest unit that divides it evenly is chosen, in the order year, month, week, day,
        // hour. For 14 days, 1,209,600 seconds is not a whole number of years or 30-day months but
        // is 2 weeks, so the result is "2 week(s)". 360 days gives "12 month(s)", since it is not
        // a whole 365-day year.
        if (!r.Properties.Contains(name)) return "";
        try
        {
            var bytes = r.Properties[name][0] as byte[];
            // A missing value or one shorter than 8 bytes gives "", and a zero value gives "None".
            if (bytes is null || bytes.Length < 8) return "";
            long ticks = BitConverter.ToInt64(bytes, 0);
            if (ticks == 0) return "None";
            ticks = -ticks;
            long sec = ticks / 10_000_000L; // 100-ns ticks to seconds
            const long yr = 365L * 24 * 3600, mo = 30L * 24 * 3600, wk = 7L * 24 * 3600, dy = 24L * 3600, hr = 3600L;
            if (sec % yr == 0 && sec / yr > 0) return $"{sec / yr} year(s)";
            if (sec % mo == 0 && sec / mo > 0) return $"{sec / mo} month(s)";
            if (sec % wk == 0 && sec / wk > 0) return $"{sec / wk} week(s)";
            if (sec % dy == 0 && sec / dy > 0) return $"{sec / dy} day(s)";
            if (sec % hr == 0) return $"{sec / hr} hour(s)";
            return $"{sec} second(s)";
        }
        catch { return ""; }
    }

    /// <summary>Decodes pkiKeyUsage DER-encoded BIT STRING bytes into readable key usage names.</summary>
    private static string ParseKeyUsage(SearchResult r)
    {
        // Reads the bit flags from the first byte of the value, highest bit first, and adds
        // Decipher Only from the top bit of the second byte. When no flag is set, the first byte
        // is returned as two hex digits, for example "0x00".
        if (!r.Properties.Contains("pkikeyusage")) return "";
        try
        {
            var bytes = r.Properties["pkikeyusage"][0] as byte[];
            if (bytes is null || bytes.Length == 0) return "";
            int flags = bytes[0]; // first octet of the DER bit string value = bit flags
            var names = new List<string>();
            if ((flags & 0x80) != 0)         names.Add("Digital Signature");
            if ((flags & 0x40) != 0)         names.Add("Non Repudiation");
            if ((flags & CT_FLAG_AUTO_ENROLLMENT) != 0)         names.Add("Key Encipherment");
            if ((flags & CT_FLAG_EXPORTABLE_KEY) != 0)         names.Add("Data Encipherment");
            if ((flags & 0x08) != 0)         names.Add("Key Agreement");
            if ((flags & 0x04) != 0)         names.Add("Key Cert Sign");
            if ((flags & 0x02) != 0)         names.Add("CRL Sign");
            if ((flags & 0x01) != 0)         names.Add("Encipher Only");
            if (bytes.Length > 1 && (bytes[1] & 0x80) != 0) names.Add("Decipher Only");
            return names.Count > 0 ? string.Join(", ", names) : $"0x{flags:X2}";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the groups placed directly in the given OU; the OneLevel scope leaves out groups in
    /// child OUs. At most 500 are returned, and any error gives an empty list.
    /// </summary>
    public static List<(string Name, string Description, string Dn)> FindGroupsByOu(string ouDn)
    {
        var results = new List<(string, string, string)>();
        try
        {
            using var ouEntry = MakeEntry($"LDAP://{ouDn}");
            using var searcher = new DirectorySearcher(ouEntry)
            {
                Filter      = "(objectClass=group)",
                SizeLimit   = 500,
                SearchScope = SearchScope.OneLevel,
            };
            searcher.PropertiesToLoad.AddRange(["sAMAccountName", "cn", "description", "distinguishedName"]);

            using var results2 = searcher.FindAll();
            foreach (SearchResult r in results2)
            {
                // When sAMAccountName is empty, cn is used as the name; entries with no name or no
                // DN are skipped.
                string name = Prop(r, "sAMAccountName") is { Length: > 0 } s ? s : Prop(r, "cn");
                string dn   = Prop(r, "distinguishedName");
                string desc = Prop(r, "description");
                if (name.Length > 0 && dn.Length > 0)
                    results.Add((name, desc, dn));
            }
        }
        catch { /* empty on error */ }
        return results;
    }

    /// <summary>
    /// Searches the whole default naming context (the default scope is subtree) for groups whose cn
    /// matches the filter as given, at most 500 of them. Errors give an empty list.
    /// </summary>
    public static List<(string Name, string Description, string Dn)> FindGroupsByNameFilter(string nameFilter)
    {
        var results = new List<(string, string, string)>();
        try
        {
            using var rootDse = MakeEntry("LDAP://RootDSE");
            var baseNC = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? "";
            using var baseEntry = MakeEntry($"LDAP://{baseNC}");
            using var searcher = new DirectorySearcher(baseEntry)
            {
                Filter    = $"(&(objectClass=group)(cn={nameFilter}))",  // nameFilter intentionally contains sub-escaped LDAP wildcards
                SizeLimit = 500,
            };
            searcher.PropertiesToLoad.AddRange(["sAMAccountName", "cn", "description", "distinguishedName"]);

            using var results2 = searcher.FindAll();
            foreach (SearchResult r in results2)
            {
                string name = Prop(r, "sAMAccountName") is { Length: > 0 } s ? s : Prop(r, "cn");
                string dn   = Prop(r, "distinguishedName");
                string desc = Prop(r, "description");
                if (name.Length > 0 && dn.Length > 0)
                    results.Add((name, desc, dn));
            }
        }
        catch { /* empty on error */ }
        return results;
    }

    /// <summary>
    /// Finds objects whose memberOf names this group, so only direct members show up, from the
    /// default naming context and at most 2000 of them. The DN is escaped because it goes inside
    /// the filter.
    /// </summary>
    public static List<(string DisplayName, string SamAccountName, string ObjectType, string Dn)> GetGroupMembers(string groupDn)
    {
        var results = new List<(string DisplayName, string SamAccountName, string ObjectType, string Dn)>();
        try
        {
            using var rootDse = MakeEntry("LDAP://RootDSE");
            var baseNC = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? "";
            using var baseEntry = MakeEntry($"LDAP://{baseNC}");
            using var searcher  = new DirectorySearcher(baseEntry)
            {
                Filter    = $"(memberOf={EscapeLdapFilter(groupDn)})",
                SizeLimit = 2000,
            };
            searcher.PropertiesToLoad.AddRange(["displayName", "cn", "sAMAccountName", "objectClass", "distinguishedName"]);

            using var res = searcher.FindAll();
            foreach (SearchResult r in res)
            {
                string display   = Prop(r, "displayName") is { Length: > 0 } s ? s : Prop(r, "cn");
                string sam       = Prop(r, "sAMAccountName");
                string dn        = Prop(r, "distinguishedName");
                // objectClass is multi-valued: [user, person, organizationalPerson] or [computer]
                var    classes   = r.Properties["objectClass"]
                                    .Cast<string>()
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Computer is tested before user, so an object whose classes include both is
                // labelled Computer.
                string type      = classes.Contains("computer") ? "Computer"
                                 : classes.Contains("user")     ? "User"
                                 : classes.Contains("group")    ? "Group"
                                 : "Other";
                results.Add((display, sam, type, dn));
            }
        }
        catch { /* empty on error */ }
        // Sorting by the type text gives Computer, Group, Other, User, then by display name within
        // each type.
        return results.OrderBy(m => m.ObjectType).ThenBy(m => m.DisplayName).ToList();
    }

    /// <summary>
    /// Returns the first value as text, or "" when the attribute is absent or its first value is
    /// null.
    /// </summary>
    private static string Prop(SearchResult r, string attr) =>
        r.Properties[attr].Count > 0 ? r.Properties[attr][0]?.ToString() ?? "" : "";

    /// <summary>
    /// Adds the DN to the group's member attribute and writes it at once; no catch here, so a
    /// failed bind or commit throws to the caller.
    /// </summary>
    public static void AddGroupMember(string groupDn, string memberDn)
    {
        using var entry = MakeEntry($"LDAP://{groupDn}");
        entry.Properties["member"].Add(memberDn);
        entry.CommitChanges();
    }

    public static void RemoveGroupMember(string groupDn, string memberDn)
    {
        // The second log line only appears after CommitChanges returns, so a missing second line
        // means the removal threw.
        AppLogger.Verbose($"LdapService.RemoveGroupMember: Group={groupDn} Member={memberDn}");
        using var entry = MakeEntry($"LDAP://{groupDn}");
        entry.Properties["member"].Remove(memberDn);
        entry.CommitChanges();
        AppLogger.Verbose($"LdapService.RemoveGroupMember: committed removal of {memberDn} from {groupDn}");
    }

    /// <summary>
    /// Search for any directory principal (user, group, computer, etc.) by sAMAccountName, displayName or cn.
    /// Returns (DisplayName, SamAccountName, ObjectType, DN) tuples.
    /// </summary>
    public static List<(string DisplayName, string SamAccountName, string ObjectType, string Dn)> SearchForPrincipal(string query)
    {
        var results = new List<(string DisplayName, string SamAccountName, string ObjectType, string Dn)>();
        // A null or blank query returns an empty list without contacting the directory.
        if (string.IsNullOrWhiteSpace(query))
            return results;

        // Build filter: allow partial match with wildcard
        var baseQuery = EscapeLdapFilter(query.Trim().TrimEnd('*'));
        baseQuery = $"{baseQuery}*";
        var filter = $"(|(sAMAccountName={baseQuery})(displayName={baseQuery})(cn={baseQuery}))";

        try
        {
            using var rootDse = MakeEntry("LDAP://RootDSE");
            var defaultNC = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? "";
            using var baseEntry = MakeEntry($"LDAP://{defaultNC}");
            // At most 50 matches come back; results are typed and sorted the same way as in
            // GetGroupMembers.
            using var searcher = new DirectorySearcher(baseEntry)
            {
                Filter    = filter,
                SizeLimit = 50,
            };
            searcher.PropertiesToLoad.AddRange(["displayName", "cn", "sAMAccountName", "objectClass", "distinguishedName"]);

            using var res = searcher.FindAll();
            foreach (SearchResult r in res)
            {
                string display   = Prop(r, "displayName") is { Length: > 0 } s ? s : Prop(r, "cn");
                string sam       = Prop(r, "sAMAccountName");
                string dn        = Prop(r, "distinguishedName");
                var    classes   = r.Properties["objectClass"]
                                    .Cast<string>()
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                string type      = classes.Contains("computer") ? "Computer"
                                 : classes.Contains("user")     ? "User"
                                 : classes.Contains("group")    ? "Group"
                                 : "Other";
                results.Add((display, sam, type, dn));
            }
        }
        catch { /* empty on error */ }
        return results.OrderBy(m => m.ObjectType).ThenBy(m => m.DisplayName).ToList();
    }
}
