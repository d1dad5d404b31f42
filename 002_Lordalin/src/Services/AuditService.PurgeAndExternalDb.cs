/*
 * Deletes and archives aged rows from the audit database, builds connection strings for external
 * audit databases and creates those databases if they are missing, and counts audit entries. Each
 * purge formats its cutoff as fixed-width text with a literal " UTC" suffix, compares it against
 * stored values with a parameterized statement, and records its own audit entry through Log. The
 * archive path reads qualifying rows into memory and writes them to an external database or a
 * zipped SQLite file. It deletes them from the live SQLite store only after that write has
 * completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace Lordalin.Services;

public static partial class AuditService
{
    /// <summary>
    /// Deletes CaCertSync rows whose NotAfter is before <paramref name="cutoff"/>.
    /// </summary>
    public static int PurgeOldCaCertSyncRows(DateTime cutoff)
    {
        // Returns -1 when the audit store is not initialized and on any failure, so callers can
        // tell failures apart from a purge that removed 0 rows.
        if (!_initialized) return -1;
        try
        {
            // The year-first, fixed-width pattern makes text ordering match time ordering. The
            // value is formatted as given and not converted, and " UTC" is simply appended.
            string cutoffStr = cutoff.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // Rows with an empty NotAfter sort before any cutoff text. They are excluded so that
            // they are never purged.
            cmd.CommandText = "DELETE FROM CaCertSync WHERE NotAfter <> '' AND NotAfter < @cutoff";
            var pc = cmd.CreateParameter(); pc.ParameterName = "@cutoff"; pc.Value = cutoffStr;
            cmd.Parameters.Add(pc);
            int removed = cmd.ExecuteNonQuery();
            // Only a purge that removed something writes an audit entry, so routine runs with
            // nothing to do leave no trace.
            if (removed > 0)
                Log("CaSyncRetentionPurge", $"cutoff={cutoff:yyyy-MM-dd}",
                    $"Purged {removed} CaCertSync row(s) whose NotAfter was before "
                    + $"{cutoff:yyyy-MM-dd} per retention policy.", true);
            return removed;
        }
        catch (Exception ex)
        {
            // Logging the failure is itself guarded, so an error while logging cannot escape and
            // the method still returns -1.
            try { Log("CaSyncRetentionPurge", "error", "CaCertSync retention purge failed: " + ex.Message, true); }
            catch { /* non-fatal */ }
            return -1;
        }
    }

    /// <summary>
    /// Uses the same cutoff pattern and return convention as PurgeOldCaCertSyncRows, but applies
    /// them to AuditLog.Timestamp. It returns the number of rows deleted, or -1 when the store is
    /// not initialized or an error occurs.
    /// </summary>
    public static int PurgeOlderThan(DateTime cutoff)
    {
        if (!_initialized) return -1;
        try
        {
            string cutoffStr = cutoff.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            int removed = 0;
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM AuditLog WHERE Timestamp < @cutoff";
            var pc = cmd.CreateParameter(); pc.ParameterName = "@cutoff"; pc.Value = cutoffStr;
            cmd.Parameters.Add(pc);
            removed = cmd.ExecuteNonQuery();
            if (removed > 0)
                Log("RetentionPurge", $"cutoff={cutoff:yyyy-MM-dd}",
                    $"Purged {removed} audit log entries older than {cutoff:yyyy-MM-dd} per retention policy.", true);
            return removed;
        }
        catch (Exception ex)
        {
            try { Log("RetentionPurge", "error", "Purge failed: " + ex.Message, true); } catch { }
            return -1;
        }
    }

    /// <summary>
    /// Throws instead of returning a sentinel, so callers must handle exceptions. Any failure
    /// before the final delete leaves the live rows in place.
    /// </summary>
    private static (int Count, string Path) ArchiveCore(
        int    olderThanDays,
        string? externalDbType   = null,
        string? externalConnStr  = null)
    {
        if (_liveDbType != "SQLite")
            throw new InvalidOperationException("Archive is only available when using SQLite as the live database.");

        EnsureInitialized();
        if (!_initialized) throw new InvalidOperationException("Audit database is not available.");

        // The cutoff is computed in UTC. For example, olderThanDays = 30 selects rows stamped more
        // than 30 days before now.
        var cutoff    = DateTime.UtcNow.AddDays(-olderThanDays);
        string cutoffS = cutoff.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
        var rows      = new List<AuditEntry>();

        using (var conn = new SqliteConnection(SqliteConnStr))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // All matching rows are buffered in memory in Id order. The later delete removes
            // exactly these Ids, so rows written during the export are not touched.
            cmd.CommandText = "SELECT Id, Timestamp, Actor, Machine, Action, Target, Details, Success FROM AuditLog WHERE Timestamp < $cutoff ORDER BY Id";
            AddDbParam(cmd, "$cutoff", cutoffS);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                rows.Add(new AuditEntry(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetInt64(7) == 1));
        }

        // An empty result produces no archive file and no log entry.
        if (rows.Count == 0) return (0, "");

        // A null, empty or "SQLite" type selects the local zip archive. Any other type is sent to
        // ExportToExternalDb.
        bool useExternal = !string.IsNullOrEmpty(externalDbType) &&
                           !string.Equals(externalDbType, "SQLite", StringComparison.OrdinalIgnoreCase);
        string dest;
        if (useExternal)
        {
            ExportToExternalDb(rows, externalDbType, externalConnStr);
            dest = externalDbType;
        }
        else
        {
            string archiveDir  = Path.GetDirectoryName(DbPath);
            // The local clock supplies the file name stamp, down to the second. Two archives
            // started within the same second would compute the same paths.
            string archiveBase = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string tmpDb       = Path.Combine(archiveDir, "audit_archive_" + archiveBase + ".db");
            string zipPath     = Path.Combine(archiveDir, "audit_archive_" + archiveBase + ".zip");

            // With pooling off, disposing the connection releases the file, which the zip step and
            // File.Delete below rely on.
            using (var arcConn = new SqliteConnection("Data Source=" + tmpDb + ";Pooling=False"))
            {
                arcConn.Open();
                ExecSqlite(arcConn, "CREATE TABLE AuditLog (Id INTEGER PRIMARY KEY, Timestamp TEXT NOT NULL, Actor TEXT NOT NULL, Machine TEXT NOT NULL, Action TEXT NOT NULL, Target TEXT NOT NULL, Details TEXT NOT NULL, Success INTEGER NOT NULL);");
                ExecSqlite(arcConn, "CREATE INDEX IX_AuditLog_Ts ON AuditLog(Timestamp DESC);");
                // A single transaction covers all inserts. SQLite then commits once instead of
                // once per row.
                using var tx = arcConn.BeginTransaction();
                foreach (var r in rows)
                {
                    using var ins = arcConn.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = "INSERT INTO AuditLog (Id, Timestamp, Actor, Machine, Action, Target, Details, Success) VALUES ($id, $ts, $actor, $machine, $action, $target, $details, $success)";
                    // Original Ids are kept, so archived rows can be matched to the entries they
                    // came from.
                    AddDbParam(ins, "$id", r.Id); AddDbParam(ins, "$ts", r.Timestamp); AddDbParam(ins, "$actor", r.Actor);
                    AddDbParam(ins, "$machine", r.Machine); AddDbParam(ins, "$action", r.Action); AddDbParam(ins, "$target", r.Target);
                    AddDbParam(ins, "$details", r.Details); AddDbParam(ins, "$success", r.Success ? 1 : 0);
                    ins.ExecuteNonQuery();
                }
                tx.Commit();
            }

            using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, tmpDb, Path.GetFileName(tmpDb), System.IO.Compression.CompressionLevel.Optimal);
            // Only the zip remains afterwards. The loose .db file is removed once it has been
            // copied into the archive.
            File.Delete(tmpDb);
            dest = zipPath;
        }

        using (var conn = new SqliteConnection(SqliteConnStr))
        {
            conn.Open();
            // Deletes in batches of 500 Ids to keep each IN list bounded. For example, 1,234 rows
            // give batches of 500, 500 and 234, which is three DELETE statements.
            foreach (var batch in rows.Chunk(500))
            {
                using var del = conn.CreateCommand();
                // The Ids are integers read back from the database, so they are joined into the
                // statement text directly.
                del.CommandText = "DELETE FROM AuditLog WHERE Id IN (" + string.Join(",", batch.Select(e => e.Id)) + ")";
                del.ExecuteNonQuery();
            }
        }

        // The audit entry names the archive file name for the local case, or the database type for
        // the external case.
        Log("ArchiveAuditLog", dest,
            $"Archived {rows.Count} entries older than {olderThanDays} days. "
            + (useExternal ? $"Destination: {externalDbType}" : $"Archive: {Path.GetFileName(dest)}"),
            true);
        return (rows.Count, dest);
    }

    public static string BuildExternalConnStr(string dbType, string server, int port, string database,
                                               string user, string password, bool winAuth, bool requireTls = true)
    {
        // An empty or whitespace database name falls back to Lordalin_Audit in every
        // connection-string format.
        if (string.IsNullOrWhiteSpace(database)) database = "Lordalin_Audit";
        // Any type other than these three names throws NotSupportedException. The match is
        // case-sensitive.
        switch (dbType)
        {
            case "SqlServer":
                // requireTls = true gives Encrypt=true and TrustServerCertificate=false. False
                // gives the reverse.
                string enc  = requireTls ? "true" : "false";
                string trustCert = requireTls ? "false" : "true";
                // With Windows authentication, user and password are left out and Integrated
                // Security is used instead.
                if (!winAuth)
                    return $"Server={server}{(port > 0 ? "," + port : "")};Database={database};User Id={user};Password={password};Encrypt={enc};TrustServerCertificate={trustCert};";
                else
                    return $"Server={server}{(port > 0 ? "," + port : "")};Database={database};Integrated Security=true;Encrypt={enc};TrustServerCertificate={trustCert};";
            case "MySQL":
                string mysqlSsl = requireTls ? "Required" : "None";
                // A port of 0 or less falls back to MySQL's default of 3306.
                return $"Server={server};Port={(port <= 0 ? 3306 : port)};Database={database};User ID={user};Password={password};SslMode={mysqlSsl};";
            case "PostgreSQL":
                string pgSsl = requireTls ? "Require" : "Disable";
                // A port of 0 or less falls back to PostgreSQL's default of 5432.
                return $"Host={server};Port={(port <= 0 ? 5432 : port)};Database={database};Username={user};Password={password};SslMode={pgSsl};";
            default:
                throw new NotSupportedException("Unknown DB type: " + dbType);
        }
    }

    /// <summary>
    /// Connects to a server-level database rather than the target one, because the target may not
    /// exist yet. All errors are swallowed, so a failed creation only shows up later when the
    /// target is opened.
    /// </summary>
    private static void EnsureExternalDbExists(string dbType, string connStr)
    {
        try
        {
            string dbName;
            switch (dbType)
            {
                case "SqlServer":
                    var sb = new SqlConnectionStringBuilder(connStr);
                    dbName = sb.InitialCatalog;
                    // A connection string with no database name leaves nothing to create.
                    if (string.IsNullOrEmpty(dbName)) return;
                    sb.InitialCatalog = "master";
                    using (var c = new SqlConnection(sb.ConnectionString))
                    {
                        c.Open();
                        using var cmd = c.CreateCommand();
                        // The name is escaped twice. Single quotes are doubled for the string
                        // literal, and closing brackets are doubled for the bracketed identifier.
                        cmd.CommandText = $"IF NOT EXISTS (SELECT name FROM sys.databases WHERE name = N'{dbName.Replace("'", "''")}') " +
                                          $"CREATE DATABASE [{dbName.Replace("]", "]]")}]";
                        cmd.ExecuteNonQuery();
                    }
                    break;

                case "MySQL":
                    var mb = new MySqlConnectionStringBuilder(connStr);
                    dbName = mb.Database;
                    if (string.IsNullOrEmpty(dbName)) return;
                    // Clearing the database lets the connection open at server level.
                    mb.Database = "";
                    using (var c = new MySqlConnection(mb.ConnectionString))
                    {
                        c.Open();
                        using var cmd = c.CreateCommand();
                        // Backticks in the name are doubled so it stays one quoted identifier.
                        cmd.CommandText = "CREATE DATABASE IF NOT EXISTS `" + dbName.Replace("`", "``") + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;";
                        cmd.ExecuteNonQuery();
                    }
                    break;

                case "PostgreSQL":
                    var pb = new NpgsqlConnectionStringBuilder(connStr);
                    dbName = pb.Database ?? "";
                    if (string.IsNullOrEmpty(dbName)) return;
                    pb.Database = "postgres";
                    using (var c = new NpgsqlConnection(pb.ConnectionString))
                    {
                        c.Open();
                        using var chk = c.CreateCommand();
                        chk.CommandText = "SELECT 1 FROM pg_database WHERE datname = @db";
                        AddDbParam(chk, "@db", dbName);
                        // PostgreSQL's CREATE DATABASE has no IF NOT EXISTS clause, so existence
                        // is checked first. A null scalar means no row matched.
                        if (chk.ExecuteScalar() == null)
                        {
                            using var cmd = c.CreateCommand();
                            // Double quotes are doubled inside the quoted identifier. Quoting also
                            // keeps the name's exact case.
                            cmd.CommandText = "CREATE DATABASE \"" + dbName.Replace("\"", "\"\"") + "\"";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    break;
            }
        }
        catch { /* non-fatal */ }
    }

    /// <summary>
    /// Always reads the local SQLite file, whatever the live database type is. A missing file, a
    /// missing AuditLog table and any error all return 0.
    /// </summary>
    public static int CountSqliteAuditEntries()
    {
        try
        {
            if (!File.Exists(_dbPath)) return 0;
            using var conn = new SqliteConnection(SqliteConnStr);
            conn.Open();
            using var chk = conn.CreateCommand();
            chk.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='AuditLog'";
            // Checking sqlite_master first avoids an error on a file that exists but was never
            // given the AuditLog table.
            if (Convert.ToInt64(chk.ExecuteScalar() ?? 0L) == 0L) return 0;
            using var cnt = conn.CreateCommand();
            cnt.CommandText = "SELECT COUNT(*) FROM AuditLog";
            return Convert.ToInt32(cnt.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }

    /// <summary>
    /// A result of 0 can mean an empty table, a missing store or a failed query. Callers cannot
    /// tell these cases apart.
    /// </summary>
    public static int CountAuditEntries()
    {
        try
        {
            // The SQLite branch returns before EnsureInitialized runs, so counting there never
            // triggers initialization.
            if (_liveDbType == "SQLite")
            {
                if (!File.Exists(_dbPath)) return 0;
                using var conn = OpenLiveConnection();
                using var chk  = conn.CreateCommand();
                chk.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='AuditLog'";
                if (Convert.ToInt64(chk.ExecuteScalar() ?? 0L) == 0L) return 0;
                using var cnt = conn.CreateCommand();
                cnt.CommandText = "SELECT COUNT(*) FROM AuditLog";
                return Convert.ToInt32(cnt.ExecuteScalar() ?? 0);
            }
            // Other database types need initialization before a connection can be opened. If it
            // fails, the count is 0.
            EnsureInitialized();
            if (!_initialized) return 0;
            using var liveConn = OpenLiveConnection();
            using var cmd      = liveConn.CreateCommand();
            cmd.CommandText    = "SELECT COUNT(*) FROM AuditLog";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }
}
