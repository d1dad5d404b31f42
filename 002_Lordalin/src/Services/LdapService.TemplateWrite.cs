/*
 * Reads, compares and writes Active Directory certificate template objects, together with their
 * enrollment ACLs and template OIDs. GetTemplateRaw loads one template's attributes and filtered
 * ACL, and TemplateMatchesModel compares that result with a map built from a TemplateModel by
 * BuildAttributeMapFromModel. WriteTemplateAttributes and SetTemplateEnrollmentAcl push changes
 * back through DirectoryEntry, and each commits only at its end. The OID helpers look in the
 * forest's CN=OID container to derive and register new template OIDs. All paths are built from the
 * configuration naming context that GetConfigNC returns.
 */
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Lordalin.Models;

namespace Lordalin.Services;

public static partial class LdapService
{
    /// <summary>
    /// Read one pKICertificateTemplate object at an absolute LDAP path and project every attribute
    /// Lordalin manages into a <see cref="TemplateRaw"/>. No interpretation happens here.
    /// <paramref name="publishedOn"/> is display context the caller already has from CA discovery.
    /// </summary>
    public static TemplateRaw GetTemplateRaw(string ldapPath, string publishedOn = "")
    {
        // A blank path is rejected here, before any directory object is opened.
        if (string.IsNullOrWhiteSpace(ldapPath)) throw new ArgumentException("ldapPath is required.", nameof(ldapPath));

        using var root = MakeEntry(ldapPath);
        // Base scope with a class filter reads only the object at the path itself, and only if it
        // is a certificate template. Any other object yields no result.
        using var searcher = new DirectorySearcher(root)
        {
            Filter = "(objectClass=pKICertificateTemplate)",
            SearchScope = SearchScope.Base
        };
        // Only the listed attributes are loaded. Any attribute read below that is missing from the
        // list comes back empty.
        searcher.PropertiesToLoad.AddRange(_templateRawAttrs);

        // A missing object, or a non-template object, throws here instead of returning an empty
        // TemplateRaw.
        var sr = searcher.FindOne()
            ?? throw new InvalidOperationException($"Template object not found at {ldapPath}.");

        // Takes the first value of a binary attribute. It returns null when the attribute is
        // absent, empty, or not a byte array.
        byte[]? Bytes(string name)
            => sr.Properties.Contains(name) && sr.Properties[name].Count > 0 ? sr.Properties[name][0] as byte[] : null;

        // Result property names are read in lower case, because the search result returns them
        // that way.
        var raw = new TemplateRaw
        {
            LdapPath = ldapPath,
            DistinguishedName = Prop(sr, "distinguishedname"),
            Cn = Prop(sr, "cn"),
            Oid = Prop(sr, "mspki-cert-template-oid"),
            PublishedOn = publishedOn ?? "",
            DisplayName = Prop(sr, "displayname"),
            Description = Prop(sr, "description"),
            SchemaVersion = Int32Prop(sr, "mspki-template-schema-version"),
            MinorRevision = Int32Prop(sr, "mspki-template-minor-revision"),
            Revision = Int32Prop(sr, "revision"),
            MinimumKeySize = Int32Prop(sr, "mspki-minimal-key-size"),
            HashAlgorithm = Prop(sr, "mspki-hash-algorithm"),
            EnrollmentFlags = Int32Prop(sr, "mspki-enrollment-flag"),
            PrivateKeyFlags = Int32Prop(sr, "mspki-private-key-flag"),
            CertificateNameFlags = Int32Prop(sr, "mspki-certificate-name-flag"),
            GeneralFlags = Int32Prop(sr, "flags"),
            RaSignature = Int32Prop(sr, "mspki-ra-signature"),
            MaxIssuingDepth = Int32Prop(sr, "pkimaxissuingdepth"),
            ExpirationPeriod = Bytes("pkiexpirationperiod"),
            OverlapPeriod = Bytes("pkioverlapperiod"),
            KeyUsageBytes = Bytes("pkikeyusage"),
            ExtendedKeyUsage = MultiStringProp(sr, "pkiextendedkeyusage"),
            SupersededTemplates = MultiStringProp(sr, "mspki-supersede-templates"),
            DefaultCSPs = MultiStringProp(sr, "pkidefaultcsps"),
            CriticalExtensions = MultiStringProp(sr, "pkicriticalextensions"),
            CertificatePolicy = MultiStringProp(sr, "mspki-certificate-policy"),
            ApplicationPolicy = MultiStringProp(sr, "mspki-certificate-application-policy"),
            RaApplicationPolicies = MultiStringProp(sr, "mspki-ra-application-policies"),
            RaPolicies = MultiStringProp(sr, "mspki-ra-policies")
        };

        // A failed ACL read is logged and swallowed, so the caller still gets the attributes. Acl
        // is then left as TemplateRaw initialises it.
        try
        {
            var aclTuples = GetTemplateEnrollmentAcl(ldapPath);
            // Each ACL tuple becomes an AclEntry, and entries for the signed-in operator are
            // dropped. Comparisons and round-trips therefore never see the operator's own access.
            raw.Acl = aclTuples
                .Select(a => new AclEntry
                {
                    Principal = a.Principal, FullControl = a.FullControl, Read = a.CanRead,
                    Write = a.CanModify, Enroll = a.Enroll, AutoEnroll = a.AutoEnroll
                })
                .Where(a => !IsCurrentOperator(a.Principal)) // session's own synthetic ACE is not template config
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Verbose($"GetTemplateRaw: ACL read failed: {ex.Message}");
        }

        return raw;
    }

