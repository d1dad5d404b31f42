/*
 * Adds the risk-acceptance dialogs for assessment findings and certificate templates, plus
 * template grid styling, export of selected templates and a background template security scan.
 * Both acceptance paths follow the same steps: collect a non-empty reason in a modal dialog, get
 * an approver name back from VerifyTotp, store the entry with AppSettings.SaveAcceptedRisk, write
 * an audit record, then reload _acceptedRisks. That map is shared state: TemplateSecurityIcon,
 * ApplyTemplateRowStyle and the scan look up templates by ShortName in it to hide warnings. Export
 * and scan both fetch enrollment ACLs through LdapService, with at most four fetches running at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using System.DirectoryServices;
using System.Threading.Tasks;

namespace Lordalin;

/// <summary>The main application window.</summary>
public partial class MainForm : Form
{
    /// <summary>Accepts a risk for a specific assessment finding after confirming the reason and TOTP.</summary>
    void AcceptOverviewRisk(PkiRiskFinding f)
    {
        // The key starts with "OV|" and lower-cases the server and check names, so one finding
        // maps to one entry whatever its casing. For example, server "CA01" and check "WeakKey"
        // give "OV|ca01|weakkey". Template entries use the bare ShortName as their key.
        string key = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
        // The current Windows account is shown read-only as the approver. The same value is stored
        // with the risk and written to the audit record.
        string approver = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

        using var dlg = new Form
        {
            Text            = $"Accept Risk — {f.CheckName}",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            ClientSize      = new Size(480, 270),
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9)
        };

        var lblInfo = new Label
        {
            Text      = $"[{f.Severity}]  {f.Server}  —  {f.CheckName}",
            Location  = new Point(16, 14),
            Size      = new Size(448, 20),
            ForeColor = Color.FromArgb(30, 60, 120),
            Font      = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        // The italic description is the finding text resolved with its arguments, so the approver
        // sees what they are accepting.
        var lblDesc = new Label
        {
            Text      = ResolveFindingText(f.Finding, f.FindingArgs),
            Location  = new Point(16, 36),
            Size      = new Size(448, 36),
            ForeColor = Color.FromArgb(80, 80, 80),
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic)
        };
        var lblApp      = new Label { Text = "Approver:", Location = new Point(16, 82), AutoSize = true };
        var lblAppIdent = new Label
        {
            Text      = approver,
            Location  = new Point(110, 82), Size = new Size(354, 18),
            ForeColor = Color.FromArgb(40, 40, 40),
            Font      = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        var lblRsn = new Label { Text = "Reason:", Location = new Point(16, 110), AutoSize = true };
        var txtReason = new TextBox
        {
            Location   = new Point(110, 107), Width = 354, Height = 90,
            Multiline  = true, ScrollBars = ScrollBars.Vertical,
            Font       = new Font("Segoe UI", 9)
        };
        var lblError = new Label
        {
            Location  = new Point(16, 210), Size = new Size(448, 18),
            ForeColor = Color.FromArgb(180, 0, 0),
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic)
        };
        var btnContinue = new Button
        {
            Text      = "Continue",
            Location  = new Point(270, 232), Width = 100, Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(160, 80, 0),
            ForeColor = Color.White
        };
        btnContinue.FlatAppearance.BorderSize = 0;
        var btnCancel = new Button
        {
            Text         = "Cancel",
            Location     = new Point(382, 232), Width = 82, Height = 28,
            FlatStyle    = FlatStyle.Flat,
            BackColor    = Color.FromArgb(130, 130, 130),
            ForeColor    = Color.White,
            DialogResult = DialogResult.Cancel
        };
        btnCancel.FlatAppearance.BorderSize = 0;

        // This local is filled by the Continue handler's closure and read only after ShowDialog
        // returns OK.
        string reason = "";
        // Continue has no DialogResult of its own, so an empty or whitespace-only reason keeps the
        // dialog open with an error. Only a trimmed, non-empty reason sets OK and closes it.
        btnContinue.Click += (_, _) =>
        {
            reason = txtReason.Text.Trim();
            if (reason.Length == 0) { lblError.Text = "A reason is required."; return; }
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        // With these set, Enter runs the Continue validation and Escape cancels the dialog.
        dlg.AcceptButton = btnContinue;
        dlg.CancelButton = btnCancel;

        dlg.Controls.AddRange(new Control[] { lblInfo, lblDesc, lblApp, lblAppIdent, lblRsn,
            txtReason, lblError, btnContinue, btnCancel });
        dlg.ActiveControl = txtReason;
        // Dark mode is applied after every control has been added, so the walk reaches all of
        // them.
        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);

        // Cancel, Escape or the close box end the method here. Nothing is verified, saved or
        // audited.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The TOTP check runs only after a reason has been given. VerifyTotp returns the verifying
        // approver's name, or null on failure, and the text passed in describes the action being
        // approved.
        string? otpApprover = VerifyTotp(
            $"Accept risk for assessment finding {f.CheckName} on {f.Server}; Approver={approver}",
            "AcceptRisk");
        if (otpApprover == null)
        {
            MessageBox.Show(Lang.T("Verification failed — risk not accepted."), Lang.T("Access Denied"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // If the save throws, the error is shown and a failed audit record is written.
            // _acceptedRisks and the views are left untouched.
            AppSettings.SaveAcceptedRisk(key, approver, otpApprover, reason);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not save to registry:\n{ex.Message}", "Registry Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            AuditService.Log("AcceptRisk", $"Assessment={key}",
                $"Server={f.Server}; Check={f.CheckName}; Severity={f.Severity}; Approver={approver}; OtpApprover={otpApprover}; Reason={reason}", false);
            return;
        }
        AuditService.Log("AcceptRisk", $"Assessment={key}",
            $"Server={f.Server}; Check={f.CheckName}; Severity={f.Severity}; Approver={approver}; OtpApprover={otpApprover}; Reason={reason}", true);
        // The map is reloaded from storage rather than changed in place, so it matches what was
        // actually saved.
        _acceptedRisks = AppSettings.LoadAcceptedRisks();
        ApplyOverviewFilter();
        // The active server detail view is refreshed only when a refresh callback is currently
        // set.
        _refreshActiveServerDetail?.Invoke();
    }

    /// <summary>
    /// Same flow as AcceptOverviewRisk, but for the template open in the detail view. It does
    /// nothing when no template is selected.
    /// </summary>
    void AcceptRisk_Click(object? sender, EventArgs e)
    {
        if (_currentTemplate == null) return;
        // The rest of the method works on this captured reference rather than reading
        // _currentTemplate again.
        var tmpl = _currentTemplate;

        string approver = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

        using var dlg = new Form
        {
            Text            = $"Accept Risk - {tmpl.DisplayName}",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            ClientSize      = new Size(480, 240),
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9)
        };

        var lblInfo = new Label
        {
            Text      = "Formally accept and document the risk for this template.",
            Location  = new Point(16, 14), Size = new Size(448, 20),
            ForeColor = Color.FromArgb(30, 60, 120),
            Font      = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        var lblApp      = new Label { Text = "Approver:", Location = new Point(16, 50), AutoSize = true };
        var lblAppIdent = new Label
        {
            Text      = approver,
            Location  = new Point(110, 50), Size = new Size(354, 18),
            ForeColor = Color.FromArgb(40, 40, 40),
            Font      = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        var lblRsn    = new Label { Text = "Reason:", Location = new Point(16, 78), AutoSize = true };
        var txtReason = new TextBox
        {
            Location   = new Point(110, 75), Width = 354, Height = 90,
            Multiline  = true, ScrollBars = ScrollBars.Vertical,
            Font       = new Font("Segoe UI", 9)
        };
        var lblError = new Label
        {
            Location  = new Point(16, 180), Size = new Size(448, 18),
            ForeColor = Color.FromArgb(180, 0, 0),
            Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic)
        };
        var btnContinue = new Button
        {
            Text      = "Continue",
            Location  = new Point(270, 202), Width = 100, Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(160, 80, 0),
            ForeColor = Color.White
        };
        btnContinue.FlatAppearance.BorderSize = 0;
        var btnCancel = new Button
        {
            Text         = "Cancel",
            Location     = new Point(382, 202), Width = 82, Height = 28,
            FlatStyle    = FlatStyle.Flat,
            BackColor    = Color.FromArgb(130, 130, 130),
            ForeColor    = Color.White,
            DialogResult = DialogResult.Cancel
        };
        btnCancel.FlatAppearance.BorderSize = 0;

        string reason = "";
        btnContinue.Click += (_, _) =>
        {
            reason = txtReason.Text.Trim();
            if (reason.Length == 0) { lblError.Text = "A reason is required."; return; }
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        dlg.AcceptButton = btnContinue;
        dlg.CancelButton = btnCancel;

        dlg.Controls.AddRange(new Control[] { lblInfo, lblApp, lblAppIdent, lblRsn,
            txtReason, lblError, btnContinue, btnCancel });
        dlg.ActiveControl = txtReason;
        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);

        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        string? otpApprover = VerifyTotp(
            "Accept risk for template " + tmpl.ShortName + "; Approver=" + approver,
            "AcceptRisk");
        if (otpApprover == null)
        {
            MessageBox.Show(Lang.T("Verification failed — risk not accepted."), Lang.T("Access Denied"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The template's ShortName is the key. TemplateSecurityIcon, ApplyTemplateRowStyle and
            // the scan look up exactly this key.
            AppSettings.SaveAcceptedRisk(tmpl.ShortName, approver, otpApprover, reason);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not save to registry:\n{ex.Message}", "Registry Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            AuditService.Log("AcceptRisk", $"Template={tmpl.ShortName}",
                $"DisplayName={tmpl.DisplayName}; Approver={approver}; OtpApprover={otpApprover}; Reason={reason}", false);
            return;
        }
        AuditService.Log("AcceptRisk", $"Template={tmpl.ShortName}",
            $"DisplayName={tmpl.DisplayName}; Approver={approver}; OtpApprover={otpApprover}; Reason={reason}", true);
        _acceptedRisks = AppSettings.LoadAcceptedRisks();

        // Update badge in grid — suppress warning now that risk is accepted
        if (_tmplToGridRow.TryGetValue(tmpl, out int rowIdx) && rowIdx < _gridTemplates!.Rows.Count)
        {
            var accRow = _gridTemplates.Rows[rowIdx];
            // Now that the ShortName is in _acceptedRisks, a template with issues gets an empty
            // icon and the tooltip is cleared to match. The bounds check above skips a row index
            // that is past the end of the grid's rows.
            accRow.Cells["Status"].Value       = TemplateSecurityIcon(tmpl);
            accRow.Cells["Status"].ToolTipText = "";
        }

        // The risk footer is hidden and the detail view is redrawn with the ACL already loaded for
        // this template.
        _pnlRiskFooter!.Visible = false;
        PopulateTemplateDetail(tmpl, _currentTemplateAcl);
    }


    /// <summary>
    /// Acceptance hides the icon only when the template has issues listed. A Critical template with
    /// no entries in SecurityIssues still shows the red icon even if accepted. Any status other
    /// than Critical or Warning gives no icon.
    /// </summary>
    string TemplateSecurityIcon(CertificateTemplate t)
    {
        // All issues formally accepted → no icon
        if (t.SecurityIssues.Count > 0 && _acceptedRisks.ContainsKey(t.ShortName))
            return "";
        return t.SecurityStatus switch
        {
            SecurityLevel.Critical => "🔴",
            SecurityLevel.Warning  => "⚠",
            _                      => "",
        };
    }

    /// <summary>
    /// Published templates get green text, and custom templates get a bold blue Type cell instead
    /// of grey. The issue tooltip is set only when there are issues that have not been accepted.
    /// This method never clears an existing tooltip.
    /// </summary>
    void ApplyTemplateRowStyle(DataGridViewRow row, CertificateTemplate t)
    {
        if (!string.IsNullOrEmpty(t.PublishedOn))
            row.DefaultCellStyle.ForeColor = Color.FromArgb(20, 100, 20);
        var typeCell = row.Cells["Type"];
        if (typeCell != null)
        {
            if (t.IsCustomTemplate)
            {
                typeCell.Style.ForeColor = Color.FromArgb(0, 70, 160);
                typeCell.Style.Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            }
            else
            {
                typeCell.Style.ForeColor = Color.FromArgb(130, 130, 130);
                typeCell.Style.Font      = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            }
        }
        if (t.SecurityIssues.Count > 0 && !_acceptedRisks.ContainsKey(t.ShortName))
            row.Cells["Status"].ToolTipText = string.Join("\n", t.SecurityIssues);
    }

    /// <summary>
    /// A row counts as selected only when its Sel value is a boolean true, so a checkbox that was
    /// never toggled (null) is skipped. Rows missing from _rowToTemplate are also skipped.
    /// </summary>
    List<CertificateTemplate> GetSelectedTemplatesFromGrid()
    {
        var result = new List<CertificateTemplate>();
        foreach (DataGridViewRow row in _gridTemplates!.Rows)
        {
            if (row.Cells["Sel"].Value is bool b && b
                && _rowToTemplate.TryGetValue(row.Index, out var t))
                result.Add(t);
        }
        return result;
    }

    async void ExportSelectedAsync(bool isPdf)
    {
        var selected = GetSelectedTemplatesFromGrid();
        // With nothing checked, the user is told to use the checkboxes and no dialog is opened.
        if (selected.Count == 0)
        {
            MessageBox.Show("No templates selected.\n\nUse the checkboxes in the first column to mark templates for export.",
                "Nothing Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        bool   multiFile  = false;
        string? folder    = null;
        string? singlePath = null;

        // Only a PDF export of two or more templates offers one file per template. Excel exports,
        // and a PDF of a single template, always go to one file.
        if (isPdf && selected.Count > 1)
        {
            var choice = MessageBox.Show(
                $"Export {selected.Count} selected template(s) as:\n\n" +
                "  Yes  — Single combined PDF\n" +
                "  No   — One PDF per template (choose a folder)",
                "PDF Export Format",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (choice == DialogResult.No)
            {
                multiFile = true;
                using var fbd = new System.Windows.Forms.FolderBrowserDialog();
                fbd.Description = "Choose folder for individual template PDFs";
                if (fbd.ShowDialog() != DialogResult.OK) return;
                folder = fbd.SelectedPath;
            }
        }

        if (!multiFile)
        {
            using var dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Title    = isPdf ? "Export Templates — PDF" : "Export Templates — Excel";
            dlg.Filter   = isPdf ? "PDF files|*.pdf" : "Excel files|*.xlsx";
            // PDF names default to today's date in yyyyMMdd form. Excel names use the first label
            // of the domain in upper case, so "corp.example.com" gives "CORP_Templates".
            dlg.FileName = isPdf
                ? $"CertificateTemplates_{DateTime.Now:yyyyMMdd}"
                : (_domainName.Contains('.') ? _domainName[.._domainName.IndexOf('.')] : _domainName).ToUpperInvariant() + "_Templates";
            if (dlg.ShowDialog() != DialogResult.OK) return;
            singlePath = dlg.FileName;
        }

        // Load ACLs in parallel using a semaphore to cap LDAP concurrency at 4.
        _lblTmplStatus!.Text = $"Fetching ACL for {selected.Count} template(s)…";
        var sem     = new System.Threading.SemaphoreSlim(4);
        // Each result is written at its selection index, so the export order matches grid order
        // whatever order the fetches finish in.
        var results = new (CertificateTemplate t, List<(string, bool, bool, bool, bool, bool)> acl)[selected.Count];
        await Task.WhenAll(selected.Select(async (t, idx) =>
        {
            await sem.WaitAsync();
            try
            {
                var acl = await Task.Run(() => LdapService.GetTemplateEnrollmentAcl(t.LdapPath));
                results[idx] = (t, acl);
            }
            catch
            {
                // A failed ACL fetch stores an empty list, so the template is still exported, just
                // with no ACL entries.
                results[idx] = (t, new List<(string, bool, bool, bool, bool, bool)>());
            }
            finally
            {
                sem.Release();
            }
        }));

        var selectedWithAcl = results.ToList();

        try
        {
            _lblTmplStatus.Text = "Generating " + (isPdf ? "PDF" : "Excel") + "…";
            if (isPdf && multiFile)
            {
                await Task.Run(() =>
                {
                    foreach (var item in selectedWithAcl)
                    {
                        // The file name uses ShortName, or DisplayName when ShortName is empty.
                        // Invalid file-name characters are removed by splitting on them and
                        // joining the pieces, so "Web/Server" becomes "WebServer".
                        string fname = (item.t.ShortName.Length > 0 ? item.t.ShortName : item.t.DisplayName);
                        fname = string.Concat(fname.Split(Path.GetInvalidFileNameChars()));
                        ExportService.ExportToPdf(
                            Path.Combine(folder!, "Template_" + fname + ".pdf"),
                            new List<(CertificateTemplate, List<(string, bool, bool, bool, bool, bool)>)> { item });
                    }
                });
                _lblTmplStatus.Text = $"Exported {selected.Count} PDF(s) to folder";
                // After the loop, the target folder is opened with the shell so the files can be
                // seen. The same happens with the single file in the branches below.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder!) { UseShellExecute = true });
            }
            else if (isPdf)
            {
                await Task.Run(() => ExportService.ExportToPdf(singlePath!, selectedWithAcl));
                _lblTmplStatus.Text = $"Exported {selected.Count} template(s)";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(singlePath!) { UseShellExecute = true });
            }
            else
            {
                await Task.Run(() => ExportService.ExportToExcel(singlePath!, selectedWithAcl));
                _lblTmplStatus.Text = $"Exported {selected.Count} template(s)";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(singlePath!) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Any failure while generating or opening a file ends here with a message and a status
            // update. Files already written in multi-file mode stay on disk.
            MessageBox.Show($"Export failed:\n{ex.Message}", "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _lblTmplStatus.Text = "Export failed";
        }
    }

    /// <summary>
    /// Each template with an LDAP path has its enrollment ACL fetched, is rated by
    /// EvaluateTemplateSecurity, and has its grid icon and tooltip updated as soon as its own
    /// result arrives. A progress count goes to the status label. When all are done, the label
    /// shows how many templates are still flagged.
    /// </summary>
    async Task ScanTemplateSecurityAsync()
    {
        // Exclude templates without an LDAP path
        var templates = _allTemplates.Where(t => !string.IsNullOrEmpty(t.LdapPath)).ToList();
        // With no template carrying an LDAP path, the method returns without touching the status
        // label.
        if (templates.Count == 0) return;

        // Cap concurrent LDAP connections at 4 to avoid hammering the DC when
        // templates are already listed and the background scan fires immediately.
        var sem    = new System.Threading.SemaphoreSlim(4);
        // The counter is raised with Interlocked because several template tasks finish
        // independently.
        int  done  = 0;
        await Task.WhenAll(templates.Select(async t =>
        {
            await sem.WaitAsync();
            List<(string identity, bool fullControl, bool write, bool enroll, bool autoenroll, bool inherited)> acl;
            // The semaphore is released right after the fetch, so only the LDAP call counts toward
            // the limit of four. Evaluation runs outside it.
            try   { acl = await Task.Run(() => LdapService.GetTemplateEnrollmentAcl(t.LdapPath)); }
            catch { acl = new(); }
            finally { sem.Release(); }

            // A failed fetch is evaluated against an empty ACL instead of skipping the template.
            EvaluateTemplateSecurity(t, acl);
            System.Threading.Interlocked.Increment(ref done);

            if (_tmplToGridRow.TryGetValue(t, out int rowIdx) && rowIdx < _gridTemplates!.Rows.Count)
            {
                var row = _gridTemplates.Rows[rowIdx];
                bool accepted = _acceptedRisks.ContainsKey(t.ShortName);
                row.Cells["Status"].Value = TemplateSecurityIcon(t);
                // The tooltip lists issues only when there are issues that have not been accepted.
                // Otherwise it is cleared, unlike ApplyTemplateRowStyle, which leaves it as it
                // was.
                row.Cells["Status"].ToolTipText = (!accepted && t.SecurityIssues.Count > 0)
                    ? string.Join("\n", t.SecurityIssues) : "";
            }
            _lblTmplStatus!.Text = $"Security scan: {done}/{templates.Count}…";
        }));

        // The final count covers every template, including those without an LDAP path that were
        // not scanned. It counts Warning or Critical templates that are not in _acceptedRisks.
        int flagged = _allTemplates.Count(t =>
            t.SecurityStatus is SecurityLevel.Warning or SecurityLevel.Critical
            && !_acceptedRisks.ContainsKey(t.ShortName));
        _lblTmplStatus!.Text = flagged > 0
            ? $"{_gridTemplates!.Rows.Count} template(s)  ·  {flagged} with security warnings"
            : $"{_gridTemplates!.Rows.Count} template(s)";
    }
}
