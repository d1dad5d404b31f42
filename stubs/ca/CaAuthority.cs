// Stand-in for the AD CS CA service itself (certsrv.exe with the enterprise policy module): takes
// requests, applies the template policy (issue / pending / deny), signs certificates, resubmits,
// denies, revokes and publishes CRLs, all on the request table of CaStore.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lordalin.Stubs.Ca;

public static class CaAuthority
{
    // DB_DISP_* (Request.Disposition column)
    public const int DB_DISP_ACTIVE = 8, DB_DISP_PENDING = 9, DB_DISP_ISSUED = 20, DB_DISP_REVOKED = 21,
                     DB_DISP_ERROR = 30, DB_DISP_DENIED = 31;
    // CR_DISP_* (ICertRequest::Submit / ICertAdmin::ResubmitRequest)
    public const int CR_DISP_INCOMPLETE = 0, CR_DISP_ERROR = 1, CR_DISP_DENIED = 2, CR_DISP_ISSUED = 3,
                     CR_DISP_ISSUED_OUT_OF_BAND = 4, CR_DISP_UNDER_SUBMISSION = 5, CR_DISP_REVOKED = 6;

    public const int CERTSRV_E_UNSUPPORTED_CERT_TYPE = unchecked((int)0x80094800);
    public const int CERTSRV_E_NO_CERT_TYPE = unchecked((int)0x80094801);
    public const int CRYPT_E_ASN1_BADTAG = unchecked((int)0x8009310B);
    public const int E_INVALIDARG = unchecked((int)0x80070057);
    public const int CERTSRV_E_BAD_REQUESTSTATUS = unchecked((int)0x80094003);
    public const int E_NOTFOUND = unchecked((int)0x80070490);

    public static string DefaultIdentity =>
        "LORDALIN\\" + (string.IsNullOrEmpty(Environment.UserName) ? "Administrator" : Environment.UserName);

    public static int ToCrDisp(int dbDisp) => dbDisp switch
    {
        DB_DISP_PENDING or DB_DISP_ACTIVE => CR_DISP_UNDER_SUBMISSION,
        DB_DISP_ISSUED => CR_DISP_ISSUED,
        DB_DISP_REVOKED => CR_DISP_REVOKED,
        DB_DISP_DENIED => CR_DISP_DENIED,
        DB_DISP_ERROR => CR_DISP_ERROR,
        _ => CR_DISP_INCOMPLETE,
    };

    public static string DispositionLabel(int dbDisp) => dbDisp switch
    {
        DB_DISP_ACTIVE => "Active",
        DB_DISP_PENDING => "Pending",
        DB_DISP_ISSUED => "Issued",
        DB_DISP_REVOKED => "Revoked",
        DB_DISP_ERROR => "Error",
        DB_DISP_DENIED => "Denied",
        _ => "Unknown",
    };

    // ─── creation ─────────────────────────────────────────────────────────

    /// <summary>Creates a CA: a 2048-bit RSA key and a self-signed CA certificate "CN=name, DC=lordalin, DC=test".</summary>
    public static CaDb CreateCa(string host, string name, IEnumerable<CaTemplate> templates, string securitySddl)
    {
        var folder = CaStore.FolderOf(name);
        Directory.CreateDirectory(folder);
        using var rsa = RSA.Create();
        if (rsa.KeySize != 2048) rsa.KeySize = 2048;
        var p = rsa.ExportParameters(true);
        var subject = CaCrypto.EncodeName(new[] { ("DC", "test"), ("DC", "lordalin"), ("CN", name) });
        var spki = CaCrypto.RsaSpki(p);
        var keyId = CaCrypto.KeyIdentifier(spki);
        var now = DateTime.UtcNow;
        var spec = new CaCrypto.CertSpec
        {
            Serial = NewSerial(0),
            IssuerRaw = subject,
            SubjectRaw = subject,
            SubjectPublicKeyInfo = spki,
            NotBeforeUtc = now.AddMinutes(-10),
            NotAfterUtc = now.AddYears(10),
        };
        spec.Extensions.Add(("2.5.29.15", false, CaCrypto.KeyUsage(0x86)));
        spec.Extensions.Add(("2.5.29.19", true, CaCrypto.BasicConstraints(true)));
        spec.Extensions.Add(("2.5.29.14", false, CaCrypto.OctetString(keyId)));
        spec.Extensions.Add(("1.3.6.1.4.1.311.21.1", false, new byte[] { 0x02, 0x01, 0x00 })); // CA Version V0.0
        var der = CaCrypto.SignCertificate(spec, rsa);

        var db = new CaDb
        {
            Host = host,
            Name = name,
            Subject = CaCrypto.NameToString(subject),
            Key = CaRsaKey.From(p),
            CertificateB64 = Convert.ToBase64String(der),
            KeyIdHex = CaCrypto.Hex(keyId),
            SecuritySddl = securitySddl,
            Templates = templates.ToList(),
            Folder = folder,
        };
        File.WriteAllBytes(db.CertPath, der);
        CopyToCertEnroll(db.CertPath, name + ".cer");
        CaStore.Save(db);
        return db;
    }

