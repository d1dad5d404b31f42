namespace Lordalin.SyncService;

/// <summary>
/// Background loop: every tick, sample local CPU + memory-free, then for each CA returned
/// by <see cref="SyncDbAccess.LoadCaServers"/> run one Initial OR Verify batch via
/// <see cref="CertViewReader"/> + <see cref="CertSyncRepo"/>.
///
/// Throttle gate: skip the tick entirely when CPU-free or RAM-free is below
/// <see cref="MinFreeCpuPct"/> / <see cref="MinFreeRamPct"/>.
/// </summary>
public sealed class SyncWorker : BackgroundService
{
    /// <summary>How often the master loop wakes up. Cheap (just a perf-counter sample).</summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Back-off ladder per-CA: seconds until the next probe, indexed by the number of
    /// CONSECUTIVE empty ticks for the CA (0-based). The last entry is the steady-state
    /// interval. Any activity resets the streak to 0 and the CA goes back to 15s.
    /// </summary>
    private static readonly int[] BackoffLadderSeconds =
    {
        15, 15,
        30, 30,
        60, 60,
        120, 120,
        300
    };

    /// <summary>
    /// When the DB has been unreachable for this many consecutive probes, the worker
    /// calls Environment.Exit(1) so the Service Control Manager's failure-recovery
    /// action restarts the process and reconnects cleanly.
    /// With DbRetryInterval=60s, 5 failed probes = ~5 min of downtime before the restart.
    /// </summary>
    private const int MaxDbFailuresBeforeRestart = 5;

    /// <summary>
    /// DB-unreachable loop: while the probe fails, sleep this long before the next
    /// probe so a DB that's down for hours doesn't drown the log with identical lines.
    /// </summary>
    private static readonly TimeSpan DbRetryInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The tick is skipped if either free CPU or free RAM is under 15%; both must be at least 15%
    /// for a tick to run.
    /// </summary>
    private const float MinFreeCpuPct = 15f;
    private const float MinFreeRamPct = 15f;
    /// <summary>Maximum number of CAs processed concurrently per tick.</summary>
    private const int MaxConcurrentCas = 2;

    /// <summary>Rows pulled per Initial-phase batch (per tick).</summary>
    private const int RowsPerInitialBatch = 250;

    /// <summary>Rows verified per Verify-phase batch (per tick).</summary>
    private const int RowsPerVerifyBatch = 50;

    private readonly ILogger<SyncWorker> _log;
    private readonly ResourceMonitor _res;
    private readonly SyncDbAccess _db;
    private readonly IServiceProvider _sp;
    /// <summary>
    /// This counter only changes on the single ExecuteAsync loop, so it needs no locking.
    /// </summary>
    private int _consecutiveDbFailures;

    /// <summary>Bounded concurrency limiter — capped at <see cref="MaxConcurrentCas"/>.</summary>
    private readonly SemaphoreSlim _caGate = new(MaxConcurrentCas, MaxConcurrentCas);

    /// <summary>
    /// Per-CA back-off state, keyed by SourceCa. <see cref="_emptyTickCount"/> is the
    /// number of CONSECUTIVE ticks where this CA returned nothing.
    /// <see cref="_nextEligibleUtc"/> is the next tick time at which ProcessCa is allowed
    /// to actually run for this CA — ticks before that are silent skips.
    /// </summary>
    private readonly Dictionary<string, int> _emptyTickCount = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These dictionaries are written from concurrent CA tasks through UpdateBackoff, and
    /// Dictionary is not thread-safe, so the tasks call UpdateBackoff under a lock on this one.
    /// </summary>
    private readonly Dictionary<string, DateTime> _nextEligibleUtc = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Track the last LogPath we successfully applied so a change in Settings flips
    /// the folder on the next tick instead of only after a service restart.
    /// </summary>
    private string _lastLogDirApplied = "";

