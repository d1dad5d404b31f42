/*
 * Holds the editable settings of one certificate template as plain properties, fills them with
 * per-purpose defaults, and checks them before anything is written out. ApplyPurposePreset
 * overwrites a fixed subset of fields for the chosen purpose. Validate then reads the whole model
 * and returns a list of Finding records without changing anything. The static helpers need no
 * instance: ComposeDescription and ParseDescription pack three text fields into one description
 * string and unpack them again, DeriveCnFromDisplayName and ValidateCnChars produce and check a
 * CN, and IsBroadGroup and IsDomainComputers classify group identifiers for Validate. Settings
 * changed by hand after a preset stay in place until the next ApplyPurposePreset call.
 */
using System.Text.RegularExpressions;

namespace Lordalin.Models;

/// <summary>
/// Flat, wizard-oriented view of a template's inputs.
/// </summary>
public sealed class TemplateModel
{
    /// <summary>
    /// Unset is the default value of Purpose, and Validate reports it as a critical finding. Custom
    /// makes ApplyPurposePreset leave every purpose-specific field as it was.
    /// </summary>
    public enum TemplatePurpose
    {
        Unset,
        UserAuthentication,
        ComputerAuthentication,
        WebServer,
        CodeSigning,
        SmartCardLogon,
        NdesService,
        ExternalDevice,
        DomainController,
        Custom
    }

    /// <summary>
    /// BuildFromAd is the default. SuppliedInRequest is set by the NdesService and ExternalDevice
    /// presets, and when ManagerApprovalRequired is false it triggers TPL-FORM-005 in Validate.
    /// </summary>
    public enum SubjectSource
    {
        BuildFromAd,
        SuppliedInRequest
    }

    public enum SubjectNameFormat
    {
        CommonName,
        DistinguishedName
    }

    /// <summary>
    /// The KeySize checks in Validate apply only to Rsa, so an Ecdsa model passes them with any
    /// KeySize.
    /// </summary>
    public enum KeyAlgorithm
    {
        Rsa,
        Ecdsa
    }

    // Compatibility version stamped on the produced template.
    public int CompatibilityVersion { get; set; } = CompatThreshold;
    /// <summary>
    /// These are the values for CompatibilityVersion. ApplyPurposePreset sets CompatThreshold for
    /// every purpose and lowers it to CompatWinBlue only for ExternalDevice; CompatWin8 is never
    /// assigned in this class.
    /// </summary>
    public const int CompatWin8 = 4;
    public const int CompatWinBlue = 5;
    public const int CompatThreshold = 6;

    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public TemplatePurpose Purpose { get; set; }
    public SubjectSource Subject { get; set; } = SubjectSource.BuildFromAd;
    public SubjectNameFormat SubjectFormat { get; set; } = SubjectNameFormat.CommonName;
    public bool SanIncludeUpn { get; set; } = true;
    public bool SanIncludeDns { get; set; }
    public bool SanIncludeEmail { get; set; }

    /// <summary>
    /// Entries may be plain names, DOMAIN\name forms or SIDs. Validate scans both lists, so a group
    /// listed in both is reported once per list.
    /// </summary>
    public List<string> EnrollGroups { get; set; } = new();
    public List<string> AutoenrollGroups { get; set; } = new();

    // Policy
    public KeyAlgorithm Algorithm { get; set; } = KeyAlgorithm.Rsa;
    /// <summary>
    /// The 4096 default sits above both RSA thresholds in Validate (2048 is critical, 3072
    /// moderate), and no preset changes it.
    /// </summary>
    public int KeySize { get; set; } = 4096;
    /// <summary>
    /// Validate compares this to "SHA1" without regard to case; no other value is rejected.
    /// </summary>
    public string HashAlgorithm { get; set; } = "SHA256";
    public string Provider { get; set; } = "Microsoft Software Key Storage Provider";
    public bool PrivateKeyExportable { get; set; }
    public bool ArchiveKey { get; set; }
    /// <summary>
    /// Only the WebServer and CodeSigning presets assign Validity and RenewalPeriod, so every other
    /// preset keeps whatever values these already hold.
    /// </summary>
    public TimeSpan Validity { get; set; } = TimeSpan.FromDays(90);

    /// <summary>
    /// Renewal period. Follows the convention
    /// renewal = <c>max(1, round(validity * 0.20))</c>.
    /// </summary>
    public TimeSpan RenewalPeriod { get; set; } = TimeSpan.FromDays(18);

