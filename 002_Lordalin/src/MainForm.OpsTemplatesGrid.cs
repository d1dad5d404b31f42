/*
 * Manages the certificate-template grid on the operations tab and the actions run from it.
 * TemplateGridScope holds the grid, its tab page, the published-only checkbox and the action
 * buttons, plus the owning form, whose cached template list it replaces and reads. ReloadTemplates
 * fetches templates over LDAP, filters them into the grid and retitles the tab, and the handlers
 * that change templates call it afterwards. Row lookups map the grid's Cn cell back to a cached
 * template by short name, ignoring case. Delete, unpublish and recreate-defaults each confirm
 * first, then ask VerifyTotp for approval, where null aborts, then make the change and record the
 * results in the audit log.
 */
using System.Security.Principal;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Views;

namespace Lordalin
{
    public partial class MainForm
    {
        /// <summary>
        /// Holds the template grid, its tab and action controls, and the handlers that list, edit,
        /// unpublish, delete and reinstall certificate templates.
        /// </summary>
        // Audit targets of one-time-code prompts that no literal names at the call.
        internal static class TotpReportCategories
        {
            /// <summary>
            /// Passed to VerifyTotp as the approval category for unpublishing; the other prompts in
            /// this code pass their category strings inline.
            /// </summary>
            public const string UnpublishCertificateTemplate = "UnpublishCertificateTemplate";
        }

