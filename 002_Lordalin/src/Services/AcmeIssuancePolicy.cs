using System.Net;
using System.Text.RegularExpressions;

namespace Lordalin.Services;

/// <summary>
/// Identifier authorization for ACME issuance: CSR SANs and order identifiers must resolve to
/// AD domains the appliance itself controls. Pure, host-independent rules (no COM) so they are
/// unit-testable.
/// </summary>
public static class AcmeIssuancePolicy
{
    /// <summary>Minimum requested certificate validity (days).</summary>
    public const int MinValidityDays = 1;
    /// <summary>Maximum requested certificate validity (days). Capped below one year because the
    /// Enterprise PKI policy duration counts 365 days as one year — a one-year request is denied.</summary>
    public const int MaxValidityDays = 364;
    /// <summary>Default requested certificate validity (days) when the requester supplies none.</summary>
    public const int DefaultValidityDays = 90;

    /// <summary>
    /// Clamp a requested validity into [MinValidityDays, MaxValidityDays]. Values above the
    /// 365-day policy ceiling would otherwise be denied by the CA policy module (observed
    /// 0x80094801 "certificate duration exceeded") — clamping yields a deterministic cap
    /// instead of an opaque CA denial.
    /// </summary>
    public static int ClampValidityDays(int days)
    {
        // Any value below 1, including zero and negatives, becomes 1; e.g. 0 becomes 1, 400
        // becomes 364, 90 stays 90.
        if (days < MinValidityDays) return MinValidityDays;
        if (days > MaxValidityDays) return MaxValidityDays;
        return days;
    }

    /// <summary>
    /// Total length is 1 to 253; each label is 1 to 63 letters, digits or hyphens, with no hyphen
    /// at the start or end. Underscores and empty labels do not match.
    /// </summary>
    private static readonly Regex DnsName = new(
        @"^(?=.{1,253}$)(?!-)[A-Za-z0-9-]{1,63}(?<!-)(\.(?!-)[A-Za-z0-9-]{1,63}(?<!-))*$",
        RegexOptions.Compiled);

    /// <summary>Lower-cased name without a trailing FQDN dot.</summary>
    public static string NormalizeName(string? name)
    {
        // Only one trailing dot is removed; "a.." becomes "a.", which the DnsName pattern then
        // rejects.
        var n = (name ?? "").Trim().ToLowerInvariant();
        if (n.EndsWith(".", StringComparison.Ordinal))
            n = n[..^1];
        return n;
    }

    /// <summary>
    /// True if the identifier's syntax is acceptable (regardless of authorization): dns-type
    /// only, no wildcard, no IP literal, a plausible DNS name.
    /// </summary>
    public static bool IsAcceptableIdentifier(string? type, string? value, out string reason)
    {
        // The type is compared case-insensitively, so "DNS" is accepted as well.
        if (!string.Equals(type, "dns", StringComparison.OrdinalIgnoreCase))
        {
            reason = $"identifier type '{type}' is not supported (DNS only)";
            return false;
        }
        var v = (value ?? "").Trim();
        if (v.Length == 0)
        {
            reason = "empty identifier";
            return false;
        }
        // Checked before the regex so the caller gets a specific reason rather than a generic
        // invalid-name message.
        if (v.Contains('*'))
        {
            reason = "wildcard identifiers are not permitted";
            return false;
        }
        if (IPAddress.TryParse(v, out _))
        {
            reason = "IP-address identifiers are not permitted";
            return false;
        }
        var norm = NormalizeName(v);
        if (!DnsName.IsMatch(norm))
        {
            reason = $"'{v}' is not a valid DNS name";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// True if the normalized FQDN is covered by an authorized domain: an exact match or a
    /// name ending in <c>.&lt;domain&gt;</c> (label boundary — a lookalike like "otherexample.com"
    /// does not qualify for "example.com").
    /// </summary>
    public static bool IsAuthorizedDomain(string? fqdn, IEnumerable<string>? authorizedDomains)
    {
        if (authorizedDomains == null) return false;
        var name = NormalizeName(fqdn);
        if (name.Length == 0) return false;
        foreach (var d in authorizedDomains)
        {
            var dom = NormalizeName(d);
            // A blank entry in the domain list is skipped; without this the "." suffix test could
            // match far too widely.
            if (dom.Length == 0) continue;
            if (name == dom) return true;
            // The leading dot keeps the match on a label boundary: "a.example.com" matches
            // "example.com", but "badexample.com" does not.
            if (name.EndsWith("." + dom, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Acceptable syntax AND within an authorized domain.</summary>
    public static bool IsIssuable(string? type, string? value, IEnumerable<string>? authorizedDomains, out string reason)
    {
        if (!IsAcceptableIdentifier(type, value, out reason))
            return false;
        // The raw value is passed in, and IsAuthorizedDomain applies the same normalization that
        // the syntax check used.
        if (!IsAuthorizedDomain(value, authorizedDomains))
        {
            reason = $"'{value}' is not within any authorized domain";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// CSR gate: every SAN must be in the validated order's identifiers. Returns the first
    /// unauthorized SAN, or null when all are authorized.
    /// </summary>
    public static string? FirstUnauthorizedSan(IEnumerable<string>? csrSans, IEnumerable<string>? validatedNames)
    {
        // Both sides are normalized the same way, so "Host.Example.com." matches
        // "host.example.com".
        var allowed = new HashSet<string>((validatedNames ?? Enumerable.Empty<string>()).Select(NormalizeName), StringComparer.Ordinal);
        var sans = (csrSans ?? Enumerable.Empty<string>()).Select(NormalizeName).Where(s => s.Length > 0).ToList();
        // A CSR with no usable SANs is refused by returning a non-null marker string instead of
        // null.
        if (sans.Count == 0) return "(CSR has no SANs)";
        foreach (var san in sans)
            if (!allowed.Contains(san)) return san;
        return null;
    }
}
