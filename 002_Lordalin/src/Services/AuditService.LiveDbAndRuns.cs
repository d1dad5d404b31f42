/*
 * Reads and resets the CA certificate sync tables (CaCertSync, CaSyncState), builds per-back-end
 * DDL for AuditLog and SchemaVersion, and stores GPO setting runs, statistics comparison runs and
 * a GPO scan cache in the live database. Each public method opens its own connection through
 * OpenLiveConnection and reads the shared static fields _initialized, _liveDbType and _dbPath.
 * Almost every method catches its own exceptions and returns zeros, empty lists, -1 or partial
 * results instead of throwing. Multi-row writers use one transaction, so a failure partway leaves
 * nothing committed. The run-history writers insert a run row, read its id with
 * last_insert_rowid(), insert child rows under that id, then prune old runs, while the readers
 * fetch runs newest first by RunId.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace Lordalin.Services;

/// <summary>
/// Audit and history storage in the shared live DB.
/// All methods are fail-safe: any IO/SQL error is swallowed so the audit layer
/// can never crash the calling WinForms control.
/// </summary>
public static partial class AuditService
{
    // ── CA Sync reset / purge ────────────────────────────────────────────────

    /// <summary>Returns live DB row counts and per-CA breakdown.</summary>
    public static (long Total, long Active, long Deleted, Dictionary<string, long> ByCa) GetCaSyncRowCounts()
    {
        // Keys compare case-insensitively, so a caller can look up a CA's count with any casing of
        // its name.
        var byCa = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long total = 0, active = 0, deleted = 0;
        try {
            EnsureInitialized();
            // An uninitialized store yields all-zero counts and an empty dictionary rather than an
            // exception.
            if (!_initialized) return (0, 0, 0, byCa);
            using var conn = OpenLiveConnection();
            using (var cmd = conn.CreateCommand()) {
                cmd.CommandText = "SELECT COUNT(*) FROM CaCertSync";
                // A null scalar becomes 0, so an unexpected null result still gives a count.
                total = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
            using (var cmd = conn.CreateCommand()) {
                // PostgreSQL stores ExistsOnCa as BOOLEAN and needs TRUE, while the other
                // back-ends compare the flag with the integer 1.
                cmd.CommandText = _liveDbType == "PostgreSQL"
                    ? "SELECT COUNT(*) FROM CaCertSync WHERE ExistsOnCa = TRUE"
                    : "SELECT COUNT(*) FROM CaCertSync WHERE ExistsOnCa = 1";
                active = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
            // Derived rather than queried: with 120 rows in total and 100 still on the CA, deleted
            // is 20. Any row whose ExistsOnCa is not true, including NULL, falls into deleted.
            deleted = total - active;
            using (var cmd = conn.CreateCommand()) {
                cmd.CommandText = "SELECT SourceCa, COUNT(*) FROM CaCertSync GROUP BY SourceCa";
                using var r = cmd.ExecuteReader();
                // Each grouped row sets one entry, and a later key that differs only in case
                // overwrites the earlier one.
                while (r.Read())
                    byCa[r.GetString(0)] = r.GetInt64(1);
            }
        } catch (Exception ex) { AppLogger.Verbose($"GetCaSyncRowCounts failed: {ex.Message}"); }
        // If a query throws, the values gathered before it are still returned. For example, when
        // the per-CA query fails, total, active and deleted are kept and byCa is empty.
        return (total, active, deleted, byCa);
    }

    /// <summary>Returns per-CA sync state + overall progress from the live DB.
    /// Swallows errors.</summary>
    public static CaSyncProgress GetCaSyncProgress()
    {
        // Gets one row per CA found in CaSyncState, plus one row per CA that has certificate rows
        // but no state row.
        var rows = new List<CaSyncProgressRow>();
        long dbTotal = 0, caTotal = 0;
        try {
            EnsureInitialized();
            // An uninitialized store returns an empty list with 0% progress and zero totals.
            if (!_initialized) return new CaSyncProgress(rows, 0, 0, 0);
            using var conn = OpenLiveConnection();

            // Per-CA row counts in CaCertSync
            var dbRows = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand()) {
                cmd.CommandText = "SELECT SourceCa, COUNT(*) FROM CaCertSync GROUP BY SourceCa";
                // Gathers row counts per CA first, so the state loop below can pair each CA with
                // its count and remove it from this dictionary.
                using var r = cmd.ExecuteReader();
                while (r.Read()) dbRows[r.GetString(0)] = Convert.ToInt64(r.GetValue(1));
            }

            // Per-CA sync state
            using (var cmd = conn.CreateCommand()) {
                // Columns are read by ordinal below, so the order in this SELECT must match the
                // reader indexes 0 to 6.
                cmd.CommandText = "SELECT SourceCa, CaMaxRequestId, HighWaterMark, Phase, LastRunUtc, LastError, CaActualRows FROM CaSyncState";
                using var r = cmd.ExecuteReader();
                while (r.Read()) {
                    string ca      = r.GetString(0);
                    // Each NULL column becomes 0 or an empty string, so a partly written state row
                    // still produces a progress row.
                    long maxReqId  = r.IsDBNull(1) ? 0L : Convert.ToInt64(r.GetValue(1));
                    long highWater = r.IsDBNull(2) ? 0L : Convert.ToInt64(r.GetValue(2));
                    string phase   = r.IsDBNull(3) ? "" : r.GetString(3);
                    string runUtc  = r.IsDBNull(4) ? "" : r.GetString(4);
                    string lastErr = r.IsDBNull(5) ? "" : r.GetString(5);
                    long caActual  = r.IsDBNull(6) ? 0L : Convert.ToInt64(r.GetValue(6));
                    // A CA with state but no certificate rows leaves dbCount at its default of 0.
                    dbRows.TryGetValue(ca, out long dbCount);
                    // The argument order here is maxReqId, highWater, matching the record's
                    // CaMaxRequestId, HighWaterMark parameter order (AuditService.Records.cs).
                    rows.Add(new CaSyncProgressRow(ca, dbCount, maxReqId, highWater, phase, runUtc, lastErr, caActual));
                    // The denominator below takes caActual when it is positive and otherwise
                    // HighWaterMark. A CA with CaActualRows 500 and HighWaterMark 800 adds 500,
                    // and one with CaActualRows 0 and HighWaterMark 800 adds 800.
                    dbTotal += dbCount;
                    // Prefer CA count for denominator; fall back to HighWaterMark
                    caTotal += caActual > 0 ? caActual : highWater;
                    // Removing the CA here leaves only the CAs that have rows but no state, which
                    // the next loop handles.
                    dbRows.Remove(ca);
                }
            }

            // CAs present in CaCertSync but missing CaSyncState — show with Phase=""
            foreach (var (ca, count) in dbRows) {
                // These CAs have no sync state, so every state field is zero or empty. Their
                // counts go into dbTotal but add nothing to caTotal.
                rows.Add(new CaSyncProgressRow(ca, count, 0L, 0L, "", "", "", 0L));
                dbTotal += count;
            }
            // Rows are ordered by CA name, case-insensitively, whatever order the two queries
            // returned.
            rows.Sort((a, b) => string.Compare(a.SourceCa, b.SourceCa, StringComparison.OrdinalIgnoreCase));
        } catch (Exception ex) { AppLogger.Verbose($"GetCaSyncProgress failed: {ex.Message}"); }

        // Progress is rounded to one decimal place. With dbTotal 450 and caTotal 600 it is 75.0,
        // and with caTotal 0 it is 0 to avoid dividing by zero.
        double pct = caTotal > 0 ? Math.Round(100.0 * dbTotal / caTotal, 1) : 0;
        // dbTotal can exceed caTotal, for instance through CAs that have no state row, so the
        // value is capped at 100.
        if (pct > 100) pct = 100;
        // After an exception this still returns the rows and totals gathered so far, with pct
        // computed from them.
        return new CaSyncProgress(rows, pct, dbTotal, caTotal);
    }

    /// <summary>Deletes all rows from CaCertSync and CaSyncState.
    /// Returns the number of purged CaCertSync rows, or -1 on failure.</summary>
    public static long PurgeAllCaSyncData()
    {
        try {
            EnsureInitialized();
            if (!_initialized) return -1;
            using var conn = OpenLiveConnection();
            // The count and both deletes share one transaction. If any statement throws, Commit is
            // never reached and the transaction is disposed uncommitted, so neither table is
            // emptied.
            using var tx   = conn.BeginTransaction();
            long total = 0;
            using (var cmd = conn.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT COUNT(*) FROM CaCertSync"; total = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L); }
            using (var cmd = conn.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "DELETE FROM CaCertSync"; cmd.ExecuteNonQuery(); }
            using (var cmd = conn.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "DELETE FROM CaSyncState"; cmd.ExecuteNonQuery(); }
            tx.Commit();
            // The purge is logged only after Commit succeeds, and total is the count taken inside
            // the same transaction.
            Log("CaSyncReset", "Lordalin", $"Purged {total} CaCertSync row(s) and all CaSyncState", true);
            return total;
        } catch (Exception ex) {
            // Logging is wrapped again so a failing Log cannot escape the handler. The -1 result
            // tells a failure apart from a successful purge of 0 rows.
            try { Log("CaSyncReset", "error", $"Purge failed: {ex.Message}", false); } catch { }
            return -1;
        }
    }

    // ── Live DB schema SQL ───────────────────────────────────────────────────

    /// <summary>CREATE TABLE for the live AuditLog. SQLite uses AUTOINCREMENT;
    /// server back-ends use their native equivalent. The schema is otherwise
    /// identical: same column names so SELECT/INSERT work across the
    /// back-ends without conditional SQL.</summary>
    private static string GetLiveCreateTableSql(string dbType) => dbType switch
    {
        "SqlServer" =>
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'AuditLog')\r\n" +
            "BEGIN\r\n" +
            "    CREATE TABLE AuditLog (\r\n" +
            "        Id        BIGINT IDENTITY(1,1) PRIMARY KEY,\r\n" +
            "        Timestamp NVARCHAR(32)  NOT NULL,\r\n" +
            "        Actor     NVARCHAR(256) NOT NULL,\r\n" +
            "        Machine   NVARCHAR(256) NOT NULL,\r\n" +
            "        Action    NVARCHAR(128) NOT NULL,\r\n" +
            "        Target    NVARCHAR(512) NOT NULL,\r\n" +
            "        Details   NVARCHAR(MAX) NOT NULL,\r\n" +
            "        Success   BIT           NOT NULL\r\n" +
            "    )\r\n" +
            "END",

        "MySQL" =>
            "CREATE TABLE IF NOT EXISTS AuditLog (\r\n" +
            "    Id        BIGINT AUTO_INCREMENT PRIMARY KEY,\r\n" +
            "    Timestamp VARCHAR(32)  NOT NULL,\r\n" +
            "    Actor     VARCHAR(256) NOT NULL,\r\n" +
            "    Machine   VARCHAR(256) NOT NULL,\r\n" +
            "    Action    VARCHAR(128) NOT NULL,\r\n" +
            "    Target    VARCHAR(512) NOT NULL,\r\n" +
            "    Details   LONGTEXT     NOT NULL,\r\n" +
            "    Success   TINYINT(1)   NOT NULL,\r\n" +
            "    INDEX IX_AuditLog_Ts (Timestamp DESC)\r\n" +
            ")",

        "PostgreSQL" =>
            "CREATE TABLE IF NOT EXISTS AuditLog (\r\n" +
            "    Id        BIGSERIAL    PRIMARY KEY,\r\n" +
            "    Timestamp VARCHAR(32)  NOT NULL,\r\n" +
            "    Actor     VARCHAR(256) NOT NULL,\r\n" +
            "    Machine   VARCHAR(256) NOT NULL,\r\n" +
            "    Action    VARCHAR(128) NOT NULL,\r\n" +
            "    Target    VARCHAR(512) NOT NULL,\r\n" +
            "    Details   TEXT         NOT NULL,\r\n" +
            "    Success   BOOLEAN      NOT NULL\r\n" +
            ")",

        // SQLite / default
        _ =>
            "CREATE TABLE IF NOT EXISTS AuditLog (\r\n" +
            "    Id        INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
            "    Timestamp TEXT    NOT NULL,\r\n" +
            "    Actor     TEXT    NOT NULL,\r\n" +
            "    Machine   TEXT    NOT NULL,\r\n" +
            "    Action    TEXT    NOT NULL,\r\n" +
            "    Target    TEXT    NOT NULL,\r\n" +
            "    Details   TEXT    NOT NULL,\r\n" +
            "    Success   INTEGER NOT NULL\r\n" +
            ")",
    };

    /// <summary>Index creation; SQLite/Postgres support CREATE INDEX IF NOT EXISTS,
    /// SQL Server uses a guarded IF, MySQL creates the index inside CREATE TABLE.</summary>
    private static string GetLiveCreateIndexSql(string dbType) => dbType switch
    {
        "MySQL"      => "", // index is created inline in the MySQL CREATE TABLE
        "SqlServer"  => "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AuditLog_Ts' AND object_id = OBJECT_ID('AuditLog')) CREATE INDEX IX_AuditLog_Ts ON AuditLog(Timestamp DESC)",
        "PostgreSQL" => "CREATE INDEX IF NOT EXISTS IX_AuditLog_Ts ON AuditLog(Timestamp DESC)",
        _            => "CREATE INDEX IF NOT EXISTS IX_AuditLog_Ts ON AuditLog(Timestamp DESC)",
    };

    // ── Schema versioning ────────────────────────────────────────────────────

    private static int GetSchemaVersion(System.Data.Common.DbConnection conn)
    {
        // Any error, such as the SchemaVersion table not existing yet, counts as version 0.
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Version FROM SchemaVersion";
            var r = cmd.ExecuteScalar();
            // Only the first row's Version is read. A missing row or a NULL value also gives 0.
            return r != null && r != DBNull.Value ? Convert.ToInt32(r) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Must run inside the caller's transaction on conn, because every statement here is bound to
    /// tx.
    /// </summary>
    private static void SetSchemaVersion(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int version)
    {
        // Creates the table if it is absent, so a first-time write works. _liveDbType is assumed
        // non-null at this point.
        MExec(conn, tx, GetCreateSchemaVersionSql(_liveDbType!));
        // Clearing and reinserting keeps exactly one row, which is the single value
        // GetSchemaVersion reads back.
        MExec(conn, tx, "DELETE FROM SchemaVersion");
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO SchemaVersion (Version) VALUES (@v)";
        // Passed as long to match the BIGINT column of the server back-ends.
        AddDbParam(cmd, "@v", (long)version);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// SQL Server has no CREATE TABLE IF NOT EXISTS, so it checks INFORMATION_SCHEMA first. The
    /// other back-ends use the native clause.
    /// </summary>
    private static string GetCreateSchemaVersionSql(string dbType) => dbType switch
    {
        "SqlServer"  => "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'SchemaVersion') CREATE TABLE SchemaVersion (Version BIGINT NOT NULL)",
        "MySQL"      => "CREATE TABLE IF NOT EXISTS SchemaVersion (Version BIGINT NOT NULL)",
        "PostgreSQL" => "CREATE TABLE IF NOT EXISTS SchemaVersion (Version BIGINT NOT NULL)",
        _            => "CREATE TABLE IF NOT EXISTS SchemaVersion (Version INTEGER NOT NULL)",
    };

    /// <summary>Execute SQL via a shared DbConnection and DbTransaction.</summary>
    private static void MExec(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, string sql)
    {
        // Newlines become spaces and the text is cut to at most 300 characters. A 1000-character
        // script logs its first 300 characters, and shorter SQL is logged whole.
        AppLogger.Verbose($"SQL: {sql.Replace('\n', ' ').Replace('\r', ' ').Substring(0, Math.Min(sql.Length, 300))}");
        using var cmd = conn.CreateCommand();
        // Binding tx makes the statement part of the caller's transaction, so it commits or rolls
        // back with the others.
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Convenience for SQLite-only connections.</summary>
    private static void ExecSqlite(SqliteConnection conn, string sql)
    {
        // Runs without a transaction, so each call commits on its own.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void AddDbParam(System.Data.Common.DbCommand cmd, string name, object value)
    {
        // Creating the parameter through the command keeps this helper provider-neutral. The name
        // must already carry the prefix used in the SQL, either @ or $.
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    // ── GPO Persistence ──────────────────────────────────────────────────────────

    private static void EnsureGpoTables()
    {
        try
        {
            // The database file's directory is created first. GetDirectoryName is assumed to
            // return a directory for _dbPath.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_dbPath!)!);
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // One command runs three statements. The AUTOINCREMENT syntax is SQLite's, and IF NOT
            // EXISTS makes repeated calls harmless.
            cmd.CommandText =
                "CREATE TABLE IF NOT EXISTS GpoRun (\r\n" +
                "    RunId   INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
                "    RunTime TEXT NOT NULL\r\n" +
                ");\r\n" +
                "CREATE TABLE IF NOT EXISTS GpoSettingEntry (\r\n" +
                "    EntryId     INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
                "    RunId       INTEGER NOT NULL,\r\n" +
                "    GpoName     TEXT NOT NULL,\r\n" +
                "    GpoDomain   TEXT NOT NULL,\r\n" +
                "    Scope       TEXT NOT NULL,\r\n" +
                "    Category    TEXT NOT NULL,\r\n" +
                "    SettingName TEXT NOT NULL,\r\n" +
                "    Value       TEXT NOT NULL,\r\n" +
                "    KeyPath     TEXT NOT NULL\r\n" +
                ");\r\n" +
                "CREATE INDEX IF NOT EXISTS IX_GSE_RunId ON GpoSettingEntry(RunId);";
            // Errors are ignored here. If the tables still do not exist, the caller's next query
            // throws into its own catch.
            cmd.ExecuteNonQuery();
        }
        catch { /* best-effort */ }
    }

    public static void SaveGpoRun(IEnumerable<GpoSettingRecord> settings)
    {
        try
        {
            EnsureGpoTables();
            using var conn = OpenLiveConnection();
            // The run row, its entries and the pruning commit together. Any exception discards the
            // whole run.
            using var tx   = conn.BeginTransaction();

            long runId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // last_insert_rowid() returns the id of the GpoRun row just inserted on this
                // connection, which becomes the RunId of every entry below.
                cmd.CommandText = "INSERT INTO GpoRun (RunTime) VALUES ($t); SELECT last_insert_rowid();";
                // RunTime is stored as text in the "yyyy-MM-dd HH:mm:ss" format with a literal "
                // UTC" suffix.
                AddDbParam(cmd, "$t", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
                // SQLite returns the row id as a 64-bit integer, which the long cast expects.
                runId = (long)cmd.ExecuteScalar()!;
            }

            // An empty settings sequence still stores a run, with zero entries.
            foreach (var s in settings)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    "INSERT INTO GpoSettingEntry (RunId, GpoName, GpoDomain, Scope, Category, SettingName, Value, KeyPath)\r\n" +
                    "VALUES ($runId, $gpo, $dom, $scope, $cat, $name, $val, $key)";
                AddDbParam(cmd, "$runId", runId);
                AddDbParam(cmd, "$gpo",   s.GpoName);
                AddDbParam(cmd, "$dom",   s.GpoDomain);
                AddDbParam(cmd, "$scope", s.Scope);
                AddDbParam(cmd, "$cat",   s.Category);
                AddDbParam(cmd, "$name",  s.SettingName);
                AddDbParam(cmd, "$val",   s.Value);
                AddDbParam(cmd, "$key",   s.KeyPath);
                cmd.ExecuteNonQuery();
            }

            // Keep only last 10 runs
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Both deletes keep the ten highest RunIds, and the new run is among them. With
                // runs 1 to 11 stored, run 1 and its entries are removed. Entries are deleted
                // before runs.
                cmd.CommandText =
                    "DELETE FROM GpoSettingEntry WHERE RunId NOT IN (\r\n" +
                    "    SELECT RunId FROM GpoRun ORDER BY RunId DESC LIMIT 10);\r\n" +
                    "DELETE FROM GpoRun WHERE RunId NOT IN (\r\n" +
                    "    SELECT RunId FROM GpoRun ORDER BY RunId DESC LIMIT 10);";
                cmd.ExecuteNonQuery();
            }
            // Nothing is persisted until this point. The empty catch below swallows any failure.
            tx.Commit();
        }
        catch { /* best-effort */ }
    }

    public static (List<GpoSettingRecord> Current, List<GpoSettingRecord> Previous, string PreviousRunTime) LoadLastTwoGpoRuns()
    {
        try
        {
            EnsureGpoTables();
            using var conn = OpenLiveConnection();

            // Local helper that reuses the open connection to read every entry of one run in
            // stored column order.
            List<GpoSettingRecord> LoadSettings(long runId)
            {
                var list = new List<GpoSettingRecord>();
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "SELECT GpoName, GpoDomain, Scope, Category, SettingName, Value, KeyPath\r\n" +
                    "FROM GpoSettingEntry WHERE RunId = $runId";
                AddDbParam(cmd, "$runId", runId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    list.Add(new GpoSettingRecord(r.GetString(0), r.GetString(1), r.GetString(2),
                                                  r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6)));
                return list;
            }

            var runIds = new List<long>();
            string prevTime = "";
            using (var cmd = conn.CreateCommand())
            {
                // The two newest runs, by RunId.
                cmd.CommandText = "SELECT RunId, RunTime FROM GpoRun ORDER BY RunId DESC LIMIT 2";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    runIds.Add(r.GetInt64(0));
                    // prevTime takes the RunTime of the first row read, which is the newest run
                    // (runIds[0]), and is returned as PreviousRunTime.
                    if (runIds.Count == 1) prevTime = r.GetString(1);
                }
            }

            // With no runs stored, the result is empty lists and an empty time.
            if (runIds.Count == 0)
                return (new(), new(), "");

            var current  = LoadSettings(runIds[0]);
            // When only one run exists, Previous is an empty list.
            var previous = runIds.Count > 1 ? LoadSettings(runIds[1]) : new List<GpoSettingRecord>();
            return (current, previous, prevTime);
        }
        catch { return (new(), new(), ""); }
    }

    public static List<(long RunId, string RunTime, int GpoCount, int SettingCount)> LoadAllGpoRuns()
    {
        try
        {
            EnsureGpoTables();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // The LEFT JOIN keeps runs that have no entries, and COUNT(ge.EntryId) gives them 0.
            // GpoCount counts distinct GPO names, while SettingCount counts entry rows.
            cmd.CommandText =
                "SELECT gr.RunId, gr.RunTime,\r\n" +
                "    COUNT(DISTINCT ge.GpoName) AS GpoCount,\r\n" +
                "    COUNT(ge.EntryId)           AS SettingCount\r\n" +
                "FROM GpoRun gr\r\n" +
                "LEFT JOIN GpoSettingEntry ge ON ge.RunId = gr.RunId\r\n" +
                "GROUP BY gr.RunId, gr.RunTime\r\n" +
                "ORDER BY gr.RunId DESC";
            var result = new List<(long, string, int, int)>();
            using var r = cmd.ExecuteReader();
            // The counts are read as 32-bit integers, and a NULL count becomes 0.
            while (r.Read()) result.Add((r.GetInt64(0), r.GetString(1),
                r.IsDBNull(2) ? 0 : r.GetInt32(2), r.IsDBNull(3) ? 0 : r.GetInt32(3)));
            return result;
        }
        catch { return new(); }
    }

    /// <summary>
    /// Returns the entries of one run. An unknown runId, or any error, gives an empty list.
    /// </summary>
    public static List<GpoSettingRecord> LoadGpoRun(long runId)
    {
        try
        {
            EnsureGpoTables();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText =
                "SELECT GpoName, GpoDomain, Scope, Category, SettingName, Value, KeyPath\r\n" +
                "FROM GpoSettingEntry WHERE RunId = $runId";
            AddDbParam(cmd, "$runId", runId);
            var list = new List<GpoSettingRecord>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new GpoSettingRecord(r.GetString(0), r.GetString(1), r.GetString(2),
                                              r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6)));
            return list;
        }
        catch { return new(); }
    }

    // ── Statistics Comparison Persistence ─────────────────────────────────────────

    private static void EnsureStatisticsTables()
    {
        try
        {
            // Same directory preparation as EnsureGpoTables, with equally best-effort creation of
            // the statistics tables.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_dbPath!)!);
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText =
                "CREATE TABLE IF NOT EXISTS StatisticsRun (\r\n" +
                "    RunId    INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
                "    RunTime  TEXT NOT NULL,\r\n" +
                "    ViewType TEXT NOT NULL\r\n" +
                ");\r\n" +
                "CREATE TABLE IF NOT EXISTS StatisticsEntry (\r\n" +
                "    EntryId      INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
                "    RunId        INTEGER NOT NULL,\r\n" +
                "    CaName       TEXT NOT NULL,\r\n" +
                "    TemplateName TEXT NOT NULL,\r\n" +
                "    Count        INTEGER NOT NULL\r\n" +
                ");\r\n" +
                "CREATE INDEX IF NOT EXISTS IX_SE_RunId ON StatisticsEntry(RunId);";
            cmd.ExecuteNonQuery();
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// History is kept per viewType, so each view keeps its own latest runs.
    /// </summary>
    public static void SaveStatisticsRun(string viewType, IEnumerable<StatisticsEntryRecord> entries)
    {
        try
        {
            EnsureStatisticsTables();
            using var conn = OpenLiveConnection();
            using var tx   = conn.BeginTransaction();

            long runId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The run is recorded with its view type, and last_insert_rowid() supplies the
                // RunId for the entries.
                cmd.CommandText = "INSERT INTO StatisticsRun (RunTime, ViewType) VALUES ($t, $vt); SELECT last_insert_rowid();";
                AddDbParam(cmd, "$t",  DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
                AddDbParam(cmd, "$vt", viewType);
                runId = (long)cmd.ExecuteScalar()!;
            }

            foreach (var e in entries)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    "INSERT INTO StatisticsEntry (RunId, CaName, TemplateName, Count)\r\n" +
                    "VALUES ($runId, $ca, $tmpl, $cnt)";
                AddDbParam(cmd, "$runId", runId);
                AddDbParam(cmd, "$ca",   e.CaName);
                AddDbParam(cmd, "$tmpl", e.TemplateName);
                // Count is inserted as given on the record, one row per CA and template pair.
                AddDbParam(cmd, "$cnt",  e.Count);
                cmd.ExecuteNonQuery();
            }

            // Keep only last 10 runs per viewType
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // One $vt parameter serves all four occurrences in the SQL below. It can be added
                // before CommandText is set.
                AddDbParam(cmd, "$vt", viewType);
                // Only runs of this viewType beyond its ten newest are removed, and their entries
                // go first. If a view has 12 runs, its two oldest go, and runs of other view types
                // are untouched.
                cmd.CommandText =
                    "DELETE FROM StatisticsEntry WHERE RunId IN (\r\n" +
                    "    SELECT RunId FROM StatisticsRun\r\n" +
                    "    WHERE ViewType = $vt AND RunId NOT IN (\r\n" +
                    "        SELECT RunId FROM StatisticsRun WHERE ViewType = $vt ORDER BY RunId DESC LIMIT 10));\r\n" +
                    "DELETE FROM StatisticsRun\r\n" +
                    "WHERE ViewType = $vt AND RunId NOT IN (\r\n" +
                    "    SELECT RunId FROM StatisticsRun WHERE ViewType = $vt ORDER BY RunId DESC LIMIT 10);";
                cmd.ExecuteNonQuery();
            }
            // The run, its entries and the pruning commit as one unit.
            tx.Commit();
        }
        catch { /* best-effort */ }
    }

    public static (List<StatisticsEntryRecord> Current, List<StatisticsEntryRecord> Previous, string PreviousRunTime)
        LoadLastTwoStatisticsRuns(string viewType)
    {
        try
        {
            EnsureStatisticsTables();
            using var conn = OpenLiveConnection();

            List<StatisticsEntryRecord> LoadEntries(long runId)
            {
                var list = new List<StatisticsEntryRecord>();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT CaName, TemplateName, Count FROM StatisticsEntry WHERE RunId = $runId";
                AddDbParam(cmd, "$runId", runId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) list.Add(new StatisticsEntryRecord(r.GetString(0), r.GetString(1), r.GetInt32(2)));
                return list;
            }

            var runIds = new List<long>();
            string prevTime = "";
            using (var cmd = conn.CreateCommand())
            {
                // Only this view type's runs are considered, newest two first.
                cmd.CommandText = "SELECT RunId, RunTime FROM StatisticsRun WHERE ViewType = $vt ORDER BY RunId DESC LIMIT 2";
                AddDbParam(cmd, "$vt", viewType);
                using var r = cmd.ExecuteReader();
                // As in the GPO reader, prevTime comes from the first and newest row.
                while (r.Read()) { runIds.Add(r.GetInt64(0)); if (runIds.Count == 1) prevTime = r.GetString(1); }
            }

            // An unknown view type or an empty table gives empty lists.
            if (runIds.Count == 0) return (new(), new(), "");
            var current  = LoadEntries(runIds[0]);
            var previous = runIds.Count > 1 ? LoadEntries(runIds[1]) : new List<StatisticsEntryRecord>();
            return (current, previous, prevTime);
        }
        catch { return (new(), new(), ""); }
    }

    public static List<(long RunId, string RunTime, string ViewType, int EntryCount)> LoadAllStatisticsRuns()
    {
        try
        {
            EnsureStatisticsTables();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // Lists every run of every view type, newest first. The LEFT JOIN gives runs without
            // entries an EntryCount of 0.
            cmd.CommandText =
                "SELECT sr.RunId, sr.RunTime, sr.ViewType, COUNT(se.EntryId) AS EntryCount\r\n" +
                "FROM StatisticsRun sr\r\n" +
                "LEFT JOIN StatisticsEntry se ON se.RunId = sr.RunId\r\n" +
                "GROUP BY sr.RunId, sr.RunTime, sr.ViewType\r\n" +
                "ORDER BY sr.RunId DESC";
            var result = new List<(long, string, string, int)>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add((r.GetInt64(0), r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? 0 : r.GetInt32(3)));
            return result;
        }
        catch { return new(); }
    }

    // ── GPO Scan Cache ────────────────────────────────────────────────────────

    public static void SaveGpoList(IEnumerable<Services.GpoService.GpoInfo> gpos, DateTime scannedAt)
    {
        try
        {
            // Unlike the run-history tables, this method does not create its table. It needs an
            // initialized store and quietly does nothing otherwise.
            EnsureInitialized();
            if (!_initialized) return;
            // scannedAt is formatted as given, with no time-zone conversion and no suffix.
            var ts = scannedAt.ToString("yyyy-MM-dd HH:mm:ss");
            using var conn = OpenLiveConnection();
            using var tx   = conn.BeginTransaction();
            // The whole cache is deleted and rewritten in one transaction. If an insert fails, the
            // old cache stays in place.
            using (var del = conn.CreateCommand()) { del.Transaction = tx; del.CommandText = "DELETE FROM GpoCache"; del.ExecuteNonQuery(); }
            foreach (var g in gpos)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO GpoCache (Guid, Name, SysvolPath, Domain, GpcVersion, ScannedAt) VALUES (@guid, @name, @sysvol, @dom, @ver, @ts)";
                AddDbParam(cmd, "@guid", g.Guid); AddDbParam(cmd, "@name", g.Name);
                AddDbParam(cmd, "@sysvol", g.SysvolPath); AddDbParam(cmd, "@dom", g.Domain);
                AddDbParam(cmd, "@ver", g.GpcVersion); AddDbParam(cmd, "@ts", ts);
                cmd.ExecuteNonQuery();
            }
            // The replaced cache becomes visible only after this commit.
            tx.Commit();
        } catch { /* best-effort */ }
    }
}
