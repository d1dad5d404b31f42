/*
 * Holds per-step helper objects for an assessment run. Each one carries the few values a
 * background task, predicate or UI callback needs and exposes one method to serve as that
 * delegate. AssessmentRunScope holds the run-wide state shared by the per-server scans and the
 * template and forest finding collectors. For GPO reading, GpoScanState feeds a pool of SYSVOL
 * workers that drain one shared queue, add results to a concurrent bag and bump shared counters.
 * Worker threads post progress back to the form with BeginInvoke, and AuditService persists GPO
 * settings, scan batches and GPO runs.
 */
#pragma warning disable WFO5001
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Management;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class AssessmentRunScope
    {
        // The run's form and per-server progress maps, as the per-server scan reads them.
        private MainForm _ui => progressState.owner;
        private ConcurrentDictionary<string, DateTime> serverLastSeen => progressState.serverLastSeen;
        private ConcurrentDictionary<string, string> serverLastPhase => progressState.serverLastPhase;
        public SemaphoreSlim serverScanSem;
        public Dictionary<string, ServerCollectionData> offlineScanData;
        public int _rolesUpdatedFlag;
        public List<string> markedGroupsForReg;
        public int controlsEvaluated;
        public ConcurrentDictionary<string, List<AppliedGpoEntry>> liveGposByServer;
        public ConcurrentDictionary<string, ServerCollectionData> scanCollectionDict;
        public int caCountSnap;
        public HashSet<string> monitoredCaNames;
        public List<string> gpoUnreachableSnap;
        public int gpoAdFound;
        public int gpoSysvolTotal;
        public int gpoSysvolDone;
        public string scanBatchTime;
        public Dictionary<string, string> serverSourceMap;
        public List<GpoService.GpoInfo> gposForAssessment;
        public IReadOnlyDictionary<GpoService.GpoInfo, List<GpoService.GpoPkiSetting>> gpoSettingsMap;
        public List<string> assessedCaNames;
        public List<string> unassignedServers;
        public List<AssessmentFindingRecord> dbSnapshot;
        public AssessmentTimingMetrics timing;
        public AssessmentProgressState progressState;
        public Func<List<PkiRiskFinding>> collectTemplateEsc;
        public Func<List<PkiRiskFinding>> collectForestEsc;
        /// <summary>
        /// Stamps the server as seen before its scan starts, so the progress maps hold an entry
        /// even if the scan is slow to report, then runs ScanServerAsync on the thread pool and
        /// hands back its findings task.
        /// </summary>
        internal Task<List<PkiRiskFinding>> StartServerScan(KeyValuePair<string, string> kv)
        {
            var scan = new ServerScanScope { scope = this, kv = kv };
            scan.srv = scan.kv.Key;
            progressState.serverLastSeen[scan.srv] = DateTime.Now;
            return Task.Run<List<PkiRiskFinding>>(scan.ScanServerAsync);
        }
        internal List<PkiRiskFinding> RunTemplateEscCollector()
        {
            // The ??= stores the delegate in collectTemplateEsc on first use, so later calls reuse
            // it instead of allocating a new one. A fresh empty list is passed to RunOnThread on
            // every call.
            return MainForm.RunOnThread(collectTemplateEsc ??= CollectTemplateEscFindings, 60000, new List<PkiRiskFinding>(), false);
        }
        internal List<PkiRiskFinding> CollectTemplateEscFindings()
        {
            // Uses caCountSnap, the CA count captured for the run, rather than a live value.
            return MainForm.GatherTemplateEscFindings(caCountSnap);
        }
        internal List<PkiRiskFinding> RunForestEscCollector()
        {
            // Follows the same pattern as the template collector: the delegate is cached in
            // collectForestEsc on first use, and a new empty list is passed on each call.
            return MainForm.RunOnThread(collectForestEsc ??= CollectForestEscFindings, 60000, new List<PkiRiskFinding>(), false);
        }
        internal List<PkiRiskFinding> CollectForestEscFindings()
        {
            // Reads the run's marked groups and monitored CA names, so both must be filled before
            // this collector starts.
            return MainForm.GatherForestEscFindings(markedGroupsForReg, monitoredCaNames);
        }
    }
    private sealed partial class AssessmentProgressState
    {
        /// <summary>
        /// Touches the form's list view directly, so it has to be called on the UI thread. The ref
        /// struct carries the GUID set across calls, which lets one fill skip duplicates.
        /// </summary>
        internal void AddAppliedGpoToList(AppliedGpoEntry g, string fallbackDomain, ref ListedGpoGuids a)
        {
            if (string.IsNullOrEmpty(g.Name))
                return;
            // A GPO without a GUID never matches here. Such GPOs fall through to the name check
            // below.
            if (!string.IsNullOrEmpty(g.Guid) && a.knownGuidsForList.Contains(g.Guid))
                return;
            if (owner._lsvGpoList.Items.Cast<ListViewItem>().Any(li => li.Text.Equals(g.Name, StringComparison.OrdinalIgnoreCase)))
                return;
            // A null GUID is stored as "". Lookups above only run for non-empty GUIDs, so that
            // entry never blocks a later item.
            a.knownGuidsForList.Add(g.Guid ?? "");
            string sysvolPath = "";
            string linkDomain = g.Link ?? fallbackDomain;
            // Builds the SYSVOL path from the DC= parts of the link DN. For example,
            // "OU=Srv,DC=ad,DC=local" with GUID {G} gives "ad.local" and
            // \\ad.local\SYSVOL\ad.local\Policies\{G}. If the fallback is a plain DNS name with no
            // DC= parts, adDomain is empty and the path stays "".
            if (!string.IsNullOrEmpty(g.Guid) && !string.IsNullOrEmpty(linkDomain))
            {
                string adDomain = string.Join(".",
                    linkDomain.Split(',')
                        .Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                        .Select(p => { var t = p.TrimStart(); return t[3..]; }));
                if (!string.IsNullOrEmpty(adDomain))
                    sysvolPath = $@"\\{adDomain}\SYSVOL\{adDomain}\Policies\{g.Guid}";
            }
            // The list item's Tag holds a GpoInfo, so later code can read the GPO back from the
            // selected row. Its version is set to 0.
            var item = new ListViewItem(g.Name) { Tag = new GpoService.GpoInfo(g.Name, g.Guid ?? "", sysvolPath, g.Link ?? fallbackDomain, 0) };
            owner._lsvGpoList.Items.Add(item);
        }
        internal void ResetProgressUiWhenDone(Task a)
        {
            // Returns early once the form is disposed, because Invoke on a disposed control
            // throws. Otherwise Invoke blocks until the reset has run on the UI thread.
            if (owner.IsDisposed) return;
            owner.Invoke(resetProgressUiAction ??= ResetProgressUi);
        }
        /// <summary>
        /// Returns every progress control to its idle state: both bars at 0, the GPO label hidden
        /// and emptied with its default colour restored, the spinner stopped and the overlay
        /// hidden.
        /// </summary>
        internal void ResetProgressUi()
        {
            owner._assessmentProgressBar.Value = 0;
            owner._statusLabel.Text = "Ready.";
            owner._lblGpoStatus.Visible = false;
            owner._lblGpoStatus.Text = "";
            owner._lblGpoStatus.ForeColor = Color.FromArgb(60, 100, 160);
            owner._pbGpoProgress.Value = 0;
            owner._spinTimer.Stop();
            owner._pnlAssessOverlay.Visible = false;
        }
    }
    private sealed class ForeignForestCaLookup
    {
        public AppSettings.ForeignForestEntry ff;
        internal List<CaInfo> ListForestEnterpriseCas()
        {
            // An empty user name is passed as null. The password is passed through unchanged.
            return LdapService.GetEnterpriseCAListForForest(ff.ForestRootDns, string.IsNullOrEmpty(ff.Username) ? null : ff.Username, ff.Password);
        }
    }
    private sealed class PhaseStatusUpdate
    {
        public string phase;
        public ServerScanScope serverScan;
        internal void ShowPhase()
        {
            // Returns early when progress updates are turned off, so late phase reports cannot
            // overwrite the status label.
            if (!serverScan.scope.progressState.progressUpdateEnabled) return;
            serverScan.scope.progressState.owner._lblOvStatus.Text = $"{serverScan.srv} — {phase}";
        }
    }
    /// <summary>
    /// Holds the shared state of one GPO scan. freshBag and freshGuids hold GPOs read during this
    /// run, and runScope gives access to the shared counters and the form.
    /// </summary>
    private sealed class GpoScanState
    {
        public List<GpoService.GpoInfo> gpos;
        public bool useLocalCache;
        public string remoteBase;
        public string localCachePath;
        public int gposCount;
        public ConcurrentBag<(GpoService.GpoInfo Gpo, List<GpoService.GpoPkiSetting> Settings)> freshBag;
        public HashSet<string> freshGuids;
        public AssessmentRunScope runScope;
        internal void ShowSessionCacheStatus()
        {
            runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: using cached list ({gpos.Count} GPOs)…";
        }
        internal void ShowDiskCacheStatus()
        {
            runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: using cached list ({gpos.Count} GPOs)…";
        }
        internal string MapToLocalCache(string unc)
        {
            // Rewrites a path only when the local cache is on, a remote base is set and the path
            // starts with that base, ignoring case. For example, with base \\dc1\SYSVOL and cache
            // C:\c, \\dc1\SYSVOL\ad.local\x becomes C:\c\ad.local\x. Any other path is returned as
            // given.
            if (!useLocalCache || remoteBase == null || !unc.StartsWith(remoteBase, StringComparison.OrdinalIgnoreCase))
                return unc;
            return localCachePath + unc[remoteBase.Length..];
        }
        internal void ShowAnalysisStart()
        {
            runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: analysing 0 of {gposCount} GPOs…";
            runScope.progressState.owner._pbGpoProgress.Style = ProgressBarStyle.Continuous;
            // Math.Max keeps Maximum at 1 or more, so a scan with zero GPOs still gets a valid bar
            // range.
            runScope.progressState.owner._pbGpoProgress.Maximum = Math.Max(1, gposCount);
            runScope.progressState.owner._pbGpoProgress.Value = 0;
        }
        internal void ReadGpoFromLocalCache(GpoService.GpoInfo gpo)
        {
            // The record copy points only the read at the cache. The bag keeps the GPO with its
            // real SYSVOL path.
            var gpoLocal = gpo with { SysvolPath = MapToLocalCache(gpo.SysvolPath) };
            var settings = GpoService.GetPkiSettings(gpoLocal);
            freshBag.Add((gpo, settings));
            // Interlocked makes the done count exact when several threads finish at once. Each
            // callback captures its own done and tot values, so later increments cannot change a
            // message that is already queued.
            int done = System.Threading.Interlocked.Increment(ref runScope.gpoSysvolDone);
            int tot = Volatile.Read(ref runScope.gpoSysvolTotal);
            runScope.progressState.owner.BeginInvoke(new Action(() =>
            {
                runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: analysing {done} of {tot} GPOs…";
                // Math.Min clamps the value to Maximum, because setting a ProgressBar value above
                // Maximum throws.
                runScope.progressState.owner._pbGpoProgress.Value = Math.Min(done, runScope.progressState.owner._pbGpoProgress.Maximum);
            }));
            runScope.progressState.AdvanceProgress(1);
        }
        internal bool IsNotFresh(GpoService.GpoInfo g)
        {
            return !freshGuids.Contains(g.Guid);
        }
    }
    private sealed class ChangedGuidFilter
    {
        public HashSet<string> changedGuids;
        internal bool IsChanged(GpoService.GpoInfo g)
        {
            return changedGuids.Contains(g.Guid);
        }
    }
    private sealed class CachedVersionFilter
    {
        public Dictionary<string, (int Version, string SettingsXml, string GpReportXml)> cachedVer;
        /// <summary>
        /// Picks GPOs to read again. A GpcVersion of 0 always counts as unknown and is rescanned,
        /// as is a GUID missing from the cache. Otherwise only a version change counts, so cached 5
        /// against current 6 is rescanned, while 6 against 6 is skipped.
        /// </summary>
        internal bool NeedsRescan(GpoService.GpoInfo g)
        {
            return g.GpcVersion == 0 || !cachedVer.TryGetValue(g.Guid, out var cv) || cv.Version != g.GpcVersion;
        }
    }
    private sealed class FreshSettingsSave
    {
        public List<(GpoService.GpoInfo Gpo, List<GpoService.GpoPkiSetting> Settings)> snap;
        public GpoScanState gpoScan;
        /// <summary>
        /// Writes the snapshot list rather than the live bag, so saving does not race with workers
        /// still adding results.
        /// </summary>
        internal void SaveToCache()
        {
            foreach (var (gpo, settings) in snap)
            {
                AuditService.SaveCachedGpoSettings(gpo, settings);
            }
        }
    }
    private sealed class AnalysisProgressUpdate
    {
        public int done;
        public int tot;
        public GpoScanState gpoScan;
        internal void ShowAnalysisProgress()
        {
            gpoScan.runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: analysing {done} of {tot} GPOs…";
            gpoScan.runScope.progressState.owner._pbGpoProgress.Value = Math.Min(done, gpoScan.runScope.progressState.owner._pbGpoProgress.Maximum);
        }
    }
    private sealed class SysvolWorkerPool
    {
        public List<string> dcNames;
        public ConcurrentQueue<GpoService.GpoInfo> workQueue;
        public FreshSettingsSave freshSettings;
        /// <summary>
        /// Gives each worker a primary DC in round-robin order. With three DCs, workers 0 to 4 get
        /// DCs 0, 1, 2, 0, 1. With no DCs the worker gets "", and paths are left on their original
        /// host.
        /// </summary>
        internal Task StartWorker(int wi)
        {
            var worker = new SysvolWorker { workerPool = this, primaryDc = dcNames.Count > 0 ? dcNames[wi % dcNames.Count] : "" };
            return Task.Run(new Action(worker.DrainQueue));
        }
    }
    private sealed class WorkerGpoRead
    {
        public GpoService.GpoInfo path1;
        public int done;
        public int tot;
        public SysvolWorker sysvolWorker;
        internal List<GpoService.GpoPkiSetting> ReadPrimarySettings()
        {
            return GpoService.GetPkiSettings(path1);
        }
        internal void ShowWorkerProgress()
        {
            // Reaches the form through the pool, its save step and the scan state. The text
            // matches the other progress callbacks.
            sysvolWorker.workerPool.freshSettings.gpoScan.runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: analysing {done} of {tot} GPOs…";
            sysvolWorker.workerPool.freshSettings.gpoScan.runScope.progressState.owner._pbGpoProgress.Value = Math.Min(done, sysvolWorker.workerPool.freshSettings.gpoScan.runScope.progressState.owner._pbGpoProgress.Maximum);
        }
    }
    private sealed class SysvolWorker
    {
        public string primaryDc;
        public SysvolWorkerPool workerPool;
        /// <summary>
        /// Holds the IsOtherDc predicate once created, so it is not allocated again for each
        /// timed-out GPO.
        /// </summary>
        public Func<string, bool> gxk;
        internal void DrainQueue()
        {
            // All workers share one queue, so each GPO is read by exactly one worker and a worker
            // stops once the queue is empty.
            while (workerPool.workQueue.TryDequeue(out var gpo))
            {
                var path1 = primaryDc.Length > 0 ? gpo with { SysvolPath = MainForm.RewriteUncHost(gpo.SysvolPath, primaryDc) } : gpo;
                Task<List<GpoService.GpoPkiSetting>> task = Task.Run(() => GpoService.GetPkiSettings(path1));
                List<GpoService.GpoPkiSetting> gs;
                // Waits 10 seconds on the primary DC. On timeout, it tries once more for 8 seconds
                // on another DC, so one GPO can hold a worker for about 18 seconds before it is
                // recorded as a timeout.
                if (task.Wait(TimeSpan.FromSeconds(10)))
                    gs = task.Result;
                else
                {
                    // With more than one DC, the retry goes to the first DC whose name differs
                    // from the primary. With one DC or none, it retries the primary.
                    string alt = workerPool.dcNames.Count > 1 ? workerPool.dcNames.First(gxk ??= IsOtherDc) : primaryDc;
                    var path2 = alt.Length > 0 ? gpo with { SysvolPath = MainForm.RewriteUncHost(gpo.SysvolPath, alt) } : gpo;
                    Task<List<GpoService.GpoPkiSetting>> task2 = Task.Run(() => GpoService.GetPkiSettings(path2));
                    gs = task2.Wait(TimeSpan.FromSeconds(8))
                        ? task2.Result
                        : [new GpoService.GpoPkiSetting("—", "Error", "SYSVOL timeout",
                            "Timed out on " + primaryDc + " and " + alt, "")];
                }
                workerPool.freshSettings.gpoScan.freshBag.Add((gpo, gs));
                int done = System.Threading.Interlocked.Increment(ref workerPool.freshSettings.gpoScan.runScope.gpoSysvolDone);
                int tot = Volatile.Read(ref workerPool.freshSettings.gpoScan.runScope.gpoSysvolTotal);
                workerPool.freshSettings.gpoScan.runScope.progressState.owner.BeginInvoke(new Action(() =>
                {
                    workerPool.freshSettings.gpoScan.runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: analysing {done} of {tot} GPOs…";
                    workerPool.freshSettings.gpoScan.runScope.progressState.owner._pbGpoProgress.Value = Math.Min(done, workerPool.freshSettings.gpoScan.runScope.progressState.owner._pbGpoProgress.Maximum);
                }));
                // Advances the overall assessment progress by one step for each GPO, whether the
                // read succeeded or timed out.
                workerPool.freshSettings.gpoScan.runScope.progressState.AdvanceProgress(1);
            }
        }
        internal bool IsOtherDc(string d) { return d != primaryDc; }
    }
    private sealed class ChainCaDiscovery
    {
        public List<CaHealthData> freshHealthBase;
        internal List<CaHealthData> DiscoverChainCas()
        {
            return HealthService.DiscoverChainCAs(freshHealthBase);
        }
    }
    private sealed class RetryGpoRead
    {
        public GpoService.GpoInfo path2;
        internal List<GpoService.GpoPkiSetting> ReadRetrySettings()
        {
            return GpoService.GetPkiSettings(path2);
        }
    }

    private sealed class CachedProgressTick
    {
        public int doneSnap;
        public GpoScanState gpoScan;
        internal void ShowCachedProgress()
        {
            // Uses gposCount as the total, unlike the worker callbacks, which read the shared
            // gpoSysvolTotal.
            gpoScan.runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: analysing {doneSnap} of {gpoScan.gposCount} GPOs…";
            gpoScan.runScope.progressState.owner._pbGpoProgress.Value = Math.Min(doneSnap, gpoScan.runScope.progressState.owner._pbGpoProgress.Maximum);
        }
    }
    private sealed class GpoScanFinish
    {
        public int doneSnap;
        public GpoScanState gpoScan;
        internal void ShowFinalProgress()
        {
            gpoScan.runScope.progressState.owner._lblGpoStatus.Text = $"GPO scan: analysing {doneSnap} of {gpoScan.gposCount} GPOs…";
            gpoScan.runScope.progressState.owner._pbGpoProgress.Value = Math.Min(doneSnap, gpoScan.runScope.progressState.owner._pbGpoProgress.Maximum);
        }
    }
    private sealed class ServerScanBatchSave
    {
        public List<(string SrvName, string SrvKind, ServerCollectionData Col)> snapEntries;
        public AssessmentRunScope runScope;
        internal void SaveScanBatch()
        {
            // Every entry is saved under the one batch time of the run, so all servers scanned
            // together share a timestamp.
            AuditService.SaveServerScanBatch(runScope.scanBatchTime, snapEntries!);
        }
    }

    private sealed class GpoCacheFill
    {
        public List<GpoService.GpoInfo> toCache;
        internal void CacheRegistrySettings()
        {
            // GPOs that return no registry settings are not written, so no empty cache records are
            // created.
            foreach (var gpo2 in toCache!)
            {
                var cachedSettings = GpoService.GetAllRegistrySettings(gpo2);
                if (cachedSettings.Count > 0)
                    AuditService.SaveCachedGpoSettings(gpo2, cachedSettings);
            }
        }
    }
    private sealed class GpoRunSave
    {
        public List<GpoSettingRecord> scanGpoSettings;
        internal void StoreGpoRun()
        {
            AuditService.SaveGpoRun(scanGpoSettings);
        }
    }
    private sealed class LinkedGpoLookup
    {
        public List<string> liveServersWithoutGpos;
        /// <summary>
        /// Resolves the linked GPOs for servers that reported none. Any failure while resolving a
        /// server skips only that server, and a server is added only when at least one GPO was
        /// found.
        /// </summary>
        internal List<(string Server, List<AppliedGpoEntry> Gpos)> gya()
        {
            var result = new List<(string Server, List<AppliedGpoEntry> Gpos)>();
            foreach (string serverName in liveServersWithoutGpos!)
            {
                try
                {
                    // The directory lookup takes the first DNS label, so "srv1.ad.local" becomes
                    // "srv1".
                    string shortName = serverName.Split('.')[0];
                    var (computerDn, domain) = GpoService.GetComputerOuDn(shortName);
                    if (computerDn == null || domain == null) continue;
                    var links = GpoService.GetLinkedGpoSysvolPaths(computerDn, domain);
                    if (links.Count == 0) continue;
                    var gpos = new List<AppliedGpoEntry>();
                    // Turns the DNS domain into a naming context, so "ad.local" becomes
                    // "DC=ad,DC=local". The GPO object is then bound under CN=Policies,CN=System
                    // of that domain.
                    string ouDc = string.Join(",", domain.Split('.').Select(p => "DC=" + p));
                    foreach (var (guid, _, linkDn) in links)
                    {
                        try
                        {
                            using var de = new DirectoryEntry("LDAP://CN=" + guid + ",CN=Policies,CN=System," + ouDc);
                            de.RefreshCache(["displayName"]);
                            string name = de.Properties["displayName"]?[0]?.ToString() ?? guid;
                            gpos.Add(new AppliedGpoEntry { Guid = guid, Name = name, Link = linkDn });
                        }
                        catch { gpos.Add(new AppliedGpoEntry { Guid = guid, Name = guid, Link = linkDn }); }
                    }
                    if (gpos.Count > 0) result.Add((serverName, gpos));
                }
                catch { /* skip servers we can't resolve */ }
            }
            return result;
        }
    }

    private sealed class LocalServerMatch
    {
        public string srvName;
        public LocalServerMatch() { }
        /// <summary>
        /// Compares only the Local part of the tuple, ignoring case. The remote name and status are
        /// not checked.
        /// </summary>
        internal bool MatchesLocalServer((string Local, string Rem, string Status) u)
        {
            return u.Local.Equals(srvName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class CaHostMatch
    {
        public CaInfo ca;
        public string caShort;
        public CaHostMatch() { }
        /// <summary>
        /// Accepts a key that is the CA's full host name, its short name, or the first label of its
        /// host name. For example, with "ca1.ad.local", the keys "CA1.AD.LOCAL" and "ca1" match,
        /// but "ca" does not, because the prefix test needs "ca.".
        /// </summary>
        internal bool MatchesCaHost(string k)
        {
            return k.Equals(ca!.ServerName, StringComparison.OrdinalIgnoreCase) ||
                       k.Equals(caShort, StringComparison.OrdinalIgnoreCase) ||
                       ca.ServerName.StartsWith(k + ".", StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ProgressValueSet
    {
        public int clamped;
        public AssessmentProgressState progressState;
        internal int SetProgressValue()
        {
            // The assignment expression returns the value it sets, which lets this method serve as
            // a delegate that returns an int.
            return progressState.owner._assessmentProgressBar.Value = clamped;
        }
    }
}

public partial class MainForm
{
    private sealed partial class AssessmentProgressState
    {
        /// <summary>
        /// Set on first use by ResetProgressUiWhenDone and reused after that, so each reset does
        /// not allocate a new delegate.
        /// </summary>
        public Action resetProgressUiAction;
    }
}

public partial class MainForm
{
    /// <summary>GUIDs of the GPOs already listed, carried by ref while the GPO list is filled.</summary>
    private partial struct ListedGpoGuids
    {
        /// <summary>
        /// May hold "" for GPOs listed without a GUID, and lookups never query that entry.
        /// </summary>
        internal HashSet<string> knownGuidsForList;
    }
}
