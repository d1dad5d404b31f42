// Stand-in for the AD CS COM object CertificateAuthority.Admin (ICertAdmin2 in certadm.dll): resubmit,
// deny, revoke, CRL publication and the CA security descriptor, on the stand-in CA of CaStore.
// Only the members the callers use, called late-bound through dynamic.
namespace Lordalin.Stubs.Ca;

public class CertAdmin
{
    /// <summary>ICertAdmin::ResubmitRequest(strConfig, RequestId) → CR_DISP_*.</summary>
    public int ResubmitRequest(string strConfig, int RequestId) =>
        CaStore.Update(CaStore.ResolveName(strConfig), db => CaAuthority.Resubmit(db, RequestId));

    /// <summary>ICertAdmin::DenyRequest(strConfig, RequestId).</summary>
    public void DenyRequest(string strConfig, int RequestId) =>
        CaStore.Update(CaStore.ResolveName(strConfig), db => { CaAuthority.DenyPending(db, RequestId); return 0; });

    /// <summary>ICertAdmin::RevokeCertificate(strConfig, strSerialNumber, Reason, Date); a Date of 0 means now.</summary>
    public void RevokeCertificate(string strConfig, string strSerialNumber, int Reason, object? Date)
    {
        DateTime? when = null;
        if (Date is DateTime dt && dt.Year > 1900) when = dt.ToUniversalTime();
        else if (Date is double oa && oa != 0) when = DateTime.FromOADate(oa).ToUniversalTime();
        CaStore.Update(CaStore.ResolveName(strConfig), db => { CaAuthority.Revoke(db, strSerialNumber, Reason, when); return 0; });
    }

    /// <summary>ICertAdmin::PublishCRL(strConfig, Date).</summary>
    public void PublishCRL(string strConfig, object? Date) =>
        CaStore.Update(CaStore.ResolveName(strConfig), db => CaAuthority.PublishCrl(db));

    /// <summary>ICertAdmin::IsValidCertificate(strConfig, strSerialNumber) → CA_DISP_* (0 incomplete, 1 error, 2 revoked, 3 valid, 4 invalid).</summary>
    public int IsValidCertificate(string strConfig, string strSerialNumber)
    {
        var db = CaStore.Read(CaStore.ResolveName(strConfig));
        var s = CaAuthority.NormalizeSerial(strSerialNumber);
        var r = db.Requests.FirstOrDefault(x => x.SerialNumber.Length > 0 && CaAuthority.NormalizeSerial(x.SerialNumber) == s);
        if (r is null) return 4;
        return r.Disposition == CaAuthority.DB_DISP_REVOKED ? 2 : 3;
    }

    /// <summary>ICertAdmin2::GetCASecurity(strConfig): the CA's security descriptor as SDDL.</summary>
    public string GetCASecurity(string strConfig) => CaStore.Read(CaStore.ResolveName(strConfig)).SecuritySddl;
}
