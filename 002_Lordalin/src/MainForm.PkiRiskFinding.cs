/*
 * Derives display, sorting and lookup values for a PKI risk finding from its Role, Severity and
 * CheckName strings. Section turns role abbreviations into long labels, and the severity members
 * map one severity string to a sort rank, a marked label, a translated label and a row color.
 * ReferenceUrls and ControlId scan prefix tables against CheckName and return on the first match,
 * so entry order in those tables decides the result. No member caches anything: each getter
 * recomputes on every access.
 */
using Lordalin.Helpers;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>
    /// Normalized PKI risk finding.
    /// </summary>
    private sealed partial record PkiRiskFinding
    {
        /// <summary>
        /// Both default to empty arrays rather than null, so readers can enumerate them without a
        /// null check when an initializer leaves them unset.
        /// </summary>
        public string[] FindingArgs        { get; init; } = [];
        public string[] RecommendationArgs { get; init; } = [];

        // Section key for grouping (derived from Role)
        public string Section
        {
            // Matching is exact and case-sensitive except for "Other": "OTHER" becomes
            // "Unassigned", while "ca" matches nothing and is returned unchanged. Any role not
            // listed becomes its own section under its raw text.
            get
            {
                // Normalize role aliases into canonical display labels.
                var effective = Role switch
                {
                    "Root CA"            => "Root Certificate Authority",
                    "Policy CA"          => "Policy Certificate Authority",
                    "Enterprise Root CA" => "Enterprise Root Certificate Authority",
                    "Issuing CA" or "CA" => "Issuing Certificate Authority",
                    "CAWE"               => "Certification Authority Web Enrollment",
                    "OCSP"               => "Online Responder",
                    "NDES"               => "Network Device Enrollment Service",
                    "CDP"                => "CRL Distribution Point",
                    "CEPS"               => "Certificate Enrollment Policy Service",
                    "CEWS"               => "Certificate Enrollment Web Service",
                    "MGMT"               => "Management",
                    "DB"                 => "Database Server",
                    "HV"                 => "Hypervisor",
                    "Unassigned"         => "Unassigned",
                    _ when Role.Equals("Other", StringComparison.OrdinalIgnoreCase)
                                         => "Unassigned",
                    _                    => Role,
                };
                // Groups are keyed by this string, so two aliases such as "Issuing CA" and "CA"
                // land in the same section.
                return effective;
            }
        }

        // Severity sort order
        public int SeverityOrder => Severity switch
        {
            "Critical"       => 0,
            "High"           => 1,
            "Moderate"       => 2,
            "Low"            => 3,
            "Informational"  => 4,
            "Good"           => 5,
            "NA"             => 6,
            "Risk Accepted"  => 7,
            _                => 9
        };

        // Severity label with color marker
        public string SeverityLabel => Severity switch
        {
            "Critical"       => "🔴 Critical",
            "High"           => "🟠 High",
            "Moderate"       => "🟡 Moderate",
            "Low"            => "🔵 Low",
            "Informational"  => "⚪ Info",
            "Good"           => "🟢 Good",
            "NA"             => "⬜ N/A",
            "Risk Accepted"  => "🛡 Risk Accepted",
            _                => Severity
        };

        /// <summary>
        /// Same mapping as SeverityLabel, but the word after the marker goes through Lang.T; "NA"
        /// keeps a fixed "N/A" and unrecognized severities return the raw Severity with no marker.
        /// </summary>
        public string SeverityLabelDisplay => Severity switch
        {
            "Critical"       => "🔴 " + Lang.T("Critical"),
            "High"           => "🟠 " + Lang.T("High"),
            "Moderate"       => "🟡 " + Lang.T("Moderate"),
            "Low"            => "🔵 " + Lang.T("Low"),
            "Informational"  => "⚪ " + Lang.T("Info"),
            "Good"           => "🟢 " + Lang.T("Good"),
            "NA"             => "⬜ N/A",
            "Risk Accepted"  => "🛡 " + Lang.T("Risk Accepted"),
            _                => Severity
        };

        // Severity row colors
        public static Color RowColor(string severity) => severity switch
        {
            "Critical"      => Color.FromArgb(255, 218, 218),   // red
            "High"          => Color.FromArgb(255, 236, 208),   // orange
            "Moderate"      => Color.FromArgb(255, 252, 208),   // yellow
            "Low"           => Color.FromArgb(218, 234, 255),   // blue
            "Informational" => Color.FromArgb(242, 242, 248),   // very light gray-blue
            "Good"          => Color.FromArgb(218, 245, 218),   // green
            "NA"            => Color.FromArgb(234, 234, 240),   // light gray
            "Risk Accepted" => Color.FromArgb(235, 225, 250),   // light purple
            _               => Color.White                       // fallback
        };

        /// <summary>Returns all reference URLs for this finding, in priority order (most authoritative first).</summary>
        public IReadOnlyList<string> ReferenceUrls
        {
            // Walks _refMap in its stored order and returns the URL list of the first prefix that
            // CheckName starts with, ignoring case, so an earlier short prefix shadows a later
            // longer one. ReferenceUrl calls this getter twice, repeating the scan.
            get
            {
                // Only the first matching entry's list is returned; lists of later matching
                // prefixes are never merged in.
                foreach (var (prefix, urls) in _refMap)
                    if (CheckName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return urls;
                // With no match, ReferenceUrl yields "" and IsMicrosoftRef is false.
                return Array.Empty<string>();
            }
        }

        /// <summary>Returns the first (highest-priority / most authoritative) reference URL, or empty string.</summary>
        public string ReferenceUrl => ReferenceUrls.Count > 0 ? ReferenceUrls[0] : "";

        /// <summary>Returns the reference provider name from a URL.</summary>
        public static string RefProvider(string url)
        {
            // Checks run in this order against the whole URL as a substring, so a microsoft.com
            // link whose query string contains "nist.gov" is reported as NIST.
            if (url.Contains("nist.gov",           StringComparison.OrdinalIgnoreCase)) return "NIST";
            if (url.Contains("microsoft.com",      StringComparison.OrdinalIgnoreCase)) return "Microsoft";
            if (url.Contains("cisecurity.org",     StringComparison.OrdinalIgnoreCase)) return "CIS";
            if (url.Contains("attack.mitre.org",   StringComparison.OrdinalIgnoreCase)) return "MITRE ATT&CK";
            // Any URL matching none of the four hosts, including an empty string, is grouped as
            // "Other".
            return "Other";
        }

        /// <summary>True when this finding has at least one Microsoft reference URL.</summary>
        public bool IsMicrosoftRef =>
            ReferenceUrls.Any(u => u.Contains("microsoft.com", StringComparison.OrdinalIgnoreCase));

        /// <summary>Returns the control ID for this finding, or empty string.</summary>
        public string ControlId
        {
            // Same first-match rule as ReferenceUrls, tried first against the raw prefixes and
            // then against their translations.
            get
            {
                // 1. Match by stable vuln-ID prefix
                foreach (var (prefix, cid) in _controlIdMap)
                    if (CheckName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return cid;
                // 2. Fallback: match by the translated prefix when it differs from the raw one
                foreach (var (prefix, cid) in _controlIdMap)
                {
                    // Lang.T is called once per table entry on every access that reaches this
                    // loop.
                    var translated = Lang.T(prefix);
                    // When the translation equals the raw prefix, ignoring case, the entry is
                    // skipped because the first loop already tested that text.
                    if (!string.Equals(translated, prefix, StringComparison.OrdinalIgnoreCase)
                        && CheckName.StartsWith(translated, StringComparison.OrdinalIgnoreCase))
                        return cid;
                }
                // Returns an empty string rather than null when neither pass matches, so callers
                // can test with a length or empty check.
                return "";
            }
        }
    }
}
