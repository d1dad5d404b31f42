/*
 * Builds three pieces of certificate and AD user interface for the main form: a modal grid of
 * per-domain-controller lookup results, a formatted rich-text report of a failed certificate
 * request, and the switch from a template's detail panel back to the template list. The
 * replication dialog first derives a summary banner from how many results found the object and
 * whether their whenChanged values agree. It then adds one colour-coded grid row per result and
 * blocks until the user closes it. The failed-request report clears the shared rich text box and
 * writes through two local helpers, each of which sets the selection font and colour before
 * appending text.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.Management;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Lordalin.Models;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>Shows a modal dialog with per-DC replication status, colour-coded.</summary>
    private void ShowAdConvergenceDialog(System.Collections.Generic.List<AdDcCheckResult> results,
                                         string title, bool isTemplate)
    {
        // Both counts drive the banner text, the banner colour and the Found cell colours below.
        int totalDcs   = results.Count;
        int foundDcs   = results.Count(r => r.ObjectFound);

        // Summary banner
        string banner;
        // An empty result list gives 0 == 0, so it takes the first branch and reads "Found on all
        // 0 DC(s)".
        if (foundDcs == totalDcs)
            banner = $"✔  Found on all {totalDcs} DC(s).  No replication issue detected.";
        else if (foundDcs == 0)
            banner = $"✘  Not found on any of {totalDcs} DC(s) queried.  The object may not exist in AD.";
        else
            banner = $"⚠  Found on {foundDcs} of {totalDcs} DC(s).  AD replication is likely still in progress.";

        // Only found objects with a timestamp are compared. For example, DCs reporting "A", "A"
        // and "B" give two distinct values, which adds the replication note.
        var uniqueChanged = results
            .Where(r => r.ObjectFound && !string.IsNullOrEmpty(r.WhenChanged))
            .Select(r => r.WhenChanged)
            .Distinct()
            .ToList();
        if (uniqueChanged.Count > 1)
            banner += "\n\nwhenChanged differs across DCs — a recent change is still replicating.";

        var dlg = new Form
        {
            Text            = title,
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition   = FormStartPosition.CenterParent,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            ClientSize      = new Size(900, 540),
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9)
        };

        // The banner is taller when the extra whenChanged paragraph is present. Its colour is
        // green when all DCs found the object, dark red when none did, and amber for a partial
        // result.
        var lblBanner = new Label
        {
            Text      = banner,
            Dock      = DockStyle.Top,
            Height    = uniqueChanged.Count > 1 ? 72 : 48,
            Padding   = new Padding(12, 10, 12, 0),
            Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = foundDcs == totalDcs
                ? Color.FromArgb(0, 120, 0)
                : foundDcs == 0 ? Color.FromArgb(160, 0, 0) : Color.FromArgb(160, 80, 0)
        };

        var grid = new DataGridView
        {
            Dock                   = DockStyle.Fill,
            ReadOnly               = true,
            AllowUserToAddRows     = false,
            AllowUserToDeleteRows  = false,
            RowHeadersVisible      = false,
            SelectionMode          = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode    = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight    = 28,
            BackgroundColor        = Color.White,
            BorderStyle            = BorderStyle.None,
            EnableHeadersVisualStyles = false,
            AutoGenerateColumns    = false,
        };
        grid.RowTemplate.Height = 22;
        // The header colours only take effect because EnableHeadersVisualStyles is false above.
        grid.ColumnHeadersDefaultCellStyle.BackColor  = Color.FromArgb(70,  100, 150);
        grid.ColumnHeadersDefaultCellStyle.ForeColor  = Color.White;
        grid.ColumnHeadersDefaultCellStyle.Font       = new Font("Segoe UI", 9, FontStyle.Bold);
        grid.DefaultCellStyle.Font                    = new Font("Segoe UI", 9);

        // Add columns — Enroll before Err (templates only), Err last so it fills remaining width
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "DC",      HeaderText = "Domain Controller",   Width = 280 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Found",   HeaderText = "Found",               Width = 60  });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Changed", HeaderText = "Last Changed (DC)",   Width = 160 });
        // The optional Enroll column sits before Err. The positional Rows.Add calls below must
        // list their values in this same column order.
        if (isTemplate)
        {
            var enrollCol = new DataGridViewTextBoxColumn
            {
                Name       = "Enroll",
                HeaderText = "Enroll Principals",
                Width      = 360,
            };
            // Wrapping lets the newline-joined principal list show on several lines, once the rows
            // are auto-sized further down.
            enrollCol.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.Columns.Add(enrollCol);
        }
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Err",     HeaderText = "Error",               Width = 300 });

        if (_userSettings.DarkMode) ApplyDgvDarkMode(grid);

        // Let the Err column fill remaining space
        grid.SizeChanged += (_, _) =>
        {
            // The Err width is whatever is left after the fixed columns, with a floor of 120.
            // Without templates, 280+60+160 = 500, so a 900-pixel client width gives 900-500-2 =
            // 398. With the 360-pixel Enroll column the fixed columns total 860, so 900-860-2 =
            // 38, which is raised to 120.
            int others = grid.Columns.Cast<DataGridViewColumn>()
                             .Where(c => c.Name != "Err")
                             .Sum(c => c.Width);
            grid.Columns["Err"]!.Width = Math.Max(120, grid.ClientSize.Width - others - 2);
        };

        foreach (var r in results)
        {
            // Principals are de-duplicated case-insensitively and put on separate lines. An empty
            // list shows a placeholder because it cannot tell "none" from "read failed".
            string enrollStr = isTemplate
                ? (r.EnrollPrincipals.Count > 0
                    ? string.Join("\n", r.EnrollPrincipals.Distinct(StringComparer.OrdinalIgnoreCase))
                    : "(none / read failed)")
                : "";
            // Rows.Add returns the new row's index, which is used to style that row's cells.
            int rowIdx = isTemplate
                ? grid.Rows.Add(r.DCName, r.ObjectFound ? "✔" : "✘", r.WhenChanged, enrollStr, r.Error)
                : grid.Rows.Add(r.DCName, r.ObjectFound ? "✔" : "✘", r.WhenChanged, r.Error);
            var row = grid.Rows[rowIdx];

            // The Found cell has three states: green when the object was found, red when it was
            // not found and there was no error, and grey when the lookup reported an error.
            var foundCell = row.Cells["Found"];
            if (r.ObjectFound)
            {
                foundCell.Style.BackColor = Color.FromArgb(40,  160, 60);
                foundCell.Style.ForeColor = Color.White;
            }
            else if (string.IsNullOrEmpty(r.Error))
            {
                foundCell.Style.BackColor = Color.FromArgb(220, 53, 53);
                foundCell.Style.ForeColor = Color.White;
            }
            else
            {
                foundCell.Style.BackColor = Color.FromArgb(200, 200, 200);
                foundCell.Style.ForeColor = Color.FromArgb(80, 80, 80);
            }

            // Highlight Changed cells that differ from the most common value
            if (isTemplate && r.ObjectFound)
            {
                // This takes the most common whenChanged among found results and is recomputed for
                // each row. On a tie, the stable ordering keeps whichever group appears first.
                // With values A, A, B the result is A, so only the B row is highlighted.
                var newest = results.Where(x => x.ObjectFound)
                                    .GroupBy(x => x.WhenChanged)
                                    .OrderByDescending(g => g.Count())
                                    .FirstOrDefault()?.Key ?? "";
                // An empty timestamp is never highlighted, even though it differs from the common
                // value.
                if (!string.IsNullOrEmpty(r.WhenChanged) && r.WhenChanged != newest)
                    row.Cells["Changed"].Style.BackColor = Color.FromArgb(255, 230, 100);
            }
        }

        // Rows are resized after all rows exist, so that wrapped Enroll cells get their full
        // height.
        if (isTemplate)
            grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells);

        var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 48,
                                     BackColor = Color.FromArgb(230, 236, 248), Padding = new Padding(8, 0, 8, 0) };
        var btnClose = MakeButton("  Close", 8, ClrBtnGray, 100);
        btnClose.Click += (_, _) => dlg.Close();
        pnlBottom.Controls.Add(btnClose);

        // The Fill grid is added first, so the docked bottom panel and banner, added later, claim
        // their edges and the grid takes the remaining space.
        dlg.Controls.Add(grid);
        dlg.Controls.Add(pnlBottom);
        dlg.Controls.Add(lblBanner);

        if (_userSettings.DarkMode) { ApplyDarkModeWalk(dlg); ApplyDgvDarkMode(grid); }
        // This blocks until the dialog is closed, through the Close button or the window frame.
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Rewrites _rtfFailedDetail from scratch for one failed request, as a banner followed by three
    /// labelled sections.
    /// </summary>
    private void PopulateFailedDetail(FailedRequest req)
    {
        var rtf = _rtfFailedDetail;
        rtf.Clear();

        bool dark = _userSettings.DarkMode;
        var headerFont   = new Font("Segoe UI", 10, FontStyle.Bold);
        var boldFont     = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        var bodyFont     = new Font("Segoe UI", 9.5f);
        var bodyColor    = dark ? DkFg      : Color.FromArgb(30,  30,  30);
        var labelColor   = dark ? DkFgMuted : Color.FromArgb(80,  80, 110);
        var sectionBg    = dark ? DkInput   : Color.FromArgb(245, 245, 250);
        // The header colour is red only when Disposition is exactly "Denied", and orange-brown for
        // any other disposition. Each has a lighter variant for dark mode.
        var hdrBg        = req.Disposition == "Denied"
            ? (dark ? Color.FromArgb(255, 100, 100)  : Color.FromArgb(180,  0,  0))
            : (dark ? Color.FromArgb(255, 170,  70)  : Color.FromArgb(140, 60,  0));

        // After the shaded title, the selection background is reset to the box's own background,
        // so later text is not shaded.
        void Section(string title)
        {
            rtf.SelectionFont      = headerFont;
            rtf.SelectionColor     = hdrBg;
            rtf.SelectionBackColor = sectionBg;
            rtf.AppendText("\n  " + title + "\n");
            rtf.SelectionBackColor = rtf.BackColor;
        }

        // Blank values are skipped completely, so missing fields leave no empty label. Labels are
        // left-aligned in a 30-character column so values line up.
        void LV(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            rtf.SelectionFont      = boldFont;
            rtf.SelectionColor     = labelColor;
            rtf.AppendText($"    {label,-30}");
            rtf.SelectionFont  = bodyFont;
            rtf.SelectionColor = bodyColor;
            rtf.AppendText(value + "\n");
        }

        // Disposition banner
        rtf.SelectionFont  = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        rtf.SelectionColor = hdrBg;
        // Any disposition other than "Denied" is shown as FAILED.
        rtf.AppendText($"\n  {(req.Disposition == "Denied" ? "DENIED" : "FAILED")}  —  {req.StatusCode}\n");
        rtf.SelectionFont  = bodyFont;
        rtf.SelectionColor = bodyColor;
        rtf.AppendText("  " + req.DispositionMessage + "\n");

        Section("Request Details");
        LV("Request ID:",           req.RequestID);
        LV("Submitted:",            req.SubmittedWhen);
        LV("Requester:",            req.RequesterName);
        LV("Certificate Authority:", req.CAName);
        LV("CA Config:",            req.CAConfig);

        Section("Certificate Details");
        LV("Template:",    req.CertificateTemplate);
        LV("Common Name:", req.CommonName);
        // Use the configured subject field, but fall back to SubjectOU
        // when the configured field yields nothing.
        string subjectField = _userSettings.RitmSubjectField.ToUpperInvariant() switch
        {
            "O"  => "Organization:",
            "L"  => "Locality:",
            "ST" => "State / Province:",
            "C"  => "Country:",
            "E"  => "Email:",
            "DC" => "Domain Component:",
            _    => "Org Unit:",
        };
        // Multiple matches are joined with commas. If the configured field yields nothing,
        // SubjectOU is shown under that same label. If that is also blank, LV writes nothing.
        string extracted = string.Join(", ", ExtractDnField(req.SubjectDN, _userSettings.RitmSubjectField));
        if (string.IsNullOrEmpty(extracted))
            extracted = req.SubjectOU;          // fallback — never lose data
        LV(subjectField, extracted);
        if (!string.IsNullOrWhiteSpace(req.SAN))
        {
            rtf.SelectionFont  = boldFont;
            rtf.SelectionColor = labelColor;
            rtf.AppendText("    Subject Alternative Names:\n");
            // The SAN text is split on newlines with empty entries dropped, and each entry is
            // trimmed of stray whitespace such as a trailing carriage return before it gets a
            // bullet.
            foreach (var sanLine in req.SAN.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                rtf.SelectionFont  = bodyFont;
                rtf.SelectionColor = bodyColor;
                rtf.AppendText("        • " + sanLine.Trim() + "\n");
            }
        }

        Section("Failure Information");
        LV("Disposition:", req.Disposition);
        LV("Status Code:", req.StatusCode);
        LV("Message:",     req.DispositionMessage);

        // Appending leaves the caret at the end, so it is moved to the start so that the report
        // opens at its banner.
        rtf.SelectionStart = 0;
        rtf.ScrollToCaret();
    }

    /// <summary>
    /// Returns the templates tab to list view: the detail panel is hidden, the grid, toolbar,
    /// filters and export button are shown, the publish and unpublish buttons are hidden, and
    /// _currentTemplate is cleared.
    /// </summary>
    private void HideTemplateDetail()
    {
        _pnlTemplateDetail.Visible      = false;
        _gridTemplates.Visible          = true;
        _pnlTmplToolbar.Visible         = true;
        _chkTmplPublished.Visible       = true;
        _chkTmplCustomOnly.Visible      = true;
        _chkTmplDefaultOnly.Visible     = true;
        _btnTmplExportExcel.Visible     = true;
        _btnPublishTemplate.Visible     = false;
        _btnUnpublishTemplate.Visible   = false;
        _currentTemplate                = null;
    }
}
