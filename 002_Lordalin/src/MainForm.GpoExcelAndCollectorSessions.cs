/*
 * Exports Group Policy objects and their PKI settings to an Excel workbook through ClosedXML, and
 * supplies small MainForm helpers: predicates that match GPO setting records and applied-GPO
 * entries to a GpoInfo by name or GUID, text-width measuring, a build-once role section loader
 * with a spinner, role placeholder text and tab-separated row copying. CollectorSessionsPage keeps
 * the state of the offline collector page. It loads sessions from CollectorService into a grid,
 * shows the selected session's run log, generates new collector packages, and deletes sessions
 * with each attempt written to the audit log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    // Writes a summary sheet plus one sheet per GPO listing its PKI settings.
    private void ExportGposToExcel(List<GpoService.GpoInfo> gpoList, string fileName, Label lblGpoStatus)
    {
        using var workbook = new XLWorkbook();
        var summary = workbook.Worksheets.Add("Summary");
        summary.Cell(1, 1).Value = "GPO Name";
        summary.Cell(1, 2).Value = "Domain";
        summary.Cell(1, 3).Value = "SYSVOL Path";
        summary.Cell(1, 4).Value = "PKI Settings Found";
        var header = summary.Row(1);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromArgb(21, 114, 71);
        header.Style.Font.FontColor = XLColor.White;

        int summaryRow = 2;
        foreach (var gpo in gpoList)
        {
            // The label update is posted with BeginInvoke so it runs on the form's UI thread; the
            // export loop itself can therefore run on a worker thread.
            BeginInvoke(() => lblGpoStatus.Text = "Reading: " + gpo.Name + "…");
            var settings = GpoService.GetPkiSettings(gpo);

            string sheetName = SanitizeSheetName(gpo.Name);
            int suffix = 2;
            // Sheet names are compared ignoring case, so a GPO named "summary" collides with the
            // Summary sheet and becomes "summary 2".
            while (workbook.Worksheets.Any(s => s.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase)))
            {
                string baseName = SanitizeSheetName(gpo.Name);
                // Cutting the base to 28 characters leaves room for a space and a two-digit suffix
                // within Excel's 31-character sheet name limit. The base is recomputed on each
                // pass, so a third duplicate gets "Name 3" rather than "Name 2 3".
                string trimmed = baseName.Substring(0, Math.Min(baseName.Length, 28));
                sheetName = trimmed + $" {suffix++}";
            }

            var sheet = workbook.Worksheets.Add(sheetName);
            sheet.Cell(1, 1).Value = "GPO:";
            sheet.Cell(1, 2).Value = gpo.Name;
            sheet.Cell(2, 1).Value = "Domain:";
            sheet.Cell(2, 2).Value = gpo.Domain;
            sheet.Cell(3, 1).Value = "SYSVOL:";
            sheet.Cell(3, 2).Value = gpo.SysvolPath;
            sheet.Range(1, 1, 3, 1).Style.Font.Bold = true;
            sheet.Range(1, 1, 3, 5).Style.Fill.BackgroundColor = XLColor.FromArgb(235, 242, 248);

            sheet.Cell(5, 1).Value = "Scope";
            sheet.Cell(5, 2).Value = "Category";
            sheet.Cell(5, 3).Value = "Setting";
            sheet.Cell(5, 4).Value = "Value";
            sheet.Cell(5, 5).Value = "Registry Key / Source";
            var settingsHeader = sheet.Row(5);
            settingsHeader.Style.Font.Bold = true;
            settingsHeader.Style.Fill.BackgroundColor = XLColor.FromArgb(68, 114, 196);
            settingsHeader.Style.Font.FontColor = XLColor.White;

            // Setting rows start at 6, below the three GPO info rows, a blank row and the header
            // in row 5.
            int row = 6;
            foreach (var setting in settings)
            {
                sheet.Cell(row, 1).Value = setting.Scope;
                sheet.Cell(row, 2).Value = setting.Category;
                sheet.Cell(row, 3).Value = setting.Setting;
                sheet.Cell(row, 4).Value = setting.Value;
                sheet.Cell(row, 5).Value = setting.KeyPath;
                // Error rows are red whatever their position. Other rows are shaded on even row
                // numbers, so row 6 is grey, row 7 plain, and so on.
                if (setting.Category == "Error")
                {
                    sheet.Row(row).Style.Font.FontColor = XLColor.FromArgb(160, 30, 30);
                    sheet.Row(row).Style.Fill.BackgroundColor = XLColor.FromArgb(255, 235, 235);
                }
                else if (row % 2 == 0)
                {
                    sheet.Row(row).Style.Fill.BackgroundColor = XLColor.FromArgb(242, 242, 242);
                }
                row++;
            }

            sheet.Columns().AdjustToContents();
            // Columns are first fitted to their contents and then capped at a width of 80, so long
            // registry paths don't produce very wide columns.
            foreach (var column in sheet.ColumnsUsed(XLCellsUsedOptions.AllContents))
            {
                if (column.Width > 80d)
                    column.Width = 80d;
            }

            summary.Cell(summaryRow, 1).Value = gpo.Name;
            summary.Cell(summaryRow, 2).Value = gpo.Domain;
            summary.Cell(summaryRow, 3).Value = gpo.SysvolPath;
            // Error rows are not counted. A GPO whose settings produced only error rows shows 0.
            summary.Cell(summaryRow, 4).Value = settings.Count(s => s.Category != "Error");
            summaryRow++;
        }

        summary.Columns().AdjustToContents();
        foreach (var column in summary.ColumnsUsed(XLCellsUsedOptions.AllContents))
        {
            if (column.Width > 80d)
                column.Width = 80d;
        }
        workbook.SaveAs(fileName);
    }

    /// <summary>
    /// Matches records of this GPO by name, ignoring case, and leaves out the "(no registry
    /// settings)" placeholder row.
    /// </summary>
    private static bool IsGpoRegistrySetting(GpoSettingRecord r, GpoService.GpoInfo gpo) =>
        r.GpoName.Equals(gpo.Name, StringComparison.OrdinalIgnoreCase) && r.SettingName != "(no registry settings)";

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, an entry matches on its GUID when the GPO has one,
    /// or on its name in every case.
    /// </summary>
    private static bool IsSameAppliedGpo(AppliedGpoEntry g, GpoService.GpoInfo gpo) =>
        !string.IsNullOrEmpty(gpo.Guid) && g.Guid.Equals(gpo.Guid, StringComparison.OrdinalIgnoreCase)
        || g.Name.Equals(gpo.Name, StringComparison.OrdinalIgnoreCase);

    private static bool IsGpoRecord(GpoSettingRecord r, GpoService.GpoInfo gpo) =>
        r.GpoName.Equals(gpo.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is the exact complement of IsSameAppliedGpo: the names differ and either the GPO has no
    /// GUID or the GUIDs differ.
    /// </summary>
    private static bool IsOtherAppliedGpo(AppliedGpoEntry g, GpoService.GpoInfo gpo) =>
        !g.Name.Equals(gpo.Name, StringComparison.OrdinalIgnoreCase)
        && (string.IsNullOrEmpty(gpo.Guid) || !g.Guid.Equals(gpo.Guid, StringComparison.OrdinalIgnoreCase));

    private static bool HasAnyServerRole(List<string> serverRoleValues, string role) =>
        serverRoleValues.Any(r => AppSettings.HasRole(r, role));

    /// <summary>
    /// MeasureString returns a float width, which the cast truncates to whole pixels.
    /// </summary>
    private static int MeasureGpoNameWidth(Graphics g2, Font navFont, GpoService.GpoInfo g) =>
        (int)g2.MeasureString(g.Name, navFont).Width;

    private static int MeasureGpoDomainWidth(Graphics g2, Font navFont, GpoService.GpoInfo g) =>
        (int)g2.MeasureString(g.Domain, navFont).Width;

    // Builds a role section the first time its detail panel becomes visible,
    // showing a spinner while the build is queued.
    private static EventHandler CreateLazySectionBuilder(Panel detail, string name, Action<Panel, string> buildSection)
    {
        // The flag lives in the closure, so each returned handler builds its section at most once,
        // however often the panel is shown again.
        bool sectionBuilt = false;
        return (_, _) =>
        {
            // Both operands are bools, so the non-short-circuit | gives the same result as ||. A
            // hidden panel leaves the flag unset, and the build waits for the first time the panel
            // is shown.
            if (!detail.Visible | sectionBuilt)
                return;
            // The flag is set before the build is queued, so another VisibleChanged while the
            // build is pending doesn't queue a second one.
            sectionBuilt = true;
            var (spinPanel, spinTimer) = MakeLockSpinner("Building section…");
            spinPanel.Dock = DockStyle.Fill;
            detail.Controls.Add(spinPanel);
            spinPanel.BringToFront();
            spinPanel.Visible = true;
            spinTimer.Start();
            // The build is posted to run after the current handler returns. At that point the
            // spinner is stopped, removed and disposed, and only then does buildSection fill the
            // panel.
            detail.BeginInvoke(() =>
            {
                spinTimer.Stop();
                spinPanel.Visible = false;
                detail.Controls.Remove(spinPanel);
                spinPanel.Dispose();
                buildSection(detail, name);
            });
        };
    }

    private void UpdateRolePlaceholder(Label placeholder, string name)
    {
        string roleUpper = name.ToUpperInvariant();
        // Server settings are reloaded on every call, so a role server added in App Settings
        // changes the text the next time the panel is shown. A role counts as configured only when
        // an entry's value equals the role name exactly, ignoring case.
        bool configured = AppSettings.LoadPkiServers()
            .Any(kvp => kvp.Value.Equals(roleUpper, StringComparison.OrdinalIgnoreCase));
        placeholder.Text = configured
            ? name + " assessment — coming soon"
            : $"No {name} server identified in {_domainName}\n\nAdd a {name} server in App Settings → PKI Servers to enable assessment.";
        placeholder.ForeColor = configured ? Color.FromArgb(150, 150, 165) : Color.FromArgb(120, 120, 140);
    }

    /// <summary>
    /// The returned handler refreshes the text only when the panel turns visible, not when it is
    /// hidden.
    /// </summary>
    private EventHandler CreateRolePlaceholderRefresher(Control detail, Label placeholder, string name) =>
        (_, _) =>
        {
            if (detail.Visible)
                UpdateRolePlaceholder(placeholder, name);
        };

    private void CopyRowToClipboard(DataGridViewRow row)
    {
        var values = new List<string>();
        // Null cell values become empty strings, so each value keeps its column position when the
        // tab-joined line is pasted into a spreadsheet.
        foreach (DataGridViewCell cell in row.Cells)
            values.Add(cell.Value?.ToString() ?? "");
        // Any exception from the clipboard copy is swallowed, so a failed copy does nothing.
        try
        {
            TryCopyToClipboard(string.Join("\t", values), false);
        }
        catch
        {
        }
    }

    // State and handlers of the offline collector sessions page.
    private sealed class CollectorSessionsPage
    {
        /// <summary>
        /// Fields marked null! have to be assigned by the owner before any of the handlers below
        /// run.
        /// </summary>
        public MainForm owner = null!;
        public SplitContainer split = null!;
        public DataGridView dgv = null!;
        public List<CollectorSession> _sessions = new();
        public Label lblStatus = null!;
        public Button btnDelete = null!;
        public TextBox txtLog = null!;
        public Label lblLogHdr = null!;
        public Button btnImport = null!;
        public Panel detail = null!;
        private bool splitReady;

        internal void OnSplitLayout(object? sender, LayoutEventArgs e)
        {
            // The layout is applied once, and only after the container is at least 260 pixels
            // tall, so that minimum panel sizes of 100 and 80 fit. For example, a height of 400
            // puts the splitter at 220.
            if (splitReady || split.Height < 260)
                return;
            splitReady = true;
            split.SplitterDistance = (int)(split.Height * 0.55);
            split.Panel1MinSize = 100;
            split.Panel2MinSize = 80;
        }

        internal void RefreshSessions()
        {
            dgv.Rows.Clear();
            // The grid is cleared before the list is reloaded, so rows never pile up across
            // refreshes. The status reads "1 session", or "0 sessions" and "2 sessions".
            _sessions = CollectorService.LoadSessions();
            lblStatus.Text = $"  {_sessions.Count} session{(_sessions.Count == 1 ? "" : "s")}";
            foreach (var session in _sessions)
            {
                bool imported = session.ImportedAt.HasValue;
                int idx = dgv.Rows.Add(
                    session.SessionId,
                    session.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    session.Hostname ?? "(pending)",
                    session.Roles ?? "",
                    imported ? "✔ Imported" : "⏳ Pending",
                    imported ? session.ImportedAt!.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "");
                // The row Tag holds the session id, which the selection and delete handlers use to
                // find the session again.
                dgv.Rows[idx].Tag = session.SessionId;
                if (imported)
                {
                    dgv.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(30, 100, 50);
                    dgv.Rows[idx].DefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                }
            }
        }

        internal void OnSelectionChanged(object? sender, EventArgs e)
        {
            btnDelete.Enabled = dgv.SelectedRows.Count > 0;
            if (dgv.SelectedRows.Count == 0)
            {
                txtLog.Text = "";
                return;
            }
            // A session missing from the reloaded list returns early and leaves the previous log
            // text in place.
            string sid = (string)dgv.SelectedRows[0].Tag;
            var session = _sessions.FirstOrDefault(x => x.SessionId == sid);
            if (session == null)
                return;
            if (!string.IsNullOrWhiteSpace(session.CollectorLog))
            {
                // The header falls back to the first 8 characters of the session id when no
                // hostname has been recorded yet.
                lblLogHdr.Text = $"  Collector Run Log — {session.Hostname ?? sid.Substring(0, 8)} ({session.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm})";
                txtLog.Text = session.CollectorLog;
                // The caret is moved to the end so the latest log lines are in view.
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.ScrollToCaret();
                return;
            }
            lblLogHdr.Text = "  Collector Run Log";
            // With no log, imported and pending sessions get different explanations.
            txtLog.Text = session.ImportedAt.HasValue
                ? "(no log available — package was imported before log tracking was added)"
                : "(pending — run the collector on the target server first)";
        }

        internal void OnDownloadClick(object? sender, EventArgs e)
        {
            using var dlg = new SaveFileDialog
            {
                Title = "Save Lordalin Collector Package",
                Filter = "Lordalin Collector ZIP|*.zip",
                FileName = $"Lordalin_Collector_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
                OverwritePrompt = true
            };
            if (dlg.ShowDialog() != DialogResult.OK)
                return;
            try
            {
                // GenerateDownload writes the ZIP and returns its new session. The refresh that
                // follows adds that session to the grid as pending. If generation throws, the grid
                // is not refreshed and only the error dialog appears.
                var session = CollectorService.GenerateDownload(dlg.FileName);
                RefreshSessions();
                lblStatus.Text = "  Collector package saved — Session " + session.SessionId.Substring(0, 8) + "… — single-use.";
                AppDialog.Show(owner,
                    "Collector package saved:\n" + dlg.FileName +
                    "\n\nInstructions:\n1. Copy the ZIP to the target server and extract it\n2. Open an Administrator command prompt in that folder\n3. Run:  Lordalin_Collector.exe --collect\n   (do NOT double-click — must be run from an elevated cmd window)\n4. Copy the resulting .lordalinpkg file back to this machine\n5. Click Import to load the collected data\n\n⚠ This package is single-use — do not run the collector twice with the same package.",
                    "Collector Downloaded", MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1, owner._userSettings.DarkMode);
            }
            catch (Exception ex)
            {
                AppDialog.Show(owner, "Failed to generate collector package:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                    owner._userSettings.DarkMode);
            }
        }

        internal void OnDeleteClick(object? sender, EventArgs e)
        {
            if (dgv.SelectedRows.Count == 0)
                return;
            string sid = (string)dgv.SelectedRows[0].Tag;
            if (AppDialog.Show(owner,
                    "Delete session " + sid.Substring(0, 8) + "…?\n\nAny .lordalinpkg file from this session will no longer be importable.",
                    "Delete Session", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, owner._userSettings.DarkMode) != DialogResult.OK)
            {
                // A cancelled delete is still audited, recorded as unsuccessful with the reason.
                AuditService.Log("DeleteCollectorSession", sid, "User cancelled at confirmation", false);
                return;
            }
            bool success = true;
            string error = "";
            try
            {
                CollectorService.DeleteSession(sid);
            }
            catch (Exception ex)
            {
                success = false;
                error = ex.Message;
                // A failure goes both to the application log and to the audit entry below. The
                // grid is refreshed in either case so it matches the stored sessions.
                AppLogger.Error("DeleteCollectorSession failed: " + ex.Message, null);
            }
            AuditService.Log("DeleteCollectorSession", sid,
                success ? "Offline collector session deleted" : "Failed: " + error, success);
            RefreshSessions();
        }

        internal void OnDetailVisibleChanged(object? sender, EventArgs e)
        {
            // Sessions are reloaded each time the page is shown, so sessions changed elsewhere
            // appear without a manual refresh.
            if (detail.Visible)
                RefreshSessions();
        }
    }
}
