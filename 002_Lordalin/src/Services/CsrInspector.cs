/*
 * Turns a PKCS#10 request file, PEM or DER, into a CsrInfo for display without checking its
 * signature. Inspect first normalises the bytes to DER with ToDer. Pkcs10Request then decodes the
 * subject, the public key and the extensions from the extensionRequest attribute, and
 * Pkcs10PublicKey rebuilds an RSA or ECDsa key so its size can be read. Inspect sorts the
 * extensions into SANs, EKUs and the template name, and reads the signature algorithm separately
 * from the outer sequence. BuildPlainText renders everything as text. Any failure ends up in
 * ParseError and a guidance text; nothing is thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lordalin.Services;

namespace Lordalin.Services;

/// <summary>
/// PKCS#10 request read-out for the UI. Decodes the .req/.csr via .NET's
/// CertificateRequest so the user sees the key, EKUs, SANs, and the
/// certificate template name embedded in the request before they submit.
/// This is READ-ONLY introspection.
/// </summary>
public sealed class CsrInfo
{
    public string SubjectDn { get; set; } = "";
    public string CommonName { get; set; } = "";
    public int KeySizeBits { get; set; }
    public string KeyAlgorithm { get; set; } = "";   // RSA / ECDSA
    public string SignatureAlgorithm { get; set; } = "";
    public List<string> SubjectAltNames { get; set; } = new();
    /// <summary>
    /// Each entry pairs the raw OID with the name from LdapService.EkuOidName; when the two are
    /// equal, the plain text shows the name only once.
    /// </summary>
    public List<(string Oid, string FriendlyName)> Ekus { get; set; } = new();
    /// <summary>Certificate template name from the request (V1 name or V2 OID). Null if absent.</summary>
    public string? EmbeddedTemplate { get; set; }
    /// <summary>
    /// True when the value came from the V2 extension (an OID), false for the V1 string name; it
    /// only means something when EmbeddedTemplate is non-null.
    /// </summary>
    public bool EmbeddedTemplateIsOid { get; set; }
    /// <summary>Friendly multi-line summary for the read-only text area.</summary>
    public string PlainText { get; set; } = "";
    /// <summary>Non-null when the file could not be decoded.</summary>
    public string? ParseError { get; set; }
    /// <summary>
    /// ParseError is only set in Inspect's catch block, so Ok is false exactly when decoding threw.
    /// </summary>
    public bool Ok => ParseError == null;
}

public static class CsrInspector
{
    // Microsoft certificate-request extensions.
    private const string OidTemplateV1 = "1.3.6.1.4.1.311.20.2"; // CertificateTemplateName (string)
    /// <summary>
    /// Only the leading template OID of this sequence is read; the major and minor version integers
    /// are ignored.
    /// </summary>
    private const string OidTemplateV2 = "1.3.6.1.4.1.311.21.7"; // CertificateTemplate (sequence: oid, major, minor)
    private const string OidSan = "2.5.29.17";
    private const string OidEku = "2.5.29.37";

    /// <summary>Parses a PKCS#10 file without signature validation. Errors are reported in ParseError, not thrown.</summary>
    public static CsrInfo Inspect(string filePath)
    {
        // Created outside the try block so that a failed read still returns an object carrying
        // ParseError and the error text.
        var info = new CsrInfo();
        try
        {
            var der = ToDer(File.ReadAllBytes(filePath));
            // We're inspecting, not CA-side-verifying, so skip signature validation.
            // The operator's CA still authenticates the request on submit.
            var req = Pkcs10Request.Load(der);

            info.SubjectDn = req.SubjectName.Name;
            // The CN is taken from the rendered DN string rather than from the ASN.1 structure; it
            // is empty when there is no CN.
            info.CommonName = ExtractRdn(info.SubjectDn, "CN");

            // Each getter checks the key OID and returns null on a mismatch, so at most one of
            // these is non-null; both are disposed once the size has been read.
            using (RSA? rsa = req.PublicKey.GetRSAPublicKey())
            using (ECDsa? ec = req.PublicKey.GetECDsaPublicKey())
            {
                if (rsa != null)
                {
                    info.KeyAlgorithm = "RSA";
                    info.KeySizeBits = rsa.KeySize;
                }
                else if (ec != null)
                {
                    info.KeyAlgorithm = "ECDSA";
                    info.KeySizeBits = ec.KeySize;
                }
                else
                {
                    // Any other algorithm leaves KeySizeBits at 0, so the plain text shows the
                    // algorithm name with no bit count.
                    info.KeyAlgorithm = req.PublicKey.Oid.FriendlyName ?? req.PublicKey.Oid.Value ?? "Unknown";
                }
            }

            // Holds only the extensions found inside the request's extensionRequest attribute;
            // other attributes are never added.
            foreach (var ext in req.CertificateExtensions)
            {
                string oid = ext.Oid?.Value ?? "";
                // Format(true) may give one name per line or a comma-joined list, so splitting on
                // CR, LF and commas yields one entry per name; "DNS Name=a, DNS Name=b" becomes
                // two entries.
                if (oid == OidSan)
                {
                    // AsnEncodedData.Format is a fine enough human rendering of the SAN list.
                    foreach (var raw in ext.Format(true).Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var t = raw.Trim();
                        if (t.Length > 0) info.SubjectAltNames.Add(t);
                    }
                }
                else if (oid == OidEku)
                {
                    try
                    {
                        // The raw extension is wrapped again so the typed EKU parser can decode
                        // it; if it throws, any EKUs already added stay and the rest are skipped.
                        var eku = new X509EnhancedKeyUsageExtension(new AsnEncodedData(ext.Oid, ext.RawData), ext.Critical);
                        foreach (var o in eku.EnhancedKeyUsages)
                            info.Ekus.Add((o.Value ?? "", LdapService.EkuOidName(o.Value ?? "")));
                    }
                    catch { /* ignore malformed EKU */ }
                }
                else if (oid == OidTemplateV2)
                {
                    // Sequence: [0].OID (template), [1].INTEGER major, [2].INTEGER minor.
                    var t = TryParseTemplateV2(ext.RawData);
                    // When a request carries both template extensions, whichever comes later in
                    // the extension list decides EmbeddedTemplate and the flag.
                    if (t != null) { info.EmbeddedTemplate = t; info.EmbeddedTemplateIsOid = true; }
                }
                else if (oid == OidTemplateV1)
                {
                    var t = TryParseTemplateV1(ext.RawData);
                    if (t != null) { info.EmbeddedTemplate = t; info.EmbeddedTemplateIsOid = false; }
                }
            }

            // Signature algorithm from the top-level SEQUENCE second element.
            info.SignatureAlgorithm = TryParseSignatureAlg(der);

            // Built last so the text reflects every field set above.
            info.PlainText = BuildPlainText(info);
        }
        catch (Exception ex)
        {
            info.ParseError = ex.Message;
            AppLogger.Verbose($"CsrInspector.Inspect: parse failed for '{filePath}': {ex.GetType().Name}: {ex.Message} [HRESULT 0x{ex.HResult:X8}]");
            // On failure PlainText is replaced wholesale, so no partially filled fields are shown.
            info.PlainText = "Could not decode this request:\n\n" + ex.Message + "\n\nEnsure the file is a PKCS#10 certificate request (.req / .csr, PEM or DER).";
        }
        return info;
    }

    // ----- de-armor + DN helpers -----

    private static byte[] ToDer(byte[] raw)
    {
        // Content-sniff rather than trust the extension: PEM if the text contains a BEGIN marker.
        try
        {
            string text = Encoding.ASCII.GetString(raw);
            // The lazy group captures the base64 body between the first BEGIN and END markers;
            // because \s is allowed, line breaks inside the body are kept, and
            // Convert.FromBase64String skips whitespace.
            var pem = System.Text.RegularExpressions.Regex.Match(text, "-----BEGIN [^-]+-----(?<b64>[A-Za-z0-9+/=\\s]*)-----END [^-]+-----");
            if (text.Contains("-----BEGIN", StringComparison.Ordinal) && pem.Success)
            {
                // Invalid base64 throws here, the catch returns the raw bytes, and the DER parse
                // in Inspect then reports the error.
                return Convert.FromBase64String(pem.Groups["b64"].Value);
            }
        }
        catch { /* fall through to raw bytes */ }
        // Reached for binary DER files and for any text that did not yield a PEM body.
        return raw;
    }

    /// <summary>Returns the value of the first RDN whose tag matches (CN, O, etc.).</summary>
    private static string ExtractRdn(string dn, string tag)
    {
        // Walk a very lightweight pattern so we don't need X500DistinguishedName augmentation.
        foreach (var pair in dn.Split(','))
        {
            var p = pair.Trim();
            // The tag is matched case-insensitively and must be followed by "="; for "CN=host1,
            // O=Example" and tag "CN" the result is "host1". The first match wins.
            if (p.StartsWith(tag + "=", StringComparison.OrdinalIgnoreCase))
                return p[(tag.Length + 1)..].Trim();
        }
        return "";
    }

    private static string? TryParseTemplateV2(byte[] rawExt)
    {
        try
        {
            var r = new AsnReader(rawExt, AsnEncodingRules.DER);
            var seq = r.ReadSequence();
            // A malformed value, or one that does not start with a SEQUENCE and an OID, makes the
            // catch return null, and no template is recorded.
            return seq.ReadObjectIdentifier();
        }
        catch { return null; }
    }

    private static string? TryParseTemplateV1(byte[] rawExt)
    {
        // V1 is a BMPString (code 30) or UTF8String.
        try
        {
            var r = new AsnReader(rawExt, AsnEncodingRules.DER);
            // BMPString is tried first; if the tag differs, the fallback starts a new reader from
            // the first byte and tries UTF8String. If both fail, the result is null.
            var s = r.ReadCharacterString(UniversalTagNumber.BMPString);
            return s;
        }
        catch
        {
            try
            {
                var r = new AsnReader(rawExt, AsnEncodingRules.DER);
                return r.ReadCharacterString(UniversalTagNumber.UTF8String);
            }
            catch { return null; }
        }
    }

    private static string TryParseSignatureAlg(byte[] der)
    {
        try
        {
            var top = new AsnReader(der, AsnEncodingRules.DER);
            var seq = top.ReadSequence();
            // certificationRequestInfo is skipped whole, so the next element read is the
            // signatureAlgorithm sequence.
            var _ = seq.ReadEncodedValue(); // certificationRequestInfo, skip.
            var sigAlg = seq.ReadSequence();
            var oid = sigAlg.ReadObjectIdentifier();
            // Any decoding failure returns "", and BuildPlainText then leaves out the "Signed
            // with" line.
            return SigAlgName(oid);
        }
        catch { return ""; }
    }

    /// <summary>
    /// OIDs not listed are returned unchanged, so the text still shows the algorithm's dotted form.
    /// </summary>
    private static string SigAlgName(string oid) => oid switch
    {
        "1.2.840.113549.1.1.5" => "SHA1 with RSA",
        "1.2.840.113549.1.1.11" => "SHA-256 with RSA",
        "1.2.840.113549.1.1.12" => "SHA-384 with RSA",
        "1.2.840.113549.1.1.13" => "SHA-512 with RSA",
        "1.2.840.113549.1.1.10" => "RSASSA-PSS",
        "1.2.840.10045.4.3.2" => "SHA-256 with ECDSA",
        "1.2.840.10045.4.3.3" => "SHA-384 with ECDSA",
        "1.2.840.10045.4.3.4" => "SHA-512 with ECDSA",
        _ => oid
    };

    /// <summary>Human read-out for the PlainText text control.</summary>
    private static string BuildPlainText(CsrInfo i)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Subject");
        sb.AppendLine($"    {(string.IsNullOrWhiteSpace(i.SubjectDn) ? "(empty)" : i.SubjectDn)}");
        sb.AppendLine();
        sb.AppendLine("Public key");
        // TrimEnd drops the trailing space when no size is known: "    RSA 2048-bit" against "
        // Unknown".
        sb.AppendLine(("    " + i.KeyAlgorithm + " " + (i.KeySizeBits > 0 ? i.KeySizeBits + "-bit" : "")).TrimEnd());
        if (!string.IsNullOrWhiteSpace(i.SignatureAlgorithm))
            sb.AppendLine($"    Signed with {i.SignatureAlgorithm}");
        sb.AppendLine();
        sb.AppendLine("Subject Alternative Names");
        if (i.SubjectAltNames.Count == 0) sb.AppendLine("    (none)");
        else foreach (var s in i.SubjectAltNames) sb.AppendLine($"    {s}");
        sb.AppendLine();
        sb.AppendLine("Requested usages (EKU)");
        if (i.Ekus.Count == 0) sb.AppendLine("    (none specified)");
        else foreach (var (oid, name) in i.Ekus)
            sb.AppendLine($"    {name}{(name == oid ? "" : $"  ({oid})")}");
        sb.AppendLine();
        sb.AppendLine("Certificate template in request");
        sb.AppendLine(i.EmbeddedTemplate == null
            ? "    (none — choose one below)"
            : $"    {i.EmbeddedTemplate}{(i.EmbeddedTemplateIsOid ? "  (OID)" : "")}");
        // TrimEnd removes the final newline added by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}