        // The CAs a template is published on (comma-separated), as shown in prompts.
        private static string PublishedOnCas(string? publishedOn)
        {
            // Splits the comma-separated CA list, trims each entry and drops blanks, so null,
            // empty or " , " all give zero entries; " ca1 , ,ca2" gives [ca1, ca2].
            var cas = (publishedOn ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // With no CAs the prompt reads "no CAs"; otherwise the cleaned names are rejoined, so
            // "ca1,ca2 " is shown as "ca1, ca2".
            return cas.Count == 0 ? "no CAs" : string.Join(", ", cas);
        }

        /// <summary>
        /// Has no constructor, so these public fields must be assigned before any handler runs;
        /// every method reaches the form, its template cache and its prompts through eus.
        /// </summary>
        private sealed class TemplateGridScope
        {
            /// <summary>
            /// Chooses the dark or light palette in Tabs_DrawItem; it is read on every paint, so a
            /// change takes effect on the next redraw.
            /// </summary>
            public bool tabsDark;
            /// <summary>
            /// The owning form: it supplies the template cache, licence status, user settings,
            /// one-time-code prompts and the parent window of every message box.
            /// </summary>
            public Lordalin.MainForm eus;
            public System.Windows.Forms.CheckBox chkPublishedOnly;
            public System.Windows.Forms.DataGridView grid;
            public System.Windows.Forms.TabPage tpAll;
            public System.Windows.Forms.Button btnRecreate;
            public System.Windows.Forms.Panel pnlActions;
            public System.Windows.Forms.Button btnOpsOpen;

            // Owner-draw a tab: fill, accent border and centered text (dark-aware).
            internal void Tabs_DrawItem(object s, System.Windows.Forms.DrawItemEventArgs e)
            {
                var tc = (System.Windows.Forms.TabControl)s;
                // Ignores indexes outside the page list, so GetTabRect and TabPages[e.Index] are
                // never called with a bad index.
                if (e.Index < 0 || e.Index >= tc.TabPages.Count) return;
                var r = tc.GetTabRect(e.Index);
                bool sel = e.Index == tc.SelectedIndex;
                // Background and text colour each pick one of four colours by selected and dark;
                // the accent border only varies by selection.
                var bg = sel
                    ? (tabsDark ? System.Drawing.Color.FromArgb(40, 70, 130) : System.Drawing.Color.FromArgb(214, 232, 255))
                    : (tabsDark ? System.Drawing.Color.FromArgb(30, 38, 56) : System.Drawing.Color.FromArgb(236, 242, 252));
                var accent = sel
                    ? System.Drawing.Color.FromArgb(25, 70, 155)
                    : System.Drawing.Color.FromArgb(120, 150, 200);
                var fg = sel
                    ? (tabsDark ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(20, 55, 120))
                    : (tabsDark ? System.Drawing.Color.FromArgb(200, 212, 230) : System.Drawing.Color.FromArgb(70, 90, 130));
                using (var bgB = new System.Drawing.SolidBrush(bg)) e.Graphics.FillRectangle(bgB, r);
                // Selected tabs get a 2.5px border and the others 1.25px; the brush and pen are
                // disposed right after drawing.
                using (var accP = new System.Drawing.Pen(accent, sel ? 2.5f : 1.25f))
                {
                    // inset ~1px, so the border stays inside the tab plate
                    var inset = new System.Drawing.Rectangle(r.X + 1, r.Y + 1, r.Width - 3, r.Height - 2);
                    e.Graphics.DrawRectangle(accP, inset);
                }
                // Text is centred in the whole tab rectangle and cut with an ellipsis when the tab
                // is too narrow.
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, tc.TabPages[e.Index].Text, tc.Font, r, fg,
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.EndEllipsis);
            }

            internal void ReloadTemplates()
            {
                try
                {
                    // Always re-reads every template and replaces the cache before filtering, so
                    // lookups by Cn search the full list even when filters hide rows. If this
                    // throws, the previous cache stays.
                    eus._allTemplates = LdapService.GetTemplateList();
                    System.Collections.Generic.IEnumerable<CertificateTemplate> filtered = eus._allTemplates;
                    // Published-only keeps templates whose PublishedOn is not blank.
                    if (chkPublishedOnly.Checked)
                        filtered = filtered.Where(t => !string.IsNullOrWhiteSpace(t.PublishedOn));
                    // IsOpsTemplate then narrows further, so the grid shows templates that pass
                    // both filters while _allTemplates keeps them all.
                    global::Lordalin.MainForm.FillTemplatesGrid(grid, filtered.Where(global::Lordalin.MainForm.IsOpsTemplate));
                    // Counts grid rows after filtering, e.g. "Templates (12)".
                    tpAll.Text = $"Templates ({grid.Rows.Count})";
                }
                catch (System.Exception ex)
                {
                    // On failure the grid is cleared and a single row carries the exception type
                    // and message in its first column, with the other nine values blank.
                    grid.Rows.Clear();
                    grid.Rows.Add($"{ex.GetType().Name}: {ex.Message}", "", "", "", "", "", "", "", "", "");
                }
            }

            // Resolve the grid's current row back to its CertificateTemplate.
            // Degrades to null (no exception) when the grid has no
            // current/known template — callers just disable their buttons and
            // return early.
            internal CertificateTemplate? GetSelectedTemplate(System.Windows.Forms.DataGridView g)
            {
                // No current row, as in an empty grid, means no template.
                if (g.CurrentRow == null) return null;
                var cn = g.CurrentRow.Cells["Cn"].Value?.ToString();
                if (string.IsNullOrEmpty(cn)) return null;
                // Matches the Cn cell against ShortName ignoring case; a row whose template is no
                // longer in the cache gives null.
                return eus._allTemplates.FirstOrDefault(t => string.Equals(t.ShortName, cn, System.StringComparison.OrdinalIgnoreCase));
            }

            internal System.Windows.Forms.DataGridView GetGrid() => grid;

            // Opens the Edit Template dialog (read-only when the license has
            // expired), then the grid refreshes if the template was updated.
            internal void EditTemplate(CertificateTemplate t)
            {
                Lordalin.Models.TemplateRaw raw;
                // Reads the raw attributes, passing PublishedOn along; if the read fails the
                // editor is never opened.
                try { raw = LdapService.GetTemplateRaw(t.LdapPath, t.PublishedOn); }
                catch (System.Exception get)
                {
                    System.Windows.Forms.MessageBox.Show(eus,
                        "Could not read the template from AD:\n\n" + get.Message,
                        "Open Template", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                bool expired = eus._licenseStatus == AppSettings.LicenseStatus.Expired;
                // The editor gets the expired flag and the dark-mode setting, and its update
                // callback asks for a one-time code under UpdateCertificateTemplate with the
                // action text the editor supplies.
                using var editor = new TemplateEditorDialog(raw,
                    act => eus.VerifyTotp(act, "UpdateCertificateTemplate"),
                    expired, eus._userSettings.DarkMode);
                editor.ShowDialog(eus);
                // Only a reported update reloads from LDAP; closing without changes leaves the
                // grid as it was.
                if (editor.TemplateUpdated) ReloadTemplates();
            }

            // Delete template from AD (destructive), gated by the
            // DeleteCertificateTemplate TOTP category.
            //
            // Recovery safety: every attribute we can read is dumped BEFORE
            // the delete and written to the audit log and the application log,
            // so the template can be re-created if needed.
            internal void DeleteTemplate(CertificateTemplate t)
            {
                // raw stays null when the read fails; the delete still goes ahead, recording a
                // shorter dump built from the grid's template fields.
                Lordalin.Models.TemplateRaw raw = null;
                try { raw = LdapService.GetTemplateRaw(t.LdapPath, t.PublishedOn); }
                catch { /* settings dump will fall back to grid data */ }

                // Shows PublishedOn as stored, not cleaned the way PublishedOnCas does.
                string onCas = string.IsNullOrWhiteSpace(t.PublishedOn) ? "no CAs" : t.PublishedOn;
                var confirm = System.Windows.Forms.MessageBox.Show(eus,
                    $"PERMANENTLY delete template '{t.DisplayName}' (CN={t.ShortName}) from Active Directory?\n\n" +
                    $"Currently published on: {onCas}\n\n" +
                    "The template will first be unpublished from each CA, then the AD object will be removed. " +
                    "Its full settings are recorded to the Lordalin log and a single Windows event before deletion.\n\n" +
                    "This cannot be undone. Continue?",
                    "Delete Certificate Template",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2);
                // No is the default button (Button2), so pressing Enter cancels.
                if (confirm != System.Windows.Forms.DialogResult.Yes) return;

                // VerifyTotp returns the approver value written to the logs, or null when approval
                // fails; null returns before anything is logged or deleted.
                var approver = eus.VerifyTotp($"Delete template {t.ShortName}",
                    "DeleteCertificateTemplate");
                if (approver == null) return;

                // Capture everything we know about the template for recovery.
                string dump = raw != null
                    ? global::Lordalin.Services.TemplateAudit.DumpAllSettings(raw)
                    : $"(full settings unavailable) DisplayName={t.DisplayName}; CN={t.ShortName}; OID={t.OID}; PublishedOn={t.PublishedOn}";
                // The dump goes to the audit log and the application log before the LDAP call, so
                // the settings are recorded even if the delete then fails.
                global::Lordalin.Services.AuditService.Log("Delete AD Template", t.ShortName,
                    $"Approver={approver}; {dump}", true);
                global::Lordalin.Services.AppLogger.Info(
                    $"Deleting certificate template {t.ShortName} (approver {approver}). " +
                    $"Recorded settings for recovery:\n{dump}");

                try
                {
                    // Same trimming as PublishedOnCas: "caA, caB" becomes [caA, caB], and an
                    // unpublished template passes an empty array.
                    var cas = (t.PublishedOn ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    // The CA list goes along with the short name; the confirmation text tells the
                    // user the template is unpublished from each CA before the object is removed.
                    LdapService.DeleteCertificateTemplate(t.ShortName, cas);
                    System.Windows.Forms.MessageBox.Show(eus,
                        $"Template '{t.DisplayName}' deleted from AD.",
                        "Delete Certificate Template",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    // Refresh existing Templates-tab grid
                    ReloadTemplates();
                }
                catch (System.Exception dex)
                {
                    // Access denied is detected three ways: the exception type, the message text
                    // or the HRESULT value; any one of them switches the dialog to the privileges
                    // message.
                    bool accessDenied = dex is System.UnauthorizedAccessException
                        || dex.Message.Contains("Access is denied", System.StringComparison.OrdinalIgnoreCase)
                        || dex.HResult == unchecked((int)0x80070005);
                    // The failure is audited with false and the exception type, and the grid is
                    // not reloaded, so the template stays listed.
                    global::Lordalin.Services.AuditService.Log("Delete AD Template", t.ShortName,
                        $"Approver={approver}; FAILED: {dex.GetType().Name}: {dex.Message}", false);
                    System.Windows.Forms.MessageBox.Show(eus,
                        accessDenied
                            ? "Insufficient privileges to delete this template in AD.\n\n" +
                              "Run Lordalin as an account with delete rights, or ask a PKI admin.\n\n" + dex.Message
                            : "Template delete failed:\n\n" + dex.Message,
                        "Delete Certificate Template — Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
            }

            // ── Recreate Default Templates ────────────────────────────────────────
            // Deletes every built-in default template, then runs
            //   certutil -InstallDefaultTemplates
            // which re-adds the factory set with its original ACLs. Fixes drifted
            // default permissions AND restores any default that was deliberately
            // removed for hardening.
            // Destructive and forest-wide, so gated by its own confirm + TOTP.
            // Custom templates are never touched (only t.IsCustomTemplate == false).
            internal void RecreateDefaultTemplates()
            {
                // Expired, unactivated trial and trial-key licences all stop here, before any prompt
                // or change.
                var li = eus._licenseStatus; if (li == AppSettings.LicenseStatus.Expired || li == AppSettings.LicenseStatus.Trial || li == AppSettings.LicenseStatus.TrialActivated) { System.Windows.Forms.MessageBox.Show(eus, "Recreating default templates requires a full license.", "Not available", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return; }

                // Defaults are the non-custom templates in the cache, i.e. whatever the last
                // ReloadTemplates fetched, including ones hidden by the grid filters.
                var defaults = eus._allTemplates.Where(t => !t.IsCustomTemplate).ToList();
                // Published defaults are only named in the warning; the delete loop treats every
                // default the same way.
                var published = defaults.Where(t => !string.IsNullOrWhiteSpace(t.PublishedOn)).Select(t => t.ShortName).ToList();
                // With no defaults nothing runs, certutil included.
                if (defaults.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show(eus,
                        "No built-in default templates are present to recreate.",
                        "Recreate Default Templates",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                // With 30 defaults of which 2 are published, the warning states 30 and lists the
                // two published short names.
                var warn = $"This DELETES all {defaults.Count} built-in default certificate template(s) from Active Directory " +
                           "and reinstalls the factory set with:\n\n    certutil -InstallDefaultTemplates\n\n" +
                           "This is forest-wide and cannot be undone. It will:\n" +
                           "  •  reset any drifted default-template permissions back to Microsoft defaults, and\n" +
                           "  •  RE-ADD default templates that may have been deliberately removed for hardening.\n\n" +
                           (published.Count > 0
                               ? $"⚠  {published.Count} default(s) are PUBLISHED on CAs and will be unpublished + deleted first:\n     {string.Join(", ", published)}\n\n"
                               : "") +
                           "Continue?";
                if (System.Windows.Forms.MessageBox.Show(eus, warn, "Recreate Default Templates",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) return;

                // Uses the DeleteCertificateTemplate category, the same one single deletes use.
                var approver = eus.VerifyTotp("Recreate default templates", "DeleteCertificateTemplate");
                if (approver == null) return;

                // The same action and target text tag both audit entries, so the start record and
                // the outcome record pair up.
                const string auditCh = "Recreate Default Templates";
                const string auditLch = "(all defaults)";
                // Logs the short name of every default to be deleted before anything changes.
                global::Lordalin.Services.AuditService.Log(auditCh, auditLch,
                    $"Approver={approver}; Deleting {defaults.Count} default(s) [{string.Join(", ", defaults.Select(t => t.ShortName))}] then certutil -InstallDefaultTemplates", true);

                // Collects each failed delete and a certutil launch failure; one failed delete
                // stops neither the loop nor the reinstall.
                var errs = new System.Collections.Generic.List<string>();
                foreach (var t in defaults)
                {
                    try
                    {
                        var cas = (t.PublishedOn ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                        LdapService.DeleteCertificateTemplate(t.ShortName, cas);
                    }
                    catch (System.Exception dEx) { errs.Add($"{t.ShortName}: {dEx.Message}"); AppLogger.Error($"RecreateDefaults: delete {t.ShortName} failed: {dEx.Message}"); }
                }

                // certutil -InstallDefaultTemplates — restores factory templates + their default ACLs.
                int Ec = -1; string outp = "";
                // If certutil cannot be started, Ec stays -1, which the checks below treat as
                // failure just like a non-zero exit.
                try { var (Code, lines) = ProcessHelper.RunCertutil("-InstallDefaultTemplates"); Ec = Code; outp = string.Join("\n", lines); }
                catch (System.Exception iEx) { errs.Add($"InstallDefaultTemplates: {iEx.Message}"); }
                // The exit code and the whole output are logged in every case.
                AppLogger.Info($"RecreateDefaults: certutil -InstallDefaultTemplates → exit {Ec}\n{outp}");

                // The outcome is marked successful only when certutil exited 0 and no delete
                // failed.
                global::Lordalin.Services.AuditService.Log(auditCh, auditLch,
                    $"Approver={approver}; certutil exit {Ec}; delete-errors={errs.Count}", Ec == 0 && errs.Count == 0);

                // Reloads even after partial failure, so the grid shows what LDAP now returns.
                ReloadTemplates(); // refresh grid

                // Either kind of failure shows the warning, listing each error and adding
                // certutil's output when there is any.
                if (errs.Count > 0 || Ec != 0)
                    System.Windows.Forms.MessageBox.Show(eus,
                        $"Completed with issues (certutil exit {Ec}).\n\n" + string.Join("\n", errs) +
                        (outp.Length > 0 ? "\n\n" + outp : ""),
                        "Recreate Default Templates",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                else
                    System.Windows.Forms.MessageBox.Show(eus,
                        "Default templates deleted and reinstalled from scratch.",
                        "Recreate Default Templates",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
            }

            // Position the button at the right edge whenever the panel resizes
            internal void PositionRecreateButton()
            {
                // Keeps the button 20px from the panel's right edge and 8px from the top; a 600px
                // panel with a 180px button puts it at x=400.
                btnRecreate.Location = new System.Drawing.Point(pnlActions.Width - btnRecreate.Width - 20, 8);
            }

            /// <summary>
            /// Keeps the button right-aligned as the panel's width changes.
            /// </summary>
            internal void PnlActions_Resize(object? a, System.EventArgs b) => PositionRecreateButton();

            internal void BtnRecreate_Click(object? a, System.EventArgs b) => RecreateDefaultTemplates();

            // ── Operations tab ─────────────────────────────────────────────────
            // Open is enabled iff the grid's current row maps to a template.
            internal void UpdateOpenButton() => btnOpsOpen.Enabled = GetSelectedTemplate(GetGrid()) != null;

            /// <summary>
            /// Runs on every selection change, so Open turns off as soon as the current row no
            /// longer maps to a cached template.
            /// </summary>
            internal void Grid_SelectionChanged(object? a, System.EventArgs b) => UpdateOpenButton();

            internal void BtnOpsOpen_Click(object? a, System.EventArgs b)
            {
                // Resolves the row again at click time instead of relying on the button state.
                var t = GetSelectedTemplate(GetGrid());
                if (t != null) EditTemplate(t);
            }

            internal void WireOpenColumnClick(System.Windows.Forms.DataGridView g)
            {
                // Only clicks in the Open column act; the header row (index -1) and every other
                // column are ignored.
                g.CellContentClick += (s, e) =>
                {
                    if (e.RowIndex < 0) return;
                    if (g.Columns[e.ColumnIndex].Name != "Open") return;
                    var cn = g.Rows[e.RowIndex].Cells["Cn"].Value?.ToString() ?? "";
                    if (string.IsNullOrEmpty(cn)) return;
                    // Same case-insensitive ShortName lookup as GetSelectedTemplate, but on the
                    // clicked row rather than the current row.
                    var t = eus._allTemplates.FirstOrDefault(x => string.Equals(x.ShortName, cn, System.StringComparison.OrdinalIgnoreCase));
                    if (t != null) EditTemplate(t);
                };
            }

            internal void AttachTemplateContextMenu(System.Windows.Forms.DataGridView g)
            {
                // Right-click context menu (Edit / Copy OID / Unpublish / Delete).
                // Per-grid instance: CurrentRow/CurrentCell are grid-local, so
                // each grid needs its own menu.
                var menu = new System.Windows.Forms.ContextMenuStrip();
                var miEdit = new System.Windows.Forms.ToolStripMenuItem("✏  Edit template…");
                var miCopyOid = new System.Windows.Forms.ToolStripMenuItem("⧉  Copy OID");
                var miUnpublish = new System.Windows.Forms.ToolStripMenuItem("⊘  Unpublish from CA…")
                    { ForeColor = System.Drawing.Color.FromArgb(150, 80, 10) };
                var miDelete = new System.Windows.Forms.ToolStripMenuItem("🗑  Delete template…")
                    { ForeColor = System.Drawing.Color.FromArgb(160, 30, 30) };
                menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { miEdit, miCopyOid, miUnpublish, miDelete });

                // Resolves the template from the current row at the moment it runs; the mouse
                // handlers below move the current cell first, so menu actions hit the
                // right-clicked row.
                System.Func<CertificateTemplate?> clicked = () =>
                {
                    if (g.CurrentRow == null) return null;
                    var cn = g.CurrentRow.Cells["Cn"].Value?.ToString();
                    if (string.IsNullOrEmpty(cn)) return null;
                    return eus._allTemplates.FirstOrDefault(t => string.Equals(t.ShortName, cn, System.StringComparison.OrdinalIgnoreCase));
                };

                // Select the row under the right mouse button.
                g.CellMouseDown += (s, e) =>
                {
                    // A right click on a cell selects that row and makes it current; Math.Max
                    // turns a column index of -1, the row header, into column 0.
                    if (e.Button != System.Windows.Forms.MouseButtons.Right || e.RowIndex < 0) return;
                    g.ClearSelection();
                    g.Rows[e.RowIndex].Selected = true;
                    g.CurrentCell = g.Rows[e.RowIndex].Cells[System.Math.Max(0, e.ColumnIndex)];
                };

                // Selects the hit row again, sets which items show, then opens the menu at the
                // pointer; a right click on no row opens no menu.
                g.MouseDown += (s, e) =>
                {
                    if (e.Button != System.Windows.Forms.MouseButtons.Right) return;
                    var hit = g.HitTest(e.X, e.Y);
                    if (hit.RowIndex < 0) return;
                    g.ClearSelection();
                    g.Rows[hit.RowIndex].Selected = true;
                    g.CurrentCell = g.Rows[hit.RowIndex].Cells[System.Math.Max(0, hit.ColumnIndex)];
                    var cand = clicked();
                    // Unpublish only shows for templates published on at least one CA and Copy OID
                    // only when an OID exists; Edit and Delete always show.
                    miUnpublish.Visible = cand != null && !string.IsNullOrWhiteSpace(cand.PublishedOn);
                    miCopyOid.Visible = cand != null && !string.IsNullOrWhiteSpace(cand.OID);
                    menu.Show(g, e.Location);
                };

                miEdit.Click += (s, e) =>
                {
                    var t = clicked(); if (t == null) return;
                    EditTemplate(t);
                };

                miCopyOid.Click += (s, e) =>
                {
                    var t = clicked(); if (t == null || string.IsNullOrWhiteSpace(t.OID)) return;
                    // Clipboard failures are swallowed, so the menu click never throws.
                    try { eus.TryCopyToClipboard(t.OID, false); } catch { /* best effort */ }
                };

                miUnpublish.Click += (s, e) =>
                {
                    var t = clicked(); if (t == null) return;
                    // The confirmation names the cleaned CA list, and No is the default.
                    if (System.Windows.Forms.MessageBox.Show(eus,
                        $"Unpublish template '{t.DisplayName}' from {(global::Lordalin.MainForm.PublishedOnCas(t.PublishedOn))}?\n\nUsers will no longer be able to enroll until it is republished.",
                        "Unpublish Template", System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Warning,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) return;
                    // Unpublishing uses its own approval category from TotpReportCategories.
                    var approver = eus.VerifyTotp($"Unpublish template {t.ShortName}", TotpReportCategories.UnpublishCertificateTemplate);
                    if (approver == null) return;
                    // Each CA is tried on its own: a failure is audited and shown, then the loop
                    // goes on to the next CA.
                    foreach (var caFqdn in (t.PublishedOn ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray())
                    {
                        try
                        {
                            LdapService.UnpublishTemplateFromCA(caFqdn, t.ShortName);
                            // The audit target is CA\ShortName, so each CA gets its own entry.
                            global::Lordalin.Services.AuditService.Log("Template Manager", $"{caFqdn}\\{t.ShortName}", $"Approver={approver}", true);
                        }
                        catch (System.Exception uex)
                        {
                            global::Lordalin.Services.AuditService.Log("Template Manager", $"{caFqdn}\\{t.ShortName}", $"Approver={approver}", false);
                            System.Windows.Forms.MessageBox.Show(eus,
                                $"Failed to unpublish from {caFqdn}:\n\n" + uex.Message, "Template — Error",
                                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        }
                    }
                    // Reloads once all CAs have been tried, whatever their outcome.
                    ReloadTemplates(); // refresh the grid
                };

                miDelete.Click += (s, e) =>
                {
                    var t = clicked(); if (t == null) return;
                    DeleteTemplate(t);
                };
            }

            /// <summary>
            /// Refresh re-queries LDAP rather than refiltering the cache.
            /// </summary>
            internal void BtnRefresh_Click(object? a, System.EventArgs b) => ReloadTemplates();

            /// <summary>
            /// Toggling the filter re-queries LDAP as well, through ReloadTemplates.
            /// </summary>
            internal void ChkPublishedOnly_CheckedChanged(object? a, System.EventArgs b) => ReloadTemplates();

            internal void BtnCreate_Click(object? a, System.EventArgs b)
            {
                // The wizard is opened with a null argument and the grid reloads only when it
                // reports a created template.
                using var dlg = new CreateTemplateWizard(null);
                dlg.ShowDialog(eus);
                if (dlg.TemplateCreated) ReloadTemplates();
            }
        }
    }
}
