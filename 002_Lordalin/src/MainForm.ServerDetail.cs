using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;

#nullable disable

namespace Lordalin
{
    public partial class MainForm
    {
        // The server detail view of each server-role section of the Assessment tab, by section
        // name ("CAs", "OCSP", …); a view registers itself when its section is first built.
        private readonly Dictionary<string, InventoryViewState> _serverDetailViews = new(StringComparer.OrdinalIgnoreCase);

        // The server-role sections of the Assessment tab, in nav order.
        private static readonly string[] AssessmentRoleSections = { "CAs", "OCSP", "CDP", "NDES", "CEPS", "CEWS", "DB" };

        /// <summary>
        /// The Assessment section that shows a server: the given role's section when there is one
        /// (any CA role is shown under "CAs"), otherwise the first section among the roles the
        /// server is configured with; null when none of its roles has a section.
        /// </summary>
        private static string AssessmentSectionFor(string server, string role)
        {
            static string Section(string r) =>
                AppSettings.HasAnyRole(r, "CA", "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA") ? "CAs"
                : AssessmentRoleSections.FirstOrDefault(s => s.Equals(r, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(role) && Section(role) is { } byRole) return byRole;
            var roles = AppSettings.LoadPkiServers()
                .FirstOrDefault(kv => kv.Key.Equals(server, StringComparison.OrdinalIgnoreCase)).Value;
            return AppSettings.SplitRoles(roles).Select(Section).FirstOrDefault(s => s != null);
        }

        /// <summary>
        /// Opens a server in the server detail view: selects the Assessment tab, activates the
        /// server's role section through its nav button, selects the server in the section's
        /// server nav and, when subTab is given ("overview", "iis", "certs", "rsat", "registry",
        /// "configs", "gpo"), that sub-page. Nothing happens when no section holds the server.
        /// </summary>
        private void OpenServerDetail(string server, string role, string subTab)
        {
            var section = AssessmentSectionFor(server, role);
            // The section nav buttons sit in the Assessment nav panel, next to the ADDS button.
            var sectionBtn = _asmntAddsBtn?.Parent?.Controls.OfType<Panel>()
                .FirstOrDefault(p => string.Equals(p.Tag as string, section, StringComparison.Ordinal));
            if (section == null || sectionBtn == null || _asmntActivate == null) return;
            _tabs.SelectedIndex = 1;
            _asmntActivate(sectionBtn);
            // Activating the section shows its detail panel, which posts the view's build the first
            // time; the server is opened after that build has run.
            BeginInvoke(new Action(() =>
            {
                if (_serverDetailViews.TryGetValue(section, out var view))
                    view.OpenServer(server, subTab);
            }));
        }

        /// <summary>Whether the running process holds administrator rights.</summary>
        private static class HostCapabilities
        {
            internal static bool IsElevated
            {
                get
                {
                    try
                    {
                        using var id = WindowsIdentity.GetCurrent();
                        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                    catch { return false; }
                }
            }
        }

        /// <summary>
        /// Tag of an MSCEP value node in the IIS configuration tree. A value present in the
        /// server's MSCEP key is restricted (it can be edited, with a second-factor check); a value
        /// absent from the key shows the default NDES applies, and is not edited from the tree.
        /// </summary>
        private sealed class IisTreeTag
        {
            public string ServerName = "";
            public string Category = "";
            public string SectionName;
            public string PropertyName;
            public string Value;
            public string RegType = "String";
            public bool IsRestricted;
            public bool IsDefault;
        }

        /// <summary>A registry value as the value grid shows it.</summary>
        private sealed class RegValue
        {
            public RegValue(string name, string type, string value) { Name = name; Type = type; Value = value; }
            public string Name { get; }
            public string Type { get; }
            public string Value { get; }
        }

        /// <summary>A registry key of one server whose values the value grid shows.</summary>
        private sealed class RegContext
        {
            public RegContext(string server, string keyPath) { Server = server; KeyPath = keyPath; }
            public string Server { get; }
            public string KeyPath { get; }
            public string CacheKey => Server + "\\" + KeyPath;
        }

        /// <summary>
        /// A key read live over remote registry: its HKLM path, the context its values load from
        /// and the icon shown over the value grid. Tag stays (server, key path) for the edit dialog.
        /// </summary>
        private sealed class RegTreeNode : TreeNode
        {
            public RegTreeNode(string text) : base(text) { }
            public string LivePath;
            public RegContext LiveContext;
            public string LiveIcon;
        }

        /// <summary>A configured PKI server with the roles its registry page is shown under.</summary>
        private sealed class RegistryProfile
        {
            public string Server = "";
            public List<string> Roles = new();
            // This machine's own registry; remote registries need elevation to be written.
            public bool IsLocalProfile;
        }

        private sealed partial class InventoryViewState
        {
            // Per server, the MSCEP values absent from its key with the default NDES applies
            // (null where there is no default).
            private readonly Dictionary<string, Dictionary<string, string>> _iisBase = new(StringComparer.OrdinalIgnoreCase);
            // "HKLM\<key path>" of the key selected in the registry tree.
            private string _selectedRegPath;
            // Values already shown this session, by server and key path, and the key the grid shows.
            private readonly Dictionary<string, List<(string name, string type, string value)>> _regPreview = new(StringComparer.OrdinalIgnoreCase);
            private RegContext _shownRegContext;

            /// <summary>The configured PKI servers as registry profiles; a CA role also counts as "CA".</summary>
            private IEnumerable<RegistryProfile> _profiles =>
                AppSettings.LoadPkiServers().Select(kv =>
                {
                    var roles = AppSettings.SplitRoles(kv.Value).ToList();
                    if (AppSettings.HasAnyRole(kv.Value, "CA", "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA"))
                        roles.Add("CA");
                    return new RegistryProfile { Server = kv.Key, Roles = roles, IsLocalProfile = IsLocalServer(kv.Key) };
                });

            private static bool IsLocalServer(string server) =>
                server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || server.Split('.')[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || server == "." || server == "localhost" || server == "127.0.0.1";

            // ── Sub-page navigation ───────────────────────────────────────────

            /// <summary>Shows one sub-page of the selected server, as its sub-nav button does.</summary>
            internal void SelectServerSubTab(string key)
            {
                switch (key)
                {
                    case "overview": OnOverviewClick(null, EventArgs.Empty); break;
                    case "iis":      OnConfigClick(null, EventArgs.Empty); break;
                    case "certs":    OnCertsClick(null, EventArgs.Empty); break;
                    case "rsat":     OnRsatClick(null, EventArgs.Empty); break;
                    case "registry": OnRegistryClick(null, EventArgs.Empty); break;
                    case "configs":  OnCfgClick(null, EventArgs.Empty); break;
                    case "gpo":      OnGpoClick(null, EventArgs.Empty); break;
                }
            }

            /// <summary>Lists the role's servers in the left nav and selects the first.</summary>
            internal void BuildServerNav()
            {
                navBuilt = true;
                FillServerNav();
            }

            /// <summary>Builds the server nav the first time the section is shown.</summary>
            internal void OnDetailVisibleChanged(object sender, EventArgs e)
            {
                if (detail.Visible && !navBuilt) BuildServerNav();
            }

            /// <summary>
            /// Selects a server in the nav (names compare without case) and, when subTab is given,
            /// one of its sub-pages.
            /// </summary>
            internal void OpenServer(string server, string subTab)
            {
                if (!navBuilt) BuildServerNav();
                var btn = pnlServerNav.Controls.OfType<Panel>()
                    .FirstOrDefault(p => string.Equals(p.Tag as string, server, StringComparison.OrdinalIgnoreCase));
                if (btn == null) return;
                SelectServer(btn, (string)btn.Tag);
                if (subTab != null) SelectServerSubTab(subTab);
            }

            // ── Sub-page loaders ──────────────────────────────────────────────

            internal void LoadConfig(string server) => _CollectionPanel_PopulateCfgFilesTab(server);

            /// <summary>
            /// Runs the form's RSAT inventory for the server and shows its result (groups, rows and
            /// status line) in this pane's list.
            /// </summary>
            internal async Task LoadRsatAsync(string server)
            {
                lblRsatStatus.Text = "Scanning " + server + " for RSAT tools…";
                lblRsatStatus.ForeColor = Color.FromArgb(100, 100, 120);
                await assessmentPage.ffp.LoadRsatToolsAsync(server);
                var src = assessmentPage.ffp._lvRsat;
                lvRsat.BeginUpdate();
                lvRsat.Items.Clear();
                lvRsat.Groups.Clear();
                var groups = new Dictionary<ListViewGroup, ListViewGroup>();
                foreach (ListViewGroup g in src.Groups)
                {
                    var copy = new ListViewGroup(g.Name, g.Header);
                    lvRsat.Groups.Add(copy);
                    groups[g] = copy;
                }
                foreach (ListViewItem it in src.Items)
                {
                    var copy = (ListViewItem)it.Clone();
                    if (it.Group != null && groups.TryGetValue(it.Group, out var g)) copy.Group = g;
                    lvRsat.Items.Add(copy);
                }
                lvRsat.EndUpdate();
                lblRsatStatus.Text = assessmentPage.ffp._lblRsatStatus.Text;
                lblRsatStatus.ForeColor = assessmentPage.ffp._lblRsatStatus.ForeColor;
            }

            /// <summary>
            /// Loads the role's registry keys; keys read live become RegTreeNodes (their values load
            /// into the grid when selected), offline collections stay as they are shown.
            /// </summary>
            internal async Task LoadRegistryAsync(string server, string serverRole)
            {
                _regPreview.Clear();
                _shownRegContext = null;
                _selectedRegPath = null;
                await LoadOfflinePreviewAsync(server, serverRole);
                if (tvRegKeys.Nodes.Count == 0 || tvRegKeys.Nodes[0].Tag is not string first
                    || first.StartsWith("offline", StringComparison.Ordinal))
                    return;
                var live = tvRegKeys.Nodes.Cast<TreeNode>().Select(n => ToLiveRegNode(n, server)).ToList();
                tvRegKeys.BeginUpdate();
                tvRegKeys.Nodes.Clear();
                foreach (var n in live) tvRegKeys.Nodes.Add(n);
                tvRegKeys.EndUpdate();
                tvRegKeys.Nodes[0].Expand();
            }

            // A remote-registry node (Tag = its key path) and its sub-keys as RegTreeNodes.
            private static TreeNode ToLiveRegNode(TreeNode src, string server)
            {
                if (src.Tag is not string path) return (TreeNode)src.Clone();
                var node = new RegTreeNode(src.Text)
                {
                    LivePath    = @"HKLM\" + path,
                    LiveContext = new RegContext(server, path),
                    LiveIcon    = src.Nodes.Count > 0 ? "📂" : "📄",
                    Tag         = (server, path),
                    ForeColor   = src.ForeColor,
                    NodeFont    = src.NodeFont,
                };
                foreach (TreeNode child in src.Nodes) node.Nodes.Add(ToLiveRegNode(child, server));
                return node;
            }

            // ── Registry values ───────────────────────────────────────────────

            /// <summary>The path bar text of a key: "\\server\HKLM\…".</summary>
            private string FormatRegPathRich(string livePath) => $@"  \\{activeServer}\{livePath}";

            /// <summary>
            /// Keeps the values the grid shows for the key shown so far, before the grid moves to
            /// another key, so going back to it shows them without reading the server again.
            /// </summary>
            private void SavePreviewedValues(RegContext next)
            {
                if (_shownRegContext == null || _shownRegContext.CacheKey.Equals(next.CacheKey, StringComparison.OrdinalIgnoreCase))
                    return;
                var rows = new List<(string, string, string)>();
                foreach (DataGridViewRow r in dgvRegValues.Rows)
                    rows.Add((r.Cells["Name"].Value?.ToString() ?? "", r.Cells["Type"].Value?.ToString() ?? "",
                              r.Cells["Value"].Value?.ToString() ?? ""));
                _regPreview[_shownRegContext.CacheKey] = rows;
            }

            /// <summary>
            /// Shows a key's values: those kept from earlier in this session, otherwise read from
            /// the server. The key's icon heads the Name column.
            /// </summary>
            private async Task UpdateRegValuesGridAsync(RegContext ctx, string icon)
            {
                _shownRegContext = ctx;
                dgvRegValues.Columns["Name"].HeaderText = string.IsNullOrEmpty(icon) ? "Name" : icon + "  Name";
                if (_regPreview.TryGetValue(ctx.CacheKey, out var kept))
                {
                    dgvRegValues.Rows.Clear();
                    foreach (var (name, type, value) in kept) dgvRegValues.Rows.Add(name, type, value);
                    return;
                }
                await LoadRegValuesAsync(new TreeNode { Tag = (ctx.Server, ctx.KeyPath) });
            }

            /// <summary>
            /// Opens the inline edit dialog (reference notes, second-factor check, remote write and
            /// audit) for a value of the selected key.
            /// </summary>
            private void EditRegistryValue(RegistryProfile profile, string regRole, string parentPath, RegValue value)
            {
                var row = dgvRegValues.Rows.Cast<DataGridViewRow>()
                    .FirstOrDefault(r => (r.Cells["Name"].Value?.ToString() ?? "") == value.Name);
                if (row == null) return;
                AppLogger.Info($"Registry edit opened: Server={profile.Server}; Parent={parentPath}; Value={value.Name}; Type={value.Type}");
                assessmentPage.ffp.ShowInlineRegistryEditDialog(row, tvRegKeys, regRole);
            }

            // ── IIS configuration tree ────────────────────────────────────────

            /// <summary>
            /// Gives the MSCEP value nodes of the NDES section (tagged (name, type, value)) their
            /// IisTreeTag, and keeps the defaults shown for values absent from the key.
            /// </summary>
            private void TagMscepNodes(TreeNode ndesRoot, string server, NdesRegData ndes)
            {
                var baseValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                void Walk(TreeNode parent)
                {
                    foreach (TreeNode n in parent.Nodes)
                    {
                        if (n.Tag is ValueTuple<string, string, string> t)
                        {
                            bool present = ndes.Mscep.TryGetValue(t.Item1, out var raw) && !string.IsNullOrEmpty(raw);
                            if (!present)
                                baseValues[t.Item1] = string.IsNullOrEmpty(t.Item3) || t.Item3 == "(not set)" ? null : t.Item3;
                            n.Tag = new IisTreeTag
                            {
                                ServerName   = server,
                                Category     = "MSCEP",
                                SectionName  = parent.Text,
                                PropertyName = t.Item1,
                                RegType      = t.Item2,
                                Value        = present ? raw : t.Item3,
                                IsRestricted = present,
                                IsDefault    = !present,
                            };
                        }
                        Walk(n);
                    }
                }
                Walk(ndesRoot);
                _iisBase[server] = baseValues;
            }

            /// <summary>Edits an MSCEP value on its server (dialog, second-factor check, write, IIS restart, audit).</summary>
            private void OpenIisEditDialog(IisTreeTag id)
            {
                if (id?.PropertyName == null) return;
                // No source node: the commit's post-write refresh targets the Registry page's grid.
                _ = owner.DoCommitMscepChangeAsync(id.ServerName, id.PropertyName, id.RegType, id.Value ?? "", treeIis, null);
            }

            /// <summary>
            /// The file flyout beside the IIS tree: a node tagged with a physical path lists that
            /// folder; any other node closes the flyout.
            /// </summary>
            private async Task UpdateIisPropertiesPanelAsync(object tag, bool showLoading)
            {
                if (tag is string physPath && physPath.Length > 0 && !physPath.StartsWith("⚠", StringComparison.Ordinal))
                {
                    if (showLoading)
                    {
                        lblFlyoutPath.Text = "  Loading…";
                        pnlFileFlyout.Visible = true;
                        pnlFileSep.Visible = true;
                        await Task.Yield();
                    }
                    ShowFileFlyout(physPath, treeIis.SelectedNode?.Text ?? physPath);
                    return;
                }
                pnlFileFlyout.Visible = false;
                pnlFileSep.Visible = false;
            }

            // ── Orphaned keys ─────────────────────────────────────────────────

            /// <summary>
            /// Lists the server's key files (MachineKeys and CNG Keys) at least 30 days old that no
            /// certificate in the LocalMachine stores references, oldest first.
            /// </summary>
            internal async Task LoadCertsAsync(string server)
            {
                lblCertsStatus.Text = $"Scanning for orphaned key files on {server}…";
                lblCertsStatus.ForeColor = Color.FromArgb(100, 100, 120);
                lvCerts.Items.Clear();
                pnlCertDetailFlyout.Visible = false;
                string error = "";
                var orphans = await Task.Run(() => FindOrphanedKeyFiles(server, out error));

                lvCerts.BeginUpdate();
                foreach (var (filePath, keyType, fi) in orphans)
                {
                    int ageDays = (int)(DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays;
                    var it = new ListViewItem(keyType);
                    it.SubItems.Add(fi.Name);
                    it.SubItems.Add(FormatBytes(fi.Length));
                    it.SubItems.Add(fi.LastWriteTime.ToString("yyyy-MM-dd"));
                    it.SubItems.Add(ageDays.ToString());
                    it.Tag = (filePath, keyType, fi);
                    if (ageDays > 365) { it.ForeColor = Color.FromArgb(160, 30, 30); it.BackColor = Color.FromArgb(255, 240, 240); }
                    else if (ageDays > 90) { it.ForeColor = Color.FromArgb(140, 80, 0); it.BackColor = Color.FromArgb(255, 250, 230); }
                    lvCerts.Items.Add(it);
                }
                lvCerts.EndUpdate();

                if (!string.IsNullOrEmpty(error))
                {
                    lblCertsStatus.Text = "Error: " + error;
                    lblCertsStatus.ForeColor = Color.FromArgb(160, 30, 30);
                    return;
                }
                int old = orphans.Count(o => (DateTime.UtcNow - o.fi.LastWriteTimeUtc).TotalDays > 365);
                lblCertsStatus.Text = orphans.Count > 0
                    ? $"{orphans.Count} orphaned key file(s) on {server}  ·  {old} over 1 year old"
                    : $"No orphaned key files found on {server}  (age ≥ 30 days, not referenced by any cert store)";
                lblCertsStatus.ForeColor = orphans.Count > 0 ? Color.FromArgb(140, 80, 0) : Color.FromArgb(100, 100, 120);
            }

            private static List<(string filePath, string keyType, FileInfo fi)> FindOrphanedKeyFiles(string server, out string error)
            {
                error = "";
                var orphans = new List<(string, string, FileInfo)>();
                bool isLocal = IsLocalServer(server);
                var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using var hklm = isLocal ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
                    foreach (var storeName in new[] { "MY", "CA", "ROOT", "WebHosting", "TrustedPeople", "AuthRoot", "REQUEST" })
                    {
                        using var store = hklm.OpenSubKey($@"SOFTWARE\Microsoft\SystemCertificates\{storeName}\Certificates");
                        if (store == null) continue;
                        foreach (var thumb in store.GetSubKeyNames())
                        {
                            try
                            {
                                using var certKey = store.OpenSubKey(thumb);
                                if (certKey?.GetValue("Blob") is byte[] blob && ExtractKeyNameFromCertBlob(blob) is { } keyName)
                                    referenced.Add(keyName);
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = "Registry read failed: " + ex.Message;
                    return orphans;
                }

                var programData = isLocal
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : $@"\\{server}\c$\ProgramData";
                var cutoff = DateTime.UtcNow.AddDays(-30);
                foreach (var (dir, keyType) in new[]
                {
                    (Path.Combine(programData, @"Microsoft\Crypto\RSA\MachineKeys"), "RSA"),
                    (Path.Combine(programData, @"Microsoft\Crypto\Keys"), "CNG"),
                })
                {
                    try
                    {
                        if (!Directory.Exists(dir)) continue;
                        foreach (var file in Directory.GetFiles(dir))
                        {
                            var fi = new FileInfo(file);
                            if (fi.LastWriteTimeUtc > cutoff) continue;
                            var baseName = fi.Name.Contains('_') ? fi.Name[..fi.Name.LastIndexOf('_')] : fi.Name;
                            if (!referenced.Contains(fi.Name) && !referenced.Contains(baseName))
                                orphans.Add((file, keyType, fi));
                        }
                    }
                    catch { }
                }
                orphans.Sort((a, b) => a.Item3.LastWriteTimeUtc.CompareTo(b.Item3.LastWriteTimeUtc));
                return orphans;
            }

            /// <summary>Shows the selected key file's details in the flyout; no selection closes it.</summary>
            internal void OnCertSelectionChanged(object sender, EventArgs e)
            {
                if (lvCerts.SelectedItems.Count == 0 || lvCerts.SelectedItems[0].Tag is not (string filePath, string keyType, FileInfo fi))
                {
                    pnlCertDetailFlyout.Visible = false;
                    return;
                }
                lblCertDetailTitle.Text = fi.Name;
                lstCertDetailFields.BeginUpdate();
                lstCertDetailFields.Items.Clear();
                void Section(string title) => lstCertDetailFields.Items.Add(new ListViewItem(new[] { title, "" })
                    { ForeColor = Color.FromArgb(40, 80, 160), BackColor = Color.FromArgb(235, 240, 252), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) });
                void Field(string name, string value, Color? fore = null)
                {
                    var it = new ListViewItem(new[] { name, value });
                    if (fore.HasValue) it.ForeColor = fore.Value;
                    lstCertDetailFields.Items.Add(it);
                }
                int ageDays = (int)(DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays;
                Section("── Key File ──");
                Field("File Name", fi.Name);
                Field("Full Path", filePath);
                Field("Key Type", keyType == "RSA" ? "RSA / Legacy CryptoAPI (MachineKeys)" : "CNG / Next-Gen Crypto (Keys)");
                Section("── Timestamps ──");
                Field("Created", fi.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"));
                Field("Last Modified", fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                Field("Age", $"{ageDays} day(s)", ageDays > 365 ? Color.FromArgb(160, 30, 30)
                    : ageDays > 90 ? Color.FromArgb(140, 80, 0) : Color.FromArgb(20, 110, 20));
                Section("── File ──");
                Field("Size", FormatBytes(fi.Length));
                Section("── Status ──");
                Field("Assessment", "Orphaned — no certificate in any LocalMachine store references this key file", Color.FromArgb(160, 80, 0));
                Field("Action", "Verify no service or application references this key, then delete.");
                lstCertDetailFields.EndUpdate();

                int maxW = Math.Max(300, pnlCertContent.Width - 120);
                pnlCertDetailFlyout.Width = Math.Min(pnlCertDetailFlyout.Width, maxW);
                pnlCertDetailFlyout.Bounds = new Rectangle(pnlCertContent.Width - pnlCertDetailFlyout.Width, 0,
                    pnlCertDetailFlyout.Width, pnlCertContent.ClientSize.Height);
                pnlCertDetailFlyout.BringToFront();
                pnlCertDetailFlyout.Visible = true;
            }

            /// <summary>The delete item is offered only for rows that are key files.</summary>
            internal void OnCertContextMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
            {
                miDeleteCert.Enabled = lvCerts.SelectedItems.Count > 0
                    && lvCerts.SelectedItems[0].Tag is (string _, string _, FileInfo _);
            }

            internal async void OnDeleteOrphanedKeyClick(object sender, EventArgs e)
            {
                if (await DeleteSelectedKeyAsync()) pnlCertDetailFlyout.Visible = false;
            }

            internal async void OnCertFlyoutDeleteClick(object sender, EventArgs e)
            {
                if (await DeleteSelectedKeyAsync()) pnlCertDetailFlyout.Visible = false;
            }

            /// <summary>
            /// Deletes the selected key file after a confirmation and the second-factor check,
            /// audits the attempt, and rescans the server after a successful delete.
            /// </summary>
            private async Task<bool> DeleteSelectedKeyAsync()
            {
                if (lvCerts.SelectedItems.Count == 0 || lvCerts.SelectedItems[0].Tag is not (string filePath, string keyType, FileInfo fi))
                    return false;
                var server = activeServer ?? "";
                int ageDays = (int)(DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays;
                if (MessageBox.Show(owner,
                        $"Delete orphaned key file from {server}?\n\n  File:  {fi.Name}\n  Type:  {keyType}\n  Age:   {ageDays} day(s)\n\n" +
                        "This cannot be undone. Ensure no service uses this key before deleting.",
                        "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return false;
                var code = owner.VerifyTotp("DeleteOrphanedKey", $"Server={server}; File={fi.Name}");
                if (code == null) return false;

                bool deleted = false;
                string err = "";
                await Task.Run(() =>
                {
                    try { File.Delete(filePath); deleted = true; }
                    catch (Exception ex) { err = ex.Message; }
                });
                string result = deleted ? "Deleted" : $"Failed: {err}";
                AuditService.Log(
                    action:  "DeleteOrphanedKey",
                    target:  $"Server={server}; File={fi.Name}; KeyType={keyType}; AuthUser={code}",
                    details: $"Path={filePath}; AgeDays={ageDays}; LastModified={fi.LastWriteTime:yyyy-MM-dd HH:mm}; Result={result}",
                    success: deleted);
                AppLogger.Info($"DeleteOrphanedKey: Server={server} File={fi.Name} KeyType={keyType} Path={filePath} AuthUser={code} Result={result}");
                if (!deleted)
                    AppDialog.Show(owner, $"Could not delete key file:\n{err}", "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else if (server.Length > 0)
                    await LoadCertsAsync(server);
                return deleted;
            }
        }
    }
}