/// <summary>
/// The parts of a PKCS#10 request the inspector reads (subject, public key, requested extensions),
/// decoded without signature validation. Stands in for CertificateRequest.LoadSigningRequest,
/// which .NET Framework does not have.
/// </summary>
internal sealed class Pkcs10Request
{
    private const string OidExtensionRequest = "1.2.840.113549.1.9.14";

    /// <summary>
    /// Placeholder values are replaced by Load; PublicKey is null only on an instance that Load did
    /// not create.
    /// </summary>
    public X500DistinguishedName SubjectName { get; private set; } = new X500DistinguishedName("");
    public Pkcs10PublicKey PublicKey { get; private set; } = null!;
    public List<X509Extension> CertificateExtensions { get; } = new();

    public static Pkcs10Request Load(byte[] der)
    {
        var req = new Pkcs10Request();
        // The outer SEQUENCE holds info, signatureAlgorithm and signature; only the info part is
        // decoded here.
        var top = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        var info = top.ReadSequence();                       // CertificationRequestInfo
        info.ReadInteger();                                  // version
        // The subject Name is passed to X500DistinguishedName as its raw encoded bytes.
        req.SubjectName = new X500DistinguishedName(info.ReadEncodedValue().ToArray());
        var spki = info.ReadSequence();                      // SubjectPublicKeyInfo
        var alg = spki.ReadSequence();
        string keyOid = alg.ReadObjectIdentifier();
        // The parameters are optional: for EC they hold the curve OID, which GetECDsaPublicKey
        // needs; null when absent.
        byte[]? keyParams = alg.HasData ? alg.ReadEncodedValue().ToArray() : null;
        // The unused-bit count of the BIT STRING is discarded; the key bytes are used as they are.
        byte[] keyBits = spki.ReadBitString(out _);
        req.PublicKey = new Pkcs10PublicKey(keyOid, keyParams, keyBits);
        // The [0] attribute set is treated as optional; a request without it yields an empty
        // extension list.
        if (info.HasData)
        {
            var attrs = info.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
            while (attrs.HasData)
            {
                var attr = attrs.ReadSequence();
                string attrOid = attr.ReadObjectIdentifier();
                var values = attr.ReadSetOf();
                // ReadSetOf has already consumed this attribute's values, so skipping
                // non-extension attributes leaves the reader positioned at the next attribute.
                if (attrOid != OidExtensionRequest) continue;
                // Only the first value of the extensionRequest set is read, as a SEQUENCE of
                // extensions.
                var exts = values.ReadSequence();
                while (exts.HasData)
                {
                    var ext = exts.ReadSequence();
                    string extOid = ext.ReadObjectIdentifier();
                    // The critical BOOLEAN may be omitted, in which case it is false; peeking at
                    // the tag first keeps the OCTET STRING from being read as the flag.
                    bool critical = ext.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean) && ext.ReadBoolean();
                    // The OCTET STRING contents become the extension's RawData, which the
                    // inspector later decodes.
                    byte[] value = ext.ReadOctetString();
                    req.CertificateExtensions.Add(new X509Extension(new Oid(extOid), value, critical));
                }
            }
        }
        return req;
    }
}

