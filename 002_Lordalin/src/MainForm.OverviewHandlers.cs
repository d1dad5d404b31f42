/*
 * Drives the main window's template catalog, registry-value grid, assessment findings grid,
 * add-reference dialog, spinner and survey toolbar, and runs a full assessment.
 * RefreshAssessmentOverviewAsync scans Group Policy once, scans each server in parallel, adds the
 * directory-wide collectors, then sorts the results into _overviewFindings, saves them and reloads
 * the stored run for display. The grid handlers read _overviewFindings, _overviewSortColumn and
 * _overviewSortAsc: the click handler reorders the list and flips the flags, and the paint handler
 * draws the arrow from them. Whenever the list changes, ApplyOverviewFilter is called again so the
 * grid matches it. _assessmentRunning keeps a second run from starting while one is in progress.
 */
using Lordalin.Helpers;
using System.Drawing.Imaging;
using System.Text.Json;
using WinFormsTimer = System.Windows.Forms.Timer;
using System.Drawing.Drawing2D;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

/// <summary>Main application window.</summary>
public partial class MainForm : Form
{
    /// <summary>
    /// Declared async void, so callers cannot await it; any failure during loading ends up in the
    /// status label instead of reaching the caller.
    /// </summary>
    private async void RefreshTemplateCatalogAsync()
    {
        // The button stays disabled until the finally block runs, so a second click cannot start
        // an overlapping load.
        btnRefresh.Enabled        = false;
        _lblTmplStatus.Text       = "Loading…";
        // The grid and both row/template maps are cleared together before loading, so no row still
        // points at a template from the earlier list.
        _gridTemplates.Rows.Clear();
        _rowToTemplate.Clear();
        _tmplToGridRow.Clear();
        _allTemplates.Clear();
        try
        {
            // The directory query runs on a worker thread; after the await, execution returns to
            // the UI thread, where the controls below can be touched.
            var list = await Task.Run(() => LdapService.GetTemplateList());
            _allTemplates = list;
            // The filter is applied only after _allTemplates holds the new list, because it
            // rebuilds the grid from that list.
            _tmplPage.ApplyTemplateFilter();
            // The security scan's task is discarded rather than awaited, so the button is
            // re-enabled without waiting for the scan to finish.
            _ = ScanTemplateSecurityAsync();
        }
        catch (Exception ex) { _lblTmplStatus.Text = "Error: " + ex.Message; }
        // A Trial copy past its refresh limit keeps the button off.
        finally { btnRefresh.Enabled = true; UpdateTrialRefreshButtons(); }
    }

    // ── Security ACL helpers ──────────────────────────────────────────────────

    private void SecurityContextClick(object? sender, EventArgs e)
    {
        // Does nothing when the grid is missing or has no selected row; an empty principal cell
        // copies an empty string.
        if (_strtmplGrid == null || _strtmplGrid.SelectedRows.Count == 0) return;
        var val = _strtmplGrid.SelectedRows[0].Cells["ColPrincipal"].Value?.ToString() ?? "";
        // Any exception from the clipboard copy is swallowed so that a failed copy from the
        // context menu never reaches the user.
        try { TryCopyToClipboard(val, false); }
        catch { }
    }

    /// <summary>
    /// Hides the flyout only; its contents stay as they were until ShowRegFlyout fills them again.
    /// </summary>
    private void RegFlyoutClose_Click(object? sender, EventArgs e)
        => _pnlRegFlyout.Visible = false;

