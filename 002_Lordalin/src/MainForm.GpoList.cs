/*
 * Scans the domain's Group Policy Objects for PKI-related registry settings and shows them in the
 * GPO tab, one GPO at a time, with conflict and "not required" markings and an Excel export. A
 * scan first lists the GPOs, mirrors their SYSVOL policies folder to a local cache, then reads
 * each GPO's settings into the shared `_lastGpoRun` list and persists them to cache files and the
 * database. Selecting a GPO rebuilds `allCurrentSettings`, `gpoConflictKeys` and
 * `gpoNotRequiredKeys` from `_lastGpoRun`, the per-GPO cache and agent-collected server data, then
 * queues the overview render. A selection works best after a scan, because without one it falls
 * back to cached settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.Drawing.Imaging;
using ClosedXML.Excel;

namespace Lordalin;

public partial class MainForm
{
    // ══ TAB 4: REGISTRY ══════════════════════════════════════════════════════

    private void OnGpoListSelectedIndexChanged(object? sender, EventArgs e) {
        // Changing the selection also raises this event with nothing selected; that call returns
        // at once and leaves the previous GPO's view in place.
        if (lsvGpoList.SelectedItems.Count == 0) return;
        // The Tag is the GpoInfo attached when the scan, or the collection merge, created the list
        // item.
        var gpo = (GpoService.GpoInfo)lsvGpoList.SelectedItems[0].Tag!;
        pnlCertDetail.Visible = false;
        lstSettings.Items.Clear();
        currentGpoName = gpo.Name;
        // Matches the last scan's flattened records by GPO name, not GUID; a missing DataType
        // defaults to REG_SZ.
        var settings = _lastGpoRun.Where(r => r.GpoName == gpo.Name)
            .Select(r => new GpoService.GpoPkiSetting {
                Scope      = r.Scope, Category = r.Category, KeyPath = r.KeyPath,
                Setting    = r.SettingName, Value = r.Value, HumanReadable = r.HumanReadable,
                RawData    = r.RawData,   DataType = r.DataType ?? "REG_SZ"
            }).ToList();
        // The per-GPO cache is used only when the scan gave nothing for this GPO and it has a
        // GUID; an empty cache keeps the empty list.
        if (settings.Count == 0 && !string.IsNullOrEmpty(gpo.Guid)) {
            var cached = AuditService.GetCachedGpoSettings(gpo.Guid);
            if (cached.Count > 0) settings = cached;
        }

        // Supplement with agent-discovered GPO settings not in GPO scan results
        var existing = settings.Select(s => $"{s.Scope}\0{s.KeyPath.ToLowerInvariant()}\0{s.Setting.ToLowerInvariant()}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Agent entries are added only when their identity is new: scope, lower-cased key path and
        // lower-cased setting joined by NUL characters, e.g. "HKLM\0software\\policies\\x\0flags".
        // HashSet.Add returning false drops a duplicate already found by the scan.
        var serverCollsForGpo = BuildServerCollections();
        if (serverCollsForGpo != null)
            foreach (var extra in serverCollsForGpo.Values
                .SelectMany(d => d.AppliedGpos.Where(g => g.GpoName == gpo.Name))
                .SelectMany(g => g.Settings)
                .Select(gs => new GpoService.GpoPkiSetting {
                    Scope = gs.Scope, Category = GpoService.CategoriseKey(gs.Key),
                    KeyPath = gs.Key, Setting = gs.ValueName ?? "(default)",
                    Value = gs.Data, HumanReadable = ""
                }))
            {
                // A null agent ValueName has already become "(default)" here, so it matches a
                // scanned "(default)" setting.
                var id = $"{extra.Scope}\0{extra.KeyPath.ToLowerInvariant()}\0{extra.Setting.ToLowerInvariant()}";
                if (existing.Add(id))
                    settings.Add(extra);
            }

        // Cleared and refilled rather than reassigned, so other code holding this list sees the
        // new GPO's settings.
        allCurrentSettings.Clear();
        allCurrentSettings.AddRange(settings);

        // Populate category filter
        var prevCat = cmbCategoryFilter.SelectedItem?.ToString() ?? "All";
        cmbCategoryFilter.Items.Clear();
        cmbCategoryFilter.Items.Add("All");
        foreach (var c in settings.Select(s => s.Category).Distinct().OrderBy(t => t))
            cmbCategoryFilter.Items.Add(c);
        // The earlier category is restored only if this GPO still has it; IndexOf returns -1 when
        // it is absent and 0 for "All", and both cases select "All".
        int ci = cmbCategoryFilter.Items.IndexOf(prevCat);
        cmbCategoryFilter.SelectedIndex = ci > 0 ? ci : 0;
        // The scope filter always resets to its first entry on each new selection.
        cmbScopeFilter.SelectedIndex = 0;
        // Recompute conflicts — requires both GPO data and current server local settings
        gpoConflictKeys.Clear();
        {
            // ① Local settings from Settings tab
            var localLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first value per key, so the selected GPO's settings win over the
            // scan-wide HKLM records added next. Unlike the identity key above, this key has no
            // scope.
            foreach (var ls in allCurrentSettings)
                localLookup.TryAdd($"{ls.KeyPath.ToLowerInvariant()}\0{ls.Setting.ToLowerInvariant()}", ls.Value);
            // ② Local settings from the last scan (fills gaps for keys not in the Settings tab)
            foreach (var rr in _lastGpoRun.Where(r =>
                r.Scope == "HKLM" && GpoService.IsPkiKey(r.KeyPath)))
                localLookup.TryAdd($"{rr.KeyPath.ToLowerInvariant()}\0{rr.SettingName.ToLowerInvariant()}", rr.Value);
            // ③ Agent-collected GPO per-server data — covers other DCs not in the local scan
            var gpoServerColls = BuildServerCollections();
            // A conflict is a lookup key whose stored value differs, ignoring case, from an HKLM
            // value reported by any agent server. For example, a lookup value of "1" against agent
            // data "0" adds the key, and null agent data also counts as different.
            if (gpoServerColls != null)
                foreach (var cDat in gpoServerColls.Values)
                    foreach (var ag in cDat.AppliedGpos.Where(g => g.Scope == "HKLM"))
                        foreach (var gs in ag.Settings) {
                            var vn = gs.ValueName ?? "";
                            var lk = $"{gs.Key.ToLowerInvariant()}\0{vn.ToLowerInvariant()}";
                            if (localLookup.TryGetValue(lk, out var lv) && !lv.Equals(gs.Data, StringComparison.OrdinalIgnoreCase))
                                gpoConflictKeys.Add(lk);
                        }

            // Not-required detection
            gpoNotRequiredKeys.Clear();
            // Collects the roles of the configured PKI servers. Each rule below maps a registry
            // prefix to the roles that justify settings under it.
            var serverRoleValues = AppSettings.LoadPkiServers().Values.ToList();
            var roleAllowRules = new[]
            {
                (@"SYSTEM\CurrentControlSet\Services\CertSvc", new[]{"CA","Issuing CA","Root CA","CAWE"}),
                (@"SOFTWARE\Microsoft\CertSvc",                 new[]{"CA","Issuing CA","Root CA","CAWE"}),
                (@"SYSTEM\CurrentControlSet\Services\OCSPSvc",  new[]{"OCSP"}),
                (@"SOFTWARE\Microsoft\Cryptography\MSCEP",       new[]{"NDES"}),
                (@"SOFTWARE\Microsoft\CES",                      new[]{"CEWS"}),
                (@"SOFTWARE\Microsoft\Cryptography\PolicyServers",new[]{"CEPS"})
            };
            // For each setting, the first rule whose prefix matches decides and the loop then
            // breaks. If any configured server has an allowed role, the setting stays unmarked;
            // otherwise it is marked. For example, a setting under SOFTWARE\Microsoft\CES with no
            // "CEWS" server is marked, and with no servers configured every matching setting is
            // marked.
            foreach (var s in allCurrentSettings)
            {
                foreach (var (blockedKey, allowedRoles) in roleAllowRules)
                {
                    if (!s.KeyPath.StartsWith(blockedKey, StringComparison.OrdinalIgnoreCase)) continue;
                    if (allowedRoles.Any(r => serverRoleValues.Contains(r))) break;
                    var notReqKey = $"{s.KeyPath.ToLowerInvariant()}\0{s.Setting.ToLowerInvariant()}";
                    gpoNotRequiredKeys.Add(notReqKey);
                    break;
                }
            }
        }

        RebuildGpoList();
        // Shown after RebuildGpoList so this amber hint is the status the user sees for an empty
        // GPO.
        if (settings.Count == 0) { lblGpoStatus.Text = $"{gpo.Name} — no cached settings. Use  ↩ Reload  or  🔍 Scan GPOs."; lblGpoStatus.ForeColor = Color.FromArgb(140, 80, 0); }

        // Show sub-nav on selection
        pnlGpoSubNav.Visible = true;

        // The locals and copied sets make the deferred render use this selection's data, even if a
        // later selection clears the shared sets before it runs.
        var capName     = gpo.Name;
        var capDomain   = gpo.Domain;
        var capGuid     = gpo.Guid;
        var capSettings = settings;
        var capConflict = new HashSet<string>(gpoConflictKeys, StringComparer.OrdinalIgnoreCase);
        var capNotReqd  = new HashSet<string>(gpoNotRequiredKeys, StringComparer.OrdinalIgnoreCase);
        // BeginInvoke queues the render to run after this handler returns, not inline.
        BeginInvoke(new Action(() => RenderGpoOverview(pnlGpoOverview, capName, capDomain, capGuid, capSettings, capConflict, capNotReqd)));

        // If Linked To tab is active, reload it for the new GPO
        if (activeGpoTab == btnGpoTabLinkedTo) _ = BuildAndShowLinkedToAsync(gpo);
        // Default to Overview when no tab is active
        if (activeGpoTab == null)
            SelectGpoSubTab(btnGpoTabOverview, pnlGpoOverview);

    }
private async Task ScanGposAsync() {
        // In Trial mode each scan uses up a trial refresh; if none can be used, the scan does not
        // start.
        if (_licenseStatus == AppSettings.LicenseStatus.Trial && !ConsumeTrialRefresh(btnScanGpos)) return;
        btnScanGpos.Enabled = false; btnScanGpos.Text = "  …  Scanning…";
        lsvGpoList.Items.Clear(); lstSettings.Items.Clear();
        lblGpoStatus.ForeColor = Color.FromArgb(100, 100, 120);
        lblGpoStatus.Text = "Scanning domain GPOs for PKI settings…";

        GpoService.GpoScanResult scanResult;
        try {
            // The progress callback runs on a worker thread; the label write is marshalled to the UI thread.
            scanResult = await Task.Run(() => GpoService.ScanForPkiGpos(s => BeginInvoke(new Action(() => lblGpoStatus.Text = s))));
        } catch (Exception ex) {
            // On failure the list stays cleared and the button is restored before returning.
            lblGpoStatus.Text = "Scan failed: " + ex.Message;
            lblGpoStatus.ForeColor = Color.FromArgb(160, 30, 30);
            btnScanGpos.Enabled = true; btnScanGpos.Text = "  🔍  Scan GPOs"; return;
        }

        var gpos = scanResult.Gpos;
        bool gpoTabLocalCache = false;
        string gpoTabCachePath = Path.Combine(GpoSysvolCacheDir, "Policies");
        // The policies base comes from the first GPO's SYSVOL path. The whole folder is mirrored
        // once, so the per-GPO reads below can use local .pol files.
        string? gpoTabRemoteBase = gpos.Count > 0 ? ExtractPoliciesBase(gpos[0].SysvolPath) : null;
        if (gpoTabRemoteBase != null) {
            lblGpoStatus.Text = "Syncing SYSVOL to local cache…";
            var (syncOk, _) = await Task.Run(() => GpoService.BulkSyncFromRemote(gpoTabRemoteBase, gpoTabCachePath));
            gpoTabLocalCache = syncOk;
        }

        lsvGpoList.Items.Clear();
        foreach (var g in gpos)
        {
            var item = new ListViewItem(g.Name);
            item.Tag = g;
            lsvGpoList.Items.Add(item);
        }
        // Receives the case-insensitive set of scanned GUIDs, with empty ones dropped, alongside
        // the list to merge collection GPOs into.
        MergeCollectionGposIntoList(lsvGpoList,
            gpos.Select(g => g.Guid).Where(s => !string.IsNullOrEmpty(s)).ToHashSet(StringComparer.OrdinalIgnoreCase));
        // Auto-expand GPO nav column and panel width to fit names
        if (lsvGpoList.Items.Count > 0) {
            using var g = lsvGpoList.CreateGraphics();
            using var navFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            int maxNameW = lsvGpoList.Items.Cast<ListViewItem>()
                .Select(li => (int)g.MeasureString(li.Text, navFont).Width)
                .DefaultIfEmpty(0).Max();
            // Width clamp example: a 300 px name gives column 320 and panel 344; a 50 px name
            // gives 180 and 204; a 600 px name gives 480 and 500.
            int colW = Math.Max(180, Math.Min(480, maxNameW + 20));
            lsvGpoList.Columns[0].Width = colW;
            pnlGpoNav.Width = Math.Max(200, Math.Min(500, colW + 24));
        }

        // The scan result is cached before the per-GPO settings are read.
        SaveGpoCache(scanResult);

        if (gpos.Count > 0)
        {
            lblGpoStatus.Text = $"Reading settings for {gpos.Count} GPO(s)…";
            var allSettings = new ConcurrentBag<GpoSettingRecord>();
            // (gpo, qualifying settings) — used to build the permanent per-GPO cache
            var perGpoCache = new ConcurrentBag<(GpoService.GpoInfo g, List<GpoService.GpoPkiSetting> s)>();
            await Task.Run(() => {
                // Reads at most three GPOs at once; results go into concurrent bags because the
                // workers add to them in parallel.
                return Parallel.ForEach(gpos, new ParallelOptions { MaxDegreeOfParallelism = 3 }, gpo => {
                    // A local "{guid}.pol" from the synced cache is parsed when present; otherwise
                    // the settings are queried by GPO name.
                    var pru = Path.Combine(gpoTabCachePath, gpo.Guid + ".pol");
                    var ss  = File.Exists(pru) ? GpoService.ReadPolFile(pru, "")
                                               : GpoService.GetSettings(gpo.Name);
                    foreach (var s in ss)
                        allSettings.Add(new GpoSettingRecord { GpoName=gpo.Name, GpoGuid=gpo.Guid, Scope=s.Scope,
                            Category=s.Category, KeyPath=s.KeyPath, SettingName=s.Setting,
                            Value=s.Value, DataType=s.DataType, HumanReadable=s.HumanReadable });
                    perGpoCache.Add((gpo, ss));
                });
            });
            // Save per-GPO cache to DashboardData/gpo-cache/
            Task.Run(() =>
            {
                // This task is not awaited. GPOs with no settings get no file, and each file is
                // named by its GUID with braces and invalid filename characters removed, e.g.
                // "{AB-12}" gives "AB-12.json".
                var pkilog = @"C:\ProgramData\PKI\Logs\DashboardData\gpo-cache";
                Directory.CreateDirectory(pkilog);
                foreach (var (g, ss) in perGpoCache)
                {
                    if (ss.Count == 0) continue;
                    var safe = string.Concat(g.Guid.Trim('{', '}').Split(Path.GetInvalidFileNameChars()));
                    File.WriteAllText(Path.Combine(pkilog, safe + ".json"),
                        System.Text.Json.JsonSerializer.Serialize(ss,
                            new System.Text.Json.JsonSerializerOptions { WriteIndented = false }));
                }
            });
            var allList = allSettings.ToList();
            // The previous run is kept before `_lastGpoRun` is replaced, so the database save can
            // compare against it.
            _prevGpoRun = _lastGpoRun;   // snapshot before overwrite → used as DB baseline
            _lastGpoRun = allList;
            Task.Run(() => {
                try {
                    // A fire-and-forget write of a reduced record shape; any error is swallowed.
                    var hostsFile = @"C:\ProgramData\PKI\Logs\DashboardData\gpo-hosts.json";
                    Directory.CreateDirectory(Path.GetDirectoryName(hostsFile)!);
                    File.WriteAllText(hostsFile, System.Text.Json.JsonSerializer.Serialize(
                        allList.Select(r => new { r.GpoName, r.Scope, r.KeyPath, r.SettingName, r.Value }).ToList(),
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = false }));
                } catch { }
            });
            // Stored as minute-precision UTC text and reused in both status labels.
            _lastGpoRunTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC";
            // Awaited, so the status below appears only after the database save finishes.
            await Task.Run(() => SaveGpoRunToDb(allList));
        }

        lblGpoStatus.Text = gpos.Count == 0 ? "No GPOs with PKI-related settings found."
                                             : $"{gpos.Count} GPO(s)  —  scanned {_lastGpoRunTime}  —  select one to inspect.";
        lblGpoStatus.ForeColor = Color.FromArgb(100, 100, 120);
        lblGpoScanTime.Text    = string.IsNullOrEmpty(_lastGpoRunTime) ? "" : $"Scanned: {_lastGpoRunTime}";
        btnScanGpos.Enabled    = true;
        // "ReScan" appears only when the last run holds records; a scan that found zero settings
        // shows "Scan GPOs" again.
        btnScanGpos.Text       = _lastGpoRun.Count > 0 ? Lang.T("  🔄  ReScan GPOs") : Lang.T("  🔍  Scan GPOs");
        // Selecting the first item raises the selection handler, which renders that GPO.
        if (lsvGpoList.Items.Count > 0) lsvGpoList.Items[0].Selected = true;
    }
private async void OnScanGposClick(object? sender, EventArgs e) {
        // An async void event handler; it only awaits the scan, whose errors are handled inside.
        await ScanGposAsync();
    }
private async void OnExportGposToExcelClick(object? sender, EventArgs e) {
        // Exports every listed item, including merged collection GPOs, by casting each Tag back to
        // GpoInfo.
        var gpoList = lsvGpoList.Items.Cast<ListViewItem>()
            .Select(i => (GpoService.GpoInfo)i.Tag!).ToList();
        if (gpoList.Count == 0) { MessageBox.Show(this, "No GPOs in the list. Run  🔍 Scan GPOs  first.", "Nothing to Export", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var dlg = new SaveFileDialog
        {
            Title           = "Export GPO PKI settings to Excel",
            Filter          = "Excel workbook (*.xlsx)|*.xlsx",
            DefaultExt      = "xlsx",
            FileName        = "GPO-PKI-Settings.xlsx"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        btnGpoExcel.Enabled = false; btnGpoExcel.Text = "  …  Exporting…";
        btnScanGpos.Enabled = false;
        try {
            // The export runs off the UI thread, and the status label is passed in for progress
            // text.
            await Task.Run(() => ExportGposToExcel(gpoList, dlg.FileName, lblGpoStatus));
            lblGpoStatus.Text      = $"Exported {gpoList.Count} GPO(s) → {Path.GetFileName(dlg.FileName)}";
            lblGpoStatus.ForeColor = Color.FromArgb(20, 100, 20);
        } catch (Exception ex) {
            MessageBox.Show(this, "Export failed: " + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            lblGpoStatus.ForeColor = Color.FromArgb(100, 100, 120);
        } finally {
            // The Excel button is re-enabled only for licenses that are neither Trial nor Expired;
            // the scan button is always re-enabled.
            btnGpoExcel.Enabled = _licenseStatus != AppSettings.LicenseStatus.Trial
                               && _licenseStatus != AppSettings.LicenseStatus.Expired;
            btnGpoExcel.Text    = "  📊  Export All to Excel";
            btnScanGpos.Enabled = true;
        }
    }
}

public partial class MainForm
{
    /// <summary>
    /// Fields used above, declared in a second part of the same partial class.
    /// </summary>
    private Button btnGpoExcel;
    private Panel pnlGpoSubNav;
}
