/*
 * Lists the saved assessment, GPO-scan and statistics runs from AuditService, and lets the user
 * choose a delta baseline, delete a run or protect an assessment run. Each list loader fetches
 * rows on a background task and rebuilds its ListView. It treats the first row as the latest run
 * and marks the baseline and, for assessments, protected runs. Buttons start disabled after every
 * reload and are enabled only by the selection handlers. Click handlers update the shared baseline
 * id fields (_deltaBaselineRunId, _gpoDeltaBaselineRunId, _statsDeltaBaselineRunId), load that run
 * into the matching previous-run field, then reload the list so the markers move.
 */
#pragma warning disable CS8618

using System.Drawing;
using System.Security;
using System.Text.Json;
using ClosedXML.Excel;
using System.Linq;
using System.ServiceProcess;
using Lordalin.Services;
using Color = System.Drawing.Color;
using Label = System.Windows.Forms.Label;
using Timer = System.Windows.Forms.Timer;

namespace Lordalin;

public partial class MainForm : Form
{
    // ── Audit Storage ─────────────────────────────────────────────
    private void lvRuns_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Both checks are needed: with nothing selected SelectedItems[0] would throw, and Items[0]
        // below is read as the latest run.
        if (lvRuns.SelectedItems.Count == 0 || lvRuns.Items.Count == 0)
        {
            btnSetBaseline.Enabled = false;
            btnDeleteRun.Enabled   = false;
            btnProtectRun.Enabled  = false;
            btnProtectRun.Text     = "  🛡  Protect";
            return;
        }

        // Tag holds the boxed long id set in LoadAuditRunsListAsync, so this unboxing cast must be
        // to long exactly.
        long selectedId = (long)lvRuns.SelectedItems[0].Tag;
        long latestId   = (long)lvRuns.Items[0].Tag;

        // The effective baseline is the chosen id when positive, otherwise the second list item,
        // or -1 with one item. Example: ids 42, 40, 37 and no chosen baseline give baseline 40, so
        // selecting 37 enables the button while 42 or 40 disables it.
        btnSetBaseline.Enabled = selectedId != latestId &&
            selectedId != (_deltaBaselineRunId > 0 ? _deltaBaselineRunId
                : (lvRuns.Items.Count > 1 ? (long)lvRuns.Items[1].Tag : -1));
        // With only one run listed, deleting is not offered.
        btnDeleteRun.Enabled = lvRuns.Items.Count > 1;

