/*
 * Loads and saves user settings kept in three stores: UI preferences in a per-user JSON file,
 * central configuration in app_kv through AuditService.GetAppKv and SetAppKv, and the SMTP
 * password through AppSettings. Load reads the JSON into a legacy shape and copies its UI fields.
 * It then overlays the app_kv values and the stored password, and finally runs a one-time
 * migration that pushes legacy JSON values into app_kv. Save writes the same three stores in the
 * same order, and [JsonIgnore] decides which properties reach the JSON file. Apart from
 * AppSettings.LoadSmtpPassword in Load, each store access sits inside an empty catch, so a failure
 * leaves defaults or earlier values in place instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lordalin.Services;

namespace Lordalin.Models
{
    /// <summary>
    /// Properties marked [JsonIgnore] never reach usersettings.json. The central ones are stored in
    /// app_kv and SmtpPassword in the AppSettings store, while every unmarked property is a UI
    /// preference serialized to JSON.
    /// </summary>
    public class UserSettings
    {
        // ── Přídavné settings wizarda ──────────────────────────────────────────────
        [JsonIgnore] public Dictionary<string, string> SurveyAnswers { get; set; } = new();

        // ── Централната конфигурация е в app_kv (AuditService.GetAppKv/SetAppKv) ──
        // Ключове:
        //   PendingOuPattern, RitmSubjectField, AuthorizedDomains,
        //   SmtpMode, SmtpFrom, SmtpServer, SmtpPort, SmtpUseTls, SmtpUser, PkiTeamEmail.
        private const string KvPendingOuPattern = "PendingOuPattern";
        private const string KvRitmSubjectField = "RitmSubjectField";
        /// <summary>
        /// Written by joining the list with ';' and read back by splitting, trimming and dropping
        /// empty entries.
        /// </summary>
        private const string KvAuthorizedDomains = "AuthorizedDomains";   // ';'-separated
        private const string KvSmtpMode = "SmtpMode";
        private const string KvSmtpFrom = "SmtpFrom";
        private const string KvSmtpServer = "SmtpServer";
        private const string KvSmtpPort = "SmtpPort";
        private const string KvSmtpUseTls = "SmtpUseTls";
        private const string KvSmtpUser = "SmtpUser";
        private const string KvPkiTeamEmail = "PkiTeamEmail";
        private const string KvCcCertActions = "CcCertActions";   // "Revoke,Renew" CSV
        private const string KvAcmeEnabled = "AcmeEnabled";
        private const string KvAcmeTemplate = "AcmeTemplate";
        private const string KvAcmeGmsa = "AcmeGmsa";
        private const string KvAcmeDirectoryPort = "AcmeDirectoryPort";
        private const string KvAcmeCertValidityDays = "AcmeCertValidityDays";
        private const string KvAcmeStampChangeTicket = "AcmeStampChangeTicket";
        private const string KvAcmeStaticChangeTicket = "AcmeStaticChangeTicket";
        private const string KvAcmeRestrictedMode = "AcmeRestrictedMode";
        /// <summary>
        /// Set to "1" only after a successful migration, so later Load calls skip copying legacy
        /// JSON values into app_kv.
        /// </summary>
        private const string KvMigrationFlag = "SettingsMigratedV1";

        // ── Флагове, пазени в app_kv ──
        [JsonIgnore] public bool AcmeEnabled { get; set; }

        /// <summary>
        /// Stored in app_kv as "1" or "0". On load only the exact string "1" gives true.
        /// </summary>
        [JsonIgnore] public bool SmtpUseTls { get; set; }

        /// <summary>
        /// A fixed path under the current user's roaming application data folder, recomputed on
        /// every access.
        /// </summary>
        public static string FilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrivaRia", "Lordalin", "usersettings.json");

        /// <summary>
        /// The order matters: JSON first, then app_kv, then the password store, then the migration.
        /// The migration can therefore overwrite app_kv-loaded values with non-empty legacy ones
        /// and receives the parsed legacy object.
        /// </summary>
        public static UserSettings Load()
        {
            var s = new UserSettings();
            // Stays null when the file is missing, unreadable or invalid JSON, which also makes
            // the migration return without doing anything.
            LegacyUserSettings? legacyJson = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    // The file is read into LegacyUserSettings rather than UserSettings so that
                    // older SMTP and central fields, which are [JsonIgnore] here, are still picked
                    // up for migration.
                    legacyJson = JsonSerializer.Deserialize<LegacyUserSettings>(
                        File.ReadAllText(FilePath),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (legacyJson != null)
                    {
                        // The null fallbacks repeat the property initializers, so a JSON null or a
                        // missing entry gives the same result as having no file at all.
                        s.Language            = legacyJson.Language ?? "en";
                        s.DarkMode            = legacyJson.DarkMode;
                        s.TmplPublishedOnly   = legacyJson.TmplPublishedOnly;
                        s.TmplCustomOnly      = legacyJson.TmplCustomOnly;
                        s.TmplDefaultOnly     = legacyJson.TmplDefaultOnly;
                        s.LastOpsSection      = legacyJson.LastOpsSection ?? "Health View";
                        s.LastTabIndex        = legacyJson.LastTabIndex;
                        s.LastSettingsSection = legacyJson.LastSettingsSection ?? "";
                        // A null list in the file falls back to the single default metric "Active
                        // Issuance", not to an empty list.
                        s.StatsSelectedMetrics= legacyJson.StatsSelectedMetrics ?? new() { "Active Issuance" };
                        s.StatsSelectedCAs    = legacyJson.StatsSelectedCAs ?? new();
                        s.StatsHighlight = legacyJson.StatsHighlight;
                        s.StatsIgnoreZeroIssuance = legacyJson.StatsIgnoreZeroIssuance;
                        s.CompactWindow = legacyJson.CompactWindow;
                        s.SaveOnExit = legacyJson.SaveOnExit;
                        s.AutoRenewAlerts = legacyJson.AutoRenewAlerts;
                        s.AutoRenewWaitSetting = legacyJson.AutoRenewWaitSetting;
                        s.BackupMode = legacyJson.BackupMode;
                        s.BackupLocIndex = legacyJson.BackupLocIndex;
                        s.BackupDayDateFormat = legacyJson.BackupDayDateFormat;
                        s.BackupRetentionDays = legacyJson.BackupRetentionDays;
                        s.AppUpdateUrl = legacyJson.AppUpdateUrl ?? "";
                        s.ScanOuEnabled = legacyJson.ScanOuEnabled;
                        s.ScanOuBase = legacyJson.ScanOuBase ?? "";
                        s.PluginProPacket = legacyJson.PluginProPacket;
                        s.PluginProVersion = legacyJson.PluginProVersion;
                        s.PluginAdRepair = legacyJson.PluginAdRepair;
                        s.RecentCaPaths = legacyJson.RecentCaPaths ?? new();
                        s.RecentReportNames = legacyJson.RecentReportNames ?? new();
                        s.RecentNotificationList = legacyJson.RecentNotificationList ?? new();
                        s.RecentBackupLocs = legacyJson.RecentBackupLocs ?? new();
                    }
                }
            }
            catch { } // интенционален no-op: липсващ или развален файл → празни дефолти

            // Central config от app_kv (AuditService canonical store)
            try { s.LoadCentralFromAppKv(); } catch { /* интенционален no-op: app_kv недостъпен */ }

            // SMTP password — отделен canonical store (AppSettings encrypted file)
            s.SmtpPassword = AppSettings.LoadSmtpPassword();

            // One-time migration от стара JSON (SMTP полетата там все още съществуват).
            try { s.MigrateLegacyJsonIfNeeded(legacyJson); } catch { /* интенционален no-op: миграция е best-effort */ }

            // A failure in any wrapped step still returns an object, holding whatever values were
            // set before that step threw.
            return s;
        }

        /// <summary>
        /// The JSON write, the app_kv write and the password write are attempted independently, so
        /// a failure in one does not stop the others.
        /// </summary>
        public void Save()
        {
            // User preferences (tab, dark, view) остават в JSON.
            try
            {
                // Creates the settings folder on first save, since File.WriteAllText does not
                // create missing directories.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Serializes only properties without [JsonIgnore], that is the UI preferences.
                // Central settings and the password never land in this file.
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json, Encoding.UTF8);
            }
            catch { }

            try { SaveCentralToAppKv(); } catch { /* интенционален no-op: app_kv недостъпен */ }
            try { AppSettings.SaveSmtpPassword(SmtpPassword); } catch { /* интенционален no-op: SMTP password store недостъпен */ }
        }

        // ── Config I/O: app_kv ────────────────────────────────────
        private void LoadCentralFromAppKv()
        {
            // Each second argument to GetAppKv repeats the matching property initializer.
            PendingOuPattern  = AuditService.GetAppKv(KvPendingOuPattern, "RITM*");
            RitmSubjectField  = AuditService.GetAppKv(KvRitmSubjectField, "OU");
            var authDom       = AuditService.GetAppKv(KvAuthorizedDomains, "");
            // Example: " a.com; ;b.com" becomes ["a.com", "b.com"], and an empty or whitespace
            // value gives an empty list.
            AuthorizedDomains = string.IsNullOrWhiteSpace(authDom)
                ? new List<string>()
                : authDom.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

            SmtpMode     = AuditService.GetAppKv(KvSmtpMode, "Relay");
            SmtpFrom     = AuditService.GetAppKv(KvSmtpFrom, "");
            SmtpServer   = AuditService.GetAppKv(KvSmtpServer, "");
            // A value that is not an integer, such as "abc", falls back to 25 instead of failing
            // the whole load.
            SmtpPort     = int.TryParse(AuditService.GetAppKv(KvSmtpPort, "25"), out var p) ? p : 25;
            SmtpUseTls   = AuditService.GetAppKv(KvSmtpUseTls, "0") == "1";
            SmtpUser     = AuditService.GetAppKv(KvSmtpUser, "");
            PkiTeamEmail = AuditService.GetAppKv(KvPkiTeamEmail, "");
            CcCertActions = AuditService.GetAppKv(KvCcCertActions, "");
            AcmeEnabled   = AuditService.GetAppKv(KvAcmeEnabled, "0") == "1";
            AcmeTemplate  = AuditService.GetAppKv(KvAcmeTemplate, "");
            AcmeGmsa      = AuditService.GetAppKv(KvAcmeGmsa, "");
            // Same parse-or-default pattern as SmtpPort, falling back to 443.
            AcmeDirectoryPort = int.TryParse(AuditService.GetAppKv(KvAcmeDirectoryPort, "443"), out var ap) ? ap : 443;
            // The parsed value, or 90 when it does not parse, goes through
            // AcmeIssuancePolicy.ClampValidityDays, and Save clamps again before writing.
            AcmeCertValidityDays = AcmeIssuancePolicy.ClampValidityDays(
                int.TryParse(AuditService.GetAppKv(KvAcmeCertValidityDays, "90"), out var vd) ? vd : 90);
            AcmeStampChangeTicket = AuditService.GetAppKv(KvAcmeStampChangeTicket, "1") == "1";
            AcmeStaticChangeTicket = AuditService.GetAppKv(KvAcmeStaticChangeTicket, "");
            // Restricted mode — по подразбиране включен.
            AcmeRestrictedMode = AuditService.GetAppKv(KvAcmeRestrictedMode, "1") == "1";
        }

        /// <summary>
        /// Null properties are written as empty strings, or as "Relay" for SmtpMode, so app_kv
        /// always receives a value for every key.
        /// </summary>
        private void SaveCentralToAppKv()
        {
            AuditService.SetAppKv(KvPendingOuPattern, PendingOuPattern ?? "");
            AuditService.SetAppKv(KvRitmSubjectField, RitmSubjectField ?? "");
            // A domain that itself contains ';' would come back as two entries after a reload.
            AuditService.SetAppKv(KvAuthorizedDomains, string.Join(';', AuthorizedDomains ?? new List<string>()));
            AuditService.SetAppKv(KvSmtpMode, SmtpMode ?? "Relay");
            AuditService.SetAppKv(KvSmtpFrom, SmtpFrom ?? "");
            AuditService.SetAppKv(KvSmtpServer, SmtpServer ?? "");
            // Invariant culture keeps numbers plain digits, matching the int.TryParse on load.
            AuditService.SetAppKv(KvSmtpPort, SmtpPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AuditService.SetAppKv(KvSmtpUseTls, SmtpUseTls ? "1" : "0");
            AuditService.SetAppKv(KvSmtpUser, SmtpUser ?? "");
            AuditService.SetAppKv(KvPkiTeamEmail, PkiTeamEmail ?? "");
            AuditService.SetAppKv(KvCcCertActions, CcCertActions ?? "");
            AuditService.SetAppKv(KvAcmeEnabled, AcmeEnabled ? "1" : "0");
            AuditService.SetAppKv(KvAcmeTemplate, AcmeTemplate ?? "");
            AuditService.SetAppKv(KvAcmeGmsa, AcmeGmsa ?? "");
            AuditService.SetAppKv(KvAcmeDirectoryPort, AcmeDirectoryPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Clamping here keeps app_kv within the policy range even if the property was set
            // outside it in memory.
            AuditService.SetAppKv(KvAcmeCertValidityDays, AcmeIssuancePolicy.ClampValidityDays(AcmeCertValidityDays).ToString(System.Globalization.CultureInfo.InvariantCulture));
            AuditService.SetAppKv(KvAcmeStampChangeTicket, AcmeStampChangeTicket ? "1" : "0");
            AuditService.SetAppKv(KvAcmeStaticChangeTicket, AcmeStaticChangeTicket ?? "");
            AuditService.SetAppKv(KvAcmeRestrictedMode, AcmeRestrictedMode ? "1" : "0");
        }

        /// <summary>
        /// Миграция от старо usersettings.json → app_kv за app-централизирани полета.
        /// Идемпотентна: ако Migrated flag (app_kv SettingsMigratedV1=1) е set, skip.
        /// </summary>
        private void MigrateLegacyJsonIfNeeded(LegacyUserSettings? legacy)
        {
            // The flag is checked before the null test below, and the flag is not set when there
            // is no legacy file. A later Load that finds a file will therefore still migrate it.
            if (AuditService.GetAppKv(KvMigrationFlag, "") == "1") return;

            // Стойностите от legacy JSON се ползват като seed и се пишат в app_kv.
            // Паролата мигрира отделно (legacy DPAPI encrypted) в AppSettings store.
            if (legacy == null) { return; }

            // Only non-empty legacy values replace what app_kv just supplied. Empty or missing
            // legacy fields keep the app_kv values.
            if (!string.IsNullOrEmpty(legacy.PendingOuPattern))   PendingOuPattern   = legacy.PendingOuPattern;
            if (!string.IsNullOrEmpty(legacy.RitmSubjectField))  RitmSubjectField  = legacy.RitmSubjectField;
            if (legacy.AuthorizedDomains?.Count > 0)              AuthorizedDomains = legacy.AuthorizedDomains;
            if (!string.IsNullOrEmpty(legacy.SmtpMode))              SmtpMode     = legacy.SmtpMode;
            if (!string.IsNullOrEmpty(legacy.SmtpFrom))              SmtpFrom     = legacy.SmtpFrom;
            if (!string.IsNullOrEmpty(legacy.SmtpServer))            SmtpServer   = legacy.SmtpServer;
            // A legacy port of 0, which is also what an absent entry deserializes to, keeps the
            // app_kv port.
            if (legacy.SmtpPort > 0)                                  SmtpPort     = legacy.SmtpPort;
            // Copied without a check, so a legacy false, or a file with no SmtpUseTls entry, turns
            // off a TLS setting that app_kv had enabled.
            SmtpUseTls = legacy.SmtpUseTls;
            if (!string.IsNullOrEmpty(legacy.SmtpUser))              SmtpUser     = legacy.SmtpUser;
            if (!string.IsNullOrEmpty(legacy.PkiTeamEmail))          PkiTeamEmail = legacy.PkiTeamEmail;
            if (!string.IsNullOrEmpty(legacy.CcCertActions))         CcCertActions = legacy.CcCertActions;

            // Password (legacy DPAPI encrypted base64 inside json) — decrypt → AppSettings file
            if (!string.IsNullOrEmpty(legacy.SmtpPasswordEncrypted))
            {
                try
                {
                    // CurrentUser scope means the blob only decrypts under the Windows account
                    // that protected it. On failure the password already loaded from AppSettings
                    // is kept.
                    var raw = System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(legacy.SmtpPasswordEncrypted), null,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    SmtpPassword = Encoding.UTF8.GetString(raw);
                }
                catch { }
            }

            // The flag is written last. If either save throws, the exception reaches the catch in
            // Load, the flag stays unset and the migration runs again on the next Load.
            SaveCentralToAppKv();
            AppSettings.SaveSmtpPassword(SmtpPassword);
            AuditService.SetAppKv(KvMigrationFlag, "1");

            // Възстанови JSON без SMTP полетата (само user prefs)
            try
            {
                // Rewriting the file through UserSettings drops the SMTP and central fields,
                // because those are [JsonIgnore] here, leaving only UI preferences in JSON.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json, Encoding.UTF8);
            }
            catch { }
        }

        // ── Централна конфигурация (app_kv, не се пише в json) ───────
        [JsonIgnore] public string PendingOuPattern { get; set; } = "RITM*";
        /// <summary>
        /// These initializers are the values used when app_kv cannot be read, because Load swallows
        /// that failure and keeps them.
        /// </summary>
        [JsonIgnore] public string RitmSubjectField { get; set; } = "OU";
        [JsonIgnore] public List<string> AuthorizedDomains { get; set; } = new();
        [JsonIgnore] public string AcmeTemplate { get; set; } = "";
        [JsonIgnore] public string AcmeGmsa { get; set; } = "";
        [JsonIgnore] public int AcmeDirectoryPort { get; set; } = 443;
        /// <summary>
        /// In memory this default is not clamped. Only LoadCentralFromAppKv and SaveCentralToAppKv
        /// apply ClampValidityDays.
        /// </summary>
        [JsonIgnore] public int AcmeCertValidityDays { get; set; } = 90;
        [JsonIgnore] public bool AcmeStampChangeTicket { get; set; } = true;
        [JsonIgnore] public string AcmeStaticChangeTicket { get; set; } = "";
        [JsonIgnore] public bool AcmeRestrictedMode { get; set; } = true;
        [JsonIgnore] public string SmtpMode { get; set; } = "Relay";
        [JsonIgnore] public string SmtpFrom { get; set; } = "";
        [JsonIgnore] public string SmtpServer { get; set; } = "";
        [JsonIgnore] public int SmtpPort { get; set; } = 25;
        [JsonIgnore] public string SmtpUser { get; set; } = "";
        /// <summary>
        /// Not in JSON or app_kv. Load fills it from AppSettings and Save writes it back there.
        /// </summary>
        [JsonIgnore] public string SmtpPassword { get; set; } = "";
        [JsonIgnore] public string PkiTeamEmail { get; set; } = "";
        [JsonIgnore] public string CcCertActions { get; set; } = "";

        // ── Legacy json shape-reader (only for migration) ───────────────────────────
        private sealed class LegacyUserSettings
        {
            /// <summary>
            /// Nullable reference types let Load tell a missing or null JSON entry apart from a
            /// real value and substitute defaults.
            /// </summary>
            public string? PendingOuPattern { get; set; }
            public string? RitmSubjectField { get; set; }
            public List<string>? AuthorizedDomains { get; set; }
            public string? Language { get; set; }
            public bool DarkMode { get; set; }
            /// <summary>
            /// These non-default initializers, here and for StatsHighlight and BackupRetentionDays,
            /// match UserSettings, so older files without these entries load the same defaults.
            /// </summary>
            public bool TmplPublishedOnly { get; set; } = true;
            public bool TmplCustomOnly { get; set; }
            public bool TmplDefaultOnly { get; set; }
            public string? LastOpsSection { get; set; }
            public int LastTabIndex { get; set; }
            public string? LastSettingsSection { get; set; }
            public Dictionary<string,string>? SurveyAnswers { get; set; }
            public List<string>? StatsSelectedMetrics { get; set; }
            public List<string>? StatsSelectedCAs { get; set; }
            public string? SmtpMode { get; set; }
            public string? SmtpFrom { get; set; }
            public string? SmtpServer { get; set; }
            public int    SmtpPort { get; set; }
            public bool   SmtpUseTls { get; set; }
            public string? SmtpUser { get; set; }
            /// <summary>
            /// A base64 string holding a DPAPI-protected UTF-8 password, decoded only during
            /// migration.
            /// </summary>
            public string? SmtpPasswordEncrypted { get; set; }
            public string? PkiTeamEmail { get; set; }
            public string? CcCertActions { get; set; }
            public bool StatsHighlight { get; set; } = true;
            public bool StatsIgnoreZeroIssuance { get; set; }
            public bool CompactWindow { get; set; }
            public bool SaveOnExit { get; set; }
            public int AutoRenewAlerts { get; set; }
            public int AutoRenewWaitSetting { get; set; }
            public int BackupMode { get; set; }
            public int BackupLocIndex { get; set; }
            public int BackupDayDateFormat { get; set; }
            /// <summary>
            /// Absent in an older file, retention comes out as 30 days, the same as the
            /// UserSettings default.
            /// </summary>
            public int BackupRetentionDays { get; set; } = 30;
            public string? AppUpdateUrl { get; set; }
            public bool ScanOuEnabled { get; set; }
            public string? ScanOuBase { get; set; }
            public bool PluginProPacket { get; set; }
            public bool PluginProVersion { get; set; }
            public bool PluginAdRepair { get; set; }
            public List<string>? RecentCaPaths { get; set; }
            public List<string>? RecentReportNames { get; set; }
            public List<string>? RecentNotificationList { get; set; }
            public List<string>? RecentBackupLocs { get; set; }
        }

        // ── UI preferences ─────────────────────────────────────────────
        public string Language { get; set; } = "en";
        /// <summary>
        /// This and the following properties have no [JsonIgnore], so Save serializes them and Load
        /// copies them back one by one from the legacy shape.
        /// </summary>
        public bool DarkMode { get; set; }
        public bool TmplPublishedOnly { get; set; } = true;
        public bool TmplCustomOnly { get; set; }
        public bool TmplDefaultOnly { get; set; }
        public string LastOpsSection { get; set; } = "Health View";
        public int LastTabIndex { get; set; }
        public string LastSettingsSection { get; set; } = "";
        /// <summary>
        /// The default list is also used when the file holds null for this property.
        /// </summary>
        public List<string> StatsSelectedMetrics { get; set; } = new() { "Active Issuance" };
        public List<string> StatsSelectedCAs { get; set; } = new();
        public bool StatsHighlight { get; set; } = true;
        public bool StatsIgnoreZeroIssuance { get; set; }
        public bool CompactWindow { get; set; }
        public bool SaveOnExit { get; set; }
        public int AutoRenewAlerts { get; set; }
        public int AutoRenewWaitSetting { get; set; }
        public int BackupMode { get; set; }
        public int BackupLocIndex { get; set; }
        public int BackupDayDateFormat { get; set; }
        /// <summary>
        /// Kept in step with the LegacyUserSettings default, so a loaded file and a fresh instance
        /// agree.
        /// </summary>
        public int BackupRetentionDays { get; set; } = 30;
        public string AppUpdateUrl { get; set; } = "";
        public bool ScanOuEnabled { get; set; }
        public string ScanOuBase { get; set; } = "";
        public bool PluginProPacket { get; set; }
        public bool PluginProVersion { get; set; }
        public bool PluginAdRepair { get; set; }
        /// <summary>
        /// The recent-item lists fall back to empty lists on load, so callers never receive null
        /// from Load.
        /// </summary>
        public List<string> RecentCaPaths { get; set; } = new();
        public List<string> RecentReportNames { get; set; } = new();
        public List<string> RecentNotificationList { get; set; } = new();
        public List<string> RecentBackupLocs { get; set; } = new();
        /// <summary>Run-time request for the readme check; not stored.</summary>
        [JsonIgnore] public bool ReadmeCheckNow { get; set; }
    }
}