    /// <summary>
    /// Takes 20% of the validity in days, rounds with Math.Round's default midpoint-to-even rule,
    /// truncates to int and floors at one day. For example, 730 days gives 146, 2 days gives 0.4,
    /// which rounds to 0 and is raised to 1, and 62.5 days gives 12.5, which rounds to 12.
    /// </summary>
    public static TimeSpan ComputeRenewalFor(TimeSpan validity) =>
        TimeSpan.FromDays(Math.Max(1, (int)Math.Round(validity.TotalDays * 0.20)));

    public bool ManagerApprovalRequired { get; set; }
    public int AuthorizedSignatureCount { get; set; }
    public List<string> EnrollmentAgentApprovers { get; set; } = new();
    /// <summary>
    /// These free-text fields match what ComposeDescription packs into one string. CpsStatus
    /// defaults to "na", the same value ComposeDescription substitutes for a blank CP/CPS.
    /// </summary>
    public string BusinessPurpose { get; set; } = "";
    public string ChangeTicket { get; set; } = "";
    public string CpsStatus { get; set; } = "na";

    /// <summary>Preset EKUs, populated by <see cref="ApplyPurposePreset"/>. Free-text extras land here too.</summary>
    public List<string> ExtendedKeyUsageOids { get; set; } = new();

    /// <summary>
    /// Optional override of the schema version stamped on the produced template.
    /// </summary>
    public int? SchemaVersionOverride { get; set; }

    /// <summary>Apply the per-purpose defaults from the spec's wizard flow.</summary>
    public void ApplyPurposePreset(TemplatePurpose purpose)
    {
        // The EKU list is cleared first, so extra OIDs added earlier are lost. Fields a branch
        // does not assign, such as Provider, PrivateKeyExportable, Validity and KeySize, keep
        // their previous values. Switching from CodeSigning to UserAuthentication therefore leaves
        // exportable keys and a 730-day validity in place.
        Purpose = purpose;
        ExtendedKeyUsageOids.Clear();

        // Reset schema override on explicit purpose change — the new purpose
        // determines which schema is right.
        SchemaVersionOverride = null;

        // Every purpose starts at CompatThreshold; only the ExternalDevice branch lowers it
        // afterwards.
        CompatibilityVersion = CompatThreshold;

        switch (purpose)
        {
            case TemplatePurpose.UserAuthentication:
                SanIncludeUpn = true;
                SanIncludeDns = false;
                SanIncludeEmail = true;
                Subject = SubjectSource.BuildFromAd;
                ExtendedKeyUsageOids.Add("1.3.6.1.5.5.7.3.2"); // Client Authentication
                ManagerApprovalRequired = false;
                break;

            case TemplatePurpose.ComputerAuthentication:
                SanIncludeUpn = false;
                SanIncludeDns = true;
                SanIncludeEmail = false;
                Subject = SubjectSource.BuildFromAd;
                ExtendedKeyUsageOids.AddRange(new[]
                {
                    "1.3.6.1.5.5.7.3.2",                    // Client Authentication
                    RdpAuthenticationOid                    // RDP Authentication
                });
                ManagerApprovalRequired = false;
                break;

            case TemplatePurpose.WebServer:
                SanIncludeUpn = false;
                SanIncludeDns = true;
                SanIncludeEmail = false;
                Subject = SubjectSource.BuildFromAd;
                ExtendedKeyUsageOids.Add("1.3.6.1.5.5.7.3.1"); // Server Authentication
                ManagerApprovalRequired = false;
                // Spec: WebServer defaults validity to 90 days. Renewal follows the
                // 20% rule (max(1, round(validity*0.20))).
                Validity = TimeSpan.FromDays(90);
                // Derived after Validity is set, giving 18 days for 90. CodeSigning derives it the
                // same way for its 730 days.
                RenewalPeriod = ComputeRenewalFor(Validity);
                break;

            case TemplatePurpose.CodeSigning:
                SanIncludeUpn = true;
                SanIncludeDns = false;
                SanIncludeEmail = false;
                Subject = SubjectSource.BuildFromAd;
                ExtendedKeyUsageOids.Add("1.3.6.1.5.5.7.3.3"); // Code Signing
                ManagerApprovalRequired = true;
                PrivateKeyExportable = true;
                Validity = TimeSpan.FromDays(730);
                RenewalPeriod = ComputeRenewalFor(Validity);
                break;

            case TemplatePurpose.SmartCardLogon:
                SanIncludeUpn = true;
                SanIncludeDns = false;
                SanIncludeEmail = false;
                Subject = SubjectSource.BuildFromAd;
                ExtendedKeyUsageOids.AddRange(new[] { "1.3.6.1.5.5.7.3.2", "1.3.6.1.4.1.311.20.2.2" });
                ManagerApprovalRequired = true;
                break;

            case TemplatePurpose.NdesService:
                SanIncludeUpn = false;
                SanIncludeDns = true;
                SanIncludeEmail = false;
                // The subject comes from the request while ManagerApprovalRequired stays false. A
                // model left on this preset therefore gets the TPL-FORM-005 critical finding until
                // approval is turned on or the subject source is changed.
                Subject = SubjectSource.SuppliedInRequest;
                ExtendedKeyUsageOids.Add("1.3.6.1.5.5.7.3.2"); // Client Authentication
                ManagerApprovalRequired = false;
                // Provider is replaced with NdesLegacyCsp, and no other preset restores the
                // default provider.
                Provider = NdesLegacyCsp;
                break;

            case TemplatePurpose.ExternalDevice:
                SanIncludeUpn = false;
                SanIncludeDns = true;
                SanIncludeEmail = false;
                // Like NdesService, this combines a request-supplied subject with no manager
                // approval, so Validate reports TPL-FORM-005 for the unchanged preset.
                Subject = SubjectSource.SuppliedInRequest;
                ExtendedKeyUsageOids.AddRange(new[] { "1.3.6.1.5.5.7.3.1", "1.3.6.1.5.5.7.3.2" });
                ManagerApprovalRequired = false;
                CompatibilityVersion = CompatWinBlue;
                break;

            case TemplatePurpose.DomainController:
                SanIncludeUpn = false;
                SanIncludeDns = true;
                SanIncludeEmail = false;
                Subject = SubjectSource.BuildFromAd;
                ExtendedKeyUsageOids.AddRange(new[]
                {
                    "1.3.6.1.5.2.3.5",        // KDC Authentication
                    "1.3.6.1.5.5.7.3.1",      // Server Authentication
                    "1.3.6.1.5.5.7.3.2"       // Client Authentication
                });
                ManagerApprovalRequired = false;
                break;

            // Custom and any undefined enum value touch nothing beyond Purpose, the cleared EKU
            // list, the schema override and the compatibility version.
            case TemplatePurpose.Custom:
            default:
                break;
        }
    }

