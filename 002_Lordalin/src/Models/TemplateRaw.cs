/*
 * Mirrors a template's directory attributes and access entries as plain properties so they can be
 * copied and written back. Clone and OverwriteFrom both make deep copies, with new byte arrays,
 * new lists and cloned AclEntry objects, so a snapshot and its copy can be edited independently.
 * ToAttributeMap turns the snapshot into a dictionary from attribute name to value, with names
 * matched without regard to case. AclEntry holds one principal's rights and exposes Signature as a
 * text key that can be compared.
 */
namespace Lordalin.Models;

/// <summary>
/// 1-for-1 snapshot of a template's LDAP attributes and ACL, so fields the wizard
/// does not currently surface are preserved.
/// </summary>
public sealed class TemplateRaw
{
    /// <summary>
    /// ToAttributeMap does not emit LdapPath, DistinguishedName, Cn, Oid or PublishedOn, so these
    /// are only carried between copies.
    /// </summary>
    public string LdapPath { get; set; } = "";
    public string DistinguishedName { get; set; } = "";
    public string Cn { get; set; } = "";
    public string Oid { get; set; } = "";
    public string PublishedOn { get; set; } = "";

    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>
    /// The version counters are copied by Clone and OverwriteFrom but left out of ToAttributeMap.
    /// </summary>
    public int SchemaVersion { get; set; }
    public int MinorRevision { get; set; }
    public int Revision { get; set; }

    public int MinimumKeySize { get; set; }
    public string HashAlgorithm { get; set; } = "";

    public int EnrollmentFlags { get; set; }
    public int PrivateKeyFlags { get; set; }
    public int CertificateNameFlags { get; set; }
    public int GeneralFlags { get; set; }
    public int RaSignature { get; set; }
    public int MaxIssuingDepth { get; set; }

    /// <summary>
    /// A null value stays null in Clone and OverwriteFrom and is passed through as null by
    /// ToAttributeMap.
    /// </summary>
    public byte[]? ExpirationPeriod { get; set; }
    public byte[]? OverlapPeriod { get; set; }
    public byte[]? KeyUsageBytes { get; set; }

    /// <summary>
    /// Each list is rebuilt by the copy methods and by ToAttributeMap, so no two snapshots share a
    /// list instance.
    /// </summary>
    public List<string> ExtendedKeyUsage { get; set; } = new();
    public List<string> SupersededTemplates { get; set; } = new();
    public List<string> DefaultCSPs { get; set; } = new();
    public List<string> CriticalExtensions { get; set; } = new();
    public List<string> CertificatePolicy { get; set; } = new();
    public List<string> ApplicationPolicy { get; set; } = new();
    public List<string> RaApplicationPolicies { get; set; } = new();
    public List<string> RaPolicies { get; set; } = new();

    /// <summary>
    /// Acl is carried through both copy methods but is not part of ToAttributeMap.
    /// </summary>
    public List<AclEntry> Acl { get; set; } = new();

    /// <summary>
    /// Strings are shared because they are immutable. Byte arrays are copied with ToArray, every
    /// list is rebuilt and each AclEntry is cloned, so changing the copy never alters the source.
    /// </summary>
    public TemplateRaw Clone()
    {
        return new TemplateRaw
        {
            LdapPath = LdapPath,
            DistinguishedName = DistinguishedName,
            Cn = Cn,
            Oid = Oid,
            PublishedOn = PublishedOn,
            DisplayName = DisplayName,
            Description = Description,
            SchemaVersion = SchemaVersion,
            MinorRevision = MinorRevision,
            Revision = Revision,
            MinimumKeySize = MinimumKeySize,
            HashAlgorithm = HashAlgorithm,
            EnrollmentFlags = EnrollmentFlags,
            PrivateKeyFlags = PrivateKeyFlags,
            CertificateNameFlags = CertificateNameFlags,
            GeneralFlags = GeneralFlags,
            RaSignature = RaSignature,
            MaxIssuingDepth = MaxIssuingDepth,
            ExpirationPeriod = ExpirationPeriod?.ToArray(),
            OverlapPeriod = OverlapPeriod?.ToArray(),
            KeyUsageBytes = KeyUsageBytes?.ToArray(),
            ExtendedKeyUsage = new List<string>(ExtendedKeyUsage),
            SupersededTemplates = new List<string>(SupersededTemplates),
            DefaultCSPs = new List<string>(DefaultCSPs),
            CriticalExtensions = new List<string>(CriticalExtensions),
            CertificatePolicy = new List<string>(CertificatePolicy),
            ApplicationPolicy = new List<string>(ApplicationPolicy),
            RaApplicationPolicies = new List<string>(RaApplicationPolicies),
            RaPolicies = new List<string>(RaPolicies),
            Acl = Acl.Select(a => a.Clone()).ToList(),
        };
    }

