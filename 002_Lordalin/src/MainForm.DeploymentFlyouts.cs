/*
 * Renders role deployment-guide pages into a RichTextBox and builds the CA, CEWS, CEPS and NDES
 * flyout menus that open them. Server lists come from three places. One is pki_servers.json
 * through AppSettings. Another is collected server data from BuildServerCollections, matched by
 * web.config paths. For CAs, health-check results and _caList are also used. Clicking a flyout
 * entry highlights it, refreshes tooltips and expiry colours across the flyouts, then passes the
 * role's doc key to ShowDocTopic. GetDeploymentDocServers also writes to pki_servers.json,
 * appending a role to a registered server that collected data shows is hosting it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.VisualBasic;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns registered servers (pki_servers.json) that expose the given role,
        /// merged with any servers actually found running it. Missing servers then light up
        /// in the deployment doc as candidates even when their JSON role is wrong or empty.
        /// </summary>
        // Returns union of pki_servers.json-registered servers for the role AND any server
        // found running the role — missing servers become visible in the doc as candidates.
        List<string> GetDeploymentDocServers(string appPrefix, string registeredRole)
        {
            // Maps each registered server to its role string; used both for the registered-role
            // match and for the write-back below.
            var all   = AppSettings.LoadPkiServers();
            var colls = BuildServerCollections();
            // Case-insensitive, so one host found in the JSON and in collections under different
            // casing is listed once.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // First source: every registered server whose role string contains the requested role,
            // as AppSettings.HasRole decides.
            foreach (var (name, roles) in all)
                if (AppSettings.HasRole(roles, registeredRole))
                    result.Add(name);

            // Second source, skipped when appPrefix is empty (OCSP, CDP, HV and DB pass "") or no
            // collections exist. A server matches when any web.config key, with backslashes turned
            // into slashes, has a path segment starting with the prefix. For example,
            // C:\inetpub\CES_Kerberos\web.config yields the segment CES_Kerberos, which starts
            // with CES_. A prefix occurring mid-segment does not count.
            if (!string.IsNullOrEmpty(appPrefix) && colls != null)
                foreach (var (serverName, data) in colls)
                    if (data.WebConfigFiles != null &&
                        data.WebConfigFiles.Keys.Any(k =>
                            k.Replace('\\', '/').Split('/').Any(seg =>
                                seg.StartsWith(appPrefix, StringComparison.OrdinalIgnoreCase))))
                    {
                        // Added even when the server is not in pki_servers.json; only registered
                        // servers get the role written back.
                        result.Add(serverName);
                        // Append missing role to JSON so the candidate disappears on next open
                        if (all.TryGetValue(serverName, out var existing) &&
                            !AppSettings.HasRole(existing, registeredRole))
                        {
                            // Merge example: existing "OCSP" plus "CEWS" gives the set {OCSP,
                            // CEWS}, saved sorted as "CEWS, OCSP"; the set drops entries that
                            // differ only by case.
                            var updatedRoles = AppSettings.SplitRoles(existing)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
                            updatedRoles.Add(registeredRole);
                            string newRoleStr = string.Join(", ", updatedRoles.OrderBy(r => r));
                            // A failed save is logged and swallowed, so the page still renders and
                            // the server stays in this call's result.
                            try { AppSettings.SavePkiServer(serverName, newRoleStr); }
                            catch (Exception ex) { AppLogger.Error($"SavePkiServer [{serverName}] combined-source update failed: {ex.Message}"); }
                        }
                    }

            // Sorted so button and table order is stable; duplicates were already merged by the
            // set.
            return result.OrderBy(s => s).ToList();
        }

        // Shared renderer for deployment guide docs — called by nav buttons and PopulateDocTopic.
        // Bold Calibri 11pt Dark Blue heading + hairline + pending italic text.
        void ShowDeploymentGuideDoc(RichTextBox rtf, string key)
        {
            // Cleared first because everything below is appended; each SelectionFont and
            // SelectionColor pair styles only the text appended right after it.
            rtf.Clear();
            // Read once so the whole page uses one language.
            bool fr = Lang.IsFrench;
            string title, captionPrefix, role;
            // Each known key yields three values: the heading, the prefix that marks the role in
            // collected web.config paths, and the role name looked up in pki_servers.json. An
            // empty prefix means only registered servers are listed.
            switch (key)
            {
                case "ca_deployment":  title = Bi("Certificate Authority (CA)",                         "Autorité de certification (CA)",         ref fr); captionPrefix = "";         role = "Issuing CA";   break;
                case "cews_deploy":    title = Bi("Cert Enrollment Web Services (CEWS)",                "Services d'inscription de certificats (CEWS)", ref fr); captionPrefix = "CES_";      role = "CEWS";         break;
                case "ceps_deploy":    title = Bi("Cert Enrollment Policy Service (CEPS)",              "Service de stratégie d'inscription (CEPS)", ref fr); captionPrefix = "ADPolicyProvider_CEP_"; role = "CEPS"; break;
                case "ndes_deploy":    title = Bi("Network Device Enrollment Service (NDES)",           "Service d'inscription des périphériques réseau (NDES)", ref fr); captionPrefix = "mscep"; role = "NDES"; break;
                case "ocsp_deploy":    title = Bi("Online Responder (OCSP)",                            "Répondeur en ligne (OCSP)", ref fr);     captionPrefix = "";         role = "OCSP";         break;
                case "cdp_deploy":     title = Bi("CRL Distribution Point (CDP)",                       "Point de distribution des LRC (CDP)", ref fr); captionPrefix = "";    role = "CDP";          break;
                case "hv_deploy":      title = Bi("Hyper-V Host (HV)",                                  "Hôte Hyper-V (HV)", ref fr);             captionPrefix = "";         role = "HV";           break;
                case "db_deploy":      title = Bi("Database Server (DB)",                               "Serveur de base de données (DB)", ref fr); captionPrefix = "";     role = "DB";           break;
                // Any other key is not a deployment guide and goes to PopulateDocTopic; the box is
                // already cleared.
                default:               PopulateDocTopic(rtf, key); return;
            }

            rtf.SelectionFont  = new Font("Segoe UI", 13f, FontStyle.Bold);
            rtf.SelectionColor = Color.FromArgb(25, 70, 155);
            rtf.AppendText(title + "\n");

            // The 3pt font makes the run of box-drawing characters render as a thin divider line.
            rtf.SelectionFont  = new Font("Segoe UI", 3f);
            rtf.SelectionColor = Color.FromArgb(180, 200, 230);
            rtf.AppendText(new string('─', 72) + "\n\n");

            rtf.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            rtf.SelectionColor = Color.FromArgb(80, 100, 130);
            rtf.AppendText(Bi("Select a server from the list on the left to view its recovery guide.",
                              "Sélectionnez un serveur dans la liste à gauche pour afficher son guide de reconstruction.", ref fr) + "\n\n");

            List<string> servers;
            // The CA page gathers servers differently from the other roles. It combines the
            // servers of health-check entries that have a CA name, the servers in _caList, and
            // registered servers holding any of the four CA roles.
            if (key == "ca_deployment")
            {
                var fromChecks = _healthData.Where(h => !string.IsNullOrEmpty(h.CAName))
                                       .Select(h => h.ServerName)
                                       .Concat(_caList.Select(c => c.ServerName));
                var fromJson = AppSettings.LoadPkiServers()
                                   .Where(kv => AppSettings.HasAnyRole(kv.Value, "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA"))
                                   .Select(kv => kv.Key);
                // Blank names are dropped and duplicates merged case-insensitively before sorting.
                servers = fromChecks.Concat(fromJson)
                              .Where(s => !string.IsNullOrWhiteSpace(s))
                              .Distinct(StringComparer.OrdinalIgnoreCase)
                              .OrderBy(s => s)
                              .ToList();
            }
            else
                servers = GetDeploymentDocServers(captionPrefix, role);

            // Collected data per server, used for the OS column; may be null, which every row
            // handles.
            var serverCollections = BuildServerCollections();

            // With no servers the page ends with this hint and no table is drawn.
            if (servers.Count == 0)
            {
                rtf.SelectionFont  = new Font("Segoe UI", 9f, FontStyle.Italic);
                rtf.SelectionColor = Color.FromArgb(120, 120, 120);
                rtf.AppendText(Bi($"ℹ No servers configured for role {role}. Add a server in Operations > Servers.",
                                  $"ℹ Aucun serveur configuré pour le rôle {role}. Ajoutez un serveur dans Opérations > Serveurs.", ref fr));
                return;
            }

            rtf.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            rtf.SelectionColor = Color.FromArgb(44, 100, 170);
            // Column widths 32, 40 and 16 are reused for every row below; the headers are English
            // in both languages.
            rtf.AppendText($"  {"Hostname",-32}  {"Operating System",-40}  {"IP Address",-16}\n");
            rtf.SelectionFont  = new Font("Segoe UI", 3f);
            rtf.SelectionColor = Color.FromArgb(180, 200, 230);
            rtf.AppendText(new string('─', 96) + "\n");

            bool anyMultiRole = false;
            var pkiServersMulti = AppSettings.LoadPkiServers();
            foreach (string server in servers)
            {
                ServerCollectionData sdata = null;
                // TryGetValue leaves sdata null on a miss, and a null dictionary skips the call,
                // so both cases show "(not collected)".
                serverCollections?.TryGetValue(server, out sdata);

                // "Server Core" gives the suffix " Core", "Server" gives " DE", and any other
                // value or no data gives no suffix.
                string osType = sdata?.OsInstallationType switch
                {
                    "Server Core" => " Core",
                    "Server"      => " DE",
                    _             => ""
                };

                // Trim removes the trailing space left when the display version and the suffix are
                // both empty.
                string osDetail = sdata != null && !string.IsNullOrEmpty(sdata.OsProductName)
                    ? $"{sdata.OsProductName} {sdata.OsDisplayVersion}{osType}".Trim()
                    : Bi("(not collected)", "(non collecté)", ref fr);

                string ip;
                try
                {
                    // One DNS lookup per listed server during rendering. An IPv4 address is
                    // preferred, then the first address of any family. If no address comes back,
                    // or the lookup throws, the column shows "(dns error)".
                    var addrs = System.Net.Dns.GetHostAddresses(server);
                    ip = addrs.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString()
                         ?? addrs.FirstOrDefault()?.ToString()
                         ?? Bi("(dns error)", "(erreur dns)", ref fr);
                }
                catch { ip = Bi("(dns error)", "(erreur dns)", ref fr); }

                // A comma in the registered role string marks several roles on one host, e.g.
                // "CEWS, OCSP"; an unregistered server is never flagged.
                bool hasMultiRole = pkiServersMulti.TryGetValue(server, out var roleStr) &&
                                    roleStr != null && roleStr.Contains(',');
                if (hasMultiRole) anyMultiRole = true;

                // Flagged rows get a warning glyph and are drawn bold and amber; the glyph counts
                // inside the 32-character hostname column.
                string multiMark = hasMultiRole ? " ⚠" : "";
                rtf.SelectionFont  = new Font("Segoe UI", 9f, hasMultiRole ? FontStyle.Bold : FontStyle.Regular);
                rtf.SelectionColor = hasMultiRole
                    ? Color.FromArgb(160, 80, 0)
                    : Color.FromArgb(30, 30, 50);
                rtf.AppendText($"  {(server + multiMark),-32}  {osDetail,-40}  {ip,-16}\n");
            }

            // The multi-role note is written once, after the table, and only when at least one row
            // was flagged.
            if (anyMultiRole)
            {
                rtf.SelectionFont  = new Font("Segoe UI", 3f);
                rtf.SelectionColor = Color.FromArgb(180, 200, 230);
                rtf.AppendText("\n" + new string('─', 72) + "\n");
                rtf.SelectionFont  = new Font("Segoe UI", 9f, FontStyle.Bold);
                rtf.SelectionColor = Color.FromArgb(160, 80, 0);
                rtf.AppendText(Bi("⚠  Multiple ADCS roles detected on one server\n",
                                  "⚠  Plusieurs rôles ADCS détectés sur un même serveur\n", ref fr));
                rtf.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                rtf.SelectionColor = Color.FromArgb(80, 50, 0);
                rtf.AppendText(Bi(
                    "Microsoft recommends deploying each ADCS role service (CA, CEWS, CEPS, NDES, OCSP) on a dedicated server. " +
                    "Combining roles on a single server increases the blast radius of a compromise, complicates disaster recovery, " +
                    "and can introduce certificate path building issues.\nServers marked ⚠ above carry multiple ADCS roles. " +
                    "Each role section in this guide applies to the relevant servers.",
                    "Microsoft recommande de déployer chaque service de rôle ADCS (CA, CEWS, CEPS, NDES, OCSP) sur un serveur dédié. " +
                    "Regrouper les rôles augmente le rayon d'explosion d'une compromission, complique la reprise après sinistre " +
                    "et peut entraîner des problèmes de construction de chemin de certificat.\nLes serveurs marqués ⚠ ci-dessus portent plusieurs rôles ADCS. " +
                    "Chaque section de ce guide s'applique aux serveurs concernés.", ref fr));
            }
        }

        void ShowCaFlyout(string caName, string label)
        {
            // Cleared before the loop so it stays null when no button's Tag equals caName.
            activeCaBtn = null;
            _currentDocCaName = caName;
            foreach (Button b in caBtnFlow.Controls.OfType<Button>())
            {
                // Tag holds the CA name given to AddCaNavBtn; the string comparison is ordinal and
                // case-sensitive.
                if (b.Tag as string == caName)
                {
                    // FlatStyle=Flat already set at creation; just swap colors
                    b.BackColor = Color.FromArgb(44, 100, 170);
                    b.ForeColor = Color.White;
                    b.Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                    activeCaBtn = b;
                }
                else
                {
                    b.BackColor = Color.Transparent;
                    b.ForeColor = Color.FromArgb(30, 60, 120);
                    b.Font      = new Font("Segoe UI", 8.5f);
                }
            }
            lblDocTitle.Text = label;
            // These run after activeCaBtn is set because UpdateAllCasCertExpiry leaves the active
            // button's colour alone. Run earlier, it would overwrite the white highlight text.
            UpdateAllFlyoutIndicators();
            UpdateAllCasCertExpiry();
            ShowDocTopic("ca_deployment", false);
        }

        void BuildCaFlyout()
        {
            // Rebuilt from scratch, so the old highlight reference is dropped along with its
            // button.
            caBtnFlow.Controls.Clear();
            activeCaBtn = null;

            // First source: health-check entries with a CA name, root CAs first, then sorted by
            // name.
            var allCas = _healthData.Where(h => !string.IsNullOrEmpty(h.CAName))
                                    .OrderBy(h => h.IsRootCA ? 0 : 1)
                                    .ThenBy(h => h.CAName)
                                    .ToList();
            // Second source, used only when there is no health data: _caList entries, with root
            // status guessed from "Root" appearing in the CA name.
            if (allCas.Count == 0)
                allCas = _caList.Select(c => new CaHealthData
                              {
                                  CAName     = c.CAName,
                                  ServerName = c.ServerName,
                                  CAConfig   = c.CAConfig,
                                  IsRootCA   = c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase)
                              })
                              .OrderBy(h => h.IsRootCA ? 0 : 1)
                              .ThenBy(h => h.CAName)
                              .ToList();

            // Fallback: use CA-capable servers from pki_servers.json when HealthCheck hasn't run yet
            if (allCas.Count == 0)
            {
                // Third source: registered servers with a CA role. Here the server name doubles as
                // the CA name, so the button tag is a host name.
                var pkiJson = AppSettings.LoadPkiServers();
                allCas = pkiJson
                    .Where(kv => AppSettings.HasAnyRole(kv.Value, "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA"))
                    .Select(kv => new CaHealthData
                    {
                        CAName     = kv.Key,
                        ServerName = kv.Key,
                        IsRootCA   = AppSettings.HasAnyRole(kv.Value, "Root CA", "Enterprise Root CA")
                    })
                    .OrderBy(h => h.IsRootCA ? 0 : 1)
                    .ThenBy(h => h.CAName)
                    .ToList();
            }

            // Example: a root CA named X gets the label "  🏛  Root — X" and the bare tag X, which
            // ShowCaFlyout and UpdateAllCasCertExpiry match on.
            foreach (var ca in allCas)
                AddCaNavBtn($"  {(ca.IsRootCA ? "🏛" : "🔏")}  {(ca.IsRootCA ? "Root" : "Issuing")} — {ca.CAName}", ca.CAName);

            // Sized only after every button has been added.
            SizeFlyoutToContent(pnlCaFlyout, caBtnFlow);
        }

        void ShowCewsFlyout(string srvName, string label)
        {
            // Same highlight pattern as ShowCaFlyout, keyed by server name; the selection is
            // recorded in _currentDocCewsServer.
            activeCewsBtn = null;
            _currentDocCewsServer = srvName;
            foreach (Button b in cewsBtnFlow.Controls.OfType<Button>())
            {
                if (b.Tag as string == srvName)
                {
                    // FlatStyle=Flat already set at creation; just swap colors
                    b.BackColor = Color.FromArgb(44, 100, 170); b.ForeColor = Color.White; b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                    activeCewsBtn = b;
                }
                else
                {
                    b.BackColor = Color.Transparent; b.ForeColor = Color.FromArgb(30, 60, 120); b.Font = new Font("Segoe UI", 8.5f);
                }
            }
            lblDocTitle.Text = label;
            // Run after the highlight so tooltips and CA colours reflect the current flyout state
            // before the page is shown.
            UpdateAllFlyoutIndicators();
            UpdateAllCasCertExpiry();
            ShowDocTopic("cews_deploy", false);
        }

        void BuildCewsFlyout()
        {
            cewsBtnFlow.Controls.Clear();
            activeCewsBtn = null;

            // CES_ is the web.config path prefix that marks a CEWS host; this call may write the
            // CEWS role into pki_servers.json.
            var servers = GetDeploymentDocServers("CES_", "CEWS");
            foreach (var s in servers)
                AddServerNavBtn("  🌐  " + s, s);

            SizeFlyoutToContent(pnlCewsFlyout, cewsBtnFlow);
        }

        void AddServerNavBtn(string label, string tag)
        {
            // Same look and size as the CA entries, so all flyouts match.
            var btn = new Button
            {
                Text      = label,
                Width     = 170,
                Height    = 28,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(30, 60, 120),
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 1, 0, 1),
                Tag       = tag
            };
            // Borderless flat button whose only hover and press feedback is the background colour.
            btn.FlatAppearance.BorderSize        = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(185, 202, 235);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(160, 185, 225);

            // Copied into a local that the click handler captures.
            string capturedTag = tag;
            btn.Click += (_, _) =>
            {
                string t = capturedTag;
                // Whatever its state before the click, the CEWS panel ends up visible.
                if (pnlCewsFlyout.Visible) { pnlCewsFlyout.Visible = false; }
                // The server name serves as both the tag to highlight and the page title.
                ShowCewsFlyout(t, t);
                pnlCewsFlyout.Visible = true;
            };
            // Always adds to the CEWS flow; CEPS and NDES have their own builders.
            cewsBtnFlow.Controls.Add(btn);
        }

        void ShowCepsFlyout(string srvName, string label)
        {
            // Same highlight pattern as the CEWS flyout; the selection is recorded in
            // _currentDocCepsServer.
            activeCepsBtn = null;
            _currentDocCepsServer = srvName;
            foreach (Button b in cepsBtnFlow.Controls.OfType<Button>())
            {
                if (b.Tag as string == srvName)
                {
                    // FlatStyle=Flat already set at creation; just swap colors
                    b.BackColor = Color.FromArgb(44, 100, 170); b.ForeColor = Color.White; b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                    activeCepsBtn = b;
                }
                else
                {
                    b.BackColor = Color.Transparent; b.ForeColor = Color.FromArgb(30, 60, 120); b.Font = new Font("Segoe UI", 8.5f);
                }
            }
            lblDocTitle.Text = label;
            UpdateAllFlyoutIndicators();
            UpdateAllCasCertExpiry();
            ShowDocTopic("ceps_deploy", false);
        }

        void BuildCepsFlyout()
        {
            cepsBtnFlow.Controls.Clear();
            activeCepsBtn = null;

            // ADPolicyProvider_CEP_ is the path prefix that marks a CEPS host; this call may write
            // the CEPS role into pki_servers.json.
            var servers = GetDeploymentDocServers("ADPolicyProvider_CEP_", "CEPS");
            foreach (var s in servers)
                AddCepsServerNavBtn("  📋  " + s, s);

            SizeFlyoutToContent(pnlCepsFlyout, cepsBtnFlow);
        }

        void AddCepsServerNavBtn(string label, string tag)
        {
            var btn = new Button
            {
                Text      = label,
                Width     = 170,
                Height    = 28,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(30, 60, 120),
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 1, 0, 1),
                Tag       = tag
            };
            btn.FlatAppearance.BorderSize        = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(185, 202, 235);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(160, 185, 225);

            string capturedTag = tag;
            // Clicking highlights this entry, opens the CEPS page and leaves the CEPS panel
            // visible.
            btn.Click += (_, _) =>
            {
                string t = capturedTag;
                if (pnlCepsFlyout.Visible) { pnlCepsFlyout.Visible = false; }
                ShowCepsFlyout(t, t);
                pnlCepsFlyout.Visible = true;
            };
            cepsBtnFlow.Controls.Add(btn);
        }

        void ShowNdesFlyout(string srvName, string label)
        {
            // Same highlight pattern as the CEWS flyout; the selection is recorded in
            // _currentDocNdesServer.
            activeNdesBtn = null;
            _currentDocNdesServer = srvName;
            foreach (Button b in ndesBtnFlow.Controls.OfType<Button>())
            {
                if (b.Tag as string == srvName)
                {
                    // FlatStyle=Flat already set at creation; just swap colors
                    b.BackColor = Color.FromArgb(44, 100, 170); b.ForeColor = Color.White; b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                    activeNdesBtn = b;
                }
                else
                {
                    b.BackColor = Color.Transparent; b.ForeColor = Color.FromArgb(30, 60, 120); b.Font = new Font("Segoe UI", 8.5f);
                }
            }
            lblDocTitle.Text = label;
            UpdateAllFlyoutIndicators();
            UpdateAllCasCertExpiry();
            ShowDocTopic("ndes_deploy", false);
        }

        void BuildNdesFlyout()
        {
            ndesBtnFlow.Controls.Clear();
            activeNdesBtn = null;

            // mscep is the path prefix that marks an NDES host; this call may write the NDES role
            // into pki_servers.json.
            var servers = GetDeploymentDocServers("mscep", "NDES");
            foreach (var s in servers)
                AddNdesServerNavBtn("  📱  " + s, s);

            SizeFlyoutToContent(pnlNdesFlyout, ndesBtnFlow);
        }

        void AddNdesServerNavBtn(string label, string tag)
        {
            var btn = new Button
            {
                Text      = label,
                Width     = 170,
                Height    = 28,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(30, 60, 120),
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 1, 0, 1),
                Tag       = tag
            };
            btn.FlatAppearance.BorderSize        = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(185, 202, 235);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(160, 185, 225);

            string capturedTag = tag;
            // Clicking highlights this entry, opens the NDES page and leaves the NDES panel
            // visible.
            btn.Click += (_, _) =>
            {
                string t = capturedTag;
                if (pnlNdesFlyout.Visible) { pnlNdesFlyout.Visible = false; }
                ShowNdesFlyout(t, t);
                pnlNdesFlyout.Visible = true;
            };
            ndesBtnFlow.Controls.Add(btn);
        }
    }

    public partial class MainForm
    {
        /// <summary>
        /// Each active button field holds its flyout's highlighted entry, or null when none is
        /// selected. The flow panels hold the entries, and the plain panels are the flyouts shown
        /// and hidden.
        /// </summary>
        private Button activeCaBtn;
        private Button activeCepsBtn;
        private Button activeCewsBtn;
        private Button activeNdesBtn;
        private FlowLayoutPanel caBtnFlow;
        private FlowLayoutPanel cepsBtnFlow;
        private FlowLayoutPanel cewsBtnFlow;
        private Label lblDocTitle;
        private FlowLayoutPanel ndesBtnFlow;
        private Panel pnlCaFlyout;
        private Panel pnlCepsFlyout;
        private Panel pnlCewsFlyout;
        private Panel pnlNdesFlyout;
    }
    public partial class MainForm
    {
        /// <summary>The English or the French text, as the current guide's language flag says.</summary>
        private static string Bi(string en, string fr2, ref bool fr) => fr ? fr2 : en;

        /// <summary>Shows a document in the documentation tab's viewer (or through the content router before the tab exists).</summary>
        private void ShowDocTopic(string key, bool forceRefresh)
        {
            // With no documentation tab yet, the key is stored in _currentDocKey and loaded
            // directly through LoadDocContent.
            if (_docTab != null) _docTab.ShowDocPage(key, forceRefresh);
            else { _currentDocKey = key; LoadDocContent(key, forceRefresh); }
        }

        /// <summary>A CA entry of the CA flyout; clicking it opens that CA's deployment guide.</summary>
        private void AddCaNavBtn(string label, string tag)
        {
            // Styled like the server entries; the tag is the CA name.
            var btn = new Button
            {
                Text = label, Width = 170, Height = 28, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 8.5f), BackColor = Color.Transparent, ForeColor = Color.FromArgb(30, 60, 120),
                Cursor = Cursors.Hand, Margin = new Padding(0, 1, 0, 1), Tag = tag
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(185, 202, 235);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(160, 185, 225);
            string capturedTag = tag;
            // The label, trimmed of its leading spaces, becomes the page title, so the title keeps
            // the icon and the Root or Issuing prefix.
            btn.Click += (_, _) => ShowCaFlyout(capturedTag, label.Trim());
            caBtnFlow.Controls.Add(btn);
        }
    }
    public partial class MainForm
    {
        /// <summary>
        /// One ToolTip shared by every flyout button; setting an empty string removes a button's
        /// tip.
        /// </summary>
        private readonly ToolTip _docFlyoutTips = new ToolTip();

        /// <summary>
        /// The CA entries of the CA flyout show their CA certificate's remaining life: red under 30
        /// days, amber under 90, with the expiry date in the tooltip.
        /// </summary>
        private void UpdateAllCasCertExpiry()
        {
            // Nothing to do before the CA flyout exists.
            if (caBtnFlow == null) return;
            foreach (Button b in caBtnFlow.Controls.OfType<Button>())
            {
                // Matched by exact CA name. Entries built from pki_servers.json carry a host name
                // as their tag, so they match only if a health entry has that CA name.
                var ca = _healthData.FirstOrDefault(h => h.CAName == b.Tag as string);
                // With no known expiry the tooltip is cleared and the colour left unchanged.
                if (ca?.CACertNotAfter == null) { _docFlyoutTips.SetToolTip(b, ""); continue; }
                // Examples: 29.7 days becomes 29 and turns red, 89.2 becomes 89 and turns amber,
                // and 90.0 keeps the normal blue. An expired certificate has a negative count and
                // turns red.
                int days = (int)Math.Floor(ca.CACertDaysLeft);
                // The active button keeps its white highlight text.
                if (b != activeCaBtn)
                    b.ForeColor = days < 30 ? Color.FromArgb(170, 30, 30) : days < 90 ? Color.FromArgb(170, 110, 0) : Color.FromArgb(30, 60, 120);
                _docFlyoutTips.SetToolTip(b, $"CA certificate expires {ca.CACertNotAfter:yyyy-MM-dd} ({days} days)");
            }
        }

        /// <summary>
        /// The server entries of the CEWS, CEPS and NDES flyouts say in their tooltip whether
        /// collected data exists for the server (imported or live) or only its registration.
        /// </summary>
        private void UpdateAllFlyoutIndicators()
        {
            // The CA flow is left out; its tooltips come from UpdateAllCasCertExpiry.
            foreach (var flow in new[] { cewsBtnFlow, cepsBtnFlow, ndesBtnFlow })
            {
                // Flyouts not yet created are skipped.
                if (flow == null) continue;
                foreach (Button b in flow.Controls.OfType<Button>())
                {
                    // A missing tag becomes "" and is looked up like any other name.
                    string srv = b.Tag as string ?? "";
                    // Data in either the imported or the live collections counts as collected.
                    bool collected = _importedCollections.ContainsKey(srv) || _liveServerCollections.ContainsKey(srv);
                    _docFlyoutTips.SetToolTip(b, collected ? $"{srv}: collected data available" : $"{srv}: registered, no collected data yet");
                }
            }
        }
    }
}
