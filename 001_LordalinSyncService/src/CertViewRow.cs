namespace Lordalin.SyncService;

/// <summary>
/// One row of the CA's request/certificate view as read by <see cref="CertViewReader"/>:
/// the raw columns by schema name, the typed fields pulled up from them, and the X509
/// details parsed from the raw certificate. <see cref="CertSyncRepo.UpsertRow"/> writes it
/// into CaCertSync.
/// </summary>
public sealed class CertViewRow
{
    /// <summary>Every column the view returned for this row, keyed by schema name.</summary>
    public Dictionary<string, object?> Columns { get; } = new(StringComparer.OrdinalIgnoreCase);

    public long   RequestId    { get; set; }
    public int    Disposition  { get; set; }
    public string SerialNumber { get; set; } = "";
    public string CommonName   { get; set; } = "";
    public string Subject      { get; set; } = "";
    public string Issuer       { get; set; } = "";
    public string NotBefore    { get; set; } = "";
    public string NotAfter     { get; set; } = "";
    public string Template     { get; set; } = "";
    public string Requester    { get; set; } = "";
    public string CallerName   { get; set; } = "";
    public string UPN          { get; set; } = "";
    public string RawCertB64   { get; set; } = "";

    // Filled from the certificate by CertViewReader.ExtractSubjectAndSan.
    public string SubjectValues { get; set; } = "[]";
    public string SanValues     { get; set; } = "[]";
    public string DnsNames      { get; set; } = "";
    public string Email         { get; set; } = "";
    public string KeyAlgorithm  { get; set; } = "";
    public int    KeySize       { get; set; }

    /// <summary>
    /// Text stored in CaCertSync.RequestStatus, the word the console filters and reads back:
    /// 20 Issued, 21 Revoked, 8 Active, 9 Pending, 30 Error, 31 Denied; any other code as its number.
    /// </summary>
    public string DispositionLabel => Disposition switch
    {
        20 => "Issued",
        21 => "Revoked",
        8 => "Active",
        9 => "Pending",
        30 => "Error",
        31 => "Denied",
        _ => Disposition.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };
}
