using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;

namespace Lordalin.Services;

// Helpers the PKI container scans (LdapService.OusAndPkiContainers.cs, LdapService.PkiContainerScan.cs) call: certificate and CRL fields, CA-name
// matching, and the CDP container scan.
public static partial class LdapService
{
    /// <summary>
    /// Name (the subject's CN, or the whole subject when it has no CN), issuer DN and expiry of a
    /// DER certificate. An unreadable blob gives empty names and DateTimeOffset.MinValue.
    /// </summary>
    private static (string Name, string Issuer, DateTimeOffset NotAfter) ParseCertFields(byte[] raw)
    {
        try
        {
            using var cert = new X509Certificate2(raw);
            return (ExtractCn(cert.Subject), cert.Issuer, new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero));
        }
        catch { return ("", "", DateTimeOffset.MinValue); }
    }

    /// <summary>The CN value of a DN; a string with no CN= part is returned trimmed.</summary>
    private static string ExtractCn(string dn)
    {
        if (string.IsNullOrEmpty(dn)) return "";
        foreach (var part in dn.Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p.Substring(3).Trim();
        }
        return dn.Contains('=') ? "" : dn.Trim();
    }

    /// <summary>True when the name is an enrolled CA's name, or holds it (as "CA1(1)" or "CA1-Delta" do).</summary>
    private static bool IsSubjectKnown(string name, IReadOnlyCollection<string> enrolledCaNames) =>
        !string.IsNullOrEmpty(name) &&
        enrolledCaNames.Any(ca => !string.IsNullOrEmpty(ca) &&
            (name.Equals(ca, StringComparison.OrdinalIgnoreCase) || name.StartsWith(ca, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Whether a DER CRL is past its NextUpdate, and that NextUpdate (null when absent or unreadable).</summary>
    private static (bool Expired, DateTimeOffset? NextUpdate) ParseCrlExpiry(byte[] crl)
    {
        var data = CrlInspector.Parse(crl);
        if (!data.Ok || data.NextUpdate == null) return (false, null);
        var next = new DateTimeOffset(DateTime.SpecifyKind(data.NextUpdate.Value, DateTimeKind.Utc));
        return (next < DateTimeOffset.UtcNow, next);
    }

    /// <summary>
    /// CN=CDP holds one container per CA server, each with the CRL objects that server publishes.
    /// Every server container is scanned like the other certificate/CRL containers; a server that
    /// hosts no known CA (<paramref name="caServerMap"/>: server → CA name) is flagged.
    /// </summary>
    private static List<PkiAddsObject> ScanCdpContainer(string containerDn,
        IReadOnlyCollection<string> enrolledCaNames, IReadOnlyDictionary<string, string> caServerMap,
        IReadOnlyCollection<string>? ldapCdpCas)
    {
        var results = new List<PkiAddsObject>();
        using var cdp = MakeEntry("LDAP://" + containerDn);
        using var searcher = new DirectorySearcher(cdp, "(objectClass=container)", new[] { "cn", "distinguishedName" },
            System.DirectoryServices.SearchScope.OneLevel);
        using var servers = searcher.FindAll();
        foreach (SearchResult sr in servers)
        {
            string server = sr.Properties["cn"].Count > 0 ? sr.Properties["cn"][0]?.ToString() ?? "" : "";
            string dn = sr.Properties["distinguishedName"].Count > 0 ? sr.Properties["distinguishedName"][0]?.ToString() ?? "" : "";
            if (dn.Length == 0) continue;
            bool knownServer = caServerMap.Count == 0 || caServerMap.Keys.Any(k =>
                k.Equals(server, StringComparison.OrdinalIgnoreCase) || k.StartsWith(server + ".", StringComparison.OrdinalIgnoreCase));
            if (!knownServer)
                results.Add(new PkiAddsObject
                {
                    Name = server, ObjectClass = "container", DistinguishedName = dn, Status = "Orphaned", RiskLevel = "Low",
                    Detail = "CDP container of a server that hosts no known CA",
                    Explanation = "CRLs published here are not from a CA in the current enrollment services list.",
                });
            results.AddRange(ScanCertCrlContainer(dn, "CDP", enrolledCaNames, ldapCdpCas));
        }
        return results;
    }
}
