/*
 * Holds the outcome of testing one URL: TCP reachability, HTTP time in milliseconds and status
 * text, an error message, optional CRL validity and dates that stay null when unset, and the raw
 * bytes.
 */
using System;

namespace Lordalin.Models
{
    public class UrlTestResult
    {
        public string Url { get; set; } = "";
        public string Type { get; set; } = "";
        public bool TCPReachable { get; set; }
        public long HTTPMs { get; set; }
        public string HTTPStatus { get; set; } = "";
        public string Error { get; set; } = "";
        public bool? CRLValid { get; set; }
        public DateTime? CRLExpiry { get; set; }
        public DateTime? CRLThisUpdate { get; set; }
        public double CRLDaysLeft { get; set; }
        internal byte[]? RawBytes { get; set; }
    }
}
