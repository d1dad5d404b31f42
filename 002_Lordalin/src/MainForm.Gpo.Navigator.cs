/*
 * Fills and drives the GPO navigator of the main form. It picks a source for the GPO list in a
 * fixed order: the in-memory run, then the last two runs saved through AuditService, then a cached
 * list up to seven days old, then GPOs merged in from collection data. It also builds the overview
 * finding cards, keeps the severity filter set, and scans GPOs by mirroring their policy files
 * from SYSVOL with robocopy and reading each GPO in parallel. TryLoadGpoList and
 * LoadFromLastRunAsync share _lastGpoRun, _prevGpoRun and _lastGpoRunTime, so once a run is
 * loaded, later loads reuse it and skip the DB. The scan helpers fill concurrent bags, which the
 * save helpers pass to AuditService.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Services;
using Panel = System.Windows.Forms.Panel;

namespace Lordalin
{
    public partial class MainForm
    {
        // GPO navigator controls: the detail pane they sit in, the scan/reload buttons, the
        // navigator panel and the last-scan label.
        private Panel detail = new();
        private Button btnScanGpos = new();
        private Button btnReloadGpo = new();
        private Panel pnlGpoNav = new();
        private Label lblGpoScanTime = new();

        /// <summary>
        /// Loads the GPO navigator list: reuses the in-memory run, else the last saved scan,
        /// else the cached GPO list, else the GPOs found in collection data.
        /// </summary>
        private async void TryLoadGpoList()
        {
            // Returns without reading anything while the detail pane is hidden, so no DB or cache
            // work is done for a navigator that can't be seen.
            if (!detail.Visible) return;
            // Already loaded — no need to re-query DB
            if (_lastGpoRun.Count > 0)
            {
                btnScanGpos.Text = Lang.T("  🔄  ReScan GPOs");
                if (!string.IsNullOrEmpty(_lastGpoRunTime))
                    lblGpoScanTime.Text = "Scanned: " + _lastGpoRunTime;
                // Populate nav tree from existing in-memory run if not already done
                if (lsvGpoList.Items.Count == 0)
                {
                    // Run rows hold one entry per setting, so a GPO name repeats many times.
                    // Distinct on the (name, domain) pair leaves one list row per GPO per domain;
                    // for example, ten settings from one GPO in one domain give a single row.
                    var names = _lastGpoRun
                        .Select(r => (r.GpoName, r.GpoDomain))
                        .Distinct()
                        .ToList();
                    lsvGpoList.BeginUpdate();
                    lsvGpoList.Items.Clear();
                    foreach (var (name, domain) in names)
                    {
                        // The Tag is built from only the name and domain that the run rows
                        // provide; the other two constructor arguments are empty strings.
                        var item = new ListViewItem(name)
                        {
                            Tag = new GpoService.GpoInfo(name, "", "", domain)
                        };
                        item.SubItems.Add(domain);
                        lsvGpoList.Items.Add(item);
                    }
                    lsvGpoList.EndUpdate();
                    // The set passed here is empty, while the cached branch passes the cached
                    // GPOs' GUIDs. The items built from run rows carry no GUIDs to put in it.
                    MergeCollectionGposIntoList(lsvGpoList,
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(_lastGpoRunTime))
                        lblGpoStatus.Text = $"{lsvGpoList.Items.Count} GPO(s)  —  last scan: {_lastGpoRunTime}  —  select one to inspect.";
                }
                // Returns whether or not the list was rebuilt, so a list that is already filled is
                // kept as it is.
                return;
            }

            // Query the DB for the previously saved GPO scan
            if (AuditService.IsInitialized)
            {
                // The await resumes on the UI thread, so the checks that follow can read the list
                // and the run state that LoadFromLastRunAsync may have set. That method replaces
                // _lastGpoRun only when the DB returned settings.
                await LoadFromLastRunAsync();
                if (_lastGpoRun.Count > 0) return;
            }

            // A list that is already filled is not overwritten by the older cached copy.
            if (lsvGpoList.Items.Count > 0) return;
            var cached2 = LoadGpoCache(out DateTime cacheTime2, maxAgeDays: 7);
            if (cached2 != null && cached2.Count > 0)
            {
                lsvGpoList.BeginUpdate();
                lsvGpoList.Items.Clear();
                foreach (var g in cached2)
                {
                    var li = new ListViewItem(g.Name) { Tag = g };
                    li.SubItems.Add(g.Domain);
                    lsvGpoList.Items.Add(li);
                }
                lsvGpoList.EndUpdate();
                using var g2 = lsvGpoList.CreateGraphics();
                var navFont = lsvGpoList.Font;
                // Max would throw on an empty list, but this branch runs only when the cache has
                // at least one entry. Name and domain are measured separately, and the wider of
                // the two sets the column.
                int w1st = cached2.Max(g => (int)g2.MeasureString(g.Name, navFont).Width);
                int w2nd = cached2.Max(g => (int)g2.MeasureString(g.Domain, navFont).Width);
                // The column width is clamped to 150..560 px. For example, a longest text of 600
                // px gives 620 and is cut to 560, while 100 px gives 120 and is raised to 150. The
                // panel then gets 24 px more, clamped to 200..560, so a 150 px column gives a 200
                // px panel.
                int navColW = Math.Max(150, Math.Min(560, Math.Max(w1st, w2nd) + 20));
                lsvGpoList.Columns[0].Width = navColW;
                pnlGpoNav.Width = Math.Max(200, Math.Min(560, navColW + 24));
                // Cached GPOs with an empty GUID are left out of the set. GUIDs are compared
                // without regard to case.
                MergeCollectionGposIntoList(lsvGpoList,
                    cached2.Select(g => g.Guid).Where(s => !string.IsNullOrEmpty(s)).ToHashSet(StringComparer.OrdinalIgnoreCase));
                lblGpoStatus.Text = $"{lsvGpoList.Items.Count} GPO(s)  —  cached {cacheTime2:yyyy-MM-dd HH:mm}  —  select one to inspect.";
                lblGpoStatus.ForeColor = System.Drawing.Color.FromArgb(100, 100, 120);
                lblGpoScanTime.Text = $"Scanned: {cacheTime2:yyyy-MM-dd HH:mm}";
                return;
            }
            // Last fallback: the list is built only from GPOs found in collection data.
            MergeCollectionGposIntoList(lsvGpoList, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            if (lsvGpoList.Items.Count > 0)
            {
                lblGpoStatus.Text = $"{lsvGpoList.Items.Count} GPO(s) from collection data  —  run Scan GPOs for live settings.";
                lblGpoStatus.ForeColor = System.Drawing.Color.FromArgb(100, 100, 120);
                lblGpoScanTime.Text = "";
                return;
            }
            // Nothing came from any source, so the status tells the user to run a scan and uses
            // the amber warning colour.
            lblGpoStatus.Text = "No GPO data found.  Click  🔍 Scan GPOs  to scan the domain.";
            lblGpoStatus.ForeColor = System.Drawing.Color.FromArgb(140, 80, 0);
            lblGpoScanTime.Text = "";
        }

        /// <summary>
        /// Loads the last two saved GPO scans from the DB and populates the list.
        /// </summary>
        private async Task LoadFromLastRunAsync()
        {
            // The reload button is disabled, and its caption changed, while the load runs, so it
            // can't be clicked again mid-load.
            btnReloadGpo.Enabled   = false;
            btnReloadGpo.Text      = "  …  Loading…";
            lblGpoStatus.Text      = "Loading from last saved scan…";
            lblGpoStatus.ForeColor = System.Drawing.Color.FromArgb(100, 100, 120);

            // The DB read runs on a pool thread so the form stays responsive. Awaiting it brings
            // control back to the UI thread before any control is touched.
            var (settings, prev, runTime) = await Task.Run(() => AuditService.LoadLastTwoGpoRuns());
            if (settings.Count > 0)
            {
                // Shared state is replaced only when the DB returned settings, so an earlier
                // in-memory run survives an empty result.
                _prevGpoRun     = prev;
                _lastGpoRun     = settings;
                _lastGpoRunTime = runTime;
                btnScanGpos.Text = Lang.T("  🔄  ReScan GPOs");

                var names = settings
                    .Select(r => (r.GpoName, r.GpoDomain))
                    .Distinct()
                    .ToList();
                lsvGpoList.BeginUpdate();
                lsvGpoList.Items.Clear();
                foreach (var (name, domain) in names)
                {
                    var item = new ListViewItem(name)
                    {
                        Tag = new GpoService.GpoInfo(name, "", "", domain)
                    };
                    item.SubItems.Add(domain);
                    lsvGpoList.Items.Add(item);
                }
                lsvGpoList.EndUpdate();
                MergeCollectionGposIntoList(lsvGpoList,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                lblGpoStatus.Text      = $"{lsvGpoList.Items.Count} GPO(s)  —  last scan: {runTime}  —  select one to inspect.";
                lblGpoStatus.ForeColor = System.Drawing.Color.FromArgb(100, 100, 120);
                lblGpoScanTime.Text    = string.IsNullOrEmpty(runTime) ? "" : "Scanned: " + runTime;
            }
            else
            {
                lblGpoStatus.Text      = "No saved GPO scan found.  Click  🔍 Scan GPOs  to scan.";
                lblGpoStatus.ForeColor = System.Drawing.Color.FromArgb(140, 80, 0);
                lblGpoScanTime.Text    = "";
            }

            // The reload button is restored after both the found and the not-found branches.
            btnReloadGpo.Enabled = true;
            btnReloadGpo.Text    = "  ↩  Reload last scan";
        }

        /// <summary>Keeps only settings matching the selected scope and category ("All" matches any).</summary>
        private static IEnumerable<GpoService.GpoPkiSetting> FilterByScopeAndCategory(
            IEnumerable<GpoService.GpoPkiSetting> settings, string scopeSel, string categorySel)
        {
            // "All" on either selector turns that filter off. Otherwise the match uses string ==,
            // which is ordinal and case-sensitive. The query is lazy and runs when the caller
            // enumerates it.
            return settings
                .Where(s => scopeSel == "All" || s.Scope == scopeSel)
                .Where(s => categorySel == "All" || s.Category == categorySel);
        }

        // =====================================================================
        //  OVERVIEW FINDING CARDS
        // =====================================================================

        /// <summary>Builds one finding card (coloured strip, title and word-wrapped body).</summary>
        private static Panel BuildOverviewCard(string title, string body, Color strip, Color bg,
            int cardW, int y, Font fntH, Font fntSub)
        {
            const TextFormatFlags wrapFlags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            // Text is measured at the label width less a margin, with a 9999 px height, so the
            // result is the full word-wrapped height.
            int bodyH  = TextRenderer.MeasureText(body,  fntSub, new Size(cardW - 26, 9999), wrapFlags).Height;
            int titleH = TextRenderer.MeasureText(title, fntH,   new Size(cardW - 26, 9999), wrapFlags).Height;
            // The card height is 10 px top padding + title + 6 px gap + body + 10 px bottom
            // padding. For example, a title of 18 px and a body of 45 px give 89.
            int cardH  = 10 + titleH + 6 + bodyH + 10;

            var card = new Panel
            {
                Location  = new Point(14, y),
                Size      = new Size(cardW, cardH),
                BackColor = bg,
                Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // A 5 px wide coloured strip runs the full card height on the left edge.
            card.Controls.Add(new Panel
            {
                Location  = new Point(0, 0),
                Size      = new Size(5, cardH),
                BackColor = strip
            });
            // The title is drawn in the strip colour. Its label is cardW - 22 wide, 4 px wider
            // than the width the text was measured at.
            card.Controls.Add(new Label
            {
                Text      = title,
                Location  = new Point(13, 10),
                Size      = new Size(cardW - 22, titleH),
                Font      = fntH,
                ForeColor = strip,
                AutoSize  = false
            });
            card.Controls.Add(new Label
            {
                Text      = body,
                Location  = new Point(13, 10 + titleH + 6),
                Size      = new Size(cardW - 22, bodyH),
                Font      = fntSub,
                ForeColor = Color.FromArgb(40, 40, 60),
                AutoSize  = false
            });
            return card;
        }

        /// <summary>Adds a finding card to the overview panel and advances <paramref name="y"/>.</summary>
        private void AddOverviewCard(string title, string body, Color strip, Color bg,
            int cardW, ref int y, Font fntH, Font fntSub)
        {
            var card = BuildOverviewCard(title, body, strip, bg, cardW, y, fntH, fntSub);
            pnlGpoOverview.Controls.Add(card);
            // Adds the card height plus an 8 px gap, so the next card sits directly below this
            // one.
            y += card.Height + 8;
        }

        /// <summary>True when the setting's key path + name is in <paramref name="keys"/>.</summary>
        private static bool IsSettingInKeySet(GpoService.GpoPkiSetting s, HashSet<string> keys)
            => keys.Contains(s.KeyPath.ToLowerInvariant() + "\0" + s.Setting.ToLowerInvariant());

        /// <summary>
        /// Severity chip click: Ctrl+click toggles the severity in the set, a plain click selects only it.
        /// </summary>
        private void ToggleOverviewSeverityFilter(string sev, Action refreshChips)
        {
            // With Ctrl held, "All" is dropped and sev is toggled. If the set ends up empty, it
            // falls back to "All". For example, {All} becomes {High} after Ctrl+click on High, and
            // a second Ctrl+click on High empties the set, which then becomes {All} again.
            if ((Control.ModifierKeys & Keys.Control) != 0)
            {
                _overviewFilterSevSet.Remove("All");
                if (_overviewFilterSevSet.Contains(sev))
                    _overviewFilterSevSet.Remove(sev);
                else
                    _overviewFilterSevSet.Add(sev);
                if (_overviewFilterSevSet.Count == 0)
                    _overviewFilterSevSet.Add("All");
            }
            else
            {
                // A plain click replaces the whole set with a new case-insensitive set holding
                // only sev.
                _overviewFilterSevSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { sev };
            }
            // The chips are redrawn first, and then the overview is filtered against the new set.
            refreshChips();
            ApplyOverviewFilter();
        }

        private void SetGpoStatusText(string msg) => lblGpoStatus.Text = msg;

        /// <summary>
        /// Only the item's main text is measured; sub-items such as the domain are ignored.
        /// </summary>
        private static int MeasureNavItemWidth(Graphics g2, Font navFont, ListViewItem li)
            => (int)g2.MeasureString(li.Text, navFont).Width;

        // =====================================================================
        //  GPO SCAN (local SYSVOL mirror + parallel per-GPO read)
        // =====================================================================

        /// <summary>Mirrors the GPO policy files from SYSVOL into the local cache folder.</summary>
        private static (bool ok, string? error) MirrorGpoFilesToCache(string remoteBase, string cachePath)
        {
            try
            {
                Directory.CreateDirectory(cachePath);
                // Robocopy copies only files named Registry.pol and GptTmpl.inf. /MIR mirrors the
                // tree, so files gone from SYSVOL are removed from the cache too. /R:1 and /W:0
                // allow one retry with no wait, and /NP /NJH /NJS trim the output. Item1 is the
                // exit code, and a negative code counts as failure.
                int exitCode = ProcessHelper.RunProcess("robocopy",
                    new[] { remoteBase, cachePath, "Registry.pol", "GptTmpl.inf", "/MIR", "/R:1", "/W:0", "/NP", "/NJH", "/NJS" },
                    300000, CancellationToken.None).Item1;
                // Robocopy exit codes below 8 mean success
                return (exitCode >= 0 && exitCode < 8, null);
            }
            catch (Exception ex)
            {
                // Only a thrown exception yields an error message; a robocopy failure returns
                // false with a null error.
                return (false, ex.Message);
            }
        }

        /// <summary>Maps a SYSVOL UNC path onto the local cache when the cache is in use.</summary>
        private static string MapToGpoCachePath(string unc, bool localCache, string? remoteBase, string cachePath)
        {
            // The UNC path is returned unchanged when the cache is off, no remote base is known,
            // or the path lies outside that base; the prefix check ignores case.
            if (!localCache || remoteBase == null || !unc.StartsWith(remoteBase, StringComparison.OrdinalIgnoreCase))
                return unc;
            // The remainder is appended as is. For example, remoteBase + "\{G}\Machine" becomes
            // cachePath + "\{G}\Machine", so separators must line up between remoteBase and
            // cachePath.
            return cachePath + unc.Substring(remoteBase.Length);
        }

        /// <summary>Reads the settings of all GPOs, eight at a time.</summary>
        private static ParallelLoopResult ScanGposInParallel(
            List<GpoService.GpoInfo> gpos,
            Func<string, string> mapPath,
            ConcurrentBag<(GpoService.GpoInfo, List<GpoService.GpoPkiSetting>)> perGpoCache,
            ConcurrentBag<GpoSettingRecord> allSettings)
        {
            // At most eight GPOs are read at once. The call blocks until every GPO has been
            // processed, and the bags are shared across threads because the workers add to them
            // concurrently.
            return Parallel.ForEach(gpos, new ParallelOptions { MaxDegreeOfParallelism = 8 },
                gpo => ScanOneGpo(gpo, mapPath, perGpoCache, allSettings));
        }

        /// <summary>PKI settings plus any other registry settings not already covered by them.</summary>
        private static void ScanOneGpo(
            GpoService.GpoInfo gpo,
            Func<string, string> mapPath,
            ConcurrentBag<(GpoService.GpoInfo, List<GpoService.GpoPkiSetting>)> perGpoCache,
            ConcurrentBag<GpoSettingRecord> allSettings)
        {
            try
            {
                // The with expression copies the record with only SysvolPath replaced. The readers
                // see the mirrored path, while the bags keep the original gpo.
                var local    = gpo with { SysvolPath = mapPath(gpo.SysvolPath) };
                var pki      = GpoService.GetPkiSettings(local);
                var registry = GpoService.GetAllRegistrySettings(local);
                var merged   = new List<GpoService.GpoPkiSetting>(pki);

                // Joins scope, lowercased key path and lowercased setting name with \0, so the
                // parts can't run together. The same setting name under another scope counts as a
                // different key.
                static string Key(GpoService.GpoPkiSetting s)
                    => $"{s.Scope}\0{s.KeyPath.ToLowerInvariant()}\0{s.Setting.ToLowerInvariant()}";

                // Only PKI keys are recorded as seen. A registry setting that duplicates a PKI one
                // is dropped, so the PKI entry wins, but duplicates within the registry results
                // are all kept.
                var seen = pki.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var s in registry)
                    if (!seen.Contains(Key(s)))
                        merged.Add(s);

                // ConcurrentBag keeps no order, so GPOs and their settings come out in no fixed
                // sequence.
                perGpoCache.Add((gpo, merged));
                foreach (var s in merged)
                    allSettings.Add(new GpoSettingRecord(gpo.Name, gpo.Domain, s.Scope, s.Category, s.Setting, s.Value, s.KeyPath));
            }
            catch
            {
                // An unreadable GPO is skipped
            }
        }

        /// <summary>
        /// Each GPO's merged settings are saved through AuditService one GPO at a time.
        /// </summary>
        private static void SaveCachedGpoSettings(ConcurrentBag<(GpoService.GpoInfo, List<GpoService.GpoPkiSetting>)> perGpoCache)
        {
            foreach (var (gpo, settings) in perGpoCache)
                AuditService.SaveCachedGpoSettings(gpo, settings);
        }

        /// <summary>
        /// The whole flattened run is handed to AuditService in one call.
        /// </summary>
        private static void SaveGpoRunToDb(List<GpoSettingRecord> allList) => AuditService.SaveGpoRun(allList);
    }
}
