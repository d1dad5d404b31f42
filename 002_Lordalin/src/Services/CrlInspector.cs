using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;

namespace Lordalin.Services;

/// <summary>
/// A revoked entry from a CRL, annotated against the current DB state.
/// </summary>
public sealed class CrlRevokedEntry
{
    /// <summary>Hex serial, normalised (no leading zeroes, uppercase).</summary>
    public string SerialHex { get; set; } = "";
    public DateTime RevocationDate { get; set; }
    public int? ReasonCode { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>False when the CA no longer has the cert.</summary>
    public bool ExistsOnCa { get; set; } = true;
    /// <summary>False when the DB no longer holds the cert at all.</summary>
    public bool InDb { get; set; }
    public DateTime? NotAfter { get; set; }
    public bool Expired => NotAfter.HasValue && NotAfter.Value < DateTime.Now;
}

/// <summary>Minimal parse of an RFC 5280 CertificateList (CRL).</summary>
public sealed class CrlData
{
    public string Issuer { get; set; } = "";
    public DateTime ThisUpdate { get; set; }
    public DateTime? NextUpdate { get; set; }
    public string SignatureAlgorithm { get; set; } = "";
    public List<CrlRevokedEntry> Entries { get; set; } = new();
    public string? ParseError { get; set; }
    public bool Ok => ParseError == null;

    // CRL-number (issuer-scoped, monotonic) and Delta-CRL indicators.
    public BigInteger? CrlNumber { get; set; }
    public bool IsDelta { get; set; }

