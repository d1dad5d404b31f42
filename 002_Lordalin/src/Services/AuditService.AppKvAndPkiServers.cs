using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Npgsql;
using MySqlConnector;
using Microsoft.Data.Sqlite;

namespace Lordalin.Services;

/// <summary>
/// Handles all database interactions — table creation, population,
/// and querying — using ADO.NET directly for multi-provider support.
/// Supports SQL Server, MySQL, PostgreSQL, and SQLite.
/// </summary>
public static partial class AuditService
{
    // ───────────────────────────────────────────────────────────────
    //  Per-Group Config (stored in live DB)
    // ───────────────────────────────────────────────────────────────

    /// <summary>Save a group's merged JSON into the DB.</summary>
    public static void SaveGroupConfig(string groupName, string configJson)
    {
        // Any failure, from opening the connection to executing the upsert, is logged at verbose
        // level and swallowed, so the caller gets no signal that the save did not happen.
        try
        {
            EnsureInitialized();
            // When initialization did not succeed, the method returns here without touching the
            // database, so OpenLiveConnection is never reached on an uninitialized store.
            if (!_initialized) return;
            // A new connection is opened per call and disposed when the method exits, so these
            // methods share no connection or transaction state.
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Any _liveDbType other than the three named values, SQLite included, falls into the
            // last branch. SQL Server's MERGE is terminated with a semicolon, which that statement
            // requires. The ON CONFLICT(GroupName) forms need a unique or primary key on GroupName
            // to serve as the conflict target.
            cmd.CommandText = _liveDbType switch
            {
                "SqlServer" =>
                    "MERGE PkiGroupConfigs AS t USING (SELECT @gn AS GroupName) AS s ON t.GroupName=s.GroupName " +
                    "WHEN MATCHED THEN UPDATE SET ConfigJson=@json " +
                    "WHEN NOT MATCHED THEN INSERT (GroupName,ConfigJson) VALUES (@gn,@json);",
                "MySQL" =>
                    "INSERT INTO PkiGroupConfigs (GroupName,ConfigJson) VALUES (@gn,@json) " +
                    "ON DUPLICATE KEY UPDATE ConfigJson=@json",
                "PostgreSQL" =>
                    "INSERT INTO PkiGroupConfigs (GroupName,ConfigJson) VALUES (@gn,@json) " +
                    "ON CONFLICT(GroupName) DO UPDATE SET ConfigJson=EXCLUDED.ConfigJson",
                _ =>
                    "INSERT INTO PkiGroupConfigs (GroupName,ConfigJson) VALUES (@gn,@json) " +
                    "ON CONFLICT(GroupName) DO UPDATE SET ConfigJson=excluded.ConfigJson",
            };
            // @gn appears twice in the SqlServer text and @json twice in the SqlServer and MySQL
            // texts, yet each is added once; named binding supplies the same value to every
            // occurrence.
            AddDbParam(cmd, "@gn", groupName);
            AddDbParam(cmd, "@json", configJson);
            // The affected-row count is ignored, so the insert path and the update path look the
            // same to the caller.
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    /// <summary>Load a group's JSON from the DB. Returns null if not found.</summary>
    public static string? LoadGroupConfigJson(string groupName)
    {
        // Unlike the write methods, this catch does not log, so a read error cannot be told apart
        // from a missing group: both come back as null.
        try
        {
            EnsureInitialized();
            // An uninitialized store also yields null, the same answer as an unknown group name.
            if (!_initialized) return null;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT ConfigJson FROM PkiGroupConfigs WHERE GroupName=@gn";
            AddDbParam(cmd, "@gn", groupName);
            // ExecuteScalar gives null when no row matches and DBNull.Value when the row exists
            // with a NULL ConfigJson; the next line maps both to null.
            var result = cmd.ExecuteScalar();
            return result == null || result == DBNull.Value ? null : result.ToString();
        }
        catch { return null; }
    }

    /// <summary>Delete a group's config from the DB.</summary>
    public static void DeleteGroupConfig(string groupName)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Deleting a group that has no row affects zero rows and is not reported as an error.
            cmd.CommandText = "DELETE FROM PkiGroupConfigs WHERE GroupName=@gn";
            AddDbParam(cmd, "@gn", groupName);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    // ───────────────────────────────────────────────────────────────
    //  AppKv — generic key-value settings store
    // ───────────────────────────────────────────────────────────────

    /// <summary>Get a value from AppKv. Returns defaultValue if key not found (and on a read error unless rethrow is set).</summary>
    public static string GetAppKv(string key, string defaultValue = "", bool rethrow = false)
    {
        // The rethrow flag lets a caller tell an absent key apart from a store that cannot be
        // read; without it every problem collapses into defaultValue.
        try
        {
            EnsureInitialized();
            // With rethrow set, this InvalidOperationException is thrown inside the try, so it
            // passes through the catch below, where it is logged and then rethrown. InitError
            // supplies the message when it is set. Example: GetAppKv("theme", "dark") on an
            // uninitialized store returns "dark", while GetAppKv("theme", "dark", true) throws.
            if (!_initialized) return rethrow ? throw new InvalidOperationException(InitError ?? "audit database not initialized") : defaultValue;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Both column names go through QuoteIdent with the live dialect so that Key and Value
            // are read as column names; SetAppKv writes the same columns with literal brackets,
            // backticks or double quotes per branch.
            var kq = QuoteIdent("Key",   _liveDbType);
            var vq = QuoteIdent("Value", _liveDbType);
            cmd.CommandText = $"SELECT {vq} FROM AppKv WHERE {kq}=@key";
            AddDbParam(cmd, "@key", key);
            // ExecuteScalar returns the first column of the first row, or null when no row matches
            // the key.
            var result = cmd.ExecuteScalar();
            // Both a NULL value and a missing key return defaultValue. The default is also
            // returned when the query throws, unless rethrow is set.
            return result != null && result != DBNull.Value ? result.ToString() ?? defaultValue : defaultValue;
        }
        catch (Exception ex)
        {
            // The key is included in the log text, so failed lookups can be told apart in verbose
            // output.
            AppLogger.Verbose($"GetAppKv({key}) failed: {ex.Message}");
            // A bare throw rethrows the caught exception with its original stack trace; the
            // default is returned only when rethrow is false.
            if (rethrow) throw;
            return defaultValue;
        }
    }

    /// <summary>Set a value in AppKv (upsert).</summary>
    public static void SetAppKv(string key, string value)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Quoting differs per branch: SqlServer and the fallback use [Key] and [Value], MySQL
            // uses backticks, and PostgreSQL uses double quotes, where quoted names are
            // case-sensitive and must match the column names exactly. The MERGE source aliases
            // @key as [Key] so that its ON clause compares column to column.
            cmd.CommandText = _liveDbType switch
            {
                "SqlServer" =>
                    "MERGE AppKv AS t USING (SELECT @key AS [Key]) AS s ON t.[Key]=s.[Key] " +
                    "WHEN MATCHED THEN UPDATE SET [Value]=@val WHEN NOT MATCHED THEN INSERT ([Key],[Value]) VALUES (@key,@val);",
                "MySQL" =>
                    "INSERT INTO AppKv (`Key`,`Value`) VALUES (@key,@val) ON DUPLICATE KEY UPDATE `Value`=@val",
                "PostgreSQL" =>
                    "INSERT INTO AppKv (\"Key\",\"Value\") VALUES (@key,@val) ON CONFLICT(\"Key\") DO UPDATE SET \"Value\"=EXCLUDED.\"Value\"",
                _ =>
                    "INSERT INTO AppKv ([Key],[Value]) VALUES (@key,@val) ON CONFLICT([Key]) DO UPDATE SET [Value]=excluded.[Value]",
            };
            AddDbParam(cmd, "@key", key);
            AddDbParam(cmd, "@val", value);
            // An empty string is stored as a value rather than deleting the key, and GetAppKv then
            // returns "" for it rather than its defaultValue.
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    // ───────────────────────────────────────────────────────────────
    //  AppBlob — binary blob store (icons, images)
    // ───────────────────────────────────────────────────────────────

    /// <summary>Get a blob by key. Returns (data, fileName) or (null, "") if not found.</summary>
    public static (byte[]? Data, string FileName) GetAppBlob(string key)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return (null, "");
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // MySQL and PostgreSQL name the key column BlobKey, while SqlServer and the fallback
            // use a bracket-quoted Key. GetAppBlob, SetAppBlob and DeleteAppBlob each repeat this
            // switch, so all three must change together.
            var kq = _liveDbType switch
            {
                "MySQL"      => "BlobKey",
                "PostgreSQL" => "BlobKey",
                "SqlServer"  => "[Key]",
                _            => "[Key]",
            };
            // Column 0 is Data and column 1 is FileName; the reads below use these positions.
            cmd.CommandText = $"SELECT Data, FileName FROM AppBlob WHERE {kq}=@key";
            AddDbParam(cmd, "@key", key);
            // The reader is declared after the connection and command, so it is disposed first,
            // before the connection closes.
            using var reader = cmd.ExecuteReader();
            // No matching row gives (null, ""), the same tuple as an uninitialized store or a read
            // error.
            if (!reader.Read()) return (null, "");

            // A NULL Data column yields null. Any other value is cast straight to byte[]; if the
            // provider returns another type, the cast throws and the catch turns it into (null,
            // "").
            byte[]? data = reader.IsDBNull(0) ? null : (byte[])reader.GetValue(0);
            // A NULL FileName becomes "", so FileName in the returned tuple is never null.
            string fileName = reader.IsDBNull(1) ? "" : reader.GetString(1);
            return (data, fileName);
        }
        catch { return (null, ""); }
    }

