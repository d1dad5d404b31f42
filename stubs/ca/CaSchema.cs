// Stand-in for the AD CS database schema (the column names, display names and types that ICertView and
// certutil -view show for the Request+Certificate table).
namespace Lordalin.Stubs.Ca;

public sealed class CaColumn
{
    public const int PROPTYPE_LONG = 1, PROPTYPE_DATE = 2, PROPTYPE_BINARY = 3, PROPTYPE_STRING = 4;

    public string Name = "";
    public string DisplayName = "";
    public int Type;
    public bool Indexed;
    public Func<CaRequest, CaDb, object?> Get = (_, _) => null;
}

public static class CaSchema
{
    private static object? S(string? s) => string.IsNullOrEmpty(s) ? null : s;
    private static object? D(DateTime? d) => d is null ? null : d.Value;
    private static object? Bin(string b64) => string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
    private static string Rdn(string dn, string attr)
    {
        foreach (var p in (dn ?? "").Split(','))
        {
            var t = p.Trim();
            if (t.StartsWith(attr + "=", StringComparison.OrdinalIgnoreCase)) return t.Substring(attr.Length + 1);
        }
        return "";
    }

    public static readonly CaColumn[] Columns = new[]
    {
        C("Request.RequestID", "Request ID", CaColumn.PROPTYPE_LONG, (r, _) => r.RequestId, true),
        C("Request.RawRequest", "Binary Request", CaColumn.PROPTYPE_BINARY, (r, _) => Bin(r.RawRequestB64)),
        C("Request.RequestAttributes", "Request Attributes", CaColumn.PROPTYPE_STRING, (r, _) => S(r.RequestAttributes)),
        C("Request.RequestType", "Request Type", CaColumn.PROPTYPE_LONG, (r, _) => 0x100),
        C("Request.StatusCode", "Request Status Code", CaColumn.PROPTYPE_LONG, (r, _) => r.StatusCode),
        C("Request.Disposition", "Request Disposition", CaColumn.PROPTYPE_LONG, (r, _) => r.Disposition, true),
        C("Request.DispositionMessage", "Request Disposition Message", CaColumn.PROPTYPE_STRING, (r, _) => S(r.DispositionMessage)),
        C("Request.SubmittedWhen", "Request Submission Date", CaColumn.PROPTYPE_DATE, (r, _) => D(r.SubmittedWhenUtc), true),
        C("Request.ResolvedWhen", "Request Resolution Date", CaColumn.PROPTYPE_DATE, (r, _) => D(r.ResolvedWhenUtc), true),
        C("Request.RevokedWhen", "Revocation Date", CaColumn.PROPTYPE_DATE, (r, _) => D(r.RevokedWhenUtc), true),
        C("Request.RevokedEffectiveWhen", "Effective Revocation Date", CaColumn.PROPTYPE_DATE, (r, _) => D(r.RevokedEffectiveWhenUtc), true),
        C("Request.RevokedReason", "Revocation Reason", CaColumn.PROPTYPE_LONG, (r, _) => r.Disposition == CaAuthority.DB_DISP_REVOKED ? r.RevokedReason : null),
        C("Request.RequesterName", "Requester Name", CaColumn.PROPTYPE_STRING, (r, _) => S(r.RequesterName), true),
        C("Request.CallerName", "Caller Name", CaColumn.PROPTYPE_STRING, (r, _) => S(r.CallerName), true),
        C("Request.DistinguishedName", "Request Distinguished Name", CaColumn.PROPTYPE_STRING, (r, _) => S(r.RequestSubject)),
        C("Request.CommonName", "Request Common Name", CaColumn.PROPTYPE_STRING, (r, _) => S(Rdn(r.RequestSubject, "CN"))),
        C("RequestID", "Issued Request ID", CaColumn.PROPTYPE_LONG, (r, _) => r.RequestId, true),
        C("RawCertificate", "Binary Certificate", CaColumn.PROPTYPE_BINARY, (r, _) => Bin(r.RawCertificateB64)),
        C("CertificateHash", "Certificate Hash", CaColumn.PROPTYPE_STRING, (r, _) => S(Spaced(r.CertificateHash)), true),
        C("CertificateTemplate", "Certificate Template", CaColumn.PROPTYPE_STRING, (r, _) => S(r.Template), true),
        C("SerialNumber", "Serial Number", CaColumn.PROPTYPE_STRING, (r, _) => S(r.SerialNumber), true),
        C("IssuerNameID", "Issuer Name ID", CaColumn.PROPTYPE_LONG, (r, _) => r.RawCertificateB64.Length > 0 ? 0 : null),
        C("NotBefore", "Certificate Effective Date", CaColumn.PROPTYPE_DATE, (r, _) => D(r.NotBeforeUtc), true),
        C("NotAfter", "Certificate Expiration Date", CaColumn.PROPTYPE_DATE, (r, _) => D(r.NotAfterUtc), true),
        C("PublicKeyLength", "Public Key Length", CaColumn.PROPTYPE_LONG, (r, _) => r.RawCertificateB64.Length > 0 ? r.PublicKeyLength : null),
        C("PublicKeyAlgorithm", "Public Key Algorithm", CaColumn.PROPTYPE_STRING, (r, _) => S(r.RawCertificateB64.Length > 0 ? r.PublicKeyAlgorithm : "")),
        C("UPN", "User Principal Name", CaColumn.PROPTYPE_STRING, (r, _) => S(r.Upn), true),
        C("DistinguishedName", "Issued Distinguished Name", CaColumn.PROPTYPE_STRING, (r, _) => S(r.RawCertificateB64.Length > 0 ? r.Subject : "")),
        C("Country", "Issued Country/Region", CaColumn.PROPTYPE_STRING, (r, _) => S(Rdn(r.Subject, "C"))),
        C("Organization", "Issued Organization", CaColumn.PROPTYPE_STRING, (r, _) => S(Rdn(r.Subject, "O"))),
        C("OrgUnit", "Issued Organization Unit", CaColumn.PROPTYPE_STRING, (r, _) => S(Rdn(r.Subject, "OU"))),
        C("CommonName", "Issued Common Name", CaColumn.PROPTYPE_STRING, (r, _) => S(r.CommonName), true),
        C("Locality", "Issued City", CaColumn.PROPTYPE_STRING, (r, _) => S(Rdn(r.Subject, "L"))),
        C("State", "Issued State", CaColumn.PROPTYPE_STRING, (r, _) => S(Rdn(r.Subject, "S"))),
        C("EMail", "Issued Email Address", CaColumn.PROPTYPE_STRING, (r, _) => S(r.Email)),
    };

