/*
 * Brings the live audit database schema up to CurrentSchemaVersion and keeps a per-machine record
 * of installations in that database. ApplyMigrations reads the stored schema version once and runs
 * each numbered step that is still missing, in ascending order. Each step picks its SQL by
 * _liveDbType: "SqlServer", "MySQL" and "PostgreSQL" have their own text, and any other value gets
 * the SQLite form. RegisterInstallation upserts one row per machine into the LordalinInstalls
 * table that step 15 creates, and ListInstallations reads those rows back. Both return without
 * touching the database while _initialized is false, and both log failures at verbose level
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lordalin.Services
{
    public static partial class AuditService
    {
        // ── Schema migration ───────────────────────────────────────────────

        private static void ApplyMigrations(DbConnection conn)
        {
            // The version is read from the database only here. After that, each block raises the
            // local copy itself, so a database stored at version 5 runs steps 6 through the last
            // one in a single call.
            int version = GetSchemaVersion(conn);
            // A stored version equal to or above the current one makes the whole method a no-op,
            // including a database stamped higher than this code knows about.
            if (version >= CurrentSchemaVersion) return;

            // Every step follows the same pattern: open its own transaction, run its statements,
            // write the new version in that same transaction, then commit. If a statement throws,
            // the using disposes the transaction without Commit, so the stored version is not
            // advanced past the last committed step, and the next run starts from there.
            if (version < 1)
            {
                using var tr = conn.BeginTransaction();
                MExec(conn, tr, GetLiveCreateTableSql(_liveDbType));
                var idx = GetLiveCreateIndexSql(_liveDbType);
                // A null or empty index statement means the dialect needs no separate index, and
                // the call is skipped.
                if (!string.IsNullOrEmpty(idx)) MExec(conn, tr, idx);
                SetSchemaVersion(conn, tr, 1);
                tr.Commit();
                // Updating the local copy lets the next block's check see this step as done
                // without reading the database again.
                version = 1;
            }
            if (version < 2)
            {
                using var tr = conn.BeginTransaction();
                // Steps 2 to 6 each run a sequence of statements in the order the dialect helper
                // yields them, all within one transaction.
                foreach (var sql in GetV2CreateTablesSql(_liveDbType))
                    MExec(conn, tr, sql);
                SetSchemaVersion(conn, tr, 2);
                tr.Commit();
                version = 2;
            }
            if (version < 3)
            {
                using var tr = conn.BeginTransaction();
                foreach (var sql in GetV3CreateTablesSql(_liveDbType))
                    MExec(conn, tr, sql);
                SetSchemaVersion(conn, tr, 3);
                tr.Commit();
                version = 3;
            }
            if (version < 4)
            {
                using var tr = conn.BeginTransaction();
                foreach (var sql in GetV4CreateTablesSql(_liveDbType))
                    MExec(conn, tr, sql);
                SetSchemaVersion(conn, tr, 4);
                tr.Commit();
                version = 4;
            }
            if (version < 5)
            {
                using var tr = conn.BeginTransaction();
                foreach (var sql in GetV5CreateTablesSql(_liveDbType))
                    MExec(conn, tr, sql);
                SetSchemaVersion(conn, tr, 5);
                tr.Commit();
                version = 5;
            }
            if (version < 6)
            {
                using var tr = conn.BeginTransaction();
                foreach (var sql in GetV6CreateTablesSql(_liveDbType))
                    MExec(conn, tr, sql);
                SetSchemaVersion(conn, tr, 6);
                tr.Commit();
                version = 6;
            }
            if (version < 7)
            {
                using var tr = conn.BeginTransaction();
                foreach (var sql in GetV7CreateTablesSql(_liveDbType))
                    MExec(conn, tr, sql);
                // The registry migration runs after the version 7 create statements and before the
                // version is written. Anything it writes therefore commits together with version
                // 7.
                MigrateAcceptedRisksFromRegistry(conn, tr);
                SetSchemaVersion(conn, tr, 7);
                tr.Commit();
                version = 7;
            }
            if (version < 8)
            {
                using var tr = conn.BeginTransaction();
                // Add ChangeManagementValue column to CertArchive.
                // Each DBMS uses a different SQL dialect for IF NOT EXISTS on columns.
                string addCol = _liveDbType switch
                {
                    "SqlServer" => "IF OBJECT_ID('CertArchive', 'U') IS NOT NULL AND COL_LENGTH('CertArchive','ChangeManagementValue') IS NULL ALTER TABLE CertArchive ADD ChangeManagementValue NVARCHAR(256) NOT NULL DEFAULT ''",
                    "MySQL" => "ALTER TABLE CertArchive ADD COLUMN ChangeManagementValue VARCHAR(256) NOT NULL DEFAULT ''",
                    "PostgreSQL" => "ALTER TABLE IF EXISTS CertArchive ADD COLUMN IF NOT EXISTS ChangeManagementValue TEXT NOT NULL DEFAULT ''",
                    _ => "ALTER TABLE CertArchive ADD COLUMN ChangeManagementValue TEXT NOT NULL DEFAULT ''", // SQLite: no IF NOT EXISTS support; error is caught
                };
                // Any exception from the column add is swallowed here, not only the
                // duplicate-column case, and version 8 is still recorded. On SqlServer the
                // statement guards itself: it does nothing when CertArchive is missing or already
                // has the column. The PostgreSQL form also tolerates both cases.
                try { MExec(conn, tr, addCol); } catch { /* column may already exist – safe to ignore */ }
                SetSchemaVersion(conn, tr, 8);
                tr.Commit();
                version = 8;
            }
            if (version < 9)
            {
                using var tr = conn.BeginTransaction();
                // The key column of AppBlob is named Key on SqlServer and SQLite but BlobKey on
                // MySQL and PostgreSQL. Any query against this table has to use the name that
                // matches the dialect.
                string ver9Sql = _liveDbType switch
                {
                    "SqlServer" => "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'AppBlob') CREATE TABLE AppBlob ([Key] NVARCHAR(256) NOT NULL PRIMARY KEY, Data VARBINARY(MAX) NOT NULL, FileName NVARCHAR(512) NOT NULL DEFAULT '')",
                    "MySQL" => "CREATE TABLE IF NOT EXISTS AppBlob (BlobKey VARCHAR(256) NOT NULL, Data LONGBLOB NOT NULL, FileName VARCHAR(512) NOT NULL DEFAULT '', PRIMARY KEY (BlobKey))",
                    "PostgreSQL" => "CREATE TABLE IF NOT EXISTS AppBlob (BlobKey VARCHAR(256) NOT NULL PRIMARY KEY, Data BYTEA NOT NULL, FileName VARCHAR(512) NOT NULL DEFAULT '')",
                    _ => "CREATE TABLE IF NOT EXISTS AppBlob (Key TEXT PRIMARY KEY NOT NULL, Data BLOB NOT NULL, FileName TEXT NOT NULL DEFAULT '')",
                };
                // No try/catch here: each dialect's statement checks for the table itself, so a
                // second run is harmless. A genuine failure stops the method before version 9 is
                // written.
                MExec(conn, tr, ver9Sql);
                SetSchemaVersion(conn, tr, 9);
                tr.Commit();
                version = 9;
            }
            if (version < 10)
            {
                using var tr = conn.BeginTransaction();
                // Only the SQLite form declares Username COLLATE NOCASE. There, two usernames that
                // differ only in letter case collide on the primary key.
                string ver10Sql = _liveDbType switch
                {
                    "SqlServer" => "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'TotpUsers') CREATE TABLE TotpUsers (Username NVARCHAR(256) NOT NULL PRIMARY KEY, Secret NVARCHAR(256) NOT NULL, RegisteredAt NVARCHAR(32) NOT NULL)",
                    "MySQL" => "CREATE TABLE IF NOT EXISTS TotpUsers (Username VARCHAR(256) NOT NULL, Secret VARCHAR(256) NOT NULL, RegisteredAt VARCHAR(32) NOT NULL, PRIMARY KEY (Username))",
                    "PostgreSQL" => "CREATE TABLE IF NOT EXISTS TotpUsers (Username VARCHAR(256) NOT NULL PRIMARY KEY, Secret VARCHAR(256) NOT NULL, RegisteredAt VARCHAR(32) NOT NULL)",
                    _ => "CREATE TABLE IF NOT EXISTS TotpUsers (Username TEXT PRIMARY KEY COLLATE NOCASE, Secret TEXT NOT NULL, RegisteredAt TEXT NOT NULL)",
                };
                // Like step 9, this relies on the table-existence guard in each statement rather
                // than on a catch.
                MExec(conn, tr, ver10Sql);
                SetSchemaVersion(conn, tr, 10);
                tr.Commit();
                version = 10;
            }
            if (version < 11)
            {
                using var tr = conn.BeginTransaction();
                foreach (var sql in GetV11CreateTablesSql(_liveDbType))
                    MExec(conn, tr, sql);
                SetSchemaVersion(conn, tr, 11);
                tr.Commit();
                version = 11;
            }
            if (version < 12)
            {
                // The DEFAULT 0 gives every existing CaSyncState row a value for the new NOT NULL
                // column.
                using var tr = conn.BeginTransaction();
                // Adds CaMaxRequestId to CaSyncState.
                string colSql = _liveDbType switch
                {
                    "SqlServer" => "IF COL_LENGTH('CaSyncState','CaMaxRequestId') IS NULL ALTER TABLE CaSyncState ADD CaMaxRequestId BIGINT NOT NULL DEFAULT 0",
                    "MySQL" => "ALTER TABLE CaSyncState ADD COLUMN CaMaxRequestId BIGINT NOT NULL DEFAULT 0",
                    "PostgreSQL" => "ALTER TABLE CaSyncState ADD COLUMN IF NOT EXISTS CaMaxRequestId BIGINT NOT NULL DEFAULT 0",
                    _ => "ALTER TABLE CaSyncState ADD COLUMN CaMaxRequestId INTEGER NOT NULL DEFAULT 0",
                };
                // SqlServer (COL_LENGTH check) and PostgreSQL (IF NOT EXISTS) skip an existing
                // column by themselves. The MySQL and SQLite forms have no guard, so on a rerun
                // they throw, and this catch absorbs the error.
                try { MExec(conn, tr, colSql); } catch { /* column may already exist – safe to ignore */ }
                SetSchemaVersion(conn, tr, 12);
                tr.Commit();
                version = 12;
            }
            if (version < 13)
            {
                using var tr = conn.BeginTransaction();
                // The repartition statements run strictly in the order returned, inside one
                // transaction with the version 13 write.
                foreach (var sql in GetV13RepartitionSql(_liveDbType))
                    MExec(conn, tr, sql);
                SetSchemaVersion(conn, tr, 13);
                tr.Commit();
                version = 13;
            }
            if (version < 14)
            {
                using var tr = conn.BeginTransaction();
                // Adds CaActualRows to CaSyncState.
                string colSql = _liveDbType switch
                {
                    "SqlServer" => "IF COL_LENGTH('CaSyncState','CaActualRows') IS NULL ALTER TABLE CaSyncState ADD CaActualRows BIGINT NOT NULL DEFAULT 0",
                    "MySQL" => "ALTER TABLE CaSyncState ADD COLUMN CaActualRows BIGINT NOT NULL DEFAULT 0",
                    "PostgreSQL" => "ALTER TABLE CaSyncState ADD COLUMN IF NOT EXISTS CaActualRows BIGINT NOT NULL DEFAULT 0",
                    _ => "ALTER TABLE CaSyncState ADD COLUMN CaActualRows INTEGER NOT NULL DEFAULT 0",
                };
                // Same guarding as step 12. SqlServer and PostgreSQL check for the column; MySQL
                // and SQLite depend on the catch.
                try { MExec(conn, tr, colSql); } catch { /* column may already exist – safe to ignore */ }
                SetSchemaVersion(conn, tr, 14);
                tr.Commit();
                version = 14;
            }
            if (version < 15)
            {
                // MachineName is the primary key, which is what lets the upserts in
                // RegisterInstallation keep exactly one row per machine. Timestamps are stored as
                // text.
                using var tr = conn.BeginTransaction();
                // Creates LordalinInstalls. Each row records one machine
                // that connected to the shared DB.
                string sql = _liveDbType switch
                {
                    "SqlServer" => "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'LordalinInstalls') " +
                                   "CREATE TABLE LordalinInstalls (" +
                                   "  MachineName  NVARCHAR(256) NOT NULL PRIMARY KEY," +
                                   "  UserDomain   NVARCHAR(256) NOT NULL DEFAULT ''," +
                                   "  UserName     NVARCHAR(256) NOT NULL DEFAULT ''," +
                                   "  LastSeenUtc  NVARCHAR(32)  NOT NULL DEFAULT ''," +
                                   "  FirstSeenUtc NVARCHAR(32)  NOT NULL DEFAULT ''," +
                                   "  LordalinVersion NVARCHAR(32) NOT NULL DEFAULT ''" +
                                   ")",
                    "MySQL" => "CREATE TABLE IF NOT EXISTS LordalinInstalls (" +
                               "  MachineName  VARCHAR(256) NOT NULL PRIMARY KEY," +
                               "  UserDomain   VARCHAR(256) NOT NULL DEFAULT ''," +
                               "  UserName     VARCHAR(256) NOT NULL DEFAULT ''," +
                               "  LastSeenUtc  VARCHAR(32)  NOT NULL DEFAULT ''," +
                               "  FirstSeenUtc VARCHAR(32)  NOT NULL DEFAULT ''," +
                               "  LordalinVersion VARCHAR(32) NOT NULL DEFAULT ''" +
                               ")",
                    "PostgreSQL" => "CREATE TABLE IF NOT EXISTS LordalinInstalls (" +
                                    "  MachineName  VARCHAR(256) NOT NULL PRIMARY KEY," +
                                    "  UserDomain   VARCHAR(256) NOT NULL DEFAULT ''," +
                                    "  UserName     VARCHAR(256) NOT NULL DEFAULT ''," +
                                    "  LastSeenUtc  VARCHAR(32)  NOT NULL DEFAULT ''," +
                                    "  FirstSeenUtc VARCHAR(32)  NOT NULL DEFAULT ''," +
                                    "  LordalinVersion VARCHAR(32) NOT NULL DEFAULT ''" +
                                    ")",
                    _ => "CREATE TABLE IF NOT EXISTS LordalinInstalls (" +
                         "  MachineName  TEXT NOT NULL PRIMARY KEY," +
                         "  UserDomain   TEXT NOT NULL DEFAULT ''," +
                         "  UserName     TEXT NOT NULL DEFAULT ''," +
                         "  LastSeenUtc  TEXT NOT NULL DEFAULT ''," +
                         "  FirstSeenUtc TEXT NOT NULL DEFAULT ''," +
                         "  LordalinVersion TEXT NOT NULL DEFAULT ''" +
                         ")",
                };
                // All four forms check for the table's existence, so no catch is needed for a
                // rerun.
                MExec(conn, tr, sql);
                SetSchemaVersion(conn, tr, 15);
                tr.Commit();
                version = 15;
            }
            // This last block is keyed to CurrentSchemaVersion rather than a fixed number. It runs
            // for any stored version from 15 up to one below that constant, and stamps the
            // database with the constant directly.
            if (version < CurrentSchemaVersion)
            {
                using var tr = conn.BeginTransaction();
                // Add second-approver column to AcceptedRisks.
                string addCol = _liveDbType switch
                {
                    "SqlServer" => "IF COL_LENGTH('AcceptedRisks','OtpApprover') IS NULL ALTER TABLE AcceptedRisks ADD OtpApprover NVARCHAR(256) NOT NULL DEFAULT ''",
                    "MySQL" => "ALTER TABLE AcceptedRisks ADD COLUMN OtpApprover VARCHAR(256) NOT NULL DEFAULT ''",
                    "PostgreSQL" => "ALTER TABLE AcceptedRisks ADD COLUMN IF NOT EXISTS OtpApprover VARCHAR(256) NOT NULL DEFAULT ''",
                    _ => "ALTER TABLE AcceptedRisks ADD COLUMN OtpApprover TEXT NOT NULL DEFAULT ''",
                };
                // OtpApprover defaults to an empty string, so existing AcceptedRisks rows get ''
                // instead of NULL. As in step 8, any exception is ignored and the version is still
                // written.
                try { MExec(conn, tr, addCol); } catch { /* column may already exist – safe to ignore */ }
                SetSchemaVersion(conn, tr, CurrentSchemaVersion);
                tr.Commit();
                version = CurrentSchemaVersion;
            }
        }

        // ── Installation registry ───────────────────────────────────────

        public static void RegisterInstallation(string lordalinVersion)
        {
            // Before initialization there is no live connection to open, so registration is
            // silently skipped.
            if (!_initialized) return;
            try
            {
                string machine = System.Environment.MachineName;
                string domain = System.Environment.UserDomainName;
                string user = System.Environment.UserName;
                // The fixed-width "yyyy-MM-dd HH:mm:ss" format plus " UTC" is 23 characters, which
                // fits the 32-character columns. Because every value has the same width, text
                // ordering matches time ordering, and ListInstallations depends on that for its
                // ORDER BY.
                string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                using var conn = OpenLiveConnection();
                var dbType = _liveDbType;
                // In each dialect a new machine gets @ts in both LastSeenUtc and FirstSeenUtc. An
                // existing machine has its domain, user, last-seen time and version refreshed,
                // while FirstSeenUtc keeps the value from its first registration. The MySQL form
                // keys on the MachineName primary key; PostgreSQL and SQLite name it in ON
                // CONFLICT.
                string upsertSql = dbType switch
                {
                    "SqlServer" =>
                        "MERGE LordalinInstalls AS t USING (SELECT @m AS MachineName) AS s " +
                        "ON t.MachineName = s.MachineName " +
                        "WHEN MATCHED THEN UPDATE SET UserDomain=@ud, UserName=@un, LastSeenUtc=@ts, LordalinVersion=@ver " +
                        "WHEN NOT MATCHED THEN INSERT (MachineName, UserDomain, UserName, LastSeenUtc, FirstSeenUtc, LordalinVersion) " +
                        "VALUES (@m, @ud, @un, @ts, @ts, @ver);",
                    "MySQL" =>
                        "INSERT INTO LordalinInstalls (MachineName, UserDomain, UserName, LastSeenUtc, FirstSeenUtc, LordalinVersion) " +
                        "VALUES (@m, @ud, @un, @ts, @ts, @ver) " +
                        "ON DUPLICATE KEY UPDATE UserDomain=VALUES(UserDomain), UserName=VALUES(UserName), " +
                        "LastSeenUtc=VALUES(LastSeenUtc), LordalinVersion=VALUES(LordalinVersion)",
                    "PostgreSQL" =>
                        "INSERT INTO LordalinInstalls (MachineName, UserDomain, UserName, LastSeenUtc, FirstSeenUtc, LordalinVersion) " +
                        "VALUES (@m, @ud, @un, @ts, @ts, @ver) " +
                        "ON CONFLICT (MachineName) DO UPDATE SET UserDomain=EXCLUDED.UserDomain, UserName=EXCLUDED.UserName, " +
                        "LastSeenUtc=EXCLUDED.LastSeenUtc, LordalinVersion=EXCLUDED.LordalinVersion",
                    _ => // SQLite
                        "INSERT INTO LordalinInstalls (MachineName, UserDomain, UserName, LastSeenUtc, FirstSeenUtc, LordalinVersion) " +
                        "VALUES (@m, @ud, @un, @ts, @ts, @ver) " +
                        "ON CONFLICT (MachineName) DO UPDATE SET UserDomain=excluded.UserDomain, UserName=excluded.UserName, " +
                        "LastSeenUtc=excluded.LastSeenUtc, LordalinVersion=excluded.LordalinVersion",
                };
                using var cmd = conn.CreateCommand();
                cmd.CommandText = upsertSql;
                // @ts appears twice in the insert part of each statement, but it is bound only
                // once because the parameters are matched by name.
                AddParamP(cmd, "@m", machine);
                AddParamP(cmd, "@ud", domain);
                AddParamP(cmd, "@un", user);
                AddParamP(cmd, "@ts", now);
                // A null version is stored as an empty string, which matches the column's NOT NULL
                // DEFAULT ''.
                AddParamP(cmd, "@ver", lordalinVersion ?? "");
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Registration is best effort. Any failure, including a missing LordalinInstalls
                // table, is logged only at verbose level and never reaches the caller.
                AppLogger.Verbose($"RegisterInstallation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns rows with the most recent LastSeenUtc first. The result is an empty list when
        /// the service is not initialized or the query fails before any row is read.
        /// </summary>
        public static List<LordalinInstall> ListInstallations()
        {
            var results = new List<LordalinInstall>();
            // The list is created before this check, so callers always get a non-null list, even
            // without a connection.
            if (!_initialized) return results;
            try
            {
                using var conn = OpenLiveConnection();
                using var cmd = conn.CreateCommand();
                // The ORDER BY sorts text. It is chronological only because RegisterInstallation
                // writes the same fixed-width timestamp format every time.
                cmd.CommandText = "SELECT MachineName, UserDomain, UserName, LastSeenUtc, FirstSeenUtc, LordalinVersion FROM LordalinInstalls ORDER BY LastSeenUtc DESC";
                using var r = cmd.ExecuteReader();
                // Null columns become empty strings, so every LordalinInstall field is non-null.
                while (r.Read())
                    results.Add(new LordalinInstall(
                        r.IsDBNull(0) ? "" : r.GetString(0),
                        r.IsDBNull(1) ? "" : r.GetString(1),
                        r.IsDBNull(2) ? "" : r.GetString(2),
                        r.IsDBNull(3) ? "" : r.GetString(3),
                        r.IsDBNull(4) ? "" : r.GetString(4),
                        r.IsDBNull(5) ? "" : r.GetString(5)
                    ));
            }
            catch (Exception ex)
            {
                // If reading fails partway through, the rows added before the failure are still
                // returned, with no sign of the error beyond this verbose log.
                AppLogger.Verbose($"ListInstallations failed: {ex.Message}");
            }
            return results;
        }

        /// <summary>
        /// Binds a named parameter through the provider-neutral CreateParameter, so it works with
        /// any DbCommand.
        /// </summary>
        private static void AddParamP(DbCommand cmd, string name, object? value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            // A null value becomes DBNull.Value, the marker ADO.NET providers use for SQL NULL.
            p.Value = value ?? System.DBNull.Value;
            cmd.Parameters.Add(p);
        }

    }
}
