/*
 * Builds a tab that lists machine key files on a chosen server that no stored certificate points
 * at, and lets the user inspect or delete them. A refresh reads the certificate blobs of several
 * LocalMachine stores from the registry, either locally or remotely, and turns each one into a key
 * file name. It then lists the MachineKeys and CNG Keys folders, locally or through the c$ share,
 * and keeps each file older than 30 days whose name matches none of those key names. Each row
 * carries a (path, type, FileInfo) tuple in its Tag, which the detail flyout, the context menu and
 * the delete path all read. Deletion asks for confirmation and a VerifyTotp check, writes audit
 * and log entries, and rescans on success.
 */
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using WFPadding = System.Windows.Forms.Padding;
using WFColor = System.Drawing.Color;

namespace Lordalin
{
    partial class MainForm
    {
        private void BuildCertsTab()
        {
            // The flag makes the build run only once, so calling it again does not add duplicate
            // controls or attach event handlers a second time.
            if (_certsBuilt) return;
            _certsBuilt = true;

            var toolbar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 44,
                BackColor = WFColor.FromArgb(245, 245, 250),
                Padding   = new WFPadding(6, 6, 6, 6),
            };

            var btnRefresh = new Button { Text = "Refresh", Width = 110, Height = 28,
                Left = 6, Top = 7, BackColor = WFColor.FromArgb(40, 80, 160),
                ForeColor = WFColor.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnRefresh.FlatAppearance.BorderSize = 0;
            // When no server is active yet, selecting index 0 raises SelectedIndexChanged, which
            // sets _activeServer. The second null check covers an empty server list, where there
            // is nothing to scan.
            btnRefresh.Click += async (_, _) =>
            {
                if (_activeServer == null)
                {
                    if (cmbServer.Items.Count > 0) cmbServer.SelectedIndex = 0;
                    if (_activeServer == null) return;
                }
                await PopulateCertsForServerAsync(_activeServer);
            };

            var lblHint = new Label
            {
                Text = "Key age ≥ 30 days, file found in MachineKeys or CNG\\Keys but no matching cert in any store",
                Left = 122, Top = 16, AutoSize = true,
                ForeColor = WFColor.FromArgb(100, 100, 120),
                Font = new Font("Segoe UI", 8.5f),
            };

            lblCertsStatus = new Label
            {
                Text = "Select a server and click Refresh.",
                Left = 6, Top = 28, Width = 800, Height = 16,
                ForeColor = WFColor.FromArgb(100, 100, 120),
                Font = new Font("Segoe UI", 8f),
            };

            // cmbServer is a field created with the form and docked to the right of the toolbar;
            // the other controls are placed by Left and Top.
            toolbar.Controls.AddRange(new Control[] { btnRefresh, lblHint, lblCertsStatus, cmbServer });
            // This is the only place where a combo box choice reaches _activeServer. Refresh,
            // delete and the dialog text all read that field rather than the combo box.
            cmbServer.SelectedIndexChanged += (_, _) => _activeServer = cmbServer.SelectedItem as string;

            // The main list holds one row per orphaned key file. Its Tag tuple is what makes a row
            // usable by the detail and delete actions.
            lvCerts = new ListView
            {
                Dock          = DockStyle.Fill,
                View          = System.Windows.Forms.View.Details,
                FullRowSelect = true,
                GridLines     = false,
                Font          = new Font("Consolas", 9f),
                BorderStyle   = BorderStyle.None,
                MultiSelect   = false,
            };
            // These columns are filled in the same order by PopulateCertsForServerAsync: type,
            // name, size, date and age. That method adds no sub-item for Health.
            lvCerts.Columns.Add("Key Type",   110);
            lvCerts.Columns.Add("File Name",  260);
            lvCerts.Columns.Add("Size",        70);
            lvCerts.Columns.Add("Last Modified", 130);
            lvCerts.Columns.Add("Age (days)",   85);
            lvCerts.Columns.Add("Health",        80);

            // Orphaned key details flyout (slides in from right)
            lstCertDetailFields = new ListView
            {
                View          = System.Windows.Forms.View.Details,
                FullRowSelect = true,
                GridLines     = true,
                Dock          = DockStyle.Fill,
                Font          = new Font("Segoe UI", 9f),
                BorderStyle   = BorderStyle.None,
            };
            lstCertDetailFields.Columns.Add("Field", 160);
            lstCertDetailFields.Columns.Add("Value", 460);

            lblCertDetailTitle = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 22,
                BackColor = WFColor.FromArgb(220, 230, 250),
                ForeColor = WFColor.FromArgb(30, 60, 130),
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new WFPadding(6, 0, 0, 0),
            };

