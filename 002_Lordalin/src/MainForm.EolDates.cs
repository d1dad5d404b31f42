/*
 * Fetches certificates from the selected templates that expire within 60 days, and shows them in
 * the EoL grid. The click handler reads the template list from app settings and flags each active
 * CA as busy. It then searches the synced DB when one is available, and it always runs the live CA
 * search. The two result sets are merged and deduplicated, filtered to the 60-day window and
 * sorted. Rows are coloured by days left and annotated from the email log. The finally block
 * resets the fetching flag, the UI and the busy markers whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // Names reported by the live CA search of the last EoL fetch (its progress callback).
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _liveSourceCaNames =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is an async void event handler, so every exception after the early returns is
        /// caught inside the method. None of them propagates to the caller.
        /// </summary>
        private async void BtnFetchEol_Click(object? sender, EventArgs e)
        {
            // The fetching flag rejects re-entry. It is set before the first await, so a second
            // click during the fetch returns here.
            if (fetching) return;
            // In trial mode a refresh must be consumed first. If ConsumeTrialRefresh returns
            // false, nothing is fetched.
            if (_licenseStatus == AppSettings.LicenseStatus.Trial && !ConsumeTrialRefresh(btnFetch)) return;

            // The setting is a semicolon-separated list; for example "Web Server; ;User" yields
            // ["Web Server", "User"] because blank entries are dropped.
            var templateNames = Services.AuditService.GetAppKv("CertExpiryTemplates", "")
                .Split(';').Select(x => x.Trim()).Where(x => x.Length > 0)
                .ToList();
            // This returns before any state is changed, so there is nothing to undo here.
            if (templateNames.Count == 0)
            {
                MessageBox.Show(
                    "No templates selected for expiry monitoring.\n\nGo to App Settings → Cert Expiry to select templates.",
                    "No Templates Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            fetching = true;
            btnFetch.Enabled = false;
            lblEolStatus.Text = Lang.T("Fetching…");
            grid.Rows.Clear();
            grid.Visible        = false;
            lblEolWatermark.Visible = false;
            pnlLegend.Visible       = false;
            eolSpinPanel.Visible    = true;
            eolSpinPanel.BringToFront();
            eolSpinTimer.Start();

            // Wipe known-SANs cache
            CertSearchService.ClearSanCache();

            // CAs with a usable host.
            var activeCas = _caList
                .Where(ca => !string.IsNullOrWhiteSpace(ca.CAConfig))
                .ToList();

            // Publish a per-CA busy marker while the search is in flight.
            var busyAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);
            // A marker is written under both the CA name and its config string, so readers keyed
            // by either value see it. The finally block clears the same pair of keys.
            foreach (var c in activeCas)
            {
                if (!string.IsNullOrWhiteSpace(c.CAName))
                    Services.AuditService.SetAppKv("CaBusy:" + c.CAName, busyAt);
                if (!string.IsNullOrWhiteSpace(c.CAConfig))
                    Services.AuditService.SetAppKv("CaBusy:" + c.CAConfig, busyAt);
            }

            // The token is passed to both searches, and a cancellation surfaces as the
            // OperationCanceledException handled below.
            using var cts = new System.Threading.CancellationTokenSource();
            var ct = cts.Token;

            try
            {
                // Load all AD templates for display name → template expansion
                if (_allTemplates.Count == 0)
                {
                    lblEolStatus.Text = Lang.T("Loading templates…");
                    try
                    {
                        // Templates are loaded only while the cached list is empty. A load failure
                        // is swallowed, and the map then holds only the configured names and their
                        // space-stripped forms.
                        _allTemplates = await Task.Run(() => Services.LdapService.GetTemplateList());
                    }
                    catch { }
                }

                // Build template map: name / OID / short name → display name (for grid display)
                var eolTemplateMap = new System.Collections.Generic.Dictionary<string, string>(
                    System.StringComparer.OrdinalIgnoreCase);
                // For example, "Web Server" maps "Web Server" and "WebServer" to itself. It also
                // maps the OID and short name of the AD template whose display name matches. Keys
                // compare case-insensitively, so a later template can overwrite an earlier one's
                // entry.
                foreach (var t in templateNames)
                {
                    eolTemplateMap[t] = t;
                    eolTemplateMap[t.Replace(" ", "")] = t;
                    var eolMatch = _allTemplates.FirstOrDefault(
                        x => string.Equals(x.DisplayName, t, StringComparison.OrdinalIgnoreCase));
                    if (eolMatch != null)
                    {
                        if (!string.IsNullOrEmpty(eolMatch.OID)) eolTemplateMap[eolMatch.OID]       = t;
                        if (!string.IsNullOrEmpty(eolMatch.ShortName)) eolTemplateMap[eolMatch.ShortName] = t;
                    }
                }

                // Build filters.
                var eolFilters = new List<SearchFilter>();
                // The first filter has no conditional and the rest use Or, so a certificate from
                // any selected template matches.
                for (var i = 0; i < templateNames.Count; i++)
                {
                    var cond = i == 0 ? SearchConditional.None : SearchConditional.Or;
                    eolFilters.Add(new SearchFilter(SearchField.TemplateName, templateNames[i], cond));
                }

                // ── DB fast path: if the Lordalin CA-sync DB is available, search it first.
                //    Filter: Disposition=20 (Issued) ∩ CertTemplate IN (selected). ──
                var dbRows     = new List<CertSearchResult>();
                // Per-CA high-water marks are returned by the DB search, keyed case-insensitively.
                var dbLastRun = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                if (CaSyncQueryService.IsDbSearchAvailable())
                {
                    // BeginInvoke queues the label change on the UI thread.
                    BeginInvoke(() => lblEolStatus.Text =
                        Lang.T("Searching Lordalin DB (synced CA records)…"));
                    // The table holds the CA's own template value (short name or OID): every form in the map is searched.
                    var dbResult = await CaSyncQueryService.SearchAsync(
                        eolTemplateMap.Keys.Select((k, i) => new SearchFilter(SearchField.TemplateName, k, i == 0 ? SearchConditional.None : SearchConditional.Or)).ToList(),
                        "Disposition=20",
                        includeMissingFromCa: false,
                        ct: ct);
                    // The DB results replace the empty defaults. An error is only logged at
                    // verbose level, and processing continues with whatever rows came back.
                    dbRows    = dbResult.Results;
                    dbLastRun = dbResult.HwmPerCa;
                    if (!string.IsNullOrEmpty(dbResult.Error))
                        Services.AppLogger.Verbose("CaSyncQueryService (EoL): " + dbResult.Error);
                    // The live CEP search below always runs as well; both result sets are merged.
                }

                // Map DB rows back to the configured CAConfig and name of their CA, which the
                // sync service keys by its server.
                if (dbRows.Count > 0)
                {
                    // The lookup is keyed by ServerName; when several active CAs share a server,
                    // the first one wins. The record with-expression builds a copy that carries
                    // the configured CAConfig and CAName.
                    var configByCaName = activeCas
                        .Where(c => !string.IsNullOrWhiteSpace(c.ServerName))
                        .GroupBy(c => c.ServerName, System.StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First(),
                                      System.StringComparer.OrdinalIgnoreCase);
                    // DB rows whose server matches no active CA keep their CaConfig unchanged.
                    dbRows = dbRows.Select(r =>
                        configByCaName.TryGetValue(r.CaName, out var configured)
                            ? r with { CaConfig = configured.CAConfig, CaName = configured.CAName }
                            : r).ToList();
                }

                // Always run the live CEP path; pass the DB high-water marks when DB rows exist.
                var hwm = dbRows.Count > 0 ? dbLastRun : null;

                // Null is passed for the high-water marks when the DB gave no rows. The callback
                // adds each CA name the live search reports to _liveSourceCaNames, which this
                // method never clears.
                var (liveResults, caErrors) = await CertSearchService.SearchAsync(
                    activeCas,
                    eolFilters,
                    "Disposition=20",
                    _allTemplates,
                    caName => _liveSourceCaNames.TryAdd(caName, 0),
                    ct,
                    afterRequestIdPerCa: hwm);

                // Merge DB + live, deduping by (CaName, RequestId). DB rows are added first;
                // live rows only contribute keys we don't already have.
                var seenKeys = new HashSet<string>(
                    dbRows.Select(r => r.CaName + "|" + r.RequestId),
                    StringComparer.OrdinalIgnoreCase);
                // DB rows are seeded into seenKeys, so on a collision the DB row wins; for
                // example, DB "CA1|42" makes a live "CA1|42" be skipped.
                var results = new List<CertSearchResult>(dbRows.Count + liveResults.Count);
                results.AddRange(dbRows);                                   // DB first
                foreach (var live in liveResults)
                {
                    if (seenKeys.Add(live.CaName + "|" + live.RequestId))
                        results.Add(live);
                }
                // Local time is used for both the cutoff and the days-left value.
                var now = DateTime.Now;
                var cutoff = now.AddDays(60);

                // Rows with an unparseable NotAfter are dropped. Only an upper bound applies, so
                // certificates that have already expired are kept. Results are sorted with the
                // soonest expiry first.
                var filtered = results
                    .Where(r => DateTime.TryParse(r.NotAfter, out var na) && na <= cutoff)
                    .OrderBy(r => { DateTime.TryParse(r.NotAfter, out var na2); return na2; })
                    .ToList();

                foreach (var r in filtered)
                {
                    if (!DateTime.TryParse(r.NotAfter, out var notAfter)) continue;
                    // Ceiling rounds up partial days: 2.1 days left shows 3, and half a day past
                    // expiry shows 0.
                    var daysLeft = (int)Math.Ceiling((notAfter - now).TotalDays);
                    // If the template name isn't mapped, retry with the text before the first space.
                    var tplKey = r.TemplateName ?? "";
                    // An unmapped name such as "Foo Bar" is retried as "Foo". If that still
                    // misses, the raw TemplateName is displayed.
                    if (!eolTemplateMap.ContainsKey(tplKey))
                    {
                        var sp = tplKey.IndexOf(' ');
                        if (sp > 0) tplKey = tplKey.Substring(0, sp);
                    }
                    var displayTpl = eolTemplateMap.TryGetValue(tplKey, out var dispName)
                        ? dispName
                        : r.TemplateName ?? "";

                    var rowIdx = grid.Rows.Add(
                        r.CaName,
                        displayTpl,
                        r.CommonName,
                        r.RequesterName,
                        notAfter.ToString("yyyy-MM-dd"),
                        daysLeft);

                    var dgr = grid.Rows[rowIdx];
                    // The Tag holds the result row, which the email-log merge below reads back.
                    dgr.Tag = r;
                    // Days left at or below 7 is red, at or below 15 is orange, and at or below 30
                    // is yellow. Negative values fall into the red band.
                    dgr.DefaultCellStyle.BackColor = daysLeft switch
                    {
                        <= 7  => System.Drawing.Color.FromArgb(255, 177, 177),
                        <= 15 => System.Drawing.Color.FromArgb(255, 210, 167),
                        <= 30 => System.Drawing.Color.FromArgb(255, 242, 167),
                        _     => System.Drawing.Color.White
                    };
                }

                // The CA error count is appended to the status text only when it is non-zero.
                var errMsg = caErrors.Count > 0 ? Lang.T(" ({0} CA error(s))", caErrors.Count) : "";
                lblEolStatus.Text = Lang.T("{0} certificate(s) expiring within 60 days.{1}", filtered.Count, errMsg);

                // Merge email log into grid rows
                var emailLog = await Task.Run(() => Services.AuditService.LoadEolEmailLog());
                // The email log is keyed by lowercased "CaConfig|RequestId", unlike the dedup key,
                // which uses CaName. DB rows carry the configured CAConfig after the remap above.
                foreach (DataGridViewRow dgRow in grid.Rows)
                {
                    if (dgRow.Tag is CertSearchResult csrLog)
                    {
                        var logKey = $"{csrLog.CaConfig}|{csrLog.RequestId}".ToLowerInvariant();
                        if (emailLog.TryGetValue(logKey, out var logEntry))
                        {
                            dgRow.Cells["EmailSent"].Value = logEntry.SentAt;
                            dgRow.Cells["SentBy"].Value    = logEntry.SentBy;
                        }
                    }
                }

                // This clears the selection in the freshly filled grid.
                grid.ClearSelection();

                // An empty result shows the watermark instead of the grid and legend, and it
                // replaces the count text with the no-results message.
                var hasRows = grid.Rows.Count > 0;
                grid.Visible            = hasRows;
                lblEolWatermark.Visible = !hasRows;
                pnlLegend.Visible       = hasRows;
                if (!hasRows) lblEolStatus.Text = Lang.T("No certificates expiring within 60 days.");
            }
            catch (OperationCanceledException)
            {
                lblEolStatus.Text = Lang.T("Fetch cancelled.");
            }
            catch (Exception ex)
            {
                // The grid stays hidden, as it was at the start, so any rows added before the
                // error are not shown.
                lblEolStatus.Text = Lang.T("Error: {0}", ex.Message);
            }
            finally
            {
                // This block runs after success, cancellation or error, and it re-enables the
                // button and clears the fetching flag.
                eolSpinTimer.Stop();
                eolSpinPanel.Visible = false;
                fetching        = false;
                btnFetch.Enabled = true;
                // Clear per-CA busy markers so the badges disappear
                foreach (var c in activeCas)
                {
                    // Writing an empty value clears the busy marker, so the badges disappear.
                    if (!string.IsNullOrWhiteSpace(c.CAName))   Services.AuditService.SetAppKv("CaBusy:" + c.CAName,   "");
                    if (!string.IsNullOrWhiteSpace(c.CAConfig)) Services.AuditService.SetAppKv("CaBusy:" + c.CAConfig, "");
                }
            }
        }
    }
}