    private void LvRegistryValues_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Reacts only to clicks on real rows in the first column; header clicks (row -1) and
        // clicks on other columns are ignored.
        if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
        // The flyout is offered only for servers whose current role includes one of the CA roles
        // or NDES; other roles return before any row is read.
        bool isCa   = AppSettings.HasAnyRole(_currentRegRole, new[] { "CA", "Root CA", "Policy CA", "Enterprise Root CA" });
        bool isNdes = AppSettings.HasRole(_currentRegRole, "NDES");
        if (!isCa && !isNdes) return;
        string name = _lvRegistryValues.Rows[e.RowIndex].Cells["RegName"].Value?.ToString() ?? "";
        ShowRegFlyout(name);
    }

    private void LvRegistryValues_ClearSelection(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // A right-click on a row moves the selection to that row before the context menu opens, so
        // the copy and edit items below act on the row under the cursor rather than the earlier
        // selection.
        if (e.RowIndex >= 0 && e.Button == MouseButtons.Right)
        {
            _lvRegistryValues.ClearSelection();
            _lvRegistryValues.Rows[e.RowIndex].Selected = true;
            // A row-header click gives ColumnIndex -1, so the current cell falls back to column 0
            // to keep the index valid.
            _lvRegistryValues.CurrentCell = _lvRegistryValues.Rows[e.RowIndex].Cells[e.ColumnIndex >= 0 ? e.ColumnIndex : 0];
        }
    }

    /// <summary>
    /// Each of these menu items works on the first selected row and does nothing when no row is
    /// selected.
    /// </summary>
    private void MiRegCopyName_Click(object? sender, EventArgs e)
    {
        if (_lvRegistryValues.SelectedRows.Count > 0)
            TryCopyToClipboard(_lvRegistryValues.SelectedRows[0].Cells["RegName"].Value?.ToString() ?? "", false);
    }

    private void MiRegCopyValue_Click(object? sender, EventArgs e)
    {
        if (_lvRegistryValues.SelectedRows.Count > 0)
            TryCopyToClipboard(_lvRegistryValues.SelectedRows[0].Cells["RegValue"].Value?.ToString() ?? "", false);
    }

    private void MiRegEdit_Click(object? sender, EventArgs e)
    {
        if (_lvRegistryValues.SelectedRows.Count > 0)
            ShowRegistryEditDialog(_lvRegistryValues.SelectedRows[0]);
    }

    // ── Assessment Overview — severity summary cards ───────────────────────

    private Label MkSevCard(ref Label field, string text, Color back, int x)
    {
        // The new label is written into the caller's field through ref and also returned; each
        // card is 96×24 at the given x and is added to the summary panel.
        field = new Label
        {
            Text      = text,
            Location  = new Point(x, 6),   // below accent bar, clear of 44px header
            Size      = new Size(96, 24),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = back,
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
        };
        _pnlOverviewSummary.Controls.Add(field);
        return field;
    }

    private void PnlOverview_SizeChanged(object? sender, EventArgs e)
    {
        // Row heights depend on the panel's size, so they are recomputed on every resize.
        RecalcDetailRowHeights();
    }

    private void DgvFindings_MouseWheel(object? sender, MouseEventArgs e)
    {
        // Manually drive the DataGridView scroll — bypasses any parent control
        // that might be swallowing WM_MOUSEWHEEL before it reaches the grid.
        ((HandledMouseEventArgs)(object)e).Handled = true;
        // One wheel notch is 120 units. For example, a Delta of -240 gives absRows 2 and direction
        // 1, moving the first visible row down by two. A delta under 120 in size moves nothing.
        int absRows = Math.Abs(e.Delta / 120);
        int direction = e.Delta < 0 ? 1 : -1;   // negative delta = scroll down = advance rows
        int displayOffset = _dgvOverviewFindings.FirstDisplayedScrollingRowIndex;
        // The offset is kept between 0 and the last row index; Math.Max guards the upper bound
        // when the grid has no rows.
        int newOffset = Math.Clamp(displayOffset + direction * absRows, 0,
                                   Math.Max(0, _dgvOverviewFindings.RowCount - 1));
        // Setting FirstDisplayedScrollingRowIndex on an empty grid is skipped.
        if (_dgvOverviewFindings.RowCount > 0)
            _dgvOverviewFindings.FirstDisplayedScrollingRowIndex = newOffset;
    }

    /// <summary>
    /// Shows the OvRef column's newline-separated URL list as a count badge instead of the raw
    /// text.
    /// </summary>
    private void DgvFindings_OvRefCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.ColumnIndex < 0 || e.RowIndex < 0) return;
        if (_dgvOverviewFindings.Columns[e.ColumnIndex].Name != "OvRef") return;

        string raw = e.Value?.ToString() ?? "";
        // An empty cell is shown blank and marked as formatted so that the raw value is not drawn.
        if (string.IsNullOrEmpty(raw))
        {
            e.Value              = "";
            e.FormattingApplied  = true;
            return;
        }

        var urls       = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // A check mark and green text appear only when every URL passes IsApprovedReference. For
        // example, three URLs with one unapproved give "3 refs" in amber.
        bool allApproved = urls.All(u => _settings.IsApprovedReference(u));

        // e.g. "2 refs"  /  "1 ref"
        string noun = urls.Length == 1 ? Lang.T("ref") : Lang.T("refs");
        string badge = allApproved
            ? $"✔ {urls.Length} {noun}"
            : $"{urls.Length} {noun}";

        e.Value = badge;
        e.CellStyle.ForeColor = allApproved
            ? Color.FromArgb(0, 128, 0)   // green
            : Color.FromArgb(180, 90, 0);  // dark amber-orange
        e.CellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
        e.FormattingApplied = true;
    }

    /// <summary>
    /// The tooltip gives one line per URL, labelled by PkiRiskFinding.RefProvider, and flags each
    /// unapproved URL with a warning sign.
    /// </summary>
    private void DgvFindings_OvRefToolTipNeeded(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
    {
        if (e.ColumnIndex < 0 || e.RowIndex < 0) return;
        if (_dgvOverviewFindings.Columns[e.ColumnIndex].Name != "OvRef") return;

        // Reads the raw cell value rather than the badge text, which is only set while the cell is
        // formatted for display.
        string raw = _dgvOverviewFindings.Rows[e.RowIndex].Cells["OvRef"].Value?.ToString() ?? "";
        if (string.IsNullOrEmpty(raw)) return;

        var tips = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                      .Select(u =>
                      {
                          string label = PkiRiskFinding.RefProvider(u);
                          return _settings.IsApprovedReference(u)
                              ? $"{label}: {u}"
                              : $"⚠ {label} (unapproved): {u}";
                      });
        e.ToolTipText = string.Join("\n", tips);
    }

    private void DgvFindings_OvRefCellMouseEnter(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.ColumnIndex < 0 || e.RowIndex < 0) return;
        if (_dgvOverviewFindings.Columns[e.ColumnIndex].Name != "OvRef") return;
        var url = _dgvOverviewFindings.Rows[e.RowIndex].Cells["OvRef"].Value?.ToString() ?? "";
        // The hand cursor appears only over non-empty OvRef cells; the leave handler below
        // restores the default cursor.
        if (!string.IsNullOrEmpty(url))
            _dgvOverviewFindings.Cursor = Cursors.Hand;
    }

    private void DgvFindings_OvRefCellMouseLeave(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.ColumnIndex >= 0 && _dgvOverviewFindings.Columns[e.ColumnIndex].Name == "OvRef")
            _dgvOverviewFindings.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Custom-paints only the header of the active sort column; every other header keeps the
    /// default painting because Handled stays false.
    /// </summary>
    private void DgvFindings_HeaderCellPaint(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex != -1) return; // column header row only
        if (e.ColumnIndex < 0) return;
        var col = _dgvOverviewFindings.Columns[e.ColumnIndex];
        if (col.Name != _overviewSortColumn) return; // not the active sort column
        if (col.Name == "OvDelta") return;           // delta column never gets highlighted

        // Paint default background + border first via PaintBackground
        e.PaintBackground(e.ClipBounds, true);

        // Without a Graphics object, the cell is still marked as handled so that the default
        // header is not drawn over the background.
        if (e.Graphics is null) { e.Handled = true; return; }

        // Draw column name in white, shifted left to leave room for the arrow
        var textRect = new Rectangle(
            e.CellBounds.X + 4,
            e.CellBounds.Y,
            e.CellBounds.Width - 18,
            e.CellBounds.Height);
        TextRenderer.DrawText(
            e.Graphics,
            e.Value?.ToString() ?? "",
            _dgvOverviewFindings.ColumnHeadersDefaultCellStyle.Font ?? _dgvOverviewFindings.Font,
            textRect,
            Color.White,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);

        // Draw a simple filled-triangle arrow at the right edge of the cell
        using var arrowBrush = new SolidBrush(Color.FromArgb(255, 200, 80));
        int cx = e.CellBounds.Right  - 13;
        int cy = e.CellBounds.Top  + e.CellBounds.Height / 2 - 3;
        // Ascending draws a triangle with its tip at the top (cx+4, cy) and its base 6 pixels
        // below; descending flips it so the tip points down.
        Point[] arrow = _overviewSortAsc
            ? [new Point(cx + 4, cy), new Point(cx, cy + 6), new Point(cx + 8, cy + 6)]
            : [new Point(cx, cy), new Point(cx + 8, cy), new Point(cx + 4, cy + 6)];
        e.Graphics.FillPolygon(arrowBrush, arrow);
        e.Handled = true;
    }

    private void DgvFindings_HeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex < 0) return;
        var col = _dgvOverviewFindings.Columns[e.ColumnIndex];
        if (col.Name == "OvDelta") return; // ▲▼ header — not sortable

        // Clicking the same column again reverses the direction; clicking a new column starts
        // ascending. For example, OvSev, then OvSev, then OvCat gives ascending, descending, then
        // ascending by category.
        if (_overviewSortColumn == col.Name)
            _overviewSortAsc = !_overviewSortAsc;
        else
        {
            _overviewSortColumn = col.Name;
            _overviewSortAsc = true;
        }

        // Every key is compared as text, ordinal and ignoring case, so OvSev orders by severity
        // name; OvCtrlName uses CheckName, the same key as OvChk, and unknown columns sort by an
        // empty key.
        Func<PkiRiskFinding, string> key = col.Name switch
        {
            "OvSev"      => f => f.Severity ?? "",
            "OvCat"      => f => f.Category ?? "",
            "OvSrv"      => f => f.Server ?? "",
            "OvRole"     => f => f.Role ?? "",
            "OvSection"  => f => f.Section ?? "",
            "OvChk"      => f => f.CheckName ?? "",
            "OvCtrlId"   => f => f.ControlId ?? "",
            "OvCtrlName" => f => f.CheckName ?? "",
            "OvSrc"      => f => f.Source ?? "",
            "OvRef"      => f => string.Join(",", f.ReferenceUrls ?? Enumerable.Empty<string>()),
            _            => _ => ""
        };

        // LINQ's OrderBy is stable, so rows with equal keys keep the order they had before the
        // click.
        _overviewFindings = (_overviewSortAsc
            ? _overviewFindings.OrderBy(key, StringComparer.OrdinalIgnoreCase)
            : _overviewFindings.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)).ToList();

        // The filter runs again to rebuild the grid from the reordered list, and Invalidate makes
        // the header paint handler redraw the arrow.
        ApplyOverviewFilter();
        _dgvOverviewFindings.Invalidate(); // repaint headers to update arrow glyph
    }

    private async void BtnOvRefresh_Click(object? sender, EventArgs e)
    {
        // Re-reads the stored run without scanning.
        await RefreshOverviewFreshAsync();
    }

    private void BtnOvNewAssessment_Click(object? sender, EventArgs e)
    {
        // The returned task is not awaited, so the click returns at once; repeated clicks during a
        // run are turned away by _assessmentRunning.
        RefreshAssessmentOverviewAsync();
    }

    private void BtnOvExport_Click(object? sender, EventArgs e)
    {
        ExportOverviewToExcel();
    }

    // ── Add Reference ────────────────────────────────────────────────────────

    private void BtnAddReference_Click(object? sender, EventArgs e)
    {
        // The whole dialog is built in code and disposed when this method ends, whichever way it
        // is closed.
        using var dlg = new Form
        {
            Text            = "Add Reference",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false, MinimizeBox = false, ShowInTaskbar = false,
            ClientSize      = new Size(500, 210),
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9f),
        };

        var lblHint = new Label
        {
            Text      = "Add a custom reference URL to a Control ID.",
            Location  = new Point(16, 16), Size = new Size(468, 20),
            ForeColor = Color.FromArgb(60, 60, 80), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
        };

        var lblId1 = new Label { Text = "Control ID:", Location = new Point(16, 48),
            AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120) };

        var txtId = new TextBox
        {
            Location = new Point(120, 45), Width = 364,
            Font = new Font("Segoe UI", 9f),
            PlaceholderText = "e.g. ESC1  or  CA-AUDIT",
            // Pre-fill with selected finding's ControlId if present
        };
        // If a finding row is selected, its ControlId fills the ID box; rows whose Tag is not a
        // PkiRiskFinding are skipped.
        var selFinding = _dgvOverviewFindings.SelectedRows
            .Cast<DataGridViewRow>()
            .Select(r => r.Tag)
            .OfType<PkiRiskFinding>()
            .FirstOrDefault();
        if (selFinding != null && !string.IsNullOrEmpty(selFinding.ControlId))
            txtId.Text = selFinding.ControlId;

        var lblUrl = new Label { Text = "Reference URL:", Location = new Point(16, 82),
            AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120) };

        var txtUrl = new TextBox
        {
            Location = new Point(120, 79), Width = 364,
            Font = new Font("Segoe UI", 9f),
            PlaceholderText = "https://…",
        };

        var lblHintUrl = new Label
        {
            Text      = "The URL will appear in the finding detail panel for any finding whose Control ID matches.",
            Location  = new Point(16, 114), Size = new Size(468, 32),
            ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f, FontStyle.Italic),
        };

        // Starts blank and shows validation messages from the Add handler while the dialog stays
        // open.
        var lblErr = new Label
        {
            Location  = new Point(16, 150), Size = new Size(300, 18),
            ForeColor = Color.FromArgb(160, 30, 30), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
        };

        var btnAdd = new Button
        {
            Text = "Add", Location = new Point(310, 172), Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat, BackColor = MainForm.ClrBtnBlue,
            ForeColor = Color.White, Font = new Font("Segoe UI", 9f),
        };
        btnAdd.FlatAppearance.BorderSize = 0;
        // The Add button has no DialogResult of its own, so the dialog closes only when both
        // checks pass and the handler sets OK itself.
        btnAdd.Click += (_, _) =>
        {
            string id  = txtId.Text.Trim();
            string url = txtUrl.Text.Trim();
            if (string.IsNullOrEmpty(id))
                { lblErr.Text = "Control ID is required."; return; }
            // The URL check only tests the text for an "http" prefix, ignoring case.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                { lblErr.Text = "Enter a valid URL starting with http:// or https://"; return; }

            // The reference is stored, then the addition is written to the audit log with its ID
            // and URL.
            AuditService.AddUserReference(id, url);
            AuditService.Log("AddUserReference", $"ControlId={id}", $"Url={url}", true);
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };

        var btnCancel = new Button
        {
            Text = "Cancel", Location = new Point(400, 172), Size = new Size(84, 28),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(140, 140, 140),
            ForeColor = Color.White, Font = new Font("Segoe UI", 9f),
            DialogResult = DialogResult.Cancel,
        };
        btnCancel.FlatAppearance.BorderSize = 0;

        // Enter runs the Add handler with its checks; Escape or Cancel closes the dialog with
        // Cancel and stores nothing.
        dlg.AcceptButton = btnAdd;
        dlg.CancelButton = btnCancel;
        dlg.Controls.AddRange([lblHint, lblId1, txtId, lblUrl, txtUrl, lblHintUrl, lblErr, btnAdd, btnCancel]);
        // Called after all controls are added, so it reaches every control in the dialog.
        Lang.ApplyTo(dlg);

        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
        // The status message appears only when Add closed the dialog; the reference shows in
        // finding details from the next assessment run.
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _statusLabel.Text = "Reference added. It will appear in finding details on next assessment run.";
    }

    // ── Assessment tab spinner wiring ─────────────────────────────────────

    private void WireAssessmentSpinner()
    {
        _spinTimer.Tick += (_, _) =>
        {
            // The modulo wraps the frame index; with four frames, index 3 moves on to 0.
            _spinIdx = (_spinIdx + 1) % _spinFrames.Length;
            _lblAssessSpinner.Text = "Scanning…" + _spinFrames[_spinIdx];
        };
    }

    // ── Survey tab — commit / lock ───────────────────────────────────────────

    private void WireSurveyToolbarButtons()
    {
        // Commit runs before lock; either step is skipped if its delegate is null, but the status
        // text is set either way.
        btnCommit.Click += (_, _) =>
        {
            _surveyCommit?.Invoke();
            _surveyLock?.Invoke();
            _statusLabel.Text = Lang.T("Survey committed.");
        };
    }
}

