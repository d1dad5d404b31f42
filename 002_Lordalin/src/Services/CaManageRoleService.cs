using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Lordalin.Services;

/// <summary>
/// Detects whether the current user holds the Manage CA (CA_ACCESS_ADMIN)
/// role on a specific CA by reading its security descriptor via the
/// CertificateAuthority.Admin COM interface and evaluating the DACL.
/// Group-membership tokens are checked first as a fast path: a
/// Domain/Enterprise/Schema Admin is treated as holding Manage CA, so a
/// single token lookup short-circuits the DACL walk for those users.
/// Results are cached for 10 minutes per CA config.
/// </summary>
public static class CaManageRoleService
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    private readonly record struct CacheEntry(bool HasRole, string Reason, DateTime ExpiresUtc);

    private static readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);

    // CA_ACCESS_ADMIN (Manage CA) access rights bit in the CA security descriptor.
    private const uint CA_ACCESS_ADMIN = 0x00000001;

    /// <summary>
    /// Returns (hasRole, reason), cached per CA config. The evaluation checks
    /// (1) current token membership in Domain Admins / Enterprise Admins /
    /// Schema Admins; then (2) the DACL obtained via
    /// CertificateAuthority.Admin.GetCASecurity.
    /// </summary>
    public static (bool HasRole, string Reason) CheckManageCa(string caConfig)
    {
        if (string.IsNullOrWhiteSpace(caConfig))
            return (false, "No CA selected.");

        // An entry is used only while its expiry is later than now; expired entries stay in the
        // dictionary until overwritten or invalidated. Keys compare case-insensitively, so configs
        // differing only in case share one entry.
        if (_cache.TryGetValue(caConfig, out var hit) && hit.ExpiresUtc > DateTime.UtcNow)
            return (hit.HasRole, hit.Reason);

        var result = ComputeManageCa(caConfig);
        // Failures are cached too, so a transient read error keeps being reported for up to ten
        // minutes unless Invalidate or InvalidateAll is called. Two concurrent misses may both
        // compute; the last write wins.
        _cache[caConfig] = new CacheEntry(result.HasRole, result.Reason, DateTime.UtcNow.Add(CacheTtl));
        return result;
    }

    public static void Invalidate(string caConfig)
    {
        _cache.TryRemove(caConfig, out _);
    }

    public static void InvalidateAll()
    {
        _cache.Clear();
    }

    private static (bool HasRole, string Reason) ComputeManageCa(string caConfig)
    {
        // Admin shortcut first — does not depend on DACL contents and
        // overrides any deny ACEs an admin group receives.
        try
        {
            using var token = WindowsIdentity.GetCurrent();
            if (token.Groups is not null)
            {
                var adminSids = new[]
                {
                    WellKnownSidType.AccountDomainAdminsSid,
                    WellKnownSidType.AccountEnterpriseAdminsSid,
                    WellKnownSidType.AccountSchemaAdminsSid
                };

                foreach (var grp in token.Groups)
                {
                    if (grp is not SecurityIdentifier sid)
                        continue;

                    foreach (var known in adminSids)
                    {
                        try
                        {
                            // The admin-group match returns before the DACL is read, so a deny ACE
                            // on the CA never applies to these groups.
                            if (sid.IsWellKnown(known))
                                return (true, $"Manage CA granted via {DescribeSid(sid)} (domain admin group).");
                        }
                        catch
                        {
                            // IsWellKnown can fail for SIDs from a foreign domain we cannot resolve. Treat as non-match.
                        }
                    }
                }
            }
        }
        catch
        {
            // Fall through to DACL check.
        }

        string sddl;
        try
        {
            sddl = GetCaSecuritySddl(caConfig);
        }
        catch (Exception ex)
        {
            return (false, $"Could not read CA security descriptor: {ex.Message}");
        }

        // An empty string here also covers a null result from GetCASecurity, which
        // GetCaSecuritySddl turns into an empty string.
        if (string.IsNullOrEmpty(sddl))
            return (false, "CA returned an empty security descriptor.");

        RawSecurityDescriptor raw;
        try
        {
            raw = new RawSecurityDescriptor(sddl);
        }
        catch (Exception ex)
        {
            return (false, $"Invalid CA security descriptor: {ex.Message}");
        }

        // A null DACL yields false rather than granting access.
        if (raw.DiscretionaryAcl is null)
            return (false, "CA has no DACL; access indeterminate.");

        using var identity = WindowsIdentity.GetCurrent();
        // The set holds the user SID plus every group SID in the token, so an ACE matches whether
        // it names the user directly or any group the user belongs to.
        var sids = new HashSet<SecurityIdentifier>();
        if (identity.User is not null)
            sids.Add(identity.User);
        if (identity.Groups is not null)
        {
            foreach (var grp in identity.Groups)
                if (grp is SecurityIdentifier s)
                    sids.Add(s);
        }

        // Pass 1: deny ACEs override allow ACEs.
        foreach (GenericAce genericAce in raw.DiscretionaryAcl)
        {
            // Only CommonAce entries are examined; object and compound ACEs are skipped.
            if (genericAce is not CommonAce ace) continue;
            if (ace.AceType != AceType.AccessDenied) continue;
            if (!sids.Contains(ace.SecurityIdentifier)) continue;
            // Only the admin bit matters; an ACE granting or denying other rights without it is
            // ignored.
            if ((ace.AccessMask & CA_ACCESS_ADMIN) == 0) continue;

            return (false, $"Deny ACE blocks Manage CA for {DescribeSid(ace.SecurityIdentifier)}.");
        }

        // Pass 2: any matching allow ACE for Manage CA wins.
        foreach (GenericAce genericAce in raw.DiscretionaryAcl)
        {
            if (genericAce is not CommonAce ace) continue;
            if (ace.AceType != AceType.AccessAllowed) continue;
            if (!sids.Contains(ace.SecurityIdentifier)) continue;
            if ((ace.AccessMask & CA_ACCESS_ADMIN) == 0) continue;

            string principal = identity.User is not null && ace.SecurityIdentifier == identity.User
                ? "directly as " + identity.Name
                : "via group " + DescribeSid(ace.SecurityIdentifier);

            return (true, $"Manage CA granted {principal}.");
        }

        // Reached when no allow ACE carries the admin bit, which includes an empty DACL.
        return (false, $"{identity.Name} does not have Manage CA on this CA.");
    }

    private static string GetCaSecuritySddl(string caConfig)
    {
        var admType = Lordalin.Stubs.Ca.ComStandIn.GetTypeFromProgID("CertificateAuthority.Admin")
                      ?? throw new InvalidOperationException("ProgID 'CertificateAuthority.Admin' is not registered (install the RSAT AD CS Tools).");

        dynamic admin = Activator.CreateInstance(admType)
                        ?? throw new InvalidOperationException("Could not create CertificateAuthority.Admin COM object.");

        try
        {
            // The result is converted with ToString and treated as SDDL text for
            // RawSecurityDescriptor.
            return admin.GetCASecurity(caConfig)?.ToString() ?? "";
        }
        finally
        {
            // The COM object is released even when GetCASecurity throws, so no reference to the CA
            // admin interface remains after the call.
            if (admin is not null && System.Runtime.InteropServices.Marshal.IsComObject((object)admin))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject((object)admin);
        }
    }

    private static string DescribeSid(SecurityIdentifier sid)
    {
        try
        {
            // Translation can fail for SIDs that cannot be resolved to an account; the raw SID
            // string is then used instead.
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch
        {
            return sid.Value;
        }
    }
}
