/*
 * Holds the main form's shared constants and a few static text helpers. The fields set the light
 * and dark color palettes, a spinner frame list, a case-insensitive table that turns audit action
 * codes into readable labels, sets of template names and EKU identifiers, the assessment survey
 * question table, an email pattern, and sets of question keys and event-log sources. In the survey
 * table, a non-null naWhen names the col of an earlier question: cp_public points at cp,
 * cps_public at cps, and ca_backup_tested at issuing_ca_db_backup. The helpers keep no state: one
 * classifies a CA disposition string, and three quote, filter or split CSV and certutil text.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Lordalin;

public partial class MainForm : Form
{
    // ---- theme colors ----
    static Color ClrHeader     = Color.FromArgb(30, 80, 140);
    /// <summary>
    /// Grid header blue is a lighter shade of ClrHeader (30, 80, 140), which sits just above. These
    /// light-theme fields are static but not readonly, unlike the dark palette below, so any code
    /// in the class can reassign them at runtime.
    /// </summary>
    static Color ClrGridHeader = Color.FromArgb(44, 100, 170);
    /// <summary>
    /// Near-white blue tint for alternating grid rows. It is pale enough that the default dark text
    /// stays readable on it.
    /// </summary>
    static Color ClrGridAlt    = Color.FromArgb(235, 242, 252);
    /// <summary>
    /// ClrWarnBack and ClrWarnFore form a pair: a pale amber background with a dark brown text
    /// color. Use them together so warning text keeps its contrast.
    /// </summary>
    static Color ClrWarnBack   = Color.FromArgb(255, 243, 205);
    static Color ClrWarnFore   = Color.FromArgb(133, 77, 14);
    /// <summary>
    /// ClrBtnBlue has exactly the same RGB value as ClrHeader, so buttons in this color blend with
    /// the header strip. Changing one does not change the other.
    /// </summary>
    static Color ClrBtnBlue    = Color.FromArgb(30, 80, 140);
    /// <summary>
    /// Button fills come in green, gray-blue and red. Each is dark enough to carry light text.
    /// </summary>
    static Color ClrBtnGreen   = Color.FromArgb(40, 110, 60);
    static Color ClrBtnGray    = Color.FromArgb(100, 120, 160);
    static Color ClrBtnRed     = Color.FromArgb(180, 30, 30);
    /// <summary>
    /// ClrRefreshGreen is a lighter green than ClrBtnGreen (60, 130, 80 against 40, 110, 60), which
    /// keeps the two buttons apart visually.
    /// </summary>
    static Color ClrRefreshGreen = Color.FromArgb(60, 130, 80);
    /// <summary>
    /// Off-white form background with a slight blue cast.
    /// </summary>
    static Color ClrBackground = Color.FromArgb(245, 245, 250);
    /// <summary>
    /// ClrDenied is a very pale red and ClrFailed a very pale yellow, both light enough to act as
    /// whole-row backgrounds.
    /// </summary>
    static Color ClrDenied       = Color.FromArgb(255, 235, 235);
    static Color ClrFailed       = Color.FromArgb(255, 248, 220);
    /// <summary>
    /// The highlight colors come as background/foreground pairs. ClrHighRed goes with ClrHighRedFg,
    /// and ClrHighGreen with ClrHighGreenFg. Each foreground is a dark shade of its own background
    /// hue, so mixing pairs lowers contrast.
    /// </summary>
    static Color ClrHighRed      = Color.FromArgb(232, 152, 155);
    static Color ClrHighRedFg    = Color.FromArgb(120, 20,  20);
    static Color ClrHighGreen    = Color.FromArgb(152, 212, 155);
    static Color ClrHighGreenFg  = Color.FromArgb(20,  100, 20);

    // ---- dark theme palette ----
    private static readonly Color DkBg       = Color.FromArgb(28, 28, 35);
    /// <summary>
    /// The dark palette rises in brightness from background to surface to input: (28, 28, 35), then
    /// (35, 38, 48), then (40, 43, 54). This lets input boxes stand out from panels, and panels
    /// from the form. Keep that order if any of these values change.
    /// </summary>
    private static readonly Color DkSurface  = Color.FromArgb(35, 38, 48);
    private static readonly Color DkInput    = Color.FromArgb(40, 43, 54);
    /// <summary>
    /// DkFg is the main light text color for dark backgrounds. DkFgMuted is a dimmer blue-gray for
    /// secondary text.
    /// </summary>
    private static readonly Color DkFg       = Color.FromArgb(205, 215, 230);
    private static readonly Color DkFgMuted  = Color.FromArgb(145, 165, 195);
    /// <summary>
    /// DkNav is darker than DkBg, so the navigation area reads as a separate band. DkNavAct is a
    /// clearly brighter blue for the active navigation entry.
    /// </summary>
    private static readonly Color DkNav      = Color.FromArgb(18, 24, 50);
    private static readonly Color DkNavAct   = Color.FromArgb(38, 62, 115);

    /// <summary>
    /// Four spinner frames in rotation order: bar, slash, dash, backslash. The dash frame has one
    /// leading space and an em dash, while the others have two leading spaces. The last entry is a
    /// two-space prefix plus a single backslash, written escaped.
    /// </summary>
    private static readonly string[] _spinFrames = { "  |", "  /", " —", "  \\" };

    /// <summary>
    /// Maps audit action codes to display labels, matched case-insensitively. Because the entries
    /// use index-initializer syntax, a repeated key replaces the earlier label instead of throwing.
    /// Some keys contain spaces ("Delete AD Template", "Delete AD Object"). These are distinct from
    /// space-free keys such as "DeleteAdObject", because ordinal comparison ignores only case, not
    /// spaces.
    /// </summary>
    private static readonly Dictionary<string, string> _auditActionLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IssueCertificate"] = "Issued Certificate",
        ["DenyCertificate"] = "Denied Certificate Request",
        ["RevokeCertificate"] = "Revoked Certificate",
        ["DeleteRequest"] = "Deleted Failed Request",
        ["PublishCRLs"] = "Published CRLs",
        ["EolCertEmail"] = "Sent EoL Certificate Notification",
        ["PublishTemplate"] = "Published Template to CA",
        ["UnpublishTemplate"] = "Unpublished Template from CA",
        ["Delete AD Template"] = "Deleted AD Certificate Template",
        ["Delete AD Object"] = "Deleted AD Object",
        ["AcceptRisk"] = "Accepted Risk",
        ["RemoveAcceptedRisk"] = "Removed Accepted Risk",
        ["AcceptGpoRisk"] = "Accepted GPO Risk",
        ["RemoveAcceptedGpoRisk"] = "Removed GPO Risk Acceptance",
        ["AddPkiServer"] = "Added PKI Server",
        ["RemovePkiServer"] = "Removed PKI Server",
        ["AddPkiGroup"] = "Added PKI Group",
        ["RemovePkiGroup"] = "Removed PKI Group",
        ["AddGroupMember"] = "Added Group Member",
        ["RemoveGroupMember"] = "Removed Group Member",
        ["UpdatePkiServerRole"] = "Updated Server Role",
        ["UpdatePkiServerSource"] = "Updated Server Source",
        ["DetectPkiServerRole"] = "Auto-detected Server Role",
        ["RegistryEdit"] = "Edited CA Registry Value",
        ["MscepRegistryEdit"] = "Edited NDES Registry Value",
        ["WorkgroupCreds"] = "Stored Workgroup Credentials",
        ["DeleteOrphanedKey"] = "Deleted Orphaned Private Key",
        ["DeleteAdObject"] = "Deleted Active Directory Object",
        ["DeleteNTAuthCert"] = "Removed Certificate from NTAuth",
        ["CreateLocalTask"] = "Created Local Scheduled Task",
        ["DeleteLocalTask"] = "Deleted Local Scheduled Task",
        ["RunLocalTask"] = "Started Local Scheduled Task",
        ["RunScheduledTask"] = "Started Remote Scheduled Task",
        ["RemoveTask"] = "Removed Remote Scheduled Task",
        ["RemoveTaskFiles"] = "Removed Scheduled Task Script Files",
        ["AddForeignForest"] = "Registered Foreign Forest",
        ["RemoveForeignForest"] = "Removed Foreign Forest",
        ["ForeignForestDiscovery"] = "Foreign Forest CA Discovery",
        ["DeleteOtherTask"] = "Deleted External Scheduled Task",
        ["DeleteScheduledTask"] = "Deleted Scheduled Task",
        ["CommitSurvey"] = "Committed Survey Answers",
        ["ClearSurvey"] = "Cleared Survey Answers",
        ["ConductSurvey"] = "Unlocked Survey for Editing",
        ["AssessmentRun"] = "Assessment Scan Completed",
        ["ScanFinding"] = "Assessment Finding Recorded",
        ["ScanEvent"] = "Assessment Event Logged",
        ["ScanStarted"] = "Assessment Scan Started",
        ["ImportCollection"] = "Imported Offline Collection",
        ["AddServer"] = "Added Server to Assessment",
        ["RemoveServer"] = "Removed Server from Assessment",
        ["ChangePIN"] = "Changed Application PIN",
        ["PINVerified"] = "PIN Verification Attempt",
        ["PINBypassed"] = "PIN Bypass Used",
        ["TOTPVerified"] = "OTP Authentication",
        ["TOTPDenied"] = "OTP Authentication Failed",
        ["TOTPRegistered"] = "Registered Authenticator App",
        ["TOTPRemoved"] = "Removed Authenticator App",
        ["AppStartup"] = "Application Started",
        ["AppUpdate"] = "Application Updated",
        ["AppRepair"] = "Application Repair",
        ["VersionInstall"] = "Update Installed",
        ["SettingsSaved"] = "Settings Saved",
        ["ResetSettings"] = "Settings Reset to Defaults",
        ["BackupLordalin"] = "Backed Up Lordalin Data",
        ["RestoreLordalin"] = "Restored Lordalin Data",
        ["DeleteTempFiles"] = "Deleted Temporary Files",
        ["DataMoved"] = "Moved Data Location",
        ["ArchiveAuditLog"] = "Archived Audit Log",
        ["Activated"] = "License Activated",
        ["AddUserReference"] = "Added Custom Reference Link",
        ["SmtpTest"] = "Sent SMTP Test Email",
        ["SavePkiGroupConfig"] = "Saved PKI Group Configuration",
        ["ClearPkiGroupConfig"] = "Cleared PKI Group Configuration",
        ["SaveDocRepoUrl"] = "Saved Documentation Link",
        ["ClearDocRepoUrl"] = "Cleared Documentation Link",
        ["RenameScheduledTasks"] = "Renamed Scheduled Task Titles",
        ["SaveTimings"] = "Updated Timing Settings",
        ["SettingsAutoLocked"] = "App Settings Auto-Locked",
        ["ExportAuditLog"] = "Exported Audit Log to CSV"
    };

    /// <summary>
    /// Eleven certificate template common names, compared case-insensitively. For example, "subca"
    /// and "SUBCA" both match the "SubCA" entry, but "Sub CA" with a space does not.
    /// </summary>
    private static readonly HashSet<string> _roleDcTemplateCns = new(StringComparer.OrdinalIgnoreCase)
    {
        "CA","SubCA","RootCA","CrossCA","CAExchange",
        "OCSPResponseSigning","KeyRecoveryAgent",
        "DomainController","DomainControllerAuthentication",
        "KerberosAuthentication","DirectoryEmailReplication"
    };
    /// <summary>
    /// Four EKU object identifiers in dotted form. The comparer ignores case, but digits and dots
    /// have no case, so matching is in effect exact. A value with surrounding whitespace or a
    /// different spelling of the same OID will not match.
    /// </summary>
    private static readonly HashSet<string> _roleDcEkus = new(StringComparer.OrdinalIgnoreCase)
    {
        "1.3.6.1.5.2.3.5","1.3.6.1.5.5.7.3.9",
        "1.3.6.1.4.1.311.21.5","1.3.6.1.4.1.311.10.3.1"
    };

    // ---- PKI Assessment Survey questions ----
    // (column, category, question, priority, title, finding, recommendation, (isNA, showNA, naWhen, naOptions))
    private static readonly (string col, string cat, string q, string pri, string title, string finding, string recommend, (bool isNA, bool showNA, string? naWhen, string[]? naOptions))[] SurveyQuestions = new[]
    {
        ("hsm", "Infrastructure Security",
         "Are offline (Root) CA private keys protected by a Hardware Security Module (HSM)?",
         "High", "HSM Key Protection — Offline CA",
         "Offline/Root CA private keys are software-stored. An attacker with physical or hypervisor access to the offline CA can extract the key from disk, enabling full CA impersonation.",
         "Deploy a FIPS 140-2 Level 2+ HSM for all offline CA key storage. If keys were generated in software, perform a formal key ceremony to regenerate them in the HSM.",
         (false, false, null, null)),

        ("vm_root_ca", "Infrastructure Security",
         "Is the Root CA hosted on a general production hypervisor?",
         "Critical", "Root CA Hosted in Production Hypervisor",
         "The Root CA is a VM in the production hypervisor. Even without a network interface, it is reachable by any hypervisor administrator via the management console (vSphere, Hyper-V Manager, etc.). The VM disk can also be cloned, exported, or snapshotted — providing a path to private key extraction that bypasses all network-layer controls.",
         "Migrate the Root CA to dedicated bare-metal hardware that is fully air-gapped and disconnected from all management networks. Remove it from the production hypervisor entirely. If a VM must be used for operational reasons, deploy it on an isolated, non-production hypervisor with no network or management-plane connectivity to production systems.",
         (false, true, null, null)),

        ("root_ca_key_backup", "Operational Procedures",
         "Has the Root CA private key been backed up to encrypted offline media?",
         "Critical", "Root CA Private Key Backup",
         "The Root CA private key has not been backed up. Loss of the Root CA (hardware failure, media failure) without a key backup makes it impossible to renew the CA certificate or restore the CA — requiring a full PKI rebuild and re-issuance of all certificates.",
         "Perform an immediate key backup using certutil -backupkey or by exporting the PFX with a strong passphrase. Store the backup in an encrypted, physically secured, offsite location. Test restoration on a non-production system.",
         (false, false, null, new[] { "Yes", "N/A" })),

        ("issuing_ca_key_backup", "Operational Procedures",
         "Is the Issuing CA private key backed up to encrypted offline media?",
         "High", "Issuing CA Private Key Backup",
         "The Issuing CA private key has not been backed up. A hardware failure without a key backup requires re-issuance of all end-entity certificates after CA rebuild.",
         "Back up the Issuing CA private key using certutil -backupkey or PFX export with a strong passphrase. Store in an encrypted, physically secured, offsite location.",
         (false, false, null, null)),

        ("root_ca_db_backup", "Operational Procedures",
         "Has the Root CA database been backed up?",
         "Critical", "Root CA Database Backup",
         "The Root CA database has not been backed up. Without a database backup, a CA rebuild would lose the record of all certificates issued by the Root CA (primarily the Issuing CA certificate), complicating chain reconstruction.",
         "Back up the Root CA database using certutil -backup or Windows Server Backup. Even though the Root CA rarely issues certificates, a backup documents the issuance history and simplifies disaster recovery.",
         (false, false, null, new[] { "Yes", "N/A" })),

        ("issuing_ca_db_backup", "Operational Procedures",
         "How frequently is the Issuing CA database backed up? (check all that apply)",
         "High", "Issuing CA Database Backup",
         "No regular Issuing CA database backup — a hardware failure or ransomware event could result in permanent loss of the CA database and all issuance history.",
         "Implement scheduled CA database backup using certutil -backup or the ADCS VSS writer (Windows Server Backup). Store encrypted backups offsite. Test restoration at least annually.",
         (true, false, null, new[] { "Daily", "Weekly", "Monthly", "Custom" })),

        ("ca_backup_tested", "Operational Procedures",
         "How frequently are CA backups tested for restorability?",
         "Moderate", "CA Backup Restore Testing",
         "CA backups are performed but never tested for restorability. An untested backup may be corrupt or incomplete — discovered only during an actual disaster.",
         "Test CA backup restoration on a non-production system at least annually. Document the procedure and results. Monthly or quarterly testing is recommended.",
         (false, false, "issuing_ca_db_backup", new[] { "Monthly", "Quarterly", "Yearly", "Ad hoc" })),

        ("cp", "Operational Procedures",
         "Is there a documented Certificate Policy (CP)?",
         "Moderate", "Certificate Policy (CP) Documentation",
         "No formal Certificate Policy is in place. Without a documented CP, certificate issuance practices may be inconsistent or non-compliant.",
         "Draft a CP covering certificate lifecycle, validation, key ceremonies, and revocation procedures.",
         (true, false, null, null)),

        ("cp_public", "Operational Procedures",
         "Is the Certificate Policy (CP) accessible to all certificate consumers?",
         "Low", "CP Public Availability",
         "The Certificate Policy is not publicly accessible to certificate consumers. Relying parties cannot verify the issuance policies.",
         "Publish the CP at a stable, well-known URL and reference it in the CA's Certificate Policies extension (OID 1.3.6.1.5.5.7.1.3).",
         (false, false, "cp", null)),

        ("cps", "Operational Procedures",
         "Is there a documented Certification Practice Statement (CPS)?",
         "Moderate", "Certification Practice Statement (CPS) Documentation",
         "No formal CPS is in place. Without a CPS, the practices governing how the CA operates are undocumented.",
         "Draft a CPS detailing CA operational procedures: key ceremonies, audit, physical security, revocation, and incident response.",
         (true, false, null, null)),

        ("cps_public", "Operational Procedures",
         "Is the Certification Practice Statement (CPS) accessible to all certificate consumers?",
         "Low", "CPS Public Availability",
         "The CPS is not publicly accessible to certificate consumers. Relying parties cannot verify the practices under which certificates were issued.",
         "Publish the CPS at a stable, well-known URL and reference it in the CA's Certificate Policies extension (OID 1.3.6.1.5.5.7.1.3).",
         (false, false, "cps", null)),

        ("lifecycle", "Operational Procedures",
         "Is there a formal process to track certificates and notify holders before expiry?",
         "Moderate", "Certificate Lifecycle Management",
         "No certificate lifecycle management process — expiring certificates may go unnoticed, causing service outages.",
         "Implement certificate monitoring (scripts, PRTG, or ADCS notifications) to alert certificate owners 60/30/7 days before expiry.",
         (true, false, null, null)),

        ("change_mgmt", "Operational Procedures",
         "Are PKI changes subject to formal change management review (e.g. CAB/ITSM)?",
         "Low", "Change Management",
         "PKI changes are not controlled via formal change management. Unreviewed changes may introduce misconfiguration or policy violations.",
         "Register PKI infrastructure in your ITSM/CMDB and require RFC submission for template, CA configuration, or policy changes.",
         (false, false, null, null)),

        ("paw", "Security Controls",
         "Are PKI administrative tasks performed exclusively from a Privileged Access Workstation (PAW)?",
         "High", "Privileged Access Workstation",
         "PKI administration is not restricted to a dedicated PAW. Managing the CA from a general-purpose workstation exposes privileged sessions to malware, credential theft, and lateral movement attacks that can compromise the entire PKI.",
         "Establish a dedicated PAW for all PKI administrative tasks. The PAW should be hardened, internet-isolated, and used solely for privileged access. Enforce this via CA enrollment restrictions, jump server policies, or network segmentation.",
         (false, false, null, null)),

        ("tier_model", "Security Controls",
         "Is AD administration structured using Microsoft's Enterprise Access Model (tiered administration)?",
         "High", "Tiered AD Model",
         "Active Directory is not managed using a tiered access model. Without privilege tier separation, a compromised workstation or Tier 1 server account can be leveraged to attack Tier 0 assets — including the CA, domain controllers, and other identity infrastructure.",
         "Implement Microsoft's Enterprise Access Model: segregate accounts and workstations into Tier 0 (identity infrastructure — CA, DC, AAD Connect), Tier 1 (servers), and Tier 2 (workstations/users). Enforce boundaries via Authentication Policies, Protected Users, and PAWs. See: https://aka.ms/EnterpriseAccessModel",
         (false, false, null, null)),

        ("pam", "Security Controls",
         "Are CA administrator credentials managed via a PAM (Privileged Access Management) solution?",
         "Moderate", "Privileged Access Management",
         "CA admin credentials are not PAM-managed. Shared or unrotated privileged accounts increase the risk of credential theft or insider abuse.",
         "Onboard CA admin accounts to a PAM solution (e.g. CyberArk, BeyondTrust, or Azure PIM) with just-in-time access and session recording.",
         (false, false, null, null)),

        ("siem", "Security Controls",
         "Is the PKI infrastructure monitored via SIEM or centralized security alerting?",
         "High", "SIEM Monitoring",
         "PKI events (CA audit, CRL failures, admin actions) are not centrally monitored — attacks or misconfigurations may go undetected.",
         "Forward CA event logs to a SIEM. Alert on high-severity CA events: 4890 (certificate issued), 4882 (permissions changed), 4896 (rows deleted from database).",
         (false, false, null, null)),

        ("ir_plan", "Security Controls",
         "Is there a documented PKI incident response and disaster recovery plan?",
         "Moderate", "Incident Response Plan",
         "No PKI-specific incident response plan. A CA compromise or failure without a playbook leads to prolonged outages and security exposure.",
         "Document IR procedures covering: CA key compromise, unauthorized issuance, CRL/OCSP failure, and full CA rebuild scenarios.",
         (true, false, null, null)),

        ("audit", "Compliance",
         "Has the PKI infrastructure been audited by an internal or external party within the last 12 months?",
         "Low", "Recent PKI Audit",
         "PKI has not been recently audited. Unreviewed infrastructure may have accumulated security debt or policy drift.",
         "Schedule an annual PKI health review or penetration test. Use the Assessment Overview findings as a baseline starting point.",
         (false, false, null, null)),

        ("offline_access_doc", "Offline CA Security",
         "Is there a documented procedure for accessing the offline Root CA vault or storage location?",
         "High", "Offline CA Access Procedure",
         "No documented access procedure for the offline Root CA. Without a written process, access may be inconsistent, uncontrolled, or undocumented — increasing the risk of unauthorized or unlogged access.",
         "Document the step-by-step procedure for physically accessing and powering on the offline Root CA, including required approvals, witness requirements, and logging. Store this document in a secure location accessible only to authorized staff.",
         (true, false, null, null)),

        ("offline_storage", "Offline CA Security",
         "Is the offline Root CA stored in a physically secure, access-controlled location (e.g. safe, locked server room, or bank vault)?",
         "Critical", "Offline CA Physical Security",
         "The offline Root CA is not stored in a physically secured, access-controlled location. Physical access to the offline CA can lead to direct key extraction without any network-based controls.",
         "Store the offline Root CA media (server, USB keys, HSM) in a physically locked enclosure with access controls (key card, combination, or biometric) and a formal access log.",
         (false, false, null, null)),

        ("offline_redundancy", "Offline CA Security",
         "Is there a redundant backup copy of the offline Root CA media stored in a geographically separate secure location?",
         "High", "Offline CA Redundancy",
         "No geographically separate backup of the offline Root CA exists. A single disaster event (fire, flood, theft) at the primary storage location could result in permanent, unrecoverable loss of the Root CA.",
         "Maintain at least one encrypted backup of the offline Root CA (key material, certificate, database) in a separate secure facility. Test restoration from backup at least annually.",
         (false, false, null, null)),

        ("key_compromise_response", "Key Lifecycle & Incident Response",
         "Is a documented key compromise response and emergency revocation procedure in place?",
         "High", "Key Compromise Response",
         "No documented key compromise response or emergency revocation procedure exists. Without a pre-defined process, a CA key compromise event would result in chaotic, slow, and incomplete remediation — extending exposure and increasing the blast radius.",
         "Document and rehearse a CA key compromise response plan covering: immediate CRL publication with all certificates revoked, CA shutdown procedure, communication to relying parties, replacement CA issuance, and root trust store update process across all managed systems.",
         (true, false, null, null)),

        ("key_ceremony", "Key Lifecycle & Incident Response",
         "Was a formal key generation ceremony conducted and documented for each CA?",
         "Moderate", "Key Generation Ceremony",
         "No formal key generation ceremony was conducted or documented for one or more CAs. Without witnessed and documented key generation, there is no assurance that CA key material was generated in a trusted environment, with appropriate entropy, or without unauthorized access.",
         "Conduct and document a formal key generation ceremony for each CA. The ceremony should include: pre-defined script, designated witnesses, audit log of all actions, offline storage of CA credentials, and signed attestation from all participants. Refer to NIST SP 800-57 Part 2 Rev. 1 for guidance.",
         (true, false, null, null)),

        ("retired_key_destruction", "Key Lifecycle & Incident Response",
         "Are retired CA private keys securely destroyed (HSM zeroization or media destruction) with documented evidence?",
         "Moderate", "Retired Key Destruction",
         "Retired CA private keys are not confirmed as securely destroyed with documented evidence. Retained retired keys remain a long-term liability — they can be used to sign backdated certificates or forge historical trust chains if discovered by an adversary.",
         "Establish a formal key destruction process. For HSM-stored keys: perform cryptographic zeroization and retain the HSM attestation log. For software-stored keys: perform verified media destruction (degaussing, physical shredding) and retain the destruction certificate. Document all destruction events.",
         (false, false, null, null)),

        ("pki_incident_response", "Key Lifecycle & Incident Response",
         "Does the PKI incident response plan specifically cover CA key compromise and mass revocation scenarios?",
         "High", "PKI Incident Response Plan",
         "The PKI incident response plan does not specifically address CA key compromise or mass certificate revocation scenarios. A generic IR plan is insufficient for PKI-specific threats, which require coordinated actions across authentication infrastructure, CRL distribution, and trust store management.",
         "Extend the incident response plan to include PKI-specific scenarios: CA key compromise, unauthorized certificate issuance, CRL infrastructure failure, and NTAuthCertificates tampering. Define roles, escalation paths, and recovery time objectives (RTOs) for each scenario.",
         (true, false, null, null)),

        ("post_quantum_roadmap", "Key Lifecycle & Incident Response",
         "Does the organization have a post-quantum cryptography migration roadmap for the PKI?",
         "Informational", "Post-Quantum Migration",
         "No post-quantum cryptography (PQC) migration roadmap exists for the PKI. NIST finalized the first post-quantum cryptographic standards (ML-KEM, ML-DSA, SLH-DSA) in 2024. Organizations that have not begun planning will face a reactive, high-risk migration when quantum-capable adversaries emerge.",
         "Develop a PQC migration roadmap covering: inventory of certificate algorithms in use, assessment of cryptographic agility in PKI infrastructure, timeline for adopting NIST PQC standards (FIPS 203/204/205), and identification of quantum-vulnerable long-lived certificates. Refer to NIST IR 8547 and NSA CNSS Advisory 04-2022.",
         (false, false, null, null)),

        ("ca_admin_departure", "Key Lifecycle & Incident Response",
         "Is there a documented process to revoke CA administrator access and certificates upon personnel departure?",
         "High", "CA Admin Departure Process",
         "No documented offboarding process exists for CA administrators. Departing administrators may retain access to CA management interfaces, administrator certificates, or knowledge of offline CA credentials — creating an insider threat risk that persists indefinitely after departure.",
         "Document a CA administrator offboarding checklist covering: revocation of all PKI-related certificates issued to the individual, removal from CA security groups and AD privileged groups, rotation of shared credentials (if any), and audit of actions taken during the final 30 days of access.",
         (true, false, null, null)),

        ("root_ca_activation_logging", "Key Lifecycle & Incident Response",
         "Are Root CA activation events logged with witness records (who activated, when, and why)?",
         "Moderate", "Root CA Activation Logging",
         "Root CA activation events are not confirmed to be logged with witness records. Without witnessed activation logs, there is no accountability for when the offline Root CA was powered on — a prerequisite for detecting unauthorized activations that could indicate key compromise or unauthorized certificate issuance.",
         "Require that every Root CA activation event is recorded in a signed log specifying the activating individual, witnesses present, date/time, stated purpose, and actions performed. Store this log in a tamper-evident location separate from the CA media. Consider requiring multi-person authorization (MPA) for Root CA activation.",
         (true, false, null, null))
    };

    private static readonly Regex EmailRegex = new(
        @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Holds the col keys of two survey questions. Both are exactly the questions whose naOptions
    /// in SurveyQuestions are { "Yes", "N/A" }. Lookups ignore case, so the keys must keep matching
    /// the col strings in the survey table.
    /// </summary>
    private static readonly HashSet<string> _naCriticalQuestions = new(StringComparer.OrdinalIgnoreCase)
        { "root_ca_key_backup", "root_ca_db_backup" };
    // Windows event-log sources written by PKI scheduled tasks.
    private static readonly HashSet<string> _taskEventSources = new(StringComparer.OrdinalIgnoreCase)
        { "CA-Defrag", "Backup-CA", "SendMail-CertExpiry", "Lordalin" };

    /// <summary>
    /// Returns true unless the trimmed disposition equals one of five specific numeric codes, or
    /// contains Revok, Pend, Denied or Failed in any case. Anything else counts as issued,
    /// including unknown codes and a null or blank value. For example, "20" and "Issued" give true;
    /// " 21 " trims to "21" and gives false; "Request Denied" gives false.
    /// </summary>
    internal static bool IsIssuedRow(string disp)
    {
        // Null becomes an empty string so the comparisons below cannot throw. Trimming lets padded
        // columns such as "  9" still match the numeric codes exactly.
        disp = (disp ?? "").Trim();
        // The numeric codes are compared as whole strings, so "210" or "9 " (before trimming)
        // would not count as a match here. The word checks are substring matches, so "Revoked" and
        // "Pending" are caught through their stems.
        return disp != "21" && disp != "9" && disp != "8" && disp != "30" && disp != "31"
            && !disp.Contains("Revok",   StringComparison.OrdinalIgnoreCase)
            && !disp.Contains("Pend",    StringComparison.OrdinalIgnoreCase)
            && !disp.Contains("Denied",  StringComparison.OrdinalIgnoreCase)
            && !disp.Contains("Failed",  StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Quotes a value for a CSV field only when it contains a comma, a double quote or a line feed.
    /// A null argument throws NullReferenceException at the first Contains call, so callers must
    /// pass a non-null string.
    /// </summary>
    internal static string CsvEscape(string v)
    {
        // When quoting, each embedded quote is doubled. For example, say "hi", that one becomes
        // the quoted field "say ""hi"", that one". A value whose only special character is a
        // carriage return is left unquoted, because '\r' is not among the checked characters.
        if (v.Contains(',') || v.Contains('"') || v.Contains('\n'))
            return $"\"{v.Replace("\"", "\"\"")}\"";
        // Plain values such as "abc" or the empty string come back unchanged.
        return v;
    }

    /// <summary>
    /// Decides whether a line of certutil output carries data rather than framing text. Each test
    /// looks only at the line's start, so a header with leading spaces is not caught by the prefix
    /// or pattern tests.
    /// </summary>
    internal static bool IsCertutilDataLine(string ln)
    {
        // Rejects blank lines, the "CertUtil:" status lines and "Maximum Row" lines, using
        // case-insensitive prefixes. It also rejects lines starting with two or more dashes or
        // equals signs, such as "----" or "==". Finally it rejects lines starting with "Row",
        // whitespace and a digit, such as "Row 3:". That last pattern is case-sensitive, so "row
        // 3:" is kept.
        return !string.IsNullOrWhiteSpace(ln)
            && !ln.StartsWith("CertUtil:",      StringComparison.OrdinalIgnoreCase)
            && !ln.StartsWith("Maximum Row",    StringComparison.OrdinalIgnoreCase)
            && !System.Text.RegularExpressions.Regex.IsMatch(ln, @"^[-=]{2,}")
            && !System.Text.RegularExpressions.Regex.IsMatch(ln, @"^Row\s+\d");
    }

    /// <summary>
    /// Splits one line on commas that lie outside double quotes. Each quote character only toggles
    /// the inside-quotes state and is never copied into a field. For example, a,"b,c",d gives three
    /// fields: a, b,c and d.
    /// </summary>
    internal static string[] SplitCsvLine(string line)
    {
        // Fields finished so far, in order of appearance.
        var fields = new System.Collections.Generic.List<string>();
        // Characters of the field currently being built. It is cleared after each separating
        // comma.
        var cur    = new System.Text.StringBuilder();
        // True while the scan is between an opening and a closing quote. Commas seen in this state
        // are kept as text.
        bool inQ   = false;
        foreach (char c in line)
        {
            // Each quote flips the state and is dropped, so the surrounding quotes of "x" leave
            // just x in the field.
            if (c == '"') { inQ = !inQ; continue; }
            // An unquoted comma ends the current field. Consecutive commas therefore produce empty
            // fields: "a,,b" gives a, an empty string, and b.
            if (c == ',' && !inQ) { fields.Add(cur.ToString()); cur.Clear(); continue; }
            // All other characters, including spaces, are kept as they are. No trimming happens,
            // so " a" stays " a".
            cur.Append(c);
        }
        // The last field has no comma after it, so it is added once the loop ends. As a result the
        // method always returns at least one field: an empty line gives one empty string, and "a,"
        // gives a and an empty string.
        fields.Add(cur.ToString());
        // Copies the collected fields into a new array, whose length is one more than the number
        // of unquoted commas.
        return fields.ToArray();
    }
}
