using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace Lordalin.Services;

public static partial class AuditService
{
    private static void MigrateBatchInsert(DbConnection conn, string insertSql, int colCount,
        List<object?[]> rows, HashSet<int>? binaryColumns = null)
    {
        using var tx = conn.BeginTransaction();
        bool firstRowLogged = false;
        foreach (var row in rows)
        {
            if (!firstRowLogged)
            {
                // Logs the runtime type of each value in the first row only, so one batch of
                // 10,000 rows writes one type line rather than 10,000.
                var cols = string.Join(", ", Enumerable.Range(0, colCount).Select(i => $"@p{i}={row[i]?.GetType().Name ?? "null"}"));
                AppLogger.Verbose($"MigrateBatch first row types: {cols}");
                firstRowLogged = true;
            }
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = insertSql;
            for (int i = 0; i < colCount; i++)
            {
                var v = row[i];
                var p = cmd.CreateParameter();
                p.ParameterName = $"@p{i}";
                // A null value becomes DBNull.Value, because a parameter whose Value is null is
                // not sent as SQL NULL.
                p.Value = v ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Include the failing row's column types + values so the
                // log immediately tells us what payload broke the INSERT
                // (column count mismatch, type mismatch, etc).
                var summary = string.Join(", ", Enumerable.Range(0, colCount).Select(i =>
                {
                    var v = row[i];
                    var t = v?.GetType().Name ?? "NULL";
                    // Byte arrays are logged by length alone and other values are cut to their
                    // first 40 characters. A 100-character string logs its first 40; a
                    // 12-character string logs whole.
                    var preview = v is byte[] bs ? $"[{bs.Length}bytes]" : v?.GetType() == typeof(DBNull) ? "DBNull" : v?.ToString()?[..Math.Min(v.ToString()!.Length, 40)] ?? "NULL";
                    var tag = binaryColumns?.Contains(i) == true ? ",BIN" : "";
                    return $"@p{i}({t}{tag})={preview}";
                }));
                AppLogger.Error($"MigrateBatch ROW FAILED ({ex.GetType().Name}: {ex.Message}): {summary}", null);
                AppLogger.Error($"  SQL: {insertSql}", null);
                // Rethrows after logging, so the using disposes the uncommitted transaction and no
                // row of this batch is kept.
                throw;
            }
        }
        // Reached only when every row inserted; an empty list commits an empty transaction.
        tx.Commit();
    }