    /// <summary>
    /// Runs every check in a fixed order and collects all findings instead of stopping at the
    /// first. An empty list means no rule fired. Severity is a plain string: "Critical", "High" or
    /// "Moderate".
    /// </summary>
    public List<Finding> Validate()
    {
        var findings = new List<Finding>();

        if (Purpose == TemplatePurpose.Unset)
            findings.Add(new("Critical", "TPL-FORM-001", "Pick a Purpose in step 1."));

        if (string.IsNullOrWhiteSpace(Name))
            findings.Add(new("Critical", "TPL-FORM-002", "Template Name (CN) is required."));

        if (string.IsNullOrWhiteSpace(DisplayName))
            findings.Add(new("Moderate", "TPL-FORM-003", "Display name is empty — defaulting to the CN is allowed but discouraged."));

        // An empty EnrollGroups list adds this finding on its own. When Autoenroll groups are set
        // it also adds TPL-FORM-011, and for supplied-subject computer templates TPL-FORM-010, so
        // one omission can yield three findings.
        if (EnrollGroups.Count == 0)
            findings.Add(new("High", "TPL-FORM-004", "No AD group is granted Enroll on this template. Nobody will be able to request a certificate."));

        if (Subject == SubjectSource.SuppliedInRequest && !ManagerApprovalRequired)
            findings.Add(new("Critical", "TPL-FORM-005", "Subject Supplied in Request + no Manager Approval = ESC1 pattern. Either set the subject to Build From AD or require Manager Approval."));

        if (string.Equals(HashAlgorithm, "SHA1", StringComparison.OrdinalIgnoreCase))
            findings.Add(new("Critical", "TPL-FORM-006", "SHA-1 is not allowed. Use SHA-256 or stronger."));

        // The two RSA checks are independent: KeySize 1024 yields both TPL-FORM-007 and
        // TPL-FORM-008, 2048 yields only TPL-FORM-008, and 3072 yields neither.
        if (Algorithm == KeyAlgorithm.Rsa && KeySize < 2048)
            findings.Add(new("Critical", "TPL-FORM-007", "RSA key size below 2048 bits is rejected."));
        if (Algorithm == KeyAlgorithm.Rsa && KeySize < 3072)
            findings.Add(new("Moderate", "TPL-FORM-008", "RSA key size below 3072 bits — the wizard's default is 4096. Downgrade only with a documented reason."));

        // Concat walks Enroll groups first, then Autoenroll groups. Broad groups are tested first,
        // and because of the else a name gets at most one of TPL-FORM-009 and TPL-FORM-013.
        foreach (var group in EnrollGroups.Concat(AutoenrollGroups))
        {
            if (IsBroadGroup(group))
                findings.Add(new("High", "TPL-FORM-009", $"Group '{group}' is a broad principal — every account in the domain gets this certificate. Replace with a targeted group unless deliberately intended."));
            else if (IsDomainComputers(group))
                findings.Add(new("Critical", "TPL-FORM-013", $"'{group}' covers every domain-joined workstation and member server, EXCLUDING Domain Controllers. This is a broad principal that requires explicit risk acceptance. If DCs also need this certificate, add them explicitly via a targeted group."));
        }

        if (Purpose == TemplatePurpose.ComputerAuthentication &&
            Subject == SubjectSource.SuppliedInRequest &&
            AutoenrollGroups.Count > 0 &&
            EnrollGroups.Count == 0)
        {
            findings.Add(new("High", "TPL-FORM-010", "Computer template with supplied subject + Autoenroll needs Enroll groups too — auto-renewal calls Enroll, not Autoenroll."));
        }

        if (AutoenrollGroups.Count > 0 && EnrollGroups.Count == 0)
        {
            findings.Add(new("High", "TPL-FORM-011", "Autoenroll groups are set but no Enroll groups — Autoenroll requires Enroll."));
        }

        // Environment.UserName is the account the process runs under, without a domain part; when
        // it is empty the self-enrollment check is skipped.
        var creator = Environment.UserName ?? "";
        if (creator.Length > 0)
        {
            // Domain\account or just account.
            static bool SamMatch(string g, string who) =>
                string.Equals(g, who, StringComparison.OrdinalIgnoreCase) ||
                g.EndsWith("\\" + who, StringComparison.OrdinalIgnoreCase);

            if (EnrollGroups.Any(g => SamMatch(g, creator)) || AutoenrollGroups.Any(g => SamMatch(g, creator)))
            {
                findings.Add(new(
                    "Critical", "TPL-FORM-012",
                    $"The current operator account ('{creator}') is in the Enroll/Autoenroll list. " +
                    "The author of a template must not also be a subject — remove this account."));
            }
        }

        return findings;
    }

