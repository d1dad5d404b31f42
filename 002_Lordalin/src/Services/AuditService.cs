using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace Lordalin.Services;

public static partial class AuditService
{
    // Increment when appending or reordering migrations in ApplyMigrations.
    // Existing installs compare their stored schema_version against this and skip if equal.
    private const int CurrentSchemaVersion = 16;
    private static volatile bool _initialized;

    // ── Live configuration ──────────────────────────────────────────────────

    private static string? _liveExtConnStr;

    /// <summary>
    /// Installation-derived 256-bit key for SQLCipher, so the app can rebuild the
    /// key without storing it in a plaintext key file.
    /// </summary>
    private static string DeriveDbKey()
    {
        // Key is derived from the persistent per-installation ID (VMGUID / UUID) so
        // the DB file can be moved between machines and still open with the same key.
        //   input = "<installation id>|DB"
        //   key   = HMAC-SHA256(salt, input) → 64 hex chars
        var installId = Models.AppSettings.GetOrCreateInstallationId();
        // Trimming and upper-casing the installation ID keeps the key stable when the stored ID
        // differs only in case or surrounding whitespace; any other change to the ID or to the
        // "|DB" suffix yields a different key and leaves existing encrypted files unopenable.
        var input     = System.Text.Encoding.UTF8.GetBytes(installId.Trim().ToUpperInvariant() + "|DB");
        using var h   = new System.Security.Cryptography.HMACSHA256(_dbKeySalt);
        // 32 hash bytes become 64 lowercase hex characters; they are used as the SQLCipher
        // passphrase in both SqliteConnStr and the migration ATTACH, so both must stay in step.
        return Convert.ToHexString(h.ComputeHash(input)).ToLowerInvariant();
    }

    public static string DbPath => _dbPath;

    // ── SQLite connection string (used when _liveDbType == "SQLite") ───────

    internal static string SqliteConnStr => $"Data Source={DbPath};Password={DeriveDbKey()}";

    // ── Diagnostic ──────────────────────────────────────────────────────────

    /// <summary>True once schema creation succeeded. Exposed for diagnostics.</summary>
    public static bool IsInitialized => _initialized;

    /// <summary>Set if schema creation failed (e.g. disk full, permission denied).</summary>
    public static string? InitError { get; private set; }

    // ── Configuration ───────────────────────────────────────────────────────

    /// <summary>
    /// Release any cached connection pools so the next operation opens a fresh handle.
    /// On a Windows file share (SMB) the DB file lies shared until the last handle on
    /// this app instance is dropped — without this, the file can never be moved.
    /// </summary>
    public static void CloseConnections()
    {
        lock (_initLock)
        {
            // Only the SQLite pools are cleared; external providers keep their pools.
            if (_liveDbType == "SQLite")
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            // Clearing the flag forces the next operation to run EnsureInitialized again,
            // including the encryption check and migrations.
            _initialized = false;
            InitError    = null;
        }
    }

    /// <summary>Switch the backing store. Pass null for connStr when using SQLite.</summary>
    public static void Configure(string dbType, string? connStr = null, string? sqliteDir = null)
    {
        lock (_initLock)
        {
            _liveDbType    = string.IsNullOrEmpty(dbType) ? "SQLite" : dbType;
            _liveExtConnStr = connStr;
            // Use the chosen directory immediately so EnsureInitialized() targets
            // the correct file even if a previous path was already resolved.
            _dbPath        = string.IsNullOrEmpty(sqliteDir) ? _defaultDbPath
                             : System.IO.Path.Combine(sqliteDir, "lordalin.db");
            // A changed backend or path needs schema setup again, so initialization is reset here
            // under the same lock that EnsureInitialized uses.
            _initialized    = false;
            InitError      = null;
        }
    }

