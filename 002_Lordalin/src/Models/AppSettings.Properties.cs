/*
 * Holds the application's settings and stores them as values under one HKLM registry key: Load
 * reads them all, and Save writes the update, PIN, logging, live-database and SIEM values back.
 * Secrets such as the SIEM token and the database, SMTP and credential passwords are kept apart as
 * base64 DPAPI machine-scope ciphertext, each kind with its own entropy bytes. Accepted risks,
 * survey answers, PKI groups, servers, group configs and the server-to-forest map are thin
 * forwards to AuditService, which keeps them in its key-value and table storage. The licensing
 * part derives an installation id from the OS MachineGuid, keeps the install date, activation
 * record and trial counters as XOR-masked base64 under a second HKLM key, and checks codes with
 * HMAC-SHA256. Role strings are parsed as comma lists in which "CA" means "Issuing CA".
 */
using Microsoft.Win32;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lordalin.Services;
using static Lordalin.Services.AuditService;

namespace Lordalin.Models;

public partial class AppSettings
{
    /// <summary>
    /// DPAPI entropy for the SIEM token. Each secret kind has its own array, and a value protected
    /// with one array can only be unprotected with that same array. Changing any of these arrays
    /// makes the secrets already saved with it unreadable, and the matching Load method then
    /// returns an empty string.
    /// </summary>
    private static readonly byte[] _siemTokenEntropy = Encoding.UTF8.GetBytes("Lordalin-SiemToken-v1");
    private static readonly byte[] _archivePwdEntropy = Encoding.UTF8.GetBytes("Lordalin-ArchiveDbPwd-v1");
    private static readonly byte[] _liveDbPwdEntropy  = Encoding.UTF8.GetBytes("Lordalin-LiveDbPwd-v1");
    private static readonly byte[] _smtpPwdEntropy    = Encoding.UTF8.GetBytes("Lordalin-SmtpPwd-v1");
    /// <summary>
    /// Root HKLM key for all plain settings. The DocUrls, WorkgroupCreds and ForeignForests subkeys
    /// sit under it, and several methods spell that path out as a literal instead of using this
    /// constant, so any change must be made in both places.
    /// </summary>
    private const string RegPath = @"SOFTWARE\BrivaRia\Lordalin";
    /// <summary>
    /// HMAC-SHA256 key used by ValidateActivationId, ComputeInstallDateHmac, ComputeActivationHmac
    /// and DeriveHardwareId. Changing its contents changes every derived installation id and
    /// invalidates every stored install-date and activation record.
    /// </summary>
    private static readonly byte[] _sharedSalt = new byte[32];
    /// <summary>
    /// Value names under _iidRegPath: the install-date record, the installation id (_iidRegValue),
    /// the activation record (_actRegValue) and the scan and refresh counters. _iidFallbackValue is
    /// the exception: it is read and written under RegPath instead.
    /// </summary>
    private const string? _iidInstallDateValue = "InprocServer32";
    private static readonly byte[] _iidMask = new byte[38];

    /// <summary>
    /// Second HMAC-protected store for licensing values. EnsureRegistryPermissions grants the Users
    /// group access to this key as well as to RegPath.
    /// </summary>
    private const string _iidRegPath = @"SOFTWARE\Classes\CLSID\{B4F3A21C-8E9D-4C1A-A7E2-3D5F8C9B1E40}";
    private const string _iidRegValue = "ThreadingModel";
    private const string _iidFallbackValue = "TypeLib";
    private const string _actRegValue = "LocalServer32";
    private const string _scanCountRegValue = "Version";
    private const string _refreshCountRegValue = "AppID";

    /// <summary>
    /// TrialDays is the length of the unactivated evaluation period, counted from the recorded
    /// install date by GetLicenseStatus and GetTrialDaysRemaining.
    /// </summary>
    public const int TrialDays = 30;
    public const int TrialActivationDays = 7;
    public const int TrialMaxScans = 5;
    public const int TrialMaxRefreshes = 15;

    public bool AutoUpdate { get; set; } = true;
    public string UpdateSourceUrl { get; set; } = "https://www.brivaria.com/pki/Lordalin/";

    // Defrag
    public int AuditArchiveDays { get; set; } = 90;
    public string AuditRetentionUnit { get; set; } = "Years";
    public int AuditRetentionValue { get; set; } = 0;

    /// <summary>
    /// Bounds for CaLogWarnThreshold. A stored value outside 10..100000, or one that isn't an
    /// integer, falls back to 200.
    /// </summary>
    public const int DefaultCaLogWarnThreshold = 200;
    public const int MinCaLogWarnThreshold     = 10;
    public const int MaxCaLogWarnThreshold     = 100000;

    public static int CaLogWarnThreshold
    {
        get
        {
            // Read from AuditService's key-value store on every access, not from the registry and
            // not cached. For example, a stored "5" or "abc" both yield 200, while a stored "500"
            // yields 500.
            return int.TryParse(AuditService.GetAppKv("CaLogWarnThreshold", DefaultCaLogWarnThreshold.ToString()), out int n) &&
                   n >= MinCaLogWarnThreshold && n <= MaxCaLogWarnThreshold
                   ? n : DefaultCaLogWarnThreshold;
        }
    }

    // Certdb.mdb DB Sync (SQLite replication)
    public bool   CaDbSyncEnabled { get; set; } = false;
    /// <summary>
    /// Loaded by Load but not written by Save in this class.
    /// </summary>
    public string CaDbSyncAccount { get; set; } = "";
    public bool   CaDbSyncIsGmsa  { get; set; } = false;

    // Archive DB (ADCSAudit_Archive)
    public string AuditArchiveDbType { get; set; } = "SQLite";
    public string AuditArchiveDbServer { get; set; } = "";
    public int AuditArchiveDbPort { get; set; } = 0;
    public string AuditArchiveDbName { get; set; } = "";
    public string AuditArchiveDbUser { get; set; } = "";
    public bool AuditArchiveDbWinAuth { get; set; } = false;
    /// <summary>
    /// Its default depends on AuditArchiveDbWinAuth only when Load finds no stored value. The
    /// property initializer always starts it at "SQL".
    /// </summary>
    public string AuditArchiveDbAuthMode { get; set; } = "SQL";

    // Live Audit DB
    public string AuditDbPath { get; set; } = "";

    // Logging
    public bool VerboseLogging { get; set; } = false;
    /// <summary>Audit log on (the Logs tab refreshes itself only then).</summary>
    public bool AuditLogging { get; set; } = true;
    public bool DebugMode { get; set; } = false;
    public string LogPath { get; set; } = "";

    // GPOCache — GPO direct-read cache
    public string GpoCacheDir { get; set; } = "";

    // Certificate Expiry Alert
    public string CertExpiryTemplates { get; set; } = "";

    // Approved References — trusted external domains
    public string ApprovedReferenceDomains { get; set; } = "microsoft.com";

    // Organization
    public string OrgName { get; set; } = "";
    public string OrgCountry { get; set; } = "";
    public string OrgProvince { get; set; } = "";
    public string OrgCity { get; set; } = "";
    public string OrgLogoPath { get; set; } = "";
    public string DocTemplatePath { get; set; } = "";

    // Activation
    public string ActivationId { get; set; } = "";

    // Live DB settings
    public string AuditLiveDbType { get; set; } = "SQLite";
    public string AuditLiveDbServer { get; set; } = "";
    /// <summary>
    /// A value of 0 is stored and loaded as is; the code in this class does not replace it with an
    /// engine default port.
    /// </summary>
    public int AuditLiveDbPort { get; set; } = 0;
    public string AuditLiveDbName { get; set; } = "";
    public string AuditLiveDbUser { get; set; } = "";
    public bool AuditLiveDbWinAuth { get; set; } = false;
    public string AuditLiveDbAuthMode { get; set; } = "SQL";
    /// <summary>
    /// Per-engine TLS flags, each defaulting to on. Load reads them, Save writes them, and
    /// GetLiveDbTlsRequired picks among them.
    /// </summary>
    public bool AuditLiveSqlServerTls { get; set; } = true;
    public bool AuditLiveMySqlTls { get; set; } = true;
    public bool AuditLivePostgresTls { get; set; } = true;

    /// <summary>
    /// The engine name is matched case-sensitively. Any other name, such as "SQLite" or
    /// "sqlserver", yields true rather than one of the stored flags.
    /// </summary>
    public bool GetLiveDbTlsRequired(string dbType) => dbType switch
    {
        "SqlServer"  => AuditLiveSqlServerTls,
        "MySQL"      => AuditLiveMySqlTls,
        "PostgreSQL" => AuditLivePostgresTls,
        _            => true
    };

    // SIEM / Windows Event Log
    public bool LogToWindowsEventLog { get; set; } = false;
    public string SiemType { get; set; } = "None";
    public string SiemEndpoint { get; set; } = "";
    public string SiemSecondaryEndpoint { get; set; } = "";
    /// <summary>
    /// Load and Save both fall back to 514 only through the property default and the Dword default.
    /// A port stored as a string value is ignored.
    /// </summary>
    public int SiemPort { get; set; } = 514;
    public string SiemProtocol { get; set; } = "UDP";
    public string SiemFormat { get; set; } = "LEEF";
    public string SiemLogType { get; set; } = "Lordalin";
    public string SiemIndex { get; set; } = "";
    /// <summary>
    /// Not among the plain values Save writes. Load fills it through LoadSiemToken, and it is
    /// stored only through SaveSiemToken.
    /// </summary>
    public string SiemToken { get; set; } = "";