/// <summary>Subject public key of a <see cref="Pkcs10Request"/>.</summary>
internal sealed class Pkcs10PublicKey
{
    private readonly byte[]? _params;
    private readonly byte[] _key;

    public Pkcs10PublicKey(string oid, byte[]? parameters, byte[] key)
    {
        Oid = new Oid(oid); _params = parameters; _key = key;
    }

    public Oid Oid { get; }

    public RSA? GetRSAPublicKey()
    {
        // DER adds a leading 0x00 when the high bit is set, so a 2048-bit modulus arrives as 257
        // bytes; stripping the zero bytes gives 256 bytes and KeySize reports 2048.
        if (Oid.Value != "1.2.840.113549.1.1.1") return null;
        var seq = new AsnReader(_key, AsnEncodingRules.DER).ReadSequence();
        var p = new RSAParameters
        {
            Modulus = seq.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray(),
            Exponent = seq.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray(),
        };
        var rsa = RSA.Create();
        rsa.ImportParameters(p);
        return rsa;
    }

    public ECDsa? GetECDsaPublicKey()
    {
        if (Oid.Value != "1.2.840.10045.2.1" || _params == null) return null;
        // The named-curve OID comes from the algorithm parameters saved by Load.
        string curve = new AsnReader(_params, AsnEncodingRules.DER).ReadObjectIdentifier();
        // The first byte is the point format marker and the rest is split evenly into X and Y; a
        // 65-byte P-256 key gives len 32.
        int len = (_key.Length - 1) / 2;
        var ec = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.CreateFromValue(curve),
            Q = new ECPoint { X = _key.Skip(1).Take(len).ToArray(), Y = _key.Skip(1 + len).Take(len).ToArray() },
        });
        return ec;
    }
}