            var pnlCertCloseBtn = new Panel
            {
                Dock = DockStyle.Bottom, Height = 26,
                BackColor = WFColor.FromArgb(245, 245, 250),
            };
            var btnClose = new Button
            {
                Text = "✕  Close",
                Width = 80, Height = 20, Left = 4, Top = 3,
                BackColor = WFColor.FromArgb(200, 200, 215),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (_, _) => pnlCertDetailFlyout.Visible = false;
            pnlCertCloseBtn.Controls.Add(btnClose);

            // The flyout starts hidden and has no docking. ShowOrphanedKeyDetail sets its bounds
            // to the right edge each time it opens, so it overlays the list instead of shrinking
            // it.
            pnlCertDetailFlyout = new Panel
            {
                Width       = 640,
                BackColor   = WFColor.White,
                BorderStyle = BorderStyle.FixedSingle,
                Visible     = false,
            };
            // The Fill list is added first so that the Bottom close bar and the Top title claim
            // their edges, and the list takes the space left between them.
            pnlCertDetailFlyout.Controls.Add(lstCertDetailFields);
            pnlCertDetailFlyout.Controls.Add(pnlCertCloseBtn);
            pnlCertDetailFlyout.Controls.Add(lblCertDetailTitle);

            pnlCertContent = new Panel { Dock = DockStyle.Fill, BackColor = WFColor.White };
            // The flyout is added before lvCerts, which puts it higher in the z-order.
            // BringToFront also keeps it above the Fill list when it is shown.
            pnlCertContent.Controls.Add(pnlCertDetailFlyout);
            pnlCertContent.Controls.Add(lvCerts);

            // Action button bar under the list
            var pnlBottom = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 36,
                BackColor = WFColor.FromArgb(245, 245, 250),
                Padding   = new WFPadding(6, 4, 6, 4),
            };

            var btnDeleteKey = new Button
            {
                Text      = "Delete Orphaned Key  (Ctrl+Del / Enter)",
                Width     = 270, Height = 28, Left = 6, Top = 4,
                BackColor = WFColor.FromArgb(160, 60, 30),
                ForeColor = WFColor.White,
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand,
            };
            btnDeleteKey.FlatAppearance.BorderSize = 0;
            // The returned bool is ignored here, so the flyout is hidden only by the rescan that
            // follows a successful delete.
            btnDeleteKey.Click += async (_, _) => await DeleteSelectedOrphanedKeyAsync();

            var lblActions = new Label
            {
                Text      = "Double-click or Enter → details     Ctrl+Del → delete selected",
                Left      = 286, Top = 12, AutoSize = true,
                ForeColor = WFColor.FromArgb(120, 120, 140),
                Font      = new Font("Segoe UI", 8f),
            };

            // Context menu on right-click
            var ctxMenu = new ContextMenuStrip { Font = new Font("Segoe UI", 9f) };
            var miDetail = new ToolStripMenuItem("Key File Details");
            miDetail.Click += (_, _) =>
            {
                if (lvCerts.SelectedItems.Count > 0)
                    ShowOrphanedKeyDetail(lvCerts.SelectedItems[0]);
            };
            miDeleteCert = new ToolStripMenuItem("Delete Orphaned Key")
                { ForeColor = WFColor.DarkRed };
            // A true result means the file was removed. In that case the flyout for the deleted
            // key is closed even when no rescan ran because the server was empty.
            miDeleteCert.Click += async (_, _) =>
            {
                if (await DeleteSelectedOrphanedKeyAsync())
                    pnlCertDetailFlyout.Visible = false;
            };
            ctxMenu.Items.Add(miDetail);
            ctxMenu.Items.Add(new ToolStripSeparator());
            ctxMenu.Items.Add(miDeleteCert);
            lvCerts.ContextMenuStrip = ctxMenu;
            // The delete item is enabled only when a row is selected and its Tag is the (string,
            // string, FileInfo) tuple that the delete method needs. Rows without that Tag leave it
            // greyed out.
            ctxMenu.Opening += (_, _) =>
                miDeleteCert.Enabled = lvCerts.SelectedItems.Count > 0 &&
                    (lvCerts.SelectedItems[0].Tag is (string _, string _, FileInfo _));

