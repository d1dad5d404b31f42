/*
 * Publishes the selected certificate template to one or more Enterprise CAs, or removes it from
 * CAs it is published on, and keeps the template's PublishedOn text, its grid row and the detail
 * panel in step. Both actions follow the same order: a CA-picking dialog built in code, a Yes/No
 * confirmation, a TOTP check through VerifyTotp, then per-CA LDAP calls on a worker thread whose
 * failures are collected rather than thrown. Failures go to the Application event log (5001 for
 * publish, 5002 for unpublish) and a message box, and each success and failure is written through
 * AuditService. PublishedOn is a comma-separated list of CA names: publishing appends to it, and
 * unpublishing splits it, drops the successful CAs and rejoins it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Click handler that publishes _currentTemplate. It captures the template into tmpl first, so
    /// every later step, including the code after the await, works on the same object even if the
    /// selection changes. It returns early with no dialog when nothing is selected or _caList is
    /// empty.
    /// </summary>
    private async void PublishTemplate_Click(object? sender, EventArgs e)
    {
        if (_currentTemplate == null) return;
        var tmpl = _currentTemplate;

        if (_caList.Count == 0)
        {
            MessageBox.Show("No Enterprise CAs were found. Cannot publish.",
                "No CAs", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The height given here is only a first guess; ClientSize is recomputed below once the
        // list box's bottom edge is known.
        using var dlg = new Form
        {
            Text            = $"Publish \"{tmpl.DisplayName}\"",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            ClientSize      = new Size(420, 260 + _caList.Count * 22),
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9f),
        };

        var pubInfoLabel = new Label
        {
            Text      = $"Select the CA(s) to publish \"{tmpl.DisplayName}\" to:",
            Location  = new Point(16, 16), Size = new Size(388, 20),
            Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120),
        };

        // Every CA starts checked, so pressing Enter, which triggers the accept button, publishes
        // to all of them unless the user unchecks some. The height grows 18 px per CA; for
        // example, 3 CAs give 26 + 54 = 80 px.
        var clbCAs = new CheckedListBox
        {
            Location    = new Point(16, 46),
            Size        = new Size(388, 26 + _caList.Count * 18),
            CheckOnClick = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font        = new Font("Segoe UI", 9f),
        };
        foreach (var ca in _caList)
            clbCAs.Items.Add(ca.CAName, isChecked: true);

        // Buttons sit 16 px under the list. With 3 CAs the list bottom is 46 + 80 = 126, so the
        // button row is at 142 and the dialog becomes 142 + 44 = 186 px tall.
        int btnRowY = clbCAs.Bottom + 16;
        var btnPubAll = new System.Windows.Forms.Button
        {
            Text      = "Publish to All",
            Location  = new Point(16, btnRowY), Width = 120, Height = 28,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(21, 128, 61), ForeColor = Color.White,
        };
        btnPubAll.FlatAppearance.BorderSize = 0;

        var btnPubSel = new System.Windows.Forms.Button
        {
            Text      = "Publish to Selected",
            Location  = new Point(148, btnRowY), Width = 148, Height = 28,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(44, 100, 170), ForeColor = Color.White,
        };
        btnPubSel.FlatAppearance.BorderSize = 0;

        var btnCancelPub = new System.Windows.Forms.Button
        {
            Text      = "Cancel",
            Location  = new Point(308, btnRowY), Width = 96, Height = 28,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(130, 130, 130), ForeColor = Color.White,
            DialogResult = DialogResult.Cancel,
        };
        btnCancelPub.FlatAppearance.BorderSize = 0;

        dlg.ClientSize = new Size(420, btnRowY + 44);

        // Only the two publish buttons set this. It stays null on Cancel, Esc or closing by the
        // title bar, and the check after ShowDialog relies on that.
        List<string>? targetCAs = null;

        // Takes every name from _caList and ignores the check boxes.
        btnPubAll.Click += (_, _) =>
        {
            targetCAs = _caList.Select(c => c.CAName).ToList();
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };

        // When nothing is checked, DialogResult is not set, so the dialog stays open and the user
        // can correct the selection.
        btnPubSel.Click += (_, _) =>
        {
            targetCAs = clbCAs.CheckedItems.Cast<string>().ToList();
            if (targetCAs.Count == 0)
            {
                MessageBox.Show("Select at least one CA.",
                    "No CA Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };

        dlg.AcceptButton = btnPubSel;
        dlg.CancelButton = btnCancelPub;
        dlg.Controls.AddRange(new System.Windows.Forms.Control[] { pubInfoLabel, clbCAs, btnPubAll, btnPubSel, btnCancelPub });

        // Apply dark mode to dynamically built dialog
        if (_userSettings.DarkMode)
            ApplyDarkModeWalk(dlg);

        // Cancel, Esc or closing the window all end here with only an audit entry; no CA is
        // contacted.
        if (dlg.ShowDialog(this) != DialogResult.OK || targetCAs == null)
        {
            AuditService.Log("PublishTemplate", tmpl.ShortName,
                "User cancelled CA-selection dialog");
            return;
        }

        // --- Confirm action ---------------------------------------------------
        var caNames = string.Join(", ", targetCAs);
        var confirmPub = MessageBox.Show(
            $"Publish \"{tmpl.DisplayName}\" ({tmpl.ShortName}) to:\n\n  {caNames}\n\nProceed?",
            "Confirm Publication", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirmPub != DialogResult.Yes)
        {
            AuditService.Log("PublishTemplate", tmpl.ShortName,
                $"User declined publish confirmation — CAs={caNames}");
            return;
        }

        // VerifyTotp returning null means verification failed. The action text passed to it names
        // the template and the CAs about to change.
        if (VerifyTotp($"Publish template {tmpl.ShortName} to {string.Join(", ", targetCAs)}",
                       "PublishTemplate") == null)
        {
            MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Disabled during the background work so a second click cannot start an overlapping
        // publish of the same template.
        _btnPublishTemplate.Enabled = false;

        var errors = new List<(string ca, Exception ex)>();
        // The LDAP calls run on a thread-pool thread so the UI stays responsive. CAs are handled
        // one after another, and an exception from one CA is recorded in errors instead of
        // stopping the rest. The list is read only after the await, once the loop has finished.
        await Task.Run(() =>
        {
            foreach (var targetCA in targetCAs)
            {
                try   { LdapService.PublishTemplateToCA(targetCA, tmpl.ShortName); }
                catch (Exception ex) { errors.Add((targetCA, ex)); }
            }
        });

        _btnPublishTemplate.Enabled = true;

        // Show any errors but continue to update the display for successful CAs
        if (errors.Count > 0)
        {
            // The privileges message is shown only when every failure looks like access denied,
            // judged by exception type, message text or HResult 0x80070005. A mix of causes gets
            // the generic error message instead.
            bool isAccessDenied = errors.All(ex =>
                ex.ex is UnauthorizedAccessException ||
                ex.ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
                ex.ex.Message.Contains("insufficient access", StringComparison.OrdinalIgnoreCase) ||
                ex.ex.HResult == unchecked((int)0x80070005));

            // Write to eventlog
            try
            {
                // Checking for and creating an event source can throw for a non-administrative
                // user. The surrounding catch keeps that, or any other logging failure, from
                // preventing the message box below.
                if (!System.Diagnostics.EventLog.SourceExists("Lordalin"))
                    System.Diagnostics.EventLog.CreateEventSource("Lordalin", "Application");

                var eventMessage =
                    $"Template publication failed.\n" +
                    $"Template: {tmpl.DisplayName} ({tmpl.ShortName})\n" +
                    $"Target CAs: {caNames}\n" +
                    $"Errors:\n" +
                    string.Join("\n", errors.Select(ex => $"  [{ex.ca}] {ex.ex.Message}"));

                System.Diagnostics.EventLog.WriteEntry(
                    "Lordalin",
                    eventMessage,
                    System.Diagnostics.EventLogEntryType.Error,
                    5001);
            }
            catch 
            { 
                // Silently fail if EventLog write fails, as this is not critical.
            } 

            var errMsg = string.Join("\n", errors.Select(ex => $"  • {ex.ca}: {ex.ex.Message}"));
            if (isAccessDenied)
                MessageBox.Show(
                    $"Publication failed — insufficient privileges.\n\n{errMsg}\n\n" +
                    "To resolve this, either:\n" +
                    "  • Ask your administrator to run Lordalin as an elevated account, or\n" +
                    "  • Contact a PKI Admin and ask them to publish the template manually.\n\n" +
                    "This failure has been logged to the Application event log (Event ID 5001).",
                    "Insufficient Privileges", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show(
                    $"Publication completed with errors:\n\n{errMsg}\n\nSuccessful CAs (if any) have been updated.\n" +
                    "This failure has been logged to the Application event log (Event ID 5001).",
                    "Publication Errors", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // If every CA failed, bail out — don't mark anything as published
            if (errors.Count == targetCAs.Count) return;
        }

        // Update published state for successful CAs (partial success is allowed)
        var successCAs = targetCAs.Where(ca => !errors.Any(ex => ex.ca == ca)).ToList();

        // A CA counts as successful when it has no entry in errors. Each successful CA gets its
        // own audit record, and each failure below gets one that carries the exception message.
        foreach (var successCA in successCAs)
        {
            AuditService.Log("PublishTemplate",
                $"Template={tmpl.ShortName}; CA={successCA}",
                $"DisplayName={tmpl.DisplayName}",
                success: true);
        }
        foreach (var (ca, ex) in errors)
            AuditService.Log("PublishTemplate",
                $"Template={tmpl.ShortName}; CA={ca}",
                $"DisplayName={tmpl.DisplayName}; Error={ex.Message}",
                success: false);

        // Names come out in _caList order rather than selection order, filtered to the successful
        // ones. For example, PublishedOn "CA1" plus a new success on CA2 becomes "CA1, CA2".
        string publishedCANames = string.Join(", ",
            _caList.Where(c => successCAs.Contains(c.CAName)).Select(c => c.CAName));

        // Track all CAs it's published to
        tmpl.PublishedOn = string.IsNullOrEmpty(tmpl.PublishedOn)
            ? publishedCANames
            : tmpl.PublishedOn + ", " + publishedCANames;

        // The row index from _tmplToGridRow is checked against the current row count, so a missing
        // or out-of-range entry skips the grid update instead of throwing.
        if (_tmplToGridRow.TryGetValue(tmpl, out int publishRowIdx) && publishRowIdx < _gridTemplates.Rows.Count)
            _gridTemplates.Rows[publishRowIdx].Cells["PublishedOn"].Value = tmpl.PublishedOn;

        // After any success the Publish button is hidden, and the detail panel is redrawn from the
        // updated template using the ACL already loaded for it.
        _btnPublishTemplate.Visible = false;
        PopulateTemplateDetail(tmpl, _currentTemplateAcl);

        MessageBox.Show(
            $"\"{tmpl.DisplayName}\" has been published to: {publishedCANames}",
            "Publication Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Removes _currentTemplate from the CAs chosen in UnpublishTemplateInteractive, then refreshes
    /// the grid row, the buttons and the detail panel. An empty returned list means cancellation,
    /// failed verification or failure on every CA, and nothing is refreshed.
    /// </summary>
    private async void UnpublishTemplate_Click(object? sender, EventArgs e)
    {
        if (_currentTemplate == null) return;
        var tmpl = _currentTemplate;

        // Stays disabled across the whole interactive flow, dialogs included, and is re-enabled
        // before its visibility is decided below.
        _btnUnpublishTemplate.Enabled = false;
        var removedCAs = await UnpublishTemplateInteractive(tmpl);
        _btnUnpublishTemplate.Enabled = true;
        if (removedCAs.Count == 0) return;

        // update grid and buttons
        if (_tmplToGridRow.TryGetValue(tmpl, out int idx) && idx < _gridTemplates.Rows.Count)
            _gridTemplates.Rows[idx].Cells["PublishedOn"].Value = tmpl.PublishedOn;

        // if still published elsewhere, keep the unpublish button, else show publish button
        bool stillPublished = !string.IsNullOrWhiteSpace(tmpl.PublishedOn);
        // A PublishedOn that is empty or only whitespace counts as unpublished. The Publish button
        // reappears only for custom templates.
        _btnUnpublishTemplate.Visible = stillPublished;
        _btnPublishTemplate.Visible   = !stillPublished && tmpl.IsCustomTemplate;
        PopulateTemplateDetail(tmpl, _currentTemplateAcl);
    }

    /// <summary>
    /// Runs the unpublish flow and returns the CAs the template was actually removed from. It
    /// updates tmpl.PublishedOn itself but leaves the grid and buttons to the caller. Candidates
    /// come from PublishedOn, not _caList, so the dialog offers exactly the CAs recorded for this
    /// template.
    /// </summary>
    private async Task<List<string>> UnpublishTemplateInteractive(CertificateTemplate tmpl)
    {
        // Splitting and trimming turn "CA1, CA2," into ["CA1", "CA2"]. The length filter drops
        // entries that were only spaces.
        var publishedCAs = tmpl.PublishedOn.Split(',',
            StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        if (publishedCAs.Count == 0)
        {
            MessageBox.Show("This template does not appear to be published on any CA.",
                "Not Published", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return [];
        }

        // No size is set here; ClientSize is assigned after the list box is placed, using the same
        // layout arithmetic as the publish dialog.
        using var dlg = new Form
        {
            Text            = $"Unpublish \"{tmpl.DisplayName}\"",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9f),
        };

        var unpubInfoLabel = new Label
        {
            Text      = $"Select the CA(s) to remove \"{tmpl.DisplayName}\" from:",
            Location  = new Point(16, 16), Size = new Size(388, 20),
            Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(120, 40, 0),
        };

        var clbUnpubCAs = new CheckedListBox
        {
            Location    = new Point(16, 46),
            Size        = new Size(388, 26 + publishedCAs.Count * 18),
            CheckOnClick = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font        = new Font("Segoe UI", 9f),
        };
        // All entries start checked, so the accept button removes the template from every listed
        // CA unless the user unchecks some.
        foreach (var ca in publishedCAs) clbUnpubCAs.Items.Add(ca, isChecked: true);

        var btnRowY = clbUnpubCAs.Bottom + 16;
        var btnUnpubAll = new System.Windows.Forms.Button
        {
            Text      = "Remove from All",
            Location  = new Point(16, btnRowY), Width = 130, Height = 28,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(120, 50, 10), ForeColor = Color.White,
        };
        btnUnpubAll.FlatAppearance.BorderSize = 0;

        var btnUnpubSel = new System.Windows.Forms.Button
        {
            Text      = "Remove from Selected",
            Location  = new Point(158, btnRowY), Width = 155, Height = 28,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(44, 100, 170), ForeColor = Color.White,
        };
        btnUnpubSel.FlatAppearance.BorderSize = 0;

        var btnCancelUnpub = new System.Windows.Forms.Button
        {
            Text      = "Cancel",
            Location  = new Point(325, btnRowY), Width = 79, Height = 28,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(130, 130, 130), ForeColor = Color.White,
            DialogResult = DialogResult.Cancel,
        };
        btnCancelUnpub.FlatAppearance.BorderSize = 0;

        dlg.ClientSize = new Size(420, btnRowY + 44);

        // Stays null unless one of the two remove buttons completes. Remove from All assigns a new
        // list built from publishedCAs rather than publishedCAs itself.
        List<string>? targetCAs = null;

        btnUnpubAll.Click += (_, _) =>
        {
            targetCAs = new List<string>(publishedCAs);
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };

        btnUnpubSel.Click += (_, _) =>
        {
            targetCAs = clbUnpubCAs.CheckedItems.Cast<string>().ToList();
            if (targetCAs.Count == 0)
            {
                MessageBox.Show("Select at least one CA.",
                    "No CA Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };

        dlg.AcceptButton = btnUnpubSel;
        dlg.CancelButton = btnCancelUnpub;
        dlg.Controls.AddRange(new System.Windows.Forms.Control[] { unpubInfoLabel, clbUnpubCAs, btnUnpubAll, btnUnpubSel, btnCancelUnpub });

        // Apply dark mode to the unpublish dialog
        if (_userSettings.DarkMode)
            ApplyDarkModeWalk(dlg);

        // Any way of closing without a remove button returns an empty list, which the caller
        // treats as nothing to refresh.
        if (dlg.ShowDialog(this) != DialogResult.OK || targetCAs == null)
        {
            AuditService.Log("UnpublishTemplate", tmpl.ShortName,
                "User cancelled CA-selection dialog");
            return [];
        }

        // --- Confirm action ---
        var caNames = string.Join(", ", targetCAs);
        var confirmUnpub = MessageBox.Show(
            $"Remove \"{tmpl.DisplayName}\" ({tmpl.ShortName}) from:\n\n  {caNames}\n\nProceed?",
            "Confirm Unpublish", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirmUnpub != DialogResult.Yes)
        {
            AuditService.Log("UnpublishTemplate", tmpl.ShortName,
                $"User declined unpublish confirmation — CAs={caNames}");
            return [];
        }

        // Same TOTP gate as publishing: a null result aborts before any CA is contacted.
        if (VerifyTotp($"Unpublish template {tmpl.ShortName} from {caNames}",
                       "UnpublishTemplate") == null)
        {
            MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return [];
        }

        var errors = new List<(string ca, Exception ex)>();
        // As in publishing, CAs are processed one at a time on a worker thread, and each failure
        // is stored per CA instead of ending the loop.
        await Task.Run(() =>
        {
            foreach (var targetCA in targetCAs)
            {
                try   { LdapService.UnpublishTemplateFromCA(targetCA, tmpl.ShortName); }
                catch (Exception ex) { errors.Add((targetCA, ex)); }
            }
        });

        if (errors.Count > 0)
        {
            // Access denied is recognised here by exception type, the "Access is denied" message
            // text or HResult 0x80070005.
            bool isAccessDenied = errors.All(ex =>
                ex.ex is UnauthorizedAccessException ||
                ex.ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
                ex.ex.HResult == unchecked((int)0x80070005));

            try
            {
                // Event-log failures are swallowed so the user still sees the error dialog below.
                if (!System.Diagnostics.EventLog.SourceExists("Lordalin"))
                    System.Diagnostics.EventLog.CreateEventSource("Lordalin", "Application");
                var msg = $"Template unpublish failed.\n" +
                          $"Template: {tmpl.DisplayName} ({tmpl.ShortName})\n" +
                          $"Target CAs: {caNames}\n" +
                          string.Join("\n", errors.Select(ex => $"  [{ex.ca}] {ex.ex.Message}"));
                System.Diagnostics.EventLog.WriteEntry(
                    "Lordalin", msg, System.Diagnostics.EventLogEntryType.Error, 5002);
            }
            catch 
            {
                // Silently fail if EventLog write fails, as this is not critical functionality-wise.
            }

            var errMsg = string.Join("\n", errors.Select(ex => $"  * {ex.ca}: {ex.ex.Message}"));
            MessageBox.Show(
                isAccessDenied
                    ? $"Unpublish failed - insufficient privileges.\n\n{errMsg}\n\n" +
                      "Ask an administrator to run as elevated, or contact a PKI Admin.\n\n" +
                      "This failure has been logged to the Application event log (Event ID 5002)."
                    : $"Unpublish completed with errors:\n\n{errMsg}\n\n" +
                      "This failure has been logged to the Application event log (Event ID 5002).",
                isAccessDenied ? "Insufficient Privileges" : "Unpublish Errors",
                MessageBoxButtons.OK, isAccessDenied ? MessageBoxIcon.Warning : MessageBoxIcon.Warning);

            // If no CA succeeded, PublishedOn is left unchanged and the caller gets an empty list.
            if (errors.Count == targetCAs.Count) return [];
        }

        // Built as a set, so each membership check while rebuilding PublishedOn is a hash lookup.
        var successCAs = targetCAs.Where(ca => !errors.Any(ex => ex.ca == ca)).ToHashSet();
        foreach (var ok in successCAs)
            AuditService.Log("UnpublishTemplate", $"Template={tmpl.ShortName}; CA={ok}",
                $"DisplayName={tmpl.DisplayName}", success: true);
        foreach (var (ca, ex) in errors)
            AuditService.Log("UnpublishTemplate", $"Template={tmpl.ShortName}; CA={ca}",
                $"DisplayName={tmpl.DisplayName}; Error={ex.Message}", success: false);

        // Update published list for entirely-successful CAs
        var remaining = publishedCAs.Where(ca => !successCAs.Contains(ca)).ToList();
        // Only CAs that succeeded are removed, so failed ones stay listed. For example, "CA1, CA2,
        // CA3" with CA2 removed and CA3 failing becomes "CA1, CA3".
        tmpl.PublishedOn = string.Join(", ", remaining);

        MessageBox.Show(
            $"\"{tmpl.DisplayName}\" removed from: {string.Join(", ", successCAs)}",
            "Unpublish Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The caller only checks whether this list is empty, then reads tmpl.PublishedOn for the
        // new state.
        return successCAs.ToList();
    }
}
