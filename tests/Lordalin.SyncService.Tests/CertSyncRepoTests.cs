using Xunit;

namespace Lordalin.SyncService.Tests;

public class CertSyncRepoTests
{
    public static IEnumerable<object[]> Engines()
    {
        yield return new object[] { "SQLite" };
        if (Environment.GetEnvironmentVariable("LORDALIN_TEST_PG") is { Length: > 0 }) yield return new object[] { "PostgreSQL" };
        if (Environment.GetEnvironmentVariable("LORDALIN_TEST_MYSQL") is { Length: > 0 }) yield return new object[] { "MySQL" };
    }

    /// <summary>
    /// The engine's upserts through the registry settings the console writes: a second UpsertRow
    /// updates the row in place (FirstSeenUtc kept) and revives a row marked missing; SaveState
    /// overwrites the CA's one state row.
    /// </summary>
    [Theory]
    [MemberData(nameof(Engines))]
    public void Upserts_update_in_place_on_each_engine(string engine)
    {
        using var env = new SyncTestEnv(engine);
        using var host = env.BuildHost();
        var repo = host.Services.CreateScope().ServiceProvider.GetRequiredService<CertSyncRepo>();
        var row = new CertViewRow { RequestId = 7, Disposition = 20, SerialNumber = "61000000070a", CommonName = "web7", Requester = "" , CallerName = @"LORDALIN\svc" };

        Assert.True(repo.UpsertRow(SyncTestEnv.CaHost, row));
        var first = env.Rows()[7];
        Assert.True(repo.MarkMissing(SyncTestEnv.CaHost, 7));
        Assert.False(repo.MarkMissing(SyncTestEnv.CaHost, 7));     // already gone: not newly gone
        Assert.False(env.Rows()[7].Exists);
        Thread.Sleep(1100);
        row.Disposition = 21;
        Assert.True(repo.UpsertRow(SyncTestEnv.CaHost, row));
        var again = env.Rows();
        Assert.Single(again);
        Assert.Equal(("Revoked", true, first.FirstSeen), (again[7].Status, again[7].Exists, again[7].FirstSeen));

        repo.SaveState(SyncTestEnv.CaHost, "Initial", 7, 7, 1, 0, null, 9, 0);
        string LastOk() { using var c = env.Open(); using var q = c.CreateCommand(); q.CommandText = "SELECT LastOkUtc FROM CaSyncState"; return (string)q.ExecuteScalar()!; }
        var ok = LastOk();
        Thread.Sleep(1100);
        repo.SaveState(SyncTestEnv.CaHost, "Verify", 3, 7, 1, 2, "x", 9, 8, ok: false);
        Assert.Equal(ok, LastOk());                                 // a failed run leaves it
        Assert.Equal(new CertSyncRepo.SyncState(SyncTestEnv.CaHost, "Verify", 3, 7, 1, 2, 9, 8), repo.LoadState(SyncTestEnv.CaHost));
        Assert.Equal(new long[] { 7 }, repo.ListVerifyBatch(SyncTestEnv.CaHost, 3, 50));
    }
}