    private static string Spaced(string hex)
    {
        if (string.IsNullOrEmpty(hex)) return "";
        var parts = new List<string>();
        for (int i = 0; i < hex.Length; i += 2) parts.Add(hex.Substring(i, Math.Min(2, hex.Length - i)));
        return string.Join(" ", parts);
    }

    private static CaColumn C(string name, string display, int type, Func<CaRequest, CaDb, object?> get, bool indexed = false) =>
        new() { Name = name, DisplayName = display, Type = type, Get = get, Indexed = indexed };

    /// <summary>Schema index by column name or display name (case-insensitive), or -1.</summary>
    public static int IndexOf(string name)
    {
        var n = (name ?? "").Trim();
        for (int i = 0; i < Columns.Length; i++)
            if (string.Equals(Columns[i].Name, n, StringComparison.OrdinalIgnoreCase)) return i;
        for (int i = 0; i < Columns.Length; i++)
            if (string.Equals(Columns[i].DisplayName, n, StringComparison.OrdinalIgnoreCase)) return i;
        // Request columns answer to their short names too (certutil -restrict "Disposition=20").
        if (!n.Contains('.')) { int r = IndexOf("Request." + n); if (r >= 0) return r; }
        // Certificate columns also answer to their "Certificate." prefixed names.
        if (n.StartsWith("Certificate.", StringComparison.OrdinalIgnoreCase)) return IndexOf(n.Substring(12));
        return -1;
    }
}