    /// <summary>True when a template with this CN exists in the forest's Certificate Templates container.</summary>
    public static bool TemplateExists(string cn)
    {
        // Blank or null names report false without touching the directory.
        if (string.IsNullOrWhiteSpace(cn)) return false;

        // The templates container sits under the configuration naming context. OneLevel scope
        // checks only its direct children.
        var templatesDn = "CN=Certificate Templates,CN=Public Key Services,CN=Services," + GetConfigNC();
        // The CN is trimmed and escaped before it goes into the filter, so special characters in
        // the name cannot change the filter.
        using var searcher = new DirectorySearcher(MakeEntry("LDAP://" + templatesDn))
        {
            Filter = "(cn=" + EscapeLdap(cn.Trim()) + ")",
            SearchScope = SearchScope.OneLevel
        };
        return searcher.FindOne() != null;
    }

    /// <summary>Compare the AD template against the model on the conformance keys and the enroll/autoenroll rights.</summary>
    public static bool TemplateMatchesModel(TemplateModel model, out string difference)
    {
        // A null model is rejected before the template is read.
        if (model == null) throw new ArgumentNullException(nameof(model));
        // Stays empty on success. On failure it names the first mismatch found.
        difference = "";

        // A template that does not exist makes GetTemplateRaw throw, so this method throws rather
        // than returning false.
        var raw = GetTemplateRaw("LDAP://CN=" + model.Name.Trim() + ",CN=Certificate Templates,CN=Public Key Services,CN=Services," + GetConfigNC(), "");
        // A stored schema version of 0 or less falls back to 4. The expected map then includes the
        // fields that schema versions 2 and 3 enable.
        int schemaVersion = raw.SchemaVersion > 0 ? raw.SchemaVersion : 4;
        // Both maps use the same attribute names, and the expected map is case-insensitive, so
        // lookups by conformance key line up.
        var expected = BuildAttributeMapFromModel(model, schemaVersion);
        var actual = raw.ToAttributeMap();

        // Only the conformance keys are compared, and other attributes may differ freely. The
        // first differing key stops the check.
        foreach (var key in _acmeConformanceKeys)
        {
            if (!AttrValuesEqual(expected.GetValueOrDefault(key), actual.GetValueOrDefault(key)))
            {
                difference = key + " differs";
                return false;
            }
        }

        // Group names are normalised the same way on both sides. So "DOMAIN\Servers$" in AD
        // matches "servers" in the model.
        var expectedEnroll = model.EnrollGroups
            .Select(NormalizePrincipalForCompare)
            .Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only ACEs that grant Enroll count here. Read or write grants without Enroll do not
        // affect the comparison.
        var actualEnroll = raw.Acl
            .Where(a => a.Enroll)
            .Select(a => NormalizePrincipalForCompare(a.Principal))
            .Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The sets must match exactly. An extra enrollee in AD is a difference, just like a
        // missing one.
        if (!expectedEnroll.SetEquals(actualEnroll))
        {
            difference = "enroll rights differ";
            return false;
        }

        // Any autoenroll grant fails the match, even one for a group listed in the model.
        if (raw.Acl.Any(a => a.AutoEnroll))
        {
            difference = "autoenroll is set";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Strips the domain prefix, a trailing "$" and the letter case. For example, " DOMAIN\Host$ "
    /// becomes "host".
    /// </summary>
    private static string NormalizePrincipalForCompare(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return "";
        var name = p.Trim();
        // Only the text after the first backslash is kept.
        if (name.Contains('\\')) name = name[(name.IndexOf('\\') + 1)..];
        if (name.EndsWith("$")) name = name[..^1];
        return name.ToLowerInvariant();
    }

    private static bool AttrValuesEqual(object? a, object? b)
    {
        // Treats empty strings, empty byte arrays and empty collections as equal to a missing
        // value. So a cleared attribute matches a null one.
        static bool IsEmpty(object v) => v switch
        {
            string s => string.IsNullOrEmpty(s),
            byte[] bytes => bytes.Length == 0,
            System.Collections.IEnumerable e => !e.Cast<object>().Any(),
            _ => false
        };

        // Two nulls are equal. When exactly one side is null, the other side must be empty to
        // match.
        if (a == null && b == null) return true;
        if (a == null) return IsEmpty(b!);
        if (b == null) return IsEmpty(a);

        if (a is int ia && b is int ib) return ia == ib;
        // Byte arrays are compared byte by byte, which is how binary values such as the encoded
        // periods are compared.
        if (a is byte[] ba && b is byte[] bb) return ba.AsSpan().SequenceEqual(bb);

        // Strings are excluded here, because a string would otherwise be enumerated as characters.
        if (a is System.Collections.IEnumerable ea && a is not string
            && b is System.Collections.IEnumerable eb && b is not string)
        {
            // Multi-valued attributes are compared as case-insensitive sets, so order and
            // duplicates are ignored. For example, ["A","b"] equals ["B","a","a"].
            var setA = ea.Cast<object>().Select(x => x?.ToString() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var setB = eb.Cast<object>().Select(x => x?.ToString() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            return setA.SetEquals(setB);
        }

        // Mixed types fall back to comparing their text. So the int 5 and the string "5" compare
        // equal.
        return string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>AD stores a period as a negative Int64 count of 100-ns intervals.</summary>
    public static byte[] EncodeAdPeriod(TimeSpan period)
        => BitConverter.GetBytes(-((long)Math.Round(period.TotalSeconds) * 10000000L));

    /// <summary>
    /// Reverses EncodeAdPeriod. For 86400 seconds, the encoded ticks are -864000000000, and -ticks
    /// / 10000000 gives back 86400 seconds (1 day).
    /// </summary>
    public static TimeSpan DecodeAdPeriod(byte[] bytes)
    {
        // Null input, or fewer than eight bytes, decodes as a zero period instead of throwing.
        if (bytes == null || bytes.Length < 8) return TimeSpan.Zero;
        long ticks = BitConverter.ToInt64(bytes, 0);
        if (ticks == 0L) return TimeSpan.Zero;
        // Integer division drops any fraction of a second.
        return TimeSpan.FromSeconds(-ticks / 10000000L);
    }

    /// <summary>Write the changed attributes one by one, then bump the template's minor revision.</summary>
    public static void WriteTemplateAttributes(string ldapPath, IDictionary<string, object?> changed)
    {
        // Validation happens first, and an empty change set then returns before the entry is
        // opened, with no revision bump.
        if (string.IsNullOrWhiteSpace(ldapPath)) throw new ArgumentException("ldapPath is required.", nameof(ldapPath));
        if (changed == null || changed.Count == 0) return;

        AppLogger.Verbose($"LdapService.WriteTemplateAttributes: applying {changed.Count} change(s) to {ldapPath}: {string.Join(", ", changed.Keys)}");

        using var entry = MakeEntry(ldapPath);
        // Each attribute is committed on its own, so a rejection names the exact attribute.
        // Attributes committed before a failure stay written.
        foreach (var kv in changed)
        {
            try
            {
                ApplyAttribute(entry, kv.Key, kv.Value);
                entry.CommitChanges();
            }
            catch (Exception ex)
            {
                AppLogger.Error($"LdapService.WriteTemplateAttributes: AD rejected attribute '{kv.Key}' on {ldapPath}: {AdErr(ex)}", null);
                // Stops at the first rejected attribute. Later attributes and the minor-revision
                // bump are then not applied.
                throw new InvalidOperationException($"AD rejected attribute '{kv.Key}': {AdErr(ex)}", ex);
            }
        }

        try
        {
            // A missing or non-integer revision counts as 0, so the first bump writes 1.
            int minor = entry.Properties["msPKI-Template-Minor-Revision"].Value is int current ? current : 0;
            entry.Properties["msPKI-Template-Minor-Revision"].Value = minor + 1;
            // The bump is committed separately, after all attribute writes have succeeded.
            entry.CommitChanges();
        }
        catch (Exception ex)
        {
            // A failed bump is only logged. The attribute changes already committed are kept, and
            // the caller sees success.
            AppLogger.Error("LdapService.WriteTemplateAttributes: minor-revision bump failed on " + ldapPath + ": " + AdErr(ex), null);
        }

        AppLogger.Verbose($"LdapService.WriteTemplateAttributes: committed {changed.Count} attr change(s) to {ldapPath}");
    }

    /// <summary>Set one attribute; null or empty values clear it.</summary>
    private static void ApplyAttribute(DirectoryEntry entry, string name, object? value)
    {
        // Changes go into the entry's property cache and persist only on the caller's
        // CommitChanges.
        var prop = entry.Properties[name];
        switch (value)
        {
            // Clearing is skipped when the attribute has no values, so no change is queued for an
            // empty attribute.
            case null:
                if (prop.Count > 0) prop.Clear();
                return;
            case int i:
                prop.Value = i;
                return;
            case byte[] bytes:
                if (bytes.Length == 0) { if (prop.Count > 0) prop.Clear(); }
                else prop.Value = bytes;
                return;
            case string s:
                if (string.IsNullOrEmpty(s)) { if (prop.Count > 0) prop.Clear(); }
                else prop.Value = s;
                return;
            // Blank entries are dropped before writing. A list that holds only blanks clears the
            // attribute.
            case IEnumerable<string> list:
                var values = list.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                if (values.Length == 0) { if (prop.Count > 0) prop.Clear(); }
                else prop.Value = values;
                return;
            // Any other type is written as given and left to the directory to accept or reject.
            default:
                prop.Value = value;
                return;
        }
    }

    /// <summary>Write the enrollment ACL of a template; without <paramref name="preserveExisting"/> all explicit allow rules are replaced.</summary>
    public static void SetTemplateEnrollmentAcl(string ldapPath, IEnumerable<AclEntry> entries, bool preserveExisting, bool protectFromInheritance = false)
    {
        if (string.IsNullOrWhiteSpace(ldapPath)) throw new ArgumentException("ldapPath is required.", nameof(ldapPath));

        // Blank principals and the signed-in operator are filtered out, so the operator is never
        // granted rights through this list.
        var wanted = entries
            .Where(e => !string.IsNullOrWhiteSpace(e.Principal) && !IsCurrentOperator(e.Principal))
            .ToList();

        using var entry = MakeEntry(ldapPath);
        // Owner, group and DACL are loaded and written, and the SACL is not touched.
        entry.Options.SecurityMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl;
        var security = entry.ObjectSecurity;

        // Turns off inheritance and discards inherited rules, so only explicit rules remain. A
        // failure here is logged and the write goes on.
        if (protectFromInheritance)
        {
            try { security.SetAccessRuleProtection(true, false); }
            catch (Exception ex)
            {
                AppLogger.Verbose("SetTemplateEnrollmentAcl: SetAccessRuleProtection failed on " + ldapPath + ": " + ex.Message);
            }
        }

        // Replace mode removes only explicit Allow rules. Deny rules and inherited rules stay in
        // place.
        if (!preserveExisting)
        {
            foreach (ActiveDirectoryAccessRule rule in security.GetAccessRules(true, false, typeof(NTAccount)))
            {
                if (rule.AccessControlType == AccessControlType.Allow)
                    security.RemoveAccessRuleSpecific(rule);
            }
        }

        // Rules for the current account, built as domain (or machine) plus user name, are always
        // purged. Failures, such as an account name that cannot be resolved, are ignored.
        try
        {
            var self = new NTAccount(Environment.UserDomainName ?? Environment.MachineName, Environment.UserName ?? "");
            security.PurgeAccessRules(self);
        }
        catch { }

        // Adds rules for each remaining principal in turn. The rules stay in memory until the
        // commit below.
        foreach (var ace in wanted)
        {
            var account = new NTAccount(ace.Principal);
            // Full control grants GenericAll and skips the separate read and write rules. Enroll
            // and autoenroll are still added as their own extended rights.
            if (ace.FullControl)
            {
                security.AddAccessRule(new ActiveDirectoryAccessRule(account, ActiveDirectoryRights.GenericAll, AccessControlType.Allow));
            }
            else
            {
                if (ace.Read)
                    security.AddAccessRule(new ActiveDirectoryAccessRule(account, (ActiveDirectoryRights)_readMask, AccessControlType.Allow));
                if (ace.Write)
                    security.AddAccessRule(new ActiveDirectoryAccessRule(account, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, AccessControlType.Allow));
            }
            // Enroll and autoenroll are extended rights, each tied to its own rights GUID.
            if (ace.Enroll)
                security.AddAccessRule(new ActiveDirectoryAccessRule(account, ActiveDirectoryRights.ExtendedRight, AccessControlType.Allow, _enrollGuid));
            if (ace.AutoEnroll)
                security.AddAccessRule(new ActiveDirectoryAccessRule(account, ActiveDirectoryRights.ExtendedRight, AccessControlType.Allow, _autoEnrollGuid));
        }

        try
        {
            // The whole ACL is written in this one commit. If it fails, nothing from this call is
            // applied, and the error is logged and rethrown.
            entry.CommitChanges();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"LdapService.SetTemplateEnrollmentAcl: commit failed on {ldapPath} (preserve={preserveExisting}): {AdErr(ex)}", null);
            throw;
        }

        AppLogger.Verbose($"LdapService.SetTemplateEnrollmentAcl: wrote {wanted.Count} principal ACE-set(s) to {ldapPath} (preserve={preserveExisting})");
    }

    /// <summary>True when the principal is the signed-in operator (bare name or DOMAIN\name).</summary>
    public static bool IsCurrentOperator(string principal)
    {
        // Null or blank principals, or an empty current user name, are never taken as the
        // operator.
        var p = principal?.Trim() ?? "";
        if (p.Length == 0) return false;
        var user = Environment.UserName ?? "";
        if (user.Length == 0) return false;
        return string.Equals(p, user, StringComparison.OrdinalIgnoreCase)
            || p.EndsWith("\\" + user, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Minimalist raw-attribute map from the form's TemplateModel (documented dialect bits).</summary>
    private static Dictionary<string, object?> BuildAttributeMapFromModel(TemplateModel m, int schemaVersion)
    {
        // Subject and SAN flags
        int nameFlags = 0;
        // A subject supplied in the request sets flag 1. Otherwise the subject is built from the
        // directory as either a full DN or a common name.
        if (m.Subject == TemplateModel.SubjectSource.SuppliedInRequest)
            nameFlags |= 1; // CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT
        else
            nameFlags |= m.SubjectFormat == TemplateModel.SubjectNameFormat.DistinguishedName
                ? CT_FLAG_SUBJECT_REQUIRE_DIRECTORY_PATH
                : CT_FLAG_SUBJECT_REQUIRE_COMMON_NAME;
        // SAN flags are added on top of the subject choice, in either case.
        if (m.SanIncludeUpn) nameFlags |= CT_FLAG_SUBJECT_ALT_REQUIRE_UPN;
        if (m.SanIncludeDns) nameFlags |= CT_FLAG_SUBJECT_ALT_REQUIRE_DNS;
        if (m.SanIncludeEmail) nameFlags |= CT_FLAG_SUBJECT_ALT_REQUIRE_EMAIL;

        // Enrollment flags : manager approval + auto-enroll + removal of invalid certificates
        int enrollFlags = 0;
        if (m.ManagerApprovalRequired) enrollFlags |= 2; // CT_FLAG_PEND_ALL_REQUESTS
        // Autoenrollment is switched on only when the model lists autoenroll groups.
        if (m.AutoenrollGroups.Count > 0) enrollFlags |= CT_FLAG_AUTO_ENROLLMENT;
        // With autoenroll groups and one of the listed EKU OIDs, certificates that are no longer
        // valid are also set to be removed from the personal store.
        if (m.AutoenrollGroups.Count > 0 && m.ExtendedKeyUsageOids.Any(o =>
                o == "1.3.6.1.5.5.7.3.2" || o == "1.3.6.1.5.5.7.3.1" || o == "1.3.6.1.4.1.311.54.1.2"))
            enrollFlags |= CT_FLAG_REMOVE_INVALID_CERTIFICATE_FROM_PERSONAL_STORE;

        // Private-key flags (key exportability + key archival)
        int privFlags = 0;
        if (m.PrivateKeyExportable) privFlags |= CT_FLAG_EXPORTABLE_KEY;
        if (m.ArchiveKey) privFlags |= 1; // CT_FLAG_REQUIRE_PRIVATE_KEY_ARCHIVAL

        // A compatibility value of 0 or less defaults to 6.
        int compat = m.CompatibilityVersion <= 0 ? 6 : m.CompatibilityVersion;
        // Only the low four bits of the compatibility value are kept in each byte. With compat 6
        // and archival only, privFlags is 0x06060001.
        privFlags = (privFlags & ~0x000F0000) | ((compat << 16) & 0x000F0000);    // CSP compatibility byte
        privFlags = (privFlags & ~0x0F000000) | ((compat << 24) & 0x0F000000);    // signing compatibility byte

        // Without a business purpose or change ticket, the description is null. ApplyAttribute
        // then clears it, and AttrValuesEqual treats it as equal to an empty value.
        string? desc = !string.IsNullOrWhiteSpace(m.BusinessPurpose) || !string.IsNullOrWhiteSpace(m.ChangeTicket)
            ? TemplateModel.ComposeDescription(m.BusinessPurpose, m.ChangeTicket, m.CpsStatus)
            : null;

        // The map is case-insensitive, so these mixed-case names also match the lower-case keys
        // that TemplateRaw produces.
        var map = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["displayName"] = string.IsNullOrWhiteSpace(m.DisplayName) ? m.Name : m.DisplayName,
            ["description"] = desc,
            ["msPKI-Minimal-Key-Size"] = m.KeySize,
            ["msPKI-Certificate-Name-Flag"] = nameFlags,
            ["msPKI-Enrollment-Flag"] = enrollFlags,
            ["msPKI-Private-Key-Flag"] = privFlags,
            ["msPKI-RA-Signature"] = m.AuthorizedSignatureCount,
            // AD validity is stored as a negative Int64 (relative offset).
            ["pKIExpirationPeriod"] = EncodeAdPeriod(m.Validity),
            ["pKIOverlapPeriod"] = EncodeAdPeriod(m.RenewalPeriod),
            ["pKIExtendedKeyUsage"] = new List<string>(m.ExtendedKeyUsageOids),
            ["pKIDefaultCSPs"] = new List<string> { "1," + m.Provider },
            ["pKIKeyUsage"] = new byte[] { 0xA0 }
        };

        // Schema version 3 and later pack extra crypto settings into one string of
        // name`type`value` triples.
        if (schemaVersion >= 3)
        {
            var crypto = new StringBuilder();
            void Triple(string name, string type, string val) => crypto.Append(name).Append('`').Append(type).Append('`').Append(val).Append('`');
            // Only key storage providers get an asymmetric algorithm entry. For ECDSA the curve
            // follows KeySize: 521 and up gives P521, 384 to 520 gives P384, and anything below
            // gives P256.
            if (ProviderIsCng(m.Provider))
            {   // CNG key: publish the asymmetric algorithm name
                var algoName = m.Algorithm == TemplateModel.KeyAlgorithm.Ecdsa
                    ? (m.KeySize >= 521 ? "ECDSA_P521" : m.KeySize >= 384 ? "ECDSA_P384" : "ECDSA_P256")
                    : "RSA";
                Triple("msPKI-Asymmetric-Algorithm", "PZPWSTR", algoName);
            }
            if (!string.IsNullOrWhiteSpace(m.HashAlgorithm)) Triple("msPKI-Hash-Algorithm", "PZPWSTR", m.HashAlgorithm);
            Triple("msPKI-Key-Usage", "DWORD", "16777215");
            if (crypto.Length > 0) map["msPKI-RA-Application-Policies"] = crypto.ToString();
        }

        // Schema version 2 and later copy the EKU list into the application policy attribute. An
        // empty EKU list leaves that attribute out of the map.
        if (schemaVersion >= 2 && m.ExtendedKeyUsageOids.Count > 0) // mirror EKU onto Application Policy
            map["msPKI-Certificate-Application-Policy"] = new List<string>(m.ExtendedKeyUsageOids);

        return map;
    }

    /// <summary>
    /// A provider counts as CNG when its name contains "Key Storage Provider", in any letter case.
    /// </summary>
    private static bool ProviderIsCng(string provider)
        => !string.IsNullOrEmpty(provider) && provider.IndexOf("Key Storage Provider", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Reconstruct an ACL from the enrollment/autoenroll checkboxes (back-end of the checkbox model).</summary>
    private static List<AclEntry> BuildAclFromModelGroups(TemplateModel m)
    {
        // Principals are merged case-insensitively, so a group named in both lists ends up as one
        // entry.
        var acl = new Dictionary<string, AclEntry>(StringComparer.OrdinalIgnoreCase);
        // Every new entry starts with Read, so each enrollee can also read the template.
        AclEntry Get(string p) => acl.TryGetValue(p, out var e) ? e : (acl[p] = new AclEntry { Principal = p, Read = true });
        foreach (var g in m.EnrollGroups.Where(g => !string.IsNullOrWhiteSpace(g))) Get(g).Enroll = true;
        // An autoenroll group always gets Enroll as well.
        foreach (var g in m.AutoenrollGroups.Where(g => !string.IsNullOrWhiteSpace(g))) { var e = Get(g); e.Enroll = true; e.AutoEnroll = true; }
        return acl.Values.ToList();
    }

    /// <summary>Derive a new template OID under the forest base OID and register it under CN=OID;
    /// registration failure is logged and the raw OID is still returned.</summary>
    private static string GenerateAndRegisterTemplateOid(string configNC, string displayName, string cn)
    {
        // A sample OID supplies the forest's base arcs. Template OIDs are tried first, and then
        // the objects registered under CN=OID.
        var existing = GetTemplateOids(configNC);
        var sample = existing.FirstOrDefault(o => o.StartsWith("1.3.6.1.4.1.311.21.8.", StringComparison.Ordinal))
                     ?? FirstEnterpriseOidValue(configNC);
        // With no sample available, the method throws, and no template OID is produced.
        if (string.IsNullOrEmpty(sample))
            throw new InvalidOperationException("Cannot determine the forest base OID (no existing template OID found). Create at least one template via certtmpl.msc first, or run on a management server.");

        // A sample with more than 13 arcs loses its last two to give the forest base. A 15-arc
        // sample keeps 13 arcs, and the new OID again has 15.
        var arcs = sample.Split('.');
        var forestBase = arcs.Length > 13
            ? string.Join('.', arcs.Take(arcs.Length - 2))
            : "1.3.6.1.4.1.311.21.8." + $"{(uint)_oidRng.Next()}.{(uint)_oidRng.Next()}";

        string oid;
        int attempts = 0;
        // Draws two random positive arcs, and retries on a collision with an existing template
        // OID, up to 64 times.
        do
        {
            oid = $"{forestBase}.{_oidRng.Next(1, int.MaxValue)}.{_oidRng.Next(1, int.MaxValue)}";
            if (!existing.Contains(oid)) break;
        } while (++attempts < 64);

        try
        {
            var oidContainer = "CN=OID,CN=Public Key Services,CN=Services," + configNC;
            using var container = MakeEntry("LDAP://" + oidContainer);
            // The CN of the registration object is the sample's arc count plus eight hex digits
            // taken from a random value.
            var objectName = $"{arcs.Length}.{(uint)_oidRng.Next():X8}";
            using var oidObject = container.Children.Add("CN=" + objectName, "msPKI-Enterprise-Oid");
            oidObject.Properties["msPKI-Cert-Template-OID"].Value = oid;
            oidObject.Properties["displayName"].Value = string.IsNullOrWhiteSpace(displayName) ? cn : displayName;
            oidObject.Properties["flags"].Value = 1;
            oidObject.CommitChanges();
        }
        catch (Exception ex)
        {
            // A failed registration is logged only. The generated OID is still returned and used
            // for the template.
            AppLogger.Error("GenerateAndRegisterTemplateOid: OID object registration failed (" + ex.Message + "); template create continues with raw OID.", null);
        }

        return oid;
    }

    /// <summary>First template-class OID registered under CN=OID, or null.</summary>
    private static string? FirstEnterpriseOidValue(string configNC)
    {
        // Any directory failure is swallowed and treated as no OID found.
        try
        {
            var oidContainer = "CN=OID,CN=Public Key Services,CN=Services," + configNC;
            using var container = MakeEntry("LDAP://" + oidContainer);
            using var searcher = new DirectorySearcher(container)
            {
                Filter = "(objectClass=msPKI-Enterprise-Oid)",
                SearchScope = SearchScope.OneLevel
            };
            searcher.PropertiesToLoad.Add("msPKI-Cert-Template-OID");
            foreach (SearchResult result in searcher.FindAll())
            {
                // Takes the first value of each result, and skips objects that have none.
                var oid = result.Properties.Contains("mspki-cert-template-oid") && result.Properties["mspki-cert-template-oid"].Count > 0
                    ? result.Properties["mspki-cert-template-oid"][0]?.ToString()
                    : null;
                // Returns the first OID with the template prefix, in whatever order the search
                // returns them.
                if (!string.IsNullOrEmpty(oid) && oid.StartsWith("1.3.6.1.4.1.311.21.8.", StringComparison.Ordinal))
                    return oid;
            }
        }
        catch { }

        return null;
    }

    /// <summary>True when an msPKI-Enterprise-Oid object with this OID exists under CN=OID.</summary>
    public static bool ApplicationPolicyOidExists(string oid)
    {
        // Blank input reports false without querying the directory.
        if (string.IsNullOrWhiteSpace(oid)) return false;

        var configNC = GetConfigNC();
        var oidContainer = "CN=OID,CN=Public Key Services,CN=Services," + configNC;
        using var container = MakeEntry("LDAP://" + oidContainer);
        // The OID is escaped inside the filter. A single result is enough to answer, so the search
        // stops after one.
        using var searcher = new DirectorySearcher(container)
        {
            Filter = "(&(objectClass=msPKI-Enterprise-Oid)(msPKI-Cert-Template-OID=" + EscapeLdap(oid) + "))",
            SearchScope = SearchScope.OneLevel,
            SizeLimit = 1
        };
        return searcher.FindOne() != null;
    }
}