        // The protected set is reread on every selection. Unprotecting is always allowed, while
        // protecting needs fewer than 3 protected runs.
        var protectedIds = AuditService.GetProtectedAssessmentRunIds();
        bool isProtected = protectedIds.Contains(selectedId);
        btnProtectRun.Text    = isProtected ? "  🛡  Unprotect" : "  🛡  Protect";
        btnProtectRun.Enabled = isProtected || protectedIds.Count < 3;
    }

    private async void btnSetBaseline_Click(object? sender, EventArgs e)
    {
        if (lvRuns.SelectedItems.Count == 0 || lvRuns.Items.Count == 0) return;
        long selectedId = (long)lvRuns.SelectedItems[0].Tag;
        long latestId   = (long)lvRuns.Items[0].Tag;
        if (selectedId == latestId) return;

        // The field is set before the await, so the background lambda and the reload both read the
        // new baseline.
        _deltaBaselineRunId      = selectedId;
        // Column 1 holds the run's time string, copied here as the previous assessment time.
        _previousAssessmentTime  = lvRuns.SelectedItems[0].SubItems[1].Text;

        var selectedRunFindings = await Task.Run(() =>
            AuditService.LoadAssessmentRun(_deltaBaselineRunId));

        // _previousRunFindings is replaced before ApplyOverviewFilter runs, so the filter sees the
        // new baseline's findings.
        _previousRunFindings = selectedRunFindings.Select(ConvertDbFinding).ToList();
        ApplyOverviewFilter();
        // The reload moves the orange baseline marker and disables the buttons again.
        await LoadAuditRunsListAsync();
    }

    private async void btnProtectRun_Click(object? sender, EventArgs e)
    {
        if (lvRuns.SelectedItems.Count == 0) return;
        long selectedId = (long)lvRuns.SelectedItems[0].Tag;
        var protected_ = AuditService.GetProtectedAssessmentRunIds();

        // A protected run toggles off. Otherwise the 3-run limit is checked again here, because
        // this handler does not rely on the button's enabled state.
        if (protected_.Contains(selectedId))
        {
            // Already protected — remove protection
            protected_.Remove(selectedId);
            AuditService.SetProtectedAssessmentRunIds(protected_);
        }
        else
        {
            // Check limit
            if (protected_.Count >= 3)
            {
                MessageBox.Show(this,
                    "A maximum of 3 assessments may be protected at any given time.\n\n" +
                    "Unprotect one of the currently protected runs first.",
                    "Protection Limit Reached",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            protected_.Add(selectedId);
            AuditService.SetProtectedAssessmentRunIds(protected_);
        }

        // Reloading restyles the shield row and resets the button text and enabled state.
        await LoadAuditRunsListAsync();
    }

    /// <summary>
    /// Each legend label is placed 14 px right of the previous label's right edge, so the
    /// assignments must run in this order.
    /// </summary>
    private void UpdateLegendPositions(object? sender, EventArgs e)
    {
        lblLegendBaseline.Left  = lblLegendLatest.Right   + 14;
        lblLegendOlder.Left     = lblLegendBaseline.Right + 14;
        lblLegendProtected.Left = lblLegendOlder.Right    + 14;
    }

    /// <summary>
    /// Rebuilds the assessment run list and the baseline caption from the stored runs.
    /// </summary>
    private async Task LoadAuditRunsListAsync()
    {
        var rows = await Task.Run(() => AuditService.LoadAllAssessmentRuns());
        // A HashSet makes the per-row Contains check below cheap.
        var protectedSet = AuditService.GetProtectedAssessmentRunIds().ToHashSet();

        // BeginUpdate is paired with EndUpdate on both the empty path and the normal path.
        lvRuns.BeginUpdate();
        lvRuns.Items.Clear();

        if (rows.Count == 0)
        {
            lblBaselineInfo.Text  = "No assessment runs saved yet. Run the assessment to begin.";
            btnSetBaseline.Enabled = false;
            btnProtectRun.Enabled  = false;
            lvRuns.EndUpdate();
            return;
        }

        // The first row is the latest run. The baseline is the chosen id, else the second row,
        // else -1 when only one run exists.
        long latestId   = rows[0].Item1;
        long baselineId = _deltaBaselineRunId > 0
            ? _deltaBaselineRunId
            : (rows.Count > 1 ? rows[1].Item1 : -1);

        foreach (var (idVal, timeStr, findingCount, issueCount, dur) in rows)
        {
            bool isLatest    = idVal == latestId;
            bool isBase      = idVal == baselineId;
            bool isProtected = protectedSet.Contains(idVal);

            // Protected takes precedence over latest and baseline, so a protected baseline row
            // shows the shield rather than orange.
            string dot = isProtected ? "🛡"
                       : isLatest    ? "🟢"
                       : isBase      ? "🟠"
                       :               "⚪";

            // The duration is in milliseconds. For example, 125000 gives "2m 5s" (125000/60000 = 2
            // and 125 % 60 = 5), 8400 gives "8.4s", and null gives a dash.
            string durStr = dur.HasValue
                ? (dur >= 60_000
                    ? $"{dur / 60_000}m {(dur / 1000) % 60}s"
                    : $"{dur / 1000.0:F1}s")
                : "—";

            // The id is stored in Tag, where the selection and click handlers read it back.
            var item = new ListViewItem(dot) { Tag = idVal };
            item.SubItems.Add(timeStr);
            item.SubItems.Add(findingCount.ToString());
            item.SubItems.Add(issueCount.ToString());
            item.SubItems.Add(durStr);

            if (isProtected)
            {
                item.ForeColor = Color.FromArgb(20, 90, 160);
                item.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
            }
            else if (isLatest)
            {
                item.ForeColor = Color.FromArgb(0, 110, 0);
                item.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
            }
            else if (isBase)
            {
                item.ForeColor = Color.FromArgb(150, 80, 0);
                item.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
            }
            else
            {
                item.ForeColor = Color.FromArgb(80, 80, 100);
            }

            lvRuns.Items.Add(item);
        }

        lvRuns.EndUpdate();

        // If a chosen baseline id is not among the rows, FirstOrDefault returns a default tuple
        // whose null time shows as "(unknown)".
        if (baselineId > 0)
        {
            var baseRow = rows.FirstOrDefault(r => r.Item1 == baselineId);
            lblBaselineInfo.Text = $"Current delta baseline:  {baseRow.Item2 ?? "(unknown)"}";
        }
        else
        {
            // This branch is reached only with one row and no chosen baseline.
            lblBaselineInfo.Text = "Only one run saved — no delta baseline available.";
        }

        // Buttons are enabled on selection, not on load
        btnSetBaseline.Enabled = false;
        btnProtectRun.Enabled  = false;
        btnProtectRun.Text     = "  🛡  Protect";
    }

    // ── GPO Scan Audit Storage ────────────────────────────────────

    private async Task LoadGpoRunsListAsync()
    {
        // Same flow as the assessment list, but without protection or duration columns.
        var rows = await Task.Run(() => AuditService.LoadAllGpoRuns());

        lvGpoRuns.BeginUpdate();
        lvGpoRuns.Items.Clear();

        if (rows.Count == 0)
        {
            lblGpoBaselineInfo.Text = "No GPO scans saved yet. Scan GPOs to begin.";
            btnSetGpoBaseline.Enabled = false;
            lvGpoRuns.EndUpdate();
            return;
        }

        long latestId   = rows[0].Item1;
        long baselineId = _gpoDeltaBaselineRunId > 0
            ? _gpoDeltaBaselineRunId
            : (rows.Count > 1 ? rows[1].Item1 : -1);

        foreach (var (idVal, timeStr, gpoCount, linkCount) in rows)
        {
            bool isLatest = idVal == latestId;
            bool isBase   = idVal == baselineId;

            // GPO rows have no protected state, so only latest, baseline and older markers apply.
            string dot = isLatest ? "🟢" : isBase ? "🟠" : "⚪";

            var item = new ListViewItem(dot) { Tag = idVal };
            item.SubItems.Add(timeStr);
            item.SubItems.Add(gpoCount.ToString());
            item.SubItems.Add(linkCount.ToString());

            if (isLatest)      { item.ForeColor = Color.FromArgb(0, 110, 0);   item.Font = new Font("Segoe UI", 9f, FontStyle.Bold); }
            else if (isBase)   { item.ForeColor = Color.FromArgb(150, 80, 0);  item.Font = new Font("Segoe UI", 9f, FontStyle.Bold); }
            else               { item.ForeColor = Color.FromArgb(80, 80, 100); }

            lvGpoRuns.Items.Add(item);
        }

        lvGpoRuns.EndUpdate();

        if (baselineId > 0)
        {
            var baseRow = rows.FirstOrDefault(r => r.Item1 == baselineId);
            lblGpoBaselineInfo.Text = $"Current GPO delta baseline:  {baseRow.Item2 ?? "(unknown)"}";
        }
        else
        {
            lblGpoBaselineInfo.Text = "Only one GPO scan saved — no delta baseline available.";
        }

        // The delete button is left as is here; the delete handler disables it itself.
        btnSetGpoBaseline.Enabled = false;
    }

    private void lvGpoRuns_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (lvGpoRuns.SelectedItems.Count == 0 || lvGpoRuns.Items.Count == 0)
            { btnSetGpoBaseline.Enabled = false; btnDeleteGpoRun.Enabled = false; return; }

        long selectedId = (long)lvGpoRuns.SelectedItems[0].Tag;
        long latestId   = (long)lvGpoRuns.Items[0].Tag;

        // Same effective-baseline rule as the assessment list: neither the latest run nor the
        // current baseline can be chosen again.
        btnSetGpoBaseline.Enabled = selectedId != latestId &&
            selectedId != (_gpoDeltaBaselineRunId > 0 ? _gpoDeltaBaselineRunId
                : (lvGpoRuns.Items.Count > 1 ? (long)lvGpoRuns.Items[1].Tag : -1));
        // Unlike assessment runs, any selected GPO scan may be deleted, including the only one.
        btnDeleteGpoRun.Enabled = true;
    }

    private async void btnSetGpoBaseline_Click(object? sender, EventArgs e)
    {
        if (lvGpoRuns.SelectedItems.Count == 0 || lvGpoRuns.Items.Count == 0) return;
        long selectedId = (long)lvGpoRuns.SelectedItems[0].Tag;
        long latestId   = (long)lvGpoRuns.Items[0].Tag;
        if (selectedId == latestId) return;

        _gpoDeltaBaselineRunId = selectedId;
        var run = await Task.Run(() => AuditService.LoadGpoRun(_gpoDeltaBaselineRunId));
        // The loaded run becomes _prevGpoRun before the list reload.
        _prevGpoRun = run;

        await LoadGpoRunsListAsync();
    }

    private async void btnDeleteGpoRun_Click(object? sender, EventArgs e)
    {
        if (lvGpoRuns.SelectedItems.Count == 0) return;
        long selectedId = (long)lvGpoRuns.SelectedItems[0].Tag;

        // Button2 (No) is the default, so pressing Enter cancels the delete.
        if (MessageBox.Show("Delete this GPO scan record? This cannot be undone.",
            "Delete GPO Scan", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        // Clearing the chosen baseline when it is deleted makes the reload fall back to the second
        // row as baseline.
        if (_gpoDeltaBaselineRunId == selectedId) _gpoDeltaBaselineRunId = -1;

        await Task.Run(() => AuditService.DeleteGpoRun(selectedId));

        // The selection is gone after the reload, so the button would otherwise stay enabled with
        // nothing selected.
        btnDeleteGpoRun.Enabled = false;
        await LoadGpoRunsListAsync();
    }

    // ── Statistics Audit Storage ──────────────────────────────────

    private async Task LoadStatsRunsListAsync()
    {
        // Statistics runs follow the GPO pattern. The third column is a string shown as it is.
        var rows = await Task.Run(() => AuditService.LoadAllStatisticsRuns());

        lvStatsRuns.BeginUpdate();
        lvStatsRuns.Items.Clear();

        if (rows.Count == 0)
        {
            lblStatsBaselineInfo.Text = "No statistics fetches saved yet. Fetch Statistics to begin.";
            btnSetStatsBaseline.Enabled = false;
            lvStatsRuns.EndUpdate();
            return;
        }

        long latestId   = rows[0].Item1;
        long baselineId = _statsDeltaBaselineRunId > 0
            ? _statsDeltaBaselineRunId
            : (rows.Count > 1 ? rows[1].Item1 : -1);

        foreach (var (idVal, timeStr, cats, count) in rows)
        {
            bool isLatest = idVal == latestId;
            bool isBase   = idVal == baselineId;

            string dot = isLatest ? "🟢" : isBase ? "🟠" : "⚪";

            var item = new ListViewItem(dot) { Tag = idVal };
            item.SubItems.Add(timeStr);
            item.SubItems.Add(cats);
            item.SubItems.Add(count.ToString());

            if (isLatest)      { item.ForeColor = Color.FromArgb(0, 110, 0);   item.Font = new Font("Segoe UI", 9f, FontStyle.Bold); }
            else if (isBase)   { item.ForeColor = Color.FromArgb(150, 80, 0);  item.Font = new Font("Segoe UI", 9f, FontStyle.Bold); }
            else               { item.ForeColor = Color.FromArgb(80, 80, 100); }

            lvStatsRuns.Items.Add(item);
        }

        lvStatsRuns.EndUpdate();

        if (baselineId > 0)
        {
            var baseRow = rows.FirstOrDefault(r => r.Item1 == baselineId);
            lblStatsBaselineInfo.Text = $"Current statistics delta baseline:  {baseRow.Item2 ?? "(unknown)"}";
        }
        else
        {
            lblStatsBaselineInfo.Text = "Only one statistics fetch saved — no delta baseline available.";
        }

        btnSetStatsBaseline.Enabled = false;
    }

    private void lvStatsRuns_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (lvStatsRuns.SelectedItems.Count == 0 || lvStatsRuns.Items.Count == 0)
            { btnSetStatsBaseline.Enabled = false; btnDeleteStatsRun.Enabled = false; return; }

        long selectedId = (long)lvStatsRuns.SelectedItems[0].Tag;
        long latestId   = (long)lvStatsRuns.Items[0].Tag;

        btnSetStatsBaseline.Enabled = selectedId != latestId &&
            selectedId != (_statsDeltaBaselineRunId > 0 ? _statsDeltaBaselineRunId
                : (lvStatsRuns.Items.Count > 1 ? (long)lvStatsRuns.Items[1].Tag : -1));
        // As with GPO scans, any selected statistics run may be deleted.
        btnDeleteStatsRun.Enabled = true;
    }

    private async void btnSetStatsBaseline_Click(object? sender, EventArgs e)
    {
        if (lvStatsRuns.SelectedItems.Count == 0 || lvStatsRuns.Items.Count == 0) return;
        long selectedId = (long)lvStatsRuns.SelectedItems[0].Tag;
        long latestId   = (long)lvStatsRuns.Items[0].Tag;
        if (selectedId == latestId) return;

        _statsDeltaBaselineRunId = selectedId;
        // LoadStatisticsRun returns a pair, and only its first element is kept as the previous
        // run.
        var (run, _) = await Task.Run(() => AuditService.LoadStatisticsRun(_statsDeltaBaselineRunId));
        _prevStatsRun = run;

        await LoadStatsRunsListAsync();
    }

    private async void btnDeleteStatsRun_Click(object? sender, EventArgs e)
    {
        if (lvStatsRuns.SelectedItems.Count == 0) return;
        long selectedId = (long)lvStatsRuns.SelectedItems[0].Tag;

        if (MessageBox.Show("Delete this statistics fetch record? This cannot be undone.",
            "Delete Statistics Run", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        // Resetting to -1 lets the reload pick the second row as the new default baseline.
        if (_statsDeltaBaselineRunId == selectedId) _statsDeltaBaselineRunId = -1;

        await Task.Run(() => AuditService.DeleteStatisticsRun(selectedId));

        // Disabled because the reload leaves no selection.
        btnDeleteStatsRun.Enabled = false;
        await LoadStatsRunsListAsync();
    }
}

public partial class MainForm
{
    /// <summary>
    /// These control fields have no initializers; the CS8618 suppression at the top stops warnings
    /// that non-nullable fields are unset when the constructor exits.
    /// </summary>
    private Button btnDeleteGpoRun;
    private Button btnDeleteRun;
    private Button btnDeleteStatsRun;
    private Button btnProtectRun;
    private Button btnSetBaseline;
    private Button btnSetGpoBaseline;
    private Button btnSetStatsBaseline;
    private Label lblBaselineInfo;
    private Label lblGpoBaselineInfo;
    private Label lblLegendBaseline;
    private Label lblLegendLatest;
    private Label lblLegendOlder;
    private Label lblLegendProtected;
    private Label lblStatsBaselineInfo;
    private ListView lvGpoRuns;
    private ListView lvRuns;
    private ListView lvStatsRuns;
}
