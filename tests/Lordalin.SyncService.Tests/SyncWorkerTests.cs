using System.Reflection;
using Lordalin.Stubs.Ca;
using Xunit;

namespace Lordalin.SyncService.Tests;

public class SyncWorkerTests
{
    /// <summary>One CA pass, as the tick runs it for one CA (SyncWorker.ProcessCa).</summary>
    private static bool ProcessCa(IHost host, string ca) =>
        (bool)typeof(SyncWorker).GetMethod("ProcessCa", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(host.Services.GetServices<IHostedService>().OfType<SyncWorker>().Single(), new object[] { ca, CancellationToken.None })!;

    private static CertSyncRepo.SyncState State(IHost host) =>
        host.Services.CreateScope().ServiceProvider.GetRequiredService<CertSyncRepo>().LoadState(SyncTestEnv.CaHost);

    [Fact]
    public async Task Initial_phase_imports_the_CA_rows_on_the_first_tick()
    {
        using var env = new SyncTestEnv();
        env.CreateCa();
        var web = env.Submit("web1.lordalin.test", "WebServer",
            "dns:web1.lordalin.test", "ip:10.0.0.5", "rfc822:web1@lordalin.test", "upn:web1@lordalin.test", "uri:https://web1.lordalin.test/");
        var pending = env.Submit("pend.lordalin.test", "Approval");
        var second = env.Submit("web2.lordalin.test");

        // Both readings at the 15% floor still let the tick run.
        using var host = env.BuildHost(cpuFree: 15, ramFree: 15);
        await host.StartAsync();
        Assert.True(env.Log.WaitFor("Initial: imported"), string.Join("\n", env.Log.Lines));
        await host.StopAsync();

        var rows = env.Rows();
        Assert.Equal("Issued", rows[web].Status);
        Assert.Equal("Issued", rows[second].Status);
        Assert.Equal("Pending", rows[pending].Status);
        Assert.Equal("web1@lordalin.test", rows[web].Email);
        Assert.Equal(new[] { "dns:web1.lordalin.test", "ip:10.0.0.5", "rfc822:web1@lordalin.test", "upn:web1@lordalin.test", "uri:https://web1.lordalin.test/" },
            System.Text.Json.JsonSerializer.Deserialize<string[]>(rows[web].San)!.OrderBy(s => s, StringComparer.Ordinal));
        var st = State(host);
        Assert.Equal(("Initial", (long)second, (long)second, 3L), (st.Phase, st.CursorRequestId, st.HighWaterMark, st.RowsImported));
    }

    [Fact]
    public void Verify_phase_marks_a_row_gone_from_the_CA_then_rewinds_to_Initial()
    {
        using var env = new SyncTestEnv();
        env.CreateCa();
        var ids = Enumerable.Range(0, 3).Select(i => env.Submit($"host{i}.lordalin.test")).ToArray();
        using var host = env.BuildHost();

        Assert.True(ProcessCa(host, SyncTestEnv.CaHost));          // imports the three rows
        Assert.True(ProcessCa(host, SyncTestEnv.CaHost));          // caught up: switches to Verify
        Assert.Equal(("Verify", 0L), (State(host).Phase, State(host).CursorRequestId));

        env.DeleteOnCa(ids[1]);
        Assert.True(ProcessCa(host, SyncTestEnv.CaHost));          // a row gone counts as activity
        var rows = env.Rows();
        Assert.Equal(new[] { true, false, true }, ids.Select(i => rows[i].Exists));
        Assert.Equal(1, State(host).RowsVerifiedGone);

        Assert.False(ProcessCa(host, SyncTestEnv.CaHost));         // nothing left to check
        var st = State(host);
        Assert.Equal(("Initial", (long)ids[2], (long)ids[2]), (st.Phase, st.CursorRequestId, st.HighWaterMark));

        // A row issued after the rewind is picked up from the high-water mark.
        var late = env.Submit("late.lordalin.test");
        Assert.True(ProcessCa(host, SyncTestEnv.CaHost));
        Assert.True(env.Rows()[late].Exists);

        // The next Verify pass finds the same row still gone: not counted again, so the pass is quiet.
        ProcessCa(host, SyncTestEnv.CaHost);                       // caught up: switches to Verify
        Assert.False(ProcessCa(host, SyncTestEnv.CaHost));
        Assert.Equal(1, State(host).RowsVerifiedGone);
    }

    [Fact]
    public void A_row_whose_upsert_failed_in_Initial_is_imported_after_the_Verify_rewind()
    {
        using var env = new SyncTestEnv();
        env.CreateCa();
        var ids = Enumerable.Range(0, 3).Select(i => env.Submit($"host{i}.lordalin.test")).ToArray();
        using var host = env.BuildHost();

        // The database refuses the middle row once (as during a brief outage).
        env.Exec($"CREATE TRIGGER fail_once BEFORE INSERT ON CaCertSync WHEN NEW.RequestId = {ids[1]} BEGIN SELECT RAISE(ABORT, 'refused'); END");
        Assert.True(ProcessCa(host, SyncTestEnv.CaHost));
        Assert.False(env.Rows().ContainsKey(ids[1]));
        env.Exec("DROP TRIGGER fail_once");

        ProcessCa(host, SyncTestEnv.CaHost);                       // caught up: switches to Verify
        ProcessCa(host, SyncTestEnv.CaHost);                       // verifies the two imported rows
        ProcessCa(host, SyncTestEnv.CaHost);                       // pass complete: rewinds to Initial
        ProcessCa(host, SyncTestEnv.CaHost);
        Assert.True(env.Rows().ContainsKey(ids[1]), $"row {ids[1]} never imported; hwm={State(host).HighWaterMark}");
    }

    [Theory]
    [InlineData(14.9f, 100f)]
    [InlineData(100f, 14.9f)]
    public async Task A_tick_is_skipped_when_free_CPU_or_RAM_is_under_15_percent(float cpu, float ram)
    {
        using var env = new SyncTestEnv();
        env.CreateCa();
        env.Submit("web1.lordalin.test");
        using var host = env.BuildHost(cpu, ram);
        await host.StartAsync();
        Assert.True(env.Log.WaitFor("Throttled:"));
        await host.StopAsync();
        Assert.Empty(env.Rows());
        Assert.DoesNotContain(env.Log.Lines, l => l.Contains("Processing CA"));
    }

    [Fact]
    public void Back_off_ladder_stretches_quiet_CAs_and_activity_resets_it()
    {
        using var env = new SyncTestEnv();
        using var host = env.BuildHost();
        var worker = host.Services.GetServices<IHostedService>().OfType<SyncWorker>().Single();
        var update = typeof(SyncWorker).GetMethod("UpdateBackoff", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var next = (Dictionary<string, DateTime>)typeof(SyncWorker).GetField("_nextEligibleUtc", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(worker)!;
        int Delay(bool activity)
        {
            update.Invoke(worker, new object[] { "ca1", activity });
            return (int)Math.Round((next["ca1"] - DateTime.UtcNow).TotalSeconds);
        }

        var quiet = Enumerable.Range(0, 10).Select(_ => Delay(false)).ToArray();
        Assert.Equal(new[] { 15, 30, 30, 60, 60, 120, 120, 300, 300, 300 }, quiet);
        Assert.Equal(15, Delay(true));
        Assert.Equal(15, Delay(false));
    }

    [Fact]
    public async Task An_unreachable_database_is_logged_and_retried_without_touching_the_CAs()
    {
        using var env = SyncTestEnv.Unreachable();
        using var host = env.BuildHost();
        await host.StartAsync();
        Assert.True(env.Log.WaitFor("DB write probe failed (attempt 1/5)"));
        await host.StopAsync();
        Assert.DoesNotContain(env.Log.Lines, l => l.Contains("Throttled") || l.Contains("Tick:") || l.Contains("LoadCaServers"));
        Assert.Contains("DB write probe failed (attempt 1/5)", File.ReadAllText(Path.Combine(env.Dir, "logs", "sync-service-db.log")));
    }
}
