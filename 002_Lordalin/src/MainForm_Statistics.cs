/*
 * Fetches per-template certificate counts from the selected CAs for each chosen metric and shows
 * them in a statistics grid with totals, change shading and a colour legend. FetchStatisticsAsync
 * queries every CA in parallel, stores the results in the _statsCached fields, and then calls
 * ApplyStatsZeroFilter. That filter optionally drops templates that have no positive count, then
 * hands off to BuildStatsGrid, which fills _grid3 and ends with CenterStatsGrid to size and place
 * it. Only the first selected metric is snapshotted into _lastStatsRun and saved through
 * AuditService, and it is also the only metric compared with the previous run. Small helpers
 * refresh the picker button labels and the health warning label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Runs on the UI thread and awaits only the background count queries, so the status label and
    /// grid updates happen back on the form's thread; any exception ends in the status text, and
    /// the spinner is hidden on every path, including the early return.
    /// </summary>
    private async Task FetchStatisticsAsync()
    {
        _statusLabel.Text = "Fetching statistics...";
        _statsSpinShow?.Invoke();
        try
        {
            // An empty CA selection means all known CAs rather than none.
            var selectedCAs = _statsSelectedCAs.Count == 0
                ? _caList.ToList()
                : _caList.Where(ca => _statsSelectedCAs.Contains(ca.CAName)).ToList();
            // Returning here still reaches the finally block, so the spinner is hidden.
            if (selectedCAs.Count == 0) { _statusLabel.Text = "No CAs selected."; return; }

            var allCountsByMetric = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>(
                StringComparer.OrdinalIgnoreCase);

            foreach (var metric in _statsSelectedMetrics)
            {
                // Any metric name not listed falls through to the "Active" view type.
                string dbViewType = metric switch
                {
                    "Expired"         => "Expired",
                    "Revoked"         => "Revoked",
                    "Denied"          => "Denied",
                    "Failed Requests" => "Failed",
                    _                 => "Active",
                };
                // Each CA gets its own Task.Run so slow CAs are queried at the same time; if one
                // throws, awaiting WhenAll rethrows and the whole fetch goes to the catch.
                var tasks = selectedCAs.Select(ca => Task.Run(() =>
                    (ca, counts: AdcsService.GetCertCountsByTemplate(ca, dbViewType, _oidMap)))).ToList();
                var results = await Task.WhenAll(tasks);
                // Results are keyed by CA name ignoring case, so two CAs whose names differ only
                // by case would make ToDictionary throw and land in the catch.
                allCountsByMetric[metric] = results
                    .ToDictionary(t => t.ca.CAName, t => t.counts, StringComparer.OrdinalIgnoreCase);
            }

            // Template rows come from the union of templates published on the selected CAs, so a
            // template that has counts but is published on none of them gets no row.
            var allTemplates = selectedCAs
                .SelectMany(ca => ca.PublishedTemplates)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // View type of the primary metric, under which the snapshot is saved
            string primaryDb = _statsSelectedMetrics[0] switch
            {
                "Expired"         => "Expired",
                "Revoked"         => "Revoked",
                "Denied"          => "Denied",
                "Failed Requests" => "Failed",
                _                 => "Active",
            };
            // The last run becomes the comparison baseline only if it was taken for the same view
            // type; otherwise _prevStatsRun keeps whatever it already held.
            if (_lastStatsViewType == primaryDb && _lastStatsRun.Count > 0)
                _prevStatsRun = _lastStatsRun;
            // The flat snapshot is regrouped into CA → template → count, the same shape as one
            // metric's entry in allCountsByMetric.
            var prevGrid = _prevStatsRun
                .GroupBy(e => e.CaName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToDictionary(e => e.TemplateName, e => e.Count, StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase);
            // Only the primary metric gets a baseline, so cells of the other metrics are never
            // shaded green or red.
            var prevByMetric = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>(
                StringComparer.OrdinalIgnoreCase)
            { [_statsSelectedMetrics[0]] = prevGrid };

            // Caching the inputs lets ApplyStatsZeroFilter rebuild the grid when the template
            // checkbox changes, without querying the CAs again.
            _statsCachedCAs      = selectedCAs;
            _statsCachedTemplates = allTemplates;
            _statsCachedCounts   = allCountsByMetric;
            _statsCachedPrev     = prevByMetric;

            ApplyStatsZeroFilter();

            // Save snapshot (primary metric only)
            var entries = new List<StatisticsEntryRecord>();
            // The snapshot holds one entry per CA/template pair returned for the primary metric,
            // including unpublished templates and zero counts.
            if (allCountsByMetric.TryGetValue(_statsSelectedMetrics[0], out var primaryCounts))
            {
                foreach (var ca in selectedCAs)
                    if (primaryCounts.TryGetValue(ca.CAName, out var tCounts))
                        foreach (var (template, count) in tCounts)
                            entries.Add(new StatisticsEntryRecord(ca.CAName, template, count));
            }

            // The new snapshot is stored only after the grid is built, so the grid above compared
            // against the older run.
            _lastStatsRun      = entries;
            _lastStatsViewType = primaryDb;
            _lastStatsRunTime  = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC";
            // The save is not awaited, so the status text below may appear before it finishes.
            _ = Task.Run(() => AuditService.SaveStatisticsRun(primaryDb, entries));

            _btnFetchStats.Text = Lang.T("  🔄  Re-fetch");
            var metricLabel = string.Join(" + ", _statsSelectedMetrics);
            // The template count is the unfiltered set, not the rows left after the zero filter.
            _statusLabel.Text = $"Statistics: {metricLabel}, {selectedCAs.Count} CA(s), {_statsCachedTemplates?.Count ?? 0} template(s)" +
                $"  —  saved {_lastStatsRunTime}";
        }
        catch (Exception ex) { _statusLabel.Text = "Statistics fetch failed: " + ex.Message; }
        finally { _statsSpinHide?.Invoke(); }
    }

    /// <summary>
    /// Does nothing until a fetch has filled all four caches.
    /// </summary>
    private void ApplyStatsZeroFilter()
    {
        if (_statsCachedCAs == null || _statsCachedTemplates == null
            || _statsCachedCounts == null || _statsCachedPrev == null) return;
        var templates = _statsCachedTemplates;
        // When checked, a template is kept if any metric has a positive count for it on any CA;
        // for example, a template with counts of 0 everywhere except 3 Revoked on one CA stays.
        if (_chkAllTemplates.Checked)
            templates = templates.Where(t => _statsCachedCounts.Values.Any(caByCa =>
                caByCa.Values.Any(d => d.TryGetValue(t, out int c) && c > 0))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        BuildStatsGrid(_statsCachedCAs, templates, _statsCachedCounts, _statsCachedPrev);
    }

    /// <summary>
    /// Column layout is fixed: index 0 is the template name, then one total column per metric, then
    /// for each CA a block of one column per metric. Row 0 is TOTAL, then one row per template,
    /// then four legend rows.
    /// </summary>
    private void BuildStatsGrid(
        List<CaInfo> cas,
        HashSet<string> templates,
        Dictionary<string, Dictionary<string, Dictionary<string, int>>> countsByMetric,
        Dictionary<string, Dictionary<string, Dictionary<string, int>>>? prevByMetric = null)
    {
        // Total columns are narrower and bold; CA columns get a larger fill weight and minimum
        // width.
        DataGridViewTextBoxColumn MakeNumCol(string name, string header, bool isTotalGroup)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name       = name,
                HeaderText = header,
                FillWeight = isTotalGroup ? 70 : 120,
                MinimumWidth = isTotalGroup ? 50 : 70,
                ReadOnly   = true,
                Resizable  = DataGridViewTriState.True,
            };
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            c.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            if (isTotalGroup)
                c.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            return c;
        }

        // Columns are found by name, so these lookups rely on the "Total_" and "CA_" names built
        // below for the same CAs and metrics.
        int TotalColIdx(string metric) => _grid3.Columns["Total_" + metric].Index;
        int CaColIdx(string caName, string metric) => _grid3.Columns["CA_" + caName + "_" + metric].Index;

        var metrics = _statsSelectedMetrics;
        bool multiMetric = metrics.Count > 1;

        _pnlStatsEmpty.Visible = false;
        _grid3.Visible = true;
        _grid3.SuspendLayout();
        _grid3.Rows.Clear();
        _grid3.Columns.Clear();
        _grid3.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // The header is 44 rather than 24 pixels when more than one metric is shown, which is the
        // case in which _statsHeaderGroups is filled.
        _grid3.ColumnHeadersHeight = multiMetric ? 44 : 24;

        AddCol(_grid3, "Template", "Template", 240);
        foreach (var metric in metrics)
        {
            // With one metric the headers show "TOTAL" and the CA names; with several, they show
            // the metric names and the CA grouping comes from _statsHeaderGroups.
            string subLabel = multiMetric ? metric : "TOTAL";
            _grid3.Columns.Add(MakeNumCol("Total_" + metric, subLabel, isTotalGroup: true));
        }
        foreach (var ca in cas)
            foreach (var metric in metrics)
            {
                string subLabel = multiMetric ? metric : ca.CAName;
                _grid3.Columns.Add(MakeNumCol("CA_" + ca.CAName + "_" + metric, subLabel, isTotalGroup: false));
            }

        _statsHeaderGroups.Clear();
        if (multiMetric)
        {
            // Ranges are inclusive column indexes; with 2 metrics and 3 CAs the groups are TOTAL
            // 1–2, then the CAs at 3–4, 5–6 and 7–8.
            _statsHeaderGroups.Add(("TOTAL", 1, metrics.Count));
            int colIdx = metrics.Count + 1;
            for (int ci = 0; ci < cas.Count; ci++)
            {
                int start = colIdx + ci * metrics.Count;
                _statsHeaderGroups.Add((cas[ci].CAName, start, start + metrics.Count - 1));
            }
        }

        // Compute totals per metric and per CA, counting only published templates
        var totalsByMetric = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var totalPerCa     = new Dictionary<(string CA, string Metric), int>();
        foreach (var metric in metrics)
        {
            totalsByMetric[metric] = 0;
            var caMap = countsByMetric.GetValueOrDefault(metric);
            foreach (var tn in templates)
                foreach (var ca in cas)
                {
                    // A CA with an empty published list is treated as publishing every template.
                    bool pub = ca.PublishedTemplates.Count == 0 || ca.PublishedTemplates.Contains(tn);
                    // Missing metric, CA or template entries count as 0.
                    int val  = caMap != null && caMap.TryGetValue(ca.CAName, out var dict)
                               && dict.TryGetValue(tn, out int c) ? c : 0;
                    if (pub)
                    {
                        totalsByMetric[metric] += val;
                        var k = (ca.CAName, metric);
                        totalPerCa[k] = totalPerCa.GetValueOrDefault(k) + val;
                    }
                }
        }

        // Build TOTAL row as an object[] array
        int colCount = 1 + metrics.Count + cas.Count * metrics.Count;
        var totalVals = new object[colCount];
        totalVals[0] = "TOTAL";
        foreach (var metric in metrics)
            totalVals[TotalColIdx(metric)] = totalsByMetric.GetValueOrDefault(metric);
        foreach (var ca in cas)
            foreach (var metric in metrics)
                totalVals[CaColIdx(ca.CAName, metric)] = totalPerCa.GetValueOrDefault((ca.CAName, metric));

        _grid3.Rows.Add(totalVals);
        // The TOTAL row is added first, so it is always row 0.
        ApplyTotalRowStyle(_grid3.Rows[0]);

        // Template rows are sorted alphabetically, ignoring case.
        foreach (var tn in templates.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
        {
            var dataVals = new object[colCount];
            dataVals[0] = tn;
            foreach (var metric in metrics)
            {
                var caMap = countsByMetric.GetValueOrDefault(metric);
                int totalForTemplate = 0;
                foreach (var ca in cas)
                {
                    bool publishedHere = ca.PublishedTemplates.Count == 0
                                        || ca.PublishedTemplates.Contains(tn);
                    int val = caMap != null && caMap.TryGetValue(ca.CAName, out var dict)
                              && dict.TryGetValue(tn, out int c2) ? c2 : 0;
                    // An unpublished cell shows an empty string rather than 0 and is left out of
                    // the row total, matching the published-only TOTAL row.
                    dataVals[CaColIdx(ca.CAName, metric)] = publishedHere ? (object)val : "";
                    if (publishedHere) totalForTemplate += val;
                }
                dataVals[TotalColIdx(metric)] = totalForTemplate;
            }

            int ri = _grid3.Rows.Add(dataVals);
            var gridRow = _grid3.Rows[ri];
            foreach (var ca in cas)
            {
                bool publishedHere = ca.PublishedTemplates.Count == 0
                                    || ca.PublishedTemplates.Contains(tn);
                foreach (var metric in metrics)
                {
                    int caVal = CaColIdx(ca.CAName, metric);
                    // Grey marks an unpublished cell; otherwise a cell is shaded green or red only
                    // when its count differs from the baseline, and equal counts keep the default
                    // colour.
                    if (!publishedHere)
                    {
                        gridRow.Cells[caVal].Style.BackColor = Color.FromArgb(210, 210, 210);
                        gridRow.Cells[caVal].Style.ForeColor = Color.FromArgb(140, 140, 140);
                    }
                    else if (prevByMetric != null
                             && prevByMetric.TryGetValue(metric, out var prevCaMap))
                    {
                        var caMap2  = countsByMetric.GetValueOrDefault(metric);
                        int curVal  = caMap2 != null && caMap2.TryGetValue(ca.CAName, out var d2)
                                      && d2.TryGetValue(tn, out int cv) ? cv : 0;
                        // A CA or template absent from the baseline compares against 0, so any
                        // positive current count there shows green.
                        int prevVal = prevCaMap.TryGetValue(ca.CAName, out var pd)
                                      && pd.TryGetValue(tn, out int pv) ? pv : 0;
                        if      (curVal > prevVal) gridRow.Cells[caVal].Style.BackColor = Color.FromArgb(224, 248, 224);
                        else if (curVal < prevVal) gridRow.Cells[caVal].Style.BackColor = Color.FromArgb(255, 230, 230);
                    }
                }
            }
        }

        _grid3.ResumeLayout();

        var gridHeaderFont = _grid3.ColumnHeadersDefaultCellStyle.Font ?? _grid3.Font;
        using (var g = _grid3.CreateGraphics())
        {
            for (int i = 0; i < _grid3.Columns.Count; i++)
            {
                // Each column is first fitted to its cell contents, then widened if its trimmed
                // header text plus 18 pixels of margin is wider.
                _grid3.AutoResizeColumn(i, DataGridViewAutoSizeColumnMode.AllCells);
                int minW = _grid3.Columns[i].Width;
                int headerW = TextRenderer.MeasureText((_grid3.Columns[i].HeaderText ?? "").Trim(), gridHeaderFont).Width + 18;
                if (headerW > minW) minW = headerW;
                _grid3.Columns[i].Width = minW;
            }

            foreach (var (label, start, end) in _statsHeaderGroups)
            {
                // A group label wider than its columns spreads the shortfall evenly using
                // rounded-up division; for example, a deficit of 25 over 2 columns adds 13 to
                // each.
                int maxGw = TextRenderer.MeasureText(label, gridHeaderFont).Width + 24;
                int totalW = 0;
                for (int i = start; i <= end && i < _grid3.Columns.Count; i++)
                    totalW += _grid3.Columns[i].Width;
                if (totalW < maxGw)
                {
                    int deficit = maxGw - totalW;
                    int n = end - start + 1;
                    int extra = (deficit + n - 1) / n;
                    for (int i = start; i <= end && i < _grid3.Columns.Count; i++)
                        _grid3.Columns[i].Width += extra;
                }
            }
        }

        var legendItems = new (Color Color, string Text)[]
        {
            (Color.White,                   Lang.T("No change (or first fetch)")),
            (Color.FromArgb(224, 248, 224), Lang.T("Count increased vs. previous fetch")),
            (Color.FromArgb(255, 230, 230), Lang.T("Count decreased vs. previous fetch")),
            (Color.FromArgb(210, 210, 210), Lang.T("Template not published on this CA")),
        };
        // Legend rows are appended after the data with blank cells and tagged "LEGEND". Their
        // selection colours equal their background, so selecting them does not hide the swatch.
        var legendBlanks = new object[colCount];
        foreach (var (bgColor, text) in legendItems)
        {
            int ri = _grid3.Rows.Add(legendBlanks);
            var row = _grid3.Rows[ri];
            row.Tag = "LEGEND";
            row.DefaultCellStyle.BackColor          = bgColor;
            row.DefaultCellStyle.SelectionBackColor = bgColor;
            row.DefaultCellStyle.SelectionForeColor = Color.FromArgb(50, 60, 80);
            row.Cells[0].Value = text;
        }

        // Runs last, so the grid is sized from the final column widths and row count.
        CenterStatsGrid();
    }

    private void CenterStatsGrid()
    {
        if (_pnlGridWrap == null || _grid3 == null || _grid3.Columns.Count == 0) return;

        // The grid is sized to exactly fit its columns and rows, plus 2 pixels for the border, so
        // the wrapper panel does the scrolling.
        int gridW = _grid3.Columns.Cast<DataGridViewColumn>().Sum(c => c.Width) + 2;
        int panelW = _pnlGridWrap.ClientSize.Width;
        int gridH = _grid3.ColumnHeadersHeight + _grid3.Rows.Cast<DataGridViewRow>().Sum(r => r.Height) + 2;

        _grid3.Width  = gridW;
        // Height never drops below 60 pixels.
        _grid3.Height = Math.Max(60, gridH);
        // The grid is centred when narrower than the panel; otherwise it is left-aligned at 0 so
        // the panel can scroll it.
        _grid3.Left   = gridW < panelW ? (panelW - gridW) / 2 : 0;
        _grid3.Top    = 0;

        // Scrolling is reset to the top-left before relayout so a previous scroll offset does not
        // shift the new grid.
        _pnlGridWrap.AutoScrollPosition = new Point(0, 0);
        _pnlGridWrap.PerformLayout();
    }

    private void UpdateAddColumnsButtonLabel()
    {
        if (_btnAddColumns == null) return;
        // Shows the translated metric name when exactly one metric is selected, otherwise the
        // metric count.
        _btnAddColumns.Text = _statsSelectedMetrics.Count == 1
            ? Lang.T("  ☰  {0}  ▾", Lang.T(_statsSelectedMetrics[0]))
            : Lang.T("  ☰  {0} Metrics  ▾", _statsSelectedMetrics.Count);
    }

    private void UpdateAddCAsButtonLabel()
    {
        if (_btnAddCAs == null) return;
        // An empty CA selection reads as "All CAs", matching how FetchStatisticsAsync treats it.
        _btnAddCAs.Text = _statsSelectedCAs.Count == 0
            ? Lang.T("  ☰  All CAs  ▾")
            : Lang.T("  ☰  {0} CA(s)  ▾", _statsSelectedCAs.Count);
    }

    private void UpdateHealthWarning()
    {
        // Only non-root CAs with a non-empty stamped note produce a warning, each shown as "CA
        // name: note".
        var warnings = _healthData
            .Where(h => !h.IsRootCA && !string.IsNullOrEmpty(h.StampedNote))
            .Select(h => $"{h.CAName}: {h.StampedNote}")
            .ToList();

        // With no warnings the label is hidden and its old text is left unchanged.
        if (warnings.Count == 0)
        {
            _lblHealthWarn.Visible = false;
            return;
        }

        _lblHealthWarn.Text    = "⚠  " + string.Join("  |  ", warnings);
        _lblHealthWarn.Visible = true;
    }
}
