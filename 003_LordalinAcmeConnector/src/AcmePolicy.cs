using System.Net;

namespace Lordalin.AcmeConnector;

/// <summary>
/// The connector's own issuance controls: validity clamping, identifier acceptance and the
/// Authorized Domains restriction (empty = deny-all) on the DNS names it will issue for.
/// </summary>
public static class AcmePolicy
{
    public const int MinValidityDays = 1;
    public const int MaxValidityDays = 364;
    public const int DefaultValidityDays = 90;

    public static int ClampValidityDays(int days)
    {
        if (days < MinValidityDays) return MinValidityDays;
        if (days > MaxValidityDays) return MaxValidityDays;
        return days;
    }

    /// <summary>
    /// Null becomes empty. "Example.COM." becomes "example.com", and all comparisons rely on this
    /// single form.
    /// </summary>
    public static string NormalizeName(string name) =>
        (name ?? "").Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>
    /// Only DNS names are acceptable identifiers — no wildcards, no IP literals, and no
    /// short/bare names (an identifier must be a real FQDN with at least one dot).
    /// </summary>
    public static bool IsAcceptableIdentifier(string type, string value, out string reason)
    {
        reason = "";
        if (!string.Equals(type, "dns", StringComparison.OrdinalIgnoreCase))
        {
            reason = "only DNS identifiers are supported";
            return false;
        }
        var v = NormalizeName(value);
        if (v.Length == 0) { reason = "empty identifier"; return false; }
        if (v.Contains('*')) { reason = "wildcard identifiers are not allowed"; return false; }
        // Runs after the wildcard check; any address that IPAddress parses is rejected, including
        // IPv6 forms.
        if (IPAddress.TryParse(v, out _)) { reason = "IP identifiers are not allowed"; return false; }
        // Single-label names like "localhost" fail here even when listed as an authorized domain.
        if (!v.Contains('.')) { reason = "identifier is not a fully-qualified domain name"; return false; }
        return true;
    }

    /// <summary>
    /// An identifier is authorized when it IS, or is a subdomain of, an Authorized Domain.
    /// Case-insensitive, trailing-dot-insensitive.
    /// </summary>
    public static bool IsAuthorizedDomain(string fqdn, IEnumerable<string> authorizedDomains)
    {
        if (authorizedDomains == null) return false;
        var f = NormalizeName(fqdn);
        if (f.Length == 0) return false;
        foreach (var d in authorizedDomains)
        {
            var domain = NormalizeName(d);
            // Blank entries are skipped, so a list of only blanks still denies everything.
            if (domain.Length == 0) continue;
            // The dot prefix stops "evilexample.com" from matching "example.com"; "a.example.com"
            // matches. Ordinal is used because both sides are already lowercased.
            if (f == domain || f.EndsWith("." + domain, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Combined check used at order creation: acceptable identifier AND within the Authorized
    /// Domains. An empty Authorized-Domains list authorizes nothing (deny-all default).
    /// </summary>
    public static bool IsIssuable(string type, string value, IEnumerable<string> authorizedDomains, out string reason)
    {
        // The acceptability check runs first, so its reason is reported ahead of the domain
        // reason.
        if (!IsAcceptableIdentifier(type, value, out reason)) return false;
        if (!IsAuthorizedDomain(value, authorizedDomains))
        {
            reason = "identifier is not within the Authorized Domains";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Per-SAN CSR consistency check: every SAN in the CSR must be one of the validated names.
    /// Returns the first offending SAN, or null when every requested SAN is accounted for.
    /// </summary>
    public static string FirstUnauthorizedSan(IEnumerable<string> csrSans, IEnumerable<string> validatedNames)
    {
        var validated = new HashSet<string>(
            (validatedNames ?? Enumerable.Empty<string>()).Select(NormalizeName),
            StringComparer.Ordinal);
        foreach (var san in csrSans ?? Enumerable.Empty<string>())
        {
            var n = NormalizeName(san);
            // Empty SANs are ignored rather than reported. A null CSR list yields null, meaning
            // nothing to refuse.
            if (n.Length == 0) continue;
            if (!validated.Contains(n)) return n;
        }
        return null;
    }

    /// <summary>Split a raw semicolon/comma/newline list into distinct, normalized, non-empty entries.</summary>
    public static List<string> ParseAuthorizedDomains(string raw) =>
        (raw ?? "")
            .Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeName)
            .Where(s => s.Length > 0)
            .Distinct()
            .ToList();
}
