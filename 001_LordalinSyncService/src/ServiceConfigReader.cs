using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Lordalin.SyncService;

/// <summary>The console's live-database settings as the service reads them.</summary>
public sealed record LiveDbConfig(
    string Type, string Server, int Port, string Database,
    string User, string Password, bool WinAuth, string SqlitePath, bool RequireTls);

/// <summary>
/// Reads the database the console configured from HKLM <c>SOFTWARE\BrivaRia\Lordalin</c>
/// (<c>AuditLiveDb*</c>, <c>AuditDbPath</c>, the per-engine TLS values and the DPAPI-protected
/// <c>AuditLiveDbPasswordEnc</c>), the values the console's AppSettings.Save writes.
/// </summary>
public sealed class ServiceConfigReader
{
    private const string RegPath = @"SOFTWARE\BrivaRia\Lordalin";
    private static readonly byte[] _liveDbPwdEntropy = Encoding.UTF8.GetBytes("Lordalin-LiveDbPwd-v1");

    private readonly ILogger<ServiceConfigReader> _log;

    public ServiceConfigReader(ILogger<ServiceConfigReader> log) { _log = log; }

    /// <summary>
    /// A missing registry key or a read failure gives SQLite with an empty path, which
    /// SyncDbAccess turns into its ProgramData default.
    /// </summary>
    public LiveDbConfig Read()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(RegPath);
            if (k is null) { _log.LogWarning(@"Registry path SOFTWARE\BrivaRia\Lordalin not found — defaulting to local SQLite."); return new LiveDbConfig("SQLite", "", 0, "", "", "", false, "", true); }
            string type = k.GetValue("AuditLiveDbType", "SQLite")?.ToString() ?? "SQLite";
            string server = k.GetValue("AuditLiveDbServer", "")?.ToString() ?? "";
            int port = Convert.ToInt32(k.GetValue("AuditLiveDbPort", 0) ?? 0);
            string dbName = k.GetValue("AuditLiveDbName", "")?.ToString() ?? "";
            string user = k.GetValue("AuditLiveDbUser", "")?.ToString() ?? "";
            bool winAuth = Convert.ToInt32(k.GetValue("AuditLiveDbWinAuth", 0) ?? 0) != 0;
            string sqlitePath = k.GetValue("AuditDbPath", "")?.ToString() ?? "";
            string tlsValueName = type switch { "SqlServer" => "AuditLiveSqlServerTls", "MySQL" => "AuditLiveMySqlTls", "PostgreSQL" => "AuditLivePostgresTls", _ => "" };
            // TLS is required unless the engine's own value is present and zero.
            bool requireTls = string.IsNullOrEmpty(tlsValueName) || Convert.ToInt32(k.GetValue(tlsValueName, 1) ?? 1) != 0;
            string password = ReadLiveDbPassword(k);
            return new LiveDbConfig(type, server, port, dbName, user, password, winAuth, sqlitePath, requireTls);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to read live-DB config from registry.");
            SyncFileLog.Error($"Failed to read live-DB config from registry: {ex.Message}");
            return new LiveDbConfig("SQLite", "", 0, "", "", "", false, "", true);
        }
    }

    /// <summary>The console stores the password DPAPI-protected, machine scope, with the live-DB entropy.</summary>
    private string ReadLiveDbPassword(RegistryKey key)
    {
        try
        {
            string? enc = key.GetValue("AuditLiveDbPasswordEnc")?.ToString();
            if (string.IsNullOrEmpty(enc)) return "";
            byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(enc), _liveDbPwdEntropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Could not decrypt AuditLiveDbPasswordEnc."); return ""; }
    }

    public static string BuildExternalConnStr(LiveDbConfig c) => c.Type switch
    {
        "SqlServer" => c.WinAuth
            ? $"Server={c.Server}{(c.Port > 0 ? "," + c.Port : "")};Database={Db(c.Database)};Integrated Security=true;Encrypt={(c.RequireTls ? "true" : "false")};TrustServerCertificate=false;"
            : $"Server={c.Server}{(c.Port > 0 ? "," + c.Port : "")};Database={Db(c.Database)};User Id={c.User};Password={c.Password};Encrypt={(c.RequireTls ? "true" : "false")};TrustServerCertificate=false;",
        "MySQL" => $"Server={c.Server};Port={(c.Port > 0 ? c.Port : 3306)};Database={Db(c.Database)};User ID={c.User};Password={c.Password};SslMode={(c.RequireTls ? "Required" : "None")};",
        "PostgreSQL" => $"Host={c.Server};Port={(c.Port > 0 ? c.Port : 5432)};Database={Db(c.Database)};Username={c.User};Password={c.Password};SslMode={(c.RequireTls ? "Require" : "Disable")};",
        _ => throw new NotSupportedException("Unknown live DB type: " + c.Type),
    };

    private static string Db(string db) => string.IsNullOrWhiteSpace(db) ? "Lordalin_Audit" : db;
}