    /// <summary>Store a blob (icon/image). Replaces existing entry.</summary>
    public static void SetAppBlob(string key, byte[] data, string fileName = "")
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            // This one connection serves both the delete and the insert below.
            using var conn = OpenLiveConnection();
            var kq = _liveDbType switch
            {
                "MySQL"      => "BlobKey",   // KEY is a reserved word in MySQL 9+/MariaDB 12.x
                "PostgreSQL" => "BlobKey",
                "SqlServer"  => "[Key]",
                _            => "[Key]",
            };
            // Delete then insert for maximum provider compatibility
            using (var del = conn.CreateCommand())
            {
                // For a key that is not stored yet, this delete affects zero rows and the insert
                // then simply adds the row; for an existing key, the insert never meets a key
                // conflict.
                del.CommandText = $"DELETE FROM AppBlob WHERE {kq}=@key";
                AddDbParam(del, "@key", key);
                del.ExecuteNonQuery();
            }
            // The delete command has already been disposed by its using block by the time this
            // insert command is created.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"INSERT INTO AppBlob ({kq}, Data, FileName) VALUES (@key, @data, @fn)";
            AddDbParam(cmd, "@key", key);
            // fileName defaults to "", so a blob saved without a name reads back with FileName ""
            // from GetAppBlob.
            AddDbParam(cmd, "@fn",  fileName);
            // @data is built by hand rather than through AddDbParam, with the byte array as Value
            // and no explicit DbType, leaving the provider to infer the parameter type from the
            // array.
            var p = cmd.CreateParameter();
            p.ParameterName = "@data";
            p.Value = data;
            cmd.Parameters.Add(p);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    /// <summary>Delete a blob by key.</summary>
    public static void DeleteAppBlob(string key)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // This is the same key-column switch as in GetAppBlob and SetAppBlob.
            var kq = _liveDbType switch
            {
                "MySQL"      => "BlobKey",   // KEY is a reserved word in MySQL 9+/MariaDB 12.x
                "PostgreSQL" => "BlobKey",
                "SqlServer"  => "[Key]",
                _            => "[Key]",
            };
            cmd.CommandText = $"DELETE FROM AppBlob WHERE {kq}=@key";
            AddDbParam(cmd, "@key", key);
            // A key that is not stored deletes nothing and is not reported.
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    // ───────────────────────────────────────────────────────────────
    //  PKI Server Registry
    // ───────────────────────────────────────────────────────────────

