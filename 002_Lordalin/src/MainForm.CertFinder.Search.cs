/*
 * Runs the certificate search for the Find Certificate tab when the search button is clicked. It
 * turns the dynamic filter rows into SearchFilter values and CA name filters, picks the CAs to
 * query, and marks each one busy in the app key-value store. Results come first from the local CA
 * sync database, when it is available, and then from live CAs through CertSearchService, which is
 * given the database's per-CA high-water marks; live rows whose CA name and request ID were
 * already seen are dropped. Each remaining row is matched to a known template and added to the
 * results list, and the status labels report counts and CA errors. The finally block re-enables
 * the search button, hides the spinner and clears the busy markers whether the search completed,
 * was cancelled or failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin;
using Lordalin.Models;
using Lordalin.Services;

using Lordalin.Helpers;
using Lang = Lordalin.Helpers.Lang;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        #region Find Certificate tab
        // The search handler is a member of the tab builder's closure CertFinderTabScope, whose fields are the
        // controls the builder creates.
        private sealed partial class CertFinderTabScope
        {
        /// <summary>
        /// This is an async void handler, so code after each await resumes on the UI thread.
        /// Cancellation and every other exception are caught below, so none escape to the message
        /// loop.
        /// </summary>
        internal async void BtnSearch_Click(object? sender, EventArgs e)
        {
            // Collapse any open cert detail panel so the results list is fully visible
            if (epu._pnlCertFullDetail?.Visible == true)
            {
                epu._pnlCertFullDetail.Visible    = false;
                epu._pnlCertFullDetailSep.Visible = false;
            }

            // Collect filters from the dynamic rows
            var filters = new List<SearchFilter>();
            // Checked CA names from CA filter rows; they never become SearchFilter values and only
            // narrow the CA list.
            List<string> caNameFilters = new();
            // Stays true until a row contributes something, so the first contributing row gets
            // SearchConditional.None instead of a join.
            bool isFirstRow = true;
            // Rows are read in the panel's control order: the join combo at Controls[0], the field
            // combo at Controls[1] and the value text box at Controls[2]. Anything that is not a
            // panel with at least three controls is skipped.
            foreach (Control rowCtrl in pnlRows.Controls)
            {
                if (rowCtrl is not Panel row || row.Controls.Count < 3) continue;

                // A later row joins with Or only when its join combo shows exactly "OR"; any other
                // selection, or none, means And.
                var joinCond = isFirstRow
                    ? SearchConditional.None
                    : ((ComboBox)row.Controls[0]).SelectedItem?.ToString() == "OR"
                        ? SearchConditional.Or : SearchConditional.And;

                var fieldCombo = (ComboBox)row.Controls[1];

                // CA filter row
                if (fieldCombo.SelectedIndex == 6)
                {
                    // Counts the non-blank checked names, so a CA row with nothing checked is
                    // treated like an empty row.
                    int addedForRow = 0;
                    // The checked CA list lives at Controls[4].
                    if (row.Controls.Count > 4 && row.Controls[4] is CheckedListBox caSel)
                    {
                        foreach (var item in caSel.CheckedItems)
                        {
                            var name = item?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(name)) { caNameFilters.Add(name); addedForRow++; }
                        }
                    }
                    // A row that adds nothing keeps isFirstRow true only if it was already true
                    // and this row is the panel's first control. For example, an empty first row
                    // leaves the second row as the first joined row.
                    if (addedForRow == 0)
                        isFirstRow = isFirstRow && row == pnlRows.Controls[0];
                    else
                        isFirstRow = false;
                    continue;
                }

                // Issued / Expires within row
                if (fieldCombo.SelectedIndex == 7 && row.Controls.Count > 5 && row.Controls[5] is NumericUpDown numIssued)
                {
                    // The hour count is formatted with the invariant culture, so the value always
                    // uses a dot separator, e.g. 1.5 becomes "1.5" in any locale.
                    var valueStr = numIssued.Value.ToString(CultureInfo.InvariantCulture);
                    if (string.IsNullOrEmpty(valueStr))
                    {
                        isFirstRow = isFirstRow && row == pnlRows.Controls[0];
                        continue;
                    }
                    filters.Add(new SearchFilter(SearchField.IssuedAfterHours, valueStr, joinCond));
                    isFirstRow = false;
                    continue;
                }

                var value = row.Controls[2] is TextBox tb ? tb.Text.Trim() : "";
                // A blank text box skips the row under the same first-row rule as an empty CA row.
                if (string.IsNullOrEmpty(value)) { isFirstRow = isFirstRow && row == pnlRows.Controls[0]; continue; }

                // Index 6 never reaches this switch because CA rows continue above. An index equal
                // to cmFilterIdx maps to OrgUnit, and any other unlisted index falls back to
                // CommonName.
                var field = fieldCombo.SelectedIndex switch
                {
                    0 => SearchField.CommonName,
                    1 => SearchField.RequesterName,
                    2 => SearchField.TemplateName,
                    3 => SearchField.RequestId,
                    4 => SearchField.DnsName,
                    5 => SearchField.SerialNumber,
                    7 => SearchField.IssuedAfterHours,
                    8 => SearchField.TemplateOid,
                    _ => (cmFilterIdx >= 0 && fieldCombo.SelectedIndex == cmFilterIdx)
                        ? SearchField.OrgUnit
                        : SearchField.CommonName,
                };

                // Org-unit filters carry the configured subject field and the
                // value, separated by a NUL character.
                var actual = field == SearchField.OrgUnit
                    ? epu._userSettings.RitmSubjectField + "\0" + value
                    : value;

                // For example, with RitmSubjectField "OU" and value "RITM001", an org-unit filter
                // carries "OU\0RITM001"; every other field carries the trimmed text unchanged.
                filters.Add(new SearchFilter(field, actual, joinCond));
                isFirstRow = false;
            }

            // No filters: every row was left empty.
            if (filters.Count == 0 && caNameFilters.Count == 0)
            {
                // Reached only when no row produced a field filter or a CA name. A search with
                // only CA rows checked goes ahead with an empty filter list.
                lblStatus.Text      = Lang.T("Enter at least one filter value before searching.");
                lblStatus.ForeColor = Color.FromArgb(160, 80, 0);
                return;
            }

            // Maps the status combo to the disposition clause that both searches receive. Index 3
            // gives an empty clause, and any index outside 0–3 uses the same clause as index 0.
            var minDisposition = cmbStatus.SelectedIndex switch { 0 => "Disposition>=20,Disposition<=21", 1 => "Disposition=20", 2 => "Disposition=21", 3 => "", _ => "Disposition>=20,Disposition<=21" };

            // Only CAs with a config string are searched; CA filter rows narrow the list further.
            var caList = epu._caList.Where(ca => !string.IsNullOrWhiteSpace(ca.CAConfig)).ToList();
            // A CA matches when any filter name is a case-insensitive substring of its config,
            // name (the CA display name) or host.
            if (caNameFilters.Count > 0)
                caList = caList.Where(ca =>
                    caNameFilters.Any(f =>
                        ca.CAConfig.Contains(f, StringComparison.OrdinalIgnoreCase)   ||
                        ca.CAName.Contains(f,   StringComparison.OrdinalIgnoreCase)   ||
                        ca.ServerName.Contains(f, StringComparison.OrdinalIgnoreCase))).ToList();

            // The list is empty either because no discovered CA has a config string or because no
            // CA matched the checked names. Nothing has been marked busy yet at this point.
            if (caList.Count == 0) // caller filtered to nothing
            {
                lblStatus.Text      = Lang.T("No CAs found. Ensure CAs are discovered in the Health View.");
                lblStatus.ForeColor = Color.FromArgb(160, 80, 0);
                return;
            }

            // Show a DNS warning under the grid when the search filter
            // targets DNS names.
            bool _isDnsNameSearch =
                filters.Any(f => f.Field == SearchField.DnsName);

            // From here until the finally block, the list is cleared, export and search are
            // disabled and the spinner runs. For a DNS-name search the result list is hidden
            // behind the gone-fishing panel, and the finally block undoes that.
            lstResults.Items.Clear();
            pnlResultsPlaceholder.Visible = false;
            lblDnsWarnGrid.Visible        = _isDnsNameSearch;
            pnlGoneFishing.Visible        = _isDnsNameSearch;
            lstResults.Visible             = !_isDnsNameSearch;
            lblResultCount.Text           = "";
            btnExportCsv.Enabled          = false;
            lblStatus.ForeColor           = Color.FromArgb(80, 80, 110);
            btnSearch.Enabled             = false;
            btnCancel.Enabled             = true;
            cfSpinPanel.Visible            = true;
            cfSpinTimer.Start();

            // Cancels any earlier search that is still running before the token source is
            // replaced; this token is passed to both searches.
            _cts?.Cancel();
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;
            CertSearchService.ClearSanCache();

            // Mark all CAs as Busy before the search so the UI reflects queued work.
            var _busySearchSentinel = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            foreach (var _bca in caList)
            {
                if (!string.IsNullOrWhiteSpace(_bca.CAName))   Services.AuditService.SetAppKv("CaBusy:" + _bca.CAName,   _busySearchSentinel);
                if (!string.IsNullOrWhiteSpace(_bca.CAConfig)) Services.AuditService.SetAppKv("CaBusy:" + _bca.CAConfig, _busySearchSentinel);
            }

            // The busy markers are set before this try, so the cleanup in the finally block covers
            // every exit, including cancellation.
            try
            {
                // 1. Query local CA sync tables first  -  instant results for stored CA data.
                var dbResults = new List<CertSearchResult>();
                // Per-CA high-water marks from the sync database, keyed case-insensitively; they
                // stay empty when database search is unavailable.
                var dbHwm     = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                long dbRowsScanned = 0;
                // Non-standard records are included for status option 3 or when the Lordalin DB
                // checkbox is shown and checked.
                bool includeNonStandard = (cmbStatus.SelectedIndex == 3) || (chkShowLordalinDb.Visible && chkShowLordalinDb.Checked);

                // When database search is unavailable, dbResults, dbHwm and dbRowsScanned keep
                // their empty or zero values and only the live search runs.
                if (CaSyncQueryService.IsDbSearchAvailable())
                {
                    // epu.BeginInvoke queues the status update so it does not block the handler.
                    _ = epu.BeginInvoke(() =>
                    {
                        // This bold font lasts until the success path sets italic below; after a
                        // cancel or an error it stays bold.
                        lblStatus.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                        lblStatus.Text = Lang.T("Searching Lordalin DB (synced CA records)…");
                    });
                    var dbResult = await CaSyncQueryService.SearchAsync(filters, minDisposition, includeNonStandard, ct);
                    // The sync service keys a CA's rows by its server: each row gets that CA's config and name.
                    dbResults    = dbResult.Results.Select(r => epu._caList.FirstOrDefault(c => string.Equals(c.ServerName, r.CaName, StringComparison.OrdinalIgnoreCase)) is { } ca ? r with { CaConfig = ca.CAConfig, CaName = ca.CAName } : r).ToList();
                    dbHwm        = dbResult.HwmPerCa;
                    dbRowsScanned = dbResult.DbRowsScanned;
                    // A database error is only logged, and whatever results came back are still
                    // used.
                    if (!string.IsNullOrEmpty(dbResult.Error))
                        AppLogger.Verbose($"CaSyncQueryService: {dbResult.Error}");
                }

                // 2. Query live CA DCOM
                var hasDnsName = filters.Any(f => f.Field == SearchField.DnsName);
                // && binds tighter than ||, so the watermarks are passed when the database
                // returned rows, or when a DNS-name filter is present and database search is
                // available. Otherwise null is passed.
                var liveSkipWatermark = dbResults.Count > 0 || hasDnsName
                    && CaSyncQueryService.IsDbSearchAvailable()
                    ? dbHwm
                    : null;

                // The progress callback queues each message onto the UI thread, so the status
                // label follows the live search as it runs.
                var (dcomResults, caErrors) = await CertSearchService.SearchAsync(
                    caList            : caList,
                    filters           : filters,
                    dispositionClause : minDisposition,
                    templates         : epu._allTemplates,
                    progress          : msg => _ = epu.BeginInvoke(() => lblStatus.Text = msg),
                    ct                : ct,
                    afterRequestIdPerCa : liveSkipWatermark);

                // 3. Merge: DB results come first.
                //    A live result is added only when its CA Name + Request ID
                //    has not been seen yet, so neither DB rows nor repeated
                //    live rows are duplicated.
                if (dbResults.Count > 0)
                {
                    // Keys are "CaName|RequestId", compared case-insensitively, and HashSet.Add
                    // returns false for a key already present. For example, with DB key "CA1|42"
                    // and live rows CA1|42, CA1|43, CA1|43, only one CA1|43 is appended. This
                    // merge runs only when the database returned rows; otherwise live results are
                    // used as returned.
                    var dbKeys = new HashSet<string>(
                        dbResults.Select(r => r.CaName + "|" + r.RequestId),
                        StringComparer.OrdinalIgnoreCase);

                    var merged = new List<CertSearchResult>(dbResults.Count + dcomResults.Count);
                    merged.AddRange(dbResults);
                    foreach (var r in dcomResults)
                    {
                        if (dbKeys.Add(r.CaName + "|" + r.RequestId))
                            merged.Add(r);
                    }
                    dcomResults = merged;
                    // The live count in the log is merged.Count minus dbResults.Count, which is
                    // the number of live rows that survived de-duplication.
                    AppLogger.Info($"Cert Finder: {dbResults.Count} hit(s) from CA Sync DB ({dbRowsScanned:N0} scanned), {merged.Count - dbResults.Count} new from live CAs.");
                }

                // Drop expired certificates for status option 1 (DCOM can't filter NotAfter natively)
                if (cmbStatus.SelectedIndex == 1)
                {
                    // A NotAfter that DateTime.TryParse cannot read is kept. A readable one is
                    // compared with local DateTime.Now, so a row is dropped only when its parsed
                    // expiry is in the past.
                    dcomResults = dcomResults.Where(r =>
                    {
                        return !DateTime.TryParse(r.NotAfter, out var exp) || exp >= DateTime.Now;
                    }).ToList();
                }

                // Build lookups  -  Short Name → template,  Display Name → template,  OID → template
                var templateByShortName = epu._allTemplates
                    .Where(t => !string.IsNullOrEmpty(t.ShortName))
                    .GroupBy(t => t.ShortName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                // Each lookup skips templates with an empty key and keeps the first template for
                // each case-insensitive key, so duplicate names or OIDs do not make ToDictionary
                // throw.
                var templateByDisplayName = epu._allTemplates
                    .Where(t => !string.IsNullOrEmpty(t.DisplayName))
                    .GroupBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                var templateByOid = epu._allTemplates
                    .Where(t => !string.IsNullOrEmpty(t.OID))
                    .GroupBy(t => t.OID, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Subject field used for the Issuing CA Request ID column.
                string issuingReqField = epu._userSettings.RitmSubjectField.ToUpperInvariant();

                // Use the configured pending OU pattern as the column header.
                // Wildcard characters (* or ?) are stripped for a cleaner label.
                {
                    // For example, a pattern of "*RITM*" becomes "RITM", and a blank or
                    // all-wildcard pattern falls back to "RITM". The header of column 5 is
                    // rewritten on every search.
                    var pattern = System.Text.RegularExpressions.Regex.Replace(
                        epu._userSettings.PendingOuPattern.Trim(), @"[\*\?]", "").Trim();
                    if (string.IsNullOrEmpty(pattern)) pattern = "RITM";
                    lstResults.Columns[5].Text = pattern;
                }

                // Repainting of the list is suspended while all rows are added.
                lstResults.BeginUpdate();
                foreach (var r in dcomResults)
                {
                    var fullName = r.TemplateName;
                    var displayName = fullName;
                    var shortCode = "";
                    var templateOid = "";

                    // CA may return "OID - Name"  -  split it into the OID key and the name
                    var templateKey = fullName;
                    var oidMatch = System.Text.RegularExpressions.Regex.Match(fullName,
                        @"^([\d.]+)(?:\s*-\s*|\s+)(.+)$");
                    if (oidMatch.Success)
                    {
                        templateKey = oidMatch.Groups[1].Value.Trim(); // OID portion
                        displayName = oidMatch.Groups[2].Value.Trim(); // name portion
                    }

                    // Priority: ShortName, then DisplayName, then OID, then the built-in OID map.
                    if (templateByShortName.TryGetValue(templateKey, out var matchedT))
                    {
                            // A short-name match prefers the template's display name and falls
                            // back to its short name when that is empty; the OID branch below
                            // falls back to the OID in the same way.
                            displayName = !string.IsNullOrEmpty(matchedT.DisplayName) ? matchedT.DisplayName : matchedT.ShortName;
                            shortCode   = matchedT.ShortName;
                            templateOid = matchedT.OID;
                    }
                    else if (templateByDisplayName.TryGetValue(templateKey, out matchedT))
                    {
                        displayName = matchedT.DisplayName;
                        shortCode   = matchedT.ShortName;
                        templateOid = matchedT.OID;
                    }
                    else if (templateByOid.TryGetValue(templateKey, out matchedT))
                    {
                        displayName = !string.IsNullOrEmpty(matchedT.DisplayName) ? matchedT.DisplayName : matchedT.OID;
                        shortCode   = matchedT.ShortName;
                        templateOid = matchedT.OID;
                    }
                    else if (epu._oidMap.TryGetValue(templateKey, out var mappedName)) // Template is standard OID
                    {
                        // The built-in map supplies only a name, so shortCode stays empty and the
                        // looked-up key is stored as the template OID.
                        displayName = mappedName;
                        templateOid = templateKey;
                    }

                    // Fallback: no template matched but the name carried an OID prefix.
                    if (string.IsNullOrEmpty(templateOid) && oidMatch.Success)
                    {
                        // This keeps a CA-supplied OID prefix even when no template or map entry
                        // knows it; a plain name with no match leaves templateOid empty.
                        templateOid = templateKey;
                    }

                    // Subitems are added in the list's column order: CA, request ID, requester,
                    // template, common name, the issuing request field, expiry, serial, thumbprint
                    // and disposition.
                    var lvi = new ListViewItem(r.CaName);
                    lvi.SubItems.Add(r.RequestId);
                    lvi.SubItems.Add(r.RequesterName);
                    lvi.SubItems.Add(displayName);                                    // Template (friendly)
                    lvi.SubItems.Add(r.CommonName);                                   // Common Name
                    // All values of the configured subject field found in SubjectOU are joined
                    // with ", ".
                    var issuingReqVal = string.Join(", ", ExtractDnField(r.SubjectOU, issuingReqField));
                    lvi.SubItems.Add(issuingReqVal);                                        // Issuing CA Request ID

                    // Highlight expired certificates in red
                    bool isExpired = DateTime.TryParse(r.NotAfter, out var exp)
                                     && exp < DateTime.Now;
                    // An expired row shows its raw NotAfter text prefixed with "✕"; an unparseable
                    // date is never marked as expired.
                    lvi.SubItems.Add(isExpired ? $"✕  {r.NotAfter}" : r.NotAfter);    // Expires
                    lvi.SubItems.Add(r.SerialNumber);                                  // Serial Number
                    lvi.SubItems.Add(r.Thumbprint);                                    // Thumbprint
                    // For a result missing from the CA with an empty Disposition, TrimEnd removes
                    // the trailing " · ", leaving the label "⚠ Missing from CA".
                    var dispLabel = r.ExistsOnCa
                        ? r.Disposition
                        : $"⚠ Missing from CA · {r.Disposition}".TrimEnd(' ', '·');
                    lvi.SubItems.Add(dispLabel);

                    // The tag keeps the raw result together with the resolved template name, short
                    // name and OID, for code that reads the selected item.
                    lvi.Tag = (r, displayName, shortCode, templateOid);
                    if (isExpired)
                    {
                        lvi.ForeColor = Color.FromArgb(160, 30, 30);
                        lvi.Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic);
                    }
                    // This styling is applied after the expired styling, so a row that is both
                    // expired and missing from the CA ends up in the missing-from-CA colour.
                    if (!r.ExistsOnCa)
                    {
                        lvi.ForeColor = Color.FromArgb(120, 80, 0);
                        lvi.Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic);
                    }
                    lstResults.Items.Add(lvi);
                }
                lstResults.EndUpdate();

                // The counts use dcomResults, which at this point holds the merged rows after the
                // status filter.
                var msg = dcomResults.Count == 0
                    ? Lang.T("No certificates matched the search criteria.")
                    : Lang.T("{0} certificate(s) found across {1} CA(s).", dcomResults.Count, caList.Count);
                lblStatus.Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic);
                // CA errors appear here only as a count; the result count label lists them in
                // full.
                lblStatus.Text      = caErrors.Count > 0
                    ? Lang.T("{0}  ({1} CA error(s) — see status bar)", msg, caErrors.Count)
                    : msg;
                lblStatus.ForeColor = dcomResults.Count > 0 ? Color.FromArgb(20, 100, 20) : Color.FromArgb(140, 80, 0);

                var resultCountMsg = dcomResults.Count == 0
                    ? Lang.T("0 certificates returned  ·  searched {0} CA(s)", caList.Count)
                    : Lang.T("{0} certificate(s) returned  ·  searched {1} CA(s)", dcomResults.Count, caList.Count);
                lblResultCount.Text = caErrors.Count > 0
                    ? Lang.T("{0}  ·  Errors: {1}", resultCountMsg, string.Join("  |  ", caErrors))
                    : resultCountMsg;

                // Export stays disabled when nothing was found or the app is in evaluation mode.
                btnExportCsv.Enabled = dcomResults.Count > 0 && !epu.IsEvaluationMode;
                // With no rows, the list is hidden and the placeholder shows either the CA errors,
                // one per line, or the no-match text.
                if (dcomResults.Count == 0)
                {
                    lstResults.Visible = false;
                    lblResultsPlaceholder.Text = caErrors.Count > 0
                        ? Lang.T("No results.  CA errors:\n{0}", string.Join("\n", caErrors))
                        : Lang.T("No certificates matched the search criteria.");
                    pnlResultsPlaceholder.Visible = true;
                }
            }
            catch (OperationCanceledException)
            {
                // On cancel or error only the status label changes, and the placeholder that was
                // hidden before the search stays hidden.
                lblStatus.Text = Lang.T("Search cancelled.");
                lblStatus.ForeColor = Color.FromArgb(100, 80, 0);
            }
            catch (Exception ex)
            {
                // The exception message is shown in the status label as it is.
                lblStatus.Text      = Lang.T("Search error: {0}", ex.Message);
                lblStatus.ForeColor = Color.FromArgb(160, 30, 30);
            }
            finally
            {
                // This runs on every exit path, so the search button is re-enabled and the spinner
                // stopped even after an error.
                btnSearch.Enabled = true;
                btnCancel.Enabled = false;
                cfSpinTimer.Stop();
                cfSpinPanel.Visible = false;
                // Restore the normal results view.
                if (pnlGoneFishing.Visible)
                {
                    // This is undone only when the DNS-search layout was shown.
                    lblDnsWarnGrid.Visible = false;
                    pnlGoneFishing.Visible = false;
                    lstResults.Visible      = true;
                }
                // Clear Busy markers set above.
                foreach (var _bca in caList)
                {
                    // Setting each key to "" clears the busy marker written before the search, for
                    // the same CA list.
                    if (!string.IsNullOrWhiteSpace(_bca.CAName))   Services.AuditService.SetAppKv("CaBusy:" + _bca.CAName,   "");
                    if (!string.IsNullOrWhiteSpace(_bca.CAConfig)) Services.AuditService.SetAppKv("CaBusy:" + _bca.CAConfig, "");
                }
            }
        }
        }

        #endregion
    }
}