public partial class MainForm
{
    private Button btnCommit;
}

public partial class MainForm
{
    // The permissions grid of the selected template (one row per principal, column ColPrincipal).
    private DataGridView _strtmplGrid;
}

public partial class MainForm
{
    /// <summary>
    /// Set before the first await in a run and cleared in its finally block, so a click that comes
    /// in during the run returns at once.
    /// </summary>
    private bool _assessmentRunning;

    /// <summary>
    /// Run Assessment: scans every configured PKI server (its per-server scan in the run scope AssessmentRunScope,
    /// four at a time), the GPOs once, and the directory-wide controls (template and forest ESC,
    /// GPO checks, CA health, survey), then stores the run and shows it. The overlay and progress
    /// bar follow the run (AssessmentProgressState); a second click while a run is going does nothing. Expired installs
    /// run nothing; in trial each run counts against the trial scan cap (5).
    /// </summary>
    private async Task RefreshAssessmentOverviewAsync()
    {
        // Guards come before any state changes, so a rejected click changes nothing and does not
        // use up a trial run.
        if (_assessmentRunning) return;
        // Read-only (expired) installs run no assessment; a trial install has a capped number of
        // runs, and each run that starts uses one.
        if (_licenseStatus == AppSettings.LicenseStatus.Expired) return;
        // In trial mode, once the stored count reaches 5, only the button state is refreshed.
        if (_licenseStatus == AppSettings.LicenseStatus.Trial && AppSettings.GetTrialScanCount() >= 5)
        {
            UpdateTrialScanButton();
            return;
        }
        var servers = AppSettings.LoadPkiServers();
        // With no servers configured, the method stops before the trial counter is increased, so
        // this case costs no trial run.
        if (servers.Count == 0)
        {
            _lblOvStatus.Text = Lang.T("No PKI servers configured. Add servers in Settings → App Settings → PKI Servers.");
            return;
        }
        _assessmentRunning = true;
        _btnRunAssessment.Enabled = false;
        // The trial count is increased once per started run, even if the run later fails.
        if (_licenseStatus == AppSettings.LicenseStatus.Trial) AppSettings.IncrementTrialScanCount();
        // The progress state is shared by the overlay, the heartbeat timer and the server scans;
        // totalWork is one unit per server.
        var run = new AssessmentProgressState
        {
            owner = this,
            surveyAnswersSnap = AppSettings.LoadAllSurveyAnswers(),
            totalWork = servers.Count,
            progressUpdateEnabled = true,
            scanStartTime = DateTime.Now,
            _hbLastAdvance = DateTime.Now,
            serverLastSeen = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase),
            serverLastPhase = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            heartbeatTimer = new System.Windows.Forms.Timer { Interval = 1000 }
        };
        var sources = AppSettings.LoadPkiServerSources();
        // Per-run data shared by the scans: the semaphore lets four server scans run at once,
        // imported collections are copied into a new dictionary, servers with no recorded source
        // default to "Direct", and servers with a blank value are listed as unassigned.
        var scope = new AssessmentRunScope
        {
            progressState = run,
            serverScanSem = new SemaphoreSlim(4),
            offlineScanData = new Dictionary<string, ServerCollectionData>(_importedCollections, StringComparer.OrdinalIgnoreCase),
            markedGroupsForReg = AppSettings.LoadMarkedPkiGroups(),
            liveGposByServer = new System.Collections.Concurrent.ConcurrentDictionary<string, List<AppliedGpoEntry>>(StringComparer.OrdinalIgnoreCase),
            scanCollectionDict = new System.Collections.Concurrent.ConcurrentDictionary<string, ServerCollectionData>(StringComparer.OrdinalIgnoreCase),
            caCountSnap = _caList.Count,
            monitoredCaNames = new HashSet<string>(_caList.Select(c => c.CAName), StringComparer.OrdinalIgnoreCase),
            assessedCaNames = _caList.Select(c => c.CAName).ToList(),
            serverSourceMap = servers.Keys.ToDictionary(k => k, k => sources.TryGetValue(k, out var src) ? src : "Direct", StringComparer.OrdinalIgnoreCase),
            unassignedServers = servers.Where(kv => string.IsNullOrWhiteSpace(kv.Value)).Select(kv => kv.Key).ToList(),
            scanBatchTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss") + "Z"
        };
        // The bar's maximum is kept at least 1, and the overlay is brought to the front before any
        // await so the form stays covered for the whole run.
        _assessmentProgressBar.Maximum = Math.Max(1, run.totalWork);
        _assessmentProgressBar.Value = 0;
        _pnlAssessOverlay.Visible = true;
        _pnlAssessOverlay.BringToFront();
        _spinTimer.Start();
        run.heartbeatTimer.Tick += run.OnHeartbeatTick;
        run.heartbeatTimer.Start();
        try
        {
            _lblOvStatus.Text = Lang.T("Scanning Group Policy…");
            // Group Policy is scanned once, before the per-server scans, and its results are
            // stored on the scope where later steps read them.
            var gpo = await Task.Run(scope.ScanGposForAssessment);
            scope.gposForAssessment = gpo.gpos;
            scope.gpoSettingsMap = gpo.gpoSettings;
            scope.gpoUnreachableSnap = gpo.unreachable;
            // Scan Foreign Forests: the enterprise CAs of each saved forest (ForeignForestCaLookup) are mapped to it,
            // so the per-server scan reads their hosts under that forest's credentials.
            if (_chkScanForeignForests.Checked)
                foreach (var ff in AppSettings.LoadForeignForests())
                    foreach (var ca in await Task.Run(new ForeignForestCaLookup { ff = ff }.ListForestEnterpriseCas))
                        AppSettings.SavePkiServerForest(ca.ServerName, ff.ForestRootDns);

            // All server scans start together and are awaited as a group; each returns its own
            // list of findings.
            var perServer = await Task.WhenAll(servers.Select(kv => scope.StartServerScan(kv)));
            // Servers whose scan reported no applied GPOs get those linked to their OU and domain (LinkedGpoLookup); each
            // applied GPO not yet in the GPO navigator joins it (AssessmentProgressState.AddAppliedGpoToList).
            foreach (var (srv, gpos) in await Task.Run(new LinkedGpoLookup { liveServersWithoutGpos = servers.Keys.Where(scope.IsMissingLiveGpos).ToList() }.gya))
                scope.liveGposByServer[srv] = gpos;
            // Collects the applied GPOs of all servers into the navigator; the GUID set shared
            // across calls adds each GPO only once.
            var listed = new ListedGpoGuids { knownGuidsForList = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
            foreach (var g in scope.liveGposByServer.Values.SelectMany(l => l)) run.AddAppliedGpoToList(g, "", ref listed);
            // The order in which findings are appended does not matter, because the list is sorted
            // after filtering.
            var findings = perServer.SelectMany(x => x).ToList();
            findings.AddRange(await Task.Run(scope.RunTemplateEscCollector));
            findings.AddRange(await Task.Run(scope.RunForestEscCollector));
            findings.AddRange(scope.GatherEfsFindings());
            findings.AddRange(scope.GatherAutoEnrollFindings());
            findings.AddRange(scope.GatherCertQualityFindings());
            findings.AddRange(scope.GatherCrossDomainFindings());
            findings.AddRange(scope.GatherCrlCertPublicationFindings());
            findings.AddRange(await GatherHsmIssuedCertFindingsAsync(_caList));
            findings.AddRange(GatherHealthDataFindings());
            findings.AddRange(GatherSurveyFindings());

            // Only findings for assigned servers are kept, sorted by SeverityOrder, then category,
            // then server.
            _overviewFindings = findings.Where(scope.IsAssignedServer)
                .OrderBy(f => f.SeverityOrder).ThenBy(f => f.Category).ThenBy(f => f.Server)
                .ToList();
            // Each finding is turned into a stored record; finding and recommendation texts are
            // resolved with their arguments, and the last two fields are written empty.
            scope.dbSnapshot = _overviewFindings.Select(f => new AssessmentFindingRecord(
                f.Severity, f.Category, f.Server, f.Role, f.CheckName,
                ResolveTemplateForPersist(f.Finding, f.FindingArgs),
                ResolveTemplateForPersist(f.Recommendation, f.RecommendationArgs),
                f.Source, "", "")).ToList();
            // The run is saved before the grid is refreshed, so LoadAssessmentFromDbAsync below
            // reads the run that was just stored.
            await Task.Run(scope.SaveAssessmentRun);

            _ctrlTextVarMap = BuildControlTextVarMap();
            // The server filter is reset to "All" so a new run is not hidden by an earlier server
            // choice.
            _overviewFilterServer = "All";
            ApplyOverviewFilter();
            _dgvOverviewFindings.Invalidate();
            UpdateOverviewSummary(_overviewFindings);
            // Search is enabled only when the run produced findings.
            _txtOverviewSearch.Enabled = _overviewFindings.Count > 0;
            _btnOvSearch.Enabled = _overviewFindings.Count > 0;
            AuditService.Log("RunAssessment", $"Servers={servers.Count}", $"Findings={_overviewFindings.Count}", true);
            // The stored run is shown as showing the section shows it, with its "Last assessed" status line.
            await LoadAssessmentFromDbAsync();
        }
        catch (Exception ex)
        {
            // A failed run is logged as unsuccessful and reported to the user in a dialog; no
            // results are shown.
            AuditService.Log("RunAssessment", $"Servers={servers.Count}", ex.Message, false);
            AppDialog.Show(this, "Assessment failed:\n\n" + ex.Message, "Assessment", MessageBoxButtons.OK, MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
        }
        finally
        {
            // Progress updates and the heartbeat timer stop before the UI is reset, so a late tick
            // cannot redraw progress after the reset.
            run.progressUpdateEnabled = false;
            run.heartbeatTimer.Stop();
            run.heartbeatTimer.Dispose();
            run.ResetProgressUi();
            // The run button comes back unless the install is expired; UpdateTrialScanButton then
            // applies the trial cap.
            _btnRunAssessment.Enabled = _licenseStatus != AppSettings.LicenseStatus.Expired;
            UpdateTrialScanButton();
            _assessmentRunning = false;
        }
    }

    /// <summary>Refresh: re-reads the last stored assessment run and shows it again.</summary>
    private async Task RefreshOverviewFreshAsync()
    {
        // Loading comes first, then the filter and summary are rebuilt from the _overviewFindings
        // it loaded.
        await LoadAssessmentFromDbAsync();
        ApplyOverviewFilter();
        UpdateOverviewSummary(_overviewFindings);
    }
}