    /// <summary>
    /// Template purpose as a composite description string. Format:
    /// <c>Qualification Steps — Change#: (Required) — CP/CPS: (Optional - default na)</c>
    /// so the three fields can be pulled back apart via <see cref="ParseDescription"/>.
    /// </summary>
    private const string DescTagChange = " — Change#: ";
    private const string DescTagCps = " — CP/CPS: ";

    /// <summary>
    /// Trims purpose and change, turning null into empty, and lowercases the CP/CPS value, using
    /// "na" when it is blank: (" Lab ", "42", "") gives "Lab — Change#: 42 — CP/CPS: na". An empty
    /// change still writes its tag, so ParseDescription finds both separators in composed output.
    /// </summary>
    public static string ComposeDescription(string purpose, string change, string cps)
    {
        var p = (purpose ?? "").Trim();
        var c = (change ?? "").Trim();
        var x = string.IsNullOrWhiteSpace(cps) ? "na" : cps.Trim().ToLowerInvariant();
        return $"{p}{DescTagChange}{c}{DescTagCps}{x}";
    }

    /// <summary>
    /// Splits at the first change tag, then at the first CP/CPS tag after it, and trims all three
    /// parts. Without a change tag the whole text is the purpose and the other two parts are empty,
    /// and a CP/CPS tag with no change tag before it stays inside the purpose. A missing CP/CPS
    /// part comes back empty, not "na". If the purpose text itself contains the change tag, the
    /// split happens there.
    /// </summary>
    public static (string Purpose, string Change, string Cps) ParseDescription(string? description)
    {
        var raw = description ?? "";
        var purpose = raw;
        var change = string.Empty;
        var cps = string.Empty;
        var changeIdx = raw.IndexOf(DescTagChange, StringComparison.Ordinal);
        if (changeIdx >= 0)
        {
            purpose = raw[..changeIdx];
            var tail = raw[(changeIdx + DescTagChange.Length)..];
            var cpsIdx = tail.IndexOf(DescTagCps, StringComparison.Ordinal);
            if (cpsIdx >= 0)
            {
                change = tail[..cpsIdx];
                cps = tail[(cpsIdx + DescTagCps.Length)..];
            }
            else
            {
                change = tail;
            }
        }
        return (purpose.Trim(), change.Trim(), cps.Trim());
    }