    /// <summary>
    /// Returns an empty string when the key or value is missing and also on any failure, such as
    /// bad base64 or a DPAPI error on another machine. Callers therefore cannot tell a missing
    /// token from an unreadable one.
    /// </summary>
    public static string LoadSiemToken()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath);
            var enc = key?.GetValue("SiemTokenEnc")?.ToString();
            if (string.IsNullOrEmpty(enc)) return "";
            byte[] protected_ = Convert.FromBase64String(enc);
            byte[] plain = ProtectedData.Unprotect(protected_, _siemTokenEntropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Creates the key if it is absent. Any failure, including lack of HKLM write access, is
    /// swallowed, so the caller gets no sign that the token wasn't stored.
    /// </summary>
    public static void SaveSiemToken(string token)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegPath, true);
            // An empty token deletes the stored value instead of saving ciphertext of an empty
            // string. Passing false to DeleteValue makes a missing value a no-op.
            if (string.IsNullOrEmpty(token)) { key?.DeleteValue("SiemTokenEnc", false); return; }
            byte[] plain = Encoding.UTF8.GetBytes(token);
            byte[] protected_ = ProtectedData.Protect(plain, _siemTokenEntropy, DataProtectionScope.LocalMachine);
            key?.SetValue("SiemTokenEnc", Convert.ToBase64String(protected_));
        }
        catch { }
    }

    // Permissions
    public bool PermissionsGranted { get; set; } = false;

    // PIN
    public string PinHash { get; set; } = "";
    /// <summary>
    /// Only checks that a hash string is present. It does not check that the string has the
    /// salt:key layout VerifyPin expects.
    /// </summary>
    public bool HasPin => !string.IsNullOrEmpty(PinHash);
    public bool BypassPinRequirement { get; set; } = false;

    /// <summary>
    /// Stores "base64(salt):base64(key)": the key is 32 bytes from PBKDF2-HMAC-SHA256 with a fresh
    /// 16-byte random salt and 600000 iterations. VerifyPin depends on this layout and iteration
    /// count, so changing either makes existing PINs fail. This only sets the property; Save must
    /// be called to persist it.
    /// </summary>
    public void SetPin(string pin)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] key = new Rfc2898DeriveBytes(pin, salt, 600000, HashAlgorithmName.SHA256).GetBytes(32);
        PinHash = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(key);
    }

    public bool VerifyPin(string pin)
    {
        // With no PIN set, any input verifies, including an empty one. Callers use HasPin to
        // decide whether to prompt at all.
        if (string.IsNullOrEmpty(PinHash)) return true;
        var p = PinHash.Split(':');
        // Base64 never contains ':', so a hash written by SetPin always splits into exactly two
        // parts. Any other shape is rejected.
        if (p.Length != 2) return false;
        try
        {
            byte[] salt = Convert.FromBase64String(p[0]);
            byte[] stored = Convert.FromBase64String(p[1]);
            byte[] computed = new Rfc2898DeriveBytes(pin, salt, 600000, HashAlgorithmName.SHA256).GetBytes(32);
            // FixedTimeEquals takes time that doesn't depend on where the bytes first differ. A
            // stored key of a different length simply returns false.
            return CryptographicOperations.FixedTimeEquals(computed, stored);
        }
        catch { return false; }
    }

    // Scheduled Task Names Registry
    public string TaskNameCleanCa            { get; set; } = "Clean CA Database";
    public string TaskNameCertExpiryAlert    { get; set; } = "Cert Expiry Alert";
    public string TaskNameFailedRequestAlert { get; set; } = "Failed Request Alert";
    public string TaskNamePendingAlert       { get; set; } = "Pending Request Alert";
    public string TaskNameDefragCa           { get; set; } = "Defrag CA Database";
    public string TaskNameBackupCa           { get; set; } = "Backup CA";
    public string TaskNameLordalinBackup      { get; set; } = "Backup Lordalin";
    public string LordalinBackupScriptPath    { get; set; } = "";
    public string LordalinBackupDestPath      { get; set; } = "";

    /// <summary>
    /// Starts from the property defaults and overwrites each one from the registry. Str and Dword
    /// return the given default for a missing value, and Dword also does so for a value that isn't
    /// a DWORD. If the key is absent, the defaults are returned. If any read throws, the properties
    /// after that point keep their defaults and the partly filled object is still returned.
    /// </summary>
    public static AppSettings Load()
    {
        var s = new AppSettings();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath);
            if (key == null) return s;

            s.AutoUpdate = Dword(key, "AutoUpdate", 1) != 0;
            // Normalized on load. For example, a stored URL ending in "versions.json" comes back
            // as its directory with a trailing slash.
            s.UpdateSourceUrl = NormalizeUpdateUrl(Str(key, "UpdateSourceUrl", "https://www.brivaria.com/pki/Lordalin/"));
            s.PinHash = Str(key, "PinHash", "");
            s.BypassPinRequirement = Dword(key, "BypassPinRequirement", 0) != 0;
            s.PermissionsGranted = Dword(key, "PermissionsGranted", 0) != 0;

            s.AuditRetentionValue = Dword(key, "AuditRetentionValue", 0);
            s.AuditRetentionUnit = Str(key, "AuditRetentionUnit", "Years");

            s.CaDbSyncEnabled = Dword(key, "CaDbSyncEnabled", 0) != 0;
            s.CaDbSyncAccount = Str(key, "CaDbSyncAccount", "");
            s.CaDbSyncIsGmsa  = Dword(key, "CaDbSyncIsGmsa",  0) != 0;
            // This is the same Dword read as the others: a zero stored here loads as 0, not as the
            // default of 90.
            s.AuditArchiveDays = Dword(key, "AuditArchiveDays", 90);

            s.AuditArchiveDbType = Str(key, "AuditArchiveDbType", "SQLite");
            s.AuditArchiveDbServer = Str(key, "AuditArchiveDbServer", "");
            s.AuditArchiveDbPort = Dword(key, "AuditArchiveDbPort", 0);
            s.AuditArchiveDbName = Str(key, "AuditArchiveDbName", "");
            s.AuditArchiveDbUser = Str(key, "AuditArchiveDbUser", "");
            s.AuditArchiveDbWinAuth = Dword(key, "AuditArchiveDbWinAuth", 0) != 0;
            // The auth-mode default follows the WinAuth flag read just above. A registry that has
            // WinAuth set to 1 but no AuthMode value yields "WinCurrentUser". The flag must
            // therefore be loaded before this line.
            s.AuditArchiveDbAuthMode = Str(key, "AuditArchiveDbAuthMode", s.AuditArchiveDbWinAuth ? "WinCurrentUser" : "SQL");
            s.AuditDbPath = Str(key, "AuditDbPath", "");

            s.LogPath = Str(key, "LogPath", "");
            s.VerboseLogging = Dword(key, "VerboseLogging", 0) != 0;
            s.DebugMode = Dword(key, "DebugMode", 0) != 0;

            s.GpoCacheDir = Str(key, "GpoCacheDir", "");

            s.CertExpiryTemplates = Str(key, "CertExpiryTemplates", "");

            s.ApprovedReferenceDomains = Str(key, "ApprovedReferenceDomains", "microsoft.com");

            s.ActivationId = Str(key, "ActivationId", "");

            s.AuditLiveDbType = Str(key, "AuditLiveDbType", "SQLite");
            s.AuditLiveDbServer = Str(key, "AuditLiveDbServer", "");
            s.AuditLiveDbPort = Dword(key, "AuditLiveDbPort", 0);
            s.AuditLiveDbName = Str(key, "AuditLiveDbName", "");
            s.AuditLiveDbUser = Str(key, "AuditLiveDbUser", "");
            s.AuditLiveDbWinAuth = Dword(key, "AuditLiveDbWinAuth", 0) != 0;
            // Same rule as the archive database: with no stored AuthMode, the live WinAuth flag
            // read one line earlier picks "WinCurrentUser" or "SQL".
            s.AuditLiveDbAuthMode = Str(key, "AuditLiveDbAuthMode", s.AuditLiveDbWinAuth ? "WinCurrentUser" : "SQL");
            s.AuditLiveSqlServerTls = Dword(key, "AuditLiveSqlServerTls", 1) != 0;
            s.AuditLiveMySqlTls = Dword(key, "AuditLiveMySqlTls", 1) != 0;
            s.AuditLivePostgresTls = Dword(key, "AuditLivePostgresTls", 1) != 0;

            s.LogToWindowsEventLog = Dword(key, "LogToWindowsEventLog", 0) != 0;
            s.AuditLogging = Dword(key, "AuditLogging", 1) != 0;
            s.SiemType = Str(key, "SiemType", "None");
            s.SiemEndpoint = Str(key, "SiemEndpoint", "");
            s.SiemSecondaryEndpoint = Str(key, "SiemSecondaryEndpoint", "");
            s.SiemPort = Dword(key, "SiemPort", 514);
            s.SiemProtocol = Str(key, "SiemProtocol", "UDP");
            s.SiemFormat = Str(key, "SiemFormat", "LEEF");
            s.SiemLogType = Str(key, "SiemLogType", "Lordalin");
            s.SiemIndex = Str(key, "SiemIndex", "");
            // Opens the key a second time and decrypts with the SIEM entropy. Failures there
            // return an empty string instead of aborting the rest of Load.
            s.SiemToken = LoadSiemToken();

            s.OrgName = Str(key, "OrgName", "");
            s.OrgCountry = Str(key, "OrgCountry", "");
            s.OrgProvince = Str(key, "OrgProvince", "");
            s.OrgCity = Str(key, "OrgCity", "");
            s.OrgLogoPath = Str(key, "OrgLogoPath", "");
            s.DocTemplatePath = Str(key, "DocTemplatePath", "");

            s.TaskNameCleanCa = Str(key, "TaskNameCleanCa", "Clean CA Database");
            s.TaskNameCertExpiryAlert = Str(key, "TaskNameCertExpiryAlert", "Cert Expiry Alert");
            s.TaskNameFailedRequestAlert = Str(key, "TaskNameFailedRequestAlert", "Failed Request Alert");
            s.TaskNamePendingAlert = Str(key, "TaskNamePendingAlert", "Pending Request Alert");
            s.TaskNameDefragCa = Str(key, "TaskNameDefragCa", "Defrag CA Database");
            s.TaskNameBackupCa = Str(key, "TaskNameBackupCa", "Backup CA");
            s.TaskNameLordalinBackup = Str(key, "TaskNameLordalinBackup", "Backup Lordalin");
            s.LordalinBackupScriptPath = Str(key, "LordalinBackupScriptPath", "");
            s.LordalinBackupDestPath = Str(key, "LordalinBackupDestPath", "");
        }
        catch (Exception ex)
        {
        }
        return s;
    }

    /// <summary>
    /// Writes the update source, PIN and permission flags, activation id, logging flags,
    /// live-database connection values and SIEM values. Database and SMTP passwords and the SIEM
    /// token have their own Save methods. After a successful write, an elevated process also grants
    /// Users access to the keys once.
    /// </summary>
    public void Save()
    {
        try
        {
            // Opens the key for writing and creates it if missing. Under HKLM this needs
            // administrative rights, which is why access denial is handled separately below.
            using var key = Registry.LocalMachine.CreateSubKey(RegPath, true);
            key.SetValue("AutoUpdate", AutoUpdate ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("UpdateSourceUrl", UpdateSourceUrl);

            key.SetValue("PinHash", PinHash);
            key.SetValue("BypassPinRequirement", BypassPinRequirement ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("PermissionsGranted", PermissionsGranted ? 1 : 0, RegistryValueKind.DWord);

            key.SetValue("ActivationId", ActivationId);

            key.SetValue("VerboseLogging", VerboseLogging ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("DebugMode", DebugMode ? 1 : 0, RegistryValueKind.DWord);

            key.SetValue("AuditDbPath", AuditDbPath);
            key.SetValue("AuditLiveDbType", AuditLiveDbType);
            key.SetValue("AuditLiveDbServer", AuditLiveDbServer);
            // Written as a DWORD so that Load's Dword reader accepts it. A string value here would
            // load as the default 0.
            key.SetValue("AuditLiveDbPort", AuditLiveDbPort, RegistryValueKind.DWord);
            key.SetValue("AuditLiveDbName", AuditLiveDbName);
            key.SetValue("AuditLiveDbUser", AuditLiveDbUser);
            key.SetValue("AuditLiveDbWinAuth", AuditLiveDbWinAuth ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("AuditLiveDbAuthMode", AuditLiveDbAuthMode);
            key.SetValue("AuditLiveSqlServerTls", AuditLiveSqlServerTls ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("AuditLiveMySqlTls", AuditLiveMySqlTls ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("AuditLivePostgresTls", AuditLivePostgresTls ? 1 : 0, RegistryValueKind.DWord);

            key.SetValue("LogToWindowsEventLog", LogToWindowsEventLog ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("AuditLogging", AuditLogging ? 1 : 0, RegistryValueKind.DWord);
            // RegistryKey.SetValue rejects a null value, so a null SIEM property is written as its
            // default instead of aborting the save halfway.
            key.SetValue("SiemType", SiemType ?? "None");
            key.SetValue("SiemEndpoint", SiemEndpoint ?? "");
            key.SetValue("SiemSecondaryEndpoint", SiemSecondaryEndpoint ?? "");
            key.SetValue("SiemPort", SiemPort, RegistryValueKind.DWord);
            key.SetValue("SiemProtocol", SiemProtocol ?? "UDP");
            key.SetValue("SiemFormat", SiemFormat ?? "LEEF");
            key.SetValue("SiemLogType", SiemLogType ?? "Lordalin");
            key.SetValue("SiemIndex", SiemIndex ?? "");
        }
        catch (UnauthorizedAccessException ex)
        {
            // The message tells the user to run elevated. Exception types other than access denial
            // propagate unchanged, and values written before the failure stay written.
            throw new Exception("Cannot write to HKLM\\SOFTWARE\\BrivaRia\\Lordalin.\n\n" + "Run Lordalin as Administrator to save settings.");
        }

        // Silent one-time ACL grant (only if not already granted)
        if (!PermissionsGranted && IsRunningAsAdmin())
        {
            // PermissionsGranted becomes true once EnsureRegistryPermissions returns without
            // throwing. That method catches failures for each key itself.
            if (TryGrantUsersAccess())
            {
                PermissionsGranted = true;
                try
                {
                    // Reopened for writing because the earlier key handle has been disposed. Only
                    // this flag is rewritten, so later saves skip the ACL step.
                    using var key = Registry.LocalMachine.OpenSubKey(RegPath, true);
                    key?.SetValue("PermissionsGranted", 1, RegistryValueKind.DWord);
                }
                catch { }
            }
        }
    }

    // Password Encryption — Archive DB and Live DB use separate entropy bytes
    public static string LoadArchiveDbPassword()
    {
        // Same scheme as LoadSiemToken, but with the archive entropy and its own value name.
        // Returns an empty string when the value is missing or can't be decrypted.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath);
            var enc = key?.GetValue("AuditArchiveDbPasswordEnc")?.ToString();
            if (string.IsNullOrEmpty(enc)) return "";
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(enc), _archivePwdEntropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }
    /// <summary>
    /// An empty password deletes the stored ciphertext. Errors, including a failed HKLM write, are
    /// swallowed without telling the caller.
    /// </summary>
    public static void SaveArchiveDbPassword(string password)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegPath, true);
            if (string.IsNullOrEmpty(password)) { key?.DeleteValue("AuditArchiveDbPasswordEnc", false); return; }
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), _archivePwdEntropy, DataProtectionScope.LocalMachine);
            key?.SetValue("AuditArchiveDbPasswordEnc", Convert.ToBase64String(enc));
        }
        catch { }
    }

    /// <summary>
    /// Reads the single live-database password. Per-engine passwords live in separate values
    /// handled by the ForEngine methods.
    /// </summary>
    public static string LoadLiveDbPassword()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath);
            var enc = key?.GetValue("AuditLiveDbPasswordEnc")?.ToString();
            if (string.IsNullOrEmpty(enc)) return "";
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(enc), _liveDbPwdEntropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Encrypted with the live-database entropy, which the per-engine methods share. Empty input
    /// deletes the value.
    /// </summary>
    public static void SaveLiveDbPassword(string password)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegPath, true);
            if (string.IsNullOrEmpty(password)) { key?.DeleteValue("AuditLiveDbPasswordEnc", false); return; }
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), _liveDbPwdEntropy, DataProtectionScope.LocalMachine);
            key?.SetValue("AuditLiveDbPasswordEnc", Convert.ToBase64String(enc));
        }
        catch { }
    }

    // Per-engine live-DB password (Node SQLite dual-engine: a machine may hold a
    // client/server engine plus offline SQLite engines, each with its own login).
    public static string LoadLiveDbPasswordForEngine(string engineKey)
    {
        // The value name is built from the key. For example, engineKey "MySQL" reads
        // "AuditLiveMySQLDbPasswordEnc". A null or empty key returns an empty string without
        // touching the registry.
        if (string.IsNullOrEmpty(engineKey)) return "";
        string valName = "AuditLive" + engineKey + "DbPasswordEnc";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath);
            var enc = key?.GetValue(valName)?.ToString();
            if (string.IsNullOrEmpty(enc)) return "";
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(enc), _liveDbPwdEntropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }

    public static void SaveLiveDbPasswordForEngine(string engineKey, string password)
    {
        // A blank engine key is ignored silently. Otherwise this follows SaveLiveDbPassword, with
        // the engine-specific value name and the same entropy.
        if (string.IsNullOrEmpty(engineKey)) return;
        string valName = "AuditLive" + engineKey + "DbPasswordEnc";
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegPath, true);
            if (string.IsNullOrEmpty(password)) { key?.DeleteValue(valName, false); return; }
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), _liveDbPwdEntropy, DataProtectionScope.LocalMachine);
            key?.SetValue(valName, Convert.ToBase64String(enc));
        }
        catch { }
    }

    /// <summary>
    /// Same pattern with the SMTP entropy. Returns an empty string when the value is missing or
    /// undecryptable.
    /// </summary>
    public static string LoadSmtpPassword()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath);
            var enc = key?.GetValue("SmtpPasswordEnc")?.ToString();
            if (string.IsNullOrEmpty(enc)) return "";
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(enc), _smtpPwdEntropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Empty input removes the stored SMTP ciphertext. Write and DPAPI errors are swallowed.
    /// </summary>
    public static void SaveSmtpPassword(string password)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegPath, true);
            if (string.IsNullOrEmpty(password)) { key?.DeleteValue("SmtpPasswordEnc", false); return; }
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), _smtpPwdEntropy, DataProtectionScope.LocalMachine);
            key?.SetValue("SmtpPasswordEnc", Convert.ToBase64String(enc));
        }
        catch { }
    }

    #region Accepted Risks

    /// <summary>
    /// Accepted Risks in Archive DB: ADCSAudit_Archive.AcceptedRisks
    /// </summary>
    public static Dictionary<string, (string Approver, string OtpApprover, string Reason, string DateIso)>
        LoadAcceptedRisks() => AuditService.LoadAcceptedRisks();

    /// <summary>
    /// Forwards directly to AuditService. The Archive database, not the registry, holds accepted
    /// risks.
    /// </summary>
    public static void SaveAcceptedRisk(string shortName, string approver, string otpApprover, string reason)
        => AuditService.SaveAcceptedRisk(shortName, approver, otpApprover, reason);

    public static void DeleteAcceptedRisk(string shortName) => AuditService.DeleteAcceptedRisk(shortName);

    #endregion

    #region Audit History

    /// <summary>
    /// Returns AuditService's latest survey answers, not a merge of every commit.
    /// </summary>
    public static Dictionary<string, string> LoadAllSurveyAnswers()
        => AuditService.LoadLatestSurveyAnswers();

    public static long CommitSurveyAnswers(Dictionary<string, string> answers)
        => AuditService.CommitSurveyAnswers(answers);

    /// <summary>
    /// Implemented as a commit of an empty answer set. The commit id that CommitSurveyAnswers
    /// returns is discarded.
    /// </summary>
    public static void DeleteAllSurveyAnswers()
        => AuditService.CommitSurveyAnswers(new Dictionary<string, string>());

    public static List<AuditService.SurveyCommitInfo> LoadSurveyCommits()
        => AuditService.LoadSurveyCommits();

    /// <summary>
    /// Returns the answers stored with the given commit id, as listed by LoadSurveyCommits.
    /// </summary>
    public static Dictionary<string, string> LoadSurveyCommitAnswers(long commitId)
        => AuditService.LoadSurveyCommitAnswers(commitId);

    /// <summary>Clears all accepted risks.</summary>
    public static void DeleteAllAcceptedRisks() => AuditService.DeleteAllAcceptedRisks();

    #endregion

    #region Document Repository URLs

    /// <summary>
    /// Subkey holding one string value per document key, each naming that document's repository
    /// URL.
    /// </summary>
    private const string DocUrlsSubKey = RegPath + @"\DocUrls";

    /// <summary>
    /// Returns an empty string for a missing key, a missing value or any read error.
    /// </summary>
    public static string LoadDocRepoUrl(string docKey)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DocUrlsSubKey);
            return key?.GetValue(docKey)?.ToString() ?? "";
        }
        catch { return ""; }
    }

    public static void SaveDocRepoUrl(string docKey, string url)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DocUrlsSubKey, true);
            if (key == null) return;
            // A whitespace-only URL deletes the entry. Any other URL is stored trimmed.
            if (string.IsNullOrWhiteSpace(url))
                key.DeleteValue(docKey, false);
            else
                key.SetValue(docKey, url.Trim());
        }
        catch { }
    }

    /// <summary>
    /// Matches when a configured domain appears anywhere in the URL text, ignoring case. For
    /// example, with "microsoft.com; nist.gov", a URL on learn.microsoft.com matches and one on
    /// example.org does not. Empty segments from ";;" or a trailing ";" are dropped before
    /// matching.
    /// </summary>
    public bool IsApprovedReference(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // ApprovedReferenceDomains can hold multiple domains separated by semicolons
        // Example: "microsoft.com;cisa.gov;nist.gov"
        foreach (var domain in ApprovedReferenceDomains.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray())
        {
            if (!string.IsNullOrEmpty(domain) && url.Contains(domain, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    #endregion

    #region PKI Groups — Queried from ADCSAudit_Live.PkiGroups

    /// <summary>
    /// PKI group storage lives in the live database through AuditService. These members only
    /// forward.
    /// </summary>
    public static Dictionary<string, string> LoadPkiGroups() => AuditService.LoadPkiGroups();

    public static void SavePkiGroup(string name, string dn, string description = "", bool marked = false) => AuditService.SavePkiGroup(name, dn, description, marked);

    public static void SetPkiGroupMarked(string name, bool marked)
        => AuditService.SetPkiGroupMarked(name, marked);

    public static Dictionary<string, (string DN, string Description, bool Marked)> LoadPkiGroupsFull()
        => AuditService.LoadPkiGroupsFull();

    public static List<string> LoadMarkedPkiGroups() => AuditService.LoadMarkedPkiGroups();

    public static void DeletePkiGroup(string name) => AuditService.DeletePkiGroup(name);

    public static (string Mode, string Value) LoadPkiGroupSearch()
    {
        // Defaults apply when AuditService has no stored value: mode "Filter" with value "PKI*".
        string mode = AuditService.GetAppKv("PkiGroupSearchMode", "Filter");
        string val = AuditService.GetAppKv("PkiGroupSearchValue", "PKI*");
        return (mode, val);
    }

    public static void SavePkiGroupSearch(string mode, string value)
    {
        // Two independent writes. If the second one fails, the mode is updated but the value is
        // not.
        AuditService.SetAppKv("PkiGroupSearchMode", mode);
        AuditService.SetAppKv("PkiGroupSearchValue", value);
    }

    /// <summary>
    /// The per-user value under HKCU wins. If it is empty, the machine value under HKLM is used and
    /// copied into HKCU, so later calls read the per-user copy. Returns an empty string when
    /// neither exists or on error.
    /// </summary>
    public static string LoadAdScanOuPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key != null)
            {
                var userVal = Str(key, "AdScanOuPath", "");
                if (!string.IsNullOrEmpty(userVal)) return userVal;
            }
            using var lm = Registry.LocalMachine.OpenSubKey(RegPath);
            if (lm == null) return "";
            var fromLm = Str(lm, "AdScanOuPath", "");
            if (!string.IsNullOrEmpty(fromLm))
            {
                // The copy to HKCU is best-effort. The machine value is returned whether or not
                // the write works.
                try { SaveAdScanOuPath(fromLm); } catch { }
            }
            return fromLm;
        }
        catch { return ""; }
    }

    public static void SaveAdScanOuPath(string ouPath)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath, true);
            // Stored trimmed. A null path throws inside the try and is swallowed, so nothing is
            // written.
            key.SetValue("AdScanOuPath", ouPath.Trim());
        }
        catch { }
    }

    #endregion

    #region PKI Group Config

    /// <summary>
    /// Serialized with the default JsonSerializer options. LoadGroupConfig reads it back with the
    /// same defaults.
    /// </summary>
    public static void SaveGroupConfig(string groupName, GroupConfig config)
    {
        AuditService.SaveGroupConfig(groupName, JsonSerializer.Serialize(config));
    }

    public static GroupConfig? LoadGroupConfig(string groupName)
    {
        var json = AuditService.LoadGroupConfigJson(groupName);
        if (string.IsNullOrEmpty(json)) return null;
        // Malformed JSON yields null, the same result as a missing config.
        try { return JsonSerializer.Deserialize<GroupConfig>(json); } catch { return null; }
    }

    public static void DeleteGroupConfig(string groupName) => AuditService.DeleteGroupConfig(groupName);

    #endregion

    #region PKI Servers

    public static Dictionary<string, string> LoadPkiServers() => AuditService.LoadPkiServers();

    public static void SavePkiServer(string serverName, string role) => AuditService.SavePkiServer(serverName, role);

    public static void DeletePkiServer(string serverName) => AuditService.DeletePkiServer(serverName);

    /// <summary>
    /// Returns the stored source string for a server. IsOfflineCollectorServer compares it with
    /// "OfflineCollector".
    /// </summary>
    public static string LoadPkiServerSource(string serverName) => AuditService.LoadPkiServerSource(serverName);

    public static Dictionary<string, string> LoadPkiServerSources() => AuditService.LoadPkiServerSources();

    /// <summary>
    /// First checks the source stored under this exact name. It then scans all sources for an
    /// "OfflineCollector" entry whose key equals the name, or whose first DNS label equals the
    /// name's first label, ignoring case. For example, "ca01.corp.example" matches a stored "CA01"
    /// or "ca01.other.example".
    /// </summary>
    public static bool IsOfflineCollectorServer(string serverName)
    {
        if (string.IsNullOrWhiteSpace(serverName)) return false;
        if (string.Equals(LoadPkiServerSource(serverName), "OfflineCollector", StringComparison.OrdinalIgnoreCase)) return true;
        var all = LoadPkiServerSources();
        // The short name is the text before the first dot. A name without a dot is used whole.
        string shortName = serverName.Contains('.') ? serverName[..serverName.IndexOf('.')] : serverName;
        foreach (var (key, source) in all)
        {
            if (!string.Equals(source, "OfflineCollector", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(key, serverName, StringComparison.OrdinalIgnoreCase)) return true;
            var keyShort = key.Contains('.') ? key[..key.IndexOf('.')] : key;
            if (string.Equals(keyShort, shortName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static void SavePkiServerSource(string serverName, string source) => AuditService.SavePkiServerSource(serverName, source);

    public static void DeletePkiServerSource(string serverName) => AuditService.DeletePkiServerSource(serverName);

    public static string LoadPkiServerDbType(string serverName) => AuditService.LoadPkiServerDbType(serverName);

    public static void SavePkiServerDbType(string serverName, string dbType) => AuditService.SavePkiServerDbType(serverName, dbType);

    public static void DeletePkiServerDbType(string serverName) => AuditService.DeletePkiServerDbType(serverName);

    #endregion

    #region Workgroup Server Credentials

    private const string WorkgroupCredsSubKey = RegPath + @"\WorkgroupCreds";
    /// <summary>
    /// Written into a server's User value to mark it unreachable. LoadWorkgroupCreds then returns
    /// null for that server.
    /// </summary>
    private const string NotAccessibleSentinel = "__NOT_ACCESSIBLE__";

    /// <summary>
    /// Each server gets its own subkey named by serverName. Unlike most savers here, registry and
    /// DPAPI exceptions propagate to the caller. The password is protected with machine scope and
    /// no entropy.
    /// </summary>
    public static void SaveWorkgroupCreds(string serverName, string username, string password)
    {
        using var key = Registry.LocalMachine.CreateSubKey(
            $@"SOFTWARE\BrivaRia\Lordalin\WorkgroupCreds\{serverName}", true);
        key.SetValue("User", username);
        var enc = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine);
        key.SetValue("PasswordEnc", Convert.ToBase64String(enc));
    }

    /// <summary>
    /// Returns null for a missing subkey, a not-accessible marker, a missing password, or a
    /// password that won't decode or decrypt.
    /// </summary>
    public static (string Username, string Password)? LoadWorkgroupCreds(string serverName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\BrivaRia\Lordalin\WorkgroupCreds\{serverName}");
            if (key == null) return null;
            var user = key.GetValue("User")?.ToString() ?? "";
            if (user == NotAccessibleSentinel) return null;
            var enc = key.GetValue("PasswordEnc")?.ToString() ?? "";
            if (string.IsNullOrEmpty(enc)) return null;
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(enc), null, DataProtectionScope.LocalMachine);
            return (user, Encoding.UTF8.GetString(bytes));
        }
        catch { return null; }
    }

    /// <summary>
    /// True for any existing subkey, including servers marked not accessible. It does not check
    /// whether credentials are present.
    /// </summary>
    public static bool IsWorkgroupServer(string serverName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\BrivaRia\Lordalin\WorkgroupCreds\{serverName}");
            return key != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Compares the User value with the marker. A missing subkey or value gives false.
    /// </summary>
    public static bool IsServerNotAccessible(string serverName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\BrivaRia\Lordalin\WorkgroupCreds\{serverName}");
            return key?.GetValue("User")?.ToString() == NotAccessibleSentinel;
        }
        catch { return false; }
    }

    /// <summary>
    /// Replaces the user with the marker and removes the password. IsWorkgroupServer stays true and
    /// LoadWorkgroupCreds returns null. Exceptions propagate.
    /// </summary>
    public static void MarkServerNotAccessible(string serverName)
    {
        using var key = Registry.LocalMachine.CreateSubKey(
            $@"SOFTWARE\BrivaRia\Lordalin\WorkgroupCreds\{serverName}", true);
        key.SetValue("User", NotAccessibleSentinel);
        key.DeleteValue("PasswordEnc", false);
    }

    /// <summary>
    /// Removes the server's whole subkey. A missing subkey or any failure is ignored.
    /// </summary>
    public static void DeleteWorkgroupCreds(string serverName)
    {
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(
                $@"SOFTWARE\BrivaRia\Lordalin\WorkgroupCreds\{serverName}", false);
        }
        catch { }
    }

    #endregion

    #region Foreign Forests — credentials for trusted forest member servers

    private const string ForeignForestsSubKey = RegPath + @"\ForeignForests";
    /// <summary>
    /// Key in AuditService's key-value store whose value is the JSON server-to-forest map.
    /// </summary>
    private const string PkiServerForestsKvKey = "PkiServerForests";

    /// <summary>
    /// Saves credentials for a single TRUSTED FOREST. The forest root DNS name
    /// is used as the registry subkey name.
    ///
    /// Password is DPAPI-LocalMachine encrypted before write — readable on
    /// this host but NOT on other machines.
    /// </summary>
    public static void SaveForeignForest(string forestRootDns, string username, string password)
    {
        // A blank forest name throws. Otherwise the trimmed name becomes the subkey, and registry
        // exceptions propagate.
        if (string.IsNullOrWhiteSpace(forestRootDns)) throw new ArgumentException("Forest root DNS name is required.", nameof(forestRootDns));
        using var key = Registry.LocalMachine.CreateSubKey(
            $@"SOFTWARE\BrivaRia\Lordalin\ForeignForests\{forestRootDns.Trim()}", true);
        if (key == null) return;
        key.SetValue("User", username ?? "");
        // An empty password removes any stored one instead of keeping the previous ciphertext.
        if (!string.IsNullOrEmpty(password))
        {
            var enc = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine);
            key.SetValue("PasswordEnc", Convert.ToBase64String(enc));
        }
        else
        {
            key.DeleteValue("PasswordEnc", false);
        }
        // Written only when absent, so re-saving a forest keeps the time it was first added.
        if (key.GetValue("AddedUtc") == null)
            key.SetValue("AddedUtc", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
    }

    /// <summary>
    /// A configured foreign forest. Registry layout:
    ///   HKLM\...\Lordalin\ForeignForests\&lt;forest-root-dns&gt;\
    ///     - User        (REG_SZ  "DOMAIN\user")
    ///     - PasswordEnc (REG_SZ  base64(DPAPI LocalMachine ciphertext))
    ///     - AddedUtc    (REG_SZ  "yyyy-MM-dd HH:mm:ss UTC")
    /// </summary>
    public sealed record ForeignForestEntry(string ForestRootDns, string Username, string Password, string AddedUtc);

    /// <summary>
    /// Builds one entry per forest subkey. A password that can't be decrypted becomes an empty
    /// string, a subkey that fails to read is skipped, and any outer failure returns what has been
    /// collected so far.
    /// </summary>
    public static List<ForeignForestEntry> LoadForeignForests()
    {
        var result = new List<ForeignForestEntry>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ForeignForestsSubKey);
            if (key == null) return result;
            foreach (var name in key.GetSubKeyNames())
            {
                try
                {
                    using var sub = key.OpenSubKey(name); if (sub == null) continue;
                    var user      = sub.GetValue("User")?.ToString() ?? "";
                    var addedUtc  = sub.GetValue("AddedUtc")?.ToString() ?? "";
                    var pwd = "";
                    var enc = sub.GetValue("PasswordEnc")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(enc))
                    {
                        try
                        {
                            var bytes = ProtectedData.Unprotect(
                                Convert.FromBase64String(enc), null, DataProtectionScope.LocalMachine);
                            pwd = Encoding.UTF8.GetString(bytes);
                        }
                        catch { /* keep pwd empty; operator sees a blank password field and re-enters */ }
                    }
                    result.Add(new ForeignForestEntry(name, user, pwd, addedUtc));
                }
                catch { /* skip malformed forest subkey */ }
            }
        }
        catch { }
        // Sorted by forest name ignoring case, so the order does not depend on registry
        // enumeration.
        return result.OrderBy(f => f.ForestRootDns, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void DeleteForeignForest(string forestRootDns)
    {
        if (string.IsNullOrWhiteSpace(forestRootDns)) return;
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(
                $@"SOFTWARE\BrivaRia\Lordalin\ForeignForests\{forestRootDns.Trim()}", false);
        }
        catch { }
    }

    // Additive KV in Live DB: PkiServerForests -> JSON dict {serverFqdnOrShortName: forestRootDns}
    // Map a scanned server back to the forest it belongs to. Keys may be the
    // server's FQDN or its short name (label before the first dot).
    public static Dictionary<string, string> LoadPkiServerForests()
    {
        // Case-insensitive dictionary: JSON keys that differ only in case collapse into one entry,
        // and the last one wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var raw = AuditService.GetAppKv(PkiServerForestsKvKey, "");
            if (string.IsNullOrWhiteSpace(raw)) return result;
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
            if (dict == null) return result;
            // Entries with a blank key or value are dropped, so they never reach lookups.
            foreach (var (k, v) in dict)
                if (!string.IsNullOrWhiteSpace(k) && !string.IsNullOrWhiteSpace(v))
                    // Accept any of these key forms in the map. The caller
                    // looks up by FQDN; the short-name form falls back
                    // to first-label match via LoadPkiServerForest() below.
                    result[k] = v;
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Look up the forest a given server (by FQDN or short name) belongs to.
    /// Tries exact FQDN match first, then first-label match. Returns the
    /// configured forest-root-DNS string, or empty string if no mapping exists
    /// (= server is in this workstation's own primary forest).
    /// </summary>
    public static string LoadPkiServerForest(string serverName)
    {
        // A blank name maps to no forest. Each call re-reads and re-parses the whole map from the
        // store.
        if (string.IsNullOrWhiteSpace(serverName)) return "";
        var map = LoadPkiServerForests();
        if (map.TryGetValue(serverName, out var exact)) return exact;

        // Fallback: first-label match (PkiServers row was Name=short, KV key=FQDN, or vice versa)
        string shortName = serverName.Contains('.') ? serverName[..serverName.IndexOf('.')] : serverName;
        // Fallback by first label. For example, "ca01" finds a map key "CA01.corp.example". When
        // several keys share the label, the first one in dictionary enumeration order wins.
        foreach (var (k, v) in map)
        {
            string kShort = k.Contains('.') ? k[..k.IndexOf('.')] : k;
            if (string.Equals(kShort, shortName, StringComparison.OrdinalIgnoreCase))
                return v;
        }
        return "";
    }

    /// <summary>
    /// Read-modify-write of the whole JSON map, with no locking. A blank forest removes the exact
    /// key, ignoring case. Any other value stores the untrimmed server name against the trimmed
    /// forest.
    /// </summary>
    public static void SavePkiServerForest(string serverName, string forestRootDns)
    {
        if (string.IsNullOrWhiteSpace(serverName)) return;
        var map = LoadPkiServerForests();
        if (string.IsNullOrWhiteSpace(forestRootDns))
            map.Remove(serverName);
        else
            map[serverName] = forestRootDns.Trim();
        try
        {
            var json = JsonSerializer.Serialize(map);
            AuditService.SetAppKv(PkiServerForestsKvKey, json);
        }
        catch { }
    }

    #endregion

    /// <summary>
    /// Detects whether an activation code is a trial code (vs a perpetual one).
    /// Trial codes always start with the literal "T-" prefix; perpetual codes
    /// start with the YYYYMMDD date token instead. Used by license status +
    /// grid rendering to pick the right suffix and validation policy.
    /// </summary>
    public static bool IsTrialActivationKey(string code)
    {
        // Leading whitespace is ignored, and a null code throws.
        return code.Trim().StartsWith("T-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits an activation code into its embedded parts.
    /// New format: YYYYMMDD[-DAYS]-ObfuscatedKey (and T- prefix for trials).
    /// Item1: The raw obfuscated key
    /// Item2: The date string found inside the code ("YYYYMMDD" or empty)
    /// Item3: DaysValid embedded in the code (-1 if absent — caller should use default)
    /// </summary>
    private static (string ObfuscatedKey, string DateStr, int DaysValid) SplitActivationCode(string activationId)
    {
        // After an optional "T-" prefix is removed, an 8-digit string that parses as a real date
        // and is followed by '-' is split off. If the next dash-delimited group is a positive
        // integer, it becomes DaysValid and the rest is the key. For example,
        // "<date>-30-ABCD-1234" gives ("ABCD-1234", date, 30), and "<date>-ABCD-1234" gives
        // ("ABCD-1234", date, -1). A key whose first group is all digits, such as "1234-ABCD", is
        // read as 1234 days.
        string raw = activationId.Trim();
        if (raw.StartsWith("T-", StringComparison.OrdinalIgnoreCase)) raw = raw[2..];

        if (raw.Length >= 9 && raw[8] == '-')
        {
            string potentialDate = raw[..8];
            if (Regex.IsMatch(potentialDate, @"^\d{8}$") && DateTime.TryParseExact(potentialDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            {
                string rest = raw[9..];
                int dashIdx = rest.IndexOf('-');
                if (dashIdx > 0 && int.TryParse(rest[..dashIdx], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int daysValid) && daysValid > 0)
                    return (rest[(dashIdx + 1)..], potentialDate, daysValid);
                return (rest, potentialDate, -1);
            }
        }
        // Without a leading date, the whole untrimmed input is returned as the key, including any
        // "T-" prefix.
        return (activationId, "", -1);
    }

    /// <summary>
    /// Validates a license activation code.
    /// Code format: [T-]YYYYMMDD[-DAYS]-XXXX-XXXX-XXXX-XXXX-XXXX. The date embedded in
    /// the code (or <paramref name="dateStr"/> when the code carries none) is bound into the HMAC.
    ///
    /// The HMAC input concatenates: InstallationId[ | YYYYMMDD][ | DAYS][ | TRIAL]
    /// The TRIAL suffix is appended only for trial codes (detected via IsTrialActivationKey).
    /// </summary>
    public static bool ValidateActivationId(string installationId, string activationId, string dateStr = "")
    {
        // Blank installation or activation ids are rejected before any parsing. Any exception
        // during the check also yields false.
        if (string.IsNullOrWhiteSpace(installationId) || string.IsNullOrWhiteSpace(activationId)) return false;
        try
        {
            var (obfuscatedKey, parsedDate, daysValid) = SplitActivationCode(activationId);
            // A date embedded in the code overrides the dateStr argument. The argument is only
            // used for codes that carry no date.
            if (!string.IsNullOrEmpty(parsedDate))
                dateStr = parsedDate;

            // The MAC input is built in a fixed order. For example, an id on a trial code with a
            // date and 30 days gives "ID|<date>|30|TRIAL", with the id uppercased. Changing the
            // order or the separators invalidates every issued code.
            string hmacInput = installationId.Trim().ToUpperInvariant();
            if (!string.IsNullOrEmpty(dateStr))
                hmacInput += "|" + dateStr.Trim();
            if (daysValid > 0)
                hmacInput += "|" + daysValid.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (IsTrialActivationKey(activationId))
                hmacInput += "|TRIAL";
            byte[] input = Encoding.UTF8.GetBytes(hmacInput);
            using var hmac = new HMACSHA256(_sharedSalt);
            // Only the first 10 bytes of the MAC are used. That gives 20 hex characters, grouped
            // 4-4-4-4-4 into the expected key.
            string expectedHash = Convert.ToHexString(hmac.ComputeHash(input), 0, 10).ToUpperInvariant();
            string expectedCode = $"{expectedHash[..4]}-{expectedHash.Substring(4, 4)}-{expectedHash.Substring(8, 4)}-{expectedHash.Substring(12, 4)}-{expectedHash.Substring(16, 4)}";
            
            // Dashes and case in the provided key are ignored. For example, "abcd-ef01-..."
            // compares equal to "ABCDEF01...".
            string cleanProvided = obfuscatedKey.Trim().ToUpperInvariant().Replace("-", "");
            string cleanExpected = expectedCode.Replace("-", "");
            return string.Equals(cleanProvided, cleanExpected, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Read the installation-date from HKLM registry, creating it on first run.
    /// Stored as XOR-obfuscated base64 under HKLM\SOFTWARE\Classes\CLSID\{B4F3A21C-8E9D-4C1A-A7E2-3D5F8C9B1E40}\InprocServer32.
    /// </summary>
    public static DateTime? GetOrCreateInstallDate(string installationId)
    {
        // The stored record is "ticks|hmac", XOR-masked and base64-encoded. It is created only
        // when no value can be read. An existing record that fails to decode, split or match its
        // HMAC returns null, and no new date is created in that case.
        string? storedRaw = null;
        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(_iidRegPath);
            storedRaw = hklm?.GetValue(_iidInstallDateValue)?.ToString();
        }
        catch { }

        if (!string.IsNullOrEmpty(storedRaw))
        {
            try
            {
                string[] parts = DeobfuscateId(storedRaw).Split('|');
                // Null here makes GetLicenseStatus report Expired and GetTrialDaysRemaining report
                // 0.
                if (parts.Length != 2) return null;
                string ticksStr = parts[0];
                string storedHmac = parts[1];
                string expectedHmac = ComputeInstallDateHmac(installationId, ticksStr);
                if (!string.Equals(storedHmac, expectedHmac, StringComparison.Ordinal)) return null;
                return new DateTime(long.Parse(ticksStr), DateTimeKind.Utc);
            }
            catch { return null; }
        }

        // First run: the current UTC ticks are bound to the installation id by HMAC. A failed
        // write is ignored and the current time is still returned.
        DateTime now = DateTime.UtcNow;
        string ticks = now.Ticks.ToString();
        string hmac = ComputeInstallDateHmac(installationId, ticks);
        string encoded = ObfuscateId(ticks + "|" + hmac);
        
        try
        {
            using var hklm = Registry.LocalMachine.CreateSubKey(_iidRegPath, true);
            hklm?.SetValue(_iidInstallDateValue, encoded);
        }
        catch { }
        return now;
    }

    /// <summary>
    /// The full 32-byte MAC as 64 lowercase hex characters. The id is trimmed and uppercased, so
    /// its case does not affect the result.
    /// </summary>
    private static string ComputeInstallDateHmac(string installationId, string ticks)
    {
        byte[] input = Encoding.UTF8.GetBytes(installationId.Trim().ToUpperInvariant() + "|" + ticks);
        using var hmac = new HMACSHA256(_sharedSalt);
        return Convert.ToHexString(hmac.ComputeHash(input)).ToLowerInvariant();
    }

    /// <summary>
    /// MAC input is "ID|CODE|ticks", with "|date" appended when a date is given.
    /// GetStoredActivation rebuilds it from the stored parts to check the record.
    /// </summary>
    private static string ComputeActivationHmac(string installId, string code, string ticks, string dateStr = "")
    {
        string hmacInput = installId.Trim().ToUpperInvariant() + "|" + code.Trim().ToUpperInvariant() + "|" + ticks;
        if (!string.IsNullOrEmpty(dateStr))
            hmacInput += "|" + dateStr.Trim();
        byte[] input = Encoding.UTF8.GetBytes(hmacInput);
        using var hmac = new HMACSHA256(_sharedSalt);
        return Convert.ToHexString(hmac.ComputeHash(input)).ToLowerInvariant();
    }

    /// <summary>
    /// Stores a validated activation code inside HKLM registry (obfuscated).
    /// Returns false when the write to HKLM was rejected.
    /// </summary>
    public static bool SaveActivation(string installationId, string activationCode, string dateStr = "")
    {
        // A date is required, either embedded in the code or passed in. Without one, nothing is
        // stored. The code is not checked with ValidateActivationId here; GetLicenseStatus
        // validates the stored code when it reads it.
        if (string.IsNullOrWhiteSpace(installationId) || string.IsNullOrWhiteSpace(activationCode)) return false;

        var (_, parsedDate, _) = SplitActivationCode(activationCode);
        if (!string.IsNullOrEmpty(parsedDate))
            dateStr = parsedDate;

        if (string.IsNullOrWhiteSpace(dateStr))
            return false;

        try
        {
            string code = activationCode.Trim().ToUpperInvariant();
            string ticks = DateTime.UtcNow.Ticks.ToString();
            string hmac = ComputeActivationHmac(installationId, code, ticks, dateStr);
            // The record is "CODE|ticks|date|hmac", masked. It is the four-part layout that
            // GetStoredActivation reads with the date as the issue date.
            string encoded = ObfuscateId($"{code}|{ticks}|{dateStr.Trim()}|{hmac}");
            using RegistryKey? hklm = Registry.LocalMachine.CreateSubKey(_iidRegPath, true);
            hklm?.SetValue(_actRegValue, encoded);
            // False when CreateSubKey returned null. A thrown write error is caught and also
            // yields false.
            return hklm != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Removes the stored activation record from HKLM registry so a new key can be entered.
    /// </summary>
    public static bool ClearActivation()
    {
        // Returns true even when the key or value was missing. False only if the open or delete
        // throws.
        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(_iidRegPath, true);
            hklm?.DeleteValue(_actRegValue, throwOnMissingValue: false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Exports the 3 core activation identity registry values into a file for offline/air-gapped machine license preservation.
    /// </summary>
    public static bool ExportActivationState(string filePath)
    {
        // Requires a stored activation record. The install-date and id values may be empty. The
        // stored strings are copied as they are, so their HMACs still bind them to the same
        // installation id.
        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(_iidRegPath);
            if (hklm == null) return false;
            string actData = hklm.GetValue(_actRegValue)?.ToString() ?? "";
            string dateData = hklm.GetValue(_iidInstallDateValue)?.ToString() ?? "";
            string iidData = hklm.GetValue(_iidRegValue)?.ToString() ?? "";

            if (string.IsNullOrEmpty(actData)) return false;

            // Joined with '§'. Base64 text never contains that character, so the import split is
            // unambiguous.
            string envelope = $"{actData}§{dateData}§{iidData}";
            string encodedEnvelope = ObfuscateId(envelope);
            File.WriteAllText(filePath, encodedEnvelope, Encoding.UTF8);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Imports the 3 core activation identity registry values from a file for offline/air-gapped machine license preservation.
    /// </summary>
    public static bool ImportActivationState(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return false;
            string payload = File.ReadAllText(filePath, Encoding.UTF8).Trim();
            if (string.IsNullOrEmpty(payload)) return false;

            // Needs at least three parts, and any extra parts are ignored. An empty part leaves
            // the existing registry value untouched instead of clearing it.
            string[] decodedParts = DeobfuscateId(payload).Split('§');
            if (decodedParts.Length < 3) return false;

            string actValue = decodedParts[0];
            string dateValue = decodedParts[1];
            string iidValue = decodedParts[2];

            using var hklm = Registry.LocalMachine.CreateSubKey(_iidRegPath, true);
            if (hklm == null) return false;

            if (!string.IsNullOrEmpty(actValue)) hklm.SetValue(_actRegValue, actValue);
            if (!string.IsNullOrEmpty(dateValue)) hklm.SetValue(_iidInstallDateValue, dateValue);
            if (!string.IsNullOrEmpty(iidValue)) hklm.SetValue(_iidRegValue, iidValue);

            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Loads the stored encrypted activation code from HKLM registry.
    /// Returns null if not present or if the stored ID has been tampered with.
    /// </summary>
    private static (string Code, DateTime Issued, string DateStr)? GetStoredActivation(string installationId)
    {
        // Accepts two record layouts. Four parts with a date use that date at UTC midnight as the
        // issue time. Three parts without a date use the saved ticks. An HMAC mismatch, an
        // unparsable date or ticks, or any other part count returns null.
        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(_iidRegPath);
            string? stored = hklm?.GetValue(_actRegValue)?.ToString();
            if (string.IsNullOrEmpty(stored)) return null;

            string[] p = DeobfuscateId(stored).Split('|');
            if (p.Length == 4)
            {
                string code = p[0];
                string ticks = p[1];
                string dateStr = p[2];
                string storedHmac = p[3];
                if (!string.Equals(storedHmac, ComputeActivationHmac(installationId, code, ticks, dateStr), StringComparison.Ordinal)) return null;
                // AssumeUniversal together with ToUniversalTime keeps the parsed date at UTC
                // midnight instead of shifting it by the local offset.
                DateTime issuedAt = DateTime.ParseExact(dateStr, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();
                return (code, issuedAt, dateStr);
            }
            if (p.Length == 3)
            {
                string code = p[0];
                string ticks = p[1];
                string storedHmac = p[2];
                if (!string.Equals(storedHmac, ComputeActivationHmac(installationId, code, ticks, ""), StringComparison.Ordinal)) return null;
                DateTime issuedAt = new DateTime(long.Parse(ticks), DateTimeKind.Utc);
                return (code, issuedAt, "");
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>Returns the license expiry date (issued date + valid days), or null if no valid activation exists.</summary>
    public static DateTime? GetActivationExpiryDate(string installationId)
    {
        // Uses the days embedded in the code, or else 7 for a "T-" code and 365 otherwise. For
        // example, a code issued on some date with "-30-" expires 30 days after that date, at
        // midnight. Only the stored record's HMAC is checked here, not ValidateActivationId.
        var act = GetStoredActivation(installationId);
        if (act == null) return null;
        var (code, issuedAt, _) = act.Value;
        var (_, _, daysValid) = SplitActivationCode(code);
        int days = daysValid > 0 ? daysValid : (IsTrialActivationKey(code) ? 7 : 365);
        return issuedAt.AddDays(days).Date;
    }

    /// <summary>Returns days remaining on the current license (valid days - elapsed days), or -1 if no valid activation.</summary>
    public static int GetActivationDaysRemaining(string installationId)
    {
        var act = GetStoredActivation(installationId);
        if (act == null) return -1;
        var (code, issuedAt, _) = act.Value;
        var (_, _, daysValid) = SplitActivationCode(code);
        int maxDays = daysValid > 0 ? daysValid : (IsTrialActivationKey(code) ? 7 : 365);
        // Elapsed time is truncated to whole days and the result is floored at -1. For example,
        // 365 valid days and 400 elapsed gives -1, the same value as no activation.
        int elapsed = (int)(DateTime.UtcNow - issuedAt).TotalDays;
        return Math.Max(-1, maxDays - elapsed);
    }

    /// <summary>Returns the date the current license must be renewed, or today if there is no valid activation.</summary>
    public static DateTime GetRenewalDate(string installationId)
    {
        // The code must pass both the record HMAC and ValidateActivationId. A code without
        // embedded days uses 365 here, whatever its trial prefix. A missing or expired license
        // gives today's date.
        var act = GetStoredActivation(installationId);
        if (act != null && ValidateActivationId(installationId, act.Value.Code, act.Value.DateStr))
        {
            var (_, _, daysValid) = SplitActivationCode(act.Value.Code);
            int maxDay = daysValid > 0 ? daysValid : 365;
            if ((DateTime.UtcNow - act.Value.Issued).TotalDays < maxDay)
                return act.Value.Issued.AddDays(maxDay).Date;
        }
        return DateTime.UtcNow.Date;
    }

    /// <summary>
    /// TrialActivated is a valid "T-" code that is still within its days. Trial is no valid
    /// activation, with fewer than TrialDays days since install.
    /// </summary>
    public enum LicenseStatus { Licensed, Trial, Expired, TrialActivated }

    /// <summary>
    /// A stored, validated activation takes precedence and decides between Licensed, TrialActivated
    /// and Expired on its own. Only without one does the install-date trial apply. Calling this can
    /// create the install-date record as a side effect.
    /// </summary>
    public static LicenseStatus GetLicenseStatus(string installationId, string activationId)
    {
        var act = GetStoredActivation(installationId);
        if (act != null && ValidateActivationId(installationId, act.Value.Code, act.Value.DateStr))
        {
            bool isTrialKey = IsTrialActivationKey(act.Value.Code);
            var (_, _, daysValid) = SplitActivationCode(act.Value.Code);
            int expiryDays = daysValid > 0 ? daysValid : (isTrialKey ? 7 : 365);
            if ((DateTime.UtcNow - act.Value.Issued).TotalDays < expiryDays)
            {
                return isTrialKey ? LicenseStatus.TrialActivated : LicenseStatus.Licensed;
            }
            return LicenseStatus.Expired;
        }

        DateTime? installDate = GetOrCreateInstallDate(installationId);
        // A tampered or unreadable install date counts as expired, not as a fresh trial.
        if (installDate == null) return LicenseStatus.Expired;
        if ((DateTime.UtcNow - installDate.Value).TotalDays >= TrialDays) return LicenseStatus.Expired;

        return LicenseStatus.Trial;
    }

    // Returns true unless this installation holds a valid full license
    // (trial, activated trial key or expired). Fails SAFE: if the check
    // can't be evaluated, the install is treated as an evaluation install.
    public static bool IsEvaluationInstall()
    {
        try
        {
            // GetOrCreateInstallationId may write registry values. Any exception is treated as an
            // evaluation install.
            return GetLicenseStatus(GetOrCreateInstallationId(), string.Empty) != LicenseStatus.Licensed;
        }
        catch { return true; }
    }

    public static int GetTrialDaysRemaining(string installationId)
    {
        DateTime? installDate = GetOrCreateInstallDate(installationId);
        if (installDate == null) return 0;
        // Truncated whole days. For example, 12.9 days elapsed counts as 12, leaving 18. A null
        // install date returns 0.
        int elapsed = (int)(DateTime.UtcNow - installDate.Value).TotalDays;
        return Math.Max(0, TrialDays - elapsed);
    }

    /// <summary>
    /// Reads the masked counter under the second licensing key. When it parses, any plain
    /// TrialScans value under RegPath is deleted. Otherwise the plain DWORD is read and moved over
    /// by ReadAndMigrateVisibleScanCount.
    /// </summary>
    public static int GetTrialScanCount()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(_iidRegPath);
            string? stored = key?.GetValue(_scanCountRegValue)?.ToString();
            if (!string.IsNullOrEmpty(stored))
            {
                if (int.TryParse(DeobfuscateId(stored), out int count))
                {
                    MigrateVisibleScanCount();
                    return count;
                }
            }
        }
        catch { }
        return ReadAndMigrateVisibleScanCount();
    }

    public static int IncrementTrialScanCount()
    {
        // Read, add one, write, with no locking between processes. The new count is returned even
        // if the write failed.
        int count = GetTrialScanCount() + 1;
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(_iidRegPath, true);
            key?.SetValue(_scanCountRegValue, ObfuscateId(count.ToString()));
        }
        catch { }
        return count;
    }

    /// <summary>
    /// Returns 0 when the value is missing, won't decode or isn't an integer.
    /// </summary>
    public static int GetTrialRefreshCount()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(_iidRegPath);
            string? stored = key?.GetValue(_refreshCountRegValue)?.ToString();
            if (!string.IsNullOrEmpty(stored) && int.TryParse(DeobfuscateId(stored), out int count))
                return count;
        }
        catch { }
        return 0;
    }

    public static int IncrementTrialRefreshCount()
    {
        // Same read-add-write as the scan counter, and it also returns the new value when the
        // write fails.
        int count = GetTrialRefreshCount() + 1;
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(_iidRegPath, true);
            key?.SetValue(_refreshCountRegValue, ObfuscateId(count.ToString()));
        }
        catch { }
        return count;
    }

    /// <summary>
    /// A non-DWORD TrialScans value makes the cast throw, which is caught and gives 0. Only a
    /// positive count is copied to the masked value before the plain one is removed.
    /// </summary>
    private static int ReadAndMigrateVisibleScanCount()
    {
        int count = 0;
        try
        {
            using var oldKey = Registry.LocalMachine.OpenSubKey(RegPath);
            object? val = oldKey?.GetValue("TrialScans");
            if (val != null)
                count = (int)val;
        }
        catch { }

        if (count > 0)
        {
            try
            {
                using var hiddenKey = Registry.LocalMachine.CreateSubKey(_iidRegPath, true);
                hiddenKey?.SetValue(_scanCountRegValue, ObfuscateId(count.ToString()));
            }
            catch { }
            MigrateVisibleScanCount();
        }
        return count;
    }

    /// <summary>
    /// Deletes the plain counter. A missing value or any failure is ignored.
    /// </summary>
    private static void MigrateVisibleScanCount()
    {
        try
        {
            using var oldKey = Registry.LocalMachine.OpenSubKey(RegPath, true);
            oldKey?.DeleteValue("TrialScans", throwOnMissingValue: false);
        }
        catch { }
    }

    private static string ObfuscateId(string id)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(id);
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(bytes[i] ^ _iidMask[i % _iidMask.Length]);
        return Convert.ToBase64String(bytes);
    }

    private static string DeobfuscateId(string encoded)
    {
        byte[] bytes = Convert.FromBase64String(encoded);
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(bytes[i] ^ _iidMask[i % _iidMask.Length]);
        return Encoding.UTF8.GetString(bytes);
    }

    // Installation identity: this is what customers type into the Lordalin activation form.
    // A stored ID (hidden value, fallback value, then legacy value) is only accepted when it
    // matches the hardware-derived GUID (tied to the OS MachineGuid), if one can be derived.
    // Otherwise the derived GUID, or a new random GUID, is stored and returned.
    public static string GetOrCreateInstallationId()
    {
        // Tries the stored id under the second licensing key, then the _iidFallbackValue copy
        // under RegPath, then the plain InstallationId value. A stored id is only accepted if it
        // matches the MachineGuid-derived id whenever that can be derived. If none is accepted,
        // the derived id or a new random GUID is written and returned.
        string derived = DeriveHardwareId();
        bool derivedValid = IsValidUuid(derived);

        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(_iidRegPath);
            string? stored = hklm?.GetValue(_iidRegValue)?.ToString();
            if (!string.IsNullOrEmpty(stored))
            {
                string id = DeobfuscateId(stored);
                if (IsValidUuid(id) &&
                    (!derivedValid || string.Equals(id, derived, StringComparison.OrdinalIgnoreCase)))
                {
                    return id;
                }
            }
        }
        catch { }

        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(RegPath);
            string? stored = hklm?.GetValue(_iidFallbackValue)?.ToString();
            if (!string.IsNullOrEmpty(stored))
            {
                string id = DeobfuscateId(stored);
                if (IsValidUuid(id) &&
                    (!derivedValid || string.Equals(id, derived, StringComparison.OrdinalIgnoreCase)))
                {
                    // A fallback hit is copied to the preferred location, so later calls find it
                    // on the first lookup.
                    TryWriteHiddenId(id);
                    return id;
                }
            }
        }
        catch { }

        // Try legacy InstallationId
        string? legacyId = null;
        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(RegPath);
            string? val = hklm?.GetValue("InstallationId")?.ToString();
            if (IsValidUuid(val) && (!derivedValid || string.Equals(val, derived, StringComparison.OrdinalIgnoreCase)))
            {
                legacyId = val;
            }
        }
        catch { }

        // Preference order is the accepted InstallationId value, then the derived id, then a new
        // uppercase random GUID. The random case occurs only when MachineGuid can't be read.
        string id3 = !string.IsNullOrEmpty(legacyId) ? legacyId : (derivedValid ? derived : Guid.NewGuid().ToString("D").ToUpperInvariant());
        // If the preferred write throws, the id is written under RegPath instead.
        if (!TryWriteHiddenId(id3))
        {
            // Hidden key write was rejected -> fallback
            TryWriteFallbackId(id3);
        }

        // The plain InstallationId value is deleted only after the id has been written elsewhere.
        if (!string.IsNullOrEmpty(legacyId))
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegPath, true);
                key?.DeleteValue("InstallationId", throwOnMissingValue: false);
            }
            catch { }
        }
        return id3;
    }

    private static bool IsValidUuid(string? id)
    {
        // Accepts the 8-4-4-4-12 hex form, with surrounding whitespace allowed because of Trim.
        // Braces or other formats are rejected.
        return !string.IsNullOrWhiteSpace(id) && Regex.IsMatch(id.Trim(), @"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$");
    }

    /// <summary>
    /// The trimmed, uppercased MachineGuid is passed through HMAC-SHA256, and the first 16 bytes of
    /// the MAC become a Guid. The Guid constructor's byte order applies, so the text is not the hex
    /// of those bytes in sequence. Returns an empty string if MachineGuid is missing, and
    /// IsValidUuid rejects that.
    /// </summary>
    private static string DeriveHardwareId()
    {
        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? machineGuid = hklm?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(machineGuid))
            {
                byte[] input = Encoding.UTF8.GetBytes(machineGuid.Trim().ToUpperInvariant());
                using var hmac = new HMACSHA256(_sharedSalt);
                byte[] hash = hmac.ComputeHash(input);
                return new Guid(hash.AsSpan(0, 16).ToArray()).ToString("D").ToUpperInvariant();
            }
        }
        catch { }
        return string.Empty;
    }

    private static bool TryWriteHiddenId(string id)
    {
        try
        {
            // Returns false only if the create or write throws. That result tells the caller
            // whether to fall back to RegPath.
            using var key = Registry.LocalMachine.CreateSubKey(_iidRegPath, true);
            key?.SetValue(_iidRegValue, ObfuscateId(id));
            return true;
        }
        catch { return false; }
    }

    private static void TryWriteFallbackId(string id)
    {
        try
        {
            // Opens RegPath without creating it, so nothing is written if that key does not exist
            // yet.
            using var key = Registry.LocalMachine.OpenSubKey(RegPath, true);
            key?.SetValue(_iidFallbackValue, ObfuscateId(id));
        }
        catch { }
    }

    public static bool IsRunningAsAdmin()
    {
        try
        {
            // Checks membership in the local Administrators role. Under UAC, an administrator's
            // non-elevated token reports false here.
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// P/Invoke into advapi32 for reading a token's elevation type. SetLastError keeps the Win32
    /// error code available after a failed call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr TokenHandle, int TokenInformationClass,
        out int TokenInformation, int TokenInformationLength,
        out int ReturnLength);

    private const int TokenElevationType = 18;

    /// <summary>
    /// Returns a compact diagnostic string about UAC elevation state.
    /// Used for debugging/logging only — not part of normal flow.
    /// </summary>
    public static string GetElevationDiagnostics()
    {
        string il = "Unknown";
        string ty = "Unknown";
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            // Check mandatory integrity level from token claims
            var claim = id.Claims.FirstOrDefault(c =>
                c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/windowsfqbnversion" ||
                c.Type.EndsWith("/MandatoryIntegrityLevel", StringComparison.OrdinalIgnoreCase) ||
                c.Type.EndsWith("/MandatoryLabel", StringComparison.OrdinalIgnoreCase));
            if (claim != null)
            {
                // S-1-16-12288 = High IL, S-1-16-8192 = Medium IL, S-1-16-4096 = Low IL
                if (claim.Value.EndsWith("-12288", StringComparison.Ordinal)) il = "High";
                else if (claim.Value.EndsWith("-8192", StringComparison.Ordinal)) il = "Medium";
                else if (claim.Value.EndsWith("-4096", StringComparison.Ordinal)) il = "Low";
                else il = claim.Value;
            }

                try
                {
                    // The elevation type fits a 4-byte int. Values 1 to 3 are named, and any other
                    // value is shown in parentheses.
                    if (GetTokenInformation(id.Token, TokenElevationType, out int val, 4, out _))
                    {
                        ty = val switch { 1 => "Default", 2 => "Full", 3 => "Limited", _ => $"({val})" };
                    }
                }
                catch { }
        }
        catch { }

        bool isAdmin = IsRunningAsAdmin();
        // Produces text such as "IL=High, ElevType=Full, IsAdmin=True". Each part stays "Unknown"
        // when it couldn't be read.
        return $"IL={il}, ElevType={ty}, IsAdmin={isAdmin}";
    }

    // One-time ACL grant — call only when admin
    public static void EnsureRegistryPermissions()
    {
        // Does nothing unless the process is an administrator. The rights are granted to the
        // well-known Users SID rather than to a name, so they work in any OS language.
        if (!IsRunningAsAdmin()) return;
        // Use SID directly to avoid locale/translation issues (translates to "Users"/"Utilisateurs"/"Benutzer" etc.)
        var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        // Read, write, create-subkey, enumerate, notify and read-ACL rights. Delete rights are not
        // among them.
        var rights = RegistryRights.QueryValues | RegistryRights.SetValue |
                     RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys |
                     RegistryRights.Notify | RegistryRights.ReadPermissions;

        foreach (var path in new[] { RegPath, _iidRegPath })
        {
            try
            {
                // Creates each key if needed, so the ACL can be set before any value exists.
                using var key = Registry.LocalMachine.CreateSubKey(path,
                    RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);
                if (key == null) continue;
                var acl = key.GetAccessControl();
                // Use IdentityReference(usersSid) overload to bypass name translation
                acl.AddAccessRule(new RegistryAccessRule(
                    (IdentityReference)usersSid, rights,
                    InheritanceFlags.ContainerInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                // Writes the updated ACL. ContainerInherit extends the rule to subkeys such as
                // WorkgroupCreds. Failures on one key do not stop the other key.
                key.SetAccessControl(acl);
            }
            catch { }
        }
    }

    private static bool TryGrantUsersAccess()
    {
        // True unless EnsureRegistryPermissions throws. That method already catches errors for
        // each key itself.
        try { EnsureRegistryPermissions(); return true; }
        catch { return false; }
    }

    /// <summary>
    /// A blank stored URL returns the default and tries to store it. A non-blank URL is normalized
    /// without writing it back. Any outer failure also returns the default.
    /// </summary>
    public static string EnsureUpdateSourceUrl()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath);
            string? url = key?.GetValue("UpdateSourceUrl")?.ToString();
            if (string.IsNullOrWhiteSpace(url))
            {
                const string defaultUrl = "https://www.brivaria.com/pki/Lordalin/";
                // Best-effort seed of the default; it only succeeds when HKLM is
                // writable. The default is returned whether or not the write works.
                try
                {
                    using var wkey = Registry.LocalMachine.CreateSubKey(RegPath, true);
                    wkey.SetValue("UpdateSourceUrl", defaultUrl);
                }
                catch
                {
                    // No HKLM write access (standard user) -- default still returned.
                }
                return defaultUrl;
            }
            return NormalizeUpdateUrl(url);
        }
        catch { return "https://www.brivaria.com/pki/Lordalin/"; }
    }

    internal static string NormalizeUpdateUrl(string? url)
    {
        // Cases in order: blank input gives the default. GitHub API repository URLs are returned
        // untouched. A trailing "versions.json" is cut off, leaving its directory. Any other
        // ".json" file URL is kept. An http or https URL without a trailing slash gets one
        // appended. Anything else, such as a file share path, is returned trimmed but otherwise
        // unchanged.
        if (string.IsNullOrWhiteSpace(url)) return "https://www.brivaria.com/pki/Lordalin/";
        url = url.Trim();
        if (url.StartsWith("https://api.github.com/repos/", StringComparison.OrdinalIgnoreCase)) return url;
        if (url.EndsWith("versions.json", StringComparison.OrdinalIgnoreCase))
        {
            url = url[..^"versions.json".Length];
        }
        else if (!url.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                if (!url.EndsWith("/")) url += "/";
            }
        }
        return url;
    }

    /// <summary>
    /// Both sides treat "CA" as "Issuing CA", and comparison ignores case. For example, roleValue
    /// "CA, CDP" with role "issuing ca" gives true, and with role "OCSP" gives false.
    /// </summary>
    public static bool HasRole(string? roleValue, string role)
    {
        if (string.IsNullOrWhiteSpace(roleValue)) return false;
        if (role.Equals("CA", StringComparison.OrdinalIgnoreCase)) role = "Issuing CA";
        return roleValue.Split(',').Any(r =>
        {
            var t = r.Trim();
            if (t.Equals("CA", StringComparison.OrdinalIgnoreCase)) t = "Issuing CA";
            return t.Equals(role, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// True when any listed role matches. An empty roles array gives false.
    /// </summary>
    public static bool HasAnyRole(string? roleValue, params string[] roles)
        => roles.Any(r => HasRole(roleValue, r));

    /// <summary>
    /// Known ADCS roles — used to validate server classification.
    /// Any server without at least one known role is flagged as invalid in PKI Config.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownAdcsRoles =
    [
        "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA",
        "CAWE", "OCSP", "CDP", "CEWS", "CEPS", "NDES", "MGMT", "DB", "HV"
    ];

    /// <summary>
    /// Returns true if the role string contains at least one recognized ADCS role.
    /// </summary>
    public static bool HasValidAdcsRole(string? roleValue)
    {
        // True when at least one token is a known role, and unknown tokens alongside it are
        // allowed. "CA" counts because it maps to "Issuing CA".
        return HasAnyRole(roleValue, [.. KnownAdcsRoles]);
    }

    /// <summary>
    /// Normalizes and splits a comma-separated role string into a distinct list of roles.
    /// Example: "CA, CDP" -> ["Issuing CA", "CDP"]
    /// </summary>
    public static IReadOnlyList<string> SplitRoles(string? roleValue)
    {
        // Distinct keeps the first spelling it sees. For example, "CA, Issuing CA" gives ["Issuing
        // CA"], and "cdp, CDP" gives ["cdp"].
        if (string.IsNullOrWhiteSpace(roleValue)) return Array.Empty<string>();
        return roleValue.Split(',')
            .Select(r => r.Trim())
            .Where(r => !string.IsNullOrEmpty(r))
            .Select(r => r.Equals("CA", StringComparison.OrdinalIgnoreCase) ? "Issuing CA" : r)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Uses GetValue with a default. A DWORD stored under a string setting's name comes back as its
    /// number text.
    /// </summary>
    private static string Str(RegistryKey key, string name, string def) => key.GetValue(name, def)?.ToString() ?? def;
    /// <summary>
    /// Only a DWORD value counts. A string "8080" or a QWORD under the same name yields the default
    /// instead.
    /// </summary>
    private static int Dword(RegistryKey key, string name, int def) => key.GetValue(name, def) is int v ? v : def;
}
