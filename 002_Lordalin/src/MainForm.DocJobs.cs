/*
 * Supports the documentation tab and its document builders with small state and helper classes
 * nested in MainForm. A document-button click restyles the buttons and stores the chosen key and
 * an empty selection for each flyout on the owning form. It shows only the flyout tied to that
 * key, resolves the repository URL, and then displays the page. The other classes are used by the
 * builders: role-based applicability checks, job objects that pass the stored organisation, date
 * and language flag to the form's DocBuild methods, English/French text pickers, case-insensitive
 * filters and matchers, and row builders that pad Markdown table cells to widths held in fields. A
 * loading spinner and a clickable tile also keep their event state here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

// ─── Main Window ──────────────────────────────────────────────────────────────────────────────────

public partial class MainForm : Form
{
    private sealed partial class DocButtonHandler
    {
        /// <summary>
        /// Runs in four stages. It restores the previously active button's style, styles this
        /// button as active, records the key and title, and then walks eight flyout blocks. Each
        /// block either clears and repopulates the flyout for this key or hides it and drops its
        /// selection. Finally it resolves the repository URL and shows the page.
        /// </summary>
        internal void OnDocButtonClick(object? sender, EventArgs e)
        {
            // On the first click no button is active yet, so the restore step is skipped.
            if (docTab.activeBtn != null)
            {
                // Resets the previous button to the inactive look (transparent, dark blue text,
                // regular font) before the new one is highlighted.
                docTab.activeBtn.BackColor = Color.Transparent;
                docTab.activeBtn.ForeColor = Color.FromArgb(30, 60, 120);
                docTab.activeBtn.Font = new Font("Segoe UI", 9.0f);
            }
            // The new button becomes the one restyled on the next click.
            docTab.activeBtn = btn;
            btn.BackColor = Color.FromArgb(44, 100, 170);
            btn.ForeColor = Color.White;
            btn.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            docTab.owner._currentDocKey = capturedKey;
            docTab.lblDocTitle.Text = Lang.T(capturedTitle);
            // capturedKey is a single string, so at most one of the eight blocks takes its show
            // branch, and every other flyout is hidden. For example, "cdp_deploy" leaves only
            // pnlCdpFlyout visible and sets the seven other active flyout buttons to null.
            if (capturedKey == "ca_deployment")
            {
                // The selection is cleared in both branches, so choosing any document, even the
                // same one again, drops an earlier CA choice.
                docTab.owner._currentDocCaName = "";
                docTab.PopulateCaFlyout();
                docTab.pnlCaFlyout.Visible = true;
            }
            else
            {
                docTab.pnlCaFlyout.Visible = false;
                docTab.owner._currentDocCaName = "";
                docTab.activeCaBtn = null;
            }
            if (capturedKey == "cews_deploy")
            {
                docTab.owner._currentDocCewsServer = "";
                docTab.PopulateCewsFlyout();
                docTab.pnlCewsFlyout.Visible = true;
            }
            else
            {
                docTab.pnlCewsFlyout.Visible = false;
                docTab.owner._currentDocCewsServer = "";
                docTab.activeCewsBtn = null;
            }
            if (capturedKey == "ceps_deploy")
            {
                docTab.owner._currentDocCepsServer = "";
                docTab.PopulateCepsFlyout();
                docTab.pnlCepsFlyout.Visible = true;
            }
            else
            {
                docTab.pnlCepsFlyout.Visible = false;
                docTab.owner._currentDocCepsServer = "";
                docTab.activeCepsBtn = null;
            }
            if (capturedKey == "ndes_deploy")
            {
                docTab.owner._currentDocNdesServer = "";
                docTab.PopulateNdesFlyout();
                docTab.pnlNdesFlyout.Visible = true;
            }
            else
            {
                docTab.pnlNdesFlyout.Visible = false;
                docTab.owner._currentDocNdesServer = "";
                docTab.activeNdesBtn = null;
            }
            if (capturedKey == "ocsp_deploy")
            {
                docTab.owner._currentDocOcspServer = "";
                docTab.PopulateOcspFlyout();
                docTab.pnlOcspFlyout.Visible = true;
            }
            else
            {
                docTab.pnlOcspFlyout.Visible = false;
                docTab.owner._currentDocOcspServer = "";
                docTab.activeOcspBtn = null;
            }
            if (capturedKey == "cdp_deploy")
            {
                docTab.owner._currentDocCdpServer = "";
                docTab.PopulateCdpFlyout();
                docTab.pnlCdpFlyout.Visible = true;
            }
            else
            {
                docTab.pnlCdpFlyout.Visible = false;
                docTab.owner._currentDocCdpServer = "";
                docTab.activeCdpBtn = null;
            }
            if (capturedKey == "template_deploy")
            {
                docTab.owner._currentDocTmplName = "";
                docTab.PopulateTmplFlyout();
                docTab.pnlTmplFlyout.Visible = true;
            }
            else
            {
                docTab.pnlTmplFlyout.Visible = false;
                docTab.owner._currentDocTmplName = "";
                docTab.activeTmplBtn = null;
            }
            if (capturedKey == "pki_maintenance")
            {
                docTab.owner._currentDocMaintTask = "";
                docTab.PopulateMaintFlyout();
                docTab.pnlMaintFlyout.Visible = true;
            }
            else
            {
                docTab.pnlMaintFlyout.Visible = false;
                docTab.owner._currentDocMaintTask = "";
                docTab.activeMaintBtn = null;
            }
            // The repository URL is resolved in order: the saved per-document URL, then the
            // survey-map entry, then the document shipped in the docs folder, then "". A value that is blank or only
            // whitespace counts as missing at each step.
            string savedUrl = AppSettings.LoadDocRepoUrl(capturedKey);
            // Because of short-circuit evaluation, the survey map is consulted only when no saved
            // URL exists, or the saved one is blank.
            if (string.IsNullOrWhiteSpace(savedUrl) && docTab.docSurveyMap.TryGetValue(capturedKey, out string? surveyRoleKey))
            {
                savedUrl = surveyRoleKey;
            }

            if (string.IsNullOrWhiteSpace(savedUrl))
            {
                // A null result from the keyword search becomes "", so the text box and owner
                // field never receive null.
                savedUrl = FindDocByKeywords(capturedKey) ?? "";
            }

            // The text box and the owner's current URL get the same value before the link and
            // state refreshes run, so both refreshes see the resolved URL.
            docTab.txtRepo.Text = savedUrl;
            docTab.owner._currentDocRepoUrl = savedUrl;
            docTab.RefreshRepoLink();
            docTab.RefreshRepoState();
            docTab.ShowDocPage(capturedKey, false);
        }
    }

    /// <summary>
    /// Decides whether a documentation entry should be offered, based on the role strings of the
    /// collected PKI servers.
    /// </summary>
    private sealed class DocApplicability
    {
        public Dictionary<string, string> _pkiServers; public DocumentationTabScope page;
        internal bool HasServerWithRole(string role)
        {
            // Returns true if any server's role value passes AppSettings.HasRole. An empty
            // dictionary always gives false.
            return _pkiServers.Any(kv => AppSettings.HasRole(kv.Value, role));
        }
        internal bool IsDocApplicable((string Key, string Name, string Desc, bool IsInfo) t)
        {
            // Keys not listed here fall to the default and always apply. CA deployment also
            // applies when CAs or health data were collected, even with no CA role. For example,
            // servers holding only the "OCSP" role make ocsp_deploy applicable but cdp_deploy not.
            return t.Key switch
            {
                "ca_deployment" => HasServerWithRole("Issuing CA") || HasServerWithRole("Root CA") || HasServerWithRole("Policy CA") || HasServerWithRole("Enterprise Root CA") || page.owner._caList.Count > 0 || page.owner._healthData.Count > 0,
                "cdp_deploy" => HasServerWithRole("CDP"),
                "cews_deploy" => HasServerWithRole("CEWS"),
                "ceps_deploy" => HasServerWithRole("CEPS"),
                "ndes_deploy" => HasServerWithRole("NDES"),
                "ocsp_deploy" => HasServerWithRole("OCSP"),
                "cawe_deploy" => HasServerWithRole("CAWE"),
                "hv_deploy" => HasServerWithRole("HV"),
                "db_deploy" => HasServerWithRole("DB"),
                _ => true
            };
        }
    }

    /// <summary>
    /// Stores a CA name and the shared index entry. Build passes the entry's organisation, date and
    /// language flag, plus that name, to the form's CA deployment builder.
    /// </summary>
    private sealed class CaDocJob
    {
        public string n; public DocIdxEntry entry;
        internal string Build() => entry.page.owner.DocBuild_CaDeployment(entry.org, entry.date, entry.fr, n);
    }

    private sealed class CdpDocJob
    {
        /// <summary>
        /// The server name in s selects which CDP server the document describes.
        /// </summary>
        public string s; public DocIdxEntry entry;
        internal string Build() => entry.page.owner.DocBuild_CdpDeploy(entry.org, entry.date, entry.fr, s);
    }

    private sealed class CewsDocJob
    {
        /// <summary>
        /// Same pattern for CEWS: s is the server passed to the builder.
        /// </summary>
        public string s; public DocIdxEntry entry;
        internal string Build() => entry.page.owner.DocBuild_CewsDeploy(entry.org, entry.date, entry.fr, s);
    }

    private sealed class CepsDocJob
    {
        /// <summary>
        /// Same pattern for CEPS, with s as the target server.
        /// </summary>
        public string s; public DocIdxEntry entry;
        internal string Build() => entry.page.owner.DocBuild_CepsDeploy(entry.org, entry.date, entry.fr, s);
    }

    private sealed class NdesDocJob
    {
        /// <summary>
        /// Same pattern for NDES, with s as the target server.
        /// </summary>
        public string s; public DocIdxEntry entry;
        internal string Build() => entry.page.owner.DocBuild_NdesDeploy(entry.org, entry.date, entry.fr, s);
    }

    private sealed class OcspDocJob
    {
        /// <summary>
        /// Same pattern for OCSP, with s as the target server.
        /// </summary>
        public string s; public DocIdxEntry entry;
        internal string Build() => entry.page.owner.DocBuild_OcspDeploy(entry.org, entry.date, entry.fr, s);
    }

    private sealed class TemplateDocJob
    {
        /// <summary>
        /// Here n is the template name handed to the template deployment builder.
        /// </summary>
        public string n; public DocIdxEntry entry;
        internal string Build() => entry.page.owner.DocBuild_TemplateDeploy(entry.org, entry.date, entry.fr, n);
    }

    // ── Loading overlay ────────────────────────────────────────────────────

    private sealed class SpinnerState
    {
        /// <summary>
        /// Holds the overlay panel, the lock and spinner labels, the current frame index, the base
        /// label text, and the timer that advances frames.
        /// </summary>
        public Panel pnlSpin; public Label lockLbl; public Label spinLabel; public int spinIdx; public string labelText; public System.Windows.Forms.Timer spinTimer;
        internal void CenterSpinner()
        {
            // A zero-sized panel has not been laid out yet, so there is no meaningful center to
            // place the labels around.
            if (pnlSpin.Width <= 0 || pnlSpin.Height <= 0) return;
            var cx = pnlSpin.Width / 2; var cy = pnlSpin.Height / 2;
            // The lock label is centered and raised 10 px, and the spinner label is centered 8 px
            // below it. For example, a 400×300 panel with a 40×40 lock label puts the lock at
            // (180,120) and the spinner label at y = 168.
            lockLbl.Location = new Point(cx - lockLbl.Width / 2, cy - lockLbl.Height / 2 - 10);
            spinLabel.Location = new Point(cx - spinLabel.Width / 2, lockLbl.Bottom + 8);
        }
        internal void OnSpinPanelResize(object? a, EventArgs b) => CenterSpinner();
        internal void OnSpinPanelShown(object? a, EventArgs b)
        {
            // The handler can fire while the panel is hidden; positioning is deferred until it is
            // visible.
            if (!pnlSpin.Visible) return;
            // Copies the parent's background so the overlay blends with whatever it covers.
            if (pnlSpin.Parent != null) pnlSpin.BackColor = pnlSpin.Parent.BackColor;
            CenterSpinner();
        }
        internal void OnSpinTick(object? a, EventArgs b)
        {
            // The modulo wraps the index. With 4 frames, index 3 goes back to 0.
            spinIdx = (spinIdx + 1) % _spinFrames.Length;
            spinLabel.Text = labelText + _spinFrames[spinIdx];
            // Re-centers on every tick while visible, so the label stays centered if the new text
            // changes its size.
            if (pnlSpin.Visible) CenterSpinner();
        }
        /// <summary>
        /// The timer is disposed together with the panel, so it stops ticking once the overlay is
        /// gone.
        /// </summary>
        internal void OnSpinPanelDisposed(object? a, EventArgs b) => spinTimer.Dispose();
    }

    // ─── DOCUMENTATION: CA DEPLOYMENT ───────────────────────────────────────────

    private sealed class CaDocContext
    {
        /// <summary>
        /// colls maps server names to collected data, fr picks French text, and caFilter names the
        /// CA a document is limited to.
        /// </summary>
        public Dictionary<string, ServerCollectionData> colls; public bool fr; public string caFilter;
        internal string ReadCaRegStr(string srv, string caName, string val)
        {
            // Returns null for a server with no collected data. Otherwise it reads the value under
            // that CA's CertSvc configuration key.
            if (!colls.TryGetValue(srv, out var dat)) return null;
            return dat.RegStr(@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration\" + caName, val);
        }
        internal int? ReadCaRegDword(string srv, string caName, string val)
        {
            if (!colls.TryGetValue(srv, out var dat)) return null;
            return dat.RegDword(@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration\" + caName, val);
        }
        internal IReadOnlyList<string> ReadCaRegMultiStr(string srv, string caName, string val)
        {
            // Unlike the single-value readers, an unknown server yields an empty list rather than
            // null.
            if (!colls.TryGetValue(srv, out var dat)) return Array.Empty<string>();
            return dat.RegMultiStr(@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration\" + caName, val);
        }
        internal string ReadCaPolicyInf(string srv)
        {
            if (!colls.TryGetValue(srv, out var dat)) return null;
            // Content that is missing or only whitespace becomes null; anything else is returned
            // trimmed.
            return string.IsNullOrWhiteSpace(dat.CaPolicyInfContent) ? null : dat.CaPolicyInfContent.Trim();
        }
        internal (int, string) GetCaKeyInfo(string srv, string caName)
        {
            if (!colls.TryGetValue(srv, out var dat)) return (0, "");
            // Matches certificates whose subject contains the CA name anywhere, so "Corp CA" also
            // matches "Corp CA 2". The largest key size wins, and (0, "") means no match or no
            // server data.
            var rootCert = dat.CertificateEntries.Where(e => e.Subject.Contains(caName, StringComparison.OrdinalIgnoreCase)).OrderByDescending(e => e.KeySize).FirstOrDefault();
            return rootCert == null ? (0, "") : (rootCert.KeySize, rootCert.KeyAlgorithm);
        }
        internal string Tr(string en, string fr2)
        {
            // The language flag alone decides which of the two strings is returned.
            if (!fr) return en;
            return fr2;
        }
        internal bool IsFilteredCa(CaHealthData h)
        {
            return h.CAName.Equals(caFilter, StringComparison.OrdinalIgnoreCase);
        }
    }

    // ─── DOCUMENTATION: CDP DEPLOYMENT ──────────────────────────────────────────

    private sealed class CdpSatelliteMatch
    {
        /// <summary>
        /// caName and caConfig identify the CA being documented; satellites are tested against
        /// both.
        /// </summary>
        public string caName; public string caConfig;
        internal bool IsSameCa(CaInfo c)
        {
            return c.CAName == caName;
        }
        /// <summary>
        /// Finds the CA configuration a satellite points to. NDES servers are read from the MSCEP
        /// registry value first. Otherwise the web.config files are scanned with three patterns,
        /// and the first file and pattern that match win. The found value is then compared with
        /// this CA.
        /// </summary>
        internal bool ServesCa(string satRole2, ServerCollectionData satData)
        {
            string satCaConfig = null;
            // Only servers holding the NDES role have their MSCEP registry value read.
            if (AppSettings.HasRole(satRole2, "NDES")) satCaConfig = satData.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "CAConfig");
            if (satCaConfig == null)
            {
                foreach (var webConfigContent in satData.WebConfigFiles.Values)
                {
                    // Element form, where the CA configuration is the text between CAConfig tags.
                    var m = System.Text.RegularExpressions.Regex.Match(webConfigContent, @"<CAConfig[^>]*>\s*([^<]+)\s*</CAConfig>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success) { satCaConfig = m.Groups[1].Value.Trim(); break; }
                    // appSettings form with key "CA" or "CAConfig" written before value.
                    m = System.Text.RegularExpressions.Regex.Match(webConfigContent, @"<add\s[^>]*key=""CA(?:Config)?""[^>]*value=""([^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success) { satCaConfig = m.Groups[1].Value.Trim(); break; }
                    // The same appSettings entry with value written before key.
                    m = System.Text.RegularExpressions.Regex.Match(webConfigContent, @"<add\s[^>]*value=""([^""]+)""[^>]*key=""CA(?:Config)?""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success) { satCaConfig = m.Groups[1].Value.Trim(); break; }
                }
            }
            if (string.IsNullOrEmpty(satCaConfig))
            {
                // With no configuration found, only a server that has NDES but neither CEWS nor
                // CEPS counts as serving the CA. For example, NDES alone gives true, while NDES
                // plus CEWS gives false.
                return AppSettings.HasRole(satRole2, "NDES") && !AppSettings.HasAnyRole(satRole2, new[] { "CEWS", "CEPS" });
            }
            // The match is case-insensitive containment in either direction. For example, caName
            // "Issuing CA" matches a satellite value of "PKI01\Issuing CA", and so does a caConfig
            // that contains the satellite value.
            return satCaConfig.IndexOf(caName, StringComparison.OrdinalIgnoreCase) >= 0 || satCaConfig.IndexOf(caConfig, StringComparison.OrdinalIgnoreCase) >= 0 || caConfig.IndexOf(satCaConfig, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    // ─── DOCUMENTATION: CEWS DEPLOYMENT ─────────────────────────────────────────

    private sealed class CewsDocContext
    {
        /// <summary>
        /// fr picks French text, and serverFilter names the one server a document is limited to.
        /// </summary>
        public bool fr; public string serverFilter;
        internal string Tr(string en, string fr2)
        {
            if (!fr) return en;
            return fr2;
        }
        internal bool IsFilteredServer(string s)
        {
            return s.Equals(serverFilter, StringComparison.OrdinalIgnoreCase);
        }
    }
    private sealed class CewsBindingContext
    {
        /// <summary>
        /// Only the entry's thumbprint is normalised (spaces removed, upper-cased), so
        /// httpsBindingThumbs must already hold that form for matches to succeed.
        /// </summary>
        public List<string> httpsBindingThumbs; public ServerCollectionData c;
        internal bool IsBoundCert(CertificateEntry e)
        {
            return httpsBindingThumbs.Contains(e.Thumbprint.Replace(" ", "").ToUpperInvariant());
        }
        /// <summary>
        /// The tuple's fourth element is treated as a web.config lookup key; empty keys and keys
        /// absent from the collected files are rejected.
        /// </summary>
        internal bool HasWebConfig((string Path, string _1, string _2, string _3) e)
        {
            return !string.IsNullOrEmpty(e._3) && c.WebConfigFiles.ContainsKey(e._3);
        }
    }
    private sealed class CewsAuthUrlMatch
    {
        public string authType;
        internal bool Matches(string u)
        {
            // Any URL containing "CES_" matches regardless of authType. The comparison is
            // case-insensitive.
            return u.IndexOf(authType, StringComparison.OrdinalIgnoreCase) >= 0 || u.IndexOf("CES_", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
    private sealed class CewsAuthUrlMatch2
    {
        public string authType2;
        internal bool Matches(string u)
        {
            // Behaves the same as CewsAuthUrlMatch, using authType2.
            return u.IndexOf(authType2, StringComparison.OrdinalIgnoreCase) >= 0 || u.IndexOf("CES_", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    // ─── DOCUMENTATION: CEPS DEPLOYMENT --------------------------------------─

    private sealed class CepsDocContext
    {
        public bool fr; public string serverFilter;
        internal string Tr(string en, string fr2)
        {
            if (!fr) return en;
            return fr2;
        }
        internal bool IsFilteredServer(string s)
        {
            return s.Equals(serverFilter, StringComparison.OrdinalIgnoreCase);
        }
    }

    // ─── DOCUMENTATION: IIS DEPLOYMENT FOR PKI HTTP ENDPOINTS ─────────────

    private sealed class IisDocContext
    {
        public bool fr; public string serverFilter;
        internal string Tr(string en, string fr2)
        {
            if (!fr) return en;
            return fr2;
        }
        internal bool IsFilteredServer(string s)
        {
            return s.Equals(serverFilter, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Same language and server-filter helpers as IisDocContext, kept as a separate instance.
    /// </summary>
    private sealed class IisServerContext
    {
        public bool fr; public string serverFilter;
        internal string Tr(string en, string fr2)
        {
            if (!fr) return en;
            return fr2;
        }
        internal bool IsFilteredServer(string s)
        {
            return s.Equals(serverFilter, StringComparison.OrdinalIgnoreCase);
        }
    }
    private sealed class IisCertContext
    {
        /// <summary>
        /// httpsThumb is the bound HTTPS thumbprint, sslThumbNorm its normalised form, and sslCert
        /// the matching certificate entry.
        /// </summary>
        public string httpsThumb; public string sslThumbNorm; public CertificateEntry sslCert;
        internal bool IsHttpsCert(CertificateEntry e)
        {
            // Spaces are stripped only from httpsThumb, so entry thumbprints are expected without
            // spaces.
            return e.Thumbprint.Equals(httpsThumb.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }
        internal bool IsEnrollmentAgentCert(CertificateEntry e)
        {
            // An enrollment agent certificate must pass four checks. It must sit in the machine
            // personal store (under any of the listed store names), carry the Certificate Request
            // Agent purpose by name or OID, differ from the SSL certificate when one is known, and
            // not be flagged expired.
            if ((e.Store.Equals("My", StringComparison.OrdinalIgnoreCase) || e.Store.Equals(@"LocalMachine\My", StringComparison.OrdinalIgnoreCase) || e.Store.Equals("MY", StringComparison.OrdinalIgnoreCase)) && (e.Purpose.Contains("Certificate Request Agent", StringComparison.OrdinalIgnoreCase) || e.Purpose.Contains("1.3.6.1.4.1.311.20.2.1", StringComparison.Ordinal)) && (string.IsNullOrEmpty(sslThumbNorm) || !e.Thumbprint.Replace(" ", "").Equals(sslThumbNorm, StringComparison.OrdinalIgnoreCase)) && !e.IsExpired)
            {
                // An unparseable ValidTo is treated as still valid; a parsed date must not lie
                // before the current UTC time.
                return !DateTime.TryParse(e.ValidTo, out var exp) || exp >= DateTime.UtcNow;
            }
            return false;
        }
        internal bool IsSslTemplate(CertificateTemplate t)
        {
            // A template without an OID never matches. sslCert must be set before this is called.
            return t.OID?.Equals(sslCert.Template, StringComparison.OrdinalIgnoreCase) ?? false;
        }
    }

    private sealed class MscepPoolMatch
    {
        public IisService.AppInfo mscepApp;
        internal bool IsMscepPool(IisService.AppPoolInfo p)
        {
            // Identifies the application pool the MSCEP application runs in, by case-insensitive
            // name.
            return p.Name.Equals(mscepApp.AppPool, StringComparison.OrdinalIgnoreCase);
        }
    }

    // ─── DOCUMENTATION: NDES DEPLOYMENT ─────────────────────────────────────────

    private sealed class CertTemplateMatch
    {
        public CertificateEntry cert;
        internal bool IsCertTemplate(CertificateTemplate t)
        {
            // Links a certificate to its template by OID; templates with a null OID are skipped.
            return t.OID?.Equals(cert.Template, StringComparison.OrdinalIgnoreCase) ?? false;
        }
    }
    private sealed class RaCertTemplateMatch
    {
        public CertificateEntry _raCert;
        internal bool IsRaCertTemplate(CertificateTemplate t)
        {
            // Same OID matching, applied to the RA certificate.
            return t.OID?.Equals(_raCert.Template, StringComparison.OrdinalIgnoreCase) ?? false;
        }
    }

    private sealed class TemplateAclContext
    {
        /// <summary>
        /// tmplName selects the template whose ACL is printed, and sb receives the table rows.
        /// </summary>
        public bool fr; public string tmplName; public StringBuilder sb;
        internal string Tr(string en, string fr2)
        {
            if (!fr) return en;
            return fr2;
        }
        internal bool IsSelectedTemplate(CertificateTemplate x)
        {
            return x.DisplayName.Equals(tmplName, StringComparison.OrdinalIgnoreCase);
        }
        internal string BuildAclHeader(ref TemplateAclColumns col)
        {
            // The principal column uses PadCol to the computed width, so long names are cut with
            // "…". The fixed widths 5, 4, 5, 6 and 10 are the same ones AppendAclRow uses.
            return $"| {PadCol(Tr("Principal", "Principal"), col.colP)} | {Tr("F.Ctrl", "F.Ctrl"),-5} | {Tr("Read", "Lire"),-4} | {Tr("Write", "Écrire"),-5} | {Tr("Enroll", "Inscr."),-6} | {Tr("AutoEnroll", "AutoInscr."),-10} |";
        }
        internal void AppendAclRow((string Principal, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll) r, ref TemplateAclColumns col)
        {
            // Rows are appended straight to sb. For example, a principal granted only Read and
            // Enroll shows "✔" in those two cells and blanks elsewhere.
            sb.AppendLine($"| {PadCol(r.Principal, col.colP)} | {FlagCol(r.FullControl, 5)} | {FlagCol(r.Read, 4)} | {FlagCol(r.Write, 5)} | {FlagCol(r.Enroll, 6)} | {FlagCol(r.AutoEnroll, 10)} |");
        }
    }

    // ─── DOCUMENTATION: OCSP DEPLOYMENT ─────────────────────────────────────────

    private sealed class OcspDocContext
    {
        public bool fr; public string serverFilter;
        internal string Tr(string en, string fr2)
        {
            if (!fr) return en;
            return fr2;
        }
        internal bool IsFilteredServer(string s)
        {
            return s.Equals(serverFilter, StringComparison.OrdinalIgnoreCase);
        }
    }
    private sealed class OcspCertMatch
    {
        public string httpsThumb;
        internal bool IsHttpsCert(CertificateEntry e)
        {
            return e.Thumbprint.Equals(httpsThumb.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }
    }

    // ─── DOCUMENTATION: TEMPLATE DEPLOYMENT ──────────────────────────────────────

    private sealed class TemplateDocContext
    {
        /// <summary>
        /// fr selects French output.
        /// </summary>
        public bool fr;
        /// <summary>
        /// nc is the text written for any value that is unknown or not collected.
        /// </summary>
        public string nc;
        public MainForm form;
        internal string Tr(string en, string fr2)
        {
            if (!fr) return en;
            return fr2;
        }
        /// <summary>
        /// Looks up a template by display name or short name. If none is found, every field but the
        /// name is nc. A found template with no hash algorithm reports the SHA256 default label
        /// instead.
        /// </summary>
        internal (string Name, string Key, string Hash, string Val, string Use) DescribeTemplate(string name)
        {
            var tmpl = form._allTemplates.FirstOrDefault(x =>
                x.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                x.ShortName.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A missing template makes the comparison false, so the key column falls back to nc.
            var key = tmpl?.MinimumKeySize > 0 ? $"{tmpl.MinimumKeySize} bits" : nc;
            var hash = !string.IsNullOrEmpty(tmpl?.HashAlgorithm) ? tmpl.HashAlgorithm : (tmpl != null ? Tr("SHA256 (default)", "SHA256 (défaut)") : nc);
            var val = !string.IsNullOrEmpty(tmpl?.ValidityPeriod) ? tmpl.ValidityPeriod : nc;
            // At most two EKUs are shown, with "…" when more exist. For example, Server Auth,
            // Client Auth and Smart Card Logon give "Server Auth, Client Auth…".
            var use = tmpl?.ExtendedKeyUsages.Count > 0 ? string.Join(", ", tmpl.ExtendedKeyUsages.Take(2)) + (tmpl.ExtendedKeyUsages.Count > 2 ? "…" : "") : nc;
            return (name, key, hash, val, use);
        }
    }

    /// <summary>
    /// wN to wA are the column widths and must be set before FormatRow. inv1Queried tells whether
    /// activeCounts1 holds real counts.
    /// </summary>
    private sealed class TemplateInventoryTable
    {
        public bool inv1Queried;
        public Dictionary<string, int> activeCounts1;
        public int wN; public int wK; public int wH; public int wE; public int wA;
        public TemplateDocContext ctx;
        internal (string N, string K, string H, string U, string A) BuildRow(CertificateTemplate t)
        {
            var use = t.ExtendedKeyUsages.Count > 0
                ? string.Join(", ", t.ExtendedKeyUsages.Take(2)) + (t.ExtendedKeyUsages.Count > 2 ? "…" : "")
                : ctx.Tr("(any)", "(quelconque)");
            var key = t.MinimumKeySize > 0 ? $"{t.MinimumKeySize} bits" : ctx.nc;
            var hash = string.IsNullOrEmpty(t.HashAlgorithm) ? ctx.Tr("SHA256 (default)", "SHA256 (défaut)") : t.HashAlgorithm;
            // Without a query the count is unknown (nc). After a query, a template absent from the
            // counts shows "0".
            var act = inv1Queried ? (activeCounts1.TryGetValue(t.DisplayName, out var cnt) ? cnt.ToString() : "0") : ctx.nc;
            return (t.DisplayName, key, hash, use, act);
        }
        internal string FormatRow(string n, string k, string h, string e, string a)
        {
            // PadRight never truncates, so text longer than its width widens that cell. The last
            // column is right-aligned for numbers.
            return $"| {n.PadRight(wN)} | {k.PadRight(wK)} | {h.PadRight(wH)} | {e.PadRight(wE)} | {a.PadLeft(wA)} |";
        }
    }

    /// <summary>
    /// mN to mA are the column widths used by FormatRow, and miQueried tells whether miActiveCounts
    /// is filled.
    /// </summary>
    private sealed class TemplateIssuanceTable
    {
        public bool miQueried;
        public Dictionary<string, int> miActiveCounts;
        public int mN; public int mT; public int mV; public int mK; public int mA;
        public TemplateDocContext ctx;
        internal (string N, string T, string V, string K, string A) BuildRow(CertificateTemplate t)
        {
            // Bit value 2 of EnrollmentFlags is read as requiring manager approval.
            var l = (t.EnrollmentFlags & 2) != 0;
            var a = t.RASignatureCount > 0;
            var p = new List<string>();
            if (l) p.Add(ctx.Tr("Manager approval", "Approbation responsable"));
            if (a) p.Add(ctx.Tr($"RA sigs: {t.RASignatureCount}", $"Sig. AE : {t.RASignatureCount}"));
            // For example, approval set with 2 RA signatures gives "Manager approval + RA sigs:
            // 2"; with neither requirement the cell is empty.
            var tr = string.Join(" + ", p);
            var v = !string.IsNullOrEmpty(t.ValidityPeriod) ? t.ValidityPeriod : ctx.nc;
            var k = t.MinimumKeySize > 0 ? $"{t.MinimumKeySize} bits" : ctx.nc;
            var act = miQueried ? (miActiveCounts.TryGetValue(t.DisplayName, out var cnt) ? cnt.ToString() : "0") : ctx.nc;
            return (t.DisplayName, tr, v, k, act);
        }
        internal string FormatRow(string n, string tr, string v, string k, string a)
        {
            // Padding behaves as in the inventory table: cells are never truncated, and the count
            // column is right-aligned.
            return $"| {n.PadRight(mN)} | {tr.PadRight(mT)} | {v.PadRight(mV)} | {k.PadRight(mK)} | {a.PadLeft(mA)} |";
        }
    }

    private sealed class RitmTable
    {
        /// <summary>
        /// rN to rE are the column widths, and ritmPrefix restricts which values are listed.
        /// </summary>
        public int rN; public int rV; public int rK; public int rH; public int rE;
        public string ritmPrefix;
        public Func<string, bool> prefixFilter;
        internal string FormatRow(string n, string v, string k, string h, string e)
        {
            return $"| {n.PadRight(rN)} | {v.PadRight(rV)} | {k.PadRight(rK)} | {h.PadRight(rH)} | {e.PadRight(rE)} |";
        }
        internal bool MatchesPrefix(string v)
        {
            // An empty or null prefix accepts every value; otherwise the prefix test is
            // case-insensitive.
            return string.IsNullOrEmpty(ritmPrefix) || v.StartsWith(ritmPrefix, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class TileState
    {
        /// <summary>
        /// Holds the tile, its three colours, its click action, and the handler delegates attached
        /// to it.
        /// </summary>
        public Panel tile; public Color hover; public Color normal; public Color press; public Action action;
        public EventHandler enterHandler; public EventHandler leaveHandler; public MouseEventHandler downHandler; public MouseEventHandler upHandler; public EventHandler clickHandler;
        internal void OnTilePaint(object? a, PaintEventArgs e)
        {
            // Draws a 1 px border inside the bounds; the -1 keeps the right and bottom edges
            // visible.
            using (var p = new Pen(Color.FromArgb(200, 215, 235))) e.Graphics.DrawRectangle(p, 0, 0, tile.Width - 1, tile.Height - 1);
        }
        internal void SetTileColor(Color c)
        {
            // Child controls are recoloured too so the tile looks uniform, and Invalidate redraws
            // the border.
            tile.BackColor = c; foreach (Control l in tile.Controls) l.BackColor = c; tile.Invalidate();
        }
        internal bool IsCursorOverTile() => tile.ClientRectangle.Contains(tile.PointToClient(Cursor.Position));
        internal void OnTileEnter(object? a, EventArgs b)
        {
            SetTileColor(hover);
        }
        internal void OnTileLeave(object? a, EventArgs b)
        {
            // Leave also fires when the pointer moves onto a child control, so the hover colour
            // stays while the cursor is still inside the tile.
            if (!IsCursorOverTile()) SetTileColor(normal);
        }
        internal void OnTileMouseDown(object? a, MouseEventArgs e)
        {
            // The pressed colour shows while the button is held.
            SetTileColor(press);
        }
    }
}

public partial class MainForm
{
    private sealed partial class DocButtonHandler
    {
        /// <summary>
        /// The tab scope whose buttons, flyouts and owner form the click handler updates.
        /// </summary>
        public DocumentationTabScope docTab;
        /// <summary>
        /// The document key this button selects, fixed when the handler is created.
        /// </summary>
        public string capturedKey;
        /// <summary>
        /// Passed through Lang.T to set the page title on click.
        /// </summary>
        public string capturedTitle;
        /// <summary>
        /// The button this handler styles as active.
        /// </summary>
        public Button btn;
    }
}

public partial class MainForm
{
    /// <summary>Column widths of a template ACL table; colP fits the longest principal.</summary>
    private partial struct TemplateAclColumns
    {
        /// <summary>
        /// Width of the principal column, passed to PadCol for the header and every row.
        /// </summary>
        internal int colP;
    }

    /// <summary>A table cell padded to the width; longer text is cut and ends in "…".</summary>
    private static string PadCol(string text, int width)
    {
        // Null becomes "", so the padding below always has a string.
        text ??= "";
        if (width <= 0) return text;
        // For example, width 5 turns "Administrators" into "Admi…" and "Bob" into "Bob  ". At
        // width 1, any longer text becomes just "…".
        return text.Length > width ? text.Substring(0, Math.Max(0, width - 1)) + "…" : text.PadRight(width);
    }

    /// <summary>A permission cell: a check mark when granted, blank otherwise, padded to the width.</summary>
    private static string FlagCol(bool granted, int width) => (granted ? "✔" : "").PadRight(width);
}
