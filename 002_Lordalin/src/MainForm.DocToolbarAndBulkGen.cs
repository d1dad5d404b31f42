/*
 * Builds the documentation tab's bulk "Generate Documents" dialog and manages the toolbar for the
 * document on screen. GenerateAllDocs_Click fills one DocIdxEntry with the batch's organisation,
 * date, language and server map. It then queues a recovery guide for each CA, role server and
 * custom or published template, plus twelve fixed guides, each as a deferred Func<string> builder.
 * The handlers on that entry run the modal checklist, and only BtnGen_Click calls the ticked
 * builders, through GenerateDocxDocumentsAsync. RefreshDocToolbar sets which toolbar controls are
 * visible, and LayoutDocToolbar places only the visible ones, so a refresh needs a layout
 * afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Helpers;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class DocumentationTabScope
    {
        /// <summary>
        /// Collects every document that can be generated and runs the selection dialog. Every
        /// handler of the dialog reads its state from d, so d is filled completely before
        /// ShowDialog lets any of them fire.
        /// </summary>
        internal async void GenerateAllDocs_Click(object? sender, EventArgs e)
        {
            var d = new MainForm.DocIdxEntry();
            d.page = this;
            // A blank or whitespace-only OrgName setting falls back to "Your Organization", and
            // the setting is read a second time when it is used.
            d.org = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgName", ""))
                ? AuditService.GetAppKv("OrgName", "")
                : "Your Organization";
            // The date is taken once at click time, so every document in the batch carries the
            // same date.
            d.date = DateTime.Now.ToString("yyyy-MM-dd");
            // The language is captured once as well, so each builder in the batch writes in the
            // same language.
            d.fr = Lang.IsFrench;
            // Each tuple holds the checklist heading, the display name, the file key (which later
            // becomes key + ".docx"), and a builder that stays unevaluated until Generate is
            // pressed.
            var docs = new List<(string Group, string Name, string Key, Func<string> Build)>();
            // Its values are what AnyServerHasRole tests, so it must be loaded before the role
            // sections below.
            d.pkiSrvMap = AppSettings.LoadPkiServers();

            // ── CA list: prefer health data, fall back to the scanned CA list ──
            var cas = owner._healthData
                .Where(h => !string.IsNullOrEmpty(h.CAName))
                .OrderBy(h => h.IsRootCA ? 0 : 1)
                .ThenBy(h => h.CAName)
                .ToList();
            // The fallback guesses root status from the name, so "Corp-Root-CA" sorts before
            // "Issuing-CA-01" and is flagged as a root.
            if (cas.Count == 0)
            {
                cas = owner._caList
                    .OrderBy(c => c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(c => c.CAName)
                    .Select(c => new CaHealthData
                    {
                        CAName     = c.CAName,
                        ServerName = c.ServerName,
                        CAConfig   = c.CAConfig,
                        IsRootCA   = c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase)
                    })
                    .ToList();
            }

            // One guide per CA: roots come first, then the rest in name order, because of the
            // ordering above.
            foreach (var ca in cas)
            {
                // The job object captures the shared batch entry and the CA name, and its Build
                // runs only when the document is generated.
                var entry = new MainForm.CaDocJob { entry = d, n = ca.CAName };
                // The key is the "CA-Rebuild-" prefix plus the CA name, passed through
                // SanitizeDocFileKey before it becomes a file name.
                docs.Add(("Recovery Guides", "CA Deployment — " + entry.n,
                    MainForm.SanitizeDocFileKey("CA-Rebuild-" + entry.n), new Func<string>(entry.Build)));
            }

            // ── Role servers ───────────────────────────────────────────────────
            if (d.AnyServerHasRole("CDP"))
            {
                // This section is skipped entirely when no configured server has the CDP role, and
                // otherwise its servers are listed alphabetically.
                foreach (var server in ListGuideServers("", "CDP").OrderBy(s => s))
                {
                    var entry = new MainForm.CdpDocJob { entry = d, s = server };
                    docs.Add(("Recovery Guides", "CDP — " + entry.s,
                        MainForm.SanitizeDocFileKey("CDP-" + entry.s), new Func<string>(entry.Build)));
                }
            }
            // The CEWS servers are listed with the "CES_" argument, one guide each, sorted by
            // server name.
            if (d.AnyServerHasRole("CEWS"))
            {
                foreach (var server in ListGuideServers("CES_", "CEWS").OrderBy(s => s))
                {
                    var entry = new MainForm.CewsDocJob { entry = d, s = server };
                    docs.Add(("Recovery Guides", "CEWS — " + entry.s,
                        MainForm.SanitizeDocFileKey("CEWS-" + entry.s), new Func<string>(entry.Build)));
                }
            }
            // The CEPS guides follow the same pattern, one per server returned for the CEPS role.
            if (d.AnyServerHasRole("CEPS"))
            {
                foreach (var server in ListGuideServers("ADPolicyProvider_CEP_", "CEPS").OrderBy(s => s))
                {
                    var entry = new MainForm.CepsDocJob { entry = d, s = server };
                    docs.Add(("Recovery Guides", "CEPS — " + entry.s,
                        MainForm.SanitizeDocFileKey("CEPS-" + entry.s), new Func<string>(entry.Build)));
                }
            }
            // One NDES guide is added per server returned for the NDES role, in name order.
            if (d.AnyServerHasRole("NDES"))
            {
                foreach (var server in ListGuideServers("mscep", "NDES").OrderBy(s => s))
                {
                    var entry = new MainForm.NdesDocJob { entry = d, s = server };
                    docs.Add(("Recovery Guides", "NDES — " + entry.s,
                        MainForm.SanitizeDocFileKey("NDES-" + entry.s), new Func<string>(entry.Build)));
                }
            }
            // The OCSP guides use an empty first argument, like CDP, and are likewise sorted by
            // name.
            if (d.AnyServerHasRole("OCSP"))
            {
                foreach (var server in ListGuideServers("", "OCSP").OrderBy(s => s))
                {
                    var entry = new MainForm.OcspDocJob { entry = d, s = server };
                    docs.Add(("Recovery Guides", "OCSP — " + entry.s,
                        MainForm.SanitizeDocFileKey("OCSP-" + entry.s), new Func<string>(entry.Build)));
                }
            }

            // ── Templates ──────────────────────────────────────────────────────
            foreach (var tmpl in owner._allTemplates
                         .Where(x => x.IsCustomTemplate || !string.IsNullOrEmpty(x.PublishedOn))
                         .OrderBy(x => x.DisplayName))
            {
                // Only custom templates, or templates whose PublishedOn is non-empty, get a guide,
                // in display-name order.
                var entry = new MainForm.TemplateDocJob { entry = d, n = tmpl.DisplayName };
                docs.Add(("Recovery Guides", "Template Deployment — " + entry.n,
                    MainForm.SanitizeDocFileKey("Template-" + entry.n), new Func<string>(entry.Build)));
            }

            // ── Fixed guides ───────────────────────────────────────────────────
            docs.Add(("PKI Guides", "Maintenance Guide", "PKI-Maintenance", new Func<string>(d.BuildPkiMaintenance)));
            // The fixed guides are bound to d's methods, so they use the batch's organisation,
            // date and language, and their keys are constant file names.
            docs.Add(("PKI Guides", "Security Guide", "PKI-Security", new Func<string>(d.BuildPkiSecurity)));
            docs.Add(("PKI Guides", "Technical Reference", "PKI-Technical", new Func<string>(d.BuildPkiTechnical)));
            docs.Add(("PKI Guides", "Usage Guide", "PKI-Usage", new Func<string>(d.BuildPkiUsage)));
            docs.Add(("PKI Guides", "Post-Quantum Roadmap", "PKI-PostQuantum", new Func<string>(d.BuildPqcRoadmap)));
            docs.Add(("PKI Guides", "Cert Request Process", "PKI-CertRequest", new Func<string>(d.BuildCertRequest)));
            docs.Add(("Disaster Recovery", "DR Overview", "DR-Overview", new Func<string>(d.BuildDrOverview)));
            docs.Add(("Disaster Recovery", "DR Checklist", "DR-Checklist", new Func<string>(d.BuildDrChecklist)));
            docs.Add(("Disaster Recovery", "Communication Plan", "DR-Comms", new Func<string>(d.BuildDrComms)));
            docs.Add(("Reference", "Offline CA Access", "Offline-CA-Access", new Func<string>(d.BuildOfflineAccess)));
            docs.Add(("Reference", "Certificate Policy", "Cert-Policy", new Func<string>(d.BuildCpPolicy)));
            docs.Add(("Reference", "CPS Statement", "CPS-Statement", new Func<string>(d.BuildCpsStatement)));

            if (docs.Count == 0)
            {
                AppDialog.Show(owner, "No documents available. Run a CA scan first.", "No Documents",
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                    owner._userSettings.DarkMode);
                return;
            }

            // The dialog is stored on d because Cancel, the folder browser, the BeginInvoke call
            // and the message boxes all need it as their owner.
            d.dlgForm = new Form
            {
                Text            = "Generate Documents",
                Size            = new Size(560, 560),
                MinimumSize     = new Size(400, 420),
                StartPosition   = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                BackColor       = Color.FromArgb(245, 247, 252),
                Font            = new Font("Segoe UI", 9f)
            };
            // The finally block disposes the dialog even if building the controls throws.
            try
            {
                // ── Document checklist grouped by heading ──────────────────────
                d.clb = new CheckedListBox
                {
                    Dock           = DockStyle.Fill,
                    CheckOnClick   = true,
                    Font           = new Font("Segoe UI", 9f),
                    BorderStyle    = BorderStyle.FixedSingle,
                    IntegralHeight = false
                };
                // This list runs parallel to clb.Items, index for index. A null marks a header
                // row, and every other entry is a document's (name, key, build).
                d.clbMeta = new List<(string, string, Func<string>)?>();
                string? lastGroup = null;
                foreach (var (group, name, key, build) in docs)
                {
                    // A header is inserted whenever the group changes. This gives one header per
                    // group only because docs was filled group by group. For example, index 0 is
                    // the "Recovery Guides" header and indices 1 onward are its guides.
                    if (group != lastGroup)
                    {
                        d.clb.Items.Add("── " + group + " ──");
                        d.clbMeta.Add(null);
                        lastGroup = group;
                    }
                    // Documents start ticked and are indented under their header.
                    d.clb.Items.Add("  " + name, true);
                    d.clbMeta.Add((name, key, build));
                }
                // The header indices are computed once, so the ItemCheck blocker and SetAll can
                // test them quickly.
                d.headerIdxs = new HashSet<int>(Enumerable.Range(0, d.clbMeta.Count).Where(d.IsHeaderIndex));
                // This handler is added before Clb_ItemCheck, so a header's click is undone before
                // the count update is queued.
                d.clb.ItemCheck += d.BlockHeaderItemCheck;

                // ── Top bar: caption + All / None ──────────────────────────────
                d.pnlCTop = new Panel { Dock = DockStyle.Top, Height = 42 };
                var lblSelect = new Label
                {
                    Text     = "Select documents to generate:",
                    AutoSize = true,
                    Location = new Point(12, 13)
                };
                d.btnSelAll = new Button
                {
                    Text      = "All",
                    Size      = new Size(46, 26),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(200, 215, 240),
                    Cursor    = Cursors.Hand
                };
                d.btnSelNone = new Button
                {
                    Text      = "None",
                    Size      = new Size(46, 26),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(200, 215, 240),
                    Cursor    = Cursors.Hand
                };
                d.btnSelAll.FlatAppearance.BorderSize  = 0;
                d.btnSelNone.FlatAppearance.BorderSize = 0;
                // The All and None buttons are right-aligned on each resize of the docked panel,
                // because their positions depend on its width.
                d.pnlCTop.SizeChanged += d.PnlCTop_SizeChanged;
                d.pnlCTop.Controls.AddRange(new Control[] { lblSelect, d.btnSelAll, d.btnSelNone });

                // ── Output folder row ──────────────────────────────────────────
                d.pnlFolder = new Panel { Dock = DockStyle.Bottom, Height = 46 };
                var lblFolder = new Label
                {
                    Text     = "Output folder:",
                    AutoSize = true,
                    Location = new Point(12, 4)
                };
                d.txtFold = new TextBox
                {
                    Height      = 24,
                    Font        = new Font("Segoe UI", 9f),
                    BorderStyle = BorderStyle.FixedSingle
                };
                d.btnBrowseF = new Button
                {
                    Text      = "Browse…",
                    Size      = new Size(74, 26),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(200, 215, 240),
                    Cursor    = Cursors.Hand
                };
                d.btnBrowseF.FlatAppearance.BorderSize = 0;
                // Each resize of the folder row recomputes the Browse position and the text box
                // width.
                d.pnlFolder.SizeChanged += d.PnlFolder_SizeChanged;
                d.pnlFolder.Controls.AddRange(new Control[] { lblFolder, d.txtFold, d.btnBrowseF });

                // ── Bottom buttons ─────────────────────────────────────────────
                d.pnlCBtns = new Panel { Dock = DockStyle.Bottom, Height = 44 };
                d.lblStatus = new Label
                {
                    Text      = "",
                    AutoSize  = true,
                    Location  = new Point(12, 14),
                    ForeColor = Color.FromArgb(60, 100, 60)
                };
                d.btnGen = new Button
                {
                    Text      = "Generate",
                    Size      = new Size(160, 28),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(44, 100, 170),
                    ForeColor = Color.White,
                    Cursor    = Cursors.Hand
                };
                d.btnCnl = new Button
                {
                    Text      = "Cancel",
                    Size      = new Size(80, 28),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(180, 180, 190),
                    Cursor    = Cursors.Hand
                };
                d.btnGen.FlatAppearance.BorderSize = 0;
                d.btnCnl.FlatAppearance.BorderSize = 0;
                // Generate and Cancel are re-anchored to the right edge whenever the panel's size
                // changes.
                d.pnlCBtns.SizeChanged += d.PnlCBtns_SizeChanged;
                d.pnlCBtns.Controls.AddRange(new Control[] { d.lblStatus, d.btnGen, d.btnCnl });

                // The fill host is added first, so it gets whatever space the three docked panels
                // leave.
                var pnlListHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4) };
                pnlListHost.Controls.Add(d.clb);
                d.dlgForm.Controls.Add(pnlListHost);
                d.dlgForm.Controls.Add(d.pnlCBtns);
                d.dlgForm.Controls.Add(d.pnlFolder);
                d.dlgForm.Controls.Add(d.pnlCTop);

                d.clb.ItemCheck        += d.Clb_ItemCheck;
                d.txtFold.TextChanged  += d.TxtFold_TextChanged;
                d.btnSelAll.Click      += d.BtnSelAll_Click;
                d.btnSelNone.Click     += d.BtnSelNone_Click;
                d.btnBrowseF.Click     += d.BtnBrowseF_Click;
                d.btnCnl.Click         += d.BtnCnl_Click;
                // Escape now triggers Cancel, which closes the dialog.
                d.dlgForm.CancelButton = d.btnCnl;
                // This sets the initial state: every document is ticked but the folder is empty,
                // so the button shows the count yet stays disabled.
                d.UpdateGenerateButton();
                // Dark mode is applied after all controls exist, so the walk reaches each of them.
                if (owner._userSettings.DarkMode)
                    MainForm.ApplyDarkModeWalk(d.dlgForm);
                d.btnGen.Click += d.BtnGen_Click;
                // ShowDialog blocks until Cancel or a finished Generate closes the form.
                d.dlgForm.ShowDialog(owner);
            }
            finally
            {
                // Disposing the form also disposes the controls built above, which it owns.
                d.dlgForm?.Dispose();
            }
        }

        /// <summary>
        /// Sets the splitter only once, on the first layout where the container is at least 400
        /// wide; narrower layouts are ignored. For example, a width of 1200 gives a distance of
        /// 300.
        /// </summary>
        internal void Split_Layout(object? sender, LayoutEventArgs e)
        {
            if (split.Width < 400) return;
            if (splitInitialized) return;
            // The flag is set before the try, so a rejected splitter value is not retried on later
            // layouts.
            splitInitialized = true;
            try
            {
                split.SplitterDistance = split.Width * 25 / 100;
                split.Panel1MinSize    = 150;
                split.Panel2MinSize    = 200;
            }
            catch { }
        }

        // True while a deploy/maintenance doc is selected but its target is not chosen yet.
        internal bool IsDocTargetMissing()
        {
            // Each deploy or maintenance key needs its own target, whether a CA, server, template
            // or task. Any other key, including an empty one, never counts as missing.
            var key = owner._currentDocKey;
            return (key == "ca_deployment"   && string.IsNullOrEmpty(owner._currentDocCaName))
                || (key == "cews_deploy"     && string.IsNullOrEmpty(owner._currentDocCewsServer))
                || (key == "ceps_deploy"     && string.IsNullOrEmpty(owner._currentDocCepsServer))
                || (key == "ndes_deploy"     && string.IsNullOrEmpty(owner._currentDocNdesServer))
                || (key == "ocsp_deploy"     && string.IsNullOrEmpty(owner._currentDocOcspServer))
                || (key == "cdp_deploy"      && string.IsNullOrEmpty(owner._currentDocCdpServer))
                || (key == "template_deploy" && string.IsNullOrEmpty(owner._currentDocTmplName))
                || (key == "pki_maintenance" && string.IsNullOrEmpty(owner._currentDocMaintTask));
        }

        /// <summary>
        /// Chooses which toolbar controls are visible for the current document. The positions come
        /// from LayoutDocToolbar.
        /// </summary>
        internal void RefreshDocToolbar()
        {
            bool hasDoc = !string.IsNullOrEmpty(owner._currentDocKey);
            // While a target is still unchosen, every action control is hidden, whatever the
            // repository state; the title label is left as it is.
            if (IsDocTargetMissing())
            {
                btnWord.Visible        = false;
                btnPdf.Visible         = false;
                lblRepo.Visible        = false;
                txtRepo.Visible        = false;
                btnSaveRepo.Visible    = false;
                btnClearRepo.Visible   = false;
                btnDocRefresh.Visible  = false;
                btnValidateRfc.Visible = false;
                return;
            }

            btnWord.Visible = hasDoc;
            // A whitespace-only repository URL counts as none.
            bool hasRepo = !string.IsNullOrEmpty(owner._currentDocRepoUrl.Trim());
            // With a repository URL, the main button becomes an 80-wide Word download and PDF is
            // shown. Without one, it is a 108-wide Generate button and PDF is hidden.
            if (hasRepo)
            {
                btnWord.Text   = Lang.T("⬇  Word");
                btnWord.Width  = 80;
                btnPdf.Visible = true;
            }
            else
            {
                btnWord.Text   = Lang.T("✦  Generate");
                btnWord.Width  = 108;
                btnPdf.Visible = false;
            }
            lblRepo.Visible        = hasDoc;
            txtRepo.Visible        = hasDoc;
            btnSaveRepo.Visible    = hasDoc;
            // Clear appears only when there is a saved URL to clear.
            btnClearRepo.Visible   = hasDoc && hasRepo;
            // Refresh is shown only for documents that CanRegenerateDoc accepts.
            btnDocRefresh.Visible  = hasDoc && MainForm.CanRegenerateDoc(owner._currentDocKey);
            // RFC validation depends on the key alone, not on hasDoc, and appears only for the
            // policy and practice statement documents.
            btnValidateRfc.Visible = owner._currentDocKey == "cp_policy" || owner._currentDocKey == "cps_statement";
        }

        // Lays the toolbar out right to left; the title takes the remaining width.
        internal void LayoutDocToolbar()
        {
            // A zero or negative width, as before the first layout, leaves the positions
            // unchanged.
            int width = pnlDocToolbar.ClientSize.Width;
            if (width <= 0) return;
            // This centres the 26-pixel-high controls vertically; a 40-pixel client height gives
            // top = 7.
            int top = (pnlDocToolbar.ClientSize.Height - 26) / 2;
            // Placement starts 8 pixels in from the right edge, and each visible control moves x
            // left by its width plus a gap.
            int x = width - 8;

            if (btnValidateRfc.Visible)
            {
                x -= btnValidateRfc.Width;
                btnValidateRfc.Location = new Point(x, top);
                x -= 6;
            }
            if (btnClearRepo.Visible)
            {
                x -= btnClearRepo.Width;
                btnClearRepo.Location = new Point(x, top);
                x -= 2;
            }
            if (btnSaveRepo.Visible)
            {
                x -= btnSaveRepo.Width;
                btnSaveRepo.Location = new Point(x, top);
                x -= 4;
            }
            if (txtRepo.Visible)
            {
                x -= txtRepo.Width;
                txtRepo.Location = new Point(x, top + 1);
                x -= 4;
            }
            if (lblRepo.Visible)
            {
                // The label is placed by its measured text width rather than by its control width.
                int labelWidth = TextRenderer.MeasureText(lblRepo.Text, lblRepo.Font).Width;
                x -= labelWidth;
                lblRepo.Location = new Point(x, top + 5);
                x -= 8;
            }
            if (btnPdf.Visible)
            {
                x -= btnPdf.Width;
                btnPdf.Location = new Point(x, top);
                x -= 4;
            }
            if (btnWord.Visible)
            {
                x -= btnWord.Width;
                btnWord.Location = new Point(x, top);
                x -= 8;
            }
            if (btnDocRefresh.Visible)
            {
                x -= btnDocRefresh.Width;
                btnDocRefresh.Location = new Point(x, top);
                x -= 6;
            }
            // The title fills from the left margin up to the leftmost placed control, but is never
            // narrower than 60. For example, if x ends at 300, the title is 292 wide.
            lblDocTitle.Location = new Point(8, top + 3);
            lblDocTitle.Width    = Math.Max(60, x - 8);
        }

        internal void DocToolbar_Resize(object? sender, EventArgs e)
        {
            // Any resize of the toolbar re-runs the right-to-left placement.
            LayoutDocToolbar();
        }

        /// <summary>
        /// Only acts when the browser lands on its built-in error page. Successful repository loads
        /// are left untouched.
        /// </summary>
        internal void Wb_DocumentCompleted(object? sender, WebBrowserDocumentCompletedEventArgs es)
        {
            // Check if WebBrowser was redirected to an error page
            // (res://ieframe.dll/navcancl.htm or similar) — means URL was unreachable
            if (es.Url != null && es.Url.ToString().StartsWith("res://ieframe.dll/", StringComparison.OrdinalIgnoreCase))
            {
                // HTTP load failed at the browser level — fall back to embedded doc
                bool isFrW = Lang.IsFrench;
                // The warning is in the UI language and names the URL that failed.
                string warnW = (isFrW
                    ? "Document du référentiel non accessible : "
                    : "Repository document not accessible: ") + owner._currentDocRepoUrl;
                // The embedded version of the same document is used, in the matching language.
                string embW = isFrW ? owner.GetDocContentFr(owner._currentDocKey)
                                    : owner.GetDocContent(owner._currentDocKey);
                // The embedded content is rendered to HTML, with the warning passed in alongside
                // it.
                wb.DocumentText = MainForm.DocContentToHtml(embW, warnW);
                // The browser is shown in place of the rich text view so the fallback is visible.
                wb.Visible = true; rtfDoc.Visible = false;
            }
        }
    }
}

public partial class MainForm
{
    private sealed partial class DocumentationTabScope
    {
        public Button btnClearRepo;
        public Button btnDocRefresh;
        public Button btnPdf;
        public Button btnSaveRepo;
        public Button btnValidateRfc;
        public Button btnWord;
        public Label lblDocTitle;
        public Label lblRepo;
        /// <summary>
        /// LayoutDocToolbar reads this panel's client size to place the toolbar controls.
        /// </summary>
        public Panel pnlDocToolbar;
        public RichTextBox rtfDoc;
        /// <summary>
        /// Split_Layout sets this the first time the container is wide enough, so the splitter is
        /// never reset later.
        /// </summary>
        public bool splitInitialized;
        public TextBox txtRepo;
    }
}

public partial class MainForm
{
    private sealed partial class DocumentationTabScope
    {
        /// <summary>
        /// The main form whose _currentDoc* fields drive the toolbar state and the fallback
        /// content.
        /// </summary>
        public MainForm owner;
        public SplitContainer split;
        public WebBrowser wb;
        public Button activeBtn;
        public List<Panel> allSectionPanels = new();
    }
}

public partial class MainForm
{
    /// <summary>
    /// The Generate Documents dialog of the documentation tab: the organisation, date and language
    /// every document of one batch shares, the server map the recovery guides are chosen from, the
    /// checklist (header rows carry a null entry in clbMeta) and the output folder.
    /// </summary>
    private sealed partial class DocIdxEntry
    {
        public DocumentationTabScope page;
        public string org;
        public string date;
        public bool fr;
        /// <summary>
        /// The values of this map are passed to AppSettings.HasRole when deciding which role
        /// sections to include.
        /// </summary>
        public Dictionary<string, string> pkiSrvMap;
        public Form dlgForm;
        public CheckedListBox clb;
        /// <summary>
        /// Index-aligned with clb.Items. A null marks a header row, and a value is (display name,
        /// file key, builder).
        /// </summary>
        public List<(string, string, Func<string>)?> clbMeta;
        public HashSet<int> headerIdxs;
        public Panel pnlCTop;
        public Button btnSelAll;
        public Button btnSelNone;
        public Panel pnlFolder;
        public TextBox txtFold;
        public Button btnBrowseF;
        public Panel pnlCBtns;
        public Label lblStatus;
        public Button btnGen;
        public Button btnCnl;

        /// <summary>
        /// Inside this class, Form names this property rather than the WinForms type, so every
        /// Form.X call reaches the owning MainForm.
        /// </summary>
        private MainForm Form => page.owner;

        /// <summary>True when any configured server carries the role.</summary>
        internal bool AnyServerHasRole(string role) => pkiSrvMap.Any(kv => AppSettings.HasRole(kv.Value, role));

        // The fixed guides, built for this batch's organisation, date and language.
        internal string BuildPkiMaintenance() => Form.DocBuild_PkiMaintenance(org, date, fr);
        internal string BuildPkiSecurity() => Form.DocBuild_PkiSecurity(org, date, fr);
        internal string BuildPkiTechnical() => Form.DocBuild_PkiTechnical(org, date, fr);
        internal string BuildPkiUsage() => Form.DocBuild_PkiUsage(org, date, fr);
        internal string BuildPqcRoadmap() => Form.DocBuild_PqcRoadmap(org, date, fr);
        internal string BuildCertRequest() => Form.DocBuild_CertRequest(org, date, fr);
        internal string BuildDrOverview() => Form.DocBuild_DrOverview(org, date, fr);
        internal string BuildDrChecklist() => Form.DocBuild_DrChecklist(org, date, fr);
        internal string BuildDrComms() => Form.DocBuild_DrComms(org, date, fr);
        internal string BuildOfflineAccess() => Form.DocBuild_OfflineAccess(org, date, fr);
        internal string BuildCpPolicy() => Form.DocBuild_CpPolicy(org, date, fr);
        internal string BuildCpsStatement() => Form.DocBuild_CpsStatement(org, date, fr);

        /// <summary>A list index is a group header when it has no document entry.</summary>
        internal bool IsHeaderIndex(int i) => clbMeta[i] == null;

        /// <summary>Header rows cannot be ticked.</summary>
        internal void BlockHeaderItemCheck(object? sender, ItemCheckEventArgs e)
        {
            // Setting NewValue back to CurrentValue cancels the change, so header rows stay
            // unticked.
            if (headerIdxs.Contains(e.Index)) e.NewValue = e.CurrentValue;
        }

        internal void PnlCTop_SizeChanged(object? sender, EventArgs e)
        {
            // None sits 12 pixels from the right edge, with All 4 pixels to its left. For example,
            // at width 560, None is at 502 and All at 452.
            btnSelNone.Location = new Point(pnlCTop.Width - btnSelNone.Width - 12, 8);
            btnSelAll.Location  = new Point(btnSelNone.Left - btnSelAll.Width - 4, 8);
        }

        internal void PnlFolder_SizeChanged(object? sender, EventArgs e)
        {
            btnBrowseF.Location = new Point(pnlFolder.Width - btnBrowseF.Width - 12, 18);
            txtFold.Location    = new Point(12, 19);
            // The text box stretches to 6 pixels short of Browse, with a minimum width of 60. At
            // width 544, Browse is at 458 and the box is 440 wide.
            txtFold.Width       = Math.Max(60, btnBrowseF.Left - 12 - 6);
        }

        internal void PnlCBtns_SizeChanged(object? sender, EventArgs e)
        {
            btnCnl.Location = new Point(pnlCBtns.Width - btnCnl.Width - 12, 8);
            // Generate sits 8 pixels to the left of Cancel, which keeps a 12-pixel right margin.
            btnGen.Location = new Point(btnCnl.Left - btnGen.Width - 8, 8);
        }

        /// <summary>The Generate button counts the ticked documents and needs an output folder.</summary>
        internal void UpdateGenerateButton()
        {
            // Header rows never count, even though their index is in range.
            int n = Enumerable.Range(0, clbMeta.Count).Count(i => clbMeta[i] != null && clb.GetItemChecked(i));
            btnGen.Text    = n == 0 ? "Generate" : $"Generate ({n} selected)";
            // Generate also needs a non-blank folder; the folder's existence is checked only on
            // click.
            btnGen.Enabled = n > 0 && !string.IsNullOrWhiteSpace(txtFold.Text);
        }

        /// <summary>ItemCheck fires before the tick changes, so the count is taken afterwards.</summary>
        internal void Clb_ItemCheck(object? sender, ItemCheckEventArgs e) => dlgForm.BeginInvoke(new Action(UpdateGenerateButton));

        /// <summary>
        /// Typing or clearing the folder path re-evaluates whether Generate is enabled.
        /// </summary>
        internal void TxtFold_TextChanged(object? sender, EventArgs e) => UpdateGenerateButton();

        internal void BtnSelAll_Click(object? sender, EventArgs e) => SetAll(true);

        internal void BtnSelNone_Click(object? sender, EventArgs e) => SetAll(false);

        private void SetAll(bool check)
        {
            // Each SetItemChecked raises ItemCheck, so one deferred count update is queued per
            // document row.
            for (int i = 0; i < clbMeta.Count; i++)
                if (!headerIdxs.Contains(i)) clb.SetItemChecked(i, check);
        }

        internal void BtnBrowseF_Click(object? sender, EventArgs e)
        {
            using var fbd = new FolderBrowserDialog { Description = "Select output folder" };
            // The browser opens at the typed folder only when that folder already exists.
            if (!string.IsNullOrEmpty(txtFold.Text) && Directory.Exists(txtFold.Text))
                fbd.SelectedPath = txtFold.Text;
            // The path changes only on OK, and a cancelled browse keeps the typed text.
            if (fbd.ShowDialog(dlgForm) == DialogResult.OK) { txtFold.Text = fbd.SelectedPath; UpdateGenerateButton(); }
        }

        internal void BtnCnl_Click(object? sender, EventArgs e) => dlgForm.Close();

        /// <summary>
        /// Generate: each ticked document is built and written as a Word file (key + ".docx") into
        /// the output folder; one failure is reported and the rest go on.
        /// </summary>
        internal async void BtnGen_Click(object? sender, EventArgs e)
        {
            string folder = txtFold.Text.Trim();
            // A trimmed empty folder does nothing, as a guard for when the button is enabled with
            // only whitespace.
            if (string.IsNullOrEmpty(folder)) return;
            // The selection keeps checklist order, so the documents are generated group by group.
            var selected = Enumerable.Range(0, clbMeta.Count)
                .Where(i => clbMeta[i] != null && clb.GetItemChecked(i))
                .Select(i => clbMeta[i]!.Value)
                .ToList();
            if (selected.Count == 0) return;
            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // already exists. Any failure is shown and stops the batch before anything is
            // generated.
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex)
            {
                AppDialog.Show(dlgForm, "Cannot create output folder:\n" + ex.Message, "Folder Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Form._userSettings.DarkMode);
                return;
            }
            // Both buttons are disabled so the batch cannot be started twice or the dialog closed
            // while it runs.
            btnGen.Enabled = false; btnCnl.Enabled = false;
            // The status label is passed in for progress. Only the summary message from the result
            // is used, and it is shown before the dialog closes.
            var (_, msg) = await Form.GenerateDocxDocumentsAsync(dlgForm, lblStatus, selected, folder, org);
            AppDialog.Show(dlgForm, msg, "Generate Complete", MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, Form._userSettings.DarkMode);
            dlgForm.Close();
        }
    }
}
