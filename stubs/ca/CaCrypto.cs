// Stand-in for the AD CS CA's signing engine (certsrv.exe's exit/policy path): reads PKCS#10 requests,
// signs X.509 certificates and CRLs with the stand-in CA's own RSA key, builds the degenerate PKCS#7
// chain that ICertRequest::GetCertificate(CR_OUT_CHAIN) returns. Written on System.Formats.Asn1 so the
// same code runs on .NET and on Mono (whose CertificateRequest throws PlatformNotSupportedException).
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Lordalin.Stubs.Ca;

/// <summary>A parsed PKCS#10 certificate request.</summary>
public sealed class ParsedCsr
{
    public byte[] SubjectRaw = Array.Empty<byte>();
    public byte[] SubjectPublicKeyInfo = Array.Empty<byte>();
    /// <summary>Requested extensions (extensionRequest attribute), each a DER Extension.</summary>
    public List<(string Oid, bool Critical, byte[] Value)> Extensions = new();
    public string Subject = "";
    public string KeyAlgorithmOid = "";
    /// <summary>Enrollment name-value pairs (szOID_ENROLLMENT_NAME_VALUE_PAIR), e.g. CertificateTemplate from certreq's [RequestAttributes].</summary>
    public Dictionary<string, string> NameValuePairs = new(StringComparer.OrdinalIgnoreCase);
}

public static class CaCrypto
{
    public const string OidRsa = "1.2.840.113549.1.1.1";
    public const string OidEc = "1.2.840.10045.2.1";
    public const string OidSha256Rsa = "1.2.840.113549.1.1.11";
    public const string OidSan = "2.5.29.17";
    public const string OidExtensionRequest = "1.2.840.113549.1.9.14";
    public const string OidMsExtensionRequest = "1.3.6.1.4.1.311.2.1.14";
    public const string OidTemplateName = "1.3.6.1.4.1.311.20.2";
    public const string OidTemplateInfo = "1.3.6.1.4.1.311.21.7";
    public const string OidUpn = "1.3.6.1.4.1.311.20.2.3";
    public const string OidNameValuePair = "1.3.6.1.4.1.311.13.2.1";

    // ─── names ────────────────────────────────────────────────────────────

