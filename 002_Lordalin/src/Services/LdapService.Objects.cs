using System.DirectoryServices;

namespace Lordalin.Services;

// Directory look-ups and deletes the console's PKI views call (KRA check, forest trusts, removing
// an object or an NTAuth certificate).
public static partial class LdapService
{
    /// <summary>True when the KRA container of Public Key Services holds at least one agent.
    /// Throws when the directory cannot be read.</summary>
    public static bool HasAnyKra()
    {
        using var root = MakeEntry($"LDAP://CN=KRA,CN=Public Key Services,CN=Services,{GetConfigNC()}");
        using var s = new DirectorySearcher(root) { Filter = "(cn=*)", SearchScope = SearchScope.OneLevel };
        s.PropertiesToLoad.Add("cn");
        return s.FindOne() != null;
    }

    /// <summary>
    /// Names of the forests this domain trusts both ways (trustedDomain objects with
    /// trustDirection 3 and the forest-transitive bit 0x8 in trustAttributes).
    /// </summary>
    public static List<string> GetBidirectionalForestTrusts()
    {
        var names = new List<string>();
        using var root = MakeEntry($"LDAP://CN=System,{GetDefaultNC()}");
        using var s = new DirectorySearcher(root)
        {
            Filter = "(&(objectClass=trustedDomain)(trustDirection=3)(trustAttributes:1.2.840.113556.1.4.803:=8))",
            SearchScope = SearchScope.OneLevel,
        };
        s.PropertiesToLoad.Add("trustPartner");
        using var found = s.FindAll();
        foreach (SearchResult r in found)
            if (r.Properties["trustPartner"].Count > 0 && r.Properties["trustPartner"][0]?.ToString() is { Length: > 0 } partner)
                names.Add(partner);
        return names;
    }

    /// <summary>Deletes the directory object (and anything under it). Throws when the delete fails.</summary>
    public static void DeleteAdObject(string distinguishedName)
    {
        using var entry = MakeEntry("LDAP://" + distinguishedName);
        entry.DeleteTree();
    }

    /// <summary>
    /// Removes one certificate (by its DER bytes) from the cACertificate values of the
    /// NTAuthCertificates object <paramref name="ntAuthDn"/>. Throws when it is not there.
    /// </summary>
    public static void RemoveCertFromNTAuth(string ntAuthDn, byte[] certDer)
    {
        using var entry = MakeEntry("LDAP://" + ntAuthDn);
        var values = entry.Properties["cACertificate"];
        object? match = null;
        foreach (var v in values)
            if (v is byte[] b && b.SequenceEqual(certDer)) { match = v; break; }
        if (match == null)
            throw new InvalidOperationException("The certificate is not in NTAuthCertificates.");
        values.Remove(match);
        entry.CommitChanges();
    }
}
