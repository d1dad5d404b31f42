/*
 * Opens a new, already-open connection to whichever database the live config names (SQL Server,
 * MySQL, PostgreSQL, otherwise SQLite), re-reading the config on each call. Each public query
 * method opens its own connection through Open and disposes it before returning. DetectType and
 * QuoteIdent choose the provider-specific SQL and identifier quoting, and AddParam binds the
 * values. The query methods catch every exception, log it and return a neutral result: an empty or
 * partial list, no write, false, or an empty string.
 */
using System.Data.Common;

using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace Lordalin.SyncService;

/// <summary>
/// Thin connection factory for the sync service's database.
/// Reads the live provider + connection string from <see cref="ServiceConfigReader"/> and opens
/// a provider-appropriate, OPEN connection. MySQL here uses MySqlConnector.
/// </summary>
public sealed class SyncDbAccess
{
    private readonly ILogger<SyncDbAccess> _log;
    private readonly ServiceConfigReader _cfg;

    public SyncDbAccess(ILogger<SyncDbAccess> log, ServiceConfigReader cfg)
    {
        _log = log;
        _cfg = cfg;
    }

    /// <summary>
    /// Open a fresh connection to the configured database.
    /// </summary>
    public DbConnection Open()
    {
        // The config is read on every call, so a changed provider or connection string applies to
        // the next Open without a restart.
        var c = _cfg.Read();
        // The match is exact and case-sensitive, so any other Type value, including "mysql", falls
        // through to SQLite.
        DbConnection conn = c.Type switch
        {
            "SqlServer" => new SqlConnection(ServiceConfigReader.BuildExternalConnStr(c)),
            "MySQL" => new MySqlConnection(ServiceConfigReader.BuildExternalConnStr(c)),
            "PostgreSQL" => new NpgsqlConnection(ServiceConfigReader.BuildExternalConnStr(c)),
            _ => OpenSqlite(c.SqlitePath)
        };
        // The connection is returned open, and the caller owns it and must dispose it.
        conn.Open();
        return conn;
    }

    /// <summary>SQLite uses the configured path, falling back to audit.db under ProgramData.</summary>
    private static DbConnection OpenSqlite(string path)
    {
        // An empty or whitespace path becomes CommonApplicationData\Lordalin\audit.db.
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lordalin", "audit.db");
        // The folder must exist before SQLite can create the database file, and CreateDirectory
        // does nothing when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Shared cache mode lets connections in this process share one cache for the same file.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Cache = SqliteCacheMode.Shared };
        return new SqliteConnection(builder.ConnectionString);
    }