    /// <summary>Copy every field from a source snapshot into this one in place.</summary>
    public void OverwriteFrom(TemplateRaw o)
    {
        // Fields are assigned one by one instead of replacing the object, so existing references
        // to this instance see the new values. The list and array properties get fresh instances,
        // however, so a reference taken earlier to one of them, such as ExtendedKeyUsage, keeps
        // the old contents. Passing this object as its own source works, because each new list is
        // built before it is assigned.
        LdapPath = o.LdapPath;
        DistinguishedName = o.DistinguishedName;
        Cn = o.Cn;
        Oid = o.Oid;
        PublishedOn = o.PublishedOn;
        DisplayName = o.DisplayName;
        Description = o.Description;
        SchemaVersion = o.SchemaVersion;
        MinorRevision = o.MinorRevision;
        Revision = o.Revision;
        MinimumKeySize = o.MinimumKeySize;
        HashAlgorithm = o.HashAlgorithm;
        EnrollmentFlags = o.EnrollmentFlags;
        PrivateKeyFlags = o.PrivateKeyFlags;
        CertificateNameFlags = o.CertificateNameFlags;
        GeneralFlags = o.GeneralFlags;
        RaSignature = o.RaSignature;
        MaxIssuingDepth = o.MaxIssuingDepth;
        ExpirationPeriod = o.ExpirationPeriod?.ToArray();
        OverlapPeriod = o.OverlapPeriod?.ToArray();
        KeyUsageBytes = o.KeyUsageBytes?.ToArray();
        ExtendedKeyUsage = new List<string>(o.ExtendedKeyUsage);
        SupersededTemplates = new List<string>(o.SupersededTemplates);
        DefaultCSPs = new List<string>(o.DefaultCSPs);
        CriticalExtensions = new List<string>(o.CriticalExtensions);
        CertificatePolicy = new List<string>(o.CertificatePolicy);
        ApplicationPolicy = new List<string>(o.ApplicationPolicy);
        RaApplicationPolicies = new List<string>(o.RaApplicationPolicies);
        RaPolicies = new List<string>(o.RaPolicies);
        Acl = o.Acl.Select(a => a.Clone()).ToList();
    }

    /// <summary>
    /// Builds the LDAP attribute map for this template. Nulls clear the attribute;
    /// multivalued attributes are passed as fresh lists.
    /// </summary>
    public Dictionary<string, object?> ToAttributeMap()
    {
        // Empty Description and blank HashAlgorithm map to null, while an empty DisplayName is
        // passed as an empty string. Integers go in boxed, and byte arrays are the stored
        // instances rather than copies. Each multivalued attribute is a new list, so editing the
        // map's lists leaves this snapshot unchanged.
        var attrs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["displayName"] = DisplayName,
            ["description"] = string.IsNullOrEmpty(Description) ? null : Description,
            ["msPKI-Minimal-Key-Size"] = MinimumKeySize,
            ["msPKI-Hash-Algorithm"] = string.IsNullOrWhiteSpace(HashAlgorithm) ? null : HashAlgorithm,
            ["msPKI-Enrollment-Flag"] = EnrollmentFlags,
            ["msPKI-Private-Key-Flag"] = PrivateKeyFlags,
            ["msPKI-Certificate-Name-Flag"] = CertificateNameFlags,
            ["flags"] = GeneralFlags,
            ["msPKI-RA-Signature"] = RaSignature,
            ["pKIMaxIssuingDepth"] = MaxIssuingDepth,
            ["pKIExpirationPeriod"] = ExpirationPeriod,
            ["pKIOverlapPeriod"] = OverlapPeriod,
            ["pKIKeyUsage"] = KeyUsageBytes,
            ["pKIExtendedKeyUsage"] = new List<string>(ExtendedKeyUsage),
            ["msPKI-Supersede-Templates"] = new List<string>(SupersededTemplates),
            ["pKIDefaultCSPs"] = new List<string>(DefaultCSPs),
            ["pKICriticalExtensions"] = new List<string>(CriticalExtensions),
            ["msPKI-Certificate-Policy"] = new List<string>(CertificatePolicy),
            ["msPKI-Certificate-Application-Policy"] = new List<string>(ApplicationPolicy),
            ["msPKI-RA-Application-Policies"] = new List<string>(RaApplicationPolicies),
            ["msPKI-RA-Policies"] = new List<string>(RaPolicies),
        };
        return attrs;
    }
}

/// <summary>One ACL ACE extracted from the template's security descriptor.</summary>
public sealed class AclEntry
{
    /// <summary>
    /// Stored as given; Signature uppercases it, so principals that differ only in case get the
    /// same signature.
    /// </summary>
    public string Principal { get; set; } = "";
    /// <summary>
    /// The five flags appear in Signature in declaration order. For example, "Domain Users" with
    /// Read and Enroll gives "DOMAIN USERS|01010".
    /// </summary>
    public bool FullControl { get; set; }
    public bool Read { get; set; }
    public bool Write { get; set; }
    public bool Enroll { get; set; }
    public bool AutoEnroll { get; set; }

    /// <summary>
    /// Every field is a bool or a string, so this memberwise copy is fully independent of the
    /// source.
    /// </summary>
    public AclEntry Clone() => new()
    {
        Principal = Principal,
        FullControl = FullControl,
        Read = Read,
        Write = Write,
        Enroll = Enroll,
        AutoEnroll = AutoEnroll,
    };

    /// <summary>Composite identity of principal and rights.</summary>
    public string Signature =>
        $"{Principal.ToUpperInvariant()}|{(FullControl ? 1 : 0)}{(Read ? 1 : 0)}{(Write ? 1 : 0)}{(Enroll ? 1 : 0)}{(AutoEnroll ? 1 : 0)}";
}
