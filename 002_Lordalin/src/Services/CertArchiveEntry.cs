namespace Lordalin.Services
{
    /// <summary>
    /// One row of the CertArchive table (revocation confirmations), in the column order that
    /// <see cref="AuditService.SearchCertArchive"/> selects. The certificate columns mirror
    /// <see cref="CertSearchResult"/>.
    /// </summary>
    public record CertArchiveEntry(
        long   Id,
        string ArchivedAt,
        string ArchivedBy,
        string Machine,
        string RequestId,
        string CaName,
        string CommonName,
        string RequesterName,
        string TemplateName,
        string SerialNumber,
        string NotBefore,
        string NotAfter,
        string Disposition,
        string RevocationReason,
        string ChangeManagementValue);
}
