/*
 * Holds the application's window, database, fallback-chain, license and timezone settings as
 * mutable properties with defaults, plus provider checks and static helpers for the SQLite file
 * path and connection string. The provider checks compare DatabaseProvider by exact,
 * case-sensitive string match, so a value such as "sqlite" or null makes all four false.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Lordalin.Helpers;

namespace Lordalin.Models
{
    /// <summary>
    /// Application settings.
    /// Supports multiple database providers: SQLite (embedded), SQL Server, MySQL, PostgreSQL.
    /// </summary>
    public partial class AppSettings
    {
        // ── Window / Database ────────────────────────────────────────────────
        public int WindowWidth { get; set; } = 1200;
        public int WindowHeight { get; set; } = 800;

        public string? DatabaseProvider { get; set; } = "SQLite";  // "SQLite" | "SqlServer" | "MySql" | "PostgreSql"
        public string? DatabasePath { get; set; } = "";            // SQLite file path
        public string? DbHost { get; set; } = "";
        public int DbPort { get; set; } = 0;
        public string? DbName { get; set; } = "";
        public string? DbUsername { get; set; } = "";
        public string? DbPassword { get; set; } = "";
        public bool DbTrustCert { get; set; } = false;             // TrustServerCertificate (SQL Server)
        public string? DbSchema { get; set; } = "public";          // PostgreSQL schema

        // ── Encryption ───────────────────────────────────────────────────────
        public string? EncryptionPassphrase { get; set; } = "";
        public string? BackupPath { get; set; } = "";

        // ── Database fallback chain ──────────────────────────────────────────
        public bool FallbackEnabled { get; set; } = false;
        /// <summary>
        /// SQLite is the only fallback provider switched on by default, but the whole chain starts
        /// disabled because FallbackEnabled defaults to false.
        /// </summary>
        public bool FallbackSqlite { get; set; } = true;
        /// <summary>
        /// A bare relative file name; nothing here roots it in a directory, unlike DefaultDbPath,
        /// which joins the same name to AppContext.BaseDirectory.
        /// </summary>
        public string? FallbackSqlitePath { get; set; } = "DPiKi4.db3";
        public bool FallbackSqlServer { get; set; } = false;
        public string? FallbackSqlServerConnStr { get; set; } = "";
        public bool FallbackMySql { get; set; } = false;
        public string? FallbackMySqlConnStr { get; set; } = "";
        public bool FallbackPostgreSql { get; set; } = false;
        public string? FallbackPostgreSqlConnStr { get; set; } = "";

        // ── License ──────────────────────────────────────────────────────────
        public LicenseRecordStatus LicenseState { get; set; } = LicenseRecordStatus.NotActivated;
        /// <summary>
        /// Nullable, so an unset expiry stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? LicenseExpiresUtc { get; set; }
        public string? LicenseHardwareId { get; set; } = "";
        public string? LicenseKey { get; set; } = "";

        // ── Timezone ─────────────────────────────────────────────────────────
        public string? WorkingTimeZoneId { get; set; } = "UTC";

        /// <summary>
        /// Nested in AppSettings, so other code names it as AppSettings.LicenseRecordStatus or
        /// brings it in with a using static import. NotActivated is the first member, which makes
        /// it the enum's default value.
        /// </summary>
        public enum LicenseRecordStatus { NotActivated, Active, Suspended, Expired }

        // ── Convenience derived props ────────────────────────────────────────
        public bool IsSqlite => DatabaseProvider is "SQLite";
        public bool IsSqlServer => DatabaseProvider is "SqlServer";
        public bool IsMySql => DatabaseProvider is "MySql";
        public bool IsPostgreSql => DatabaseProvider is "PostgreSql";

        // ── Static helpers ───────────────────────────────────────────────────
        public static string DefaultDbPath() => Path.Combine(AppContext.BaseDirectory, "DPiKi4.db3");
        /// <summary>
        /// The result comes from DatabaseHelper.BuildSqliteConnectionString alone; settingsJsonPath
        /// does not enter into it.
        /// </summary>
        public static string GetSqliteConnectionString(string settingsJsonPath) => DatabaseHelper.BuildSqliteConnectionString();
    }
}