    /// <summary>Encodes a DN given most-significant RDN first, e.g. ("DC","test"),("DC","lordalin"),("CN","X").</summary>
    public static byte[] EncodeName(IEnumerable<(string Attr, string Value)> rdnsRootFirst)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            foreach (var (attr, value) in rdnsRootFirst)
            {
                using (w.PushSetOf())
                using (w.PushSequence())
                {
                    switch (attr.ToUpperInvariant())
                    {
                        case "DC":
                            w.WriteObjectIdentifier("0.9.2342.19200300.100.1.25");
                            w.WriteCharacterString(UniversalTagNumber.IA5String, value);
                            break;
                        case "E":
                            w.WriteObjectIdentifier("1.2.840.113549.1.9.1");
                            w.WriteCharacterString(UniversalTagNumber.IA5String, value);
                            break;
                        default:
                            w.WriteObjectIdentifier(AttrOid(attr));
                            w.WriteCharacterString(UniversalTagNumber.UTF8String, value);
                            break;
                    }
                }
            }
        }
        return w.Encode();
    }

    /// <summary>Parses "CN=a, OU=b, DC=x" (least significant first, the way .NET prints it) into a DER Name.</summary>
    public static byte[] EncodeName(string dn)
    {
        var parts = new List<(string, string)>();
        foreach (var p in SplitDn(dn))
        {
            int eq = p.IndexOf('=');
            if (eq <= 0) continue;
            parts.Add((p.Substring(0, eq).Trim(), p.Substring(eq + 1).Trim().Trim('"')));
        }
        parts.Reverse();
        return EncodeName(parts);
    }

    private static IEnumerable<string> SplitDn(string dn)
    {
        var sb = new StringBuilder();
        bool quoted = false;
        foreach (char c in dn ?? "")
        {
            if (c == '"') quoted = !quoted;
            if ((c == ',' || c == ';') && !quoted) { yield return sb.ToString(); sb.Clear(); continue; }
            sb.Append(c);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    private static string AttrOid(string attr) => attr.ToUpperInvariant() switch
    {
        "CN" => "2.5.4.3",
        "SN" => "2.5.4.4",
        "SERIALNUMBER" => "2.5.4.5",
        "C" => "2.5.4.6",
        "L" => "2.5.4.7",
        "S" or "ST" => "2.5.4.8",
        "STREET" => "2.5.4.9",
        "O" => "2.5.4.10",
        "OU" => "2.5.4.11",
        "T" or "TITLE" => "2.5.4.12",
        "G" or "GIVENNAME" => "2.5.4.42",
        _ => attr.Contains('.') ? attr : "2.5.4.3",
    };

    public static string NameToString(byte[] rawName)
    {
        if (rawName.Length == 0) return "";
        try { return new X500DistinguishedName(rawName).Name ?? ""; } catch { return ""; }
    }

    /// <summary>The first CN value of a DER Name, or "".</summary>
    public static string CommonNameOf(byte[] rawName)
    {
        try
        {
            var r = new AsnReader(rawName, AsnEncodingRules.DER).ReadSequence();
            while (r.HasData)
            {
                var set = r.ReadSetOf();
                while (set.HasData)
                {
                    var atv = set.ReadSequence();
                    string oid = atv.ReadObjectIdentifier();
                    string val = ReadAnyString(atv);
                    if (oid == "2.5.4.3") return val;
                }
            }
        }
        catch { }
        return "";
    }

    private static string ReadAnyString(AsnReader r)
    {
        var tag = r.PeekTag();
        if (tag.TagClass == TagClass.Universal)
        {
            switch ((UniversalTagNumber)tag.TagValue)
            {
                case UniversalTagNumber.UTF8String:
                case UniversalTagNumber.PrintableString:
                case UniversalTagNumber.IA5String:
                case UniversalTagNumber.BMPString:
                case UniversalTagNumber.T61String:
                case UniversalTagNumber.VisibleString:
                    return r.ReadCharacterString((UniversalTagNumber)tag.TagValue);
            }
        }
        r.ReadEncodedValue();
        return "";
    }

    // ─── PKCS#10 ──────────────────────────────────────────────────────────

    /// <summary>Accepts PEM (any BEGIN header), base64 or DER bytes.</summary>
    public static byte[] DecodeRequestText(string text)
    {
        string t = text.Trim();
        if (t.StartsWith("-----BEGIN", StringComparison.Ordinal))
        {
            int s = t.IndexOf('\n');
            int e = t.IndexOf("-----END", StringComparison.Ordinal);
            if (s > 0 && e > s) t = t.Substring(s + 1, e - s - 1);
        }
        t = t.Replace("\r", "").Replace("\n", "").Replace(" ", "");
        // ACME sends base64url (RFC 8555); certreq files are plain base64.
        t = t.Replace('-', '+').Replace('_', '/');
        switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
        return Convert.FromBase64String(t);
    }

    /// <summary>Parses and checks the signature of a PKCS#10 request. Throws on a malformed or badly signed request.</summary>
    public static ParsedCsr ParseCsr(byte[] der)
    {
        var outer = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        byte[] infoRaw = outer.ReadEncodedValue().ToArray();
        var sigAlg = outer.ReadSequence();
        string sigOid = sigAlg.ReadObjectIdentifier();
        byte[] sig = outer.ReadBitString(out _);

        var info = new AsnReader(infoRaw, AsnEncodingRules.DER).ReadSequence();
        info.ReadInteger();
        var csr = new ParsedCsr();
        csr.SubjectRaw = info.ReadEncodedValue().ToArray();
        csr.SubjectPublicKeyInfo = info.ReadEncodedValue().ToArray();
        if (info.HasData)
        {
            var attrs = info.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
            while (attrs.HasData)
            {
                var attr = attrs.ReadSequence();
                string oid = attr.ReadObjectIdentifier();
                var values = attr.ReadSetOf();
                if (oid == OidNameValuePair)
                {
                    while (values.HasData)
                    {
                        var pair = values.ReadSequence();
                        var n = ReadAnyString(pair);
                        var v = ReadAnyString(pair);
                        if (n.Length > 0) csr.NameValuePairs[n] = v;
                    }
                    continue;
                }
                if (oid != OidExtensionRequest && oid != OidMsExtensionRequest)
                    continue;
                while (values.HasData)
                {
                    var exts = values.ReadSequence();
                    while (exts.HasData)
                    {
                        var ext = exts.ReadSequence();
                        string eo = ext.ReadObjectIdentifier();
                        bool crit = false;
                        if (ext.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean)) crit = ext.ReadBoolean();
                        csr.Extensions.Add((eo, crit, ext.ReadOctetString()));
                    }
                }
            }
        }
        csr.Subject = NameToString(csr.SubjectRaw);
        var spki = new AsnReader(csr.SubjectPublicKeyInfo, AsnEncodingRules.DER).ReadSequence();
        csr.KeyAlgorithmOid = spki.ReadSequence().ReadObjectIdentifier();

        if (!VerifySignature(csr.SubjectPublicKeyInfo, sigOid, infoRaw, sig))
            throw new CryptographicException("The request signature does not verify. 0x80090006 (-2146893818 NTE_BAD_SIGNATURE)");
        return csr;
    }

    private static HashAlgorithmName HashOf(string sigOid) => sigOid switch
    {
        "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
        "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
        "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
        _ => HashAlgorithmName.SHA256,
    };

    private static bool VerifySignature(byte[] spkiRaw, string sigOid, byte[] data, byte[] sig)
    {
        var spki = new AsnReader(spkiRaw, AsnEncodingRules.DER).ReadSequence();
        string keyOid = spki.ReadSequence().ReadObjectIdentifier();
        byte[] key = spki.ReadBitString(out _);
        if (keyOid == OidRsa)
        {
            var seq = new AsnReader(key, AsnEncodingRules.DER).ReadSequence();
            var p = new RSAParameters
            {
                Modulus = Unsigned(seq.ReadIntegerBytes().ToArray()),
                Exponent = Unsigned(seq.ReadIntegerBytes().ToArray()),
            };
            using var rsa = RSA.Create();
            rsa.ImportParameters(p);
            return rsa.VerifyData(data, sig, HashOf(sigOid), RSASignaturePadding.Pkcs1);
        }
#if NET
        if (keyOid == OidEc)
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(spkiRaw, out _);
            return ec.VerifyData(data, sig, HashOf(sigOid), DSASignatureFormat.Rfc3279DerSequence);
        }
#endif
        // Other key types (EC on Mono) are taken as they come.
        return true;
    }

    private static byte[] Unsigned(byte[] b)
    {
        int i = 0;
        while (i < b.Length - 1 && b[i] == 0) i++;
        return i == 0 ? b : b.Skip(i).ToArray();
    }

    // ─── keys ─────────────────────────────────────────────────────────────

    public static byte[] RsaSpki(RSAParameters p)
    {
        var inner = new AsnWriter(AsnEncodingRules.DER);
        using (inner.PushSequence())
        {
            inner.WriteIntegerUnsigned(p.Modulus);
            inner.WriteIntegerUnsigned(p.Exponent);
        }
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            using (w.PushSequence()) { w.WriteObjectIdentifier(OidRsa); w.WriteNull(); }
            w.WriteBitString(inner.Encode());
        }
        return w.Encode();
    }

    public static byte[] KeyIdentifier(byte[] spkiRaw)
    {
        var spki = new AsnReader(spkiRaw, AsnEncodingRules.DER).ReadSequence();
        spki.ReadSequence();
        byte[] key = spki.ReadBitString(out _);
        using var sha1 = SHA1.Create();
        return sha1.ComputeHash(key);
    }

    // ─── certificates ─────────────────────────────────────────────────────

    public sealed class CertSpec
    {
        public byte[] Serial = Array.Empty<byte>();
        public byte[] IssuerRaw = Array.Empty<byte>();
        public byte[] SubjectRaw = Array.Empty<byte>();
        public byte[] SubjectPublicKeyInfo = Array.Empty<byte>();
        public DateTime NotBeforeUtc;
        public DateTime NotAfterUtc;
        public List<(string Oid, bool Critical, byte[] Value)> Extensions = new();
    }

    public static byte[] SignCertificate(CertSpec spec, RSA caKey)
    {
        var tbs = new AsnWriter(AsnEncodingRules.DER);
        using (tbs.PushSequence())
        {
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) tbs.WriteInteger(2);
            tbs.WriteIntegerUnsigned(spec.Serial);
            WriteSigAlg(tbs);
            tbs.WriteEncodedValue(spec.IssuerRaw);
            using (tbs.PushSequence())
            {
                WriteTime(tbs, spec.NotBeforeUtc);
                WriteTime(tbs, spec.NotAfterUtc);
            }
            tbs.WriteEncodedValue(spec.SubjectRaw);
            tbs.WriteEncodedValue(spec.SubjectPublicKeyInfo);
            if (spec.Extensions.Count > 0)
            {
                using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 3)))
                    WriteExtensions(tbs, spec.Extensions);
            }
        }
        return SignWrap(tbs.Encode(), caKey);
    }

    private static byte[] SignWrap(byte[] tbs, RSA caKey)
    {
        byte[] sig = caKey.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteEncodedValue(tbs);
            WriteSigAlg(w);
            w.WriteBitString(sig);
        }
        return w.Encode();
    }

    private static void WriteSigAlg(AsnWriter w)
    {
        using (w.PushSequence()) { w.WriteObjectIdentifier(OidSha256Rsa); w.WriteNull(); }
    }

    private static void WriteTime(AsnWriter w, DateTime utc)
    {
        var t = new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        t = t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond));
        if (t.Year >= 1950 && t.Year < 2050) w.WriteUtcTime(t);
        else w.WriteGeneralizedTime(t, omitFractionalSeconds: true);
    }

    private static void WriteExtensions(AsnWriter w, List<(string Oid, bool Critical, byte[] Value)> exts)
    {
        using (w.PushSequence())
        {
            foreach (var (oid, crit, value) in exts)
            {
                using (w.PushSequence())
                {
                    w.WriteObjectIdentifier(oid);
                    if (crit) w.WriteBoolean(true);
                    w.WriteOctetString(value);
                }
            }
        }
    }

    // Extension values -----------------------------------------------------

    public static byte[] BasicConstraints(bool ca)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence()) { if (ca) w.WriteBoolean(true); }
        return w.Encode();
    }

    /// <summary>KeyUsage bits: 0x80 digitalSignature, 0x20 keyEncipherment, 0x04 keyCertSign, 0x02 cRLSign.</summary>
    public static byte[] KeyUsage(byte bits)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        int unused = 0;
        while (unused < 7 && (bits & (1 << unused)) == 0) unused++;
        w.WriteBitString(new[] { bits }, unused);
        return w.Encode();
    }

    public static byte[] ExtendedKeyUsage(IEnumerable<string> oids)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence()) foreach (var o in oids) w.WriteObjectIdentifier(o);
        return w.Encode();
    }

    public static byte[] OctetString(byte[] b)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        w.WriteOctetString(b);
        return w.Encode();
    }

    public static byte[] AuthorityKeyId(byte[] keyId)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence()) w.WriteOctetString(keyId, new Asn1Tag(TagClass.ContextSpecific, 0));
        return w.Encode();
    }

    public static byte[] CrlDistributionPoint(string url)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        using (w.PushSequence())
        using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
        using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            w.WriteCharacterString(UniversalTagNumber.IA5String, url, new Asn1Tag(TagClass.ContextSpecific, 6));
        return w.Encode();
    }

    /// <summary>szOID_CERTIFICATE_TEMPLATE (1.3.6.1.4.1.311.21.7): template OID, major, minor.</summary>
    public static byte[] TemplateInfo(string templateOid, int major, int minor)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteObjectIdentifier(templateOid);
            w.WriteInteger(major);
            w.WriteInteger(minor);
        }
        return w.Encode();
    }

    /// <summary>szOID_ENROLL_CERTTYPE_EXTENSION (1.3.6.1.4.1.311.20.2): the template name as BMPString.</summary>
    public static byte[] TemplateName(string name)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        w.WriteCharacterString(UniversalTagNumber.BMPString, name);
        return w.Encode();
    }

    /// <summary>The template a request names in its own extensions (name or OID), or "".</summary>
    public static string TemplateFromExtensions(IEnumerable<(string Oid, bool Critical, byte[] Value)> exts)
    {
        foreach (var (oid, _, value) in exts)
        {
            try
            {
                if (oid == OidTemplateName)
                    return ReadAnyString(new AsnReader(value, AsnEncodingRules.DER));
                if (oid == OidTemplateInfo)
                    return new AsnReader(value, AsnEncodingRules.DER).ReadSequence().ReadObjectIdentifier();
            }
            catch { }
        }
        return "";
    }

    /// <summary>SAN entries as "dns:x", "ip:x", "rfc822:x", "upn:x", "uri:x".</summary>
    public static List<string> ReadSan(byte[] sanValue)
    {
        var list = new List<string>();
        try
        {
            var seq = new AsnReader(sanValue, AsnEncodingRules.DER).ReadSequence();
            while (seq.HasData)
            {
                var tag = seq.PeekTag();
                if (tag.TagClass != TagClass.ContextSpecific) { seq.ReadEncodedValue(); continue; }
                switch (tag.TagValue)
                {
                    case 0:
                    {
                        var on = seq.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                        string oid = on.ReadObjectIdentifier();
                        var inner = on.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                        string v = ReadAnyString(inner);
                        list.Add((oid == OidUpn ? "upn:" : "othername:" + oid + "=") + v);
                        break;
                    }
                    case 1: list.Add("rfc822:" + seq.ReadCharacterString(UniversalTagNumber.IA5String, tag)); break;
                    case 2: list.Add("dns:" + seq.ReadCharacterString(UniversalTagNumber.IA5String, tag)); break;
                    case 6: list.Add("uri:" + seq.ReadCharacterString(UniversalTagNumber.IA5String, tag)); break;
                    case 7: list.Add("ip:" + new System.Net.IPAddress(seq.ReadOctetString(tag))); break;
                    default: seq.ReadEncodedValue(); break;
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>Builds a SAN extension value from "dns:x" / "upn:x" / "rfc822:x" / "ip:x" / "uri:x" entries.</summary>
    public static byte[] BuildSan(IEnumerable<string> entries)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            foreach (var e in entries)
            {
                int c = e.IndexOf(':');
                string kind = c > 0 ? e.Substring(0, c).ToLowerInvariant() : "dns";
                string v = c > 0 ? e.Substring(c + 1) : e;
                switch (kind)
                {
                    case "upn":
                        using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                        {
                            w.WriteObjectIdentifier(OidUpn);
                            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                                w.WriteCharacterString(UniversalTagNumber.UTF8String, v);
                        }
                        break;
                    case "rfc822": case "email":
                        w.WriteCharacterString(UniversalTagNumber.IA5String, v, new Asn1Tag(TagClass.ContextSpecific, 1)); break;
                    case "uri": case "url":
                        w.WriteCharacterString(UniversalTagNumber.IA5String, v, new Asn1Tag(TagClass.ContextSpecific, 6)); break;
                    case "ip":
                        w.WriteOctetString(System.Net.IPAddress.Parse(v).GetAddressBytes(), new Asn1Tag(TagClass.ContextSpecific, 7)); break;
                    default:
                        w.WriteCharacterString(UniversalTagNumber.IA5String, v, new Asn1Tag(TagClass.ContextSpecific, 2)); break;
                }
            }
        }
        return w.Encode();
    }

    // ─── PKCS#10 creation (seed requests, certreq -new) ──────────────────────

    public static byte[] CreateCsr(RSA key, byte[] subjectRaw, IEnumerable<(string Oid, bool Critical, byte[] Value)> exts,
                                   IDictionary<string, string>? nameValuePairs = null)
    {
        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            info.WriteInteger(0);
            info.WriteEncodedValue(subjectRaw);
            info.WriteEncodedValue(RsaSpki(key.ExportParameters(false)));
            using (info.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                foreach (var kv in nameValuePairs ?? new Dictionary<string, string>())
                {
                    using (info.PushSequence())
                    {
                        info.WriteObjectIdentifier(OidNameValuePair);
                        using (info.PushSetOf())
                        using (info.PushSequence())
                        {
                            info.WriteCharacterString(UniversalTagNumber.BMPString, kv.Key);
                            info.WriteCharacterString(UniversalTagNumber.BMPString, kv.Value);
                        }
                    }
                }
                var list = exts.ToList();
                if (list.Count > 0)
                {
                    using (info.PushSequence())
                    {
                        info.WriteObjectIdentifier(OidExtensionRequest);
                        using (info.PushSetOf()) WriteExtensions(info, list);
                    }
                }
            }
        }
        return SignWrap(info.Encode(), key);
    }

    // ─── CRL ──────────────────────────────────────────────────────────────

    public static byte[] SignCrl(byte[] issuerRaw, byte[] caKeyId, long crlNumber, DateTime thisUpdateUtc, DateTime nextUpdateUtc,
                                 IEnumerable<(byte[] Serial, DateTime RevokedUtc, int Reason)> revoked, RSA caKey)
    {
        var tbs = new AsnWriter(AsnEncodingRules.DER);
        using (tbs.PushSequence())
        {
            tbs.WriteInteger(1);
            WriteSigAlg(tbs);
            tbs.WriteEncodedValue(issuerRaw);
            WriteTime(tbs, thisUpdateUtc);
            WriteTime(tbs, nextUpdateUtc);
            var list = revoked.ToList();
            if (list.Count > 0)
            {
                using (tbs.PushSequence())
                {
                    foreach (var (serial, when, reason) in list)
                    {
                        using (tbs.PushSequence())
                        {
                            tbs.WriteIntegerUnsigned(serial);
                            WriteTime(tbs, when);
                            if (reason > 0 && reason != 7 && reason <= 10)
                            {
                                var rw = new AsnWriter(AsnEncodingRules.DER);
                                rw.WriteEnumeratedValue((ReasonCode)reason);
                                using (tbs.PushSequence())
                                using (tbs.PushSequence())
                                {
                                    tbs.WriteObjectIdentifier("2.5.29.21");
                                    tbs.WriteOctetString(rw.Encode());
                                }
                            }
                        }
                    }
                }
            }
            var num = new AsnWriter(AsnEncodingRules.DER);
            num.WriteInteger(crlNumber);
            using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
                WriteExtensions(tbs, new List<(string, bool, byte[])>
                {
                    ("2.5.29.35", false, AuthorityKeyId(caKeyId)),
                    ("2.5.29.20", false, num.Encode()),
                });
        }
        return SignWrap(tbs.Encode(), caKey);
    }

    private enum ReasonCode { Unspecified = 0, KeyCompromise = 1, CaCompromise = 2, AffiliationChanged = 3, Superseded = 4,
        CessationOfOperation = 5, CertificateHold = 6, RemoveFromCrl = 8, PrivilegeWithdrawn = 9, AaCompromise = 10 }

    // ─── PKCS#7 chain ─────────────────────────────────────────────────────

    public static byte[] DegeneratePkcs7(IEnumerable<byte[]> certs)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            using (w.PushSequence())
            {
                w.WriteInteger(1);
                using (w.PushSetOf()) { }
                using (w.PushSequence()) w.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    foreach (var c in certs) w.WriteEncodedValue(c);
                using (w.PushSetOf()) { }
            }
        }
        return w.Encode();
    }

    // ─── text helpers ─────────────────────────────────────────────────────

    public static string Pem(string label, byte[] der, string nl = "\r\n")
    {
        var b64 = Convert.ToBase64String(der);
        var sb = new StringBuilder();
        sb.Append("-----BEGIN ").Append(label).Append("-----").Append(nl);
        for (int i = 0; i < b64.Length; i += 64)
            sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append(nl);
        sb.Append("-----END ").Append(label).Append("-----").Append(nl);
        return sb.ToString();
    }

    public static string Hex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        foreach (var x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    public static byte[] FromHex(string hex)
    {
        hex = new string((hex ?? "").Where(Uri.IsHexDigit).ToArray());
        if (hex.Length % 2 == 1) hex = "0" + hex;
        var b = new byte[hex.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return b;
    }
}
