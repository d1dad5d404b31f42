/*
 * Keeps audit data in a live database whose SQL dialect is picked by _liveDbType: "SqlServer",
 * "MySQL", "PostgreSQL", or a SQLite-style default for any other value. Per-dialect DDL builders
 * create the GPO cache, accepted-risk and survey tables. Accepted risks are one row per ShortName
 * and can be upserted, listed or deleted, and older registry entries can be copied in without
 * overwriting. Survey answers are saved as numbered commits, and the latest or any chosen commit
 * can be read back. Public methods call EnsureInitialized and then open a fresh connection with
 * OpenLiveConnection; the load methods swallow errors and return whatever they collected, while
 * the accepted-risk save and delete methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Principal;
using System.Text;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace Lordalin.Services;

public static partial class AuditService
{
    /// <summary>
    /// Returns DDL for GpoCache, GpoScanMeta and GpoSettingsCache in the given dialect. Every
    /// statement is guarded by IF NOT EXISTS, so running it again leaves existing tables and data
    /// untouched. MySQL declares the GpoGuid index inside its CREATE TABLE, so its array has three
    /// statements while the others have four. Any unrecognised dbType gets the SQLite form.
    /// </summary>
    private static string[] GetV6CreateTablesSql(string dbType) => dbType switch
    {
        "SqlServer" => new[]
        {
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'GpoCache')\r\nCREATE TABLE GpoCache (\r\n    Guid       NVARCHAR(128) PRIMARY KEY,\r\n    Name       NVARCHAR(256) NOT NULL,\r\n    SysvolPath NVARCHAR(512) NOT NULL,\r\n    Domain     NVARCHAR(256) NOT NULL,\r\n    GpcVersion INT           NOT NULL DEFAULT 0,\r\n    ScannedAt  NVARCHAR(32)  NOT NULL\r\n)",
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'GpoScanMeta')\r\nCREATE TABLE GpoScanMeta (\r\n    GpoGuid    NVARCHAR(128) PRIMARY KEY,\r\n    GpoName    NVARCHAR(256) NOT NULL,\r\n    GpoDomain  NVARCHAR(256) NOT NULL,\r\n    GpcVersion INT           NOT NULL DEFAULT 0,\r\n    ScannedAt  NVARCHAR(32)  NOT NULL\r\n)",
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'GpoSettingsCache')\r\nCREATE TABLE GpoSettingsCache (\r\n    RowId    BIGINT IDENTITY(1,1) PRIMARY KEY,\r\n    GpoGuid  NVARCHAR(128) NOT NULL,\r\n    Scope    NVARCHAR(64)  NOT NULL,\r\n    Category NVARCHAR(128) NOT NULL,\r\n    Setting  NVARCHAR(256) NOT NULL,\r\n    Value    NVARCHAR(MAX) NOT NULL,\r\n    KeyPath  NVARCHAR(512) NOT NULL,\r\n    RawData  VARBINARY(MAX)\r\n)",
            "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_GSCache_Guid' AND object_id = OBJECT_ID('GpoSettingsCache')) CREATE INDEX IX_GSCache_Guid ON GpoSettingsCache(GpoGuid)"
        },
        "MySQL" => new[]
        {
            "CREATE TABLE IF NOT EXISTS GpoCache (\r\n    Guid       VARCHAR(128) NOT NULL PRIMARY KEY,\r\n    Name       VARCHAR(256) NOT NULL,\r\n    SysvolPath VARCHAR(512) NOT NULL,\r\n    Domain     VARCHAR(256) NOT NULL,\r\n    GpcVersion INT          NOT NULL DEFAULT 0,\r\n    ScannedAt  VARCHAR(32)  NOT NULL\r\n)",
            "CREATE TABLE IF NOT EXISTS GpoScanMeta (\r\n    GpoGuid    VARCHAR(128) NOT NULL PRIMARY KEY,\r\n    GpoName    VARCHAR(256) NOT NULL,\r\n    GpoDomain  VARCHAR(256) NOT NULL,\r\n    GpcVersion INT          NOT NULL DEFAULT 0,\r\n    ScannedAt  VARCHAR(32)  NOT NULL\r\n)",
            "CREATE TABLE IF NOT EXISTS GpoSettingsCache (\r\n    RowId    BIGINT AUTO_INCREMENT PRIMARY KEY,\r\n    GpoGuid  VARCHAR(128) NOT NULL,\r\n    Scope    VARCHAR(64)  NOT NULL,\r\n    Category VARCHAR(128) NOT NULL,\r\n    Setting  VARCHAR(256) NOT NULL,\r\n    Value    LONGTEXT     NOT NULL,\r\n    KeyPath  VARCHAR(512) NOT NULL,\r\n    RawData  LONGBLOB,\r\n    INDEX IX_GSCache_Guid (GpoGuid)\r\n)"
        },
        "PostgreSQL" => new[]
        {
            "CREATE TABLE IF NOT EXISTS GpoCache (\r\n    Guid       VARCHAR(128) PRIMARY KEY,\r\n    Name       VARCHAR(256) NOT NULL,\r\n    SysvolPath VARCHAR(512) NOT NULL,\r\n    Domain     VARCHAR(256) NOT NULL,\r\n    GpcVersion INT          NOT NULL DEFAULT 0,\r\n    ScannedAt  VARCHAR(32)  NOT NULL\r\n)",
            "CREATE TABLE IF NOT EXISTS GpoScanMeta (\r\n    GpoGuid    VARCHAR(128) PRIMARY KEY,\r\n    GpoName    VARCHAR(256) NOT NULL,\r\n    GpoDomain  VARCHAR(256) NOT NULL,\r\n    GpcVersion INT          NOT NULL DEFAULT 0,\r\n    ScannedAt  VARCHAR(32)  NOT NULL\r\n)",
            "CREATE TABLE IF NOT EXISTS GpoSettingsCache (\r\n    RowId    BIGSERIAL    PRIMARY KEY,\r\n    GpoGuid  VARCHAR(128) NOT NULL,\r\n    Scope    VARCHAR(64)  NOT NULL,\r\n    Category VARCHAR(128) NOT NULL,\r\n    Setting  VARCHAR(256) NOT NULL,\r\n    Value    TEXT         NOT NULL,\r\n    KeyPath  VARCHAR(512) NOT NULL,\r\n    RawData  BYTEA\r\n)",
            "CREATE INDEX IF NOT EXISTS IX_GSCache_Guid ON GpoSettingsCache(GpoGuid)"
        },
        _ => new[]
        {
            "CREATE TABLE IF NOT EXISTS GpoCache (\r\n    Guid       TEXT PRIMARY KEY,\r\n    Name       TEXT NOT NULL,\r\n    SysvolPath TEXT NOT NULL,\r\n    Domain     TEXT NOT NULL,\r\n    GpcVersion INTEGER NOT NULL DEFAULT 0,\r\n    ScannedAt  TEXT NOT NULL\r\n)",
            "CREATE TABLE IF NOT EXISTS GpoScanMeta (\r\n    GpoGuid    TEXT PRIMARY KEY,\r\n    GpoName    TEXT NOT NULL,\r\n    GpoDomain  TEXT NOT NULL,\r\n    GpcVersion INTEGER NOT NULL DEFAULT 0,\r\n    ScannedAt  TEXT NOT NULL\r\n)",
            "CREATE TABLE IF NOT EXISTS GpoSettingsCache (\r\n    RowId    INTEGER PRIMARY KEY AUTOINCREMENT,\r\n    GpoGuid  TEXT NOT NULL,\r\n    Scope    TEXT NOT NULL,\r\n    Category TEXT NOT NULL,\r\n    Setting  TEXT NOT NULL,\r\n    Value    TEXT NOT NULL,\r\n    KeyPath  TEXT NOT NULL,\r\n    RawData  BLOB\r\n)",
            "CREATE INDEX IF NOT EXISTS IX_GSCache_Guid ON GpoSettingsCache(GpoGuid)"
        }
    };


    /// <summary>
    /// Returns one guarded CREATE TABLE for AcceptedRisks per dialect. ShortName is the primary
    /// key, so each finding holds at most one acceptance. OtpApprover defaults to '' so rows
    /// written without an OTP approver still satisfy NOT NULL.
    /// </summary>
    private static string[] GetV7CreateTablesSql(string dbType) => dbType switch
    {
        "SqlServer" => new[]
        {
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'AcceptedRisks')\r\nCREATE TABLE AcceptedRisks (\r\n    ShortName   NVARCHAR(256) PRIMARY KEY,\r\n    Approver    NVARCHAR(256) NOT NULL,                  -- Windows operator who clicked Accept\r\n    OtpApprover NVARCHAR(256) NOT NULL DEFAULT '',       -- Registered TOTP user who provided the OTP\r\n    Reason      NVARCHAR(MAX) NOT NULL,\r\n    AcceptedOn  NVARCHAR(32)  NOT NULL\r\n)"
        },
        "MySQL" => new[]
        {
            "CREATE TABLE IF NOT EXISTS AcceptedRisks (\r\n    ShortName   VARCHAR(256) NOT NULL PRIMARY KEY,\r\n    Approver    VARCHAR(256) NOT NULL,\r\n    OtpApprover VARCHAR(256) NOT NULL DEFAULT '',\r\n    Reason      LONGTEXT     NOT NULL,\r\n    AcceptedOn  VARCHAR(32)  NOT NULL\r\n)"
        },
        "PostgreSQL" => new[]
        {
            "CREATE TABLE IF NOT EXISTS AcceptedRisks (\r\n    ShortName   VARCHAR(256) PRIMARY KEY,\r\n    Approver    VARCHAR(256) NOT NULL,\r\n    OtpApprover VARCHAR(256) NOT NULL DEFAULT '',\r\n    Reason      TEXT         NOT NULL,\r\n    AcceptedOn  VARCHAR(32)  NOT NULL\r\n)"
        },
        _ => new[]
        {
            "CREATE TABLE IF NOT EXISTS AcceptedRisks (\r\n    ShortName   TEXT PRIMARY KEY,\r\n    Approver    TEXT NOT NULL,\r\n    OtpApprover TEXT NOT NULL DEFAULT '',\r\n    Reason      TEXT NOT NULL,\r\n    AcceptedOn  TEXT NOT NULL\r\n)"
        }
    };

    /// <summary>
    /// Copies accepted risks from the registry into AcceptedRisks using the caller's connection and
    /// transaction. It never commits, so the rows become permanent only when the caller commits tx.
    /// </summary>
    private static void MigrateAcceptedRisksFromRegistry(DbConnection conn, DbTransaction tx)
    {
        // Any failure, from registry access or from the database, is swallowed. Rows already
        // inserted stay pending in the caller's transaction.
        try
        {
            using var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\BrivaRia\Lordalin\AcceptedRisks");
            // OpenSubKey returns null when the key is absent, which means there is nothing to
            // migrate.
            if (regKey is null) return;

            // Every dialect variant inserts only when the ShortName is not already present. A row
            // already in the database therefore wins over the registry copy, and repeating the
            // migration adds no duplicates. OtpApprover is written as '' because registry entries
            // carry no OTP approver.
            var sql = _liveDbType switch
            {
                "SqlServer" =>
                    "IF NOT EXISTS (SELECT 1 FROM AcceptedRisks WHERE ShortName = @ShortName)\r\n    " +
                    "INSERT INTO AcceptedRisks (ShortName, Approver, OtpApprover, Reason, AcceptedOn)\r\n    " +
                    "VALUES (@ShortName, @Approver, '', @Reason, @AcceptedOn)",
                "MySQL" =>
                    "INSERT IGNORE INTO AcceptedRisks (ShortName, Approver, OtpApprover, Reason, AcceptedOn) " +
                    "VALUES (@ShortName, @Approver, '', @Reason, @AcceptedOn)",
                "PostgreSQL" =>
                    "INSERT INTO AcceptedRisks (ShortName, Approver, OtpApprover, Reason, AcceptedOn) " +
                    "VALUES (@ShortName, @Approver, '', @Reason, @AcceptedOn) ON CONFLICT (ShortName) DO NOTHING",
                _ =>
                    "INSERT OR IGNORE INTO AcceptedRisks (ShortName, Approver, OtpApprover, Reason, AcceptedOn) " +
                    "VALUES (@ShortName, @Approver, '', @Reason, @AcceptedOn)"
            };
            // Each value name is taken as the ShortName, and its data as pipe-separated fields:
            // approver, reason, accepted-on.
            foreach (var shortName in regKey.GetValueNames())
            {
                // A null value becomes "" and splits into a single element, so it is skipped by
                // the length check. For example, "opA|needed by app|when" gives csv[0]="opA",
                // csv[1]="needed by app", csv[2]="when". Any fields after the third are ignored.
                var csv = (regKey.GetValue(shortName)?.ToString() ?? "").Split('|');
                if (csv.Length < 3) continue;
                using var c = conn.CreateCommand();
                // The command is enlisted in tx so this insert commits or rolls back together with
                // the caller's other work on the connection.
                c.Transaction = tx; c.CommandText = sql;
                AddDbParam(c, "@ShortName", shortName);
                AddDbParam(c, "@Approver",  csv[0]);
                AddDbParam(c, "@Reason",    csv[1]);
                AddDbParam(c, "@AcceptedOn",csv[2]);
                c.ExecuteNonQuery();
            }
        }
        catch { /* old registry key may not exist */ }
    }

    /// <summary>
    /// Returns every accepted risk keyed by ShortName, compared without regard to case. If two
    /// stored names differ only by case, the later row read replaces the earlier one.
    /// </summary>
    public static Dictionary<string, (string Approver, string OtpApprover, string Reason, string AcceptedOn)> LoadAcceptedRisks()
    {
        var result = new Dictionary<string, (string, string, string, string)>(StringComparer.OrdinalIgnoreCase);
        // An error while opening or reading is logged at verbose level. The dictionary is still
        // returned, possibly empty or holding only the rows read before the failure.
        try
        {
            EnsureInitialized();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "SELECT ShortName, Approver, OtpApprover, Reason, AcceptedOn FROM AcceptedRisks";
            using var reader = cmd.ExecuteReader();
            // Only OtpApprover is NULL-checked and mapped to "". A NULL in any other column makes
            // GetString throw, which ends reading at that row.
            while (reader.Read())
                result[reader.GetString(0)] = (reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2),
                                               reader.GetString(3), reader.GetString(4));
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return result;
    }

    /// <summary>
    /// Upserts one accepted risk. In every dialect an existing row for the ShortName has all four
    /// other columns overwritten, and AcceptedOn is reset to now. Database errors propagate to the
    /// caller.
    /// </summary>
    public static void SaveAcceptedRisk(string shortName, string approver, string otpApprover, string reason)
    {
        EnsureInitialized();
        using var conn = OpenLiveConnection();
        using var cmd  = conn.CreateCommand();
        // Stored as UTC text to the minute, with a " UTC" suffix. The "yyyy-MM-dd HH:mm" part is
        // 16 characters, so the value is 20 characters and fits the 32-character column.
        var acceptedOn = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC";
        // The default SQLite INSERT OR REPLACE removes the conflicting row and inserts a new one.
        // The other branches update the row in place.
        cmd.CommandText = _liveDbType switch
        {
            "SqlServer" =>
                "MERGE AcceptedRisks AS target\r\n" +
                "USING (VALUES (@ShortName, @Approver, @OtpApprover, @Reason, @AcceptedOn))\r\n    " +
                "AS src (ShortName, Approver, OtpApprover, Reason, AcceptedOn)\r\n" +
                "ON target.ShortName = src.ShortName\r\n" +
                "WHEN MATCHED     THEN UPDATE SET Approver=src.Approver, OtpApprover=src.OtpApprover, Reason=src.Reason, AcceptedOn=src.AcceptedOn\r\n" +
                "WHEN NOT MATCHED THEN INSERT (ShortName, Approver, OtpApprover, Reason, AcceptedOn)\r\n" +
                "                      VALUES (src.ShortName, src.Approver, src.OtpApprover, src.Reason, src.AcceptedOn);",
            "MySQL" =>
                "INSERT INTO AcceptedRisks (ShortName, Approver, OtpApprover, Reason, AcceptedOn) " +
                "VALUES (@ShortName, @Approver, @OtpApprover, @Reason, @AcceptedOn) " +
                "ON DUPLICATE KEY UPDATE Approver=VALUES(Approver), OtpApprover=VALUES(OtpApprover), Reason=VALUES(Reason), AcceptedOn=VALUES(AcceptedOn)",
            "PostgreSQL" =>
                "INSERT INTO AcceptedRisks (ShortName, Approver, OtpApprover, Reason, AcceptedOn) " +
                "VALUES (@ShortName, @Approver, @OtpApprover, @Reason, @AcceptedOn) " +
                "ON CONFLICT (ShortName) DO UPDATE SET Approver=EXCLUDED.Approver, OtpApprover=EXCLUDED.OtpApprover, " +
                "Reason=EXCLUDED.Reason, AcceptedOn=EXCLUDED.AcceptedOn",
            _ =>
                "INSERT OR REPLACE INTO AcceptedRisks (ShortName, Approver, OtpApprover, Reason, AcceptedOn) " +
                "VALUES (@ShortName, @Approver, @OtpApprover, @Reason, @AcceptedOn)"
        };
        AddDbParam(cmd, "@ShortName",    shortName);
        AddDbParam(cmd, "@Approver",     approver);
        // A null otpApprover becomes '' to meet the NOT NULL column. approver and reason are
        // passed through as given.
        AddDbParam(cmd, "@OtpApprover",  otpApprover ?? "");
        AddDbParam(cmd, "@Reason",       reason);
        AddDbParam(cmd, "@AcceptedOn",   acceptedOn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the acceptance for one ShortName. Nothing happens if no row matches. Whether case
    /// must match depends on the database's collation, not on this code.
    /// </summary>
    public static void DeleteAcceptedRisk(string shortName)
    {
        EnsureInitialized();
        using var conn = OpenLiveConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM AcceptedRisks WHERE ShortName = @ShortName";
        AddDbParam(cmd, "@ShortName", shortName);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes every accepted risk in one statement. Database errors propagate.
    /// </summary>
    public static void DeleteAllAcceptedRisks()
    {
        EnsureInitialized();
        using var conn = OpenLiveConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM AcceptedRisks";
        cmd.ExecuteNonQuery();
    }

    private static string[] GetV4CreateTablesSql(string dbType) => dbType switch
    {
        "SqlServer" => new[]
        {
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'SurveyCommit') CREATE TABLE SurveyCommit (Id BIGINT IDENTITY(1,1) PRIMARY KEY, CommittedAt NVARCHAR(32) NOT NULL, CommittedBy NVARCHAR(256) NOT NULL)",
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'SurveyAnswer') CREATE TABLE SurveyAnswer (CommitId BIGINT NOT NULL, [Key] NVARCHAR(256) NOT NULL, [Value] NVARCHAR(MAX) NOT NULL, PRIMARY KEY (CommitId, [Key]))"
        },
        "MySQL" => new[]
        {
            "CREATE TABLE IF NOT EXISTS SurveyCommit (Id BIGINT AUTO_INCREMENT PRIMARY KEY, CommittedAt VARCHAR(32) NOT NULL, CommittedBy VARCHAR(256) NOT NULL)",
            "CREATE TABLE IF NOT EXISTS SurveyAnswer (CommitId BIGINT NOT NULL, `Key` VARCHAR(256) NOT NULL, `Value` LONGTEXT NOT NULL, PRIMARY KEY (CommitId, `Key`))"
        },
        "PostgreSQL" => new[]
        {
            "CREATE TABLE IF NOT EXISTS SurveyCommit (Id BIGSERIAL PRIMARY KEY, CommittedAt VARCHAR(32) NOT NULL, CommittedBy VARCHAR(256) NOT NULL)",
            "CREATE TABLE IF NOT EXISTS SurveyAnswer (CommitId BIGINT NOT NULL, \"Key\" VARCHAR(256) NOT NULL, \"Value\" TEXT NOT NULL, PRIMARY KEY (CommitId, \"Key\"))"
        },
        _ => new[]
        {
            "CREATE TABLE IF NOT EXISTS SurveyCommit (Id INTEGER PRIMARY KEY AUTOINCREMENT, CommittedAt TEXT NOT NULL, CommittedBy TEXT NOT NULL)",
            "CREATE TABLE IF NOT EXISTS SurveyAnswer (CommitId INTEGER NOT NULL, Key TEXT NOT NULL, Value TEXT NOT NULL, PRIMARY KEY (CommitId, Key))"
        }
    };

    /// <summary>Inserts a new survey commit and all its answer rows. Returns the assigned CommitId.</summary>
    public static long CommitSurveyAnswers(Dictionary<string, string> answers)
    {
        // Every step sits inside one try that returns -1 on any exception. The using-declared
        // transaction is then disposed without Commit, so the commit row and any answer rows
        // already written are rolled back.
        try
        {
            EnsureInitialized();
            // If initialisation did not succeed, -1 is returned without touching the database.
            if (!_initialized) return -1;
            using var conn = OpenLiveConnection();
            using var tx   = conn.BeginTransaction();
            long commitId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // SqlServer and PostgreSQL return the new Id from the INSERT statement itself.
                // MySQL and SQLite only insert here, and the Id is fetched below.
                cmd.CommandText = _liveDbType switch
                {
                    "SqlServer"  => "INSERT INTO SurveyCommit (CommittedAt, CommittedBy) VALUES (@at, @by); SELECT SCOPE_IDENTITY();",
                    "PostgreSQL" => "INSERT INTO SurveyCommit (CommittedAt, CommittedBy) VALUES (@at, @by) RETURNING Id",
                    _            => "INSERT INTO SurveyCommit (CommittedAt, CommittedBy) VALUES (@at, @by)"
                };
                // Commit time is UTC text to the second with a " UTC" suffix. The actor recorded
                // is the static _actor, not a parameter.
                AddDbParam(cmd, "@at", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
                AddDbParam(cmd, "@by", _actor);
                // Convert.ToInt64 is used because the scalar type differs by dialect;
                // SCOPE_IDENTITY, for example, yields a decimal.
                if (_liveDbType is "SqlServer" or "PostgreSQL")
                    commitId = Convert.ToInt64(cmd.ExecuteScalar());
                else
                {
                    cmd.ExecuteNonQuery();
                    // LAST_INSERT_ID and last_insert_rowid report the last insert on the current
                    // connection, so this query must run on the same connection and transaction.
                    using var c2 = conn.CreateCommand();
                    c2.Transaction = tx;
                    c2.CommandText = _liveDbType == "MySQL" ? "SELECT LAST_INSERT_ID()" : "SELECT last_insert_rowid()";
                    commitId = Convert.ToInt64(c2.ExecuteScalar());
                }
            }
            // Key and Value are quoted through QuoteIdent for the active dialect, matching the
            // quoted names used in the DDL.
            var qk = QuoteIdent("Key", _liveDbType);
            var qv = QuoteIdent("Value", _liveDbType);
            // One INSERT per answer, all tagged with the new commitId. An empty dictionary still
            // produces a commit row with no answers, and its Id is returned.
            foreach (var kv in answers)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = $"INSERT INTO SurveyAnswer (CommitId, {qk}, {qv}) VALUES (@cid, @key, @val)";
                AddDbParam(cmd, "@cid", commitId);
                AddDbParam(cmd, "@key", kv.Key);
                AddDbParam(cmd, "@val", kv.Value);
                cmd.ExecuteNonQuery();
            }
            // Commits only after the commit row and every answer have been written, so a reader
            // never sees a partial commit.
            tx.Commit();
            return commitId;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Returns the answers of the commit with the highest Id, keyed case-insensitively. The result
    /// is empty if initialisation failed, no commit exists, or an error occurs; errors are logged
    /// at verbose level.
    /// </summary>
    public static Dictionary<string, string> LoadLatestSurveyAnswers()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureInitialized();
            if (!_initialized) return result;
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // LIMIT works for MySQL, PostgreSQL and SQLite. SQL Server needs TOP instead, so the
            // text is replaced for that dialect.
            cmd.CommandText = "SELECT Id FROM SurveyCommit ORDER BY Id DESC LIMIT 1";
            if (_liveDbType == "SqlServer")
                cmd.CommandText = "SELECT TOP 1 Id FROM SurveyCommit ORDER BY Id DESC";
            var latestId = cmd.ExecuteScalar();
            // ExecuteScalar returns null when SurveyCommit has no rows. An empty result is
            // returned in that case.
            if (latestId is null or DBNull) return result;
            var cid = Convert.ToInt64(latestId);
            using var cmd2 = conn.CreateCommand();
            var qk = QuoteIdent("Key", _liveDbType);
            var qv = QuoteIdent("Value", _liveDbType);
            cmd2.CommandText = $"SELECT {qk}, {qv} FROM SurveyAnswer WHERE CommitId=@cid";
            AddDbParam(cmd2, "@cid", cid);
            using var reader = cmd2.ExecuteReader();
            while (reader.Read())
                result[reader.GetString(0)] = reader.GetString(1);
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return result;
    }

    /// <summary>
    /// Lists all survey commits newest first (by descending Id), with commit time and author text.
    /// Errors are logged at verbose level and whatever was read so far is returned.
    /// </summary>
    public static List<SurveyCommitInfo> LoadSurveyCommits()
    {
        var list = new List<SurveyCommitInfo>();
        try
        {
            EnsureInitialized();
            if (!_initialized) return list;
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = _liveDbType == "SqlServer"
                ? "SELECT Id, CommittedAt, CommittedBy FROM SurveyCommit ORDER BY Id DESC"
                : "SELECT Id, CommittedAt, CommittedBy FROM SurveyCommit ORDER BY Id DESC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add(new SurveyCommitInfo(reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return list;
    }

    /// <summary>
    /// Returns the answers saved under one commit Id, keyed case-insensitively. An unknown Id gives
    /// an empty dictionary, and so does any error, which is logged at verbose level.
    /// </summary>
    public static Dictionary<string, string> LoadSurveyCommitAnswers(long commitId)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureInitialized();
            if (!_initialized) return result;
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            var qk = QuoteIdent("Key", _liveDbType);
            var qv = QuoteIdent("Value", _liveDbType);
            cmd.CommandText = $"SELECT {qk}, {qv} FROM SurveyAnswer WHERE CommitId=@cid";
            AddDbParam(cmd, "@cid", commitId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result[reader.GetString(0)] = reader.GetString(1);
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return result;
    }

    /// <summary>
    /// Creates the group-membership snapshot, change-event and snapshot-state tables using SQLite
    /// syntax, then fills in missing state rows from existing snapshot history.
    /// </summary>
    private static void EnsureGroupSnapshotTables()
    {
        // Best-effort: any failure is swallowed, so callers cannot tell whether the tables exist
        // afterwards.
        try
        {
            // Makes sure the folder holding _dbPath exists before the connection opens.
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Several statements are sent as one command text. GroupSnapshotState keys on
            // GroupName with COLLATE NOCASE, giving one row per group regardless of case, which
            // records its first and last snapshot times.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS GroupMemberSnapshot (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    GroupName   TEXT NOT NULL,
    GroupDn     TEXT NOT NULL DEFAULT '',
    MemberSam   TEXT NOT NULL,
    MemberDisplay TEXT NOT NULL DEFAULT '',
    MemberType  TEXT NOT NULL DEFAULT '',
    MemberDn    TEXT NOT NULL DEFAULT '',
    SnapshotTime TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_GMS_Group ON GroupMemberSnapshot(GroupName);

CREATE TABLE IF NOT EXISTS GroupChangeEvent (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    GroupName   TEXT NOT NULL,
    GroupDn     TEXT NOT NULL DEFAULT '',
    ChangeType  TEXT NOT NULL,  -- 'Added' | 'Removed'
    MemberSam   TEXT NOT NULL,
    MemberDisplay TEXT NOT NULL DEFAULT '',
    MemberType  TEXT NOT NULL DEFAULT '',
    MemberDn    TEXT NOT NULL DEFAULT '',
    DetectedBy  TEXT NOT NULL DEFAULT '',
    DetectedAt  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_GCE_Group ON GroupChangeEvent(GroupName);
CREATE INDEX IF NOT EXISTS IX_GCE_At    ON GroupChangeEvent(DetectedAt);

CREATE TABLE IF NOT EXISTS GroupSnapshotState (
    GroupName        TEXT PRIMARY KEY COLLATE NOCASE,
    FirstSnapshotAt  TEXT NOT NULL,
    LastSnapshotAt   TEXT NOT NULL
);";
            cmd.ExecuteNonQuery();

            // Backfill: derive state rows from any existing snapshot history so
            // deployments upgrading from the pre-state schema get accurate Ages
            // instead of appearing to have just had their first snapshot.
            using var backfill = conn.CreateCommand();
            // INSERT OR IGNORE leaves existing state rows unchanged, so running it again never
            // moves their times. For a group with snapshots at times T1 < T2 < T3, the new row
            // gets First=T1 and Last=T3. Because MIN and MAX compare the text, this order is
            // chronological only if SnapshotTime strings sort in time order.
            backfill.CommandText = @"INSERT OR IGNORE INTO GroupSnapshotState (GroupName, FirstSnapshotAt, LastSnapshotAt)
SELECT GroupName, MIN(SnapshotTime), MAX(SnapshotTime)
  FROM GroupMemberSnapshot
 GROUP BY GroupName;";
            backfill.ExecuteNonQuery();
        }
        catch { /* best-effort */ }
    }
}