    /// <summary>
    /// Read every PkiServers row whose Role contains "CA" as a word (case-insensitive) but isn't
    /// exactly "OCSP" — the list of CAs the service mirrors.
    /// </summary>
    public List<string> LoadCaServers()
    {
        var result = new List<string>();
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // All rows are fetched and filtered in C#, so the same plain query works on every
            // provider.
            cmd.CommandText = "SELECT Name, Role FROM PkiServers";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var name = r.GetString(0);
                // A NULL Role becomes "", which fails the regex, so that server is skipped.
                var role = r.IsDBNull(1) ? "" : r.GetString(1);
                // This is a whole-word match on CA. "Root CA" and "CA, OCSP" pass, while "CAS" or
                // "SubCA" do not.
                if (!_caRoleRegex.IsMatch(role)) continue;

                if (string.Equals(role, "OCSP", StringComparison.OrdinalIgnoreCase)) continue;

                result.Add(name);
            }
        }
        catch (Exception ex)
        {
            // If reading fails partway, the names gathered so far are still returned; if it fails
            // before any row, the list is empty.
            _log.LogError(ex, "LoadCaServers failed.");
        }
        return result;
    }

    /// <summary>Update CaSyncState.LastRunUtc + Phase + LastError / LastOkUtc.</summary>
    public void UpdateHeartbeat(string sourceCa, string phase, string status)
    {
        try
        {
            using var conn = Open();
            // The timestamp is stored as text in the form "yyyy-MM-dd HH:mm:ss UTC", and the same
            // value is used for both LastRunUtc and, on success, LastOkUtc.
            var nowText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            // The dialect is taken from the connection's actual class, so the SQL always matches
            // the provider that Open produced.
            var dbType = DetectType(conn);

            string sql;
            // On insert, the MERGE fills the cursor and counter columns with 0, while the other
            // dialects insert only the five heartbeat columns.
            if (dbType == "SqlServer")
                sql = "MERGE CaSyncState AS t USING (SELECT @ca AS SourceCa) AS s ON t.SourceCa=s.SourceCa "
                    + "WHEN MATCHED THEN UPDATE SET Phase=@p, LastRunUtc=@t, LastOkUtc=COALESCE(@ok, t.LastOkUtc), LastError=@e "
                    + "WHEN NOT MATCHED THEN INSERT (SourceCa, Phase, CursorRequestId, HighWaterMark, LastRunUtc, LastOkUtc, LastError, RowsImported, RowsVerifiedGone) "
                    + "VALUES (@ca, @p, 0, 0, @t, COALESCE(@ok, ''), @e, 0, 0);";
            else if (dbType == "MySQL")
                sql = "INSERT INTO CaSyncState (SourceCa, Phase, LastRunUtc, LastOkUtc, LastError) "
                    + "VALUES (@ca, @p, @t, COALESCE(@ok, ''), @e) "
                    + "ON DUPLICATE KEY UPDATE Phase=VALUES(Phase), LastRunUtc=VALUES(LastRunUtc), LastOkUtc=COALESCE(@ok, LastOkUtc), LastError=VALUES(LastError)";
            else if (dbType == "PostgreSQL")
                sql = "INSERT INTO CaSyncState (SourceCa, Phase, LastRunUtc, LastOkUtc, LastError) "
                    + "VALUES (@ca, @p, @t, COALESCE(@ok, ''), @e) "
                    + "ON CONFLICT (SourceCa) DO UPDATE SET Phase=EXCLUDED.Phase, LastRunUtc=EXCLUDED.LastRunUtc, LastOkUtc=COALESCE(@ok, CaSyncState.LastOkUtc), LastError=EXCLUDED.LastError";
            else
                sql = "INSERT INTO CaSyncState (SourceCa, Phase, LastRunUtc, LastOkUtc, LastError) "
                    + "VALUES (@ca, @p, @t, COALESCE(@ok, ''), @e) "
                    + "ON CONFLICT (SourceCa) DO UPDATE SET Phase=excluded.Phase, LastRunUtc=excluded.LastRunUtc, LastOkUtc=COALESCE(@ok, CaSyncState.LastOkUtc), LastError=excluded.LastError";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            AddParam(cmd, "@ca", sourceCa);
            AddParam(cmd, "@p", phase);
            AddParam(cmd, "@t", nowText);
            // A null or empty status means success, so @ok gets nowText and LastOkUtc advances.
            // Otherwise @ok is NULL, and COALESCE keeps the previous LastOkUtc, or '' on the first
            // insert.
            AddParam(cmd, "@ok", string.IsNullOrEmpty(status) ? nowText : null);
            AddParam(cmd, "@e", status);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // A failed heartbeat is only logged, and the caller is never told.
            _log.LogWarning(ex, "UpdateHeartbeat({Ca}) failed.", sourceCa);
        }
    }

    /// <summary>
    /// When the foreground app is actively querying this CA, our sync sweep should yield.
    /// The app writes its activity to AppKv as <c>CaBusy:&lt;ca&gt;</c> with a UTC timestamp;
    /// we treat anything newer than <paramref name="staleAfter"/> as busy.
    /// Returns false (fail-open) if AppKv isn't readable — better to keep syncing.
    /// </summary>
    public bool IsCaBusy(string sourceCa, string caConfig, TimeSpan staleAfter)
    {
        try
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            var dbType = DetectType(conn);
            // Key and Value are quoted because they can collide with reserved words in these
            // dialects.
            var kColl = QuoteIdent("Key", dbType);
            var vColl = QuoteIdent("Value", dbType);
            // Both the CA name and its config string are looked up, and a fresh marker under
            // either key makes the CA busy.
            cmd.CommandText = $"SELECT {kColl},{vColl} FROM AppKv WHERE {kColl} IN (@k1,@k2)";
            AddParam(cmd, "@k1", "CaBusy:" + sourceCa);
            AddParam(cmd, "@k2", "CaBusy:" + caConfig);
            using var r = cmd.ExecuteReader();
            var nowUtc = DateTime.UtcNow;
            while (r.Read())
            {
                var val = r.IsDBNull(1) ? "" : r.GetString(1);
                // The value is parsed with invariant culture and taken as UTC when it has no zone;
                // a value that won't parse is skipped rather than counted as busy.
                if (!DateTime.TryParse(val,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal
                            | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var ts)) continue;
                // With staleAfter set to 2 minutes, a 90-second-old marker returns true and a
                // 3-minute-old one is ignored. A future timestamp gives a negative difference, so
                // it also counts as busy.
                if (nowUtc - ts < staleAfter) return true;
            }
        }
        catch (Exception ex)
        {
            // Don't block the sync because we couldn't read the marker — fail open.
            _log.LogDebug(ex, "IsCaBusy probe failed for {Ca} — proceeding.", sourceCa);
        }
        // This is reached when no marker is fresh, no marker exists, or the probe threw.
        return false;
    }

    /// <summary>Read a single AppKv value; empty string when missing or on error.</summary>
    public string GetAppKv(string key)
    {
        try
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            var dbType = DetectType(conn);
            var kColl  = QuoteIdent("Key",   dbType);
            var vColl  = QuoteIdent("Value", dbType);
            cmd.CommandText = $"SELECT {vColl} FROM AppKv WHERE {kColl} = @k";
            AddParam(cmd, "@k", key);
            var o = cmd.ExecuteScalar();
            // ExecuteScalar yields null when no row matches and DBNull for a NULL value, and both
            // become "".
            return o is null || o == DBNull.Value ? "" : o.ToString() ?? "";
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "GetAppKv({Key}) failed.", key);
            return "";
        }
    }

    /// <summary>
    /// Any other connection class, which from Open means SqliteConnection, maps to "SQLite",
    /// matching Open's fallback.
    /// </summary>
    private static string DetectType(DbConnection c) => c switch
    {
        SqlConnection => "SqlServer",
        MySqlConnection => "MySQL",
        NpgsqlConnection => "PostgreSQL",
        _ => "SQLite"
    };

    /// <summary>
    /// Each closing quote character inside the name is doubled; SQLite shares SQL Server's bracket
    /// style.
    /// </summary>
    private static string QuoteIdent(string name, string dbType) => dbType switch
    {
        "SqlServer" => "[" + name.Replace("]", "]]") + "]",
        "MySQL" => "`" + name.Replace("`", "``") + "`",
        "PostgreSQL" => "\"" + name.Replace("\"", "\"\"") + "\"",
        _ => "[" + name.Replace("]", "]]") + "]"
    };

    private static void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // ADO.NET parameters need DBNull.Value rather than null to send a SQL NULL.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// This is static and compiled once, and every instance shares it for the Role test in
    /// LoadCaServers.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _caRoleRegex = new(
        @"\bCA\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
}