    /// <summary>
    /// Auto-derive CN from a display name by collapsing whitespace into nothing
    /// ("Lab Admin Users" → "LabAdminUsers").
    /// </summary>
    public static string DeriveCnFromDisplayName(string? displayName)
    {
        // Null or empty input yields an empty string. Any run of whitespace, including tabs and
        // newlines, is removed rather than replaced, so "Web Server (v2)" becomes "WebServer(v2)".
        // The result is not checked here and may still fail ValidateCnChars.
        if (string.IsNullOrEmpty(displayName)) return "";
        return Regex.Replace(displayName, @"\s+", "");
    }

    /// <summary>
    /// Conservative CN character whitelist. Mirrors the Invoke-LordalinTemplateOperation
    /// cmdlet's own <c>[ValidatePattern('^[A-Za-z0-9\-_\.\(\)]+$')]</c>, but reported here
    /// pre-flight with the specific offending character(s).
    /// </summary>
    public static (bool Valid, string Reason) ValidateCnChars(string? cn)
    {
        // Whitespace-only input is not caught by this check but fails the character test, because
        // a space is outside the allowed set.
        if (string.IsNullOrEmpty(cn))
            return (false, "Display Name is required.");
        var bad = new List<char>();
        foreach (var c in cn)
        {
            // Only ASCII letters and digits plus the five punctuation marks pass, so letters such
            // as 'é' are rejected. In the pattern, and binds tighter than or, so each range is
            // tested as a pair.
            var ok = c is >= 'A' and <= 'Z'
                       or >= 'a' and <= 'z'
                       or >= '0' and <= '9'
                or '-' or '_' or '.' or '(' or ')';
            // Each offending character is recorded once, in order of first appearance: "a b!c!"
            // reports "' ' '!'".
            if (!ok && !bad.Contains(c)) bad.Add(c);
        }
        if (bad.Count == 0) return (true, "");
        var displayed = string.Join(" ", bad.Select(c => $"'{c}'"));
        return (false, $"Unsupported character(s): {displayed}. Use letters, digits, '-', '_', '.', '(', ')'.");
    }

    /// <summary>
    /// Used by the ComputerAuthentication preset alongside Client Authentication.
    /// </summary>
    public const string RdpAuthenticationOid = "1.3.6.1.4.1.311.54.1.2";

    /// <summary>
    /// CSP used by the NDES service preset.
    /// </summary>
    public const string NdesLegacyCsp = "Microsoft Enhanced Cryptographic Provider v1.0";

    /// <summary>
    /// Matches names and well-known SIDs exactly and without regard to case, after trimming. A
    /// domain-qualified name such as "CONTOSO\Domain Users" or a domain SID ending in -513 is also
    /// treated as broad by <see cref="IsBroadGroup"/>.
    /// </summary>
    private static readonly HashSet<string> _broadGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "Domain Users", "Authenticated Users", "Everyone", "Users",
        "S-1-1-0", "S-1-5-11", "S-1-5-32-545"
    };

    /// <summary>
    /// Trims the input and looks it up in the fixed set, then accepts any name ending in \Domain
    /// Users and any SID starting with S-1-5-21- and ending in -513. Null returns false. For
    /// example, " corp\domain users " and "S-1-5-21-1-2-3-513" both return true.
    /// </summary>
    public static bool IsBroadGroup(string? identifier)
    {
        var t = identifier?.Trim() ?? "";
        if (_broadGroups.Contains(t)) return true;
        if (t.EndsWith("\\Domain Users", StringComparison.OrdinalIgnoreCase)) return true;
        // RID 513 of any domain SID: match prefix + trailing -513.
        return t.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
            && t.EndsWith("-513", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same three-step test as IsBroadGroup, applied to the Domain Computers name and RID
    /// 515. Validate calls it only for names IsBroadGroup rejected.
    /// </summary>
    public static bool IsDomainComputers(string? identifier)
    {
        var t = identifier?.Trim() ?? "";
        if (string.Equals(t, "Domain Computers", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.EndsWith("\\Domain Computers", StringComparison.OrdinalIgnoreCase)) return true;
        // RID 515 of any domain SID: match prefix + trailing -515.
        return t.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
            && t.EndsWith("-515", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// As a positional record, two findings with the same severity, code and message compare equal;
    /// Validate does not remove such duplicates.
    /// </summary>
    public sealed record Finding(string Severity, string Code, string Message);
}
