using System.Data.Common;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Lordalin.Services;
using Lordalin.Stubs.Ca;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using MySqlConnector;
using Npgsql;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lordalin.SyncService.Tests;

/// <summary>
/// One test's world: a private Mono registry (MONO_REGISTRY_PATH) holding the console's
/// live-DB values, a database with the console's tables, a stand-in CA store in a temp
/// folder (LORDALIN_CA_STORE) with LORDALIN-CA1 on ca1.lordalin.test, and the service's host.
/// </summary>
internal sealed class SyncTestEnv : IDisposable
{
    public const string CaHost = "ca1.lordalin.test", CaName = "LORDALIN-CA1", TestDb = "lordalin_sync_test";
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "lordalin-sync-" + Guid.NewGuid().ToString("N"));
    public readonly string Engine;
    public readonly LogCapture Log = new();
    private string _extConnStr = "";

    static SyncTestEnv()
    {
        // Mono reads this once, at the first registry access: the tests never touch the machine's store.
        var reg = Path.Combine(Path.GetTempPath(), "lordalin-sync-tests-registry-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", reg);
    }

    public SyncTestEnv(string engine = "SQLite", bool withTables = true)
    {
        Engine = engine;
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable(CaStore.EnvStore, Path.Combine(Dir, "ca"));
        SyncFileLog.SetLogDir(Path.Combine(Dir, "logs"));
        using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BrivaRia\Lordalin");
        foreach (var n in k.GetValueNames()) k.DeleteValue(n);
        k.SetValue("AuditLiveDbType", engine);
        if (engine == "SQLite")
        {
            k.SetValue("AuditDbPath", Path.Combine(Dir, "audit.db"));
        }
        else
        {
            var cs = Environment.GetEnvironmentVariable(engine == "MySQL" ? "LORDALIN_TEST_MYSQL" : "LORDALIN_TEST_PG")
                     ?? throw new InvalidOperationException("LORDALIN_TEST_MYSQL / LORDALIN_TEST_PG not set");
            var b = new DbConnectionStringBuilder { ConnectionString = cs };
            string V(params string[] names) => names.Where(b.ContainsKey).Select(n => b[n]?.ToString() ?? "").FirstOrDefault() ?? "";
            k.SetValue("AuditLiveDbServer", V("Host", "Server"));
            k.SetValue("AuditLiveDbPort", int.TryParse(V("Port"), out var port) ? port : 0, RegistryValueKind.DWord);
            // A database of their own, so the console's tests (whose migrations drop and rebuild
            // CaCertSync) cannot race these on the shared server.
            _extConnStr = cs;
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = engine == "MySQL" ? "CREATE DATABASE IF NOT EXISTS " + TestDb : $"SELECT 1 FROM pg_database WHERE datname = '{TestDb}'";
                if (cmd.ExecuteScalar() is null && engine != "MySQL") { cmd.CommandText = "CREATE DATABASE " + TestDb; cmd.ExecuteNonQuery(); }
            }
            b["Database"] = TestDb;
            k.SetValue("AuditLiveDbName", TestDb);
            k.SetValue("AuditLiveDbUser", V("Username", "User ID"));
            k.SetValue(engine == "MySQL" ? "AuditLiveMySqlTls" : "AuditLivePostgresTls", 0, RegistryValueKind.DWord);
            // As the console's AppSettings.SaveLiveDbPassword stores it.
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(V("Password")), Encoding.UTF8.GetBytes("Lordalin-LiveDbPwd-v1"), DataProtectionScope.LocalMachine);
            k.SetValue("AuditLiveDbPasswordEnc", Convert.ToBase64String(enc));
            _extConnStr = b.ConnectionString;
        }
        k.Flush();
        if (withTables)
        {
            // The console's own schema set-up (AuditService), as when its live database is configured. Its
            // SQLite file is encrypted, which the service's SQLite branch does not open: on the test's plain
            // file the console's migration runner runs directly.
            AuditService.Configure(engine, _extConnStr);
            if (engine == "SQLite")
            {
                using var c = Open();
                typeof(AuditService).GetMethod("ApplyMigrations", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { c });
            }
            else
            {
                AuditService.EnsureInitialized();
                if (!AuditService.IsInitialized) throw new InvalidOperationException(AuditService.InitError);
            }
            // Rows of a previous run on the server databases.
            Exec("DELETE FROM CaCertSync WHERE SourceCa = @ca", "@ca", CaHost);
            Exec("DELETE FROM CaSyncState WHERE SourceCa = @ca", "@ca", CaHost);
            Exec("DELETE FROM PkiServers WHERE Name = @ca", "@ca", CaHost);
            Exec("INSERT INTO PkiServers (Name, Role) VALUES (@ca, 'Issuing CA')", "@ca", CaHost);
        }
    }

    /// <summary>Points the registry at a PostgreSQL port where nothing listens.</summary>
    public static SyncTestEnv Unreachable()
    {
        var env = new SyncTestEnv("SQLite", withTables: false);
        using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BrivaRia\Lordalin");
        k.SetValue("AuditLiveDbType", "PostgreSQL");
        k.SetValue("AuditLiveDbServer", "127.0.0.1");
        k.SetValue("AuditLiveDbPort", 1, RegistryValueKind.DWord);
        k.SetValue("AuditLivePostgresTls", 0, RegistryValueKind.DWord);
        return env;
    }

    public DbConnection Open()
    {
        DbConnection c = Engine switch
        {
            "MySQL" => new MySqlConnection(_extConnStr),
            "PostgreSQL" => new NpgsqlConnection(_extConnStr),
            _ => new SqliteConnection("Data Source=" + Path.Combine(Dir, "audit.db")),
        };
        c.Open();
        return c;
    }

    public void Exec(string sql, params object[] nameValues) => Exec(sql, false, nameValues);

    private void Exec(string sql, bool ignoreErrors, params object[] nameValues)
    {
        try
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = (string)nameValues[i];
                p.Value = nameValues[i + 1];
                cmd.Parameters.Add(p);
            }
            cmd.ExecuteNonQuery();
        }
        catch when (ignoreErrors) { }
    }

    /// <summary>CaCertSync rows of the test CA: RequestId → (RequestStatus, ExistsOnCa, SanValues, Email).</summary>
    public Dictionary<long, (string Status, bool Exists, string San, string Email, string FirstSeen)> Rows()
    {
        var d = new Dictionary<long, (string, bool, string, string, string)>();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT RequestId, RequestStatus, ExistsOnCa, SanValues, Email, FirstSeenUtc FROM CaCertSync WHERE SourceCa = @ca";
        var p = cmd.CreateParameter(); p.ParameterName = "@ca"; p.Value = CaHost; cmd.Parameters.Add(p);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            d[Convert.ToInt64(r.GetValue(0))] = (r.GetString(1), Convert.ToBoolean(r.GetValue(2)), r.GetString(3), r.GetString(4), r.GetString(5));
        return d;
    }

    // ── the stand-in CA ────────────────────────────────────────────────────

    public void CreateCa() => CaAuthority.CreateCa(CaHost, CaName,
        new[] { new CaTemplate { Name = "WebServer", Eku = { "1.3.6.1.5.5.7.3.1" } }, new CaTemplate { Name = "Approval", PendAllRequests = true } }, "");

    /// <summary>Submits a CSR for CN=<paramref name="cn"/> with the given SAN entries; returns the request id.</summary>
    public int Submit(string cn, string template = "WebServer", params string[] sans)
    {
        using var rsa = RSA.Create();
        rsa.KeySize = 2048;
        var exts = sans.Length == 0 ? new List<(string, bool, byte[])>() : new List<(string, bool, byte[])> { (CaCrypto.OidSan, false, CaCrypto.BuildSan(sans)) };
        var csr = CaCrypto.CreateCsr(rsa, CaCrypto.EncodeName("CN=" + cn + ", O=Lordalin"), exts);
        return CaStore.Update(CaName, db => CaAuthority.Submit(db, Convert.ToBase64String(csr), "CertificateTemplate:" + template).RequestId);
    }

    public void DeleteOnCa(int requestId) => CaStore.Update(CaName, db => { CaAuthority.DeleteRow(db, requestId); return 0; });

    // ── the service ────────────────────────────────────────────────────────

    /// <summary>The service's host as Program builds it, with the CPU/RAM readings fixed and the log captured.</summary>
    public IHost BuildHost(float cpuFree = 100, float ramFree = 100) =>
        Program.CreateHostBuilder(Array.Empty<string>())
            .ConfigureLogging(l => { l.ClearProviders(); l.AddProvider(Log); l.SetMinimumLevel(LogLevel.Debug); })
            .ConfigureServices(s => s.AddSingleton<ResourceMonitor>(new FixedResources(cpuFree, ramFree)))
            .Build();

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch { }
    }

    private sealed class FixedResources : ResourceMonitor
    {
        private readonly float _cpu, _ram;
        public FixedResources(float cpu, float ram) { _cpu = cpu; _ram = ram; }
        public override float SampleCpuFreePct() => _cpu;
        public override float SampleMemoryFreePct() => _ram;
    }
}

/// <summary>Collects the service's log lines.</summary>
internal sealed class LogCapture : ILoggerProvider
{
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new();
    public ILogger CreateLogger(string categoryName) => new L(this);
    public void Dispose() { }

    public bool WaitFor(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (Lines.Any(l => l.Contains(text))) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    private sealed class L : ILogger
    {
        private readonly LogCapture _p;
        public L(LogCapture p) { _p = p; }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => _p.Lines.Enqueue($"{logLevel}: {formatter(state, exception)} {exception?.Message}");
    }
}
