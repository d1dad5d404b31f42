using Lordalin.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lordalin.Tests;

/// <summary>The audit database on each back-end the console supports here (SQL Server cannot run on Mono).</summary>
public class AuditServiceTests
{
    private static void RunAuditJob()
    {
        AuditService.EnsureInitialized();
        Assert.True(AuditService.IsInitialized, AuditService.InitError);

        string target = "t-" + Guid.NewGuid().ToString("N");
        AuditService.Log("TestAction", target, "details", true);
        var rows = AuditService.LoadRecent(50, "TestAction");
        Assert.Contains(rows, r => r.Target == target);

        // Retention: an entry older than the cutoff goes, a newer one stays.
        string oldTarget = "old-" + Guid.NewGuid().ToString("N");
        AuditService.Log("TestAction", oldTarget, "old entry", true);
        using (var conn = AuditService.OpenLiveConnectionPublic())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE AuditLog SET Timestamp = @ts WHERE Target = @t";
            var ts = cmd.CreateParameter(); ts.ParameterName = "@ts"; ts.Value = "2001-01-01 00:00:00 UTC"; cmd.Parameters.Add(ts);
            var t = cmd.CreateParameter(); t.ParameterName = "@t"; t.Value = oldTarget; cmd.Parameters.Add(t);
            Assert.Equal(1, cmd.ExecuteNonQuery());
        }
        // The Logs tab's query: a UTC date range, newest first, and a bad bound is refused.
        var range = AuditService.GetLogs(0, 0, "2000-12-31 00:00:00", "2001-01-02 00:00:00");
        Assert.True(range.ValidationPassed, range.ErrorMessage);
        Assert.Equal(new[] { oldTarget }, range.Events.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["Target"]).ToArray());
        Assert.Equal(target, (string)AuditService.GetLogs(2, 1, null, null).Events.Rows[0]["Target"]);
        Assert.False(AuditService.GetLogs(10, 0, "yesterday", null).ValidationPassed);

        Assert.True(AuditService.PurgeOlderThan(new DateTime(2005, 1, 1)) >= 1);
        var left = AuditService.LoadRecent(1000, "TestAction");
        Assert.DoesNotContain(left, r => r.Target == oldTarget);
        Assert.Contains(left, r => r.Target == target);

        string key = "TestKey-" + Guid.NewGuid().ToString("N");
        Assert.Equal("dflt", AuditService.GetAppKv(key, "dflt"));
        AuditService.SetAppKv(key, "one");
        AuditService.SetAppKv(key, "two");
        Assert.Equal("two", AuditService.GetAppKv(key, "dflt"));

        // A PKI group saved as marked is listed as marked until it is unmarked.
        string group = "G-" + Guid.NewGuid().ToString("N");
        AuditService.SavePkiGroup(group, "CN=" + group + ",DC=lordalin,DC=test", marked: true);
        Assert.Contains(group, AuditService.LoadMarkedPkiGroups());
        AuditService.SetPkiGroupMarked(group, false);
        Assert.DoesNotContain(group, AuditService.LoadMarkedPkiGroups());
        AuditService.DeletePkiGroup(group);
    }

    [Fact]
    public void Sqlite_encrypted_file_logs_queries_purges_and_keeps_app_kv()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lordalin-audit-" + Guid.NewGuid().ToString("N"));
        try
        {
            AuditService.Configure("SQLite", null, dir);
            RunAuditJob();
            AuditService.CloseConnections();

            // The file is encrypted: opening it without the derived key fails.
            using var plain = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(dir, "lordalin.db"));
            plain.Open();
            using var cmd = plain.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM AuditLog";
            Assert.ThrowsAny<Exception>(() => cmd.ExecuteScalar());
        }
        finally
        {
            AuditService.CloseConnections();
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// The core tests' own database (<see cref="Db"/>) on the server of the given connection, created
    /// when missing, so they never share tables with the sync service's tests that may run alongside.
    /// </summary>
    private const string Db = "lordalin_core_test";

    private static string OwnDatabase(System.Data.Common.DbConnection conn, System.Data.Common.DbConnectionStringBuilder csb)
    {
        using (conn)
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            bool pg = conn is Npgsql.NpgsqlConnection;
            cmd.CommandText = pg ? "SELECT 1 FROM pg_database WHERE datname = '" + Db + "'" : "SELECT 1";
            if (!pg || cmd.ExecuteScalar() == null)
            {
                cmd.CommandText = pg ? "CREATE DATABASE " + Db : "CREATE DATABASE IF NOT EXISTS " + Db;
                cmd.ExecuteNonQuery();
            }
        }
        csb["Database"] = Db;
        return csb.ConnectionString;
    }

    [Fact]
    public void PostgreSql_logs_queries_purges_and_keeps_app_kv()
    {
        var cs = Environment.GetEnvironmentVariable("LORDALIN_TEST_PG");
        if (string.IsNullOrEmpty(cs)) return;
        AuditService.Configure("PostgreSQL", OwnDatabase(new Npgsql.NpgsqlConnection(cs), new Npgsql.NpgsqlConnectionStringBuilder(cs)));
        try { RunAuditJob(); } finally { AuditService.CloseConnections(); }
    }

    [Fact]
    public void MariaDb_logs_queries_purges_and_keeps_app_kv()
    {
        var cs = Environment.GetEnvironmentVariable("LORDALIN_TEST_MYSQL");
        if (string.IsNullOrEmpty(cs)) return;
        AuditService.Configure("MySQL", OwnDatabase(new MySqlConnector.MySqlConnection(cs), new MySqlConnector.MySqlConnectionStringBuilder(cs)));
        try { RunAuditJob(); } finally { AuditService.CloseConnections(); }
    }
}
