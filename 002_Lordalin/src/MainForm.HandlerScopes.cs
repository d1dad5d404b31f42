/*
 * Holds the capture objects behind the main form's event handlers and deferred actions, together
 * with those handlers. Most server openers pass a captured server name through ServerListScope to
 * the main form's server detail view with a sub-page key such as overview, certs or gpo. The GPO
 * risk scopes share an AppliedGpoScope whose GpoDetailBuilder accepts risks. Removing a risk first
 * verifies a one-time code, then deletes the stored risk, audits it, reloads the accepted risks
 * and redraws the server. SettingsTabScope handles the Settings tab: PKI server grid edits, PKI
 * group removal and marking, license-gated ACME dialogs, help navigation and temporary file
 * cleanup, writing changes through AppSettings and auditing most of them with AuditService.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Views;

namespace Lordalin;

public partial class MainForm : Form
{
    // Accept-risk dialog: refuses to close until a reason has been entered.
    private sealed partial class AcceptRiskDialogScope
    {
        /// <summary>
        /// A button click hands its own DialogResult to the form before Click handlers run, so
        /// setting the dialog's result back to None here cancels that close and keeps the modal
        /// dialog open. A reason made only of spaces counts as missing.
        /// </summary>
        internal void OnAcceptClick(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtReason.Text))
            {
                lblErr.Text = "Please enter a reason before accepting.";
                dlg.DialogResult = DialogResult.None;
            }
        }
    }

    /// <summary>
    /// Shared by the risk scopes of one applied GPO: they read the GPO entry and call Owner,
    /// Server, AcceptGpoRisk and RenderServer on the GpoDetailBuilder.
    /// </summary>
    private sealed class AppliedGpoScope
    {
        public AppliedGpoEntry gpo;
        public GpoDetailBuilder serverScope;
    }

    private sealed class GpoSettingScope
    {
        public GpoRegistrySetting s;
        public AppliedGpoScope gpoScope;

        /// <summary>
        /// Returns true only when the entry matches neither field: its first item differs from the
        /// GPO's name and its second differs from s.Data, both ignoring case. An entry with the
        /// same GPO name but other data returns false. The int item is never compared.
        /// </summary>
        internal bool IsUnrelatedEntry((string, string, int) entry)
        {
            return !entry.Item1.Equals(gpoScope.gpo.Name, StringComparison.OrdinalIgnoreCase)
                && !entry.Item2.Equals(s.Data, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ComponentScope
    {
        public string component;

        /// <summary>
        /// String.Contains with a string argument is an ordinal, case-sensitive substring test, so
        /// an empty component matches every entry.
        /// </summary>
        internal bool ContainsComponent(string entry) => entry.Contains(component);
    }

    /// <summary>
    /// Each accept button gets its own instance, so a click accepts the risk key and GPO name that
    /// button was built for.
    /// </summary>
    private sealed class AcceptRiskScope
    {
        public string capturedRiskKey;
        public string capturedGpoName;
        public AppliedGpoScope gpoScope;

        internal void OnAcceptRiskClick(object? sender, EventArgs e)
        {
            gpoScope.serverScope.AcceptGpoRisk(capturedRiskKey, capturedGpoName);
        }
    }

    private sealed class RemoveRiskScope
    {
        public string capturedGpoName;
        public string capturedRiskKey;
        public AppliedGpoScope gpoScope;

        internal void OnRemoveRiskClick(object? sender, EventArgs e)
        {
            var form   = gpoScope.serverScope.Owner;
            var server = gpoScope.serverScope.Server;

            // Identity is checked before anything changes. A null user means verification failed,
            // and the action stops with nothing deleted, logged or reloaded.
            string? authUser = form.VerifyTotp("Remove accepted GPO risk for " + capturedGpoName + " on " + server, "RemoveAcceptedGpoRisk");
            if (authUser == null)
            {
                MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The prior approval is read before the delete, because the reload below no longer
            // contains it. If the key is absent, prior stays empty and is left out of the audit
            // details.
            string prior = "";
            if (form._acceptedRisks.TryGetValue(capturedRiskKey, out var accepted))
                prior = $"PriorApprover={accepted.Item1}; PriorReason={accepted.Item3}; AcceptedOn={accepted.Item4}";

            // A failed delete returns here, so no audit entry is written and the in-memory map
            // still holds the risk.
            try
            {
                AppSettings.DeleteAcceptedRisk(capturedRiskKey);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not remove from registry:\n" + ex.Message, "Registry Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string details = "GPO=" + capturedGpoName + "; Server=" + server;
            if (!string.IsNullOrEmpty(prior))
                details += "; " + prior;
            // An empty but non-null user passed the null check yet adds no AuthUser field.
            if (!string.IsNullOrEmpty(authUser))
                details += "; AuthUser=" + authUser;
            AuditService.Log("RemoveAcceptedGpoRisk", capturedRiskKey, details, true);

            // The in-memory map is rebuilt from storage rather than edited, and the server view is
            // redrawn so it reflects the removal.
            form._acceptedRisks = AppSettings.LoadAcceptedRisks();
            gpoScope.serverScope.RenderServer(server);
        }
    }

    private sealed class UrlCopyScope
    {
        public string singleUrl;
        public UrlListScope urlScope;

        internal void OnCopyUrlClick(object? sender, EventArgs e)
        {
            try
            {
                // Three outerScope hops lead from this list to the outermost of the nested lists,
                // whose rootScope reaches the main form. Any exception, including a null link in
                // that chain, is swallowed, so a failed copy does nothing.
                urlScope.outerScope.outerScope.outerScope.rootScope.fzg.TryCopyToClipboard(singleUrl, false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Captures one server name for a deferred action, here always the full view. Each sibling
    /// Open*Scope below follows the same pattern, forwarding its cap to one ServerListScope opener.
    /// </summary>
    private sealed class OpenServerScope
    {
        public string cap;
        public ServerListScope serverListScope;

        internal void Run() => serverListScope.OpenServer(cap, true);
    }

    private sealed class OpenCertificatesScope
    {
        public string cap;
        public ServerListScope serverListScope;

        internal void Run() => serverListScope.OpenCertificates(cap);
    }

    private sealed class OpenServicesScope
    {
        public string cap;
        public ServerListScope serverListScope;

        internal void Run() => serverListScope.OpenServices(cap);
    }

    private sealed class OpenEventLogsScope
    {
        public string cap;
        public ServerListScope serverListScope;

        internal void Run() => serverListScope.OpenEventLogs(cap);
    }

    /// <summary>
    /// Also captures a role name, so the detail view opens with that role on its overview.
    /// </summary>
    private sealed class OpenRoleScope
    {
        public string cap;
        public string capRole;
        public ServerListScope serverListScope;

        internal void Run() => serverListScope.OpenRoleDetails(cap, capRole);
    }

    private sealed class OpenConfigurationScope
    {
        public string cap;
        public ServerListScope serverListScope;

        internal void Run() => serverListScope.OpenConfiguration(cap);
    }

    private sealed class OpenGpoScope
    {
        public string cap;
        public ServerListScope serverListScope;

        internal void Run() => serverListScope.OpenGpoView(cap);
    }

    // Checks which of the listed system files are present under the system root.
    private sealed class SystemFileCheckScope
    {
        public (string, string, string)[] defs;
        public string sysRoot;
        public List<(string, string, string, bool)> results;

        /// <summary>
        /// Appends one result per definition in defs order and keeps the combined full path. An
        /// exception from the existence check is swallowed and reported as missing, the same as an
        /// absent file. Path.Combine returns relativePath unchanged when it is rooted. results must
        /// already exist, and each further call appends another set.
        /// </summary>
        internal void CheckFiles()
        {
            foreach (var (key, title, relativePath) in defs)
            {
                string fullPath = Path.Combine(sysRoot, relativePath);
                bool exists = false;
                try
                {
                    exists = File.Exists(fullPath);
                }
                catch { }
                results.Add((key, title, fullPath, exists));
            }
        }
    }

    /// <summary>
    /// Captures per server row the server name used for RSAT visibility, the RSAT button, and the
    /// server name used by the openers.
    /// </summary>
    private sealed class ServerRowScope
    {
        public string capRsatSrv;
        public Button capRsatBtn;
        public string capSrv;
        public ServerListScope serverListScope;

        // RSAT tools cannot be installed on Server Core, so the button is hidden there.
        internal void UpdateRsatButtonVisibility()
        {
            // Imported collection data wins over live data for the same server. With neither,
            // installationType stays empty and the button stays visible; only a case-insensitive
            // match of "Server Core" hides it.
            var form = serverListScope.rootScope.fzg;
            string installationType = "";
            if (form._importedCollections.TryGetValue(capRsatSrv, out var imported))
                installationType = imported.OsInstallationType;
            else if (form._liveServerCollections.TryGetValue(capRsatSrv, out var live))
                installationType = live.OsInstallationType;
            capRsatBtn.Visible = !installationType.Equals("Server Core", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The full view passes the overview sub-page and the basic view passes none. The menu
        /// variants behave the same as the button ones.
        /// </summary>
        internal void OpenServerFullView() => serverListScope.OpenServer(capSrv, true);
        internal void OpenServerBasicView() => serverListScope.OpenServer(capSrv, false);
        internal void OpenCertificates() => serverListScope.OpenCertificates(capSrv);
        internal void OpenServices() => serverListScope.OpenServices(capSrv);
        internal void OpenEventLogs() => serverListScope.OpenEventLogs(capSrv);
        internal void OpenConfiguration() => serverListScope.OpenConfiguration(capSrv);
        internal void OpenGpoView() => serverListScope.OpenGpoView(capSrv);
        internal void OpenServerFullViewFromMenu() => serverListScope.OpenServer(capSrv, true);
        internal void OpenServerBasicViewFromMenu() => serverListScope.OpenServer(capSrv, false);
    }

    private sealed class ServerRoleScope
    {
        public string capRole2;
        public ServerRowScope rowScope;

        /// <summary>
        /// Pairs the captured role with the row's server name, so the role opens on the server of
        /// its own row.
        /// </summary>
        internal void OpenRole() => rowScope.serverListScope.OpenRoleDetails(rowScope.capSrv, capRole2);
    }

    private sealed partial class SettingsTabScope
    {
        public MainForm fzg;
        public Dictionary<string, Panel> detailPanels;
        public Panel pnlNav;

        /// <summary>
        /// Builds one row at layout.ulY and then advances ulY by 26, so successive calls stack rows
        /// downward in pnlUserLocInner. The caller keeps one layout across the calls, which is why
        /// it is passed by ref.
        /// </summary>
        internal void AddUserLocationRow(string desc, string value, ref UserLocationLayout layout)
        {
            // A fresh LogValueActions per row keeps each row's buttons bound to this row's value
            // rather than to a later row's.
            var rowScope = new LogValueActions();
            rowScope.context = this;

            // Offsets of 4, 1 and 2 pixels line up the label, the borderless text box and the
            // buttons inside the 26-pixel row. The 354-wide box starting at 122 ends at 476, just
            // before the buttons at 480 and 510.
            var lblDesc = new Label
            {
                Text      = desc,
                Location  = new Point(0, layout.ulY + 4),
                Width     = 118,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(30, 60, 120)
            };
            var txtValue = new TextBox
            {
                Text        = value,
                Location    = new Point(122, layout.ulY + 1),
                Width       = 354,
                ReadOnly    = true,
                BackColor   = SystemColors.Control,
                Font        = new Font("Segoe UI", 8f),
                BorderStyle = BorderStyle.None
            };
            var btnCopy = new Button
            {
                Text      = "📋",
                Location  = new Point(480, layout.ulY + 2),
                Width     = 26,
                Height    = 22,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(210, 218, 238),
                Font      = new Font("Segoe UI", 8.5f)
            };
            btnCopy.FlatAppearance.BorderSize  = 1;
            btnCopy.FlatAppearance.BorderColor = Color.FromArgb(170, 182, 210);
            rowScope.valCap = value;
            btnCopy.Click += rowScope.OnCopyValueClick;

            var btnOpen = new Button
            {
                Text      = "📂",
                Location  = new Point(510, layout.ulY + 2),
                Width     = 26,
                Height    = 22,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(210, 218, 238),
                Font      = new Font("Segoe UI", 8.5f)
            };
            btnOpen.FlatAppearance.BorderSize  = 1;
            btnOpen.FlatAppearance.BorderColor = Color.FromArgb(170, 182, 210);
            new ToolTip().SetToolTip(btnOpen, Lang.T("Open in Explorer"));
            rowScope.pc = value;
            btnOpen.Click += rowScope.OnOpenInExplorerClick;

            layout.pnlUserLocInner.Controls.AddRange(new Control[] { lblDesc, txtValue, btnCopy, btnOpen });
            layout.ulY += 26;
        }

        // Commit the Role / Source combo edits immediately so CellValueChanged fires.
        internal void OnPkiServersCurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            // Only the Role (1) and Source (2) columns are committed on each change; other columns
            // commit the usual way when the cell is left.
            if (fzg._lstPkiServers.IsCurrentCellDirty)
            {
                if (fzg._lstPkiServers.CurrentCell?.ColumnIndex == 1 || fzg._lstPkiServers.CurrentCell?.ColumnIndex == 2)
                    fzg._lstPkiServers.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        internal void OnPkiServersCellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            // Header rows (-1) and the Server column (0) are ignored, and a row without a server
            // name is skipped, so nothing is saved under an empty key.
            if (e.RowIndex < 0 || e.ColumnIndex < 1) return;

            var row = fzg._lstPkiServers.Rows[e.RowIndex];
            string server = row.Cells["Server"].Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(server)) return;

            try
            {
                if (e.ColumnIndex == 1)
                {
                    // A missing role falls back to Issuing CA. For roles that include DB, a null
                    // answer from AskDbEngine keeps the stored engine, and an empty engine is not
                    // saved but is still written to the audit entry. Other roles have any stored
                    // engine deleted.
                    string role = row.Cells["Role"].Value?.ToString() ?? "Issuing CA";
                    AppSettings.SavePkiServer(server, role);
                    if (AppSettings.HasRole(role, "DB"))
                    {
                        string currentEngine = AppSettings.LoadPkiServerDbType(server);
                        string engine = AskDbEngine(fzg, fzg._userSettings.DarkMode) ?? currentEngine;
                        if (!string.IsNullOrEmpty(engine))
                            AppSettings.SavePkiServerDbType(server, engine);
                        AuditService.Log("UpdatePkiServerRole", "Server=" + server, "Role=" + role + "; DbEngine=" + engine, true);
                    }
                    else
                    {
                        AppSettings.DeletePkiServerDbType(server);
                        AuditService.Log("UpdatePkiServerRole", "Server=" + server, "Role=" + role, true);
                    }
                }
                else if (e.ColumnIndex == 2)
                {
                    // Only the exact text Offline Collector maps to OfflineCollector. Any other
                    // value, including an empty cell read as Direct Scan, is saved as Direct.
                    string source = (row.Cells["Source"].Value?.ToString() ?? "Direct Scan") == "Offline Collector"
                        ? "OfflineCollector"
                        : "Direct";
                    AppSettings.SavePkiServerSource(server, source);
                    AuditService.Log("UpdatePkiServerSource", "Server=" + server, "Source=" + source, true);
                }
            }
            catch (Exception ex)
            {
                // A failure is only reported: the grid cell keeps its new value even though it may
                // not be stored.
                MessageBox.Show("Could not save change:\n" + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        internal void OnBrowseAuditDbFolderClick(object? sender, EventArgs e)
        {
            // Browsing starts in the folder already typed, otherwise in the folder of the current
            // database path; a null directory name becomes empty. Only OK writes the choice back
            // to the text box, and nothing is saved here.
            using var dialog = new FolderBrowserDialog
            {
                Description            = "Select the folder where lordalin.db will be stored",
                SelectedPath           = string.IsNullOrEmpty(fzg._txtAuditDbSettings.Text)
                    ? Path.GetDirectoryName(AuditService.DbPath) ?? string.Empty
                    : fzg._txtAuditDbSettings.Text
            };
            if (dialog.ShowDialog(fzg) == DialogResult.OK)
                fzg._txtAuditDbSettings.Text = dialog.SelectedPath;
        }

        internal void OnIssuanceHelpLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            // Tab index 5 is selected only when there are at least six tabs. Every detail panel
            // except the one keyed Help is then hidden, and the help topic is opened if a
            // navigator is set.
            if (fzg._tabs.TabCount > 5)
                fzg._tabs.SelectedIndex = 5;
            foreach (var panel in detailPanels)
                panel.Value.Visible = panel.Key == "Help";
            fzg._navigateToHelpTopic?.Invoke("Certificate Issuance & Governance");
        }

        internal void OnAcmeSettingsClick(object? sender, EventArgs e)
        {
            // Trial and expired modes both fail this check; only Licensed reaches the dialog.
            if (fzg._licenseStatus != AppSettings.LicenseStatus.Licensed)
            {
                MessageBox.Show(fzg,
                    "The ACME connector is available only with a full Lordalin license.\n\nIt is not enabled in trial or expired mode.",
                    "Full license required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The dialog receives the CA names and a callback that passes straight to VerifyTotp,
            // so it can demand a one-time code for its own actions.
            using var dialog = new AcmeSettingsDialog(fzg._userSettings, fzg._caList.Select(c => c.CAName),
                fzg._userSettings.DarkMode, (action, target) => fzg.VerifyTotp(action, target));
            dialog.ShowDialog(fzg);
        }

        internal void OnAcmeRemoveClick(object? sender, EventArgs e)
        {
            if (fzg._licenseStatus != AppSettings.LicenseStatus.Licensed)
            {
                MessageBox.Show(fzg, "The ACME connector is available only with a full Lordalin license.",
                    "Full license required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Same license gate as the settings dialog, and the removal dialog gets the same
            // VerifyTotp callback.
            AcmeRemoveDialog.Show(fzg, fzg._userSettings, fzg._caList.Select(c => c.CAName),
                fzg._userSettings.DarkMode, (action, target) => fzg.VerifyTotp(action, target));
        }

        internal void OnRemovePkiGroupsClick(object? sender, EventArgs e)
        {
            // Group names come from the second column of the checked items, not from the selected
            // ones.
            var groups = fzg._lstPkiGroups.CheckedItems
                .Cast<ListViewItem>()
                .Select(i => i.SubItems[1].Text)
                .ToList();
            if (groups.Count == 0)
            {
                MessageBox.Show(fzg, "Check one or more groups to remove.", "Nothing Checked",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Cancelling is audited too, as an unsuccessful RemovePkiGroup that lists the groups.
            if (MessageBox.Show(fzg, $"Remove {groups.Count} group(s) from the PKI Groups list?", "Confirm Removal",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                AuditService.Log("RemovePkiGroup", $"Count={groups.Count}",
                    "User cancelled at confirmation — groups: " + string.Join(", ", groups), false);
                return;
            }

            // Both deletions are tried for every group even when the first one fails, and their
            // messages are joined with " | ". Each group gets its own audit entry, marked
            // successful only if both deletions succeeded. The list is refreshed once, after all
            // groups.
            foreach (var group in groups)
            {
                bool ok = true;
                string error = "";
                try
                {
                    AppSettings.DeletePkiGroup(group);
                }
                catch (Exception ex)
                {
                    ok = false;
                    error = ex.Message;
                    AppLogger.Error("DeletePkiGroup [" + group + "] failed: " + ex.Message, null);
                }
                try
                {
                    AppSettings.DeleteGroupConfig(group);
                }
                catch (Exception ex)
                {
                    ok = false;
                    error = string.IsNullOrEmpty(error) ? ex.Message : error + " | " + ex.Message;
                    AppLogger.Error("DeleteGroupConfig [" + group + "] failed: " + ex.Message, null);
                }
                AuditService.Log("RemovePkiGroup", "Group=" + group, ok ? "" : "Failed: " + error, ok);
            }
            fzg.RefreshPkiGroupsList();
        }

        internal void OnTogglePkiGroupsClick(object? sender, EventArgs e)
        {
            // If every item is checked, all are unchecked; otherwise all are checked. For example,
            // 2 of 3 checked gives allChecked false, so all three become checked. An empty list
            // does nothing.
            bool allChecked = fzg._lstPkiGroups.Items.Count > 0
                && fzg._lstPkiGroups.CheckedItems.Count == fzg._lstPkiGroups.Items.Count;
            foreach (ListViewItem item in fzg._lstPkiGroups.Items)
                item.Checked = !allChecked;
        }

        internal void OnPkiGroupItemCheck(object? sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the check state changes, so e.NewValue rather than Checked
            // carries the state being stored.
            string group = fzg._lstPkiGroups.Items[e.Index].SubItems[1].Text;
            AppSettings.SetPkiGroupMarked(group, e.NewValue == CheckState.Checked);
        }

        internal void OnPurchaseLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            // Exceptions from the copy or the dialog are swallowed, so clicking the link never
            // shows an error.
            try
            {
                // The message shows only when the copy went through (evaluation mode refuses it).
                if (fzg.TryCopyToClipboard("https://www.product-site.example/purchase.html", false))
                    AppDialog.Show(fzg,
                        "The Lordalin purchase page link has been copied to your clipboard.\n\nPaste it into your browser to continue.",
                        "Link Copied", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                        fzg._userSettings.DarkMode);
            }
            catch { }
        }

        internal void OnMigrateLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // The message shows only when the copy went through (evaluation mode refuses it).
                if (fzg.TryCopyToClipboard("https://www.product-site.example/migrate.html", false))
                    AppDialog.Show(fzg,
                        "The Lordalin license migration page link has been copied to your clipboard.\n\nPaste it into your browser to continue.",
                        "Link Copied", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                        fzg._userSettings.DarkMode);
            }
            catch { }
        }

        // Removes leftover update scripts, the update cache and (optionally) the application logs.
        internal void OnDeleteTempFilesClick(object? sender, EventArgs e)
        {
            // The thresholds are 1024³ and 1024² bytes. For example, 1572864 bytes gives 1.5 MB,
            // and 3000 bytes gives 3 KB.
            static string FormatSize(long bytes)
                => bytes >= 1073741824L ? $"{bytes / 1073741824d:F1} GB"
                 : bytes >= 1048576L    ? $"{bytes / 1048576d:F1} MB"
                 : $"{bytes / 1024d:F0} KB";

            // Only the top level of the temp folder is searched, while the update cache, if
            // present, is deleted as a whole folder.
            string updateCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrivaRia", "Lordalin", "UpdateCache");
            string tempDir = Path.GetTempPath();
            string[] tempPatterns = ["Lordalin_update*.bat", "Lordalin_update*.tmp", "Lordalin*.tmp", "Lordalin*.bat"];
            var files   = new List<string>();
            var folders = new List<string>();

            foreach (var pattern in tempPatterns)
                files.AddRange(Directory.GetFiles(tempDir, pattern, SearchOption.TopDirectoryOnly));
            // The patterns overlap (a "Lordalin_update*.tmp" file also matches "Lordalin*.tmp"),
            // so duplicates are removed without regard to case before counting and deleting.
            files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (Directory.Exists(updateCacheDir))
                folders.Add(updateCacheDir);

            // Log files are gathered and sized first but join the delete list only if the user
            // agrees. A log whose size cannot be read is still listed but left out of logBytes.
            string logDir = AppLogger.EffectiveLogDir;
            var logFiles = new List<string>();
            long logBytes = 0;
            if (Directory.Exists(logDir))
            {
                foreach (var log in Directory.GetFiles(logDir, "*.log", SearchOption.TopDirectoryOnly))
                {
                    logFiles.Add(log);
                    try { logBytes += new FileInfo(log).Length; } catch { }
                }
            }

            bool includeLogs = false;
            if (logFiles.Count > 0)
            {
                includeLogs = AppDialog.Show(fzg,
                    $"There are {logFiles.Count} application log file(s) using {FormatSize(logBytes)}.\n\n" +
                    $"Location: {logDir}\n\n" +
                    "Would you like to include application logs in the cleanup?",
                    "Delete Application Logs?", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1, fzg._userSettings.DarkMode) == DialogResult.Yes;
            }
            if (includeLogs)
                files.AddRange(logFiles);

            // When nothing was found, or the only candidates were logs the user declined, the
            // method ends here with no audit entry.
            if (files.Count == 0 && folders.Count == 0)
            {
                MessageBox.Show(fzg, "No temporary files found — nothing to clean up.", "Nothing to Delete",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var summary = new StringBuilder();
            summary.AppendLine("The following will be permanently deleted:\n");
            foreach (var file in files)
                summary.AppendLine($"  {file}");
            foreach (var folder in folders)
                summary.AppendLine($"  {folder}\\  (folder)");

            // Sizes are summed before deleting, for the prompt. An exception while walking a cache
            // folder ends that folder's sum early, so the shown total can be lower than the real
            // size.
            long totalBytes = 0;
            foreach (var file in files)
            {
                try { totalBytes += new FileInfo(file).Length; } catch { }
            }
            foreach (var folder in folders)
            {
                try
                {
                    foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        totalBytes += new FileInfo(file).Length;
                }
                catch { }
            }
            string reclaimed = FormatSize(totalBytes);
            summary.AppendLine($"\nTotal disk space to be reclaimed: {reclaimed}");
            summary.AppendLine("\nContinue?");

            // The confirmation defaults to No (Button2), and any answer but Yes returns before
            // anything is deleted.
            if (MessageBox.Show(fzg, summary.ToString(), "Confirm Delete", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Each file and each folder counts as one item. A failed item is listed by name with
            // its error, and the rest continue.
            int deleted = 0;
            var errors = new StringBuilder();
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception ex)
                {
                    errors.AppendLine($"{Path.GetFileName(file)}: {ex.Message}");
                }
            }
            foreach (var folder in folders)
            {
                try
                {
                    Directory.Delete(folder, true);
                    deleted++;
                }
                catch (Exception ex)
                {
                    errors.AppendLine($"{Path.GetFileName(folder)}: {ex.Message}");
                }
            }

            // The audit entry is written with success true even when some items failed; the errors
            // are appended to its details.
            AuditService.Log("DeleteTempFiles", "Application",
                $"Deleted {deleted} item(s); logs={includeLogs}; reclaimed≈{reclaimed}" + (errors.Length > 0 ? $"; errors: {errors}" : ""), true);

            // reclaimed is the estimate taken before deletion, not the space actually freed.
            string result = errors.Length > 0
                ? $"Deleted {deleted} item(s) ({reclaimed} reclaimed).\n\nSome could not be removed:\n{errors}"
                : $"Done. {deleted} item(s) removed ({reclaimed} reclaimed).";
            MessageBox.Show(fzg, result, "Cleanup Complete", MessageBoxButtons.OK,
                errors.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}

public partial class MainForm
{
    private sealed partial class AcceptRiskDialogScope
    {
        /// <summary>
        /// OnAcceptClick reads txtReason and writes its prompt into lblErr.
        /// </summary>
        public Label lblErr;
        public TextBox txtReason;
    }
}

public partial class MainForm
{
    private sealed partial class AcceptRiskDialogScope
    {
        /// <summary>
        /// The dialog whose DialogResult OnAcceptClick resets to keep it open.
        /// </summary>
        public Form dlg;
    }
}

public partial class MainForm
{
    /// <summary>The list of PKI servers in Settings; rootScope is the Settings tab's scope.</summary>
    private sealed partial class ServerListScope
    {
        /// <summary>
        /// Every opener reaches the main form through rootScope.fzg.
        /// </summary>
        public SettingsTabScope rootScope;

        // The server navigation is the server detail view of the Assessment tab's role sections:
        // each opener selects the server there and shows one of its sub-pages.
        internal void OpenServer(string server, bool fullView) => rootScope.fzg.OpenServerDetail(server, null, fullView ? "overview" : null);
        internal void OpenCertificates(string server) => rootScope.fzg.OpenServerDetail(server, null, "certs");
        // The role's service keys (CertSvc, OCSPSvc, W3SVC, …) are listed on the Registry sub-page.
        internal void OpenServices(string server) => rootScope.fzg.OpenServerDetail(server, null, "registry");
        /// <summary>
        /// Event logs go through a navigation delegate with two empty strings; if the delegate is
        /// unset, nothing happens.
        /// </summary>
        internal void OpenEventLogs(string server) => rootScope.fzg._navigateToEventLogs?.Invoke(server, "", "");
        /// <summary>
        /// Only this opener passes a role; the others pass null.
        /// </summary>
        internal void OpenRoleDetails(string server, string role) => rootScope.fzg.OpenServerDetail(server, role, "overview");
        internal void OpenConfiguration(string server) => rootScope.fzg.OpenServerDetail(server, null, "configs");
        internal void OpenGpoView(string server) => rootScope.fzg.OpenServerDetail(server, null, "gpo");
    }

    /// <summary>
    /// A list of URLs shown for a server; lists nest (server, role, section, list) and the
    /// outermost one holds the Settings tab's scope.
    /// </summary>
    private sealed partial class UrlListScope
    {
        /// <summary>
        /// UrlCopyScope follows three of these links from its list to reach the list whose
        /// rootScope it uses.
        /// </summary>
        public UrlListScope outerScope;
        public SettingsTabScope rootScope;
    }
}
