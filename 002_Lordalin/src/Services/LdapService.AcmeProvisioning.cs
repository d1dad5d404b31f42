using System.DirectoryServices;
using Lordalin.Models;

namespace Lordalin.Services;

// Directory writes the ACME provisioning steps call: the issuing template and the gMSA.
public static partial class LdapService
{
    private static string TemplatesDn() =>
        "CN=Certificate Templates,CN=Public Key Services,CN=Services," + GetConfigNC();

    /// <summary>Creates the template object from the model with a new template OID registered under
    /// CN=OID, its schema version and flags, then writes its attributes and enrollment ACL.</summary>
    public static void CreateCertificateTemplate(TemplateModel model)
    {
        using var container = MakeEntry("LDAP://" + TemplatesDn());
        using var entry = container.Children.Add("CN=" + model.Name, "pKICertificateTemplate");
        entry.Properties["displayName"].Value = string.IsNullOrEmpty(model.DisplayName) ? model.Name : model.DisplayName;
        entry.Properties["revision"].Value = 100;
        entry.Properties["msPKI-Cert-Template-OID"].Value = GenerateAndRegisterTemplateOid(GetConfigNC(), model.DisplayName, model.Name);
        entry.Properties["msPKI-Template-Schema-Version"].Value = model.SchemaVersionOverride ?? 2;
        entry.Properties["flags"].Value = 0x00020000; // CT_FLAG_IS_MODIFIED: a custom template, not a default one
        entry.CommitChanges();
        WriteModelToTemplate("LDAP://CN=" + model.Name + "," + TemplatesDn(), model);
    }

    /// <summary>Rewrites an existing template's attributes and enrollment ACL from the model.</summary>
    public static void UpdateCertificateTemplate(TemplateModel model) =>
        WriteModelToTemplate("LDAP://CN=" + model.Name + "," + TemplatesDn(), model);

    private static void WriteModelToTemplate(string ldapPath, TemplateModel model)
    {
        int schema = model.SchemaVersionOverride ?? 2;
        WriteTemplateAttributes(ldapPath, BuildAttributeMapFromModel(model, schema));
        SetTemplateEnrollmentAcl(ldapPath, BuildAclFromModelGroups(model), preserveExisting: false);
    }

    /// <summary>Unpublishes the template from the given CAs, then deletes it.</summary>
    public static void DeleteCertificateTemplate(string templateName, IEnumerable<string> caNames)
    {
        foreach (var ca in caNames) UnpublishTemplateFromCA(ca, templateName);
        using var container = MakeEntry("LDAP://" + TemplatesDn());
        using var entry = container.Children.Find("CN=" + templateName, "pKICertificateTemplate");
        container.Children.Remove(entry);
        container.CommitChanges();
    }

    /// <summary>
    /// Creates the group managed service account (sAMAccountName bareName$) in
    /// CN=Managed Service Accounts, or finds the existing one; returns its DN.
    /// </summary>
    public static string CreateGmsa(string bareName)
    {
        var (dns, domainDn) = GetDomainRoot();
        string sam = bareName.TrimEnd('$') + "$";
        using (var root = MakeEntry("LDAP://" + domainDn))
        using (var searcher = new DirectorySearcher(root, "(sAMAccountName=" + EscapeLdapFilter(sam) + ")", new[] { "distinguishedName" }))
        {
            var found = searcher.FindOne();
            if (found != null) return found.Properties["distinguishedName"][0]?.ToString() ?? "";
        }
        string containerDn = "CN=Managed Service Accounts," + domainDn;
        using var container = MakeEntry("LDAP://" + containerDn);
        using var entry = container.Children.Add("CN=" + bareName.TrimEnd('$'), "msDS-GroupManagedServiceAccount");
        entry.Properties["sAMAccountName"].Value = sam;
        entry.Properties["dNSHostName"].Value = bareName.TrimEnd('$') + "." + dns;
        entry.Properties["msDS-ManagedPasswordInterval"].Value = 30;
        entry.CommitChanges();
        return "CN=" + bareName.TrimEnd('$') + "," + containerDn;
    }

    /// <summary>Deletes the gMSA; false when no such account exists.</summary>
    public static bool DeleteGmsa(string bareName)
    {
        var (_, domainDn) = GetDomainRoot();
        using var root = MakeEntry("LDAP://" + domainDn);
        using var searcher = new DirectorySearcher(root,
            "(&(objectClass=msDS-GroupManagedServiceAccount)(sAMAccountName=" + EscapeLdapFilter(bareName.TrimEnd('$') + "$") + "))");
        var found = searcher.FindOne();
        if (found == null) return false;
        using var entry = found.GetDirectoryEntry();
        entry.DeleteTree();
        return true;
    }

    /// <summary>DNS name of the domain controller this session logged on to (LOGONSERVER); null when unknown.</summary>
    public static string? GetLogonDcDns()
    {
        var logon = Environment.GetEnvironmentVariable("LOGONSERVER")?.TrimStart('\\');
        if (string.IsNullOrEmpty(logon)) return null;
        try { return logon + "." + GetDomainRoot().DnsName; } catch { return logon; }
    }
}