            pnlBottom.Controls.AddRange(new Control[] { btnDeleteKey, lblActions });

            // pnlCertContent (Fill) is added before the bottom bar and the toolbar, so those two
            // take their edges first and the content fills the remaining area.
            tabCerts.Controls.Add(pnlCertContent);
            tabCerts.Controls.Add(pnlBottom);
            tabCerts.Controls.Add(toolbar);

            lvCerts.DoubleClick += (_, _) =>
            {
                if (lvCerts.SelectedItems.Count > 0)
                    ShowOrphanedKeyDetail(lvCerts.SelectedItems[0]);
            };
            // Enter is matched on KeyCode, so it also fires with modifiers held. Delete requires
            // KeyData to equal exactly Ctrl+Delete, so Shift+Ctrl+Delete does nothing.
            lvCerts.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter && lvCerts.SelectedItems.Count > 0)
                    ShowOrphanedKeyDetail(lvCerts.SelectedItems[0]);
                else if (e.KeyData == (Keys.Control | Keys.Delete) && lvCerts.SelectedItems.Count > 0)
                    await DeleteSelectedOrphanedKeyAsync();
            };
            // The server list is filled at build time, so the combo box has items before the first
            // Refresh.
            tabCertsScanned();
        }

        void tabCertsScanned()
        {
            // The guard makes this a one-time load per form. Later tab switches call it again and
            // return at once.
            if (_certsNavBuilt) return;
            _certsNavBuilt = true;
            // Load the latest saved scan data for all servers.
            foreach (var kvp in Lordalin.Services.AuditService.LoadLatestServerScanDataAll())
                _liveServerCollections.TryAdd(kvp.Key, kvp.Value);
            RefreshServerNavIcons();
        }

        void tabMain_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Visible is true only for the page being shown, so this loads the saved data the
            // first time the Certs tab is opened.
            if (tabCerts.Visible) tabCertsScanned();
        }

        // ─── Orphaned Key Detail ──────────────────────────────────────────────

        void ShowOrphanedKeyDetail(ListViewItem item)
        {
            // Rows without the expected tuple in their Tag are ignored, and the flyout stays as it
            // was.
            if (item.Tag is not (string filePath, string keyType, FileInfo fi)) return;

            lstCertDetailFields.Items.Clear();
            lblCertDetailTitle.Text = fi.Name;

            try
            {
                AddCertDetailSection("── Key File ──");
                AddCertDetailField("File Name",   fi.Name);
                AddCertDetailField("Full Path",   filePath);
                AddCertDetailField("Key Type",    keyType == "RSA"
                    ? "RSA / Legacy CryptoAPI (MachineKeys)"
                    : "CNG / Next-Gen Crypto (Keys)");

                AddCertDetailSection("── Timestamps ──");
                AddCertDetailField("Created",       fi.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"));
                AddCertDetailField("Last Modified", fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                // Age is whole days since the last write, truncated. For example, 90.9 days gives
                // 90. It is measured in UTC so that local time zone changes do not shift it.
                var ageDays = (int)(DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays;
                // Over 365 days shows red and over 90 shows amber; anything else, including
                // exactly 90, shows green. For example, 400 days is red and 120 is amber.
                AddCertDetailField("Age", $"{ageDays} day(s)", ageDays > 365
                    ? Color.FromArgb(160,30,30)
                    : ageDays > 90 ? Color.FromArgb(140,80,0) : Color.FromArgb(20,110,20));

                AddCertDetailSection("── File ──");
                // Sizes use 1024-based units with at most one decimal. 500 bytes gives "500 B",
                // 1536 gives "1.5 KB" and 2,621,440 gives "2.5 MB".
                var sizeStr = fi.Length < 1024 ? $"{fi.Length} B"
                    : fi.Length < 1024 * 1024 ? $"{fi.Length / 1024.0:0.#} KB"
                    : $"{fi.Length / (1024.0 * 1024):0.#} MB";
                AddCertDetailField("Size", sizeStr);

                AddCertDetailSection("── Status ──");
                AddCertDetailField("Assessment",
                    "Orphaned — no certificate in any LocalMachine store references this key file",
                    WFColor.White, WFColor.FromArgb(160, 80, 0));

                AddCertDetailSection("── Suspected Cause ──");
                AddCertDetailField("Possible reasons",
                    "• Certificate deleted programmatically without calling the cleanup API\n" +
                    "• Certificate renewal created a new key pair; old key file not removed\n" +
                    "• Enterprise enrollment/re-enrollment left behind a key from a prior cycle",
                    null, null);
                AddCertDetailField("Action",
                    "Verify no service or application references this key, then delete.",
                    null, null);
            }
            catch (Exception ex)
            {
                lstCertDetailFields.Items.Clear();
                AddCertDetailSection("── Error ──");
                AddCertDetailField("Error", ex.Message, null, null);
            }

            // The flyout sits flush against the right edge at full height. With a content width of
            // 1000, Left is 1000 − 640 = 360.
            pnlCertDetailFlyout.Bounds = new Rectangle(
                pnlCertContent.ClientSize.Width - pnlCertDetailFlyout.Width, 0,
                pnlCertDetailFlyout.Width, pnlCertContent.ClientSize.Height);
            pnlCertDetailFlyout.BringToFront();
            pnlCertDetailFlyout.Visible = true;
        }

        /// <summary>
        /// A null colour keeps the list's default for that part of the row.
        /// </summary>
        void AddCertDetailField(string field, string value, WFColor? fgColor = null, WFColor? bgColor = null)
        {
            var it = new ListViewItem(field);
            it.SubItems.Add(value);
            if (fgColor.HasValue) it.ForeColor = fgColor.Value;
            if (bgColor.HasValue) it.BackColor = bgColor.Value;
            lstCertDetailFields.Items.Add(it);
        }

        /// <summary>
        /// Section rows use an empty second column so that the header spans visually across both
        /// columns with its own colours.
        /// </summary>
        void AddCertDetailSection(string title)
        {
            var it = new ListViewItem(title);
            it.SubItems.Add("");
            it.ForeColor = WFColor.FromArgb(40, 80, 160);
            it.Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            it.BackColor = WFColor.FromArgb(235, 240, 252);
            lstCertDetailFields.Items.Add(it);
        }

        // ─── Delete Orphaned Key ──────────────────────────────────────────────

        async Task<bool> DeleteSelectedOrphanedKeyAsync()
        {
            // Both the selection check and the Tag pattern return false without any dialog, so
            // callers can treat false as "nothing deleted".
            if (lvCerts.SelectedItems.Count == 0) return false;

            if (lvCerts.SelectedItems[0].Tag is not (string filePath, string keyType, FileInfo fi))
                return false;

            // The dialog, the audit entry and the rescan use the server chosen for the page.
            var server = _activeServer ?? "";
            var ageDays = (int)(DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays;

            var result = MessageBox.Show(this,
                $"Delete orphaned key file from {server}?\n\n" +
                $"  File:  {fi.Name}\n" +
                $"  Type:  {keyType}\n" +
                $"  Age:   {ageDays} day(s)\n\n" +
                "This cannot be undone. Ensure no service uses this key before deleting.",
                "Confirm Delete", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

            if (result != DialogResult.Yes) return false;

            // A null result from VerifyTotp ends without deleting. Any other value is recorded as
            // AuthUser in both the audit entry and the log.
            var code = VerifyTotp("DeleteOrphanedKey",
                $"Server={server}; File={fi.Name}");
            if (code == null) return false;

            bool deleted = false;
            string err = "";
            // The delete runs off the UI thread. deleted and err are written inside the lambda and
            // read only after the await, once the task has finished.
            await Task.Run(() =>
            {
                try { File.Delete(filePath); deleted = true; }
                catch (Exception ex) { err = ex.Message; }
            });

            // The size is only recorded when the delete failed. This branch has no MB step, so a 2
            // MB file is written as "2048 KB".
            var sizeStr = fi.Exists && !deleted
                ? (fi.Length < 1024 ? $"{fi.Length} B" : $"{fi.Length / 1024.0:0.#} KB")
                : "(deleted)";

            // An audit entry is written for both outcomes. Its success flag and Result text carry
            // the failure message when the delete did not happen.
            Lordalin.Services.AuditService.Log(
                action:      "DeleteOrphanedKey",
                target:      $"Server={server}; File={fi.Name}; KeyType={keyType}; AuthUser={code}",
                details:     $"Path={filePath}; " +
                             $"AgeDays={ageDays}; " +
                             $"Created={fi.CreationTime:yyyy-MM-dd}; " +
                             $"LastModified={fi.LastWriteTime:yyyy-MM-dd HH:mm}; " +
                             $"Size={sizeStr}; " +
                             $"Result={(deleted ? "Deleted" : $"Failed: {err}")}",
                success: deleted);
            Lordalin.Services.AppLogger.Info(
                $"DeleteOrphanedKey: Server={server} File={fi.Name} KeyType={keyType} " +
                $"Path={filePath} AgeDays={ageDays} AuthUser={code} " +
                $"Result={(deleted ? "Deleted" : $"Failed: {err}")}");

            if (!deleted)
                AppDialog.Show(this, $"Could not delete key file:\n{err}",
                    "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);

            // The rescan runs only after a successful delete. It clears the list, hides the flyout
            // and rebuilds the rows, so the removed file disappears.
            if (deleted && !string.IsNullOrEmpty(server))
                await PopulateCertsForServerAsync(server);

            return deleted;
        }

        // ─── Key enumeration ──────────────────────────────────────────────────

        async Task PopulateCertsForServerAsync(string serverName)
        {
            // The old rows and the flyout are cleared before the scan starts, so stale results
            // never stay visible while the new scan runs.
            lblCertsStatus!.Text      = $"Scanning for orphaned key files on {serverName}…";
            lblCertsStatus.ForeColor  = WFColor.FromArgb(100, 100, 120);
            lvCerts.Items.Clear();
            pnlCertDetailFlyout.Visible = false;

            var orphans  = new List<(string filePath, string keyType, FileInfo fi)>();
            string loadError = "";

            await Task.Run(() =>
            {
                var isLocal = serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                              || serverName == "." || serverName == "localhost" || serverName == "127.0.0.1";

                // Step 1: collect key names referenced by certificates in the LocalMachine stores
                var referencedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using var hklm = isLocal
                        ? Registry.LocalMachine
                        : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, serverName);
                    // Key names are gathered from each of these seven stores. A key file
                    // referenced from any one of them is not treated as orphaned.
                    foreach (var storeName in new[] { "MY", "CA", "ROOT", "WebHosting",
                                                      "TrustedPeople", "AuthRoot", "REQUEST" })
                    {
                        using var store = hklm.OpenSubKey(
                            $@"SOFTWARE\Microsoft\SystemCertificates\{storeName}\Certificates");
                        // A store that does not exist on the server is skipped rather than treated
                        // as an error.
                        if (store == null) continue;

                        foreach (var thumbKey in store.GetSubKeyNames())
                        {
                            try
                            {
                                using var certKey = store.OpenSubKey(thumbKey);
                                // Each subkey of a store is one certificate. Its "Blob" value
                                // holds the serialized certificate, and entries without a byte[]
                                // Blob are skipped.
                                if (certKey?.GetValue("Blob") is not byte[] blob) continue;
                                var keyName = ExtractKeyNameFromCertBlob(blob);
                                if (keyName != null) referencedKeys.Add(keyName);
                            }
                            catch { /* continue with next cert on read failure */ }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If the registry cannot be read, the referenced set would be incomplete and
                    // every key file would look orphaned. Returning here stops the folder scan, so
                    // the list stays empty.
                    loadError = $"Registry read failed: {ex.Message}";
                    return;
                }

                // Step 2: enumerate key directories and find orphans
                var programData = isLocal
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : $@"\\{serverName}\c$\ProgramData";

                var keyDirs = new[]
                {
                    (Path.Combine(programData, @"Microsoft\Crypto\RSA\MachineKeys"), "RSA"),
                    (Path.Combine(programData, @"Microsoft\Crypto\Keys"),            "CNG"),
                };

                // Files written within the last 30 days are skipped. For example, a file last
                // written 10 days ago is newer than the cutoff and never listed.
                var cutoff = DateTime.UtcNow.AddDays(-30);

                foreach (var (dir, keyType) in keyDirs)
                {
                    try
                    {
                        // A missing key folder is skipped only while ProgramData itself can be
                        // reached; a denied or unreachable admin share makes the listing throw.
                        if (!Directory.Exists(dir) && Directory.Exists(programData)) continue;
                        foreach (var file in Directory.GetFiles(dir))
                        {
                            var fi = new FileInfo(file);
                            if (fi.LastWriteTimeUtc > cutoff) continue;
                            var fn = fi.Name;
                            // The part before the last underscore is also tried as a match. For
                            // example, "abc_def_123" is checked both as itself and as "abc_def"; a
                            // name without an underscore is compared only as a whole.
                            var baseName = fn.Contains('_') ? fn[..fn.LastIndexOf('_')] : fn;
                            if (!referencedKeys.Contains(fn) && !referencedKeys.Contains(baseName))
                                orphans.Add((file, keyType, fi));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing folder does not stop the other folder from being read. If both
                        // fail, only the later message is kept.
                        loadError = $"Key folder read failed ({dir}): {ex.Message}";
                    }
                }

                // Step 3: sort oldest-first and present
                orphans.Sort((a, b) => a.fi.LastWriteTimeUtc.CompareTo(b.fi.LastWriteTimeUtc));
            });

            lvCerts.BeginUpdate();
            lvCerts.Items.Clear();
            // The list is filled even when loadError is set. In that case the list is empty or
            // holds only the keys that could be read.
            foreach (var (filePath, keyType, fi) in orphans)
            {
                // Each row gets the same colour bands as the flyout, over 365 days and over 90
                // days, but with background tints added.
                var ageDays = (int)(DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays;
                var sizeStr = fi.Length < 1024 ? $"{fi.Length} B"
                    : fi.Length < 1024 * 1024 ? $"{fi.Length / 1024.0:0.#} KB"
                    : $"{fi.Length / (1024.0 * 1024):0.#} MB";

                var it  = new ListViewItem(keyType);
                it.SubItems.Add(fi.Name);
                it.SubItems.Add(sizeStr);
                it.SubItems.Add(fi.LastWriteTime.ToString("yyyy-MM-dd"));
                it.SubItems.Add(ageDays.ToString());
                // This tuple is the contract with ShowOrphanedKeyDetail, the context menu check
                // and DeleteSelectedOrphanedKeyAsync, which all pattern-match on it.
                it.Tag = (filePath, keyType, fi);

                if (ageDays > 365)
                {
                    it.ForeColor = WFColor.FromArgb(160, 30, 30);
                    it.BackColor = WFColor.FromArgb(255, 240, 240);
                }
                else if (ageDays > 90)
                {
                    it.ForeColor = WFColor.FromArgb(140, 80, 0);
                    it.BackColor = WFColor.FromArgb(255, 250, 230);
                }
                lvCerts.Items.Add(it);
            }
            lvCerts.EndUpdate();

            // An error message replaces the summary text, even when some rows were listed.
            if (!string.IsNullOrEmpty(loadError))
            {
                lblCertsStatus!.Text      = $"Error: {loadError}";
                lblCertsStatus.ForeColor  = WFColor.FromArgb(160, 30, 30);
            }
            else
            {
                // The count uses the same truncated-day rule as the rows, so it equals the number
                // of rows coloured red.
                var oldCount = orphans.Count(o => (int)(DateTime.UtcNow - o.fi.LastWriteTimeUtc).TotalDays > 365);
                lblCertsStatus!.Text      = orphans.Count > 0
                    ? $"{orphans.Count} orphaned key file(s) on {serverName}  ·  {oldCount} over 1 year old"
                    : $"No orphaned key files found on {serverName}  (age ≥ 30 days, not referenced by any cert store)";
                lblCertsStatus.ForeColor  = orphans.Count > 0
                    ? WFColor.FromArgb(140, 80, 0)
                    : WFColor.FromArgb(100, 100, 120);
            }
        }
    }

    public partial class MainForm
    {
        /// <summary>
        /// Set once BuildCertsTab has run, which stops the controls from being built twice.
        /// </summary>
        private bool _certsBuilt;
        /// <summary>
        /// Set once the saved scan data has been merged and the server list filled.
        /// </summary>
        private bool _certsNavBuilt;
        /// <summary>
        /// The key file a stored certificate points at, from its registry "Blob": the serialized
        /// property list holds the key provider info (property 2), whose first field is the offset
        /// of the key container name. A CryptoAPI key (provider type other than 0) lives in a
        /// MachineKeys file named after the MD5 of the lower-case container name plus a null byte,
        /// written as four little-endian DWORDs in hex; that hash is returned. A CNG key (type 0)
        /// returns the container name. Null when the certificate has no key provider info.
        /// </summary>
        private static string ExtractKeyNameFromCertBlob(byte[] blob)
        {
            int i = 0;
            // Each property starts with a 12-byte header: the id at offset 0 and the data length
            // at offset 8. For example, an entry at i = 0 with len 100 moves the next read to i =
            // 112.
            while (i + 12 <= blob.Length)
            {
                int propId = BitConverter.ToInt32(blob, i);
                int len    = BitConverter.ToInt32(blob, i + 8);
                // A negative length or one that runs past the end stops the walk with null, so a
                // damaged blob never causes reads outside the array.
                if (len < 0 || i + 12 + len > blob.Length) return null;
                // The property must hold at least 28 bytes, which covers the fixed fields read
                // from it. nameOff is measured from the start of the property data.
                if (propId == 2 && len >= 28)
                {
                    int start = i + 12;
                    int nameOff = BitConverter.ToInt32(blob, start);
                    int provType = BitConverter.ToInt32(blob, start + 8);
                    if (nameOff <= 0 || nameOff >= len) return null;
                    int p = start + nameOff, end = p;
                    while (end + 1 < start + len && (blob[end] != 0 || blob[end + 1] != 0)) end += 2;
                    string container = System.Text.Encoding.Unicode.GetString(blob, p, end - p);
                    if (string.IsNullOrEmpty(container) || provType == 0) return container;
                    byte[] ascii = System.Text.Encoding.ASCII.GetBytes(container.ToLowerInvariant() + "\0");
                    using var md5 = System.Security.Cryptography.MD5.Create();
                    byte[] h = md5.ComputeHash(ascii);
                    var sb = new System.Text.StringBuilder(32);
                    // Each 4-byte group is read as a little-endian integer and written as 8 hex
                    // digits, so hash bytes 01 02 03 04 become "04030201".
                    for (int d = 0; d < 16; d += 4) sb.Append(BitConverter.ToUInt32(h, d).ToString("x8"));
                    return sb.ToString();
                }
                i += 12 + len;
            }
            return null;
        }

        // The server whose key folders the page scans, chosen in the toolbar.
        private ComboBox cmbServer = new ComboBox { Dock = DockStyle.Right, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
        /// <summary>
        /// Null until a server is chosen in cmbServer. Refresh falls back to the first entry in the
        /// list when it is null.
        /// </summary>
        private string _activeServer;

        /// <summary>Lists the configured PKI servers in the toolbar, keeping the current choice when it is still there.</summary>
        private void RefreshServerNavIcons()
        {
            // The current choice is saved before the items are cleared, because clearing drops the
            // selection.
            string keep = _activeServer;
            cmbServer.BeginUpdate();
            cmbServer.Items.Clear();
            foreach (var srv in AppSettings.LoadPkiServers().Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                cmbServer.Items.Add(srv);
            cmbServer.EndUpdate();
            // If the saved server is no longer configured, no entry is selected after the list is
            // rebuilt.
            int idx = keep == null ? -1 : cmbServer.Items.IndexOf(keep);
            if (idx >= 0) cmbServer.SelectedIndex = idx;
        }
        private Label lblCertDetailTitle;
        private Label lblCertsStatus;
        private ListView lstCertDetailFields;
        private ListView lvCerts;
        private ToolStripMenuItem miDeleteCert;
        private Panel pnlCertContent;
        private Panel pnlCertDetailFlyout;
        private TabPage tabCerts;
    }
}
