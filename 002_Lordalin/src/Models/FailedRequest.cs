/*
 * Carries one failed certificate request as plain strings: its ID, disposition, status code and
 * message, submission time, requester, template, the CA it went to, and subject and SAN details.
 */
namespace Lordalin.Models
{
    public class FailedRequest
    {
        public string RequestID { get; set; } = "";
        public string Disposition { get; set; } = "";
        public string StatusCode { get; set; } = "";
        public string DispositionMessage { get; set; } = "";
        public string SubmittedWhen { get; set; } = "";
        public string RequesterName { get; set; } = "";
        public string CertificateTemplate { get; set; } = "";
        public string CAName { get; set; } = "";
        public string CAConfig { get; set; } = "";
        public string CommonName { get; set; } = "";
        public string SubjectDN { get; set; } = "";
        public string SubjectOU { get; set; } = "";
        public string SAN { get; set; } = "";
    }
}