    /// <summary>Hex of the CRL's Authority Key Identifier (keyIdentifier), if
    /// present. Used to decide whether an issuing-CA certificate belongs to
    /// this CRL — subject DN alone is not unique across cross-signed CAs.</summary>
    public string AkiHex { get; set; } = "";
}

/// <summary>
/// Parses a CRL's revoked-cert list via BCL AsnReader.
/// </summary>
public static class CrlInspector
{
    /// <summary>
    /// Never throws: any structural failure is captured in ParseError, so callers check Ok rather
    /// than catching. Entries and fields read before the failure are kept, so a partial CRL still
    /// reports what was readable.
    /// </summary>
    public static CrlData Parse(byte[] der)
    {
        var data = new CrlData();
        try
        {
            // Read as BER rather than DER so leniently encoded CRLs still parse; the outer
            // CertificateList signature fields after TBSCertList are never read.
            var certList = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
            var tbs = certList.ReadSequence();              // TBSCertList

            // version (optional INTEGER)
            if (tbs.PeekTag() == new Asn1Tag(UniversalTagNumber.Integer))
                tbs.ReadInteger();
            var sigAlg = tbs.ReadSequence();
            data.SignatureAlgorithm = SigAlgName(sigAlg.ReadObjectIdentifier());
            // The issuer is taken as raw encoded bytes so a malformed Name only degrades to a
            // placeholder instead of aborting the whole parse.
            var issuerSeq = tbs.ReadEncodedValue().ToArray();
            try
            {
                data.Issuer = new X500DistinguishedName(issuerSeq).Name;
            }
            catch
            {
                data.Issuer = "(unparsed issuer)";
            }
            data.ThisUpdate = ReadTime(tbs);
            // nextUpdate is optional in the CRL; peeking for a time tag keeps a following
            // revokedCertificates SEQUENCE or [0] extensions from being consumed as a time.
            if (tbs.HasData && IsTimeTag(tbs.PeekTag()))
                data.NextUpdate = ReadTime(tbs);

            if (tbs.HasData)
            {
                // revokedCertificates OPTIONAL — SEQUENCE OF until the [0] extensions tag
                if (tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                {
                    var revList = tbs.ReadSequence();
                    while (revList.HasData)
                    {
                        AsnReader entry;
                        // A failure to read the entry's own TLV means later entries cannot be
                        // located, so the loop stops instead of retrying on the same bytes.
                        try { entry = revList.ReadSequence(); }
                        catch (Exception ex)
                        {
                            // Remaining bytes aren't a valid TLV — stream is
                            // misaligned from here on. Keep what parsed so far.
                            AppLogger.Verbose(
                                $"CrlInspector.Parse: revoked-list stream misaligned after {data.Entries.Count} entries: {ex.Message}");
                            break;
                        }
                        // Errors inside an entry's content are contained here: the entry's outer
                        // TLV was already consumed, so the next sibling is still aligned.
                        try
                        {
                            var serial = entry.ReadIntegerBytes().ToArray();
                            var date = ReadTime(entry);
                            var rec = new CrlRevokedEntry
                            {
                                SerialHex = NormalizeSerialBytes(serial),
                                RevocationDate = date
                            };
                            // A bad reason extension leaves ReasonCode null and Reason empty but
                            // still keeps the entry.
                            try { ParseEntryReason(entry, rec); } catch { }
                            data.Entries.Add(rec);
                        }
                        catch (Exception ex)
                        {
                            // One malformed entry shouldn't discard its valid siblings.
                            AppLogger.Verbose(
                                $"CrlInspector.Parse: skipped a malformed revoked entry (#{data.Entries.Count + 1}): {ex.Message}");
                        }
                    }
                }
            }

            // Runs after the revoked list so the reader is positioned at the optional [0] tag; an
            // error in it is contained there and never sets ParseError.
            ParseCrlExtensions(tbs, data);
        }
        catch (Exception ex)
        {
            data.ParseError = ex.Message;
            AppLogger.Verbose(
                $"CrlInspector.Parse: failed ({der?.Length ?? 0} bytes): {ex.GetType().Name}: {ex.Message} [HRESULT 0x{ex.HResult:X8}]");
        }
        return data;
    }

    /// <summary>Reads a revoked entry's reasonCode out of its tail extensions SEQUENCE, if present.</summary>
    private static void ParseEntryReason(AsnReader entry, CrlRevokedEntry rec)
    {
        // Entry extensions are optional; without them the entry keeps no reason code.
        if (!entry.HasData || !entry.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence)) return;
        var exts = entry.ReadSequence();
        while (exts.HasData)
        {
            AsnReader ext;
            try { ext = exts.ReadSequence(); }
            catch { break; }
            try
            {
                var oid = ext.ReadObjectIdentifier();
                // The critical flag is optional BOOLEAN defaulting to false; it is read only to
                // reach extnValue.
                if (ext.HasData && ext.PeekTag() == new Asn1Tag(UniversalTagNumber.Boolean))
                    ext.ReadBoolean();
                var inner = ext.ReadOctetString();
                if (oid == "2.5.29.21")        // id-ce-reasonCode → ENUMERATED
                {
                    var er = new AsnReader(inner, AsnEncodingRules.BER);
                    // ENUMERATED content may span several bytes when the
                    // code exceeds 127, and ReadEnumeratedBytes strips the
                    // tag/length octets — so the value is the content's LAST byte.
                    var en = er.ReadEnumeratedBytes().ToArray();
                    // Only the last content byte is kept, so codes up to 255 map exactly. For
                    // example content 00 FF gives 255, an empty value gives 0.
                    int reason = en.Length == 0 ? 0 : en[^1];
                    rec.ReasonCode = reason;
                    rec.Reason = CrlReasonText(reason);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Code 7 is unassigned, so it falls through to the generic "Reason 7" text like any unknown
    /// code.
    /// </summary>
    private static string CrlReasonText(int code) => code switch
    {
        0 => "Unspecified",
        1 => "Key compromise",
        2 => "CA compromise",
        3 => "Affiliation changed",
        4 => "Superseded",
        5 => "Cessation of operation",
        6 => "Certificate hold",
        8 => "Remove from CRL",
        9 => "Privilege withdrawn",
        10 => "AA compromise",
        _ => $"Reason {code}"
    };

    /// <summary>Reads the CRL extension block ([0] EXPLICIT Extensions): crlNumber, deltaCRLIndicator, authorityKeyIdentifier.</summary>
    private static void ParseCrlExtensions(AsnReader tbs, CrlData data)
    {
        try
        {
            var explicitTag0 = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
            // Absent extensions are normal for older CRLs; CrlNumber stays null, IsDelta false and
            // AkiHex empty.
            if (!tbs.HasData || tbs.PeekTag() != explicitTag0) return;
            var extsWrapper = tbs.ReadSequence(explicitTag0);   // [0] EXPLICIT
            var exts = extsWrapper.ReadSequence();              // SEQUENCE OF Extension
            while (exts.HasData)
            {
                AsnReader ext;
                try { ext = exts.ReadSequence(); }
                catch { break; }
                try
                {
                    var oid = ext.ReadObjectIdentifier();
                    if (ext.HasData && ext.PeekTag() == new Asn1Tag(UniversalTagNumber.Boolean)) ext.ReadBoolean();
                    var inner = ext.ReadOctetString();
                    // Presence alone marks a delta CRL; its base CRL number is not read.
                    if (oid == "2.5.29.27")            // id-ce-deltaCRLIndicator
                        data.IsDelta = true;
                    else if (oid == "2.5.29.20")       // id-ce-cRLNumber
                        data.CrlNumber = new AsnReader(inner, AsnEncodingRules.BER).ReadInteger();
                    else if (oid == "2.5.29.35")       // id-ce-authorityKeyIdentifier → AKI SEQ{keyIdentifier [0] OCTET STRING}
                    {
                        var akiSeq = new AsnReader(inner, AsnEncodingRules.BER).ReadSequence();
                        var akiKeyIdTag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: false);
                        // Only the keyIdentifier form is used; an AKI carrying just issuer and
                        // serial leaves AkiHex empty.
                        if (akiSeq.HasData && akiSeq.PeekTag().HasSameClassAndValue(akiKeyIdTag))
                            data.AkiHex = Convert.ToHexString(akiSeq.ReadOctetString(akiKeyIdTag));
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Verbose($"CrlInspector.ParseCrlExtensions: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Normalises a serial to the form LDAP certs use: uppercase hex, leading zeroes stripped.</summary>
    public static string NormalizeSerial(string raw)
    {
        // Null or whitespace gives "" while an all-zero serial gives "0", so an absent serial
        // never matches a zero serial.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Strip any non-hex chars (spaces, dashes, colons)
        var hex = new string(Array.FindAll(raw.ToCharArray(), Uri.IsHexDigit));
        hex = hex.TrimStart('0');
        return hex.Length == 0 ? "0" : hex.ToUpperInvariant();
    }

    private static string NormalizeSerialBytes(byte[] serialBytes)
    {
        int start = 0;
        while (start < serialBytes.Length - 1 && serialBytes[start] == 0) start++;   // strip leading zero pad
        // TrimStart also drops a zero high nibble. For example bytes 00 0A 1B give "0A1B" and then
        // "A1B", matching the text form from NormalizeSerial.
        var hex = Convert.ToHexString(serialBytes, start, serialBytes.Length - start).TrimStart('0');
        return hex.Length == 0 ? "0" : hex;
    }

    private static bool IsTimeTag(Asn1Tag t) =>
        t == new Asn1Tag(UniversalTagNumber.UtcTime) ||
        t == new Asn1Tag(UniversalTagNumber.GeneralizedTime);

    /// <summary>
    /// Times are returned in local time, which must be compared with DateTime.Now as Expired does.
    /// An unknown tag is skipped to keep the reader aligned and yields DateTime.MinValue.
    /// </summary>
    private static DateTime ReadTime(AsnReader r)
    {
        var tag = r.PeekTag();
        if (tag == new Asn1Tag(UniversalTagNumber.UtcTime))
            return r.ReadUtcTime().UtcDateTime.ToLocalTime();
        if (tag == new Asn1Tag(UniversalTagNumber.GeneralizedTime))
            return r.ReadGeneralizedTime().UtcDateTime.ToLocalTime();
        r.ReadEncodedValue(); // unknown type — skip
        return DateTime.MinValue;
    }

    /// <summary>
    /// Unlisted algorithms are shown as their dotted OID.
    /// </summary>
    private static string SigAlgName(string oid) => oid switch
    {
        "1.2.840.113549.1.1.5" => "SHA1 with RSA",
        "1.2.840.113549.1.1.11" => "SHA-256 with RSA",
        "1.2.840.113549.1.1.12" => "SHA-384 with RSA",
        "1.2.840.113549.1.1.13" => "SHA-512 with RSA",
        "1.2.840.10045.4.3.2" => "SHA-256 with ECDSA",
        "1.2.840.10045.4.3.3" => "SHA-384 with ECDSA",
        _ => oid
    };
}
