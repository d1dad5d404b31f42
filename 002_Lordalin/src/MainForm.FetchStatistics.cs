/*
 * Loads the latest and previous statistics runs from the audit database into the form's in-memory
 * caches, and handles the closing of the metrics and CA selection menus. The database load maps
 * the first selected metric to a view type and reads the runs on a background thread. It then
 * fills _lastStatsRun, _prevStatsRun and the nested metric→CA→template count dictionaries before
 * calling ApplyStatsZeroFilter. Both menu handlers save the new selection to user settings. They
 * call FetchStatisticsAsync again only when a run is already in memory.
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
        // ─── Load the last statistics runs from the database ────────────────
        private async void BuildStatisticsFromDbAsync(Control tab)
        {
            if (!tab.Visible) return;
            // Only load from DB when no statistics run is in memory yet.
            if (_lastStatsRun.Count > 0) return;
            if (!AuditService.IsInitialized) return;

            // Track which view type total counts come from
            string firstMetric = _statsSelectedMetrics.Count > 0 ? _statsSelectedMetrics[0] : "Active Issuance";
            // Any metric other than the four listed, including the default "Active Issuance", maps
            // to "Active"; for example "Failed Requests" becomes "Failed".
            string dbViewType = firstMetric switch
            {
                "Expired"         => "Expired",
                "Revoked"         => "Revoked",
                "Denied"          => "Denied",
                "Failed Requests" => "Failed",
                _                 => "Active"
            };

            // The database read runs on a thread-pool thread, and the code after the await resumes
            // on the UI thread, so the control updates below run on the UI thread.
            var (entries, prev, loadedAt) = await Task.Run(() => AuditService.LoadLastTwoStatisticsRuns(dbViewType));
            // An empty latest run leaves every cache untouched, so the next visit to the tab tries
            // the database again.
            if (entries.Count == 0) return;

            _lastStatsRun         = entries;
            _prevStatsRun         = prev;
            _lastStatsRunTime     = loadedAt;
            _lastStatsViewType    = dbViewType;
            _btnFetchStats.Text   = Lang.T("  🔄  Re-fetch");

            // CA and template names are deduplicated ignoring case, matching the comparers used by
            // the count dictionaries.
            List<string> caNames = entries.Select(e => e.CaName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var templateNames = entries.Select(e => e.TemplateName).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);

            _statsCachedCAs = caNames.Select(n => new CaInfo { CAName = n }).ToList();
            _statsCachedTemplates = templateNames;
            // Counts are stored only under the first selected metric, nested as metric → CA →
            // template → count. Within one CA, template names must be unique ignoring case,
            // because ToDictionary rejects duplicate keys.
            _statsCachedCounts   = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>(StringComparer.OrdinalIgnoreCase)
            {
                [firstMetric] = entries.GroupBy(e => e.CaName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToDictionary(e => e.TemplateName, e => e.Count, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
            };
            // The previous run is shaped the same way; an empty previous run gives an empty CA map
            // for the metric.
            _statsCachedPrev     = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>(StringComparer.OrdinalIgnoreCase)
            {
                [firstMetric] = prev.GroupBy(e => e.CaName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToDictionary(e => e.TemplateName, e => e.Count, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
            };

            ApplyStatsZeroFilter();
            _statusLabel.Text = $"Statistics (DB): {firstMetric}, {caNames.Count} CA(s)  —  last fetched: {loadedAt}";
        }

        // ─── Metrics menu ───────────────────────────────────────────────────
        private void StatsMetricsMenu_Closed(ContextMenuStrip cms)
        {
            // Tag takes precedence over Text as the metric key, and the Cast requires every item
            // in the menu to be a ToolStripMenuItem.
            var selected = cms.Items.Cast<ToolStripMenuItem>()
                .Where(i => i.Checked)
                .Select(i => i.Tag?.ToString() ?? i.Text ?? "")
                .ToList();
            // Unchecking everything falls back to "Active Issuance", so the selection is never
            // empty.
            if (selected.Count == 0)
                selected.Add("Active Issuance");
            // The comparison is order-sensitive, so the same metrics in a different order count as
            // a change.
            if (selected.SequenceEqual(_statsSelectedMetrics)) return;

            _statsSelectedMetrics = selected;
            _userSettings.StatsSelectedMetrics = selected.ToList();
            // If saving fails, the error is logged and the new selection still applies in memory.
            try
            {
                _userSettings.Save();
            }
            catch (Exception ex)
            {
                AppLogger.Error("_userSettings.Save failed after stats metrics update: " + ex.Message);
            }
            UpdateAddColumnsButtonLabel();
            if (_lastStatsRun.Count > 0)
                _ = FetchStatisticsAsync();
        }

        // ─── CA menu ────────────────────────────────────────────────────────
        private static void StatsCaMenuAll_Click(ContextMenuStrip cms, ToolStripMenuItem allItem)
        {
            var items = cms.Items.Cast<ToolStripItem>().Skip(2).OfType<ToolStripMenuItem>().ToList();
            // This toggles all CA items together: if none are checked, all become checked; if any
            // is checked, all become unchecked.
            bool check = !items.Any(i => i.Checked);
            foreach (var item in items)
                item.Checked = check;
            allItem.Checked = check;
        }

        private void StatsCaMenu_Closed(ContextMenuStrip cms)
        {
            var items = cms.Items.Cast<ToolStripItem>().Skip(2).OfType<ToolStripMenuItem>().ToList();
            // When every CA is checked, the selection is stored as an empty set rather than the
            // full list of names.
            var selected = items.Count > 0 && items.All(i => i.Checked)
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(items.Where(i => i.Checked).Select(i => i.Text ?? ""), StringComparer.OrdinalIgnoreCase);

            // The change flag is computed before the field is overwritten, but settings are saved
            // even when nothing changed.
            bool changed = !selected.SetEquals(_statsSelectedCAs);
            _statsSelectedCAs = selected;
            _userSettings.StatsSelectedCAs = selected.ToList();
            try
            {
                _userSettings.Save();
            }
            catch (Exception ex)
            {
                AppLogger.Error("_userSettings.Save failed after stats CAs update: " + ex.Message);
            }
            UpdateAddCAsButtonLabel();
            if (changed && _lastStatsRun.Count > 0)
                _ = FetchStatisticsAsync();
        }
    }
}
