// Stand-in for the AD CS COM object CertificateAuthority.Request (ICertRequest in certcli.dll): submits a
// PKCS#10 request to the stand-in CA of CaStore and hands back the disposition and the certificate.
// Only the members the callers use, called late-bound through dynamic.
namespace Lordalin.Stubs.Ca;

public class CertRequest
{
    // CR_OUT_*
    private const int CR_OUT_BASE64HEADER = 0, CR_OUT_BASE64 = 1, CR_OUT_BINARY = 2, CR_OUT_CHAIN = 0x100;

    private string? _caName;
    private CaRequest? _last;
    private byte[]? _caCert;
    private int _lastStatus;

    /// <summary>ICertRequest::Submit(Flags, strRequest, strAttributes, strConfig) → CR_DISP_*.</summary>
    public int Submit(int Flags, string strRequest, string? strAttributes, string strConfig)
    {
        _caName = CaStore.ResolveName(strConfig);
        var row = CaStore.Update(_caName, db =>
        {
            _caCert = db.CertificateDer;
            return CaAuthority.Submit(db, strRequest, strAttributes);
        });
        _last = row;
        _lastStatus = row.StatusCode;
        return CaAuthority.ToCrDisp(row.Disposition);
    }

    /// <summary>ICertRequest::RetrievePending(RequestId, strConfig) → CR_DISP_*.</summary>
    public int RetrievePending(int RequestId, string strConfig)
    {
        _caName = CaStore.ResolveName(strConfig);
        var db = CaStore.Read(_caName);
        _caCert = db.CertificateDer;
        _last = CaAuthority.Find(db, RequestId);
        _lastStatus = _last.StatusCode;
        return CaAuthority.ToCrDisp(_last.Disposition);
    }

    public int GetRequestId() => _last?.RequestId ?? 0;

    public int GetLastStatus() => _lastStatus;

    public string GetDispositionMessage() => _last?.DispositionMessage ?? "";

    public string GetSerialNumber() => _last?.SerialNumber ?? "";

    /// <summary>ICertRequest::GetCertificate(Flags): the issued certificate, or with CR_OUT_CHAIN a PKCS#7 holding it and the CA certificate.</summary>
    public object GetCertificate(int Flags)
    {
        if (_last is null || string.IsNullOrEmpty(_last.RawCertificateB64))
            throw new CaException(unchecked((int)0x8007000D), "The data is invalid. 0x8007000d (WIN32: 13 ERROR_INVALID_DATA) -- no certificate");
        var leaf = Convert.FromBase64String(_last.RawCertificateB64);
        byte[] der = (Flags & CR_OUT_CHAIN) != 0
            ? CaCrypto.DegeneratePkcs7(new[] { leaf, _caCert ?? Array.Empty<byte>() }.Where(b => b.Length > 0))
            : leaf;
        return Encode(der, Flags & 0xff, (Flags & CR_OUT_CHAIN) != 0 ? "PKCS7" : "CERTIFICATE");
    }

    /// <summary>ICertRequest::GetCACertificate(fExchangeCertificate, strConfig, Flags).</summary>
    public object GetCACertificate(int fExchangeCertificate, string strConfig, int Flags)
    {
        var db = CaStore.Read(CaStore.ResolveName(strConfig));
        return Encode(db.CertificateDer, Flags & 0xff, "CERTIFICATE");
    }

    private static object Encode(byte[] der, int format, string label) => format switch
    {
        CR_OUT_BASE64HEADER => CaCrypto.Pem(label, der),
        CR_OUT_BASE64 => Convert.ToBase64String(der),
        _ => der,
    };
}