    /// <summary>Where AD CS keeps %windir%\System32\CertSrv\CertEnroll: every CA's certificate (&lt;CA&gt;.cer) and CRL (&lt;CA&gt;.crl) side by side.</summary>
    public static string CertEnrollFolder => Path.Combine(CaStore.Root, "CertEnroll");

    private static void CopyToCertEnroll(string source, string fileName)
    {
        Directory.CreateDirectory(CertEnrollFolder);
        File.Copy(source, Path.Combine(CertEnrollFolder, fileName), true);
    }

    public static byte[] NewSerial(int requestId)
    {
        // AD CS style: a leading 0x61, the request id, then random bytes.
        var b = new byte[13];
        b[0] = 0x61;
        b[1] = (byte)(requestId >> 24); b[2] = (byte)(requestId >> 16); b[3] = (byte)(requestId >> 8); b[4] = (byte)requestId;
        using var rng = RandomNumberGenerator.Create();
        var rnd = new byte[8];
        rng.GetBytes(rnd);
        Array.Copy(rnd, 0, b, 5, 8);
        return b;
    }

    // ─── submit / policy ──────────────────────────────────────────────────

    /// <summary>Parses "Name:Value" pairs separated by newlines (ICertRequest strAttributes / certreq -attrib, where "\n" may be literal).</summary>
    public static Dictionary<string, string> ParseAttributes(string? attributes)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (attributes ?? "").Replace("\\n", "\n").Split('\n'))
        {
            int c = line.IndexOf(':');
            if (c <= 0) continue;
            d[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
        }
        return d;
    }

    /// <summary>Keeps a request in the table with its disposition: issued when the template allows, pending when it asks for approval, denied or failed otherwise.</summary>
    public static CaRequest Submit(CaDb db, string requestText, string? attributes, string? requester = null)
    {
        var r = new CaRequest
        {
            RequestId = db.NextRequestId++,
            SubmittedWhenUtc = DateTime.UtcNow,
            RequesterName = requester ?? DefaultIdentity,
            CallerName = requester ?? DefaultIdentity,
            RequestAttributes = (attributes ?? "").Replace("\\n", "\n"),
        };
        db.Requests.Add(r);

        ParsedCsr csr;
        byte[] der;
        try
        {
            der = CaCrypto.DecodeRequestText(requestText);
            r.RawRequestB64 = Convert.ToBase64String(der);
            csr = CaCrypto.ParseCsr(der);
        }
        catch (Exception ex)
        {
            r.RawRequestB64 = r.RawRequestB64.Length > 0 ? r.RawRequestB64 : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(requestText ?? ""));
            r.Disposition = DB_DISP_ERROR;
            r.StatusCode = ex is CryptographicException && ex.Message.Contains("NTE_BAD_SIGNATURE") ? unchecked((int)0x80090006) : CRYPT_E_ASN1_BADTAG;
            r.DispositionMessage = ex is CryptographicException && ex.Message.Contains("NTE_BAD_SIGNATURE")
                ? "Error Verifying Request Signature or Signing Certificate " + ex.Message
                : "Error Parsing Request  ASN1 bad tag value met. 0x8009310b (ASN: 267 CRYPT_E_ASN1_BADTAG)";
            r.ResolvedWhenUtc = DateTime.UtcNow;
            if (ParseAttributes(attributes).TryGetValue("CertificateTemplate", out var ft))
                r.Template = FindTemplate(db, ft) is CaTemplate ftpl ? TemplateColumn(ftpl) : ft;
            return r;
        }
        r.RequestSubject = csr.Subject;
        r.Subject = csr.Subject;
        r.CommonName = CaCrypto.CommonNameOf(csr.SubjectRaw);

        var attrs = ParseAttributes(attributes);
        string templateRef = attrs.TryGetValue("CertificateTemplate", out var t) ? t
            : csr.NameValuePairs.TryGetValue("CertificateTemplate", out var nv) ? nv
            : CaCrypto.TemplateFromExtensions(csr.Extensions);
        if (string.IsNullOrWhiteSpace(templateRef))
        {
            Deny(r, CERTSRV_E_NO_CERT_TYPE,
                "Denied by Policy Module  0x80094801, The request does not contain a certificate template extension or the CertificateTemplate request attribute.");
            return r;
        }
        var tpl = FindTemplate(db, templateRef);
        if (tpl is null)
        {
            r.Template = templateRef;
            Deny(r, CERTSRV_E_UNSUPPORTED_CERT_TYPE,
                "Denied by Policy Module  0x80094800, The requested certificate template is not supported by this CA.");
            return r;
        }
        r.Template = TemplateColumn(tpl);
        if (tpl.PendAllRequests)
        {
            r.Disposition = DB_DISP_PENDING;
            r.StatusCode = 0;
            r.DispositionMessage = "Taken Under Submission";
            return r;
        }
        Issue(db, r, tpl);
        return r;
    }

    private static void Deny(CaRequest r, int status, string message)
    {
        r.Disposition = DB_DISP_DENIED;
        r.StatusCode = status;
        r.DispositionMessage = message;
        r.ResolvedWhenUtc = DateTime.UtcNow;
    }

    public static string TemplateColumn(CaTemplate tpl) => string.IsNullOrEmpty(tpl.Oid) ? tpl.Name : tpl.Oid;

    public static CaTemplate? FindTemplate(CaDb db, string nameOrOid) =>
        db.Templates.FirstOrDefault(x => string.Equals(x.Name, nameOrOid, StringComparison.OrdinalIgnoreCase)
                                      || (x.Oid.Length > 0 && x.Oid == nameOrOid));

    /// <summary>Signs the request with the CA key: subject and SANs from the CSR, EKU and template extension from the template.</summary>
    public static void Issue(CaDb db, CaRequest r, CaTemplate? tpl)
    {
        var der = Convert.FromBase64String(r.RawRequestB64);
        var csr = CaCrypto.ParseCsr(der);
        var caCert = new X509Certificate2(db.CertificateDer);
        var caNotAfter = caCert.NotAfter.ToUniversalTime();
        var now = DateTime.UtcNow;
        int days = tpl?.ValidityDays ?? 365;
        var notAfter = now.AddDays(days);
        if (notAfter > caNotAfter) notAfter = caNotAfter;

        var serial = NewSerial(r.RequestId);
        var keyId = CaCrypto.KeyIdentifier(csr.SubjectPublicKeyInfo);
        var spec = new CaCrypto.CertSpec
        {
            Serial = serial,
            IssuerRaw = caCert.SubjectName.RawData,
            SubjectRaw = csr.SubjectRaw,
            SubjectPublicKeyInfo = csr.SubjectPublicKeyInfo,
            NotBeforeUtc = now.AddMinutes(-10),
            NotAfterUtc = notAfter,
        };
        bool isCa = tpl?.IsCa ?? false;
        byte ku = isCa ? (byte)0x86 : csr.KeyAlgorithmOid == CaCrypto.OidRsa ? (byte)0xA0 : (byte)0x80;
        spec.Extensions.Add(("2.5.29.15", true, CaCrypto.KeyUsage(ku)));
        if (isCa) spec.Extensions.Add(("2.5.29.19", true, CaCrypto.BasicConstraints(true)));
        if (tpl is not null && tpl.Eku.Count > 0) spec.Extensions.Add(("2.5.29.37", false, CaCrypto.ExtendedKeyUsage(tpl.Eku)));
        var sanList = new List<string>();
        foreach (var e in csr.Extensions.Where(e => e.Oid == CaCrypto.OidSan))
        {
            spec.Extensions.Add((CaCrypto.OidSan, e.Critical, e.Value));
            sanList.AddRange(CaCrypto.ReadSan(e.Value));
        }
        var attrs = ParseAttributes(r.RequestAttributes);
        if (sanList.Count == 0 && attrs.TryGetValue("SAN", out var sanAttr) && sanAttr.Length > 0)
        {
            // certreq -attrib "SAN:dns=a&upn=b" (EDITF_ATTRIBUTESUBJECTALTNAME2)
            foreach (var part in sanAttr.Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                var kind = part.Substring(0, eq).Trim().ToLowerInvariant();
                var val = part.Substring(eq + 1).Trim();
                sanList.Add((kind == "email" ? "rfc822" : kind == "url" ? "uri" : kind) + ":" + val);
            }
            if (sanList.Count > 0) spec.Extensions.Add((CaCrypto.OidSan, false, CaCrypto.BuildSan(sanList)));
        }
        spec.Extensions.Add(("2.5.29.14", false, CaCrypto.OctetString(keyId)));
        spec.Extensions.Add(("2.5.29.35", false, CaCrypto.AuthorityKeyId(CaCrypto.FromHex(db.KeyIdHex))));
        spec.Extensions.Add(("2.5.29.31", false, CaCrypto.CrlDistributionPoint($"http://{db.Host}/CertEnroll/{db.Name}.crl")));
        if (tpl is not null)
        {
            spec.Extensions.Add(tpl.Oid.Length > 0
                ? (CaCrypto.OidTemplateInfo, false, CaCrypto.TemplateInfo(tpl.Oid, 100, 4))
                : (CaCrypto.OidTemplateName, false, CaCrypto.TemplateName(tpl.Name)));
        }

        byte[] certDer;
        using (var key = db.Key.ToRsa())
            certDer = CaCrypto.SignCertificate(spec, key);

        r.SerialNumber = CaCrypto.Hex(serial);
        r.NotBeforeUtc = spec.NotBeforeUtc;
        r.NotAfterUtc = spec.NotAfterUtc;
        r.Subject = csr.Subject;
        r.CommonName = CaCrypto.CommonNameOf(csr.SubjectRaw);
        r.Sans = sanList;
        r.Upn = sanList.Where(s => s.StartsWith("upn:", StringComparison.Ordinal)).Select(s => s.Substring(4)).FirstOrDefault() ?? "";
        r.Email = sanList.Where(s => s.StartsWith("rfc822:", StringComparison.Ordinal)).Select(s => s.Substring(7)).FirstOrDefault() ?? "";
        r.RawCertificateB64 = Convert.ToBase64String(certDer);
        using (var sha1 = SHA1.Create()) r.CertificateHash = CaCrypto.Hex(sha1.ComputeHash(certDer));
        r.PublicKeyAlgorithm = csr.KeyAlgorithmOid;
        r.PublicKeyLength = KeyLength(csr.SubjectPublicKeyInfo, csr.KeyAlgorithmOid);
        r.Disposition = DB_DISP_ISSUED;
        r.StatusCode = 0;
        r.DispositionMessage = "Issued";
        r.ResolvedWhenUtc = now;
    }

    private static int KeyLength(byte[] spki, string alg)
    {
        try
        {
            var seq = new System.Formats.Asn1.AsnReader(spki, System.Formats.Asn1.AsnEncodingRules.DER).ReadSequence();
            seq.ReadSequence();
            var key = seq.ReadBitString(out _);
            if (alg == CaCrypto.OidRsa)
            {
                var k = new System.Formats.Asn1.AsnReader(key, System.Formats.Asn1.AsnEncodingRules.DER).ReadSequence();
                var n = k.ReadIntegerBytes().ToArray();
                int len = n.Length - (n[0] == 0 ? 1 : 0);
                return len * 8;
            }
            return (key.Length - 1) / 2 * 8; // EC point: 04 | X | Y
        }
        catch { return 0; }
    }

    public static CaRequest Find(CaDb db, int requestId) =>
        db.Requests.FirstOrDefault(x => x.RequestId == requestId)
        ?? throw new CaException(E_NOTFOUND, $"Element not found. 0x80070490 (WIN32: 1168 ERROR_NOT_FOUND) -- request {requestId}");

    public static CaRequest FindBySerial(CaDb db, string serial)
    {
        var s = NormalizeSerial(serial);
        return db.Requests.FirstOrDefault(x => x.SerialNumber.Length > 0 && NormalizeSerial(x.SerialNumber) == s)
               ?? throw new CaException(E_NOTFOUND, $"Element not found. 0x80070490 (WIN32: 1168 ERROR_NOT_FOUND) -- serial {serial}");
    }

    public static string NormalizeSerial(string s) =>
        new string((s ?? "").Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant().TrimStart('0');

    // ─── admin actions ────────────────────────────────────────────────────

    /// <summary>ICertAdmin::ResubmitRequest: a pending (or denied/failed) request goes through issuance again.</summary>
    public static int Resubmit(CaDb db, int requestId)
    {
        var r = Find(db, requestId);
        if (r.Disposition is DB_DISP_ISSUED or DB_DISP_REVOKED)
            throw new CaException(CERTSRV_E_BAD_REQUESTSTATUS,
                $"The request's current status does not allow this operation. 0x80094003 (-2146877437 CERTSRV_E_BAD_REQUESTSTATUS) -- request {requestId}");
        if (r.Disposition == DB_DISP_ERROR)
            return CR_DISP_ERROR;
        var tpl = FindTemplate(db, r.Template);
        if (tpl is null)
        {
            Deny(r, CERTSRV_E_UNSUPPORTED_CERT_TYPE,
                "Denied by Policy Module  0x80094800, The requested certificate template is not supported by this CA.");
            return CR_DISP_DENIED;
        }
        Issue(db, r, tpl);
        r.DispositionMessage = "Resubmitted by " + DefaultIdentity;
        return CR_DISP_ISSUED;
    }

    /// <summary>ICertAdmin::DenyRequest: only a pending request can be denied.</summary>
    public static void DenyPending(CaDb db, int requestId)
    {
        var r = Find(db, requestId);
        if (r.Disposition != DB_DISP_PENDING)
            throw new CaException(CERTSRV_E_BAD_REQUESTSTATUS,
                $"The request's current status does not allow this operation. 0x80094003 (-2146877437 CERTSRV_E_BAD_REQUESTSTATUS) -- request {requestId}");
        Deny(r, 0, "Denied by " + DefaultIdentity);
    }

    /// <summary>ICertAdmin::RevokeCertificate. Reason 8 (CRL_REASON_REMOVE_FROM_CRL) releases a certificate on hold.</summary>
    public static void Revoke(CaDb db, string serial, int reason, DateTime? whenUtc)
    {
        var r = FindBySerial(db, serial);
        if (reason == 8)
        {
            if (r.Disposition != DB_DISP_REVOKED || r.RevokedReason != 6)
                throw new CaException(E_INVALIDARG, "The parameter is incorrect. 0x80070057 (WIN32: 87 ERROR_INVALID_PARAMETER) -- only a certificate on hold can be unrevoked");
            r.Disposition = DB_DISP_ISSUED;
            r.RevokedWhenUtc = null;
            r.RevokedEffectiveWhenUtc = null;
            r.RevokedReason = 0;
            r.DispositionMessage = "Unrevoked by " + DefaultIdentity;
            return;
        }
        if (r.Disposition != DB_DISP_ISSUED && !(r.Disposition == DB_DISP_REVOKED && r.RevokedReason == 6))
            throw new CaException(CERTSRV_E_BAD_REQUESTSTATUS,
                $"The request's current status does not allow this operation. 0x80094003 (-2146877437 CERTSRV_E_BAD_REQUESTSTATUS) -- serial {serial}");
        var now = DateTime.UtcNow;
        r.Disposition = DB_DISP_REVOKED;
        r.RevokedWhenUtc = now;
        r.RevokedEffectiveWhenUtc = whenUtc ?? now;
        r.RevokedReason = reason;
        r.DispositionMessage = "Revoked by " + DefaultIdentity;
    }

    /// <summary>certutil -deleterow: removes one row.</summary>
    public static void DeleteRow(CaDb db, int requestId)
    {
        var r = Find(db, requestId);
        db.Requests.Remove(r);
    }

    /// <summary>Signs and writes a new base CRL (&lt;CA&gt;.crl in the CA folder); returns its path.</summary>
    public static string PublishCrl(CaDb db)
    {
        var now = DateTime.UtcNow;
        var next = now.AddDays(db.CrlPeriodDays <= 0 ? 7 : db.CrlPeriodDays);
        db.CrlNumber++;
        var caCert = new X509Certificate2(db.CertificateDer);
        var revoked = db.Requests
            .Where(x => x.Disposition == DB_DISP_REVOKED && x.SerialNumber.Length > 0)
            .Select(x => (CaCrypto.FromHex(x.SerialNumber), x.RevokedEffectiveWhenUtc ?? x.RevokedWhenUtc ?? now, x.RevokedReason));
        byte[] crl;
        using (var key = db.Key.ToRsa())
            crl = CaCrypto.SignCrl(caCert.SubjectName.RawData, CaCrypto.FromHex(db.KeyIdHex), db.CrlNumber, now, next, revoked, key);
        Directory.CreateDirectory(db.Folder);
        var tmp = db.CrlPath + ".tmp";
        File.WriteAllBytes(tmp, crl);
        if (File.Exists(db.CrlPath)) File.Delete(db.CrlPath);
        File.Move(tmp, db.CrlPath);
        CopyToCertEnroll(db.CrlPath, db.Name + ".crl");
        db.CrlThisUpdateUtc = now;
        db.CrlNextUpdateUtc = next;
        return db.CrlPath;
    }
}
