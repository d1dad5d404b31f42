/*
 * Carries one certificate record as mostly string fields, with optional serial, thumbprint,
 * NotBefore and an ExistsOnCa flag that defaults to true, and derives CaHost from CaConfig.
 */
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Management;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Lordalin.Services
{
    /// <summary>
    /// Positional record, so equality compares every field; callers may omit the trailing defaulted
    /// parameters.
    /// </summary>
    public record CertSearchResult(
        string CaName,
        string CaConfig,
        string RequestId,
        string RequesterName,
        string TemplateName,
        string CommonName,
        string SubjectOU,
        string SubjectAltName,
        string NotAfter,
        string Disposition,
        string SerialNumber = "",
        string Thumbprint = "",
        bool ExistsOnCa = true,
        string NotBefore = "")
    {
        /// <summary>Host part of CaConfig ("ca1.lordalin.test\LORDALIN-CA1" gives "ca1.lordalin.test").</summary>
        public string CaHost => (CaConfig ?? "").Split('\\')[0];
    }

}