    /// <summary>
    /// Returns the free-space percentage on the drive that hosts the SQLite DB,
    /// or null if it cannot be determined (network share without the share-root
    /// in the path, permission denied, etc). Boundary is the path-root: for
    /// "S:\Data\app.sqlite" → "S:". For a true NAS share still mapped to a drive
    /// letter the result is honest; for raw UNC paths we currently return null.
    /// </summary>
    public static double? GetSqliteDriveFreePercent()
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(DbPath);
            // UNC or relative paths with no usable root give null.
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new System.IO.DriveInfo(root);
            // Free space is a percentage of the whole drive, e.g. 20 GB free of 80 GB gives 25.0;
            // a zero-size drive or any IO error yields null through the catch.
            return (double)drive.AvailableFreeSpace / drive.TotalSize * 100.0;
        }
        catch { return null; }
    }

    /// <summary>Opens a DB connection routed to whichever database type is currently configured (SQLite, SQL Server, PostgreSQL, or MySQL).</summary>
    public static DbConnection OpenLiveConnectionPublic() => OpenLiveConnection();

    /// <summary>Quote an identifier (column name) for the current DB type. SQLite/SQL Server use [name]; MySQL uses `name`; PostgreSQL uses "name".</summary>
    private static string QuoteIdent(string name, string dbType) => dbType switch
    {
        "SqlServer" => $"[{name.Replace("]", "]]")}]",
        "MySQL"     => "`" + name.Replace("`", "``") + "`",
        "PostgreSQL"=> $"\"{name.Replace("\"", "\"\"")}\"",
        _           => $"[{name.Replace("]", "]]")}]"
    };

    private static string QuoteTable(string name, string dbType) => dbType switch
    {
        "PostgreSQL" => $"\"{name.ToLowerInvariant().Replace("\"", "\"\"")}\"",
        _            => QuoteIdent(name, dbType)
    };

    private static DbConnection OpenLiveConnection()
    {
        // For external types the type and connection string are taken as non-null; Configure must
        // have run with a connection string first.
        DbConnection conn = _liveDbType == "SQLite"
            ? new SqliteConnection(SqliteConnStr)
            : CreateExternalDbConnection(_liveDbType!, _liveExtConnStr!);
        conn.Open();
        return conn;
    }

    // ── SQLCipher migration ─────────────────────────────────────────────────

    /// <summary>
    /// One-shot migration: detects an existing plaintext SQLite at _dbPath and
    /// rewrites it as an encrypted SQLCipher file at the same path. Idempotent
    /// — once the header check shows non-"SQLite format 3" bytes, it no-ops.
    /// On any failure the original file is left untouched.
    /// </summary>
    private static void MigrateToEncryptedIfNeeded()
    {
        if (!File.Exists(DbPath)) return;

        // Skip if file is already encrypted (header bytes are not "SQLite format 3\0").
        try
        {
            var header = new byte[16];
            using var fs = File.OpenRead(DbPath);
            // A file shorter than 16 bytes cannot carry the plaintext SQLite header, so it is left
            // for normal initialization to deal with.
            if (fs.Read(header, 0, 16) < 16) return;
            // Only the exact plaintext header, including its trailing NUL, triggers migration; an
            // encrypted file's first bytes differ, so repeat calls do nothing.
            if (Encoding.ASCII.GetString(header) != "SQLite format 3\0") return;
        }
        catch { return; }   // file in use / unreadable — let normal init handle it

        var tempPath = DbPath + ".enc";
        try
        {
            var key = DeriveDbKey();

            // Open the legacy plaintext file (no password) and use SQLCipher's
            // sqlcipher_export to write everything into a fresh encrypted file.
            using (var src = new SqliteConnection($"Data Source={DbPath}"))
            {
                src.Open();

                // Flush any WAL contents into the main file before export — otherwise
                // rows sitting in lordalin.db-wal won't make it to the encrypted copy.
                using (var cmd = src.CreateCommand())
                {
                    // The checkpoint must run before the export; otherwise rows still in the -wal
                    // file would be absent from the encrypted copy.
                    cmd.CommandText = "PRAGMA wal_checkpoint(FULL);";
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = src.CreateCommand())
                {
                    // The key is spliced into the ATTACH text rather than bound as a parameter;
                    // DeriveDbKey only ever yields lowercase hex, so it holds no quote, while the
                    // path has its single quotes doubled to stay inside the SQL literal.
                    cmd.CommandText = $"ATTACH DATABASE '{tempPath.Replace("'", "''")}' AS encrypted KEY '{key}';";
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = src.CreateCommand())
                {
                    cmd.CommandText = "SELECT sqlcipher_export('encrypted');";
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = src.CreateCommand())
                {
                    cmd.CommandText = "DETACH DATABASE encrypted;";
                    cmd.ExecuteNonQuery();
                }
                // The connection is closed and its pools cleared before the file swap so no native
                // handle keeps the file locked.
                src.Close();

                // Release the SQLite native handle so Windows can swap the files
                // without ERROR_ACCESS_DENIED.
                SqliteConnection.ClearAllPools();
            }
        }
        catch
        {
            // Non-fatal; leave the plaintext DB as-is and let the caller continue.
            try { File.Delete(tempPath); } catch { }
            // The export failed, so the temp file is discarded and the plaintext DB remains in
            // use.
            return;
        }

        // Atomically swap: archive the old file, move the encrypted one in.
        try
        {
            var legacyArchive = DbPath + ".bak";
            // File.Replace swaps the encrypted copy into the original name in one step and keeps
            // the plaintext file under .bak; if it throws, the catch below removes only the temp
            // file, so the original stays where it was.
            File.Replace(tempPath, DbPath, legacyArchive);

            // The legacy .db-wal / .db-shm from the plaintext era belong to a stale header — drop them.
            foreach (var sidecar in new[] { DbPath + "-wal", DbPath + "-shm", legacyArchive })
                try { File.Delete(sidecar); } catch { }
        }
        catch
        {
            try { File.Delete(tempPath); } catch { }
        }
    }

    // ── Initialization ──────────────────────────────────────────────────────

    public static void EnsureInitialized()
    {
        // Double-checked lock: the volatile flag lets the common path skip the lock, and the
        // second check inside stops two threads from both running migrations.
        if (_initialized) return;
        lock (_initLock)
        {
            if (_initialized) return;

            try
            {
                if (_liveDbType == "SQLite")
                {
                    // Create SQLite parent directory when needed.
                    Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
                    // SQLCipher upgrade: convert any existing plaintext DB to the
                    // encrypted format in place. No-op on encrypted or missing files.
                    MigrateToEncryptedIfNeeded();
                }
                else if (_liveExtConnStr != null)
                {
                    // Create the external database itself if it doesn't exist yet.
                    EnsureExternalDbExists(_liveDbType!, _liveExtConnStr);
                }

                using var conn = OpenLiveConnection();
                if (_liveDbType == "SQLite")
                {
                    using var walCmd = conn.CreateCommand();
                    // WAL mode is set on each successful initialization; it is persistent in the
                    // file, so repeating it does no harm.
                    walCmd.CommandText = "PRAGMA journal_mode=WAL;";
                    walCmd.ExecuteNonQuery();
                }
                ApplyMigrations(conn);
                _initialized = true;
                InitError = null;
            }
            catch (Exception ex)
            {
                // On failure the flag stays false, so every later call retries the whole
                // initialization; callers check IsInitialized afterwards instead of catching.
                InitError = ex.Message;
            }
        }
    }

    // ── Logging ─────────────────────────────────────────────────────────────

    public static void Log(string action, string target, string details, bool success = true)
    {
        // The timestamp is taken before any DB work so the audit row and the mirrored event carry
        // the same instant.
        var stampUtc = DateTime.UtcNow;
        try
        {
            AppLogger.Verbose($"AuditLog: {action} | {target} | {(success ? "ok" : "fail")} [queued]");

            EnsureInitialized();
            if (!_initialized)
            {
                AppLogger.Error($"AuditLog DROPPED (DB not initialized): {action} | {target}. InitError={InitError ?? "null"}");
                return;
            }

            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText =
                "INSERT INTO AuditLog (Timestamp, Actor, Machine, Action, Target, Details, Success) " +
                "VALUES (@ts, @actor, @machine, @action, @target, @details, @success)";
            // Timestamps are stored as text "yyyy-MM-dd HH:mm:ss UTC", e.g. "2024-03-05 14:07:09
            // UTC"; this sorts in time order as a string.
            AddDbParam(cmd, "@ts",      stampUtc.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            AddDbParam(cmd, "@actor",   _actor);
            AddDbParam(cmd, "@machine", _machine);
            AddDbParam(cmd, "@action",  action);
            AddDbParam(cmd, "@target",  target  ?? "");
            AddDbParam(cmd, "@details", details ?? "");
            AddDbParam(cmd, "@success", success);
            int rows = cmd.ExecuteNonQuery();
            AppLogger.Verbose($"AuditLog: {action} written ({rows} row) to liveDb={_liveDbType} db={conn.Database ?? "(n/a)"}");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"AuditLog FAILED: {action} | {target}: {ex.Message}");
        }

        // Mirroring runs outside the try, even when the DB write was dropped or failed, so
        // external channels still receive the event.
        MirrorToExternal(action, target, details, success, stampUtc);
    }

    /// <summary>
    /// Forward allow-listed change events to the Windows Event Log and/or the
    /// configured SIEM. Never throws, and never affects the audit-DB write above.
    /// The allow-list lives in <see cref="Helpers.LordalinEventIds.GetIdFor"/>;
    /// everything else is a silent no-op so the Event Log channel stays pure.
    /// </summary>
    private static void MirrorToExternal(string action, string target, string details,
                                         bool success, DateTime stampUtc)
    {
        try
        {
            var id = Helpers.LordalinEventIds.GetIdFor(action);
            if (id is null) return;
            // Only actions that map to a known id and are flagged as change actions are forwarded;
            // the rest return silently.
            var entry = System.Linq.Enumerable.FirstOrDefault(Helpers.LordalinEventIds.All, e => e.Id == id.Value);
            if (entry is null || !entry.IsChangeAction) return;

            Models.AppSettings cfg;
            // If settings cannot be loaded, nothing is forwarded rather than guessing the targets.
            try { cfg = Models.AppSettings.Load(); }
            catch { return; }

            if (cfg.LogToWindowsEventLog)
            {
                WindowsEventLogService.Write(entry, _actor, target ?? "", details ?? "", success);
            }

            if (!string.IsNullOrWhiteSpace(cfg.SiemType) && cfg.SiemType != "None"
                && !Models.AppSettings.IsEvaluationInstall())
            {
                SiemForwarderService.Send(new SiemForwarderService.SiemEvent(
                    entry.Id, entry.Action, entry.Category, entry.Description,
                    Actor: _actor, Machine: _machine, Target: target ?? "",
                    Details: details ?? "", Success: success, TimestampUtc: stampUtc));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Verbose($"AuditService.MirrorToExternal failed for action={action}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public static void LogBatch(IEnumerable<(string action, string target, string details, bool success)> entries)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var tx   = conn.BeginTransaction();
            // One timestamp is shared by every row in the batch, and the single transaction means
            // a failure writes none of them.
            var ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            foreach (var (action, target, details, success) in entries)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    "INSERT INTO AuditLog (Timestamp, Actor, Machine, Action, Target, Details, Success) " +
                    "VALUES (@ts, @actor, @machine, @action, @target, @details, @success)";
                AddDbParam(cmd, "@ts",      ts);
                AddDbParam(cmd, "@actor",   _actor);
                AddDbParam(cmd, "@machine", _machine);
                AddDbParam(cmd, "@action",  action);
                AddDbParam(cmd, "@target",  target  ?? "");
                AddDbParam(cmd, "@details", details ?? "");
                AddDbParam(cmd, "@success", success);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { /* Non-fatal */ }
    }

    // ── Reading ─────────────────────────────────────────────────────────────

    public static List<AuditEntry> LoadRecent(int limit = 1000, string? actionFilter = null)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized)
            {
                AppLogger.Error($"LoadRecent: DB not initialized. InitError={InitError ?? "null"}");
                return new List<AuditEntry>();
            }

            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            bool isMs = _liveDbType == "SqlServer";
            // limit is an int spliced into the SQL, so it cannot carry text; SQL Server needs TOP
            // while the others use LIMIT.
            if (actionFilter != null)
            {
                cmd.CommandText = isMs
                    ? $"SELECT TOP ({limit}) Id, Timestamp, Actor, Machine, Action, Target, Details, Success FROM AuditLog WHERE Action = @af ORDER BY Id DESC"
                    : $"SELECT Id, Timestamp, Actor, Machine, Action, Target, Details, Success FROM AuditLog WHERE Action = @af ORDER BY Id DESC LIMIT {limit}";
                AddDbParam(cmd, "@af", actionFilter);
            }
            else
            {
                cmd.CommandText = isMs
                    ? $"SELECT TOP ({limit}) Id, Timestamp, Actor, Machine, Action, Target, Details, Success FROM AuditLog ORDER BY Id DESC"
                    : $"SELECT Id, Timestamp, Actor, Machine, Action, Target, Details, Success FROM AuditLog ORDER BY Id DESC LIMIT {limit}";
            }

            var list = new List<AuditEntry>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new AuditEntry(
                    Id:        reader.GetInt64(0),
                    Timestamp: reader.GetString(1),
                    Actor:     reader.GetString(2),
                    Machine:   reader.GetString(3),
                    Action:    reader.GetString(4),
                    Target:    reader.GetString(5),
                    Details:   reader.GetString(6),
                    Success:   Convert.ToBoolean(reader.GetValue(7))
                ));
            }
            AppLogger.Verbose($"LoadRecent: returned {list.Count} rows (limit={limit}, filter={actionFilter ?? "none"}, dbType={_liveDbType})");
            return list;
        }
        catch (Exception ex)
        {
            AppLogger.Error("LoadRecent FAILED: " + ex.Message);
            return new List<AuditEntry>();
        }
    }

    // ── Assessment Results ────────────────────────────────────────────────

    public static void SaveAssessmentRun(IEnumerable<AssessmentFindingRecord> findings,
                                         AssessmentTimingMetrics? timing = null)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;

            using var conn = OpenLiveConnection();
            using var tx = conn.BeginTransaction();

            long runId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                bool hasTiming = timing != null;
                string cols = hasTiming
                    ? "RunTime, TotalMs, ServerScanMs, GpoScanMs, TemplateEscMs, ForestEscMs, HsmMs, GpoAnalysisMs, ServerCount, ActiveServerCount"
                    : "RunTime";
                string vals = hasTiming
                    ? "@t, @tot, @srv, @gpo, @esc, @fesc, @hsm, @gpoA, @srvN, @actN"
                    : "@t";
                cmd.CommandText = _liveDbType switch
                {
                    "SqlServer"   => $"INSERT INTO AssessmentRun ({cols}) VALUES ({vals}); SELECT SCOPE_IDENTITY();",
                    "PostgreSQL"  => $"INSERT INTO AssessmentRun ({cols}) VALUES ({vals}) RETURNING RunId",
                    _             => $"INSERT INTO AssessmentRun ({cols}) VALUES ({vals})"
                };
                AddDbParam(cmd, "@t", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
                if (hasTiming)
                {
                    AddDbParam(cmd, "@tot",  timing!.TotalMs);
                    AddDbParam(cmd, "@srv",  timing.ServerScanMs);
                    AddDbParam(cmd, "@gpo",  timing.GpoScanMs);
                    AddDbParam(cmd, "@esc",  timing.TemplateEscMs);
                    AddDbParam(cmd, "@fesc", timing.ForestEscMs);
                    AddDbParam(cmd, "@hsm",  timing.HsmMs);
                    AddDbParam(cmd, "@gpoA", timing.GpoAnalysisMs);
                    AddDbParam(cmd, "@srvN", (long)timing.ServerCount);
                    AddDbParam(cmd, "@actN", (long)timing.ActiveServerCount);
                }
                // SQL Server and PostgreSQL return the new id from the insert itself; SQLite and
                // MySQL need a second query on the same connection and transaction, because
                // LAST_INSERT_ID and last_insert_rowid are tracked per connection.
                if (_liveDbType == "SqlServer" || _liveDbType == "PostgreSQL")
                    runId = Convert.ToInt64(cmd.ExecuteScalar());
                else
                {
                    cmd.ExecuteNonQuery();
                    using var idCmd = conn.CreateCommand();
                    idCmd.Transaction = tx;
                    idCmd.CommandText = _liveDbType == "MySQL" ? "SELECT LAST_INSERT_ID()" : "SELECT last_insert_rowid()";
                    runId = Convert.ToInt64(idCmd.ExecuteScalar());
                }
            }

            foreach (var f in findings)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    "INSERT INTO AssessmentFinding (RunId, Severity, Category, Server, Role, Section, CheckName, Finding, Recommendation, Source, ReferenceUrl) " +
                    "VALUES (@runId, @sev, @cat, @srv, @role, @sec, @chk, @find, @rec, @src, @ref)";
                AddDbParam(cmd, "@runId", runId);
                AddDbParam(cmd, "@sev",   f.Severity);
                AddDbParam(cmd, "@cat",   f.Category);
                AddDbParam(cmd, "@srv",   f.Server);
                AddDbParam(cmd, "@role",  f.Role);
                AddDbParam(cmd, "@sec",   f.Section);
                AddDbParam(cmd, "@chk",   f.CheckName);
                AddDbParam(cmd, "@find",  f.Finding);
                AddDbParam(cmd, "@rec",   f.Recommendation);
                AddDbParam(cmd, "@src",   f.Source);
                AddDbParam(cmd, "@ref",   f.ReferenceUrl);
                cmd.ExecuteNonQuery();
            }

            // Retention: keep the 50 most recent runs, plus any runs that are
            // marked protected.
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // This reads AppKv over its own path while the transaction here is still open.
                var protectedIds   = GetProtectedAssessmentRunIds();
                // Protected ids are joined straight into the SQL; this relies on
                // GetProtectedAssessmentRunIds returning only parsed positive longs.
                var notInSuffix    = protectedIds.Count > 0
                    ? " AND RunId NOT IN (" + string.Join(",", protectedIds) + ")"
                    : "";
                // Findings are deleted before runs, and both use the same top-50 subquery, so a
                // run and its findings are kept or removed together. This runs inside the insert
                // transaction, so the run just added counts among the 50.
                cmd.CommandText = _liveDbType == "SqlServer"
                    ? $"DELETE FROM AssessmentFinding WHERE RunId NOT IN (SELECT TOP 50 RunId FROM AssessmentRun ORDER BY RunId DESC){notInSuffix};\r\n" +
                      $"DELETE FROM AssessmentRun      WHERE RunId NOT IN (SELECT TOP 50 RunId FROM AssessmentRun ORDER BY RunId DESC){notInSuffix};"
                    : $"DELETE FROM AssessmentFinding WHERE RunId NOT IN (SELECT RunId FROM AssessmentRun ORDER BY RunId DESC LIMIT 50){notInSuffix};\r\n" +
                      $"DELETE FROM AssessmentRun      WHERE RunId NOT IN (SELECT RunId FROM AssessmentRun ORDER BY RunId DESC LIMIT 50){notInSuffix};";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { /* Non-fatal */ }
    }

    public static (List<AssessmentFindingRecord> current, List<AssessmentFindingRecord> previous, string currentRunTime, string previousRunTime) LoadLastTwoAssessmentRuns()
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return (new List<AssessmentFindingRecord>(), new List<AssessmentFindingRecord>(), "", "");

            using var conn = OpenLiveConnection();

            List<AssessmentFindingRecord> LoadFindings(long id)
            {
                var list = new List<AssessmentFindingRecord>();
                using var c = conn.CreateCommand();
                c.CommandText = "SELECT Severity, Category, Server, Role, CheckName, Finding, Recommendation, Source, Section, ReferenceUrl FROM AssessmentFinding WHERE RunId = @runId";
                AddDbParam(c, "@runId", id);
                using var r = c.ExecuteReader();
                while (r.Read())
                    list.Add(new AssessmentFindingRecord(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.IsDBNull(8) ? "" : r.GetString(8), r.IsDBNull(9) ? "" : r.GetString(9)));
                return list;
            }

            var runIds = new List<long>();
            string currentTime = "", prevTime = "";
            using (var c = conn.CreateCommand())
            {
                c.CommandText = _liveDbType == "SqlServer"
                    ? "SELECT TOP 2 RunId, RunTime FROM AssessmentRun ORDER BY RunId DESC"
                    : "SELECT RunId, RunTime FROM AssessmentRun ORDER BY RunId DESC LIMIT 2";
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    runIds.Add(r.GetInt64(0));
                    // Rows arrive newest first, so the first row is the current run and the
                    // second, if any, the previous one.
                    if (runIds.Count == 1) currentTime = r.GetString(1);
                    else prevTime = r.GetString(1);
                }
            }
            if (runIds.Count == 0) return (new List<AssessmentFindingRecord>(), new List<AssessmentFindingRecord>(), "", "");
            var current  = LoadFindings(runIds[0]);
            // With a single run, previous is empty and its time stays "".
            var previous = runIds.Count > 1 ? LoadFindings(runIds[1]) : new List<AssessmentFindingRecord>();
            return (current, previous, currentTime, prevTime);
        }
        catch { return (new List<AssessmentFindingRecord>(), new List<AssessmentFindingRecord>(), "", ""); }
    }

    public static List<(long runId, string runTime, int findingCount, int issueCount, long? totalMs)> LoadAllAssessmentRuns()
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return new();

            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "SELECT ar.RunId, ar.RunTime,\r\n" +
                              "    COUNT(af.FindingId) AS FindingCount,\r\n" +
                              "    SUM(CASE WHEN af.Severity IN ('Critical','High','Moderate','Low') THEN 1 ELSE 0 END) AS IssueCount,\r\n" +
                              "    ar.TotalMs\r\n" +
                              "FROM AssessmentRun ar\r\n" +
                              "LEFT JOIN AssessmentFinding af ON af.RunId = ar.RunId\r\n" +
                              "GROUP BY ar.RunId, ar.RunTime, ar.TotalMs\r\n" +
                              "ORDER BY ar.RunId DESC";

            var list = new List<(long, string, int, int, long?)>();
            using var r = cmd.ExecuteReader();
            // The LEFT JOIN keeps runs without findings; their SUM is NULL, which is read as 0
            // issues.
            while (r.Read())
                list.Add((r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? 0 : r.GetInt32(2), r.IsDBNull(3) ? 0 : r.GetInt32(3), r.IsDBNull(4) ? null : r.GetInt64(4)));
            return list;
        }
        catch { return new(); }
    }

    public static List<AssessmentFindingRecord> LoadAssessmentRun(long runId)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return new();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "SELECT Severity, Category, Server, Role, CheckName, Finding, Recommendation, Source, Section, ReferenceUrl FROM AssessmentFinding WHERE RunId = @runId";
            AddDbParam(cmd, "@runId", runId);
            var list = new List<AssessmentFindingRecord>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new AssessmentFindingRecord(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.IsDBNull(8) ? "" : r.GetString(8), r.IsDBNull(9) ? "" : r.GetString(9)));
            return list;
        }
        catch { return new(); }
    }

    // ── Protected (keep-forever) assessment runs ──────────────────────────
    // Maximum number of runs the user can pin from the retention sweep. The
    // cap is enforced here (silently truncating overflow) rather than in the
    // UI — the UI is responsible for disabling checkboxes once the cap is
    // reached, but if anything else writes the set we still stay bounded.
    public const int MaxProtectedAssessments = 3;

    /// <summary>
    /// Returns the set of AssessmentRun.RunIds excluded from the 50-run
    /// retention sweep. Stored as a single comma-separated AppKv blob rather
    /// than a per-row table — the cap is 3 so the volume is trivial, and
    /// keeping it in AppKv means SQL Server / SQLite / MySQL / PostgreSQL all
    /// reach it through the existing GetAppKv/SetAppKv plumbing without
    /// per-engine DDL.
    /// </summary>
    public static List<long> GetProtectedAssessmentRunIds()
    {
        try
        {
            var raw = GetAppKv("ProtectedAssessmentRunIds", "");
            if (string.IsNullOrWhiteSpace(raw)) return new List<long>();
            // Entries that fail to parse become -1 and are filtered out with the non-positive
            // ones, so a damaged blob yields a shorter list, never an exception.
            return raw.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => long.TryParse(s.Trim(), out var v) ? v : -1L)
                      .Where(v => v > 0)
                      .Distinct()
                      .ToList();
        }
        catch { return new List<long>(); }
    }

    /// <summary>
    /// Replaces the protected set, capping at MaxProtectedAssessments
    /// (defense in depth — UI also disables the checkbox at the cap).
    /// Callers should diff against GetProtectedAssessmentRunIds first if they
    /// want to write a per-row audit trail for each change.
    /// </summary>
    public static void SetProtectedAssessmentRunIds(IEnumerable<long> ids)
    {
        try
        {
            // Zero, negative and duplicate ids are dropped before capping, so e.g. {7, 7, 0, 9,
            // 12, 15} stores "7,9,12".
            var capped = ids.Where(v => v > 0).Distinct().Take(MaxProtectedAssessments).ToList();
            SetAppKv("ProtectedAssessmentRunIds", string.Join(",", capped));
        }
        catch { /* Non-fatal — preference just won't persist this run. */ }
    }

    public static void DeleteAssessmentRun(long runId)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var tx   = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM AssessmentFinding WHERE RunId = @runId; DELETE FROM AssessmentRun WHERE RunId = @runId;";
                AddDbParam(cmd, "@runId", runId);
                cmd.ExecuteNonQuery();
                // The delete is committed before the protected list is updated, so a failure in
                // that update leaves the run deleted but its id still in the list.
                tx.Commit();
                // Drop the protection flag too, so a deleted run doesn't leak a
                // gone-but-still-cited RunId into the 50-run retention exclusion list.
                var ids = GetProtectedAssessmentRunIds();
                // Remove returns false when the run was not protected, which skips a needless
                // AppKv write.
                if (ids.Remove(runId))
                    SetProtectedAssessmentRunIds(ids);
            }
        }
        catch { }
    }
}
