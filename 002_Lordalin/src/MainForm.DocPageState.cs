/*
 * Builds and drives the documentation page's navigation: collapsible nav sections of document
 * buttons, flyout panels that list CAs, servers, custom templates or maintenance tasks, and the
 * repository and export toolbar. A flyout click records the chosen target on the owning form,
 * highlights its button, puts the form's current link into the repository box, refreshes the
 * toolbar and then calls ShowDocPage. ShowDocPage either shows a prompt when the target is missing
 * or passes the key to the form's LoadDocContent. The current document key, its link and the
 * per-kind targets live on the owner form, and the highlighted buttons live in this scope's active
 * fields. The repository handlers save or clear a per-document link through AppSettings and
 * re-render the current document, and the save and clear handlers also write an AuditService
 * entry. The form-level viewer properties forward to whichever scope ShowDocPage last set as
 * _docTab.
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

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shared state and handlers of the documentation page: nav sections, the
        /// OCSP / CDP / template / maintenance flyouts and the repository controls.
        /// </summary>
        private sealed partial class DocumentationTabScope
        {
            // ---------------------------------------------------------
            #region Flyout buttons
            // ---------------------------------------------------------

            /// <summary>Creates a flat flyout button carrying <paramref name="tag"/>.</summary>
            private static Button NewFlyoutButton(string label, string tag)
            {
                // Tag holds the entry key that HighlightFlyoutButton later compares. The width of
                // 170 is only a starting value, since OnNavFlowResize can widen it to fit the nav.
                var b = new Button
                {
                    Text = label,
                    Width = 170,
                    Height = 28,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 8.5f),
                    BackColor = Color.Transparent,
                    ForeColor = Color.FromArgb(30, 60, 120),
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0, 1, 0, 1),
                    Tag = tag
                };
                // With no border drawn, the hover and pressed colours below are the only feedback
                // a flat button gives.
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(185, 202, 235);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(160, 185, 225);
                return b;
            }

            /// <summary>
            /// Highlights the button in <paramref name="flow"/> whose tag matches and resets
            /// the others. Returns the highlighted button, or null if none matched.
            /// </summary>
            private static Button? HighlightFlyoutButton(FlowLayoutPanel flow, string tag)
            {
                // Stays null when no button's tag equals the requested one, so callers end up with
                // no active button.
                Button? active = null;
                // OfType skips non-button children, such as the "(no custom templates)" label in
                // the template flyout.
                foreach (var b in flow.Controls.OfType<Button>())
                {
                    // A non-string Tag becomes null here and never matches a non-null tag. If
                    // several buttons share a tag, all are highlighted and the last one is
                    // returned.
                    if (b.Tag as string == tag)
                    {
                        b.BackColor = Color.FromArgb(44, 100, 170);
                        b.ForeColor = Color.White;
                        b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                        active = b;
                    }
                    else
                    {
                        // These values restore the defaults set by NewFlyoutButton, so a button
                        // that is no longer selected looks freshly created.
                        b.BackColor = Color.Transparent;
                        b.ForeColor = Color.FromArgb(30, 60, 120);
                        b.Font = new Font("Segoe UI", 8.5f);
                    }
                }
                return active;
            }

            /// <summary>
            /// Order matters: the target is stored on the owner and the button highlighted first,
            /// and ShowDocPage runs last so the page loads for the new server.
            /// </summary>
            internal void SelectOcspServer(string srvName, string label)
            {
                // Cleared first, then replaced by the highlight result, which is null if no button
                // carries srvName.
                activeOcspBtn = null;
                owner._currentDocOcspServer = srvName;
                activeOcspBtn = HighlightFlyoutButton(ocspBtnFlow, srvName);
                lblDocTitle.Text = label;
                // Copies the form's current _currentDocRepoUrl into the box. This method does not
                // change that link itself.
                RefreshRepoLink();
                RefreshRepoState();
                ShowDocPage("ocsp_deploy", false);
            }

            /// <summary>
            /// Rebuilds the OCSP flyout from scratch. Clearing it first keeps repeated calls from
            /// piling up duplicate buttons. With no servers, the flyout is left with no buttons.
            /// </summary>
            internal void PopulateOcspFlyout()
            {
                ocspBtnFlow.Controls.Clear();
                activeOcspBtn = null;
                // An empty prefix with the "OCSP" role is passed straight through to the form's
                // GetDeploymentDocServers.
                foreach (string name in ListGuideServers("", "OCSP"))
                {
                    AddOcspButton("  🔍  " + name, name);
                }
                // Runs after every button has been added, so the flyout's size takes all of them
                // into account.
                SizeFlyoutToContent(pnlOcspFlyout, ocspBtnFlow);
            }

            /// <summary>
            /// A separate handler object per button keeps its own tag, so each click opens the
            /// guide for its own server. An empty tag gives the generic "OCSP Deployment Guide"
            /// title.
            /// </summary>
            internal void AddOcspButton(string label, string tag)
            {
                var handler = new OcspButtonHandler { docTab = this, capturedTag = tag };
                var b = NewFlyoutButton(label, tag);
                b.Click += handler.OcspButton_Click;
                ocspBtnFlow.Controls.Add(b);
            }

            /// <summary>
            /// Same sequence as SelectOcspServer, but it records the CDP server and opens the
            /// "cdp_deploy" page.
            /// </summary>
            internal void SelectCdpServer(string srvName, string label)
            {
                activeCdpBtn = null;
                owner._currentDocCdpServer = srvName;
                activeCdpBtn = HighlightFlyoutButton(cdpBtnFlow, srvName);
                lblDocTitle.Text = label;
                RefreshRepoLink();
                RefreshRepoState();
                ShowDocPage("cdp_deploy", false);
            }

            /// <summary>
            /// Rebuilds the CDP flyout the same way the OCSP one is rebuilt, using the "CDP" role
            /// and an empty prefix.
            /// </summary>
            internal void PopulateCdpFlyout()
            {
                cdpBtnFlow.Controls.Clear();
                activeCdpBtn = null;
                foreach (string name in ListGuideServers("", "CDP"))
                {
                    AddCdpButton("  🔗  " + name, name);
                }
                SizeFlyoutToContent(pnlCdpFlyout, cdpBtnFlow);
            }

            internal void AddCdpButton(string label, string tag)
            {
                var handler = new CdpButtonHandler { docTab = this, capturedTag = tag };
                var b = NewFlyoutButton(label, tag);
                b.Click += handler.CdpButton_Click;
                cdpBtnFlow.Controls.Add(b);
            }

            /// <summary>
            /// Records the template name on the owner, highlights its button, refreshes the
            /// repository box and toolbar, and opens "template_deploy".
            /// </summary>
            internal void SelectTemplate(string tmplName, string label)
            {
                activeTmplBtn = null;
                owner._currentDocTmplName = tmplName;
                activeTmplBtn = HighlightFlyoutButton(tmplBtnFlow, tmplName);
                lblDocTitle.Text = label;
                RefreshRepoLink();
                RefreshRepoState();
                ShowDocPage("template_deploy", false);
            }

            /// <summary>
            /// Lists only custom templates, sorted by display name. The display name serves as both
            /// the label suffix and the tag, so two templates sharing a display name get buttons
            /// that are highlighted together.
            /// </summary>
            internal void PopulateTmplFlyout()
            {
                tmplBtnFlow.Controls.Clear();
                activeTmplBtn = null;
                List<CertificateTemplate> custom = owner._allTemplates
                    .Where(t => t.IsCustomTemplate)
                    .OrderBy(t => t.DisplayName)
                    .ToList();
                // With no custom templates, a plain italic label is added instead of a button.
                // HighlightFlyoutButton and OnNavFlowResize both ignore it because it is not a
                // Button.
                if (custom.Count == 0)
                {
                    tmplBtnFlow.Controls.Add(new Label
                    {
                        Text = "  (no custom templates)",
                        Width = 170,
                        Height = 26,
                        Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                        ForeColor = Color.FromArgb(100, 100, 130),
                        TextAlign = ContentAlignment.MiddleLeft
                    });
                }
                else
                {
                    foreach (var tmpl in custom)
                    {
                        AddTmplButton("  📄  " + tmpl.DisplayName, tmpl.DisplayName);
                    }
                }
                SizeFlyoutToContent(pnlTmplFlyout, tmplBtnFlow);
            }

            internal void AddTmplButton(string label, string tag)
            {
                var handler = new TmplButtonHandler { docTab = this, capturedTag = tag };
                var b = NewFlyoutButton(label, tag);
                b.Click += handler.TmplButton_Click;
                tmplBtnFlow.Controls.Add(b);
            }

            /// <summary>
            /// Same sequence as the other Select methods, but it opens "pki_maintenance" for the
            /// chosen task.
            /// </summary>
            internal void SelectMaintTask(string taskName, string label)
            {
                activeMaintBtn = null;
                owner._currentDocMaintTask = taskName;
                activeMaintBtn = HighlightFlyoutButton(maintBtnFlow, taskName);
                lblDocTitle.Text = label;
                RefreshRepoLink();
                RefreshRepoState();
                ShowDocPage("pki_maintenance", false);
            }

            /// <summary>
            /// The task list is fixed at four entries, and each entry's tag is separate from its
            /// display text. For example, the tag "Other Tasks" is shown as "Periodic / Other
            /// Tasks".
            /// </summary>
            internal void PopulateMaintFlyout()
            {
                maintBtnFlow.Controls.Clear();
                activeMaintBtn = null;
                var tasks = new (string Tag, string Display)[]
                {
                    ("Daily Tasks",   "  📋  Daily Tasks"),
                    ("Weekly Tasks",  "  📅  Weekly Tasks"),
                    ("Monthly Tasks", "  🗓  Monthly Tasks"),
                    ("Other Tasks",   "  🔄  Periodic / Other Tasks"),
                };
                foreach (var (tag, display) in tasks)
                {
                    // capturedLabel is set to the tag, not the display text, so the last entry's
                    // title reads "Maintenance — Other Tasks".
                    var handler = new MaintButtonHandler { docTab = this, capturedTag = tag, capturedLabel = tag };
                    var b = NewFlyoutButton(display, handler.capturedTag);
                    b.Click += handler.MaintButton_Click;
                    maintBtnFlow.Controls.Add(b);
                }
                SizeFlyoutToContent(pnlMaintFlyout, maintBtnFlow);
            }

            #endregion

            // ---------------------------------------------------------
            #region Navigation
            // ---------------------------------------------------------

            /// <summary>
            /// Adds a collapsible section (header button + body) to the nav and returns
            /// the body flow panel that receives the section's buttons.
            /// </summary>
            internal FlowLayoutPanel AddNavSection(string sectionTitle, bool expanded = true)
            {
                // With AutoSize and GrowAndShrink, the body grows and shrinks to fit the buttons
                // added to it later.
                var body = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = new Padding(0),
                    Padding = new Padding(0, 0, 0, 2)
                };
                // The pane's Visible flag is the section's collapsed state. A hidden pane takes no
                // room in navFlow, so everything below it moves up.
                var sectionPane = new Panel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = new Padding(0),
                    Visible = expanded
                };
                sectionPane.Controls.Add(body);
                // Docking after the add makes the body fill its pane, so the pane's auto-size
                // follows the body.
                body.Dock = DockStyle.Fill;

                string arrow = expanded ? "▼" : "▶";
                // The shown text uses the translated title. The Tag keeps the untranslated title
                // after '|', using the same "nav:…|title" form as the document buttons.
                var hdr = new Button
                {
                    Text = "  " + arrow + "  " + Lang.T(sectionTitle),
                    Tag = "nav:  " + arrow + "  |" + sectionTitle,
                    Height = 26,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                    BackColor = Color.FromArgb(185, 205, 238),
                    ForeColor = Color.FromArgb(20, 50, 110),
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0, 6, 0, 0)
                };
                hdr.FlatAppearance.BorderSize = 0;
                hdr.FlatAppearance.MouseOverBackColor = Color.FromArgb(170, 195, 230);

                // Local copy captured by the click lambda below, so each header toggles and
                // relabels using its own title.
                string capturedSectionTitle = sectionTitle;
                // The glyph is worked out from the new visibility, so the arrow in Text and Tag
                // always matches whether the section is open.
                hdr.Click += (_, _) =>
                {
                    sectionPane.Visible = !sectionPane.Visible;
                    string glyph = sectionPane.Visible ? "▼" : "▶";
                    hdr.Text = "  " + glyph + "  " + Lang.T(capturedSectionTitle);
                    hdr.Tag = "nav:  " + glyph + "  |" + capturedSectionTitle;
                };

                // Registering the pane lets OnNavFirstShow tell section panes apart from flyout
                // panels, and section headers apart from document buttons.
                allSectionPanels.Add(sectionPane);
                // The header is added directly before its pane. OnNavFirstShow relies on this
                // order to spot headers.
                navFlow.Controls.Add(hdr);
                navFlow.Controls.Add(sectionPane);
                return body;
            }

            /// <summary>
            /// Adds a document nav button to <paramref name="target"/>, optionally followed
            /// by one or more flyout panels.
            /// </summary>
            internal void AddDocNavButton(FlowLayoutPanel target, string key, string icon, string title,
                bool deprecated = false,
                bool insertCaFlyoutAfter = false,
                bool insertCewsFlyoutAfter = false,
                bool insertCepsFlyoutAfter = false,
                bool insertNdesFlyoutAfter = false,
                bool insertOcspFlyoutAfter = false,
                bool insertCdpFlyoutAfter = false,
                bool insertTmplFlyoutAfter = false,
                bool insertMaintFlyoutAfter = false)
            {
                // The handler keeps the key and title for this button's click, which is routed to
                // OnDocButtonClick.
                var handler = new DocButtonHandler { docTab = this, capturedKey = key, capturedTitle = title };
                // Deprecated entries get brown text instead of the usual blue. The Tag keeps the
                // untranslated title after '|'.
                handler.btn = new Button
                {
                    Text = icon + "  " + Lang.T(title),
                    Width = 190,
                    Height = 34,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 9f),
                    BackColor = Color.Transparent,
                    ForeColor = deprecated ? Color.FromArgb(140, 60, 10) : Color.FromArgb(30, 60, 120),
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0, 1, 0, 1),
                    Tag = "nav:" + icon + "|" + title
                };
                handler.btn.FlatAppearance.BorderSize = 0;
                handler.btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(195, 210, 240);
                handler.btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(165, 190, 230);
                handler.btn.Click += handler.OnDocButtonClick;
                target.Controls.Add(handler.btn);

                // The chosen flyouts are added right after the button in a fixed order (CA, CEWS,
                // CEPS, NDES, OCSP, CDP, template, maintenance). In WinForms a control has one
                // parent, so adding a flyout here moves it out of any earlier target.
                if (insertCaFlyoutAfter) target.Controls.Add(pnlCaFlyout);
                if (insertCewsFlyoutAfter) target.Controls.Add(pnlCewsFlyout);
                if (insertCepsFlyoutAfter) target.Controls.Add(pnlCepsFlyout);
                if (insertNdesFlyoutAfter) target.Controls.Add(pnlNdesFlyout);
                if (insertOcspFlyoutAfter) target.Controls.Add(pnlOcspFlyout);
                if (insertCdpFlyoutAfter) target.Controls.Add(pnlCdpFlyout);
                if (insertTmplFlyoutAfter) target.Controls.Add(pnlTmplFlyout);
                if (insertMaintFlyoutAfter) target.Controls.Add(pnlMaintFlyout);
            }

            /// <summary>Stretches nav buttons, sections and flyouts to the nav's client width.</summary>
            internal void OnNavFlowResize(object? sender, EventArgs e)
            {
                // Example: a client width of 250 gives width 246. Top-level controls become 246
                // wide and section buttons 244. A client width of 90 falls under the floor, so
                // everything becomes 100.
                int width = navFlow.ClientSize.Width - 4;
                foreach (Control ctl in navFlow.Controls)
                {
                    // Applies to every top-level control, headers and section panes alike, before
                    // descending into panels.
                    ctl.Width = Math.Max(100, width);
                    if (ctl is not Panel pane) continue;

                    foreach (Control child in pane.Controls)
                    {
                        // Only FlowLayoutPanel children are resized. In a section pane that is the
                        // body returned by AddNavSection.
                        if (child is not FlowLayoutPanel section) continue;

                        section.Width = Math.Max(100, width);
                        foreach (Control item in section.Controls)
                        {
                            if (item is Button)
                            {
                                // Document buttons in a section are kept 2 px narrower than the
                                // section.
                                item.Width = Math.Max(100, width - 2);
                            }
                            else if (item is Panel flyout)
                            {
                                // Flyouts only ever widen. For example, a flyout already 260 wide
                                // stays 260 when width is 246, which keeps any wider size set by
                                // SizeFlyoutToContent.
                                int flyoutWidth = Math.Max(flyout.Width, width);
                                flyout.Width = flyoutWidth;
                                foreach (Control inner in flyout.Controls)
                                {
                                    if (inner is not FlowLayoutPanel innerFlow) continue;

                                    innerFlow.Width = Math.Max(innerFlow.Width, flyoutWidth);
                                    // Example: an inner flow 246 wide with 4 px padding on each
                                    // side gives 246 - 4 - 4 - 2 = 236. Buttons narrower than that
                                    // grow to 236, and wider ones keep their width.
                                    int buttonWidth = innerFlow.Width - innerFlow.Padding.Left - innerFlow.Padding.Right - 2;
                                    foreach (Control btn in innerFlow.Controls)
                                    {
                                        if (btn is Button)
                                            btn.Width = Math.Max(btn.Width, buttonWidth);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>Clicks the first nav button when nothing is selected yet.</summary>
            internal void OnNavFirstShow(object? sender, EventArgs e)
            {
                // The click is fired only when nothing is active, on the first document button,
                // skipping section headers and looking inside expanded sections.
                if (activeBtn != null) return;
                // Walks navFlow in display order, so whichever qualifying button comes first wins.
                for (int i = 0; i < navFlow.Controls.Count; i++)
                {
                    Control ctl = navFlow.Controls[i];
                    if (ctl is Button b)
                    {
                        // A button counts as a section header when the next control is a
                        // registered section pane. Document buttons placed straight in navFlow are
                        // clicked directly.
                        bool isHeader = i + 1 < navFlow.Controls.Count
                            && navFlow.Controls[i + 1] is Panel next && allSectionPanels.Contains(next);
                        if (isHeader) continue;
                        b.PerformClick();
                        return;
                    }
                    // Collapsed sections are skipped because their pane is not visible.
                    if (ctl is Panel pane && pane.Visible && allSectionPanels.Contains(pane))
                    {
                        // Only Button children of the body are considered. Flyout panels placed in
                        // the body are Panels, so their entries are never chosen here.
                        Button? first = pane.Controls.OfType<FlowLayoutPanel>()
                            .SelectMany(f => f.Controls.OfType<Button>())
                            .FirstOrDefault();
                        if (first != null)
                        {
                            first.PerformClick();
                            return;
                        }
                    }
                }
            }

            #endregion

            // ---------------------------------------------------------
            #region Repository & export
            // ---------------------------------------------------------

            /// <summary>Saves the repository field if it changed, then reloads the current document.</summary>
            internal void ApplyRepoUrl()
            {
                // With no document shown there is no key to store a link under, so nothing
                // happens.
                if (string.IsNullOrEmpty(owner._currentDocKey)) return;

                string url = txtRepo.Text.Trim();
                // A missing saved link becomes "", so an empty box compares equal to "no link" and
                // nothing is written.
                string saved = LoadSavedRepoUrl(owner._currentDocKey) ?? "";
                // The comparison ignores case, so a change only in letter case is not saved, yet
                // the form still takes the typed text. For example, saved "C:\Docs\a.docx" and
                // typed "c:\docs\A.docx" causes no save.
                if (!string.Equals(url, saved, StringComparison.OrdinalIgnoreCase))
                {
                    AppSettings.SaveDocRepoUrl(owner._currentDocKey, url);
                }
                owner._currentDocRepoUrl = url;
                RefreshRepoLink();
                RefreshRepoState();
                // Reloads the current document without forcing a refresh, so it can pick up the
                // new link.
                ShowDocPage(owner._currentDocKey, false);
            }

            internal void OnApplyRepoClick(object? sender, EventArgs e)
            {
                ApplyRepoUrl();
            }

            internal void OnRepoKeyDown(object? sender, KeyEventArgs e)
            {
                // Enter applies the link the same way the Apply button does. SuppressKeyPress
                // stops the key from reaching the text box.
                if (e.KeyCode == Keys.Enter)
                {
                    ApplyRepoUrl();
                    e.SuppressKeyPress = true;
                }
            }

            /// <summary>
            /// Unlike ApplyRepoUrl, this always writes the link, even when it is unchanged. Any
            /// exception is caught, so the page still refreshes and the outcome is recorded in the
            /// audit log.
            /// </summary>
            internal void OnSaveRepoClick(object? sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(owner._currentDocKey)) return;

                string url = txtRepo.Text.Trim();
                bool ok = false;
                string error = "";
                try
                {
                    AppSettings.SaveDocRepoUrl(owner._currentDocKey, url);
                    ok = true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                // The form keeps the typed link for this session whether or not the save
                // succeeded.
                owner._currentDocRepoUrl = url;
                RefreshRepoLink();
                RefreshRepoState();
                ShowDocPage(owner._currentDocKey, false);
                AuditService.Log("SaveDocRepoUrl", "DocKey=" + owner._currentDocKey,
                    ok ? "Url=" + url : "Url=" + url + "; Failed=" + error, ok);
            }

            /// <summary>
            /// Stores an empty link for the document, then empties the box and the form's link
            /// before reloading the page.
            /// </summary>
            internal void OnClearRepoClick(object? sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(owner._currentDocKey)) return;

                bool ok = false;
                string error = "";
                try
                {
                    AppSettings.SaveDocRepoUrl(owner._currentDocKey, "");
                    ok = true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                // The box and the in-memory link are cleared even when the save threw, and the
                // failure is recorded only in the audit entry.
                txtRepo.Text = "";
                owner._currentDocRepoUrl = "";
                RefreshRepoLink();
                RefreshRepoState();
                ShowDocPage(owner._currentDocKey, false);
                AuditService.Log("ClearDocRepoUrl", "DocKey=" + owner._currentDocKey,
                    ok ? "Cleared" : "Failed=" + error, ok);
            }

            /// <summary>
            /// The only handler here that passes forceRefresh true to ShowDocPage.
            /// </summary>
            internal void OnRefreshClick(object? sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(owner._currentDocKey)) return;
                ShowDocPage(owner._currentDocKey, true);
            }

            internal void OnExportWordClick(object? sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(owner._currentDocKey)) return;

                // When the link is empty or whitespace, a .docx is generated. When a link exists,
                // DocExportWord is used instead.
                if (string.IsNullOrEmpty(owner._currentDocRepoUrl.Trim()))
                {
                    owner.DocGenerateDocx(owner._currentDocKey);
                    return;
                }
                owner.DocExportWord(owner._currentDocKey);
            }

            /// <summary>
            /// Exports only when a document key is set, otherwise it does nothing.
            /// </summary>
            internal void OnExportPdfClick(object? sender, EventArgs e)
            {
                if (!string.IsNullOrEmpty(owner._currentDocKey))
                {
                    owner.DocExportPdf(owner._currentDocKey);
                }
            }

            /// <summary>Validates the .docx named in the repository field against RFC 3647.</summary>
            internal void OnValidateRfcClick(object? sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(owner._currentDocKey)) return;

                // The repository box is read as a local path here. The file must exist and end in
                // ".docx", in any letter case.
                string path = txtRepo.Text.Trim();
                if (!File.Exists(path) || !path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    AppDialog.Show(owner,
                        "Enter the local file path to a .docx document in the Repository field to validate it against RFC 3647.",
                        "Validate RFC 3647",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                        owner._userSettings.DarkMode);
                    return;
                }

                // The second argument is true only for the "cps_statement" document.
                string result = DocValidateRfc3647(path, owner._currentDocKey == "cps_statement");
                // The dialog shows an information icon when the result text starts with "✅", and a
                // warning icon otherwise.
                AppDialog.Show(owner, result, "RFC 3647 Validation",
                    MessageBoxButtons.OK,
                    result.StartsWith("✅") ? MessageBoxIcon.Information : MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    owner._userSettings.DarkMode);
            }

            #endregion
        }
    }

    public partial class MainForm
    {
        private sealed partial class DocumentationTabScope
        {
            /// <summary>
            /// The button currently highlighted in each flyout, or null when no entry is selected.
            /// </summary>
            public Button activeCdpBtn;
            public Button activeMaintBtn;
            public Button activeOcspBtn;
            public Button activeTmplBtn;
            /// <summary>
            /// Button containers inside the flyout panels. navFlow holds the section headers and
            /// section panes built by AddNavSection.
            /// </summary>
            public FlowLayoutPanel cdpBtnFlow;
            public FlowLayoutPanel maintBtnFlow;
            public FlowLayoutPanel navFlow;
            public FlowLayoutPanel ocspBtnFlow;
            /// <summary>
            /// Flyout panels that AddDocNavButton places after a document button and that the
            /// Populate methods size to their content.
            /// </summary>
            public Panel pnlCaFlyout;
            public Panel pnlCdpFlyout;
            public Panel pnlCepsFlyout;
            public Panel pnlCewsFlyout;
            public Panel pnlMaintFlyout;
            public Panel pnlNdesFlyout;
            public Panel pnlOcspFlyout;
            public Panel pnlTmplFlyout;
            public FlowLayoutPanel tmplBtnFlow;
        }
    }
    public partial class MainForm
    {
        private sealed partial class DocumentationTabScope
        {
            // ── Document page ───────────────────────────────────────────

            /// <summary>
            /// Shows a document: the toolbar follows the document and the form's content router
            /// (LoadDocContent) fills this page's viewer. While a deploy or maintenance document
            /// still needs its server, CA, template or task, the viewer asks for it instead.
            /// </summary>
            internal void ShowDocPage(string key, bool forceRefresh)
            {
                // Set first, so the form's forwarding properties (rtfDoc, wb and the others) point
                // at this scope's viewer before LoadDocContent runs.
                owner._docTab = this;
                // The key stored here is the one the repository, refresh, export and validate
                // handlers later act on.
                owner._currentDocKey = key;
                RefreshDocToolbar();
                LayoutDocToolbar();
                // When the target is missing, the PDF view and spinner are hidden and the
                // rich-text box shows a prompt. The early return means LoadDocContent is not
                // called.
                if (IsDocTargetMissing())
                {
                    pnlPdfView.Visible = false;
                    docSpinPanel.Visible = false;
                    rtfDoc.Visible = true;
                    rtfDoc.Clear();
                    rtfDoc.AppendText(Lang.T("Select an entry in the list on the left to open its guide."));
                    return;
                }
                owner.LoadDocContent(key, forceRefresh);
            }

            /// <summary>The repository box shows the link of the current document.</summary>
            internal void RefreshRepoLink() => txtRepo.Text = owner._currentDocRepoUrl ?? "";

            /// <summary>The toolbar buttons follow the current document and its link.</summary>
            internal void RefreshRepoState()
            {
                RefreshDocToolbar();
                LayoutDocToolbar();
            }

            /// <summary>
            /// Servers a recovery guide covers: the registered servers with the role plus those
            /// found running it (the form's GetDeploymentDocServers).
            /// </summary>
            internal List<string> ListGuideServers(string appPrefix, string role) => owner.GetDeploymentDocServers(appPrefix, role);

            // ── CA / CEWS / CEPS / NDES flyouts ──────────────────────────

            private Button AddFlyoutEntry(FlowLayoutPanel flow, string label, string tag, Action<string> select)
            {
                // The lambda captures tag, so each entry calls select with its own key.
                var b = NewFlyoutButton(label, tag);
                b.Click += (_, _) => select(tag);
                flow.Controls.Add(b);
                return b;
            }

            /// <summary>One entry per CA: roots first, then by name, from health data, the CA list or the server list.</summary>
            internal void PopulateCaFlyout()
            {
                // Clears the CA flyout and its active button before rebuilding it.
                caBtnFlow.Controls.Clear();
                activeCaBtn = null;
                // Health data is the first source, using only entries that have a CA name.
                var allCas = owner._healthData.Where(h => !string.IsNullOrEmpty(h.CAName)).ToList();
                // Second source: the CA list, with IsRootCA guessed from the name. For example,
                // "Corp-Root-CA" counts as a root because it contains "root" in any letter case.
                if (allCas.Count == 0)
                    allCas = owner._caList.Select(c => new CaHealthData
                    {
                        CAName = c.CAName, ServerName = c.ServerName, CAConfig = c.CAConfig,
                        IsRootCA = c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase)
                    }).ToList();
                // Last source: saved PKI servers that have a CA role. The server key is used as
                // both the CA name and the server name.
                if (allCas.Count == 0)
                    allCas = AppSettings.LoadPkiServers()
                        .Where(kv => AppSettings.HasAnyRole(kv.Value, "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA"))
                        .Select(kv => new CaHealthData { CAName = kv.Key, ServerName = kv.Key,
                            IsRootCA = AppSettings.HasAnyRole(kv.Value, "Root CA", "Enterprise Root CA") })
                        .ToList();
                // Roots sort as 0 and the rest as 1, then by name. For example, "B-Root", "A-Sub"
                // and "C-Root" become B-Root, C-Root, A-Sub.
                foreach (var ca in allCas.OrderBy(h => h.IsRootCA ? 0 : 1).ThenBy(h => h.CAName))
                {
                    // Any CA that is not a root is labelled "Issuing", including ones found only
                    // by the "Policy CA" role.
                    string label = $"  {(ca.IsRootCA ? "🏛" : "🔏")}  {(ca.IsRootCA ? "Root" : "Issuing")} — {ca.CAName}";
                    AddFlyoutEntry(caBtnFlow, label, ca.CAName, name => SelectDeployTarget(caBtnFlow, name, "CA Deploy — " + name, "ca_deployment"));
                }
                SizeFlyoutToContent(pnlCaFlyout, caBtnFlow);
            }

            /// <summary>
            /// The CEWS, CEPS and NDES flyouts differ only in prefix, role, icon, title and
            /// document key.
            /// </summary>
            internal void PopulateCewsFlyout() => PopulateServerFlyout(cewsBtnFlow, pnlCewsFlyout, ListGuideServers("CES_", "CEWS"), "  🌐  ", "CEWS Deploy — ", "cews_deploy");

            internal void PopulateCepsFlyout() => PopulateServerFlyout(cepsBtnFlow, pnlCepsFlyout, ListGuideServers("ADPolicyProvider_CEP_", "CEPS"), "  📋  ", "CEPS Deploy — ", "ceps_deploy");

            internal void PopulateNdesFlyout() => PopulateServerFlyout(ndesBtnFlow, pnlNdesFlyout, ListGuideServers("mscep", "NDES"), "  📱  ", "NDES Deploy — ", "ndes_deploy");

            private void PopulateServerFlyout(FlowLayoutPanel flow, Panel flyout, List<string> servers, string icon, string titlePrefix, string docKey)
            {
                // Clears the container before rebuilding it, so repeated calls do not duplicate
                // entries.
                flow.Controls.Clear();
                foreach (string name in servers)
                    AddFlyoutEntry(flow, icon + name, name, srv => SelectDeployTarget(flow, srv, titlePrefix + srv, docKey));
                SizeFlyoutToContent(flyout, flow);
            }

            /// <summary>Picks the CA or server of a deploy guide, highlights it and opens the guide for it.</summary>
            private void SelectDeployTarget(FlowLayoutPanel flow, string target, string label, string docKey)
            {
                // Highlights first, so the switch can store the returned button as the active one
                // for the document kind.
                var active = HighlightFlyoutButton(flow, target);
                // A docKey not listed here leaves the owner's targets and active buttons
                // unchanged, but the label and page still update.
                switch (docKey)
                {
                    case "ca_deployment": owner._currentDocCaName = target; activeCaBtn = active; break;
                    case "cews_deploy":   owner._currentDocCewsServer = target; activeCewsBtn = active; break;
                    case "ceps_deploy":   owner._currentDocCepsServer = target; activeCepsBtn = active; break;
                    case "ndes_deploy":   owner._currentDocNdesServer = target; activeNdesBtn = active; break;
                }
                lblDocTitle.Text = label;
                RefreshRepoLink();
                RefreshRepoState();
                ShowDocPage(docKey, false);
            }
        }

        // Flyout button handlers: each keeps its entry's tag and opens that entry's guide.
        private sealed partial class OcspButtonHandler
        {
            public DocumentationTabScope docTab;
            public string capturedTag;
            /// <summary>
            /// An empty tag gives the generic guide title, and any other tag gives a per-server
            /// title.
            /// </summary>
            internal void OcspButton_Click(object? sender, EventArgs e) =>
                docTab.SelectOcspServer(capturedTag, capturedTag == "" ? "OCSP Deployment Guide" : "OCSP Deploy — " + capturedTag);
        }

        private sealed partial class CdpButtonHandler
        {
            public DocumentationTabScope docTab;
            public string capturedTag;
            /// <summary>
            /// Same pattern as the OCSP handler, with "CDP" titles and SelectCdpServer.
            /// </summary>
            internal void CdpButton_Click(object? sender, EventArgs e) =>
                docTab.SelectCdpServer(capturedTag, capturedTag == "" ? "CDP Deployment Guide" : "CDP — " + capturedTag);
        }

        private sealed partial class TmplButtonHandler
        {
            public DocumentationTabScope docTab;
            public string capturedTag;
            /// <summary>
            /// The title is always "Template — " followed by the template's display name.
            /// </summary>
            internal void TmplButton_Click(object? sender, EventArgs e) => docTab.SelectTemplate(capturedTag, "Template — " + capturedTag);
        }

        private sealed partial class MaintButtonHandler
        {
            public DocumentationTabScope docTab;
            public string capturedTag;
            public string capturedLabel;
            /// <summary>
            /// The title uses capturedLabel, while SelectMaintTask records capturedTag.
            /// </summary>
            internal void MaintButton_Click(object? sender, EventArgs e) => docTab.SelectMaintTask(capturedTag, "Maintenance — " + capturedLabel);
        }

        // The documentation tab whose viewer the content router fills.
        private DocumentationTabScope _docTab;
        /// <summary>
        /// These properties return null until ShowDocPage has set _docTab. After that they forward
        /// to that tab's viewer controls.
        /// </summary>
        private RichTextBox rtfDoc => _docTab?.rtfDoc;
        private WebBrowser wb => _docTab?.wb;
        private Panel pnlPdfView => _docTab?.pnlPdfView;
        private Panel docSpinPanel => _docTab?.docSpinPanel;
        private System.Windows.Forms.Timer docSpinTimer => _docTab?.docSpinTimer;

        /// <summary>The saved repository link of a document ("" when none).</summary>
        private static string LoadSavedRepoUrl(string docKey) => AppSettings.LoadDocRepoUrl(docKey);

        /// <summary>
        /// Whether a document can be regenerated from fresh data: the Post-Quantum Roadmap (cached)
        /// and any document read from a repository file.
        /// </summary>
        private static bool CanRegenerateDoc(string docKey) => docKey == "pki_pqc" || !string.IsNullOrWhiteSpace(AppSettings.LoadDocRepoUrl(docKey));

        /// <summary>A generated document's file key: characters not allowed in a file name become '-'.</summary>
        private static string SanitizeDocFileKey(string name)
        {
            // Each invalid file-name character and each whitespace character becomes '-', and null
            // becomes "". For example, "Daily Tasks" becomes "Daily-Tasks", and on Windows "a:b"
            // becomes "a-b".
            var bad = Path.GetInvalidFileNameChars();
            return new string((name ?? "").Select(c => bad.Contains(c) || char.IsWhiteSpace(c) ? '-' : c).ToArray());
        }
    }
}
