/*
 * Collects the Group Policy data for one assessment run and relays per-server scan progress to the
 * form. ScanGposForAssessment gets the PKI-related GPO list from the session cache, then the disk
 * cache, then a time-limited Active Directory query. It mirrors the GPOs' policy files from SYSVOL
 * with robocopy, picks which GPOs need re-reading, reads them in parallel, and merges those fresh
 * settings with cached ones into one map. Every form update is posted with BeginInvoke, and the
 * scan work stays on the calling thread. The remaining AssessmentRunScope members hand the
 * gathered state to static finding collectors, and ServerScanScope turns one server's scan
 * callbacks into shared counters and status-label text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class AssessmentRunScope
    {
        /// <summary>
        /// The returned q3ms is the time taken to obtain the GPO list, and q4ms is the time spent
        /// reading settings after that. Both are measured with one stopwatch; the second is the
        /// total elapsed time minus the first.
        /// </summary>
        internal (List<Lordalin.Services.GpoService.GpoInfo> gpos, IReadOnlyDictionary<Lordalin.Services.GpoService.GpoInfo, List<Lordalin.Services.GpoService.GpoPkiSetting>> gpoSettings, List<string> unreachable, long q3ms, long q4ms) ScanGposForAssessment()
        {
            // The scan state object carries the GPO list, the cache flags and the result bag to
            // the helper callbacks that run on the UI thread and in the parallel workers. runScope
            // links it back to this run.
            var gm = new GpoScanState();
            gm.runScope = this;
            var sw = Stopwatch.StartNew();

            gm.gpos = new List<Services.GpoService.GpoInfo>();
            var unreachable = new List<string>();
            var gpoScanMs = 0L;
            var gpoSettingsMs = 0L;
            {
                var pt = progressState.owner;
                pt.BeginInvoke(new Action(() =>
                {
                    pt._lblGpoStatus.Visible = true;
                    pt._pbGpoProgress.Style  = ProgressBarStyle.Marquee;
                    pt._pbGpoProgress.Visible = true;
                }));
            }
            // A null session cache fails the `?.Count > 0` test, so both a null and an empty cache
            // fall through to the disk cache. The unreachable-domain list then comes from the
            // run's snapshot, with an empty list when the snapshot is null.
            if (progressState.owner._gpoCacheSession?.Count > 0)
            {
                gm.gpos = progressState.owner._gpoCacheSession!;
                unreachable  = gpoUnreachableSnap ?? new List<string>();
                // Session cache hit — bar goes direct to 100%
                progressState.owner.BeginInvoke(new Action(gm.ShowSessionCacheStatus));
            }
            else
            {
                var diskGpos = progressState.owner.LoadGpoCache(out _, 30);
                if (diskGpos is { Count: > 0 })
                {
                    gm.gpos = diskGpos;
                    unreachable  = gpoUnreachableSnap ?? new List<string>();
                    // Disk cache hit — bar goes direct to 100%
                    progressState.owner.BeginInvoke(new Action(gm.ShowDiskCacheStatus));
                }
                else
                {
                    {
                        var pt5 = progressState.owner;
                        pt5.BeginInvoke(new Action(() => { pt5._lblGpoStatus.Text = "GPO scan: querying Active Directory…"; }));
                    }
                    // Query AD for PKI GPOs; give up after 90 seconds.
                    try {
                        // On a timeout the task is left running and its result is ignored, so gpos
                        // stays empty. If the query faults, Wait throws and the empty catch below
                        // also leaves gpos empty. Only a non-empty result is written to the disk
                        // cache.
                        var scanTask = Task.Run(() => GpoService.ScanForPkiGpos(null));
                        if (scanTask.Wait(TimeSpan.FromSeconds(90)))
                        {
                            gm.gpos = scanTask.Result.Gpos;
                            unreachable  = scanTask.Result.UnreachableDomains;
                            if (gm.gpos.Count > 0)
                                progressState.owner.SaveGpoCache(new GpoService.GpoScanResult(gm.gpos, unreachable));
                        }
                        else
                            {
                                var pt6 = progressState.owner;
                                pt6.BeginInvoke(new Action(() =>
                                {
                                    pt6._lblGpoStatus.Text = "GPO scan: AD query timed out — no cache available, skipping.";
                                }));
                            }
                    }
                    catch { }
                }
            }

            // Both counters are published with Volatile.Write so that other threads reading
            // progress see the final GPO count.
            var adFound   = gm.gpos.Count;
            Volatile.Write(ref gpoAdFound, adFound);
            gpoScanMs = sw.ElapsedMilliseconds;

            gm.gposCount = gm.gpos.Count;
            Volatile.Write(ref gpoSysvolTotal, gm.gposCount);

            gm.localCachePath = Path.Combine(progressState.owner.GpoSysvolCacheDir, "Policies");
            gm.useLocalCache  = false;
            // -99 marks that robocopy never ran or threw. With that value useLocalCache stays
            // false and the version check is used instead.
            var robocopyExitCode = -99;
            string[]? changedFilePaths = null;

            // Only the first GPO's SYSVOL path is used to find the Policies folder, so every GPO
            // is mirrored from that one base.
            gm.remoteBase = gm.gpos.Count > 0
                ? ExtractPoliciesBase(gm.gpos[0].SysvolPath)
                : null;

            if (gm.gpos.Count > 0 && gm.remoteBase is not null)
            {
                {
                    var pt7 = progressState.owner;
                    pt7.BeginInvoke(new Action(() =>
                    {
                        pt7._lblGpoStatus.Text = "GPO scan: syncing SYSVOL to local cache…";
                    }));
                }

                try {
                    Directory.CreateDirectory(gm.localCachePath);
                    // Only Registry.pol and GptTmpl.inf are copied. /MIR also removes local files
                    // that are gone remotely. /R:1 /W:0 allow one retry with no wait. /NP /NJH
                    // /NJS suppress the progress, header and summary text, so the output is mostly
                    // per-file lines.
                    var (rc, erOut) = Lordalin.Helpers.ProcessHelper.RunProcess("robocopy",
                        new[] { gm.remoteBase, gm.localCachePath,
                                "Registry.pol", "GptTmpl.inf",
                                "/MIR", "/R:1", "/W:0", "/NP", "/NJH", "/NJS" },
                        300_000);
                    robocopyExitCode = rc;
                    // Robocopy exit codes below 8 mean nothing failed; 0 means nothing differed.
                    // For example, rc 1 keeps the local cache and the output lines, rc 0 keeps the
                    // cache but no paths, and rc 8 or a negative code drops the cache and falls
                    // back to the version check.
                    gm.useLocalCache = robocopyExitCode >= 0 && robocopyExitCode < 8;
                    if (gm.useLocalCache && robocopyExitCode > 0)
                        changedFilePaths = erOut;
                } catch { }
            }

            // Filter BEFORE processing: with a synced local cache only the GPOs whose
            // files robocopy reported as changed are processed; otherwise a GPO is
            // processed when it has no cached version or its GPC version changed.
            List<Services.GpoService.GpoInfo> gposToProcess;
            if (gm.useLocalCache)
            {
                if (robocopyExitCode == 0)
                {
                    // Robocopy confirmed zero differences — no GPOs changed on disk.
                    // Skip all parsing; cached settings are valid for this run.
                    gposToProcess = new List<Services.GpoService.GpoInfo>();
                }
                else
                {
                    // Some files changed — extract the exact GUIDs of GPOs whose
                    // .pol or GptTmpl.inf were listed in robocopy's output.
                    // Pattern matches …Policies\{GUID}\Registry.pol and \GptTmpl.inf.
                    var changedGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (changedFilePaths is not null)
                    {
                        // The group captures the GUID without its braces. It matches a GPO only if
                        // g.Guid holds the GUID in that same unbraced form, compared without
                        // regard to case.
                        var guidRx = new Regex(@"\{([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})\}");
                        foreach (var filePath in changedFilePaths)
                        {
                            var m = guidRx.Match(filePath);
                            if (m.Success) changedGuids.Add(m.Groups[1].Value);
                        }
                    }
                    // Process only GPOs explicitly identified by robocopy output.
                    // Fall back to all GPOs only when output parsing found nothing.
                    gposToProcess = changedGuids.Count > 0
                        ? gm.gpos.Where(g => changedGuids.Contains(g.Guid)).ToList()
                        : gm.gpos.ToList();
                }
            }
            else
            {
                // Without a synced copy, a GPO is re-read when its GPC version is 0, when no
                // cached version exists, or when the versions differ. For example, cached 5
                // against live 6 is re-read, while 5 against 5 is skipped and served from the
                // cache later.
                var cachedVer = Lordalin.Services.AuditService.GetCachedGpoVersions();

                gposToProcess = gm.gpos
                    .Where(g =>
                    {
                        if (g.GpcVersion == 0) return true;
                        if (!cachedVer.TryGetValue(g.Guid, out var cached)) return true;
                        if (cached.Item1 != g.GpcVersion) return true;
                        return false;
                    })
                    .ToList();
            }

            // Only the increment depends on the count. The block below runs in every case and
            // reads totalWork on the UI thread, so the bar's Maximum reflects the value at that
            // moment.
            if (gposToProcess.Count > 0)
                Interlocked.Add(ref progressState.totalWork, gposToProcess.Count); // totalWork drives the assessment progress bar maximum
            {
                var pt8 = progressState.owner;
                pt8.BeginInvoke(new Action(() =>
                {
                    pt8._assessmentProgressBar.Maximum = Volatile.Read(ref progressState.totalWork);
                }));
            }
            progressState.AdvanceProgress(2);  // SYSVOL × AD file version progress bar → phase 2
            progressState.owner.BeginInvoke(new Action(gm.ShowAnalysisStart));

            // A ConcurrentBag is used because the parallel readers and the SYSVOL workers all add
            // to it at the same time.
            gm.freshBag = new ConcurrentBag<(Services.GpoService.GpoInfo, List<Services.GpoService.GpoPkiSetting>)>();
            if (gposToProcess.Count > 0)
            {
                var fresh = new FreshSettingsSave();
                fresh.gpoScan = gm;
                if (gm.useLocalCache)
                {
                    // Reads from the local mirror use at most 8 threads at once.
                    Parallel.ForEach(gposToProcess,
                        new ParallelOptions { MaxDegreeOfParallelism = 8 }, gm.ReadGpoFromLocalCache);
                }
                else
                {
                    var workers = new SysvolWorkerPool();
                    workers.freshSettings = fresh;
                    // If the domain controller lookup does not finish, this falls back to an empty
                    // list.
                    workers.dcNames = RunOnThread(() => LdapService.GetAllDomainControllers(), 8000, new List<string>(), false);
                    var rng = new Random();
                    // A Fisher–Yates shuffle puts the controllers in random order, so that load is
                    // not always aimed at the same one first.
                    for (var i = workers.dcNames.Count - 1; i > 0; i--)
                    {
                        var j = rng.Next(i + 1);
                        (workers.dcNames[i], workers.dcNames[j]) = (workers.dcNames[j], workers.dcNames[i]);
                    }
                    workers.workQueue = new ConcurrentQueue<Services.GpoService.GpoInfo>(gposToProcess);
                    // Example: 3 controllers give 3 workers, 20 give 16, and none gives 12. The
                    // workers drain the shared queue, and this thread blocks until all of them
                    // finish.
                    var workerCount = workers.dcNames.Count > 0 ? Math.Min(workers.dcNames.Count, 16) : 12;
                    Task.WhenAll(Enumerable.Range(0, workerCount).Select(workers.StartWorker).ToList()).GetAwaiter().GetResult();
                }

                // The snapshot is taken after every reader has finished. The cache save then runs
                // in the background, and this method does not wait for it.
                fresh.snap = gm.freshBag.ToList();
                Task.Run(fresh.SaveToCache);
            }

            gpoSettingsMs = sw.ElapsedMilliseconds - gpoScanMs;

            // Case-insensitive set of the GUIDs that got settings this run. Any GPO not in it is
            // answered from the settings cache below.
            gm.freshGuids = new HashSet<string>(
                gm.freshBag.Select(p => p.Item1.Guid), StringComparer.OrdinalIgnoreCase);

            // Settings of GPOs not processed this run come from the cache.
            var cachedGpos = gm.gpos.Where(gm.IsNotFresh).ToList();
            var cachedResults = new List<(Services.GpoService.GpoInfo, List<Services.GpoService.GpoPkiSetting>)>(cachedGpos.Count);
            // This stopwatch throttles progress posts to about one every 80 ms. Each tick object
            // keeps its own copy of the done count, so the posted value does not change before the
            // UI thread reads it.
            var q3sw = Stopwatch.StartNew();
            foreach (var g in cachedGpos)
            {
                cachedResults.Add((g, Lordalin.Services.AuditService.GetCachedGpoSettings(g.Guid)));
                // SYSVOL read progress.
                var done = Interlocked.Increment(ref gpoSysvolDone);
                if (q3sw.ElapsedMilliseconds >= 80)
                {
                    var tick = new CachedProgressTick();
                    tick.gpoScan = gm;
                    q3sw.Restart();
                    tick.doneSnap = done;
                    progressState.owner.BeginInvoke(new Action(tick.ShowCachedProgress));
                }
            }

            // Phase 2 complete — transition the bottom label with the GPO count.
            {
                // The final count is read after the loop, so the label shows the full number of
                // GPOs read, cached ones included.
                var finish = new GpoScanFinish();
                finish.gpoScan = gm;
                finish.doneSnap = Volatile.Read(ref gpoSysvolDone);
                progressState.owner.BeginInvoke(new Action(finish.ShowFinalProgress));

                // ToDictionary throws on a duplicate key, so a GPO must never appear both in
                // freshBag and in cachedResults; cachedGpos is built with IsNotFresh, which runs after
                // freshGuids is filled.
                var gpoSettingsMap = gm.freshBag
                    .Select(p => (p.Item1, p.Item2))
                    .Concat(cachedResults)
                    .ToDictionary(t => t.Item1, t => t.Item2);

                return (gm.gpos, gpoSettingsMap, unreachable, gpoScanMs, gpoSettingsMs);
            }
        }

        /// <summary>
        /// A server counts as missing live GPO data when no applied-GPO list was recorded for it
        /// and its source is not OfflineCollector. A server with no source entry at all also
        /// counts.
        /// </summary>
        internal bool IsMissingLiveGpos(string s)
            => !liveGposByServer.ContainsKey(s)
               && (!serverSourceMap.TryGetValue(s, out var src) || !src.Equals("OfflineCollector", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Each Gather method passes one piece of this run's GPO state to the matching static
        /// collector on the form.
        /// </summary>
        internal List<PkiRiskFinding> GatherEfsFindings()
            => MainForm.GatherGpoEfsFindings(gposForAssessment);

        internal List<PkiRiskFinding> GatherAutoEnrollFindings()
            => MainForm.GatherGpoAutoEnrollFindings(gpoSettingsMap);

        internal List<PkiRiskFinding> GatherCertQualityFindings()
            => MainForm.GatherGpoCertQualityFindings(gpoSettingsMap, assessedCaNames);

        internal List<PkiRiskFinding> GatherCrossDomainFindings()
            => MainForm.GatherGpoCrossDomainFindings(gpoUnreachableSnap);

        internal List<PkiRiskFinding> GatherCrlCertPublicationFindings()
            => MainForm.GatherGpoCrlCertPublicationFindings(gpoSettingsMap, assessedCaNames);

        /// <summary>
        /// Keeps a finding unless its server is listed as unassigned. The server names are compared
        /// without regard to case.
        /// </summary>
        internal bool IsAssignedServer(PkiRiskFinding f)
            => !unassignedServers.Contains(f.Server, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores this run's database snapshot together with its timing figures.
        /// </summary>
        internal void SaveAssessmentRun()
            => Lordalin.Services.AuditService.SaveAssessmentRun(dbSnapshot, timing);
    }

    private sealed partial class ServerScanScope
    {
        /// <summary>
        /// Name of the server being scanned. It keys the run's per-server dictionaries and is
        /// passed, with kv, to the server scan.
        /// </summary>
        public string srv;
        public KeyValuePair<string, string> kv;
        public AssessmentRunScope scope;
        public Func<(bool isCn, string attrLabel)> attrLabelProvider;
        public Action<string> reportCheck;
        public Action<string> reportPhase;
        public Action<IReadOnlyList<AppliedGpoEntry>> reportAppliedGpos;

        /// <summary>
        /// Every check raises both the evaluated-control count and the shared work counter. The
        /// value shown is capped at totalWork, because a ProgressBar throws when Value exceeds
        /// Maximum; for example, done 105 with total 100 shows 100. progressUpdateEnabled is
        /// checked only when the posted update runs on the UI thread.
        /// </summary>
        internal void OnCheck(string checkName)
        {
            Interlocked.Increment(ref scope.controlsEvaluated);  // count every check that fires, not just pass/fail
            var done = Interlocked.Add(ref scope.progressState.workDone, 1);
            var clamped = Math.Min(done, scope.progressState.totalWork);
            scope.progressState.lastCheckName = checkName;
            scope.progressState.serverLastSeen[srv] = DateTime.Now;
            scope.progressState.owner.BeginInvoke(new Action(() =>
            {
                if (!scope.progressState.progressUpdateEnabled) return;
                scope.progressState.owner._lblOvStatus.Text = $"Scanning {srv} — {checkName}";
                scope.progressState.owner._assessmentProgressBar.Value = clamped;
            }));
        }

        /// <summary>
        /// Records the time and name of this server's latest phase before posting the label text.
        /// </summary>
        internal void OnPhase(string phase)
        {
            scope.progressState.serverLastSeen[srv]  = DateTime.Now;
            scope.progressState.serverLastPhase[srv] = phase;
            scope.progressState.owner.BeginInvoke(new Action(() =>
            {
                if (!scope.progressState.progressUpdateEnabled) return;
                scope.progressState.owner._lblOvStatus.Text = $"{srv} — {phase}";
            }));
        }

        /// <summary>Scans this server for the run; the progress callbacks report into the run's UI.</summary>
        internal Task<List<PkiRiskFinding>> ScanServerAsync() => scope.ProcessServerForOverviewAsync(srv, kv, OnCheck, OnPhase, OnAppliedGpos);

        /// <summary>
        /// The first report for a server stores a copy of the list. Later reports append to the
        /// list already stored, so GPOs accumulate across calls.
        /// </summary>
        internal void OnAppliedGpos(IReadOnlyList<AppliedGpoEntry> gpos)
        {
            scope.liveGposByServer.AddOrUpdate(
                srv,
                _ => new List<AppliedGpoEntry>(gpos),
                (_, existing) => { existing.AddRange(gpos); return existing; });
        }
    }
}
