/*
 * Routes a documentation key to the right viewer, builds the dialog that writes a chosen set of
 * documents as Word files, and wires the deployment and maintenance guide buttons. LoadDocContent
 * picks one path: the rich-text view off Windows, a cached or freshly generated roadmap kept in
 * AuditService app key-values, a repository .pdf or .docx checked on a background task, or
 * built-in text turned into HTML. ShowBuildPkiFolderDialog builds a checked list from a catalogue
 * of builder lambdas and hands the checked ones to GenerateDocxDocumentsAsync, which builds and
 * exports them one after another. Each guide opener stores its target tag in a field before
 * OpenGuide shows the topic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using static Lordalin.Services.ExportService;

namespace Lordalin;

public partial class MainForm : Form
{
    // ── Doc content loader ────────────────────────────────────────────────
    // Routes a document key to the rich-text view, a repository PDF/DOCX,
    // the cached Post-Quantum Roadmap, or the built-in HTML content.
    private async void LoadDocContent(string key, bool forceRefresh)
    {
        // Off Windows the rich-text view handles every key, including the roadmap and repository
        // documents, and none of the routing below runs.
        if (IsRtfDocMode())
        {
            rtfDoc.Visible = true;
            pnlPdfView.Visible = false;
            docSpinPanel.Visible = false;
            PopulateDocTopic(rtfDoc, key);
            return;
        }

        // A repository path of only whitespace trims to empty, so it is treated as no repository
        // document and falls through to built-in content.
        string repoUrl = _currentDocRepoUrl.Trim();
        bool frRdv = Lang.IsFrench;

        // The roadmap is generated only when no repository document is set; with a repository
        // path, "pki_pqc" goes through the repository branch like any other key.
        if (key == "pki_pqc" && string.IsNullOrEmpty(repoUrl))
        {
            string lang = frRdv ? "fr" : "en";
            // forceRefresh blanks the cached content and language, so the cache test below fails
            // and the roadmap is rebuilt and stored again.
            string cached = forceRefresh ? "" : AuditService.GetAppKv("pqc_roadmap_content", "");
            string cachedLang = forceRefresh ? "" : AuditService.GetAppKv("pqc_roadmap_lang", "");
            string cachedAt = AuditService.GetAppKv("pqc_roadmap_collected", "");
            // A cached roadmap is reused only in the language it was built in, compared
            // case-insensitively; for example, a cached "en" while French is active forces a
            // rebuild.
            bool sameLang = string.Equals(cachedLang, lang, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(cached) && sameLang)
            {
                docSpinPanel.Visible = false;
                rtfDoc.Visible = false;
                // The "collected on" header is added only when a collection timestamp was stored
                // with the content.
                string header = string.IsNullOrEmpty(cachedAt) ? ""
                    : frRdv ? "Données collectées le " + cachedAt + "\n\n"
                            : "Data collected on " + cachedAt + "\n\n";
                wb.DocumentText = DocContentToHtml(header + cached, null);
                pnlPdfView.Visible = true;
                return;
            }

            // ── Doc spinner: shown while the roadmap is being generated ──
            docSpinPanel.Visible = true;
            // The spinner is raised above the other views while it runs; the finally block stops
            // the timer and hides the spinner on both success and failure.
            docSpinPanel.BringToFront();
            docSpinTimer.Start();
            rtfDoc.Visible = false;
            pnlPdfView.Visible = false;
            try
            {
                // A blank or whitespace OrgName falls back to "Your Organization"; the value is
                // read twice, once for the test and once for use.
                string org2 = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgName", ""))
                    ? AuditService.GetAppKv("OrgName", "")
                    : "Your Organization";
                string date2 = DateTime.Now.ToString("yyyy-MM-dd");
                // The roadmap is built on the thread pool; the await resumes on the UI thread, so
                // the controls below are touched from the right thread.
                string content = await Task.Run(() => DocBuild_PqcRoadmap(org2, date2, frRdv));
                string collected = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                try
                {
                    // A failure to store the cache is ignored: the new roadmap is still shown, and
                    // it is simply built again on the next load.
                    AuditService.SetAppKv("pqc_roadmap_content", content);
                    AuditService.SetAppKv("pqc_roadmap_collected", collected);
                    // The language is stored with the content so the check above can reject a
                    // roadmap built in the other language.
                    AuditService.SetAppKv("pqc_roadmap_lang", lang);
                }
                catch { }
                string stamp = frRdv ? "Données collectées le " + collected + "\n\n"
                                     : "Data collected on " + collected + "\n\n";
                wb.DocumentText = DocContentToHtml(stamp + content, null);
                pnlPdfView.Visible = true;
            }
            catch (Exception ex)
            {
                // Any exception from the builder becomes the shown document, so the view never
                // stays blank.
                wb.DocumentText = DocContentToHtml("Error generating Post-Quantum Roadmap:\n\n" + ex.Message, null);
                pnlPdfView.Visible = true;
            }
            finally
            {
                docSpinTimer.Stop();
                docSpinPanel.Visible = false;
            }
            return;
        }

        if (!string.IsNullOrEmpty(repoUrl))
        {
            // The extension is lowercased, so ".PDF" or ".Docx" also match; any other extension
            // falls through to the built-in content at the end.
            string ext = Path.GetExtension(repoUrl).ToLowerInvariant();
            if (ext == ".pdf" || ext == ".docx")
            {
                // The built-in text is shown at once as a placeholder while the file check runs;
                // it is replaced only if the repository file opens.
                string builtIn = frRdv ? GetDocContentFr(key) : GetDocContent(key);
                wb.DocumentText = DocContentToHtml(builtIn, null);
                pnlPdfView.Visible = true;
                rtfDoc.Visible = false;
                docSpinPanel.Visible = false;

                // The continuation below uses these local copies of the key, path, extension and
                // language.
                string captExt = ext;
                string captUrl = repoUrl;
                string captKey = key;
                bool captFr = frRdv;
                // The existence check runs off the UI thread, and any exception it throws counts
                // as "not found".
                Task.Run(() =>
                {
                    try { return File.Exists(captUrl); }
                    catch { return false; }
                }).ContinueWith(t =>
                {
                    // ok is true only when the check finished and found the file.
                    bool ok = !t.IsFaulted && t.Result;
                    // ContinueWith is given no UI scheduler here, so every control change is
                    // marshalled to the UI thread through Invoke.
                    rtfDoc.Invoke(new Action(() =>
                    {
                        if (ok)
                        {
                            if (captExt == ".pdf")
                            {
                                rtfDoc.Visible = false;
                                pnlPdfView.Visible = true;
                                try { wb.Navigate(new Uri(Path.GetFullPath(captUrl)).AbsoluteUri); }
                                catch { }
                            }
                            else
                            {
                                rtfDoc.Visible = true;
                                pnlPdfView.Visible = false;
                                try
                                {
                                    // A .docx is rendered into the rich-text view; if that throws,
                                    // the built-in text is shown instead with a note naming the
                                    // path.
                                    PopulateDocxPreview(rtfDoc, captUrl);
                                }
                                catch
                                {
                                    string note = (captFr ? "Impossible d'ouvrir le document : " : "Unable to open the document: ") + captUrl;
                                    string body = captFr ? GetDocContentFr(captKey) : GetDocContent(captKey);
                                    wb.DocumentText = DocContentToHtml(body, note);
                                    pnlPdfView.Visible = true;
                                    rtfDoc.Visible = false;
                                }
                            }
                        }
                        else
                        {
                            // The file is missing or the check failed: the built-in text is shown
                            // with a note naming the unreachable path.
                            string note = (captFr ? "Document du référentiel non accessible : " : "Repository document not accessible: ") + captUrl;
                            string body = captFr ? GetDocContentFr(captKey) : GetDocContent(captKey);
                            wb.DocumentText = DocContentToHtml(body, note);
                            pnlPdfView.Visible = true;
                            rtfDoc.Visible = false;
                        }
                    }));
                });
                return;
            }
        }

        // Default path: there is no repository document, or its extension is neither .pdf nor
        // .docx.
        docSpinPanel.Visible = false;
        string text = frRdv ? GetDocContentFr(key) : GetDocContent(key);
        wb.DocumentText = DocContentToHtml(text, null);
        pnlPdfView.Visible = true;
        rtfDoc.Visible = false;
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  BUILD PKI FOLDER
    //  Style: Select ALL by default, user unchecks unwanted areas.
    //  Selected documents are generated as .docx files into the chosen output folder.
    // ══════════════════════════════════════════════════════════════════════════
    private void ShowBuildPkiFolderDialog()
    {
        // ── Prerequisite: at least one PKI server must be configured ─────────
        var pkiSrvMap = new Dictionary<string, string>
        {
            ["Root CA"]           = _pkiRootCA,
            ["Issuing CA"]        = _pkiIssCA,
            ["NDES"]              = _pkiNdes,
            ["OCSP"]              = _pkiOcsp,
            ["CDP"]               = _pkiCdp,
            ["CEWS (Enrollment Web Svc)"] = _pkiWeb,
            ["CEPS (Enrollment Policy Svc)"] = _pkiPol,
        };
        // Local function over the seven server settings; the dialog opens only when at least one
        // setting carries the "CA" role according to AppSettings.HasRole.
        bool AnyServerHasRole(string role) => pkiSrvMap.Any(kv => AppSettings.HasRole(kv.Value, role));
        if (!AnyServerHasRole("CA"))
        {
            AppDialog.Show(this,
                "Please configure at least one PKI server before collecting documentation.\n\n" +
                "Open the CONFIG tab and add your Root CA, Issuing CA, NDES, OCSP or CDP server.",
                "No PKI Server Configured", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
            return;
        }

        // Every builder lambda below captures this org, date and language once, so they stay fixed
        // while the dialog is open.
        string org  = (AuditService.GetAppKv("OrgName", "") ?? "").Trim();
        string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        bool   fr   = Lang.IsFrench;

        // ── Document catalogue ────────────────────────────────────────────────
        // Each entry: (label, safeName, builder, category)
        // The builder is a lambda that produces the raw text for that document;
        // the category groups entries under a header row in the list.
        var catalogue = new List<(string label, string safeName, Func<string> build, string category)>
        {
            ("CPS Statement",            "CPS_Statement",             () => DocBuild_CpsStatement(org, date, fr), "CP_CPS"),
            ("CP Policy",                "CP_Policy",                 () => DocBuild_CpPolicy(org, date, fr), "CP_CPS"),
            ("Offline Access",           "Offline_Access_Procedure",  () => DocBuild_OfflineAccess(org, date, fr), "OFFLINE"),
            ("DR Communication",         "DR_Communication",          () => DocBuild_DrComms(org, date, fr), "DR"),
            ("DR Checklist",             "DR_Checklist",              () => DocBuild_DrChecklist(org, date, fr), "DR"),
            ("DR Overview",              "DR_Overview",               () => DocBuild_DrOverview(org, date, fr), "DR"),
            ("Cert Request",             "Cert_Request",              () => DocBuild_CertRequest(org, date, fr), "PKI"),
            ("PQC Roadmap",              "PQC_Roadmap",               () => DocBuild_PqcRoadmap(org, date, fr), "PKI"),
            ("PKI Usage",                "PKI_Usage",                 () => DocBuild_PkiUsage(org, date, fr), "PKI"),
            ("PKI Technical",            "PKI_Technical",             () => DocBuild_PkiTechnical(org, date, fr), "PKI"),
            ("PKI Security",             "PKI_Security",              () => DocBuild_PkiSecurity(org, date, fr), "PKI"),
            ("PKI Maintenance Schedule", "PKI_Maintenance_Schedule",  () => DocBuild_PkiMaintenance(org, date, fr, ""), "PKI"),
        };

        // Any category without a case, including "PKI", gets the "PKI Documents" title.
        static string CategoryTitle(string category) => category switch
        {
            "CP_CPS"  => "CP / CPS Policy",
            "OFFLINE" => "Offline & Access",
            "DR"      => "Disaster Recovery",
            _         => "PKI Documents",
        };

        // ── Dialog ────────────────────────────────────────────────────────────
        using var dlgForm = new Form
        {
            Text = "Documentation Set  v" + Assembly.GetExecutingAssembly().GetName().Version,
            Size = new Size(600, 520),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        // ---- bottom button bar (non-dockable, anchor to bottom manually) ----
        var pnlCBtns = new Panel { Height = 50, Dock = DockStyle.Bottom };
        // Button positions are measured from the panel's right edge; with a panel width of 584,
        // Cancel sits at x=492 and Generate at x=326, which leaves a 6-pixel gap.
        var btnGen = new Button { Text = "Generate", Width = 160, Height = 30 };
        var btnCnl = new Button { Text = "Cancel",   Width = 80,  Height = 30 };
        pnlCBtns.Controls.AddRange(new Control[] { btnGen, btnCnl });
        pnlCBtns.Resize += delegate (object a, EventArgs b)
        {
            btnCnl.Location = new Point(pnlCBtns.Width - 80 - 12, 8);
            btnGen.Location = new Point(pnlCBtns.Width - 240 - 18, 8);
        };
        // Positions are also set once here, before any Resize has run, using the panel's width at
        // that moment.
        btnGen.Location = new Point(pnlCBtns.Width - 240 - 18, 8);
        btnCnl.Location = new Point(pnlCBtns.Width - 80 - 12, 8);

        // ---- output folder row ----
        var pnlFolder = new Panel { Height = 56, Dock = DockStyle.Bottom };

        var btnBrowseF = new Button { Text = "Browse", Width = 74, Height = 28 };
        var txtFold    = new TextBox { Location = new Point(12, 19), Width = 200 };

        pnlFolder.Controls.AddRange(new Control[] { btnBrowseF, txtFold });
        pnlFolder.Resize += delegate (object a, EventArgs b)
        {
            btnBrowseF.Location = new Point(pnlFolder.Width - 74 - 12, 18);
            txtFold.Location    = new Point(12, 19);
            // The text box fills the space left of Browse: width minus 104, so a 584-wide panel
            // gives a 480-wide box ending 6 pixels before the button.
            txtFold.Width       = pnlFolder.Width - 74 - 12 - 12 - 6;
        };
        btnBrowseF.Location = new Point(pnlFolder.Width - 74 - 12, 18);
        txtFold.Location    = new Point(12, 19);
        txtFold.Width       = pnlFolder.Width - 74 - 12 - 12 - 6;

        // The status label is passed to GenerateDocxDocumentsAsync, which writes progress into it.
        var lblStatus = new Label { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(12, 4, 12, 0) };

        // ---- top toolbar: Select All / Select None ----
        var lblHint = new Label
        {
            Text = "Select the documents you wish to generate, then choose an output folder and click Generate.",
            Dock = DockStyle.Top, Height = 24, Padding = new Padding(12, 6, 12, 0)
        };
        var pnlCTop = new Panel { Height = 44, Dock = DockStyle.Top };
        var btnSelAll  = new Button { Size = new Size(46, 28), Text = "All" };
        var btnSelNone = new Button { Size = new Size(46, 28), Text = "None" };
        pnlCTop.Controls.AddRange(new Control[] { btnSelAll, btnSelNone });
        pnlCTop.Resize += delegate (object a, EventArgs b)
        {
            btnSelNone.Location = new Point(pnlCTop.Width - 46 - 12, 8);
            // All is placed left of None: with width 584, None is at 526 and All at 476, leaving a
            // 4-pixel gap.
            btnSelAll.Location  = new Point(pnlCTop.Width - 92 - 16, 8);
        };
        btnSelNone.Location = new Point(pnlCTop.Width - 46 - 12, 8);
        btnSelAll.Location  = new Point(pnlCTop.Width - 92 - 16, 8);

        // ---- build item list: interleave section headers with doc entries ----
        // Layout order must match catalogue order because section headers
        // are inserted before the first entry of each category.
        var clbMeta = new List<(string label, string safeName, Func<string> build)?>();
        // clbMeta and clbText are parallel lists, where index i describes list item i; a null meta
        // marks a header row.
        var clbText = new List<string>();
        string? lastCategory = null;
        foreach (var entry in catalogue)
        {
            if (entry.category != lastCategory)
            {
                // With the current catalogue this gives 16 rows: header 0, entries 1–2, header 3,
                // entry 4, header 5, entries 6–8, header 9, entries 10–15. A category that appears
                // again later would get a second header.
                clbMeta.Add(null);
                clbText.Add("── " + CategoryTitle(entry.category) + " ──");
                lastCategory = entry.category;
            }
            clbMeta.Add((entry.label, entry.safeName, entry.build));
            clbText.Add(entry.label);
        }

        // clb (and btnGen/btnSelAll/btnSelNone/txtFold which lambdas reference)
        // are declared BEFORE the local functions below: C# definite-assignment
        // rules let a local function use a variable only if its declarator
        // runs earlier in the enclosing block, regardless of call order.
        var clb = new CheckedListBox
        {
            Dock = DockStyle.Fill, CheckOnClick = true,
            IntegralHeight = false
        };
        // Document rows start checked and header rows start unchecked.
        for (int i = 0; i < clbMeta.Count; i++)
            clb.Items.Add(clbText[i], clbMeta[i] != null);

        // ── live "N selected" count on Generate button ─────────────────────
        // Header rows (null meta) cannot be checked, so they're filtered
        // here before counting.
        void UpdateCount()
        {
            // Only document rows are counted, so header rows never add to the total.
            int n = Enumerable.Range(0, clbMeta.Count).Count(i => clbMeta[i] != null && clb.GetItemChecked(i));
            btnGen.Text    = n == 0 ? "Generate" : $"Generate ({n} selected)";
            // Generate is enabled only with at least one document checked and a folder entered.
            // For example, 3 checked with an empty folder shows "Generate (3 selected)" but stays
            // disabled.
            btnGen.Enabled = n > 0 && !string.IsNullOrWhiteSpace(txtFold.Text);
        }

        // Block all check/uncheck actions targeted at header rows (meta==null).
        HashSet<int> headerIdxs = new HashSet<int>(Enumerable.Range(0, clb.Items.Count).Where(i => clbMeta[i] == null));
        // ItemCheck is raised before the state changes, so putting NewValue back to CurrentValue
        // cancels any toggle of a header, whether from a click or from SetItemChecked.
        clb.ItemCheck += delegate (object a, ItemCheckEventArgs e)
        {
            if (headerIdxs.Contains(e.Index))
                e.NewValue = e.CurrentValue;
        };

        // Recount after the check state is applied.
        clb.ItemCheck += delegate (object a, ItemCheckEventArgs b) { dlgForm.BeginInvoke(new Action(UpdateCount)); };
        // Typing a folder path re-evaluates whether Generate is enabled.
        txtFold.TextChanged += delegate (object a, EventArgs b) { UpdateCount(); };

        // ---- other events (lambdas reference btnGen/txtFold/clb defined above) ----
        btnSelAll.Click  += delegate (object a, EventArgs b) { for (int i = 0; i < clbMeta.Count; i++) if (!headerIdxs.Contains(i)) clb.SetItemChecked(i, true);  };
        // Select All and Select None skip the headers; each SetItemChecked raises ItemCheck, which
        // queues a recount.
        btnSelNone.Click += delegate (object a, EventArgs b) { for (int i = 0; i < clbMeta.Count; i++) if (!headerIdxs.Contains(i)) clb.SetItemChecked(i, false); };

        btnBrowseF.Click += delegate (object a, EventArgs b)
        {
            using var fbd = new FolderBrowserDialog { Description = "Select output folder" };
            // The browser reopens at the folder already typed, but only if that folder exists.
            if (!string.IsNullOrEmpty(txtFold.Text) && Directory.Exists(txtFold.Text))
                fbd.SelectedPath = txtFold.Text;
            if (fbd.ShowDialog(dlgForm) == DialogResult.OK) { txtFold.Text = fbd.SelectedPath; UpdateCount(); }
        };

        btnCnl.Click += delegate (object a, EventArgs b) { dlgForm.Close(); };

        btnGen.Click += async delegate (object a, EventArgs b)
        {
            string folder = txtFold.Text.Trim();
            if (string.IsNullOrEmpty(folder)) return;

            // The filter excludes header rows, so every row that reaches .Value has a meta entry.
            var selected = Enumerable.Range(0, clbMeta.Count)
                         .Where(i => clbMeta[i] != null && clb.GetItemChecked(i))
                         .Select(i => clbMeta[i]!.Value)
                         .ToList();
            if (selected.Count == 0) return;

            // CreateDirectory also creates missing parent folders and succeeds when the folder
            // already exists; a failure stops the run before anything is written.
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex)
            {
                AppDialog.Show(dlgForm, "Cannot create output folder:\n" + ex.Message,
                    "Folder Error", MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                return;
            }

            // Both buttons stay disabled until the dialog closes, which blocks a second run or a
            // cancel during generation.
            btnGen.Enabled = false; btnCnl.Enabled = false;
            var (done, msg) = await GenerateDocxDocumentsAsync(dlgForm, lblStatus, selected, folder, org);
            AppDialog.Show(dlgForm, msg, "Generate Complete",
                MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
            // The output folder is opened in the shell only if at least one document was written;
            // a failure to launch it is ignored.
            if (done > 0)
                try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); } catch { }
            dlgForm.Close();
        };

        // Control order here sets the docking layout together with the BringToFront call below.
        dlgForm.Controls.AddRange(new Control[] { clb, pnlCTop, lblHint, pnlFolder, lblStatus, pnlCBtns });
        // Brought to the front so its Fill docking is laid out last and takes only the space the
        // top and bottom bars leave.
        clb.BringToFront();
        // First count: all 12 documents are checked but no folder is set, so the button reads
        // "Generate (12 selected)" and is disabled.
        UpdateCount();
        // The dialog is modal, and the using declaration disposes it when this method returns.
        dlgForm.ShowDialog(this);
    }

    /// <summary>
    /// Builds each selected document and writes it as a Word file into folder, reporting progress
    /// on lblStatus; returns how many were written and the summary message.
    /// </summary>
    private async Task<(int Done, string Message)> GenerateDocxDocumentsAsync(Form dlgForm, Label lblStatus,
        List<(string label, string safeName, Func<string> build)> selected, string folder, string org)
    {
        // Documents are processed one at a time, so a failed document does not stop the ones after
        // it.
        int done = 0, failed = 0;
        var errors = new List<string>();

        foreach (var (label, safeName, build) in selected)
        {
            // The progress label shows the number of documents done plus one against the total
            // selected.
            lblStatus.Text = $"Generating {done + 1}/{selected.Count}: {label}…";
            // Refresh repaints the label at once, before the next await.
            dlgForm.Refresh();
            try
            {
                // The builder lambda runs on the thread pool; its text is the body passed to the
                // Word export.
                string content  = await Task.Run(build);
                // The file name is the entry's safeName plus ".docx", placed directly in the
                // output folder.
                string filePath = Path.Combine(folder, safeName + ".docx");
                // The logo path and organisation address are read again for each document; a null
                // value is passed as "".
                await Task.Run(() => ExportService.ExportDocumentationToDocx(
                    filePath, label, content, org,
                    GetOrgLogoTempPath() ?? "",
                    AuditService.GetAppKv("OrgCity", "") ?? "",
                    AuditService.GetAppKv("OrgProvince", "") ?? "",
                    AuditService.GetAppKv("OrgCountry", "") ?? ""));
                done++;
            }
            catch (Exception ex) { failed++; errors.Add($"• {label}: {ex.Message}"); }
        }

        // Example messages: with done=1 and no failures, "1 document generated in:" followed by
        // the folder; with done=2 and failed=1, the count line, one bullet per error, then the
        // output folder.
        string msg = failed == 0
            ? $"✅ {done} document{(done == 1 ? "" : "s")} generated in:\n{folder}"
            : $"✅ {done} generated, ⚠ {failed} failed:\n" + string.Join("\n", errors) + $"\n\nOutput: {folder}";
        return (done, msg);
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  CA ROLE DEPLOY GUIDES
    //  One button per configured CA; each click opens that CA's deployment guide.
    // ══════════════════════════════════════════════════════════════════════════
    private void AddCaDeployButton(List<CaHealthData> allCas, string label, string tag)
    {
        var btn = new Button
        {
            Text = label, Width = 170, Height = 28,
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8.5f),
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(30, 60, 120),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 1, 0, 1),
            Tag = tag
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(185, 202, 235);
        btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(160, 185, 225);
        // The click handler compares against this captured tag to look up the CA.
        string capturedTag = tag;
        btn.Click += (_, _) =>
        {
            string title;
            // An empty tag opens the generic guide. Otherwise both branches produce "CA Deploy — "
            // plus the tag, because a matching CA's name equals the tag.
            if (capturedTag != "")
            {
                var ca = allCas.FirstOrDefault(c => c.CAName == capturedTag);
                title = ca != null ? "CA Deploy — " + ca.CAName : "CA Deploy — " + capturedTag;
            }
            else
            {
                title = "CA Deployment Guide";
            }
            OpenCaDeployGuide(capturedTag, title);
        };
        // Buttons are appended to the flow panel in the order this method is called.
        caBtnFlow.Controls.Add(btn);
    }

    /// <summary>
    /// Each factory returns a handler bound to one server tag; an empty tag gives a generic guide
    /// title.
    /// </summary>
    private EventHandler CewsGuideClick(string capturedTag) => delegate (object a, EventArgs b)
    {
        string title = capturedTag == "" ? "CEWS Deployment Guide" : "CEWS Deploy — " + capturedTag;
        OpenCewsDeployGuide(capturedTag, title);
    };

    private EventHandler CepsGuideClick(string capturedTag) => delegate (object a, EventArgs b)
    {
        string title = capturedTag == "" ? "CEPS Deployment Guide" : "CEPS Deploy — " + capturedTag;
        OpenCepsDeployGuide(capturedTag, title);
    };

    private EventHandler NdesGuideClick(string capturedTag) => delegate (object a, EventArgs b)
    {
        string title = capturedTag == "" ? "NDES Deployment Guide" : "NDES Deploy — " + capturedTag;
        OpenNdesDeployGuide(capturedTag, title);
    };

    private EventHandler OcspGuideClick(string capturedTag) => delegate (object a, EventArgs b)
    {
        string title = capturedTag == "" ? "OCSP Deployment Guide" : "OCSP Deploy — " + capturedTag;
        OpenOcspDeployGuide(capturedTag, title);
    };

    private EventHandler CdpGuideClick(string capturedTag) => delegate (object a, EventArgs b)
    {
        string title = capturedTag == "" ? "CDP Deployment Guide" : "CDP — " + capturedTag;
        OpenCdpDeployGuide(capturedTag, title);
    };

    /// <summary>
    /// Template and maintenance handlers always add a prefix; the maintenance title uses the label
    /// rather than the tag.
    /// </summary>
    private EventHandler TemplateGuideClick(string capturedTag) => delegate (object a, EventArgs b)
    {
        OpenTemplateGuide(capturedTag, "Template — " + capturedTag);
    };

    private EventHandler MaintenanceGuideClick(string capturedTag, string capturedLabel) => delegate (object a, EventArgs b)
    {
        OpenMaintenanceGuide(capturedTag, "Maintenance — " + capturedLabel);
    };

    // True when any segment of the path starts with the given prefix.
    private static Func<string, bool> HasAppPrefixSegment(string appPrefix) =>
        k => k.Replace('\\', '/').Split('/', StringSplitOptions.None)
              .Any(seg => seg.StartsWith(appPrefix, StringComparison.OrdinalIgnoreCase));
}

public partial class MainForm
{
    /// <summary>
    /// These server settings fill the role map in ShowBuildPkiFolderDialog, where each value is
    /// tested with AppSettings.HasRole.
    /// </summary>
    private string _pkiCdp;
    private string _pkiIssCA;
    private string _pkiNdes;
    private string _pkiOcsp;
    private string _pkiPol;
    private string _pkiRootCA;
    private string _pkiWeb;
}

public partial class MainForm
{
    /// <summary>
    /// The rich-text viewer is used where the HTML viewer (the Internet Explorer based WebBrowser)
    /// does not exist, that is off Windows.
    /// </summary>
    private static bool IsRtfDocMode() => Environment.OSVersion.Platform != PlatformID.Win32NT;
}

public partial class MainForm
{
    // Deployment and maintenance guides opened from the guide buttons: the target (CA, server,
    // template or task) is set for the document, then the document is shown.
    private void OpenCaDeployGuide(string tag, string title)   { _currentDocCaName = tag;       OpenGuide("ca_deployment", title); }
    /// <summary>
    /// Each opener stores its tag in a guide-specific field and then calls OpenGuide with a fixed
    /// topic key.
    /// </summary>
    private void OpenCewsDeployGuide(string tag, string title) { _currentDocCewsServer = tag;   OpenGuide("cews_deploy", title); }
    private void OpenCepsDeployGuide(string tag, string title) { _currentDocCepsServer = tag;   OpenGuide("ceps_deploy", title); }
    private void OpenNdesDeployGuide(string tag, string title) { _currentDocNdesServer = tag;   OpenGuide("ndes_deploy", title); }
    private void OpenOcspDeployGuide(string tag, string title) { _currentDocOcspServer = tag;   OpenGuide("ocsp_deploy", title); }
    private void OpenCdpDeployGuide(string tag, string title)  { _currentDocCdpServer = tag;    OpenGuide("cdp_deploy", title); }
    private void OpenTemplateGuide(string tag, string title)   { _currentDocTmplName = tag;     OpenGuide("template_deploy", title); }
    private void OpenMaintenanceGuide(string tag, string title){ _currentDocMaintTask = tag;    OpenGuide("pki_maintenance", title); }

    /// <summary>
    /// Every Open*Guide wrapper assigns its target field before calling this method, so the field
    /// already holds the new tag when ShowDocTopic runs.
    /// </summary>
    private void OpenGuide(string key, string title)
    {
        // When the doc tab does not exist the title is not changed, but the topic is still shown.
        if (_docTab != null) _docTab.lblDocTitle.Text = title;
        ShowDocTopic(key, false);
    }
}
