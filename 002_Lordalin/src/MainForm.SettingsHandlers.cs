/*
 * Handles the events and layout work for one settings section of the main form. It covers centring
 * the locked-panel prompt, enabling the add-server button, applying logging toggles at once,
 * listing and installing update versions, and greying credential fields for Windows or gMSA
 * logins. It also tests an archive database connection in the background and builds the
 * data-location rows. Every member reads and writes the control and state fields held on this
 * scope, and reaches the form through OwnerForm. The version combo and _versionManifestUrls must
 * stay index-aligned. Data-location rows stack downward from the running dlY offset, so they
 * appear in the order the Add… methods are called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Linq;
using Lordalin.Helpers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;
using System.Drawing.Drawing2D;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class AppSettingsSectionScope
        {
            public Label lblLocked;
            public Panel pnlLocked;
            public Button btnUnlock;
            public TextBox txtScanOu;
            public CheckBox chkScanOu;
            public TextBox txtNewServer;
            public ComboBox cmbNewRole;
            public Button btnAddServer;
            public CheckBox chkVerboseLogging;
            public CheckBox chkDebugMode;
            public TextBox txtUpdateUrl;
            public ComboBox cmbVersionSelect;
            /// <summary>
            /// Runs parallel to cmbVersionSelect.Items: entry i is the manifest URL for item i, and
            /// a null entry marks a placeholder item that cannot be installed.
            /// </summary>
            public List<string> _versionManifestUrls;
            public Button btnInstallVersion;
            public Button btnLoadVersions;
            /// <summary>
            /// Compared with each listed version so that the matching combo entry gets the "←
            /// current" marker; when null, no entry is marked.
            /// </summary>
            public Version _runningVer;
            public TextBox txtLivePwd;
            public CheckBox chkLiveShowPwd;
            public TextBox txtLiveUser;
            public Label lblLiveGmsa;
            public TextBox txtArcPwd;
            public CheckBox chkArcShowPwd;
            public TextBox txtArcUser;
            public Label lblArcGmsa;
            public ComboBox cmbArchiveType;
            public ComboBox cmbArcAuthMode;
            public Label lblArcAuthMode;
            public CheckBox chkArcWinAuth;
            public Panel pnlArchiveDb;
            public Label lblArcTestResult;
            public TextBox txtArcPort;
            public TextBox txtArcServer;
            public TextBox txtArcDb;
            public Panel pnlDataLocInner;
            /// <summary>
            /// Running vertical offset inside pnlDataLocInner. Each Add… row method places its
            /// controls at this value and then advances it, so rows appear in call order.
            /// </summary>
            public int dlY;
            public string _currentLogDir;
            public string _currentGpoCacheDir;
            public Label lblMode;
            public Label lblFrom;
            public Label lblServer;
            public Label lblPort;
            public Label lblUser;
            public Label lblPkiTeam;
            public Label lblCcCert;
            public Panel scServers;
            public Panel scGroups;
            public Panel scApp;
            public Panel scSecurity;
            public Label lblAppVersion;
            public NumericUpDown numArchiveDays;
            public Button btnArchiveNow;
            public ComboBox cmbLiveDbType;
            public CheckBox chkLiveRequireTls;
            public TextBox txtSyncAccount;
            public CheckBox chkSyncGmsa;
            public Label lblSyncPwd;
            public TextBox txtSyncPassword;
            public CheckBox chkCaDbSync;
            public Panel pnlSyncCreds;
            public Panel scDatabase;
            public ComboBox cmbLiveAuthMode;
            public Button btnSqliteBrowse;
            public Label lblLiveAuthMode;
            public CheckBox chkLiveWinAuth;
            public TextBox lblLiveTestResult;
            public Button btnLiveApply;
            public Label lblArchiveDays;
            public Label lblArchiveDaysUnit;
            public Label lblArchiveType;
            public TextBox txtLivePort;
            public TextBox txtLiveServer;
            public TextBox txtLiveDb;
            public Panel pnlMigrateSpin;
            public PictureBox pbxOrgLogo;
            public string orgLogoStaged;
            public Label lblOrgLogoFile;
            public Panel scDocTemplate;
            public string docTemplateStaged;
            public Panel scCertExpiry;
            public Label lblCeChanged;
            public Panel scReferences;
            public Panel pnlUpdSpin;
            public System.Windows.Forms.Timer updSpinTimer;
            public Panel scEventsToTrack;
            public (string, string, Panel)[] innerSections;
            public Panel pnlAppNav;
            public bool _arrivedFromBeta;
            public Panel pnlBreadcrumb;
            public Dictionary<string, string> sectionParent;
            public CheckBox chkWinEvtLog;
            public Panel pnlSiemForm;
            public TextBox txtSiemEndpoint;
            public TextBox txtSiemSecondary;
            public TextBox txtSiemToken;
            public TextBox txtSiemLogType;
            public TextBox txtSiemIndex;
            public NumericUpDown nudSiemPort;
            public ComboBox cmbSiemProto;
            public ComboBox cmbSiemFormat;
            public ComboBox cmbSiem;
            public Label lblEvtSaveStatus;
            public Panel scOrg;
            public Panel scTemplateSettings;
            public FlowLayoutPanel betaFlow;
            public Panel scBeta;
            public TextBox txtBetaSearch;
            public List<(string, Panel)> betaCards;
            public bool _suppressDbPrimaryChanged;
            public List<(string, CheckBox)> primaryCheckboxes;
            public List<Button> migrateButtons;
            public Panel pnlLiveDbRef;
            public string _liveFormPrevEngine;
            public Panel scDbSqlSrv;
            public Panel scDbMySql;
            public Panel scDbPostgres;
            public Control grantBtn;
            public Control grantLbl;
            public Panel scDbSync;
            public Panel scAssessments;
            public Button btnAppSave;
            public System.Windows.Forms.Timer _autoSaveTimer;
            public CheckBox chkAutoUpdate;
            public NumericUpDown numRetentionValue;
            public ComboBox cmbRetentionUnit;
            public NumericUpDown numCaLogWarn;
            public TextBox txtOrgName;
            public TextBox txtOrgCountry;
            public TextBox txtOrgProvince;
            public TextBox txtOrgCity;
            public Button btnAddOuServers;
            public Panel pnlOuSpin;
            public System.Windows.Forms.Timer ouSpinTimer;
            public Button btnUpdateNow;
            public Button btnCheckUpdate;
            public Button btnRepair;
            public System.Windows.Forms.Timer migrateSpinTimer;
            public Action refreshOrgLogo;
            public Button btnReloadApp;
            public Panel pnlUnlocked;
            public System.Windows.Forms.Timer settingsIdleTimer;
            public MainForm.SettingsDetailScope parentScope;

            /// <summary>
            /// Resolves the owning form through parentScope on every access, so parentScope must be
            /// set before any handler runs.
            /// </summary>
            private MainForm OwnerForm => parentScope.gcc.fzg;

            internal void PnlLocked_Resize(object sender, EventArgs e)
            {
                // Both controls are centred horizontally; the label sits 60 pixels above the
                // vertical midpoint and the button at it. For an 800×600 panel with a 200-wide
                // label, the label lands at (300, 240).
                lblLocked.Location = new Point((pnlLocked.Width - lblLocked.Width) / 2, pnlLocked.Height / 2 - 60);
                btnUnlock.Location = new Point((pnlLocked.Width - btnUnlock.Width) / 2, pnlLocked.Height / 2);
            }

            internal void ChkScanOu_CheckedChanged(object sender, EventArgs e)
            {
                // Only toggles editability; text typed earlier stays in the box when scanning is
                // switched off.
                txtScanOu.Enabled = chkScanOu.Checked;
            }

            internal void UpdateAddServerEnabled()
            {
                string name = txtNewServer.Text.Trim();
                // A name counts as a well-formed server only when it is dotted, has no spaces or
                // wildcards, is longer than 3 characters, and a role beyond index 0 is chosen.
                bool validServer = name.Contains('.') && !name.Contains(' ') && name.Length > 3
                    && cmbNewRole.SelectedIndex > 0 && !name.Contains('*') && !name.Contains('?');
                bool hasInput = (chkScanOu.Checked && !string.IsNullOrEmpty(txtScanOu.Text.Trim())) || !string.IsNullOrEmpty(name);
                // The two tests are OR-ed. "srv.example" with role index 0 fails validServer but
                // still enables the button through hasInput, as does an empty name while OU scan
                // is checked with OU text filled in.
                btnAddServer.Enabled = validServer | hasInput;
            }

            internal void OnNewServerTextChanged(object sender, EventArgs e)
            {
                UpdateAddServerEnabled();
            }

            internal void OnNewRoleChanged(object sender, EventArgs e)
            {
                UpdateAddServerEnabled();
            }

            internal void OnScanOuCheckedChanged(object sender, EventArgs e)
            {
                UpdateAddServerEnabled();
            }

            internal void OnScanOuTextChanged(object sender, EventArgs e)
            {
                UpdateAddServerEnabled();
            }

            internal void ChkVerboseLogging_CheckedChanged(object sender, EventArgs e)
            {
                // Stores the flag in the form's settings and reconfigures the logger at once with
                // the LogPath value read through AuditService, so the change applies without a
                // restart.
                OwnerForm._settings.VerboseLogging = chkVerboseLogging.Checked;
                AppLogger.Configure(AuditService.GetAppKv("LogPath", ""), chkVerboseLogging.Checked);
            }

            internal void ChkDebugMode_CheckedChanged(object sender, EventArgs e)
            {
                OwnerForm._settings.DebugMode = chkDebugMode.Checked;
                AppLogger.Verbose($"DebugMode toggled → {chkDebugMode.Checked}");
            }

            internal void TxtUpdateUrl_CopyClick(object sender, EventArgs e)
            {
                // Copies only when there is text; an empty URL box does nothing.
                if (!string.IsNullOrEmpty(txtUpdateUrl.Text))
                    OwnerForm.TryCopyToClipboard(txtUpdateUrl.Text, false);
            }

            internal void CmbVersionSelect_SelectedIndexChanged(object sender, EventArgs e)
            {
                int idx = cmbVersionSelect.SelectedIndex;
                // Any out-of-range index, including -1 when nothing is selected, and a
                // placeholder's null entry both leave url null and disable Install.
                string url = idx >= 0 && idx < _versionManifestUrls.Count ? _versionManifestUrls[idx] : null;
                btnInstallVersion.Enabled = url != null;
            }

            internal async void BtnLoadVersions_Click(object sender, EventArgs e)
            {
                // The button stays disabled while the list loads, so a second click cannot start
                // an overlapping load; finally restores it on success, failure or early return.
                btnLoadVersions.Enabled = false;
                btnLoadVersions.Text = "  ⟳ Loading…";
                try
                {
                    // A blank update URL falls back to the built-in channel address.
                    string srcUrl = string.IsNullOrWhiteSpace(txtUpdateUrl.Text)
                        ? "https://downloads.example/pki/Lordalin/"
                        : txtUpdateUrl.Text.Trim();
                    // Task.Run unwraps the async call and runs it off the UI thread; the await
                    // resumes on the UI thread, so the combo and list updates below run there.
                    List<UpdateService.VersionInfo> versions =
                        await Task.Run(() => UpdateService.GetAvailableVersionsAsync(srcUrl));
                    // Both collections are cleared together to keep item i matched to URL i.
                    cmbVersionSelect.Items.Clear();
                    _versionManifestUrls.Clear();
                    if (versions.Count == 0)
                    {
                        // The placeholder gets a null URL so the lists stay aligned and selecting
                        // it leaves Install disabled.
                        cmbVersionSelect.Items.Add("(no versions — channel URL required)");
                        _versionManifestUrls.Add(null);
                        cmbVersionSelect.SelectedIndex = 0;
                        return;
                    }
                    foreach (UpdateService.VersionInfo v in versions)
                    {
                        // The marker is added only when the version string parses and the parsed
                        // Version equals _runningVer exactly; unparseable strings are listed
                        // without it.
                        bool isCurrent = _runningVer != null
                            && Version.TryParse(v.Version, out Version parsed)
                            && parsed == _runningVer;
                        cmbVersionSelect.Items.Add(isCurrent ? "v" + v.Version + "  ← current" : "v" + v.Version);
                        _versionManifestUrls.Add(v.ManifestUrl);
                    }
                    // Selects the first listed version, which is the first entry returned by
                    // GetAvailableVersionsAsync.
                    cmbVersionSelect.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    // Load errors are shown as a warning; the combo keeps whatever it held before
                    // the failure.
                    MessageBox.Show("Could not load version list:\n" + ex.Message, "Load Versions",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    btnLoadVersions.Enabled = true;
                    btnLoadVersions.Text = "  ⟳ Load";
                }
            }

            internal async void BtnInstallVersion_Click(object sender, EventArgs e)
            {
                int idx = cmbVersionSelect.SelectedIndex;
                // Guards against no selection or an index past the URL list; the next check
                // rejects the placeholder entry.
                if (idx < 0 || idx >= _versionManifestUrls.Count)
                    return;
                string manifestUrl = _versionManifestUrls[idx];
                if (manifestUrl == null)
                    return;
                // Takes the label from the combo item and strips the current marker before using
                // it in the prompt and the status text.
                string verLabel = cmbVersionSelect.Items[idx]?.ToString() ?? "";
                // The default button is No, so pressing Enter cancels the install.
                if (MessageBox.Show("Install " + verLabel.Replace("  ← current", "") + "?\n\nThe application will restart to apply the update.",
                        "Confirm Version Install", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                // Both buttons stay off during the install so no reload or second install can
                // start; finally turns them back on.
                btnInstallVersion.Enabled = false;
                btnLoadVersions.Enabled = false;
                OwnerForm._statusLabel.Text = "Installing " + verLabel.Replace("  ← current", "") + "…";
                try
                {
                    // A Progress<string> created on the UI thread posts each message back to it,
                    // so the status label can follow the background update.
                    var progress = new Progress<string>(msg => OwnerForm._statusLabel.Text = msg);
                    UpdateResult result = await Task.Run(() => UpdateService.CheckAndApplyAsync(manifestUrl, progress, false, true));
                    // RestartRequired and Updated both count as success and are logged and
                    // audited; any other status is reported as a failed install.
                    if (result.Status == Services.UpdateStatus.RestartRequired || result.Status == Services.UpdateStatus.Updated)
                    {
                        Version running = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                        string fromVer = running != null ? $"v{running.Major}.{running.Minor}.{running.Build}" : "unknown";
                        string toVer = verLabel.Replace("  ← current", "").Trim();
                        AppLogger.Info($"Version Install: {fromVer} → {toVer} Status={result.Status}");
                        AuditService.Log("VersionInstall", manifestUrl, $"Installed {toVer}; status={result.Status}", true);
                        MessageBox.Show(result.Message, "Version Install", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Only RestartRequired exits the application; after Updated the form stays
                        // open and finally re-enables the buttons.
                        if (result.Status == Services.UpdateStatus.RestartRequired)
                        {
                            Application.Exit();
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show(result.Message, "Version Install", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        OwnerForm._statusLabel.Text = "Version install failed.";
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Install failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    OwnerForm._statusLabel.Text = "Version install failed.";
                }
                finally
                {
                    // ElementAtOrDefault gives null for -1 or an out-of-range index, so Install is
                    // re-enabled only when the current selection still maps to a real manifest
                    // URL.
                    btnInstallVersion.Enabled = _versionManifestUrls.ElementAtOrDefault(cmbVersionSelect.SelectedIndex) != null;
                    btnLoadVersions.Enabled = true;
                }
            }

            internal void ChkLiveShowPwd_CheckedChanged(object sender, EventArgs e)
            {
                // Ticking "show" removes the masking character; unticking masks again.
                txtLivePwd.UseSystemPasswordChar = !chkLiveShowPwd.Checked;
            }

            internal void UpdateLiveGmsaState()
            {
                // An account ending in "$" after trailing spaces are trimmed, e.g. "svcPki$ ", is
                // treated as gMSA: the password is cleared and the box is disabled and greyed,
                // since no password is entered for it.
                bool isGmsa = txtLiveUser.Text.TrimEnd().EndsWith("$");
                lblLiveGmsa.Visible = isGmsa;
                txtLivePwd.Enabled = !isGmsa;
                if (isGmsa)
                {
                    txtLivePwd.Text = "";
                    txtLivePwd.BackColor = Color.FromArgb(230, 230, 230);
                    return;
                }
                // Any other account restores the normal background; the password box is already
                // re-enabled above.
                txtLivePwd.BackColor = SystemColors.Window;
            }

            internal void TxtLiveUser_TextChanged(object sender, EventArgs e)
            {
                UpdateLiveGmsaState();
            }

            internal void ChkArcShowPwd_CheckedChanged(object sender, EventArgs e)
            {
                txtArcPwd.UseSystemPasswordChar = !chkArcShowPwd.Checked;
            }

            internal void UpdateArcGmsaState()
            {
                // Same rule as UpdateLiveGmsaState, applied to the archive credentials: a trailing
                // "$" clears, disables and greys the password box.
                bool isGmsa = txtArcUser.Text.TrimEnd().EndsWith("$");
                lblArcGmsa.Visible = isGmsa;
                txtArcPwd.Enabled = !isGmsa;
                if (isGmsa)
                {
                    txtArcPwd.Text = "";
                    txtArcPwd.BackColor = Color.FromArgb(230, 230, 230);
                    return;
                }
                txtArcPwd.BackColor = SystemColors.Window;
            }

            internal void TxtArcUser_TextChanged(object sender, EventArgs e)
            {
                UpdateArcGmsaState();
            }

            internal void UpdateArchiveControls()
            {
                // Combo index to engine name; any other index, including -1, falls back to SQLite.
                string selType = cmbArchiveType.SelectedIndex switch
                {
                    1 => "SqlServer",
                    2 => "MySQL",
                    3 => "PostgreSQL",
                    _ => "SQLite",
                };
                bool isSqlServer = selType == "SqlServer";
                // Auth mode index 1 means Windows authentication; index 2 counts as gMSA only when
                // the user name also ends in "$".
                int authMode = cmbArcAuthMode.SelectedIndex;
                bool winAuth = authMode == 1;
                bool gmsa = authMode == 2 && txtArcUser.Text.TrimEnd().EndsWith("$");
                // Auth mode can be chosen only for SQL Server; other engines leave the combo
                // disabled at its current index.
                lblArcAuthMode.Enabled = isSqlServer;
                cmbArcAuthMode.Enabled = isSqlServer;
                txtArcUser.Enabled = !winAuth;
                txtArcUser.BackColor = winAuth ? Color.FromArgb(230, 230, 230) : SystemColors.Window;
                // Windows auth greys both user and password; gMSA greys only the password and the
                // show-password box.
                txtArcPwd.Enabled = !winAuth && !gmsa;
                txtArcPwd.BackColor = winAuth | gmsa ? Color.FromArgb(230, 230, 230) : SystemColors.Window;
                chkArcShowPwd.Enabled = !winAuth && !gmsa;
                lblArcGmsa.Visible = gmsa;
                // Keeps chkArcWinAuth matched to the combo, so it reads true only for auth mode 1.
                chkArcWinAuth.Checked = winAuth;
                // The server, port and credential panel is hidden for SQLite.
                pnlArchiveDb.Visible = selType != "SQLite";
                // Clears any earlier test result, since it no longer matches the changed settings.
                lblArcTestResult.Text = "";
            }

            internal void CmbArchiveType_SelectedIndexChanged(object sender, EventArgs e)
            {
                UpdateArchiveControls();
            }

            internal void CmbArcAuthMode_SelectedIndexChanged(object sender, EventArgs e)
            {
                UpdateArchiveControls();
            }

            internal void BtnArcTest_Click(object sender, EventArgs e)
            {
                // testScope carries this section, the engine name and the connection string, and
                // its Run method executes on the thread pool.
                var testScope = new MainForm.ConnectionTest();
                testScope.scope = this;
                testScope.selType = cmbArchiveType.SelectedIndex switch
                {
                    1 => "SqlServer",
                    2 => "MySQL",
                    3 => "PostgreSQL",
                    _ => "SQLite",
                };
                // A blank or non-numeric port is passed as 0.
                int port = int.TryParse(txtArcPort.Text.Trim(), out int parsedPort) ? parsedPort : 0;
                // Both Windows mode (1) and gMSA mode (2) are passed as integrated authentication.
                bool integrated = cmbArcAuthMode.SelectedIndex >= 1;
                testScope.connStr = AuditService.BuildExternalConnStr(testScope.selType, txtArcServer.Text.Trim(), port,
                    txtArcDb.Text.Trim(), txtArcUser.Text.Trim(), txtArcPwd.Text, integrated, true);
                lblArcTestResult.Text = "Testing…";
                lblArcTestResult.ForeColor = Color.Gray;
                // Fire-and-forget: the label shows "Testing…" first, and the click handler returns
                // without awaiting the test.
                Task.Run(new Action(testScope.Run));
            }

            internal void AddDataLocHeader(string text)
            {
                pnlDataLocInner.Controls.Add(new Label
                {
                    Text = text,
                    Location = new Point(0, dlY + 2),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8f, FontStyle.Bold | FontStyle.Italic),
                    ForeColor = Color.FromArgb(80, 80, 140)
                });
                // A header occupies 22 pixels of the running offset.
                dlY += 22;
            }

            internal void AddDataLocRow(string desc, string value, bool isPath)
            {
                var copyScope = new MainForm.DataLocationCopyScope();
                copyScope.appSettingsSection = this;
                // Path rows are 30 pixels narrower to leave room for the extra open button. The
                // copy button sits at 122 + width + 4, so it is at x 480 for a path row or 510
                // otherwise, and the open button at x 512.
                int valueWidth = isPath ? 354 : 384;
                var lbl = new Label
                {
                    Text = desc,
                    Location = new Point(0, dlY + 7),
                    Width = 118,
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(30, 60, 120)
                };
                var txt = new TextBox
                {
                    Text = value,
                    Location = new Point(122, dlY + 5),
                    Width = valueWidth,
                    ReadOnly = true,
                    BackColor = SystemColors.Control,
                    Font = new Font("Segoe UI", 8f),
                    BorderStyle = BorderStyle.None
                };
                var btnCopy = new Button
                {
                    Text = "📋",
                    Location = new Point(122 + valueWidth + 4, dlY + 3),
                    Width = 28,
                    Height = 28,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(210, 218, 238),
                    Font = new Font("Segoe UI", 9f)
                };
                btnCopy.FlatAppearance.BorderSize = 1;
                btnCopy.FlatAppearance.BorderColor = Color.FromArgb(170, 182, 210);
                // The row's value is stored in its own copy scope, so each copy button copies the
                // text of its own row.
                copyScope.valCap = value;
                btnCopy.Click += copyScope.CopyValueToClipboard;
                pnlDataLocInner.Controls.AddRange(new Control[] { lbl, txt, btnCopy });
                if (isPath)
                {
                    var btnOpen = new Button
                    {
                        Text = "📂",
                        Location = new Point(122 + valueWidth + 36, dlY + 3),
                        Width = 28,
                        Height = 28,
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(210, 218, 238),
                        Font = new Font("Segoe UI", 9f)
                    };
                    btnOpen.FlatAppearance.BorderSize = 1;
                    btnOpen.FlatAppearance.BorderColor = Color.FromArgb(170, 182, 210);
                    new ToolTip().SetToolTip(btnOpen, "Open in Explorer");
                    // Local copy captured by the click lambda, so each open button keeps its own
                    // row's path.
                    string pc = value;
                    btnOpen.Click += (_, _) =>
                    {
                        try
                        {
                            // An existing folder opens itself, an existing file opens its
                            // containing folder, and anything else is passed through unchanged.
                            // GetDirectoryName can return null, e.g. for a root path, and then
                            // Explorer starts with no argument.
                            string target = Directory.Exists(pc) ? pc : File.Exists(pc) ? Path.GetDirectoryName(pc) : pc;
                            var psi = new ProcessStartInfo("explorer.exe");
                            if (target != null)
                                psi.ArgumentList.Add(target);
                            Process.Start(psi);
                        }
                        catch
                        {
                        }
                    };
                    pnlDataLocInner.Controls.Add(btnOpen);
                }
                // A value row occupies 34 pixels of the running offset.
                dlY += 34;
            }

            internal void AddDataLocMoveRow(string desc, string initialPath, Action<string, TextBox> onMove)
            {
                // rowScope holds the description, the value box and the onMove callback for the
                // row's copy, open and move handlers.
                var rowScope = new MainForm.PathRowScope();
                rowScope.Parent = this;
                rowScope.desc = desc;
                rowScope.onMove = onMove;
                var lbl = new Label
                {
                    Text = rowScope.desc,
                    Location = new Point(0, dlY + 7),
                    Width = 118,
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(30, 60, 120)
                };
                // The fixed 262-pixel width leaves room for the three buttons at 388, 420 and 452,
                // e.g. 122 + 262 + 4 = 388 for the copy button.
                rowScope.tVal = new TextBox
                {
                    Text = initialPath,
                    Location = new Point(122, dlY + 5),
                    Width = 262,
                    ReadOnly = true,
                    BackColor = SystemColors.Control,
                    Font = new Font("Segoe UI", 8f),
                    BorderStyle = BorderStyle.None
                };
                var btnCopy = new Button
                {
                    Text = "📋",
                    Location = new Point(388, dlY + 3),
                    Width = 28,
                    Height = 28,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(210, 218, 238),
                    Font = new Font("Segoe UI", 9f)
                };
                btnCopy.FlatAppearance.BorderSize = 1;
                btnCopy.FlatAppearance.BorderColor = Color.FromArgb(170, 182, 210);
                btnCopy.Click += rowScope.CopyPathClick;
                var btnOpen = new Button
                {
                    Text = "📂",
                    Location = new Point(420, dlY + 3),
                    Width = 28,
                    Height = 28,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(210, 218, 238),
                    Font = new Font("Segoe UI", 9f)
                };
                btnOpen.FlatAppearance.BorderSize = 1;
                btnOpen.FlatAppearance.BorderColor = Color.FromArgb(170, 182, 210);
                new ToolTip().SetToolTip(btnOpen, Lang.T("Open in Explorer"));
                btnOpen.Click += rowScope.OpenPathClick;
                var btnMove = new Button
                {
                    Text = "Move…",
                    Location = new Point(452, dlY + 4),
                    Width = 60,
                    Height = 26,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(195, 208, 232),
                    Font = new Font("Segoe UI", 7.5f)
                };
                btnMove.FlatAppearance.BorderSize = 1;
                btnMove.FlatAppearance.BorderColor = Color.FromArgb(150, 168, 205);
                // The Move… handler is wired to rowScope, which holds the onMove callback taking a
                // path and this row's value box.
                btnMove.Click += rowScope.MovePathClick;
                pnlDataLocInner.Controls.AddRange(new Control[] { lbl, rowScope.tVal, btnCopy, btnOpen, btnMove });
                // A movable row takes 38 pixels, 4 more than a plain value row, to fit the Move…
                // button.
                dlY += 38;
            }
        }
    }
}