    // DDL is generated per-dialect so INSERT conflict syntax and column types match the live DB.

    private static string[] GetV3CreateTablesSql(string dbType) => dbType switch
    {
        "SqlServer" => [
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'PkiServers') CREATE TABLE PkiServers (Name NVARCHAR(256) NOT NULL PRIMARY KEY, Role NVARCHAR(128) NOT NULL DEFAULT 'OTHER')",
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'PkiServerSources') CREATE TABLE PkiServerSources (ServerName NVARCHAR(256) NOT NULL PRIMARY KEY, Source NVARCHAR(64) NOT NULL DEFAULT 'Direct')",
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'PkiServersDbTypes') CREATE TABLE PkiServersDbTypes (ServerName NVARCHAR(256) NOT NULL PRIMARY KEY, DbType NVARCHAR(64) NOT NULL DEFAULT '')",
        ],
        "MySQL" => [
            "CREATE TABLE IF NOT EXISTS PkiServers (Name VARCHAR(256) NOT NULL, Role VARCHAR(128) NOT NULL DEFAULT 'OTHER', PRIMARY KEY (Name))",
            "CREATE TABLE IF NOT EXISTS PkiServerSources (ServerName VARCHAR(256) NOT NULL, Source VARCHAR(64) NOT NULL DEFAULT 'Direct', PRIMARY KEY (ServerName))",
            "CREATE TABLE IF NOT EXISTS PkiServersDbTypes (ServerName VARCHAR(256) NOT NULL, DbType VARCHAR(64) NOT NULL DEFAULT '', PRIMARY KEY (ServerName))",
        ],
        "PostgreSQL" => [
            "CREATE TABLE IF NOT EXISTS PkiServers (Name VARCHAR(256) NOT NULL PRIMARY KEY, Role VARCHAR(128) NOT NULL DEFAULT 'OTHER')",
            "CREATE TABLE IF NOT EXISTS PkiServerSources (ServerName VARCHAR(256) NOT NULL PRIMARY KEY, Source VARCHAR(64) NOT NULL DEFAULT 'Direct')",
            "CREATE TABLE IF NOT EXISTS PkiServersDbTypes (ServerName VARCHAR(256) NOT NULL PRIMARY KEY, DbType VARCHAR(64) NOT NULL DEFAULT '')",
        ],
        _ => [
            "CREATE TABLE IF NOT EXISTS PkiServers (Name TEXT PRIMARY KEY NOT NULL, Role TEXT NOT NULL DEFAULT 'OTHER')",
            "CREATE TABLE IF NOT EXISTS PkiServerSources (ServerName TEXT PRIMARY KEY NOT NULL, Source TEXT NOT NULL DEFAULT 'Direct')",
            "CREATE TABLE IF NOT EXISTS PkiServersDbTypes (ServerName TEXT PRIMARY KEY NOT NULL, DbType TEXT NOT NULL DEFAULT '')",
        ]
    };

    /// <summary>Load the PKI server registry as a Dictionary (name → role).</summary>
    public static Dictionary<string, string> LoadPkiServers()
    {
        // The dictionary is created before the try, so rows read before a failure are kept: if
        // reading throws after two rows, those two entries are returned. Keys compare
        // case-insensitively, so rows named CA01 and ca01 share one entry and the row read later
        // wins.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureInitialized();
            if (!_initialized) return dict;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Name, Role FROM PkiServers";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // GetString expects non-NULL text; the V3 DDL declares Role NOT NULL with default
                // 'OTHER'.
                var role = reader.GetString(1);
                // Migrate legacy "CA" → "Issuing CA"
                if (role.Equals("CA", StringComparison.OrdinalIgnoreCase))
                    role = "Issuing CA";
                // The CA to Issuing CA rewrite happens only in memory; the stored row keeps CA
                // until SavePkiServer writes that server again.
                dict[reader.GetString(0)] = role;
            }
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        // An empty dictionary can mean an empty table, an uninitialized store, or an error before
        // the first row.
        return dict;
    }

    /// <summary>Upsert a single PKI server entry.</summary>
    public static void SavePkiServer(string serverName, string role)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();

            // The statement shapes mirror SaveGroupConfig; ON CONFLICT(Name) relies on Name being
            // the primary key of PkiServers in the V3 DDL.
            switch (_liveDbType)
            {
                case "SqlServer":
                    cmd.CommandText =
                        "MERGE PkiServers AS t USING (SELECT @name AS Name) AS s ON t.Name=s.Name " +
                        "WHEN MATCHED THEN UPDATE SET Role=@role WHEN NOT MATCHED THEN INSERT (Name,Role) VALUES (@name,@role);";
                    break;
                case "MySQL":
                    cmd.CommandText =
                        "INSERT INTO PkiServers (Name,Role) VALUES (@name,@role) ON DUPLICATE KEY UPDATE Role=@role";
                    break;
                case "PostgreSQL":
                    cmd.CommandText =
                        "INSERT INTO PkiServers (Name,Role) VALUES (@name,@role) ON CONFLICT(Name) DO UPDATE SET Role=EXCLUDED.Role";
                    break;
                default:
                    cmd.CommandText =
                        "INSERT INTO PkiServers (Name,Role) VALUES (@name,@role) ON CONFLICT(Name) DO UPDATE SET Role=excluded.Role";
                    break;
            }

            // In the SqlServer text @name and @role each appear twice, and in the MySQL text @role
            // does; each is still added only once.
            AddDbParam(cmd, "@name", serverName);
            AddDbParam(cmd, "@role", role);
            // The role is stored exactly as given, so a caller that passes CA stores the older
            // value that LoadPkiServers rewrites on each read.
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    /// <summary>Delete a PKI server from the registry.</summary>
    public static void DeletePkiServer(string serverName)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Only the PkiServers row is removed; rows for the same server in PkiServerSources and
            // PkiServersDbTypes stay until DeletePkiServerSource and DeletePkiServerDbType are
            // called.
            cmd.CommandText = "DELETE FROM PkiServers WHERE Name=@name";
            AddDbParam(cmd, "@name", serverName);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    /// <summary>Load the source for a single PKI server (AD or Direct).</summary>
    public static string LoadPkiServerSource(string serverName)
    {
        try
        {
            EnsureInitialized();
            // "Direct" is the answer for every case without a stored value (uninitialized store,
            // no row, NULL, error), and it matches the Source column default in the V3 DDL.
            if (!_initialized) return "Direct";
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Source FROM PkiServerSources WHERE ServerName=@name";
            AddDbParam(cmd, "@name", serverName);
            var result = cmd.ExecuteScalar();
            // A stored value is returned verbatim; for example, a row saved with "AD" returns
            // "AD", while an unknown server returns "Direct".
            return (result != null && result != DBNull.Value) ? result.ToString() ?? "Direct" : "Direct";
        }
        catch { return "Direct"; }
    }

    /// <summary>Load all PKI server sources as Dictionary (name → source).</summary>
    public static Dictionary<string, string> LoadPkiServerSources()
    {
        // As in LoadPkiServers, the dictionary is case-insensitive and is built outside the try,
        // so an error returns the rows read so far.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureInitialized();
            if (!_initialized) return dict;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT ServerName, Source FROM PkiServerSources";
            using var reader = cmd.ExecuteReader();
            // A server without a row is simply missing from this dictionary; unlike
            // LoadPkiServerSource, no "Direct" default is filled in, so callers must apply it
            // themselves.
            while (reader.Read())
                dict[reader.GetString(0)] = reader.GetString(1);
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
        return dict;
    }

    /// <summary>Upsert a single PKI server source.</summary>
    public static void SavePkiServerSource(string serverName, string source)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();

            // The upsert is keyed on ServerName, whose primary key is the conflict target for the
            // MySQL, PostgreSQL and fallback forms.
            switch (_liveDbType)
            {
                case "SqlServer":
                    cmd.CommandText =
                        "MERGE PkiServerSources AS t USING (SELECT @name AS ServerName) AS s ON t.ServerName=s.ServerName " +
                        "WHEN MATCHED THEN UPDATE SET Source=@src WHEN NOT MATCHED THEN INSERT (ServerName,Source) VALUES (@name,@src);";
                    break;
                case "MySQL":
                    cmd.CommandText =
                        "INSERT INTO PkiServerSources (ServerName,Source) VALUES (@name,@src) ON DUPLICATE KEY UPDATE Source=@src";
                    break;
                case "PostgreSQL":
                    cmd.CommandText =
                        "INSERT INTO PkiServerSources (ServerName,Source) VALUES (@name,@src) ON CONFLICT(ServerName) DO UPDATE SET Source=EXCLUDED.Source";
                    break;
                default:
                    cmd.CommandText =
                        "INSERT INTO PkiServerSources (ServerName,Source) VALUES (@name,@src) ON CONFLICT(ServerName) DO UPDATE SET Source=excluded.Source";
                    break;
            }
            AddDbParam(cmd, "@name", serverName);
            // source is stored verbatim; nothing here limits it to AD or Direct.
            AddDbParam(cmd, "@src",  source);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    /// <summary>Delete a PKI server source entry.</summary>
    public static void DeletePkiServerSource(string serverName)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // Only this table's row is removed; afterwards LoadPkiServerSource for the same name
            // answers "Direct".
            cmd.CommandText = "DELETE FROM PkiServerSources WHERE ServerName=@name";
            AddDbParam(cmd, "@name", serverName);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    // ── PkiServersDbTypes CRUD ──────────────────────────────────────

    /// <summary>Return the preferred DB type stored for this server (empty string if none).</summary>
    public static string LoadPkiServerDbType(string serverName)
    {
        try
        {
            EnsureInitialized();
            // "" means no stored preference, and it is also the answer for an uninitialized store,
            // a missing row, a NULL value and any error.
            if (!_initialized) return "";
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DbType FROM PkiServersDbTypes WHERE ServerName=@name";
            AddDbParam(cmd, "@name", serverName);
            var result = cmd.ExecuteScalar();
            // For example, a server saved with "PostgreSQL" returns "PostgreSQL", and one never
            // saved returns "".
            return (result != null && result != DBNull.Value) ? result.ToString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>Upsert the preferred DB type for a server.</summary>
    public static void SavePkiServerDbType(string serverName, string dbType)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // The statement shapes mirror SavePkiServerSource, with ServerName as the conflict key
            // in PkiServersDbTypes.
            switch (_liveDbType)
            {
                case "SqlServer":
                    cmd.CommandText =
                        "MERGE PkiServersDbTypes AS t USING (SELECT @name AS ServerName) AS s ON t.ServerName=s.ServerName " +
                        "WHEN MATCHED THEN UPDATE SET DbType=@dt WHEN NOT MATCHED THEN INSERT (ServerName,DbType) VALUES (@name,@dt);";
                    break;
                case "MySQL":
                    cmd.CommandText =
                        "INSERT INTO PkiServersDbTypes (ServerName,DbType) VALUES (@name,@dt) ON DUPLICATE KEY UPDATE DbType=@dt";
                    break;
                case "PostgreSQL":
                    cmd.CommandText =
                        "INSERT INTO PkiServersDbTypes (ServerName,DbType) VALUES (@name,@dt) ON CONFLICT(ServerName) DO UPDATE SET DbType=EXCLUDED.DbType";
                    break;
                default:
                    cmd.CommandText =
                        "INSERT INTO PkiServersDbTypes (ServerName,DbType) VALUES (@name,@dt) ON CONFLICT(ServerName) DO UPDATE SET DbType=excluded.DbType";
                    break;
            }
            AddDbParam(cmd, "@name", serverName);
            // dbType is stored verbatim; saving "" creates a row that reads back the same as
            // having no row at all, since LoadPkiServerDbType returns "" in both cases.
            AddDbParam(cmd, "@dt",   dbType);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    /// <summary>Delete the per-server preferred DB type row.</summary>
    public static void DeletePkiServerDbType(string serverName)
    {
        try
        {
            EnsureInitialized();
            if (!_initialized) return;
            using var conn = OpenLiveConnection();
            using var cmd = conn.CreateCommand();
            // After this delete, LoadPkiServerDbType returns "" for the server, the same as a
            // stored empty value.
            cmd.CommandText = "DELETE FROM PkiServersDbTypes WHERE ServerName=@name";
            AddDbParam(cmd, "@name", serverName);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Verbose($"Suppressed: {ex.Message}"); }
    }

    // ── Assessment history ─────────────────────────────────────────────────────

    /// <summary>
    /// Provider-specific DDL split into statements. Each provider has its own dialect:
    /// SQLite uses INTEGER PRIMARY KEY AUTOINCREMENT; SQL Server uses IDENTITY(1,1);
    /// Postgres uses BIGSERIAL; MySQL uses AUTO_INCREMENT.
    /// </summary>
    private static string[] GetV5CreateTablesSql(string dbType) => dbType switch
    {
        "SqlServer" => new[]
        {
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'AssessmentRun')\r\n" +
            "CREATE TABLE AssessmentRun (\r\n" +
            "    RunId             BIGINT IDENTITY(1,1) PRIMARY KEY,\r\n" +
            "    RunTime           NVARCHAR(32) NOT NULL,\r\n" +
            "    TotalMs           BIGINT NULL, ServerScanMs BIGINT NULL, GpoScanMs BIGINT NULL,\r\n" +
            "    TemplateEscMs     BIGINT NULL, ForestEscMs  BIGINT NULL, HsmMs     BIGINT NULL,\r\n" +
            "    GpoAnalysisMs     BIGINT NULL, ServerCount  BIGINT NULL, ActiveServerCount BIGINT NULL\r\n" +
            ")",
            "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'AssessmentFinding')\r\n" +
            "CREATE TABLE AssessmentFinding (\r\n" +
            "    FindingId      BIGINT IDENTITY(1,1) PRIMARY KEY,\r\n" +
            "    RunId          BIGINT        NOT NULL,\r\n" +
            "    Severity       NVARCHAR(32)  NOT NULL,\r\n" +
            "    Category       NVARCHAR(64)  NOT NULL,\r\n" +
            "    Server         NVARCHAR(256) NOT NULL,\r\n" +
            "    Role           NVARCHAR(64)  NOT NULL,\r\n" +
            "    Section        NVARCHAR(128) NOT NULL DEFAULT '',\r\n" +
            "    CheckName      NVARCHAR(256) NOT NULL,\r\n" +
            "    Finding        NVARCHAR(MAX) NOT NULL,\r\n" +
            "    Recommendation NVARCHAR(MAX) NOT NULL,\r\n" +
            "    Source         NVARCHAR(128) NOT NULL,\r\n" +
            "    ReferenceUrl   NVARCHAR(512) NOT NULL DEFAULT ''\r\n" +
            ")",
            @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AF_RunId' AND object_id = OBJECT_ID('AssessmentFinding')) CREATE INDEX IX_AF_RunId ON AssessmentFinding(RunId)",
        },
        "MySQL" => new[]
        {
            "CREATE TABLE IF NOT EXISTS AssessmentRun (\r\n" +
            "    RunId             BIGINT AUTO_INCREMENT PRIMARY KEY,\r\n" +
            "    RunTime           VARCHAR(32) NOT NULL,\r\n" +
            "    TotalMs           BIGINT NULL, ServerScanMs BIGINT NULL, GpoScanMs BIGINT NULL,\r\n" +
            "    TemplateEscMs     BIGINT NULL, ForestEscMs  BIGINT NULL, HsmMs     BIGINT NULL,\r\n" +
            "    GpoAnalysisMs     BIGINT NULL, ServerCount  BIGINT NULL, ActiveServerCount BIGINT NULL\r\n" +
            ")",
            "CREATE TABLE IF NOT EXISTS AssessmentFinding (\r\n" +
            "    FindingId      BIGINT AUTO_INCREMENT PRIMARY KEY,\r\n" +
            "    RunId          BIGINT       NOT NULL,\r\n" +
            "    Severity       VARCHAR(32)  NOT NULL,\r\n" +
            "    Category       VARCHAR(64)  NOT NULL,\r\n" +
            "    Server         VARCHAR(256) NOT NULL,\r\n" +
            "    Role           VARCHAR(64)  NOT NULL,\r\n" +
            "    Section        VARCHAR(128) NOT NULL DEFAULT '',\r\n" +
            "    CheckName      VARCHAR(256) NOT NULL,\r\n" +
            "    Finding        LONGTEXT     NOT NULL,\r\n" +
            "    Recommendation LONGTEXT     NOT NULL,\r\n" +
            "    Source         VARCHAR(128) NOT NULL,\r\n" +
            "    ReferenceUrl   VARCHAR(512) NOT NULL DEFAULT '',\r\n" +
            "    INDEX IX_AF_RunId (RunId)\r\n" +
            ")",
        },
        "PostgreSQL" => new[]
        {
            "CREATE TABLE IF NOT EXISTS AssessmentRun (\r\n" +
            "    RunId             BIGSERIAL PRIMARY KEY,\r\n" +
            "    RunTime           VARCHAR(32) NOT NULL,\r\n" +
            "    TotalMs           BIGINT, ServerScanMs BIGINT, GpoScanMs BIGINT,\r\n" +
            "    TemplateEscMs     BIGINT, ForestEscMs  BIGINT, HsmMs     BIGINT,\r\n" +
            "    GpoAnalysisMs     BIGINT, ServerCount  BIGINT, ActiveServerCount BIGINT\r\n" +
            ")",
            "CREATE TABLE IF NOT EXISTS AssessmentFinding (\r\n" +
            "    FindingId      BIGSERIAL    PRIMARY KEY,\r\n" +
            "    RunId          BIGINT       NOT NULL,\r\n" +
            "    Severity       VARCHAR(32)  NOT NULL,\r\n" +
            "    Category       VARCHAR(64)  NOT NULL,\r\n" +
            "    Server         VARCHAR(256) NOT NULL,\r\n" +
            "    Role           VARCHAR(64)  NOT NULL,\r\n" +
            "    Section        VARCHAR(128) NOT NULL DEFAULT '',\r\n" +
            "    CheckName      VARCHAR(256) NOT NULL,\r\n" +
            "    Finding        TEXT         NOT NULL,\r\n" +
            "    Recommendation TEXT         NOT NULL,\r\n" +
            "    Source         VARCHAR(128) NOT NULL,\r\n" +
            "    ReferenceUrl   VARCHAR(512) NOT NULL DEFAULT ''\r\n" +
            ")",
            @"CREATE INDEX IF NOT EXISTS IX_AF_RunId ON AssessmentFinding(RunId)",
        },
        _ /* SQLite */ => new[]
        {
            "CREATE TABLE IF NOT EXISTS AssessmentRun (\r\n" +
            "    RunId             INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
            "    RunTime           TEXT NOT NULL,\r\n" +
            "    TotalMs           INTEGER, ServerScanMs INTEGER, GpoScanMs INTEGER,\r\n" +
            "    TemplateEscMs     INTEGER, ForestEscMs  INTEGER, HsmMs     INTEGER,\r\n" +
            "    GpoAnalysisMs     INTEGER, ServerCount  INTEGER, ActiveServerCount INTEGER\r\n" +
            ")",
            "CREATE TABLE IF NOT EXISTS AssessmentFinding (\r\n" +
            "    FindingId      INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
            "    RunId          INTEGER NOT NULL,\r\n" +
            "    Severity       TEXT NOT NULL,\r\n" +
            "    Category       TEXT NOT NULL,\r\n" +
            "    Server         TEXT NOT NULL,\r\n" +
            "    Role           TEXT NOT NULL,\r\n" +
            "    Section        TEXT NOT NULL DEFAULT '',\r\n" +
            "    CheckName      TEXT NOT NULL,\r\n" +
            "    Finding        TEXT NOT NULL,\r\n" +
            "    Recommendation TEXT NOT NULL,\r\n" +
            "    Source         TEXT NOT NULL,\r\n" +
            "    ReferenceUrl   TEXT NOT NULL DEFAULT ''\r\n" +
            ")",
            @"CREATE INDEX IF NOT EXISTS IX_AF_RunId ON AssessmentFinding(RunId)",
        },
    };
}