    // Connect with the user-provided credentials and run a trivial SELECT.
    // Used by the migration wizard's "Test Connection" button. The database
    // is created first if it's missing so the test mirrors what the actual
    // migration would do — otherwise users see failures they'd never hit
    // during the real migration step.
    public static string TestExternalConnection(string dbType, string connStr)
    {
        try
        {
            // If this throws, its message is returned like any other failure, so a database that
            // cannot be created reads as a failed test.
            EnsureExternalDbExists(dbType, connStr);
            using var conn = CreateExternalDbConnection(dbType, connStr);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1";
            cmd.ExecuteScalar();
            // Callers treat any non-empty return as the error text to show.
            return ""; // empty string = success
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    // Injects a startup-only "fail fast" timeout into a connection string so
    // the connection open rejects unreachable hosts after ~5s instead of
    // Npgsql/SqlClient/MySqlConnector's default 15-30. We don't disturb the
    // default for queries, so long-running INSERTs/exports stay fine — only
    // the open step is bounded.
    public static string AddStartupTimeout(string dbType, string connStr)
    {
        // Null or empty input comes back unchanged rather than becoming a string holding only the
        // timeout.
        if (string.IsNullOrEmpty(connStr)) return connStr;
        // Adds a separator only when the string does not already end in one. "Server=x" becomes
        // "Server=x;Connect Timeout=5;", while "Server=x;" gets no second semicolon.
        string sep = connStr.TrimEnd().EndsWith(";", StringComparison.Ordinal) ? "" : ";";
        // Each driver spells the key differently, and an unknown type returns the string
        // untouched. A timeout already in the string is not removed, so the appended key sits
        // after it.
        return dbType switch
        {
            "SqlServer"  => connStr + sep + "Connect Timeout=5;",
            "MySQL"      => connStr + sep + "ConnectionTimeout=5;",
            "PostgreSQL" => connStr + sep + "Timeout=5;",
            _            => connStr,
        };
    }

    /// <summary>
    /// Only the three type names matched here are valid, matched by exact case; any other name
    /// throws, so callers must pass the same spelling AddStartupTimeout uses.
    /// </summary>
    private static DbConnection CreateExternalDbConnection(string dbType, string connStr) => dbType switch
    {
        "SqlServer"  => new SqlConnection(connStr),
        "MySQL"      => new MySqlConnection(connStr),
        "PostgreSQL" => new NpgsqlConnection(connStr),
        _            => throw new NotSupportedException("Unknown DB type: " + dbType),
    };

    // Create the archive table if needed, then insert all entries in a
    // single transaction.
    private static void ExportToExternalDb(List<AuditEntry> entries, string dbType, string connStr)
    {
        using var conn = CreateExternalDbConnection(dbType, connStr);
        conn.Open();
        using (var createCmd = conn.CreateCommand())
        {
            // The DDL creates the table only when it is missing, so repeated exports append to the
            // existing table. Since Id is the primary key, exporting an entry whose Id is already
            // archived fails the insert and rolls back the whole batch.
            createCmd.CommandText = GetArchiveCreateTableSql(dbType);
            createCmd.ExecuteNonQuery();
        }
        // The table is created before the transaction starts, so a failed insert still leaves the
        // empty table in place.
        var tx = conn.BeginTransaction();
        try
        {
            foreach (var entry in entries)
            {
                using var insCmd = conn.CreateCommand();
                insCmd.Transaction = tx;
                insCmd.CommandText = "INSERT INTO AuditLog (Id, Timestamp, Actor, Machine, Action, Target, Details, Success) VALUES (@id, @ts, @actor, @machine, @action, @target, @details, @success)";
                AddDbParam(insCmd, "@id", entry.Id);
                AddDbParam(insCmd, "@ts", entry.Timestamp);
                AddDbParam(insCmd, "@actor", entry.Actor);
                AddDbParam(insCmd, "@machine", entry.Machine);
                AddDbParam(insCmd, "@action", entry.Action);
                AddDbParam(insCmd, "@target", entry.Target);
                AddDbParam(insCmd, "@details", entry.Details);
                AddDbParam(insCmd, "@success", entry.Success);
                insCmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back, so an exception from any insert
            // leaves none of this batch archived.
            tx.Dispose();
        }
    }

    /// <summary>
    /// All three dialects store Timestamp as text up to 32 characters and keep the same column set
    /// as the INSERT in ExportToExternalDb; change both together.
    /// </summary>
    private static string GetArchiveCreateTableSql(string dbType) => dbType switch
    {
        "SqlServer" => @"IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'AuditLog')
BEGIN
    CREATE TABLE AuditLog (
        Id        BIGINT        NOT NULL PRIMARY KEY,
        Timestamp NVARCHAR(32)  NOT NULL,
        Actor     NVARCHAR(256) NOT NULL,
        Machine   NVARCHAR(256) NOT NULL,
        Action    NVARCHAR(128) NOT NULL,
        Target    NVARCHAR(512) NOT NULL,
        Details   NVARCHAR(MAX) NOT NULL,
        Success   BIT           NOT NULL
    );
    CREATE INDEX IX_AuditLog_Ts ON AuditLog(Timestamp DESC);
END",
        "MySQL" => @"CREATE TABLE IF NOT EXISTS AuditLog (
    Id        BIGINT       NOT NULL PRIMARY KEY,
    Timestamp VARCHAR(32)  NOT NULL,
    Actor     VARCHAR(256) NOT NULL,
    Machine   VARCHAR(256) NOT NULL,
    Action    VARCHAR(128) NOT NULL,
    Target    VARCHAR(512) NOT NULL,
    Details   LONGTEXT     NOT NULL,
    Success   TINYINT(1)   NOT NULL,
    INDEX IX_AuditLog_Ts (Timestamp DESC)
)",
        "PostgreSQL" => @"CREATE TABLE IF NOT EXISTS AuditLog (
    Id        BIGINT       NOT NULL PRIMARY KEY,
    Timestamp VARCHAR(32)  NOT NULL,
    Actor     VARCHAR(256) NOT NULL,
    Machine   VARCHAR(256) NOT NULL,
    Action    VARCHAR(128) NOT NULL,
    Target    VARCHAR(512) NOT NULL,
    Details   TEXT         NOT NULL,
    Success   BOOLEAN      NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_AuditLog_Ts ON AuditLog(Timestamp DESC);",
        _ => throw new NotSupportedException("Unknown archive DB type: " + dbType),
    };

    // Adapt a SQLite-emitted CREATE TABLE DDL statement to the target dialect.
    // Switches on the target type to apply the right AUTOINCREMENT / IDENTITY /
    // SERIAL syntax and reserved-name quoting for the engine we're importing into.
    private static string AdaptCreateTableForTarget(string sqliteDdl, string targetDbType)
    {
        // The rewrites run in order, and the ones that come later depend on the earlier ones. For
        // example, TEXT PRIMARY KEY must be narrowed before the general TEXT rule turns every TEXT
        // into an unbounded type.
        string sql = sqliteDdl;
        // COLLATE NOCASE is a SQLite-only column modifier.
        sql = Regex.Replace(sql, @"\s+COLLATE\s+NOCASE", "", RegexOptions.IgnoreCase);
        // Strip any "IF NOT EXISTS" stored in the source DDL, and drop any
        // CREATE INDEX statements appended after the table definition.
        sql = Regex.Replace(sql, @"CREATE\s+TABLE\s+IF\s+NOT\s+EXISTS\s+(\w+)", "CREATE TABLE $1", RegexOptions.IgnoreCase);
        // With Singleline, .* runs to the end of the input, so everything after the first ";CREATE
        // INDEX" is dropped, including any later non-index statements.
        sql = Regex.Replace(sql, @";\s*CREATE\s+INDEX.*$", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        if (targetDbType == "SqlServer")
        {
            sql = Regex.Replace(sql, @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY\s+AUTOINCREMENT", "$1 BIGINT IDENTITY(1,1) PRIMARY KEY", RegexOptions.IgnoreCase);
            // The lookahead leaves INTEGER PRIMARY KEY AUTOINCREMENT to the rule above, so a
            // column is never rewritten twice.
            sql = Regex.Replace(sql, @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY(?!\s+AUTO)", "$1 BIGINT IDENTITY(1,1) PRIMARY KEY", RegexOptions.IgnoreCase);
            // SQL Server cannot index NVARCHAR(MAX), so a text primary key becomes NVARCHAR(450),
            // which fits the index key size (450 × 2 bytes = 900).
            sql = Regex.Replace(sql, @"\bTEXT\s+(NOT\s+NULL\s+)?PRIMARY\s+KEY", "NVARCHAR(450) $1PRIMARY KEY", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bTEXT\b", "NVARCHAR(MAX)", RegexOptions.IgnoreCase);
            var m = Regex.Match(sql, @"PRIMARY\s+KEY\s*\(([^)]+)\)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                // Columns named in a table-level PRIMARY KEY (...) get the same narrowing.
                // Brackets, quotes and backticks around their names are trimmed first.
                foreach (var col in m.Groups[1].Value.Split(',').Select(c => c.Trim().Trim('[', ']', '"', '`')).ToList())
                    sql = Regex.Replace(sql, @"(\b" + Regex.Escape(col) + @"\b\s+)NVARCHAR\(MAX\)", "$1NVARCHAR(450)", RegexOptions.IgnoreCase);
            }
            // This runs after the identity rewrites, so only INTEGER columns that are not primary
            // keys remain at this point.
            sql = Regex.Replace(sql, @"\bINTEGER\b", "BIGINT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bREAL\b", "FLOAT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bBLOB\b", "VARBINARY(MAX)", RegexOptions.IgnoreCase);
            // SqlServer reserved words: Key/Value. Quote with brackets.
            sql = sql.Replace(" Key ", " [Key] ").Replace(" Value ", " [Value] ")
                     .Replace("(Key ", "([Key] ").Replace(",Key)", ",[Key])").Replace("(Key,", "([Key],").Replace(" Key)", " [Key])");
        }
        else if (targetDbType == "MySQL")
        {
            sql = Regex.Replace(sql, @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY\s+AUTOINCREMENT", "$1 BIGINT AUTO_INCREMENT PRIMARY KEY", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY(?!\s+AUTO)", "$1 BIGINT AUTO_INCREMENT PRIMARY KEY", RegexOptions.IgnoreCase);
            // MySQL cannot index LONGTEXT without a prefix length, so a text primary key becomes
            // VARCHAR(255).
            sql = Regex.Replace(sql, @"\bTEXT\s+(NOT\s+NULL\s+)?PRIMARY\s+KEY", "VARCHAR(255) $1PRIMARY KEY", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bTEXT\b", "LONGTEXT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bBLOB\b", "LONGBLOB", RegexOptions.IgnoreCase);
            // MySQL only allows DEFAULT on certain types. Strip defaults
            // attached to TEXT/BLOB/JSON so the column builds.
            sql = Regex.Replace(sql, @"\b(LONGTEXT|MEDIUMTEXT|TINYTEXT|TEXT|LONGBLOB|MEDIUMBLOB|TINYBLOB|BLOB|JSON|GEOMETRY)\b(\s+NOT\s+NULL)?\s+DEFAULT\s+(?:'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|\d+(?:\.\d+)?|NULL|TRUE|FALSE)", "$1$2", RegexOptions.IgnoreCase);
            var m = Regex.Match(sql, @"PRIMARY\s+KEY\s*\(([^)]+)\)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                foreach (var col in m.Groups[1].Value.Split(',').Select(c => c.Trim().Trim('[', ']', '"', '`')))
                    sql = Regex.Replace(sql, @"(\b" + Regex.Escape(col) + @"\b\s+)LONGTEXT", "$1VARCHAR(255)", RegexOptions.IgnoreCase);
            }
            sql = sql.Replace(" Key ", " `Key` ").Replace(" Value ", " `Value` ")
                     .Replace("(Key ", "(`Key` ").Replace(",Key)", ",`Key`)").Replace("(Key,", "(`Key`,").Replace(" Key)", " `Key`)");
        }
        else if (targetDbType == "PostgreSQL")
        {
            // TEXT and REAL are left as they are here, because PostgreSQL accepts them directly;
            // BLOB becomes BYTEA.
            sql = Regex.Replace(sql, @"\bBLOB\b", "BYTEA", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY\s+AUTOINCREMENT", "$1 BIGSERIAL PRIMARY KEY", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\w+)\s+INTEGER\s+PRIMARY\s+KEY(?!\s+AUTO)", "$1 BIGSERIAL PRIMARY KEY", RegexOptions.IgnoreCase);
            // Quote Key and Value with double quotes. Postgres identifiers
            // are case-folded to lowercase unless quoted, so this also makes
            // the column name match the source's exact case.
            sql = sql.Replace(" Key ", " \"Key\" ").Replace(" Value ", " \"Value\" ")
                     .Replace("(Key ", "(\"Key\" ").Replace(",Key)", ",\"Key\")").Replace("(Key,", "(\"Key\",").Replace(" Key)", " \"Key\")");
        }

        return sql;
    }

    // Drops every view and table in the target external DB before the data
    // copy, so stale rows don't survive the migration: views first (so DROP
    // TABLE doesn't get blocked by dependencies), then tables (FK
    // constraints disabled or removed first where the engine supports it).
    private static string WipeExternalDb(string targetDbType, string targetConnStr)
    {
        // This empties the whole target database, not only the tables being migrated. An empty
        // return means success; otherwise the return holds the error or residue text.
        AppLogger.Info($"Migration: hard-wiping target {targetDbType} database before copy");
        string sql;
        try
        {
            using var conn = CreateExternalDbConnection(targetDbType, targetConnStr);
            conn.Open();

            // Disable FK checks where the engine supports it so DROP TABLE
            // doesn't complain about cross-references and CASCADE isn't
            // needed for every drop.
            try
            {
                // MySQL's FK switch applies to this session only, so every drop below must run on
                // this same connection.
                if (targetDbType == "MySQL")
                {
                    using var c = conn.CreateCommand(); c.CommandText = "SET FOREIGN_KEY_CHECKS=0"; c.ExecuteNonQuery();
                }
                else if (targetDbType == "SqlServer")
                {
                    using var c = conn.CreateCommand();
                    // SQL Server has no session-wide way to turn off FK checks, so every foreign
                    // key is dropped outright. The statements are collected first, because a
                    // reader must be closed before the same connection runs other commands.
                    c.CommandText = "SELECT 'ALTER TABLE ' + QUOTENAME(s.name) + '.' + QUOTENAME(t.name) + ' DROP CONSTRAINT ' + QUOTENAME(f.name) " +
                                    "FROM sys.foreign_keys f JOIN sys.tables t ON t.object_id = f.parent_object_id " +
                                    "JOIN sys.schemas s ON s.schema_id = t.schema_id";
                    var dropFks = new List<string>();
                    using (var r = c.ExecuteReader()) while (r.Read()) dropFks.Add(r.GetString(0));
                    foreach (var sql2 in dropFks)
                    {
                        try { using var dc = conn.CreateCommand(); dc.CommandText = sql2; dc.ExecuteNonQuery(); }
                        catch (Exception ex) { AppLogger.Verbose($"WipeExternalDb: drop FK failed — {ex.Message}"); }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Verbose($"WipeExternalDb: pre-drop FK setup failed — {ex.Message}"); }

            // Drop views first — DROP TABLE can fail on a table whose
            // dependent views still exist. Running it on every engine keeps
            // the wipe consistent.
            try
            {
                var views = new List<string>();
                using (var c = conn.CreateCommand())
                {
                    sql = targetDbType switch
                    {
                        "SqlServer"  => "SELECT 'DROP VIEW ' + QUOTENAME(TABLE_SCHEMA) + '.' + QUOTENAME(TABLE_NAME) FROM INFORMATION_SCHEMA.VIEWS",
                        "MySQL"      => "SELECT CONCAT('DROP VIEW IF EXISTS `', REPLACE(TABLE_NAME, '`', '``'), '`') FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_SCHEMA=DATABASE()",
                        "PostgreSQL" => "SELECT 'DROP VIEW IF EXISTS ' || quote_ident(viewname) || ' CASCADE' FROM pg_views WHERE schemaname='public'",
                        _            => "SELECT 'DROP VIEW IF EXISTS ' || name FROM sqlite_master WHERE type='view'",
                    };
                    c.CommandText = sql;
                    using var r = c.ExecuteReader();
                    while (r.Read()) views.Add(r.GetString(0));
                }
                foreach (var v in views)
                {
                    try { using var dc = conn.CreateCommand(); dc.CommandText = v; dc.ExecuteNonQuery(); }
                    catch (Exception ex) { AppLogger.Verbose($"WipeExternalDb: drop view failed — {ex.Message}"); }
                }
            }
            catch (Exception ex) { AppLogger.Verbose($"WipeExternalDb: list views failed — {ex.Message}"); }

            // List the tables that exist on the target side and repeat the
            // wipe (up to 5 passes) until the list is empty; a single pass
            // may miss tables whose drop was blocked by a dependency.
            sql = targetDbType switch
            {
                "SqlServer"  => "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'",
                "MySQL"      => "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=DATABASE()",
                "PostgreSQL" => "SELECT tablename FROM pg_tables WHERE schemaname='public'",
                _            => "SELECT name FROM sqlite_master WHERE type='table'",
            };
            int lastCount = -1;
            var lastLeftTables = new List<string>();
            // Each pass lists the tables again and drops them. The loop stops when nothing is
            // left, when a pass leaves the count unchanged, or after 5 passes. For example, counts
            // of 8, then 3, then 3 stop as stuck on the third pass.
            for (int pass = 1; pass <= 5; pass++)
            {
                var tables = new List<string>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) tables.Add(r.GetString(0));
                }
                // This keeps the last list fetched, so the residue message names the tables that
                // were seen before the final drop attempts.
                lastLeftTables = tables;
                if (tables.Count == 0)
                {
                    // Uses pass - 1 because this list was taken before any drops in the current
                    // pass.
                    AppLogger.Info($"WipeExternalDb: target is empty after pass {pass - 1}");
                    break;
                }
                AppLogger.Info($"WipeExternalDb: pass {pass} — {tables.Count} table(s) to drop: {string.Join(", ", tables.Take(10))}{(tables.Count > 10 ? "…" : "")}");
                if (lastCount == tables.Count && pass > 1)
                {
                    AppLogger.Error($"WipeExternalDb: stuck with {tables.Count} table(s) remaining after {pass - 1} pass(es)", null);
                    break;
                }
                lastCount = tables.Count;
                foreach (var t in tables)
                {
                    try
                    {
                        using var cmd = conn.CreateCommand();
                        // Only PostgreSQL gets CASCADE. On the other engines a dependency blocks
                        // the drop and is retried on the next pass.
                        cmd.CommandText = targetDbType == "PostgreSQL"
                            ? "DROP TABLE IF EXISTS " + QuoteIdent(t, targetDbType) + " CASCADE"
                            : "DROP TABLE IF EXISTS " + QuoteIdent(t, targetDbType);
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex) { AppLogger.Verbose($"WipeExternalDb: drop {t} failed pass {pass}: {ex.Message}"); }
                }
            }

            // PostgreSQL-specific: sequences left behind in the public
            // schema can collide with the ones recreated for new
            // BIGSERIAL columns. Drop all remaining sequences so the
            // tables can be recreated cleanly.
            if (targetDbType == "PostgreSQL")
            {
                try
                {
                    var seqs = new List<string>();
                    using (var c = conn.CreateCommand())
                    {
                        // Sequences owned by SERIAL columns have already gone with their tables;
                        // this removes any standalone ones left in public.
                        c.CommandText = "SELECT 'DROP SEQUENCE IF EXISTS ' || quote_ident(sequencename) || ' CASCADE' FROM pg_sequences WHERE schemaname='public'";
                        using var r = c.ExecuteReader();
                        while (r.Read()) seqs.Add(r.GetString(0));
                    }
                    foreach (var s in seqs)
                    {
                        try { using var dc = conn.CreateCommand(); dc.CommandText = s; dc.ExecuteNonQuery(); }
                        catch (Exception ex) { AppLogger.Verbose($"WipeExternalDb: drop sequence failed — {ex.Message}"); }
                    }
                }
                catch (Exception ex) { AppLogger.Verbose($"WipeExternalDb: list sequences failed — {ex.Message}"); }
            }

            // Re-enable FK checks if we disabled them at the beginning.
            if (targetDbType == "MySQL")
            {
                // Errors are ignored because the setting is per session and ends when the
                // connection closes anyway.
                try { using var c = conn.CreateCommand(); c.CommandText = "SET FOREIGN_KEY_CHECKS=1"; c.ExecuteNonQuery(); } catch { }
            }
            // Final check: count any remaining tables. If non-zero, the
            // wipe didn't fully clear — report the residue so the user
            // sees it instead of only discovering it at migration time.
            int remaining = 0;
            // This counts with the same query the loop used. For MySQL that query also lists views
            // that failed to drop, so they are counted too.
            using (var c = conn.CreateCommand()) { c.CommandText = sql; using var r = c.ExecuteReader(); while (r.Read()) remaining++; }
            if (remaining > 0)
            {
                // List up to the first 10 lingering table names so the
                // user knows which tables to intervene on.
                var sample = string.Join(", ", lastLeftTables.Take(10));
                if (lastLeftTables.Count > 10) sample += "…";
                // The count comes from this final query, but the sample names come from the last
                // pass, so the two can differ.
                return $"{remaining} table(s) could not be dropped: {sample}";
            }
            AppLogger.Info($"WipeExternalDb: target {targetDbType} database is now empty");
            return "";
        }
        catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }
}
