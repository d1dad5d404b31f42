/*
 * Holds the attributes read for one certificate template, mostly as strings and raw integer flag
 * fields, plus a list of security findings; IsCustomTemplate is worked out from the OID alone.
 */
using System;
using System.Collections.Generic;

namespace Lordalin.Models
{
    public class CertificateTemplate
    {
        // Basic Info
        public string DisplayName { get; set; } = "";
        public string ShortName { get; set; } = "";
        public string OID { get; set; } = "";
        public int SchemaVersion { get; set; }
        public int Revision { get; set; }
        public string PublishedOn { get; set; } = "";
        public string LdapPath { get; set; } = "";
        public string Description { get; set; } = "";
        public string WhenCreated { get; set; } = "";
        public string WhenChanged { get; set; } = "";

        // Certificate Validity Period
        public string ValidityPeriod { get; set; } = "";
        public string RenewalOverlap { get; set; } = "";
        public string HashAlgorithm { get; set; } = "";
        public string KeyUsage { get; set; } = "";
        public List<string> ExtendedKeyUsages { get; set; } = new();
        public List<string> SupersededTemplates { get; set; } = new();
        public List<string> DefaultCSPs { get; set; } = new();

        public bool IsCustomTemplate
        {
            get
            {
                // OIDs outside this fixed prefix, including an empty OID, never count as custom.
                if (!OID.StartsWith("1.3.6.1.4.1.311.21.8.", StringComparison.Ordinal))
                {
                    return false;
                }

                var segments = OID.Split('.');
                // The prefix alone gives nine segments, so two more are needed before a
                // second-to-last segment past it can be read.
                if (segments.Length < 11)
                {
                    return false;
                }

                // Example: "1.3.6.1.4.1.311.21.8.5.12.3" splits into 12 segments whose
                // second-to-last, 12, is at least 10, so it is custom; with 5 there, or a
                // non-numeric segment, it is not.
                return int.TryParse(segments[segments.Length - 2], out int templateRoot) && templateRoot >= 10;
            }
        }

        // Certificate Type
        public int MinimumKeySize { get; set; }

        // Security
        public SecurityLevel SecurityStatus { get; set; }
        public int EnrollmentFlags { get; set; }
        public int PrivateKeyFlags { get; set; }
        public int CertificateNameFlags { get; set; }
        public int GeneralFlags { get; set; }
        public int RASignatureCount { get; set; }

        // Security Issues
        public List<string> SecurityIssues { get; set; } = new();
    }
}
