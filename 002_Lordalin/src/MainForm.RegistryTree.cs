/*
 * Fills the registry tree view for a server and role picked in the main form. The role decides
 * which HKLM key paths to inspect. An offline collector server gets a flat tree rebuilt from its
 * last stored scan. Any other server has its keys read remotely on a worker thread and walked
 * recursively into nodes. A shared generation counter makes a load stop after any await if a newer
 * load has started. Two static tables, keyed case-insensitively by registry value name, give each
 * value an explanatory text with a suggested command and a list of reference links.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Security.Principal;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;

// Disambiguate WinForms controls from Lordalin.Models domain objects
using Button             = System.Windows.Forms.Button;
using CheckBox           = System.Windows.Forms.CheckBox;
using ComboBox           = System.Windows.Forms.ComboBox;
using ContextMenuStrip   = System.Windows.Forms.ContextMenuStrip;
using DataGridView       = System.Windows.Forms.DataGridView;
using DataGridViewColumn = System.Windows.Forms.DataGridViewColumn;
using Label              = System.Windows.Forms.Label;
using Padding            = System.Windows.Forms.Padding;
using Panel              = System.Windows.Forms.Panel;
using ProgressBar        = System.Windows.Forms.ProgressBar;
using RadioButton        = System.Windows.Forms.RadioButton;
using RichTextBox        = System.Windows.Forms.RichTextBox;
using TreeNode           = System.Windows.Forms.TreeNode;
using TreeView           = System.Windows.Forms.TreeView;

namespace Lordalin;

public partial class MainForm : Form
{
    // ── NDES registry reference data ──────────────────────────────────────────
    private static Dictionary<string, (string Tip, string Source)> NdesRegistryReference() => new(StringComparer.OrdinalIgnoreCase)
    {
        // CA Config
        ["CAConfig"] = (
            "Configuration string identifying the Certification Authority that NDES enrolls certificates on behalf of.\n\n" +
            "Format: \"ServerFQDN\\CAName\" — matches the output of  certutil -ping.\n\n" +
            "If this value is wrong or empty, NDES cannot issue certificates. This value is written by the NDES configuration wizard and should not be edited manually.",
            "certutil -ping"),

        // Certificate Templates
        ["SignatureTemplate"] = (
            "Name of the certificate template NDES uses when a SCEP client requests a signature (client authentication) certificate.\n\n" +
            "NDES silently substitutes this template for whatever the SCEP client requested, so the template must exist on the CA and the NDES service account must have Enroll permission on it.\n\n" +
            "Default: IPSECIntermediateOffline\n\n" +
            "For Intune/JAMF deployments change this to the appropriate device-authentication template (e.g. a custom User or Computer template). All three template values (Signature/Encryption/GeneralPurpose) must point to valid, published templates — NDES returns an error if any one is missing.",
            "certutil -CATemplates"),

        ["EncryptionTemplate"] = (
            "Name of the certificate template NDES uses when a SCEP client requests an encryption (key exchange) certificate.\n\n" +
            "Like SignatureTemplate, the CA must publish this template and the NDES RA service account must have Enroll permission.\n\n" +
            "Default: IPSECIntermediateOffline\n\n" +
            "If your SCEP clients only request one certificate type, you may point all three template values at the same template.",
            "certutil -CATemplates"),

        ["GeneralPurposeTemplate"] = (
            "Template used when the SCEP request does not distinguish between signature and encryption — i.e., the device requests a single general-purpose certificate.\n\n" +
            "Modern SCEP clients (Intune, JAMF, Cisco ISE) typically use this path exclusively.\n\n" +
            "Default: IPSECIntermediateOffline\n\n" +
            "This is the most commonly customised template value. Point it to a device-authentication or computer template that issues certificates with the required EKU (e.g. Client Authentication) and key usage.",
            "certutil -CATemplates"),

        // Challenge Password
        ["UseSinglePassword"] = (
            "Controls challenge-password behaviour.\n\n" +
            "0 (default) — NDES generates a unique one-time-use password per enrolment request via the admin page (https://ndes/certsrv/mscep_admin). The password is single-use and expires after PasswordValidity minutes.\n\n" +
            "1 — A single static password is used for all requests. This removes the single-use guarantee and is significantly less secure — use only in isolated lab environments.\n\n" +
            "Note: When integrated with Intune or other MDM systems, the MDM fetches the challenge password on behalf of the device; the device never shows the password to the user.",
            ""),

        ["PasswordMax"] = (
            "Maximum number of pending (unused) challenge passwords that NDES holds in memory simultaneously.\n\n" +
            "When the pool is full, the oldest password is discarded to make room for a new one. Increase this value in high-volume or batched enrolment scenarios where many devices retrieve challenge passwords before using them.\n\n" +
            "Default: 5\n\n" +
            "Recommended for production: 10–25, depending on enrolment volume. Values above 100 have no additional benefit and consume unnecessary memory.",
            ""),

        ["PasswordValidity"] = (
            "Number of minutes a challenge password remains valid after it is generated.\n\n" +
            "The SCEP client must complete the full enrolment exchange within this window. Increase the value if devices experience network latency, clock skew (> 5 min drift), or slow MDM policy delivery.\n\n" +
            "Default: 60 (minutes)\n\n" +
            "Maximum recommended: 1440 (24 hours). Very long values reduce security by giving an attacker more time to exploit a captured password.",
            ""),

        ["PasswordEntropy"] = (
            "Number of random bits used when NDES generates a challenge password.\n\n" +
            "Higher values produce longer, harder-to-brute-force passwords. The password is Base-32 encoded, so 128 bits produces a ~26-character password.\n\n" +
            "Default: 128 bits\n\n" +
            "FIPS 140-2/3 environments require at least 112 bits. Do not reduce below 64 bits in any production environment.",
            ""),

        ["MaxPasswordLength"] = (
            "Maximum length (in characters) of the generated challenge password string displayed on the mscep_admin page.\n\n" +
            "This value caps the output length independently of PasswordEntropy. If PasswordEntropy would produce a string longer than MaxPasswordLength, the string is truncated.\n\n" +
            "Typical default: 32 characters.",
            ""),

        // RA Auto-renewal
        ["DisableAutoRaRenewal"] = (
            "Controls automatic renewal of the Registration Authority (RA) signing and encryption certificates.\n\n" +
            "0 (default) — NDES automatically attempts to renew RA certificates when they approach expiry. NDES checks the RA certificate validity each time a SCEP request is processed.\n\n" +
            "1 — Auto-renewal is disabled. RA certificates must be renewed manually by re-running the NDES configuration wizard (or via the  mscep_admin  page on older Windows versions).\n\n" +
            "Important: Expired RA certificates cause NDES to return error 0x80094004 to SCEP clients. Monitor RA certificate expiry proactively — there is no built-in alert.",
            "certutil -v -store My"),

        // RA Certificate Count
        ["RACertCount"] = (
            "Number of RA (Registration Authority) certificates currently stored in the NDES machine certificate store.\n\n" +
            "NDES requires exactly two RA certificates: one for signing SCEP responses and one for encrypting them (or a single combined certificate).\n\n" +
            "If this value is 0 or missing, NDES has not been configured or the RA certificates have been deleted. Re-run the NDES configuration wizard to obtain new RA certificates.",
            "certutil -v -store My"),

        // Disallow Extensions
        ["DisallowExtensions"] = (
            "When set to 1, NDES rejects any SCEP certificate request that includes X.509 v3 extensions in the CSR.\n\n" +
            "Some older or malicious SCEP clients embed extensions (such as Subject Alternative Name or Key Usage) in the CSR body to override the template settings on the CA. Enabling this flag blocks such requests.\n\n" +
            "Default: 0 (extensions allowed)\n\n" +
            "Recommendation: Set to 1 on internet-facing NDES servers. Modern SCEP clients (Intune Connector, Cisco ISE) do not send extensions — they rely entirely on the template — so this flag is safe to enable.",
            ""),

        // Enable / Require Challenge
        ["EnableChallenge"] = (
            "Enables or disables the challenge-password authentication requirement for all SCEP requests.\n\n" +
            "1 (default / recommended) — SCEP clients must supply a valid challenge password before NDES forwards the request to the CA. This is the primary authentication gate for unauthenticated SCEP.\n\n" +
            "0 — No challenge required. Any host that can reach the NDES URL can request a certificate without any credential. Only disable in isolated, air-gapped environments or when using client-certificate authentication as a substitute.\n\n" +
            "When using Microsoft Intune, the Intune Certificate Connector retrieves and manages challenge passwords on behalf of devices, so challenge-based authentication is maintained even in automated scenarios.",
            ""),

        // Signer Hash Algorithm
        ["SignerHashAlgorithm"] = (
            "Hash algorithm NDES uses when signing SCEP response messages (CMS/PKCS#7) with the RA signing certificate.\n\n" +
            "Common values: \"SHA256\" (default on WS 2016+), \"SHA384\", \"SHA512\", \"SHA1\" (legacy, deprecated).\n\n" +
            "SHA256 or stronger is required by FIPS 140-2/3 environments. \"SHA1\" is disabled by the Windows SHA-1 deprecation policy on Windows Server 2019+ with the November 2022 update or later.\n\n" +
            "If SCEP clients report signature-verification errors after upgrading the OS, check that this value is set to SHA256.",
            ""),

        // Allow Machine Enrollment
        ["AllowMachineEnrollment"] = (
            "When set to 1, allows machine (computer) accounts — rather than only user accounts — to request challenge passwords from the mscep_admin page.\n\n" +
            "Required when devices authenticate to the mscep_admin page using machine certificates or Kerberos computer tickets.\n\n" +
            "Default: 0 (only user accounts can retrieve challenge passwords via mscep_admin).",
            ""),

        // Require Challenge (legacy alias for EnableChallenge on older OS)
        ["RequireChallenge"] = (
            "Older alias for EnableChallenge found on Windows Server 2008 R2 and Windows Server 2012 NDES installations.\n\n" +
            "On newer Windows Server versions this value is superseded by EnableChallenge. If both are present, EnableChallenge takes precedence.\n\n" +
            "1 = challenge required, 0 = no challenge.",
            ""),

        // IIS service values
        ["ImagePath"] = (
            "Full file-system path to the IIS World Wide Web Publishing Service (W3SVC) binary.\n\n" +
            "NDES runs as an ISAPI extension (mscep.dll) loaded by IIS worker processes. If this path is missing or incorrect, the W3SVC service will fail to start and NDES will be completely unavailable.\n\n" +
            "Expected value: %SystemRoot%\\System32\\inetsrv\\inetinfo.exe  (or svchost.exe -k iissvcs on newer IIS versions).",
            "sc qc w3svc"),

        ["Start"] = (
            "Windows service start type for this service.\n\n" +
            "2 = Automatic (starts at boot — required for NDES)\n" +
            "3 = Manual (must be started explicitly)\n" +
            "4 = Disabled (will not start)\n\n" +
            "IIS (W3SVC) must be Automatic (2) for NDES to serve SCEP requests after a reboot. If this is set to Manual or Disabled, devices will fail to enrol after a server restart.",
            "sc qc w3svc"),

        ["Description"] = (
            "Human-readable description of the Windows service, stored in the service registry key.\n\n" +
            "For W3SVC (IIS) the value is typically \"Provides Web connectivity and administration through the Internet Information Services Manager\". For the NDES service (certsvc) it describes the ADCS role.\n\n" +
            "This value is informational only.",
            "sc qc <service>"),

        ["DisplayName"] = (
            "Display name of the Windows service as shown in the Services snap-in and Task Manager.\n\n" +
            "For IIS it is \"World Wide Web Publishing Service\". For ADCS it is \"Active Directory Certificate Services\".\n\n" +
            "This value is informational only and does not affect service behaviour.",
            "sc qc <service>"),

        ["ObjectName"] = (
            "The Windows account under which this service runs (the service's Log On As account).\n\n" +
            "For IIS (W3SVC) the value is typically \"LocalSystem\".\n\n" +
            "The NDES service itself runs as a network service or a dedicated service account. The application pool identity for the MSCEP web application must have permission to read the RA certificates in the machine store and to contact the CA.",
            "sc qc w3svc"),

        ["Type"] = (
            "Numeric service type flag.\n\n" +
            "0x10 (16) = Win32OwnProcess — the service runs in its own process.\n" +
            "0x20 (32) = Win32ShareProcess — the service shares a process with other services (common for svchost-hosted services).\n" +
            "0x110 / 0x120 = Interactive variants of the above (rare, not used by IIS/NDES).\n\n" +
            "IIS W3SVC is typically 0x20 (Win32ShareProcess, hosted in svchost).",
            ""),

        // IIS version
        ["MajorVersion"] = (
            "Installed major version of Internet Information Services (IIS).\n\n" +
            "IIS 10.0 (MajorVersion=10) ships with Windows Server 2016, 2019, and 2022.\n" +
            "IIS 8.5 (MajorVersion=8) shipped with Windows Server 2012 R2.\n" +
            "IIS 7.5 (MajorVersion=7) shipped with Windows Server 2008 R2.\n\n" +
            "NDES is not supported on IIS versions earlier than 7.5. Intune SCEP support requires IIS 8.5 or later.",
            ""),

        ["MinorVersion"] = (
            "Installed minor version of IIS (paired with MajorVersion).\n\n" +
            "For IIS 10.0 on Windows Server 2016/2019/2022: MinorVersion = 0.\n" +
            "For IIS 8.5 on Windows Server 2012 R2: MinorVersion = 5.\n\n" +
            "This value is informational only.",
            ""),

        ["InstallPath"] = (
            "Root installation directory of Internet Information Services.\n\n" +
            "Typical value: %SystemRoot%\\System32\\inetsrv\n\n" +
            "NDES application files are registered here:\n" +
            "  mscep.dll        — SCEP request handler (main ISAPI extension)\n" +
            "  mscep_admin.dll  — Admin page for generating and viewing challenge passwords\n\n" +
            "If these DLLs are missing or not registered as ISAPI handlers in IIS, NDES will return HTTP 404 or 500.",
            ""),

        ["PathWWWRoot"] = (
            "File-system path to the IIS default web root directory.\n\n" +
            "Typical value: %SystemDrive%\\inetpub\\wwwroot\n\n" +
            "NDES virtual directories (certsrv/mscep and certsrv/mscep_admin) are registered under the Default Web Site in IIS — their physical paths are separate from the web root.",
            ""),

        ["MaxWebConfigFileSizeInKB"] = (
            "Maximum allowed size (in kilobytes) for IIS web.config and applicationHost.config files.\n\n" +
            "Default: 250 KB.\n\n" +
            "If a web.config file exceeds this limit, IIS returns HTTP 500 with error code 0x8007007a. NDES web.config files are typically small; this value matters more for large web applications.",
            ""),
    };

    /// <summary>
    /// Builds a new case-insensitive table on each call, keyed by the same 27 value names as
    /// NdesRegistryReference, that maps each value to an ordered array of (Url, Text, IsPrimary)
    /// entries. Several keys are given the same array instance, so changing an element in one key's
    /// array also changes it for every other key that shares it.
    /// </summary>
    private static Dictionary<string, (string Url, string Text, bool IsPrimary)[]> NdesRegistryLinks()
    {
        // Shared primary reference for all NDES entries
        var refNdes = ("https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/ndes/network-device-enrollment-service-overview", "NDES Overview — Microsoft Learn", true);
        // The tuples here are unnamed (string, string, bool) values; arrays of them convert to the
        // named (Url, Text, IsPrimary) element type of the return value, because tuple element
        // names do not affect the type.
        var refNdesIntune = ("https://learn.microsoft.com/en-us/mem/intune/protect/certificates-scep-configure","Configure SCEP for Intune — Microsoft Learn", true);

        // Declared with false as its third element, so this entry is not primary wherever it
        // appears.
        var refWiki    = ("https://social.technet.microsoft.com/wiki/contents/articles/9063.network-device-enrollment-service-ndes-in-active-directory-certificate-services-ad-cs.aspx",
                          "NDES in AD CS — TechNet Wiki", false);

        // Array order is the order the entries are stored in for a key; for example CAConfig gets
        // the overview entry first and the wiki entry second.
        var caConfigLinks   = new[] { refNdes, refWiki };
        // Shared by all three template values, so those three keys always show identical links.
        var templateLinks   = new[] { refNdes, refNdesIntune, ("https://cert-notes.example/blog/ndes-and-scep-in-windows-server", "NDES and SCEP in Windows Server — Cert Notes", false) };
        var challengeLinks  = new[] { refNdesIntune, refNdes, refWiki };
        var raLinks         = new[] { refNdes, ("https://www.petri.com/understanding-ndes", "Understanding NDES — Petri IT Knowledgebase", false) };
        var iisServiceLinks = new[] { ("https://learn.microsoft.com/en-us/iis/get-started/introduction-to-iis/iis-web-server-overview", "IIS Web Server Overview — Microsoft Learn", true), ("https://learn.microsoft.com/en-us/iis/manage/configuring-security/application-pool-identities", "Application Pool Identities — Microsoft Learn", true) };
        var iisVersionLinks = new[] { ("https://learn.microsoft.com/en-us/iis/get-started/whats-new-in-iis-10/new-features-introduced-in-iis-10", "What's New in IIS 10 — Microsoft Learn", true), ("https://en.wikipedia.org/wiki/Internet_Information_Services", "IIS Version History — Wikipedia", false) };

        // Uses the same OrdinalIgnoreCase comparer as NdesRegistryReference, so a value name found
        // in one table is found in the other regardless of its casing.
        return new(StringComparer.OrdinalIgnoreCase)
        {
            // CAConfig
            ["CAConfig"]                   = caConfigLinks,

            // Template values — shared set
            ["SignatureTemplate"]          = templateLinks,
            ["EncryptionTemplate"]         = templateLinks,
            ["GeneralPurposeTemplate"]     = templateLinks,

            // Challenge password values
            ["UseSinglePassword"]          = challengeLinks,
            ["PasswordMax"]                = challengeLinks,
            ["PasswordValidity"]           = challengeLinks,
            ["PasswordEntropy"]            = challengeLinks,
            ["MaxPasswordLength"]          = challengeLinks,

            // RA Auto-renewal
            ["DisableAutoRaRenewal"]       = raLinks,
            ["RACertCount"]                = raLinks,

            // Authentication
            ["DisallowExtensions"]         = challengeLinks,
            ["EnableChallenge"]            = challengeLinks,
            ["RequireChallenge"]           = challengeLinks,
            ["AllowMachineEnrollment"]     = challengeLinks,

            // Crypto
            ["SignerHashAlgorithm"]        = new[] { refNdes, ("https://learn.microsoft.com/en-us/windows-server/security/tls/tls-registry-settings", "TLS/Crypto Registry Settings — Microsoft Learn", true), ("https://www.alvestrand.no/objectid/1.2.840.113549.1.9.15.html", "SCEP CMS Signing — OID Reference", false) },

            // IIS service values
            ["ImagePath"]                  = iisServiceLinks,
            ["Start"]                      = iisServiceLinks,
            ["Description"]                = iisServiceLinks,
            ["DisplayName"]                = iisServiceLinks,
            ["ObjectName"]                 = iisServiceLinks,
            ["Type"]                       = iisServiceLinks,

            // IIS version
            ["MajorVersion"]               = iisVersionLinks,
            ["MinorVersion"]               = iisVersionLinks,
            ["InstallPath"]                = iisVersionLinks,

            // IIS paths and limits
            ["PathWWWRoot"]                = iisServiceLinks,
            ["MaxWebConfigFileSizeInKB"]   = iisServiceLinks,
        };
    }

    // Returns true if the role being queried has a registry footprint to inspect.
    private static bool RoleHasRegistryPaths(string role)
    {
        // Each check asks AppSettings.HasRole whether the given role string includes the named
        // role; this local function only shortens the list below.
        bool Has(string r) => AppSettings.HasRole(role, r);

        // The combined "CAs" view always has registry paths
        if (role.Equals("CAs", StringComparison.OrdinalIgnoreCase)) return true;
        // This list names the same roles that LoadRegistryForServerAsync turns into paths (the CA
        // variants, NDES, CDP, CEPS, CEWS, HV and DB). A role added there and not here would never
        // be offered for inspection, and a role added here and not there would lead to the "No
        // registry path configured" message.
        return Has("CA") || Has("Issuing CA") || Has("Root CA") || Has("Policy CA") ||
               Has("Enterprise Root CA") || Has("NDES") ||
               Has("CDP") || Has("CEPS") || Has("CEWS") || Has("HV") || Has("DB");
    }

    // Incremented on every registry load; a load whose number is no longer current discards its results.
    private int _regLoadGeneration;

    /// <summary>
    /// Loads the registry view for one server and role. An offline collector server is served from
    /// its stored scan data. Any other server gets a path list chosen by role and a remote HKLM
    /// read, with one retry using new credentials after an access-denied error. Results reach the
    /// tree only if this call is still the newest load.
    /// </summary>
    private async Task LoadRegistryForServerAsync(string server, string role)
    {
        // Same helper as in RoleHasRegistryPaths; it captures this call's role string.
        bool Has(string r) => AppSettings.HasRole(role, r);

        // The current role and server are stored before any early return, so they describe the
        // latest request even when the load then fails or finds nothing.
        _currentRegRole   = role;
        _currentRegServer = server;
        // Captures this load's number. Each check after an await compares it with the field, so if
        // a second load starts while the first waits, the first returns before touching the tree.
        var loadGen = ++_regLoadGeneration;
        // The flyout is hidden at the start of every load, offline or live, whatever its outcome.
        _pnlRegFlyout.Visible = false;

        // ── Offline Collector — serve from last scan data, no network contact ─
        if (AppSettings.IsOfflineCollectorServer(server))
        {
            // Scan results are looked up by server name; the exact name is tried first.
            var latestScanAll = AuditService.LoadLatestServerScanDataAll();
            ServerCollectionData? offData = null;

            // If the exact lookup fails, both sides are cut at their first dot and compared
            // ignoring case. For example, an input of "pki01.corp.local" becomes "pki01" and
            // matches a stored key "PKI01" or "pki01.other".
            if (!latestScanAll.TryGetValue(server, out offData))
            {
                // Fall back to short-name match
                var inputHost = server.Contains('.') ? server[..server.IndexOf('.')] : server;
                // The first short-name match in the dictionary's enumeration order wins, so when
                // two stored FQDNs share a short name only one of them is ever used.
                foreach (var (k, v) in latestScanAll)
                {
                    // A key with no dot is compared whole.
                    var key = k.Contains('.') ? k[..k.IndexOf('.')] : k;
                    if (key.Equals(inputHost, StringComparison.OrdinalIgnoreCase)) { offData = v; break; }
                }
            }

            // No stored scan for this server, under either its full or its short name, so the
            // label explains why the tree is not rebuilt.
            if (offData is null)
            {
                SetRegistryPathLabel($"  \\\\{server}  —  No offline collection data found.");
                return;
            }

            // The label shows when the data was collected, so the user can tell the view is not
            // live.
            SetRegistryPathLabel($"  \\\\{server}  —  Offline Collection ({offData.CollectedAt})");
            // Awaiting an empty task lets the label update paint before the tree is rebuilt.
            // Because this is an await, a newer load may have started by the time it resumes,
            // which the next line checks.
            await Task.Run(() => { }); // flush UI
            // Returns before clearing the tree, so a stale load cannot wipe out nodes from a newer
            // one.
            if (loadGen != _regLoadGeneration) return;

            // A rooted, flat tree follows: one child per key path directly under the root, not
            // nested by path segments.
            _tvRegistryKeys.Nodes.Clear();

            // Build a synthetic tree from the stored registry key list
            var rootNode = new TreeNode($"{server} (Offline Collection)")
            {
                ForeColor = Color.FromArgb(30, 60, 120),
                NodeFont  = new Font(_tvRegistryKeys.Font, FontStyle.Bold)
            };

            // Collect every key path that has a stored value or was recorded as existing
            var allPaths = offData.RegExists
                .Concat(offData.RegDWords.Keys.Select(k => k.Contains('#') ? k[..k.IndexOf('#')] : k))
                .Concat(offData.RegStrings.Keys.Select(k => k.Contains('#') ? k[..k.IndexOf('#')] : k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);

            // Stored value keys have the form "KeyPath#ValueName". Cutting at the first '#' turns
            // "SOFTWARE\...\MSCEP#EnableChallenge" into the key path "SOFTWARE\...\MSCEP", which
            // is merged with the paths recorded as existing. Duplicates are removed ignoring case
            // and the result is sorted.
            foreach (var path in allPaths)
            {
                // Leaf key name is shown as the node text
                var parts    = path.Contains('\\') ? path[(path.LastIndexOf('\\') + 1)..] : path;
                // Offline nodes carry a string Tag starting with "offline:", whereas live nodes
                // from BuildRegistryTree carry a (server, path) tuple. Any code reading Tag has to
                // handle both shapes.
                var keyNode  = new TreeNode(parts) { Tag = "offline:" + path };

                // Add DWORD values under this key
                foreach (var (valKey, val) in offData.RegDWords.Where(x =>
                    x.Key.StartsWith(path + "#", StringComparison.OrdinalIgnoreCase)))
                {
                    // Everything after the first '#' is the value name, so a name that itself
                    // contains '#' is kept whole.
                    var vName = valKey[(valKey.IndexOf('#') + 1)..];
                    // DWORDs are shown as eight hex digits followed by the decimal value. For
                    // example, 60 displays as "0x0000003C (60)".
                    keyNode.Nodes.Add(new TreeNode($"{vName} = 0x{val:X8} ({val})") { ForeColor = Color.FromArgb(80, 80, 80) });
                }
                // Add String values under this key
                foreach (var (valKey, val) in offData.RegStrings.Where(x =>
                    x.Key.StartsWith(path + "#", StringComparison.OrdinalIgnoreCase)))
                {
                    var vName = valKey[(valKey.IndexOf('#') + 1)..];
                    // Long strings are cut to 80 characters plus an ellipsis. A 100-character path
                    // shows its first 80 characters and "…", while a 20-character string is shown
                    // unchanged.
                    var vDisp = val.Length > 80 ? val[..80] + "…" : val;
                    keyNode.Nodes.Add(new TreeNode($"{vName} = \"{vDisp}\"") { ForeColor = Color.FromArgb(80, 80, 80) });
                }

                // A key node is kept only if it got at least one value or its path was recorded as
                // existing.
                if (keyNode.Nodes.Count > 0 || offData.RegExists.Contains(path))
                    rootNode.Nodes.Add(keyNode);
            }

            // The root is added only after all of its children are attached, then expanded so the
            // key list shows at once.
            _tvRegistryKeys.Nodes.Add(rootNode);
            rootNode.Expand();
            return;
        }

        // IIS paths shared by the web-hosted roles
        string[] registryPaths =
        [
            @"SYSTEM\CurrentControlSet\Services\W3SVC",    // IIS service
            @"SOFTWARE\Microsoft\InetStp"                  // IIS core
        ];

        // The DB role is handled on its own: a server with DB inspects only its database engine
        // paths, even if it also carries other roles, because the else branch is skipped.
        if (AppSettings.HasRole(role, "DB"))
        {
            // ── Database server: inspect only the DB engine registry paths ─────
            var dbType = AppSettings.LoadPkiServerDbType(server);
            // The engine name stored for the server picks the path set. An unknown or unset name
            // yields an empty array, which triggers the "Database engine not set" message further
            // down.
            registryPaths = dbType switch
            {
                "SQLServer" =>
                [
                    @"SOFTWARE\Microsoft\Microsoft SQL Server",      // instance versions
                    @"SOFTWARE\Microsoft\MSSQLServer",               // backup / tcp config
                    @"SYSTEM\CurrentControlSet\Services\MSSQLSERVER",// default instance
                    @"SYSTEM\CurrentControlSet\Services\MSSQL$SQLEXPRESS",
                    @"SYSTEM\CurrentControlSet\Services\SQLWriter",  // VSS writer
                    @"SYSTEM\CurrentControlSet\Services\SQLBrowser", // browser service
                ],
                "MySQL" =>
                [
                    @"SOFTWARE\MySQL AB",                            // installer path (v5.x)
                    @"SOFTWARE\MariaDB",                             // MariaDB variant
                    @"SOFTWARE\WOW6432Node\MySQL AB",                // 32-bit on 64-bit OS
                    @"SOFTWARE\WOW6432Node\MariaDB",
                ],
                "PostgreSQL" =>
                [
                    @"SOFTWARE\PostgreSQL\Installations",            // PG 9.3+
                    @"SOFTWARE\PostgreSQL International\PostgreSQL", // PG 9.1 vendor naming
                    @"SOFTWARE\WOW6432Node\PostgreSQL\Installations",
                ],
                _ => []
            };
        }
        else
        {
            // ── Other roles: collect the registry paths of every assigned role ──
            var pathSet = new LinkedList<string>();

            // Adds paths in first-seen order and skips duplicates by exact, case-sensitive
            // comparison. For example, NDES plus CDP gives MSCEP, W3SVC, InetStp; CDP adds nothing
            // because both IIS paths are already present.
            void AppendUnique(string[] paths)
            {
                foreach (var p in paths)
                    if (!pathSet.Contains(p)) pathSet.AddLast(p);
            }

            // CA service
            if (Has("CA") || Has("Issuing CA") || Has("Root CA") || Has("Policy CA") || Has("Enterprise Root CA"))
            {
                // CertSvc is appended first whenever any CA variant is present, so it heads the
                // list for combined roles.
                AppendUnique([
                    @"SYSTEM\CurrentControlSet\Services\CertSvc"           // Certificate Services
                ]);
            }

            if (Has("NDES"))
            {
                // The spread adds the two IIS paths defined above after MSCEP. registryPaths still
                // holds those IIS defaults here, because it is only replaced after all roles are
                // processed.
                AppendUnique([
                    @"SOFTWARE\Microsoft\Cryptography\MSCEP",              // NDES MSCEP
                    ..registryPaths                                          // + IIS paths above
                ]);
            }

            // CDP contributes only the IIS paths; if NDES or CEPS already added them, nothing new
            // is appended.
            if (Has("CDP"))
            {
                AppendUnique(registryPaths); // IIS hosts CRL
            }

            if (Has("CEPS"))
            {
                AppendUnique([
                    @"SOFTWARE\Microsoft\Cryptography\PolicyServers",      // Certificate Policy Server
                    ..registryPaths                                          // + IIS paths above
                ]);
            }

            if (Has("CEWS"))
            {
                AppendUnique(registryPaths); // IIS hosts Web Services
            }

            // Hyper-V host
            if (Has("HV"))
            {
                // The Hyper-V set includes both a parent key and two of its subkeys. Each is
                // listed as a separate path, so the subkeys can appear twice in the tree: once
                // nested under the parent and once as their own root.
                AppendUnique([
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization",              // Hyper-V root registry key
                    @"SYSTEM\CurrentControlSet\Services\vmms",                                    // Hyper-V Virtual Machine Management service
                    @"SYSTEM\CurrentControlSet\Services\vmcompute",                               // Hyper-V Host Compute Service (schedules & manages VMs)
                    @"SYSTEM\CurrentControlSet\Services\hvservice",                               // Hyper-V Host Service (hypervisor control plane)
                    @"SYSTEM\CurrentControlSet\Services\vmswitchmp",                              // Hyper-V virtual switch miniport
                    @"SYSTEM\CurrentControlSet\Services\vmswitch",                                // Hyper-V switch service

                    // Per-VM guest integration components and replica state
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\GuestCommunicationServices", // per-VM IC state under this key
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\Replication"                 // Hyper-V Replica state and configuration
                ]);
            }

            // Replaces the IIS defaults with the merged list. A role that matches none of the
            // checks above ends up with an empty array.
            registryPaths = pathSet.ToArray();
        }

        // Both the tree and the values grid are cleared before a live load, so an empty result
        // never leaves the previous server's data on screen.
        _tvRegistryKeys.Nodes.Clear();
        _lvRegistryValues.Rows.Clear();

        // An empty path list means there is nothing to connect to. The message depends on the
        // case: a DB server with no engine set, or a role with no mapping.
        if (registryPaths.Length == 0)
        {
            // Even with a DB engine set, an empty list only comes from an unknown engine name, so
            // this wording covers both cases.
            var dbMsg = AppSettings.HasRole(role, "DB")
                ? $"  \\\\{server}  —  Database engine not set. Edit the server in App Settings → PKI Servers to assign a DB type."
                : $"  \\\\{server}  —  No registry path configured for role '{role}'";
            SetRegistryPathLabel(dbMsg);
            return;
        }

        // Shown before the worker thread starts, because opening a remote registry can block for a
        // long time.
        SetRegistryPathLabel($"  Connecting to \\\\{server}...");
        try
        {
            // Inner function — attempts a full remote registry connect.
            (List<TreeNode> nodes, string connMsg, bool authFailed) TryConnectRegistry()
            {
                // Runs on a thread-pool thread through Task.Run. It builds TreeNode objects
                // without adding them to any control; they are attached to the tree later, on the
                // UI thread.
                var nodes    = new List<TreeNode>();
                bool authFail = false;
                string connMsg;
                try
                {
                    // Opens HKLM on the named machine and disposes it when the method's try block
                    // ends, after all listed paths have been read.
                    using var baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);

                    int checkedKeys = 0;
                    // Paths are read in list order, which fixes the order of the root nodes in the
                    // tree.
                    foreach (var path in registryPaths)
                    {
                        // OpenSubKey returns null for a key that does not exist, so absent paths
                        // are skipped and not counted.
                        using var key = baseKey.OpenSubKey(path);
                        if (key is null) continue;
                        checkedKeys++;
                        // The node text is the last path segment. For example,
                        // "SYSTEM\CurrentControlSet\Services\W3SVC" shows as "W3SVC".
                        var keyName = path.Contains('\\') ? path[(path.LastIndexOf('\\') + 1)..] : path;
                        // Depth starts at 0, so subkeys are expanded six levels below each listed
                        // path.
                        var node = BuildRegistryTree(key, keyName, server, path, 0);
                        // A key with values but no subkeys is dropped here, since only its values
                        // exist. That is why the message below says "existed but had no subkeys".
                        if (node.Nodes.Count > 0) nodes.Add(node);
                    }
                    // This text is built only when nothing was found, so every existing key had no
                    // subkeys. For example, with two paths where only one exists, it reads
                    // "checked 2 path(s), 1 existed but had no subkeys".
                    connMsg = nodes.Count == 0
                        ? $"Connected to \\\\{server} but no matching registry keys found" +
                          $" (checked {registryPaths.Length} path(s), {checkedKeys} existed but had no subkeys)."
                        : $"Connected to \\\\{server}" +
                          $" — found {nodes.Count} listable key(s).";
                }
                catch (System.Security.SecurityException)
                {
                    // Only a SecurityException sets the auth flag; this is the one failure that
                    // triggers a credential prompt and a retry.
                    authFail = true;
                    connMsg  = "Access denied — authentication may be required.";
                }
                catch (Exception ex)
                {
                    // Any other failure, including errors thrown while walking subkeys, ends up
                    // here with no retry. Nodes collected before the exception are still returned.
                    connMsg = "Remote Registry unavailable: " + ex.Message;
                }
                // Returned as a tuple so the UI thread can decide between prompting, showing a
                // message or filling the tree.
                return (nodes, connMsg, authFail);
            }

            // First attempt with current credentials
            var (nodes, connMsg, authNeeded) = await Task.Run(() => TryConnectRegistry());
            // A newer load started while this one was reading the registry, so these results are
            // discarded.
            if (loadGen != _regLoadGeneration) return;

            // If access was denied, prompt for alternate credentials and retry once
            if (authNeeded)
            {
                // Only a true result leads to a second attempt; any other result ends the load
                // with a cancellation message.
                if (!PromptServerCredentials(server, role))
                {
                    SetRegistryPathLabel($"  \\\\{server} — Authentication cancelled.");
                    return;
                }
                (nodes, connMsg, _) = await Task.Run(() => TryConnectRegistry());
                // The retry's auth flag is discarded, so a second denial does not prompt again. It
                // falls through to the empty-result path and shows the "Access denied" text.
                if (loadGen != _regLoadGeneration) return;
            }

            // Covers "connected but nothing listable" as well as both failure cases; the reason is
            // carried in connMsg.
            if (nodes.Count == 0)
            {
                // The fallback text applies only if connMsg is null or empty.
                SetRegistryPathLabel($"  \\\\{server} — {(string.IsNullOrEmpty(connMsg) ? "No matching registry keys found." : connMsg)}");
                return;
            }

            // Populate tree
            foreach (var n in nodes) _tvRegistryKeys.Nodes.Add(n);
            // Safe to index because the count was checked above. Only the first root is expanded
            // and selected; the others stay collapsed.
            _tvRegistryKeys.Nodes[0].Expand();
            _tvRegistryKeys.SelectedNode = _tvRegistryKeys.Nodes[0];
        }
        catch (Exception ex)
        {
            // Catches exceptions raised outside TryConnectRegistry's own handlers, for example
            // from adding nodes to the tree, and shows them on the path label instead of letting
            // them escape the async method.
            SetRegistryPathLabel($"  \\\\{server} — Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Recursively builds a TreeNode for a registry key and its subkeys up to depth 6.
    /// </summary>
    private static TreeNode BuildRegistryTree(
        RegistryKey key, string keyName, string server, string fullPath, int depth)
    {
        // Every node, including ones that could not be opened, carries the server and full key
        // path in its Tag.
        var node = new TreeNode(keyName) { Tag = (server, fullPath) };

        // The root is depth 0 and children are read only while depth is below 6. A node at depth 6
        // is added but its subkeys are not read, so each tree has at most seven levels.
        if (depth < 6)
        {
            // GetSubKeyNames is called outside the try block. An exception from it goes up to the
            // caller, and in TryConnectRegistry that ends the whole load with an error message.
            foreach (var childName in key.GetSubKeyNames())
            {
                var childPath = fullPath + "\\" + childName;
                try
                {
                    // The child handle stays open while its own subtree is built, and is disposed
                    // when this try block ends.
                    using var child = key.OpenSubKey(childName);
                    // A null child means the key could not be opened by name after it was listed.
                    // It still gets a plain node without children, so it remains visible.
                    node.Nodes.Add(child is not null
                        ? BuildRegistryTree(child, childName, server, childPath, depth + 1)
                        : new TreeNode(childName) { Tag = (server, childPath) });
                }
                catch
                {
                    // Any exception while opening or walking a child is caught here. The child is
                    // shown with an "[access denied]" suffix and its siblings are still processed.
                    node.Nodes.Add(new TreeNode(childName + "  [access denied]") { Tag = (server, childPath) });
                }
            }

        }

        // The returned node is not yet attached to any control. The caller decides whether to keep
        // it, based on whether it has child nodes.
        return node;
    }

}
