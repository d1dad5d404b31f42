/*
 * Opens a connection to the audit database and reads and writes string settings in its AppKv
 * table. The connection settings come from the HKLM registry key on Windows, or from environment
 * variables elsewhere. Open builds a connection string for SQL Server, MySQL or PostgreSQL, or
 * falls back to a local SQLite file, and returns the connection already opened. The AppKv helpers
 * open a new connection on each call and pick SQL syntax from the connection's class. Their
 * failures are logged and swallowed.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using MySqlConnector;
using Npgsql;

namespace Lordalin.AcmeConnector;

// <summary>Opens the configured Lordalin audit store (SQL Server, MySQL, PostgreSQL or local SQLite)
// and reads/writes settings in its AppKv table.</summary>
public static class AcmeDbAccess
{
    private const string RegPath = @"SOFTWARE\BrivaRia\Lordalin";
    /// <summary>
    /// Entropy passed to DPAPI when the password is unprotected; it must equal the entropy used
    /// when the value was protected, or decryption throws and the password becomes empty.
    /// </summary>
    private static readonly byte[] _liveDbPwdEntropy = Encoding.UTF8.GetBytes("Lordalin-LiveDbPwd-v1");

    private sealed record LiveDbConfig(
        string Type, string Server, int Port, string Database,
        string User, string Password, bool WinAuth, string SqlitePath, bool RequireTls);

    /// <summary>
    /// The caller owns and must dispose the returned connection. Any type other than the three
    /// external names, including a misspelled one, opens SQLite. Errors from Open are not caught
    /// here.
    /// </summary>
    public static DbConnection Open()
    {
        var cfg = Read();
        DbConnection c = cfg.Type switch
        {
            "SqlServer" => new SqlConnection(BuildExternalConnStr(cfg)),
            "MySQL" => new MySqlConnection(BuildExternalConnStr(cfg)),
            "PostgreSQL" => new NpgsqlConnection(BuildExternalConnStr(cfg)),
            _ => OpenSqlite(cfg.SqlitePath)
        };
        c.Open();
        return c;
    }

    public static string GetAppKv(string key, string def = "")
    {
        try
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            string t = DetectType(c);
            // Each dialect has its own quoting, so the column names are wrapped per provider, e.g.
            // `Key` for MySQL and [Key] for SQL Server or SQLite.
            string kq = QuoteIdent("Key", t), vq = QuoteIdent("Value", t);
            cmd.CommandText = $"SELECT {vq} FROM AppKv WHERE {kq} = @k";
            AddParam(cmd, "@k", key);
            var o = cmd.ExecuteScalar();
            // ExecuteScalar gives null when no row matches and DBNull when the column is NULL;
            // both yield def.
            return o is DBNull or null ? def : o.ToString() ?? def;
        }
        catch (Exception ex) { AcmeFileLog.Warn($"GetAppKv({key}) failed: {ex.Message}"); return def; }
    }

    public static void SetAppKv(string key, string value)
    {
        try
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            string t = DetectType(c);
            // Each branch is an upsert that updates the row if the key exists and inserts it
            // otherwise; the MySQL, PostgreSQL and SQLite forms need Key to be a unique or primary
            // key.
            cmd.CommandText = t switch
            {
                "SqlServer" => "MERGE AppKv AS t USING (SELECT @key AS [Key]) AS s ON t.[Key]=s.[Key] WHEN MATCHED THEN UPDATE SET [Value]=@val WHEN NOT MATCHED THEN INSERT ([Key],[Value]) VALUES (@key,@val);",
                "MySQL" => "INSERT INTO AppKv (`Key`,`Value`) VALUES (@key,@val) ON DUPLICATE KEY UPDATE `Value`=@val",
                "PostgreSQL" => "INSERT INTO AppKv (\"Key\",\"Value\") VALUES (@key,@val) ON CONFLICT(\"Key\") DO UPDATE SET \"Value\"=EXCLUDED.\"Value\"",
                _ => "INSERT INTO AppKv ([Key],[Value]) VALUES (@key,@val) ON CONFLICT([Key]) DO UPDATE SET [Value]=excluded.[Value]",
            };
            // On any exception the write is only logged, so the caller gets no signal that the
            // value was not saved.
            AddParam(cmd, "@key", key); AddParam(cmd, "@val", value); cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AcmeFileLog.Warn($"SetAppKv({key}) failed: {ex.Message}"); }
    }

    /// <summary>
    /// A missing or non-numeric value such as "abc" returns def.
    /// </summary>
    public static int GetAppKvInt(string key, int def) => int.TryParse(GetAppKv(key), out var v) ? v : def;
    /// <summary>
    /// Only an empty or missing value returns def; "TRUE" or "1" give true, and any other text,
    /// such as "yes", gives false.
    /// </summary>
    public static bool GetAppKvBool(string key, bool def) { var v = GetAppKv(key); return string.IsNullOrEmpty(v) ? def : v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1"; }

    private static LiveDbConfig Read()
    {
        // Off Windows there is no HKLM or DPAPI: the same values come from environment variables
        // named after the registry values, the password in plain text as AuditLiveDbPassword.
        if (!OperatingSystem.IsWindows()) return ReadFromEnvironment();
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(RegPath);
            // With no registry key, settings default to SQLite at the default path with RequireTls
            // true.
            if (k is null) { AcmeFileLog.Warn(@"Registry path SOFTWARE\BrivaRia\Lordalin not found — defaulting to local SQLite."); return new LiveDbConfig("SQLite", "", 0, "", "", "", false, "", true); }
            string type = k.GetValue("AuditLiveDbType", "SQLite")?.ToString() ?? "SQLite";
            string server = k.GetValue("AuditLiveDbServer", "")?.ToString() ?? "";
            // A non-numeric port or flag throws here, and the catch below turns the whole
            // configuration into the SQLite default.
            int port = Convert.ToInt32(k.GetValue("AuditLiveDbPort", 0) ?? 0);
            string dbName = k.GetValue("AuditLiveDbName", "")?.ToString() ?? "";
            string user = k.GetValue("AuditLiveDbUser", "")?.ToString() ?? "";
            bool winAuth = Convert.ToInt32(k.GetValue("AuditLiveDbWinAuth", 0) ?? 0) != 0;
            string sqlitePath = k.GetValue("AuditDbPath", "")?.ToString() ?? "";
            string tlsValueName = type switch { "SqlServer" => "AuditLiveSqlServerTls", "MySQL" => "AuditLiveMySqlTls", "PostgreSQL" => "AuditLivePostgresTls", _ => "" };
            // TLS stays on unless the provider's value is explicitly 0; a missing value reads as
            // 1.
            bool requireTls = string.IsNullOrEmpty(tlsValueName) || Convert.ToInt32(k.GetValue(tlsValueName, 1) ?? 1) != 0;
            string password = ReadLiveDbPassword(k);
            return new LiveDbConfig(type, server, port, dbName, user, password, winAuth, sqlitePath, requireTls);
        }
        catch (Exception ex) { AcmeFileLog.Error($"Failed to read live-DB config from registry: {ex.Message}"); return new LiveDbConfig("SQLite", "", 0, "", "", "", false, "", true); }
    }

    private static LiveDbConfig ReadFromEnvironment()
    {
        // An empty variable is treated as unset and gives the default.
        static string E(string name, string def = "") => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : def;
        string type = E("AuditLiveDbType", "SQLite");
        string tlsValueName = type switch { "SqlServer" => "AuditLiveSqlServerTls", "MySQL" => "AuditLiveMySqlTls", "PostgreSQL" => "AuditLivePostgresTls", _ => "" };
        // An unparsable port becomes 0, which means the provider's default port. WinAuth is on for
        // any value other than "0".
        return new LiveDbConfig(type, E("AuditLiveDbServer"), int.TryParse(E("AuditLiveDbPort"), out var port) ? port : 0, E("AuditLiveDbName"),
            E("AuditLiveDbUser"), E("AuditLiveDbPassword"), E("AuditLiveDbWinAuth", "0") != "0", E("AuditDbPath"),
            string.IsNullOrEmpty(tlsValueName) || E(tlsValueName, "1") != "0");
    }

    private static string ReadLiveDbPassword(RegistryKey key)
    {
        try
        {
            string? enc = key.GetValue("AuditLiveDbPasswordEnc")?.ToString();
            if (string.IsNullOrEmpty(enc)) return "";
            // The stored value must be base64 of a LocalMachine-scope DPAPI blob, so any account
            // on the same machine can decrypt it. Bad base64 or failed decryption is logged and
            // gives "".
            byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(enc), _liveDbPwdEntropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) { AcmeFileLog.Warn($"Could not decrypt AuditLiveDbPasswordEnc: {ex.Message}"); return ""; }
    }

    /// <summary>
    /// Port 0 omits the port for SQL Server and uses 3306 for MySQL or 5432 for PostgreSQL; e.g.
    /// server db01 with port 1433 gives Server=db01,1433. Open never reaches the throwing branch.
    /// </summary>
    private static string BuildExternalConnStr(LiveDbConfig c) => c.Type switch
    {
        "SqlServer" => c.WinAuth
            ? $"Server={c.Server}{(c.Port > 0 ? "," + c.Port : "")};Database={Db(c.Database)};Integrated Security=true;Encrypt={(c.RequireTls ? "true" : "false")};TrustServerCertificate=false;"
            : $"Server={c.Server}{(c.Port > 0 ? "," + c.Port : "")};Database={Db(c.Database)};User Id={c.User};Password={c.Password};Encrypt={(c.RequireTls ? "true" : "false")};TrustServerCertificate=false;",
        "MySQL" => $"Server={c.Server};Port={(c.Port > 0 ? c.Port : 3306)};Database={Db(c.Database)};User ID={c.User};Password={c.Password};SslMode={(c.RequireTls ? "Required" : "None")};",
        "PostgreSQL" => $"Host={c.Server};Port={(c.Port > 0 ? c.Port : 5432)};Database={Db(c.Database)};Username={c.User};Password={c.Password};SslMode={(c.RequireTls ? "Require" : "Disable")};",
        _ => throw new NotSupportedException("Unknown live DB type: " + c.Type),
    };

    /// <summary>
    /// A blank database name falls back to Lordalin_Audit.
    /// </summary>
    private static string Db(string db) => string.IsNullOrWhiteSpace(db) ? "Lordalin_Audit" : db;

    private static DbConnection OpenSqlite(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // A blank path falls back to Lordalin\audit.db under the machine-wide application data
            // folder.
            path = Path.Combine(common, "Lordalin", "audit.db");
        }
        // Creates the parent folder if it is missing, so SQLite can create the file on first open.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The console's own file is encrypted (Password=); its key, where set, comes from AuditDbKey.
        string key = Environment.GetEnvironmentVariable("AuditDbKey") ?? "";
        return new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path + ";Cache=Shared;" + (key.Length > 0 ? "Password=" + key + ";" : ""));
    }

    /// <summary>
    /// Any connection class other than the three external ones is treated as SQLite.
    /// </summary>
    private static string DetectType(DbConnection c) => c switch { SqlConnection => "SqlServer", MySqlConnection => "MySQL", NpgsqlConnection => "PostgreSQL", _ => "SQLite" };
    /// <summary>
    /// A closing quote inside the name is doubled, e.g. a]b becomes [a]]b].
    /// </summary>
    private static string QuoteIdent(string name, string dbType) => dbType switch { "MySQL" => "`" + name.Replace("`", "``") + "`", "PostgreSQL" => "\"" + name.Replace("\"", "\"\"") + "\"", _ => "[" + name.Replace("]", "]]") + "]" };
    /// <summary>
    /// A null value is sent as DBNull.Value.
    /// </summary>
    private static void AddParam(DbCommand cmd, string name, object? value) { var p = cmd.CreateParameter(); p.ParameterName = name; p.Value = value ?? DBNull.Value; cmd.Parameters.Add(p); }
}
