#if !NET7_0_OR_GREATER
using System.Formats.Asn1;
using System.Net;

namespace System.Security.Cryptography.X509Certificates;

/// <summary>
/// The .NET 7+ subject-alternative-name extension type, absent from .NET Framework 4.8:
/// the members CertViewReader calls (the DNS names and IP addresses of the GeneralNames
/// sequence; <see cref="X509Extension.Format"/> comes from the base class).
/// </summary>
public sealed class X509SubjectAlternativeNameExtension : X509Extension
{
    private static readonly Asn1Tag DnsNameTag = new(TagClass.ContextSpecific, 2);
    private static readonly Asn1Tag IpAddressTag = new(TagClass.ContextSpecific, 7);

    public X509SubjectAlternativeNameExtension(byte[] rawData, bool critical = false)
        : base("2.5.29.17", rawData, critical) { }

    public IEnumerable<string> EnumerateDnsNames() =>
        GeneralNames().Where(t => t.Tag == DnsNameTag).Select(t => System.Text.Encoding.ASCII.GetString(t.Value)).ToList();

    public IEnumerable<IPAddress> EnumerateIPAddresses() =>
        GeneralNames().Where(t => t.Tag == IpAddressTag).Select(t => new IPAddress(t.Value)).ToList();

    /// <summary>GeneralNames ::= SEQUENCE OF GeneralName; the two wanted choices are primitive, implicitly tagged.</summary>
    private IEnumerable<(Asn1Tag Tag, byte[] Value)> GeneralNames()
    {
        var seq = new AsnReader(RawData, AsnEncodingRules.DER).ReadSequence();
        while (seq.HasData)
        {
            var tag = seq.PeekTag();
            if (tag == DnsNameTag || tag == IpAddressTag)
                yield return (tag, seq.ReadOctetString(tag));
            else
                seq.ReadEncodedValue();
        }
    }
}
#endif
