using System;
using System.Collections.Generic;

namespace Lordalin.Models
{
    /// <summary>
    /// Health snapshot for one CA. It covers the CA's own certificate, CRL and delta CRL freshness,
    /// AIA/CDP reachability and service state. Nothing here keeps the days-left values in step with
    /// the matching dates.
    /// </summary>
    public class CaHealthData
    {
        public string CAName { get; set; } = "";
        public string CAConfig { get; set; } = "";
        public string ServerName { get; set; } = "";

        // --- CA Certificate ---
        public string CACertSubject { get; set; } = "";
        public string CACertIssuer { get; set; } = "";
        public DateTime? CACertNotBefore { get; set; }
        public DateTime? CACertNotAfter { get; set; }
        /// <summary>
        /// This is a double, so fractional days are kept.
        /// </summary>
        public double CACertDaysLeft { get; set; }
        public double CACertLifePct { get; set; }
        public bool IsRootCA { get; set; }
        public bool ChainValid { get; set; }
        public string ChainError { get; set; } = "";

        // --- CRL / Delta CRL ---
        public DateTime? CRLLastPublished { get; set; }
        public DateTime? CRLNextPublish { get; set; }
        public DateTime? CRLExpiry { get; set; }
        public double CRLDaysLeft { get; set; }
        public DateTime? DeltaCRLExpiry { get; set; }
        public double DeltaCRLDaysLeft { get; set; }

        // --- CDP / AIA reachability ---
        public List<UrlTestResult> AIAUrls { get; set; } = new();
        public List<UrlTestResult> CDPUrls { get; set; } = new();
        public List<UrlTestResult> StampedAIAUrls { get; set; } = new();
        public List<UrlTestResult> StampedCDPUrls { get; set; } = new();
        public string StampedNote { get; set; } = "";

        // --- Service ---
        public string ServiceStatus { get; set; } = "Unknown";
        public string Error { get; set; } = "";

        // --- Raw cert bytes ---
        internal byte[]? CACertRaw { get; set; }

        public bool DiscoveredViaChain { get; set; }

        /// <summary>Server role(s) of this entry as in the PKI server list ("Issuing CA", "NDES, CDP", ...).</summary>
        public string Role { get; set; } = "";

        /// <summary>OK when the health check of this CA ended without an error.</summary>
        public CaStatus Status => string.IsNullOrEmpty(Error) ? CaStatus.OK : CaStatus.Error;
    }

    public enum CaStatus { OK, Error }
}