    public SyncWorker(ILogger<SyncWorker> log, ResourceMonitor res, SyncDbAccess db, IServiceProvider sp)
    {
        _log = log;
        _res = res;
        _db = db;
        _sp = sp;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("Lordalin CA DB Sync service starting. Tick {Sec}s, min free CPU {Cpu}%, min free RAM {Ram}%, max concurrent CAs {N}.",
            TickInterval.TotalSeconds, MinFreeCpuPct, MinFreeRamPct, MaxConcurrentCas);
        SyncFileLog.Info($"Service starting. Tick {TickInterval.TotalSeconds}s, min free CPU {MinFreeCpuPct}%, min free RAM {MinFreeRamPct}%, max concurrent CAs {MaxConcurrentCas}. Logs at {SyncFileLog.LogDir}.");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Each pass waits 15s by default; while the database is down it waits DbRetryInterval
            // instead.
            TimeSpan nextDelay = TickInterval;
            try
            {
                // Always probe DB first — even when we'd otherwise throttle on CPU/RAM, a DB
                // outage should still be announced in the log.
                if (!ProbeDb(out var dbError))
                {
                    _consecutiveDbFailures++;
                    var msg = $"DB write probe failed (attempt {_consecutiveDbFailures}/{MaxDbFailuresBeforeRestart}): {dbError}";
                    _log.LogError("{Msg}", msg);
                    SyncFileLog.Db(msg);
                    SyncFileLog.Error(msg);

                    if (_consecutiveDbFailures >= MaxDbFailuresBeforeRestart)
                    {
                        // A non-zero exit lets the Service Control Manager's recovery action
                        // restart the process with fresh connection state.
                        var exMsg = $"DB unreachable for {MaxDbFailuresBeforeRestart} consecutive probes — exiting so SCM recovery restarts the service.";
                        _log.LogCritical("{Msg}", exMsg);
                        SyncFileLog.Db(exMsg);
                        SyncFileLog.Error(exMsg);
                        // Environment.Exit ends the process at once, without the host's graceful
                        // shutdown.
                        Environment.Exit(1);
                        return; // unreachable, keeps the compiler happy
                    }

                    // Slow the retry loop while we're waiting for DB to come back.
                    nextDelay = DbRetryInterval;
                }
                else
                {
                    // The failure count resets only after a successful probe, so only consecutive
                    // failures lead to a restart.
                    if (_consecutiveDbFailures > 0)
                    {
                        var rec = $"DB connectivity restored after {_consecutiveDbFailures} failed probe(s).";
                        _log.LogInformation("{Msg}", rec);
                        SyncFileLog.Db(rec);
                        SyncFileLog.Info(rec);
                        _consecutiveDbFailures = 0;
                    }

                    // Pick up a log path change pushed through AppKv.
                    RefreshLogDirFromAppKv();

                    var cpuFree = _res.SampleCpuFreePct();
                    var ramFree = _res.SampleMemoryFreePct();

                    // When throttled, the back-off state is left alone, so CAs keep their
                    // next-eligible times.
                    if (cpuFree < MinFreeCpuPct || ramFree < MinFreeRamPct)
                        _log.LogInformation("Throttled: free CPU {Cpu:F1}%, free RAM {Ram:F1}%. Skipping this tick.", cpuFree, ramFree);
                    else
                        await TickAsync(cpuFree, ramFree, stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                break; // graceful shutdown
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Tick failed.");
            }
            // Both a throttled tick and a failed tick still wait the full delay before looping, so
            // a repeating exception cannot spin the loop.
            try { await Task.Delay(nextDelay, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        _log.LogInformation("Lordalin CA DB Sync service stopped cleanly.");
    }

    /// <summary>
    /// Lightweight DB readiness probe — runs at the head of every tick with a plain
    /// <c>SELECT 1</c>. Returns true on success; on failure <paramref name="error"/> holds
    /// the exception message.
    /// </summary>
    private bool ProbeDb(out string error)
    {
        try
        {
            using var conn = _db.Open();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "SELECT 1";
            cmd.ExecuteScalar();
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Read the LogPath value from AppKv and switch SyncFileLog to that folder.
    /// Empty/missing = revert to the default folder.
    /// Logs the transition so an operator scanning sync-service.log sees the move.
    /// </summary>
    private void RefreshLogDirFromAppKv()
    {
        try
        {
            var raw = (_db.GetAppKv("LogPath") ?? "").Trim();
            // The compare ignores case, so a change only in letter case neither moves the folder
            // nor logs a line.
            if (string.Equals(raw, _lastLogDirApplied, StringComparison.OrdinalIgnoreCase))
                return; // unchanged — skip the redundant log line

            SyncFileLog.SetLogDir(raw);
            _lastLogDirApplied = raw;
            var effective = SyncFileLog.LogDir;
            _log.LogInformation("Diagnostic log folder set to '{Dir}'.", effective);
            SyncFileLog.Info($"Diagnostic log folder set to '{effective}' (AppKv LogPath='{raw}').");
        }
        catch (Exception ex)
        {
            // LogPath is purely optional — don't tear down the tick over it.
            _log.LogDebug(ex, "RefreshLogDirFromAppKv failed.");
        }
    }

    private async Task TickAsync(float cpuFree, float ramFree,
        CancellationToken ct)
    {
        var allCas = _db.LoadCaServers();
        if (allCas.Count == 0)
        {
            _log.LogDebug("No CA servers configured — nothing to sync.");
            return;
        }

        _log.LogDebug("Tick: CPU free {Cpu:F1}%, RAM free {Ram:F1}%, CAs: {List}",
            cpuFree, ramFree, string.Join(", ", allCas));
        SyncFileLog.Info($"Tick: CPU free {cpuFree:F1}%, RAM free {ramFree:F1}%, CAs=[{string.Join(", ", allCas)}]");

        // Filter to CAs whose back-off has elapsed. The rest get a silent skip, and don't
        // consume a concurrency slot.
        var nowUtc = DateTime.UtcNow;
        // A CA with no entry yet is eligible at once. Entries for CAs dropped from PkiServers are
        // kept but never read.
        var eligible = allCas.Where(ca => !_nextEligibleUtc.TryGetValue(ca, out var next) || nowUtc >= next).ToList();
        if (eligible.Count < allCas.Count)
        {
            var skipped = allCas.Except(eligible, StringComparer.OrdinalIgnoreCase).ToList();
            SyncFileLog.Info($"Backoff: skipping {skipped.Count} CA(s) this tick — [{string.Join(", ", skipped)}]");
        }

        var tasks = eligible.Select(async ca =>
        {
            // WaitAsync throws on cancellation before the try block, so Release runs only for
            // slots that were actually taken.
            await _caGate.WaitAsync(ct);
            try
            {
                // ProcessCa is blocking work — push it to the thread pool.
                var hadActivity = await Task.Run(() => ProcessCa(ca, ct), ct);
                // The back-off is not updated when ProcessCa throws, so that CA stays eligible on
                // the next tick.
                lock (_nextEligibleUtc) UpdateBackoff(ca, hadActivity);
            }
            finally { _caGate.Release(); }
        });
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Update the per-CA empty-tick streak counter + the next-eligible timestamp.
    /// Empty result bumps the streak (capped at the end of <see cref="BackoffLadderSeconds"/>),
    /// activity resets the streak to zero so the CA returns to the 15s fast cadence.
    /// </summary>
    private void UpdateBackoff(string sourceCa, bool hadActivity)
    {
        int streak;
        if (hadActivity)
        {
            streak = 0;
        }
        else
        {
            _emptyTickCount.TryGetValue(sourceCa, out var prev);
            // The streak index is capped at the last ladder slot. Example: the 1st and 2nd empty
            // ticks give 15s, the 3rd gives 30s, and the 8th onward gives 300s.
            streak = Math.Min(prev + 1, BackoffLadderSeconds.Length - 1);
        }
        _emptyTickCount[sourceCa] = streak;

        var delaySecs = BackoffLadderSeconds[streak];
        _nextEligibleUtc[sourceCa] = DateTime.UtcNow.AddSeconds(delaySecs);

        // Only delays longer than the 15s tick are logged, which avoids a line on every
        // fast-cadence tick.
        if (delaySecs > (int)TickInterval.TotalSeconds)
            SyncFileLog.Info($"CA '{sourceCa}': quiet — next probe in {delaySecs}s (empty-tick streak={streak}).");
    }

    /// <returns><c>true</c> if this CA produced any activity (imported rows, a cursor move, or gone markers); <c>false</c> on quiescence.</returns>
    private bool ProcessCa(string sourceCa, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return false;

        // The scope is never disposed, so scoped services resolved here live until the root
        // provider is disposed.
        var scope = _sp.CreateScope();
        var discovery = scope.ServiceProvider.GetRequiredService<CaDiscovery>();
        var repo      = scope.ServiceProvider.GetRequiredService<CertSyncRepo>();

        var caConfig = discovery.ResolveConfig(sourceCa);
        if (string.IsNullOrEmpty(caConfig))
        {
            // Persist the failure so the dashboard reflects the actual outcome.
            _log.LogWarning("No AD Enrollment Services entry found for CA '{Ca}' — skipping.", sourceCa);
            // Saving here resets phase and cursor to zero and wipes the saved counters for this
            // CA.
            repo.SaveState(sourceCa, "Initial", 0, 0, 0, 0,
                "No AD Enrollment Services entry found.", 0, 0, ok: false);
            return false;
        }

        // Yield when the foreground app is actively querying this CA; markers older
        // than two minutes are treated as stale.
        if (_db.IsCaBusy(sourceCa, caConfig, TimeSpan.FromMinutes(2)))
        {
            _log.LogDebug("CA '{Ca}' is busy (foreground Cert Finder search in progress) — skipping this tick.", sourceCa);
            return false;
        }

        var state = repo.LoadState(sourceCa);
        _log.LogDebug("Processing CA '{Ca}' ({Cfg}) — phase={Phase}, cursor={Cursor}, hwm={Hwm}, caMax={Max}.",
            sourceCa, caConfig, state.Phase, state.CursorRequestId, state.HighWaterMark, state.CaMaxRequestId);

        // Refresh caMax cheaply with a single max-RequestID read.
        var caMax = state.CaMaxRequestId;
        using (var probe = new CertViewReader(_log))
        {
            if (probe.Open(caConfig))
            {
                var maxNow = probe.GetMaxRequestId();
                // caMax only moves up; a failed probe or a lower reading keeps the stored value.
                if (maxNow > caMax) caMax = maxNow;
            }
        }
        state = state with { CaMaxRequestId = caMax };

        // Second reader for the actual import, disposed when this method returns.
        using var reader = new CertViewReader(_log);
        if (!reader.Open(caConfig))
        {
            repo.SaveState(sourceCa, state.Phase, state.CursorRequestId, state.HighWaterMark,
                state.RowsImported, state.RowsVerifiedGone,
                "CertViewReader.Open failed — see prior log entry.", caMax, state.CaActualRows, ok: false);
            return false;
        }

        return state.Phase.Equals("Verify", StringComparison.OrdinalIgnoreCase)
            ? RunVerifyPhase(sourceCa, reader, repo, state, ct, caConfig)
            : RunInitialPhase(sourceCa, reader, repo, state, ct, caConfig);
    }

    /// <summary>Walk the CA's CertView from the cursor upward; stop at caMax (drained) or batch size.</summary>
    /// <returns><c>true</c> when at least one row was imported this tick OR the cursor moved — both count as "activity" for per-CA back-off purposes.</returns>
    private bool RunInitialPhase(string sourceCa, CertViewReader reader, CertSyncRepo repo,
        CertSyncRepo.SyncState state, CancellationToken ct, string caConfig)
    {
        var cursor   = state.CursorRequestId;
        var hwm      = state.HighWaterMark;
        var imported = state.RowsImported;
        var actual   = state.CaActualRows;

        var rowsPulledThisTick = 0;
        var rowsFailedThisTick = 0;
        foreach (var row in reader.Walk(cursor, RowsPerInitialBatch))
        {
            if (ct.IsCancellationRequested) break;
            // Rows with a non-positive RequestId are skipped and don't count toward the pulled
            // rows.
            if (row.RequestId <= 0) continue;

            // UpsertRow reports success — count real successes and failures separately.
            var ok = repo.UpsertRow(sourceCa, row);
            // The cursor advances even when the upsert fails, so a failed row is not retried until
            // the next Initial pass. The high-water mark follows the cursor only while no row has
            // failed since the last rewind, so it stays below a failed row and Verify rewinds to it.
            if (ok && hwm == cursor && row.RequestId > hwm) hwm = row.RequestId;
            if (row.RequestId > cursor) cursor   = row.RequestId;
            if (ok) imported++; else rowsFailedThisTick++;
            rowsPulledThisTick++;
        }

        var newPhase = state.Phase;
        var statusMsg = rowsFailedThisTick > 0
            ? $"Initial: imported {rowsPulledThisTick - rowsFailedThisTick} row(s) this tick, {rowsFailedThisTick} upsert failure(s) (see WARN entries above); cursor={cursor}, hwm={hwm}."
            : $"Initial: imported {rowsPulledThisTick} row(s) this tick; cursor={cursor}, hwm={hwm}.";

        if (rowsPulledThisTick == 0)
        {
            // caMax is the highest RequestID, which can lie above HWM when the CA holds
            // rows that are never readable (pending/denied requests). When nothing readable
            // remains but caMax is still ahead, jump the cursor over that gap without
            // switching phase; HWM stays where it was.
            if (cursor < state.CaMaxRequestId)
            {
                var prev = cursor;
                cursor = state.CaMaxRequestId;
                statusMsg = $"Initial: no readable rows past cursor={prev} but caMax={state.CaMaxRequestId} — advancing cursor past unreadable gap (likely pending/denied requests). hwm stays at {hwm}.";
                _log.LogWarning("CA '{Ca}': {S}", sourceCa, statusMsg);
                SyncFileLog.Warn($"CA '{sourceCa}': {statusMsg}");
            }
            else
            {
                newPhase = "Verify";
                // Verify starts from 0 so it re-checks every local row from the lowest RequestId.
                cursor = 0;
                statusMsg = $"Initial caught up at hwm={hwm}; switching to Verify phase.";
                _log.LogInformation("CA '{Ca}': {S}", sourceCa, statusMsg);
                SyncFileLog.Info($"CA '{sourceCa}': {statusMsg} (caMax={state.CaMaxRequestId})");
                // caMax is only a rough upper bound on the number of rows, so probe the
                // true row count once Initial has caught up.
                using var probe = new CertViewReader(_log);
                if (probe.Open(caConfig))
                {
                    var trueRows = probe.GetTotalRowCount();
                    // A count of zero or less is treated as a failed probe, and the previous
                    // CaActualRows is kept.
                    if (trueRows > 0)
                    {
                        actual = trueRows;
                        SyncFileLog.Info($"CA '{sourceCa}': true row count probed = {actual}.");
                    }
                }
            }
        }
        else
        {
            _log.LogDebug("CA '{Ca}': {S}", sourceCa, statusMsg);
            SyncFileLog.Info($"CA '{sourceCa}': {statusMsg}");
        }

        repo.SaveState(sourceCa, newPhase, cursor, hwm, imported, state.RowsVerifiedGone,
            statusMsg, state.CaMaxRequestId, actual);
        // A gap jump counts as activity, so the CA keeps the fast cadence for the tick that
        // follows it.
        return rowsPulledThisTick > 0 || cursor != state.CursorRequestId;
    }

    /// <summary>Check a batch of local rows against CertView and gone-mark those no longer present.</summary>
    /// <returns><c>true</c> when at least one row was gone-marked this tick; <c>false</c> if every checked row was still present (so we can start backing off).</returns>
    private bool RunVerifyPhase(string sourceCa, CertViewReader reader, CertSyncRepo repo,
        CertSyncRepo.SyncState state, CancellationToken ct, string caConfig)
    {
        var cursor = state.CursorRequestId;
        var gone   = state.RowsVerifiedGone;

        // The next batch of local RequestIDs past the cursor to check against the CA.
        var missingIds = repo.ListVerifyBatch(sourceCa, cursor, RowsPerVerifyBatch);

        if (missingIds.Count == 0)
        {
            // Verify pass complete: hand back to Initial at the high-water mark so new
            // rows issued since then get picked up.
            var newCursor = state.HighWaterMark;
            var rewindMsg = $"Verify pass complete; rewinding to Initial at cursor={newCursor}.";
            _log.LogInformation("CA '{Ca}': {S}", sourceCa, rewindMsg);
            SyncFileLog.Info($"CA '{sourceCa}': {rewindMsg}");
            repo.SaveState(sourceCa, "Initial", newCursor, state.HighWaterMark,
                state.RowsImported, gone, rewindMsg, state.CaMaxRequestId, state.CaActualRows);
            return false;
        }

        // This assumes ListVerifyBatch returns the IDs in ascending order; minId and maxId bound
        // the CertView walk.
        var minId = missingIds[0];
        var maxId = missingIds[missingIds.Count - 1];
        var wanted = new HashSet<long>(missingIds);
        var present = new HashSet<long>();

        // One walk over CertView starting just below minId; stop once past maxId and
        // record which of the wanted IDs are still present.
        foreach (var row in reader.Walk(minId - 1, 100_000))
        {
            if (ct.IsCancellationRequested) break;
            if (row.RequestId <= 0) continue;
            // The break relies on Walk yielding rows in ascending RequestId order.
            if (row.RequestId > maxId) break;
            if (wanted.Contains(row.RequestId))
                present.Add(row.RequestId);
        }

        var newlyGone = 0;
        foreach (var id in missingIds)
        {
            // On cancellation the cursor stays at the last checked id, so the next Verify tick
            // resumes right after it.
            if (ct.IsCancellationRequested) break;
            if (present.Contains(id))
            {
                repo.MarkPresent(sourceCa, id);
            }
            else
            {
                // Only a row still marked present counts toward the gone total; one already
                // marked missing just gets its verification time.
                if (repo.MarkMissing(sourceCa, id)) { newlyGone++; gone++; }
                else repo.TouchVerified(sourceCa, id);
            }
            cursor = id;
        }

        var statusMsg = $"Verify: checked {missingIds.Count} row(s), {newlyGone} now missing (total gone={gone}); cursor={cursor}.";
        _log.LogDebug("CA '{Ca}': {S}", sourceCa, statusMsg);
        SyncFileLog.Info($"CA '{sourceCa}': {statusMsg}");

        repo.SaveState(sourceCa, "Verify", cursor, state.HighWaterMark, state.RowsImported, gone, statusMsg,
            state.CaMaxRequestId, state.CaActualRows);
        // A Verify tick that only confirms rows are present counts as quiet, so a long Verify pass
        // backs off the CA to the 300s interval.
        return newlyGone > 0;
    }
}
