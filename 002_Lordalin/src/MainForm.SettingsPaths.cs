/*
 * Handles the actions of the App Settings page: moving the diagnostic-log and GPO SYSVOL cache
 * folders, sizing the server list, placing progress spinners, archiving the audit log on demand,
 * testing a live database connection, staging a logo image, and switching between inner sections
 * under a breadcrumb trail. A folder move relocates the data first. Only then does it record the
 * new path through AuditService and write an audit entry; on failure it shows a message box
 * instead. Slow work (the archive and the connection test) runs through Task.Run, and its results
 * come back to the UI thread through await or Control.Invoke. Section switching goes through
 * SelectNavTile, which shows the matching panel, recolours the nav tiles and rebuilds a breadcrumb
 * whose crumbs advance one CrumbLayout passed by ref.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using MySqlConnector;
using Npgsql;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class AppSettingsSectionScope
        {
            internal void MoveLogDirectory(string newDir, TextBox tVal)
            {
                // Picking the current folder again, in any letter case, does nothing: no files
                // move, nothing is saved and nothing is audited.
                if (string.Equals(_currentLogDir, newDir, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                try
                {
                    // CreateDirectory succeeds without change when the folder already exists, so
                    // an existing empty or partly filled target is accepted.
                    Directory.CreateDirectory(newDir);
                    // A missing old folder is not an error; the new path is still recorded, so a
                    // first-time or already-deleted location just switches over.
                    if (Directory.Exists(_currentLogDir))
                    {
                        // Only files matching lordalin_*.log are moved; anything else in the old
                        // folder stays behind and the folder itself is kept.
                        string[] fs = Directory.GetFiles(_currentLogDir, "lordalin_*.log");
                        int i = 0;
                        while (i < fs.Length)
                        {
                            string text = fs[i];
                            // overwrite: true replaces a same-named log already in the target, so
                            // moving back to an earlier folder does not throw on leftovers.
                            File.Move(text, Path.Combine(newDir, Path.GetFileName(text)), overwrite: true);
                            i++;
                        }
                    }
                    // The stored path, the app setting and the logger are changed only after every
                    // matched file has moved; an exception in the loop skips all of these and
                    // leaves _currentLogDir on the old folder.
                    _currentLogDir = newDir;
                    AuditService.SetAppKv("LogPath", newDir);
                    // The logger is pointed at the new folder after the move, with the existing
                    // verbose flag, so later log lines go to the new location.
                    AppLogger.Configure(newDir, gjy.gcc.fzg._settings.VerboseLogging);
                    tVal.Text = newDir;
                    gjy.gcc.fzg._refreshAppLogFolder?.Invoke();
                    AuditService.Log("DataMoved", "DiagnosticLogs", "NewPath=" + newDir, success: true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(gjy.gcc.fzg, "Failed to move diagnostic logs:\n\n" + ex.Message, "Move Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    // The failure entry records both paths because _currentLogDir still holds the
                    // old folder at this point.
                    AuditService.Log("DataMoved", "DiagnosticLogs", $"From={_currentLogDir}; To={newDir}; Failed={ex.Message}", success: false);
                }
            }

            internal void MoveGpoCacheDirectory(string newDir, TextBox tVal)
            {
                // As with the log folder, a case-insensitive match with the current cache path
                // makes the call a no-op.
                if (string.Equals(_currentGpoCacheDir, newDir, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(newDir);
                    if (Directory.Exists(_currentGpoCacheDir))
                    {
                        (int, string[]) tuple = ProcessHelper.RunProcess("robocopy", new string[] { _currentGpoCacheDir, newDir, "/E", "/MOVE", "/R:1", "/W:0", "/NP", "/NJH", "/NJS" }, 300000);
                        int item = tuple.Item1;
                        // robocopy exit codes below 8 mean success with or without copied or extra
                        // files; 8 and above signal failed copies, so only those abort the move.
                        if (item >= 8)
                        {
                            throw new IOException($"robocopy exited with code {item}");
                        }

                        try
                        {
                            // Removing the old folder is best effort. A failure here is only
                            // logged, because the data already sits in the new folder and the path
                            // change must still go through.
                            if (Directory.Exists(_currentGpoCacheDir))
                            {
                                Directory.Delete(_currentGpoCacheDir, recursive: true);
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("Delete old GPO cache dir failed: " + ex.Message);
                        }
                    }
                    _currentGpoCacheDir = newDir;
                    AuditService.SetAppKv("GpoCacheDir", newDir);
                    // The settings file is saved separately, and a failed save is only logged, so
                    // the move is still reported and audited as a success.
                    try
                    {
                        gjy.gcc.fzg._settings.Save();
                    }
                    catch (Exception ex2)
                    {
                        AppLogger.Error("_settings.Save failed after GPO cache move: " + ex2.Message);
                    }
                    tVal.Text = newDir;
                    AuditService.Log("DataMoved", "GpoSysvolCache", "NewPath=" + newDir, success: true);
                }
                catch (Exception ex3)
                {
                    MessageBox.Show(gjy.gcc.fzg, "Failed to move GPO SYSVOL cache:\n\n" + ex3.Message, "Move Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    AuditService.Log("DataMoved", "GpoSysvolCache", $"From={_currentGpoCacheDir}; To={newDir}; Failed={ex3.Message}", success: false);
                }
            }

            /// <summary>
            /// The list fills the scroll container below its own top edge, less a 30-pixel margin,
            /// e.g. client height 500 and list top 120 give 350. Results of 80 or less are ignored,
            /// so the list keeps its previous height rather than collapsing.
            /// </summary>
            internal void ResizeServerList()
            {
                int num = scServers.ClientSize.Height - gjy.gcc.fzg._lstPkiServers.Top - 30;
                if (num > 80)
                {
                    gjy.gcc.fzg._lstPkiServers.Height = num;
                }
            }

            internal void OnServersResize(object sender, EventArgs e)
            {
                ResizeServerList();
            }

            internal void OnServersLayoutChanged(object sender, EventArgs e)
            {
                // Layout events also fire while the server section is hidden; resizing is skipped
                // then, since sizes measured in that state are not used.
                if (scServers.Visible)
                {
                    ResizeServerList();
                }
            }

            /// <summary>
            /// async void suits this event handler; code after each await resumes on the UI thread,
            /// so the controls can be touched directly afterwards.
            /// </summary>
            internal async void OnArchiveNowClick(object sender, EventArgs e)
            {
                int days = (int)numArchiveDays.Value;
                if (days <= 0)
                {
                    MessageBox.Show(gjy.gcc.fzg, "Set a retention value (days) above 0 first.", "Archive Not Configured", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                // Combo index 1, 2 and 3 map to SqlServer, MySQL and PostgreSQL; index 0 or no
                // selection (-1) means the local SQLite store.
                string selDbType = ((cmbArchiveType.SelectedIndex == 1) ? "SqlServer" : ((cmbArchiveType.SelectedIndex == 2) ? "MySQL" : ((cmbArchiveType.SelectedIndex == 3) ? "PostgreSQL" : "SQLite")));
                bool isExternal = selDbType != "SQLite";
                string extConnStr = null;
                if (isExternal)
                {
                    if (string.IsNullOrWhiteSpace(txtArcServer.Text) || string.IsNullOrWhiteSpace(txtArcDb.Text))
                    {
                        MessageBox.Show(gjy.gcc.fzg, "Please configure the archive destination (Server and Database are required) and save settings first.", "Archive Not Configured", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    int result;
                    // A blank or non-numeric port becomes 0, which is passed on to
                    // BuildExternalConnStr unchanged.
                    int port = (int.TryParse(txtArcPort.Text.Trim(), out result) ? result : 0);
                    // Archive connections always demand TLS, whatever the live-database TLS box
                    // says; Windows authentication is chosen by any auth-mode index of 1 or more.
                    extConnStr = AuditService.BuildExternalConnStr(selDbType, txtArcServer.Text.Trim(), port, txtArcDb.Text.Trim(), txtArcUser.Text.Trim(), txtArcPwd.Text, cmbArcAuthMode.SelectedIndex >= 1, requireTls: true);
                }
                DateTime cutoff = DateTime.UtcNow.AddDays(-days);
                var recent = AuditService.LoadRecent(10000).ToList();
                // Timestamps are compared as strings in ordinal order against the cutoff written
                // as "yyyy-MM-dd HH:mm:ss" plus " UTC". With days = 30, every entry stamped more
                // than 30 days before now sorts lower and is counted.
                int count = recent.Count((AuditEntry entry) => string.Compare(entry.Timestamp, cutoff.ToString("yyyy-MM-dd HH:mm:ss") + " UTC", StringComparison.Ordinal) < 0);
                // Only up to 10000 entries are loaded. When the load comes back full, a count of
                // zero does not prove that nothing is old enough, so the user is still asked; the
                // prompt then says "the" instead of a number.
                if (count == 0 && recent.Count < 10000)
                {
                    MessageBox.Show(gjy.gcc.fzg, $"No records older than {days} days found. Nothing to archive.", "Nothing to Archive", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                string destDesc = (isExternal ? $"{selDbType} database ({txtArcDb.Text.Trim()} on {txtArcServer.Text.Trim()})" : ("ZIP file in " + Path.GetDirectoryName(AuditService.DbPath)));
                // The default button is No (Button2), so pressing Enter does not start the
                // irreversible archive.
                if (MessageBox.Show(gjy.gcc.fzg, $"Archive {(count == 0 ? "the" : count.ToString("N0"))} record(s) older than {days} days?\n\n" + $"Destination:\n  {destDesc}\n\nThis cannot be undone.", "Confirm Archive", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                btnArchiveNow.Enabled = false;
                btnArchiveNow.Text = "  …  Archiving…";
                gjy.gcc.fzg._statusLabel.Text = "Archiving audit log…";
                try
                {
                    // The archive runs on a pool thread. A null database type tells
                    // AuditService.Archive to use the SQLite/ZIP path, and for SQLite extConnStr
                    // is null as well.
                    var (archived, zipPath) = await Task.Run(() => AuditService.Archive(days, (selDbType == "SQLite") ? null : selDbType, extConnStr));
                    gjy.gcc.fzg._logsRefresh?.Invoke();
                    gjy.gcc.fzg._statusLabel.Text = $"Archived {archived:N0} record(s).";
                    string successMsg = (isExternal ? $"✔  {archived:N0} record(s) exported to {selDbType} database." : $"✔  {archived:N0} record(s) archived.\n\nArchive file:\n  {zipPath}");
                    MessageBox.Show(gjy.gcc.fzg, successMsg, "Archive Complete", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                catch (Exception ex)
                {
                    gjy.gcc.fzg._statusLabel.Text = "Archive failed.";
                    MessageBox.Show(gjy.gcc.fzg, "Archive failed:\n\n" + ex.Message, "Archive Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    // The finally block re-enables the button and restores its caption on both
                    // success and failure.
                    btnArchiveNow.Enabled = true;
                    btnArchiveNow.Text = "  🗄  Archive Now…";
                }
            }

            internal void OnLiveDbTypeChanged(object sender, EventArgs e)
            {
                string dbType = ((cmbLiveDbType.SelectedIndex == 1) ? "SqlServer" : ((cmbLiveDbType.SelectedIndex == 2) ? "MySQL" : ((cmbLiveDbType.SelectedIndex == 3) ? "PostgreSQL" : "SQLite")));
                // Each database type keeps its own TLS-required setting, so switching the combo
                // reloads the box for that type; SQLite has no network link, so the box is
                // disabled for it.
                chkLiveRequireTls.Checked = gjy.gcc.fzg._settings.GetLiveDbTlsRequired(dbType);
                chkLiveRequireTls.Enabled = dbType != "SQLite";
            }

            internal void UpdateSyncGmsaUi()
            {
                bool flag = chkSyncGmsa.Checked;
                // A gMSA signs in without a stored password, so the password field is hidden while
                // the box is checked and the placeholder asks for a name ending in "$".
                lblSyncPwd.Visible = !flag;
                txtSyncPassword.Visible = !flag;
                txtSyncAccount.PlaceholderText = (flag ? "DOMAIN\\gMSA$" : "DOMAIN\\svc-acct");
            }

            internal void OnSyncGmsaChanged(object sender, EventArgs e)
            {
                UpdateSyncGmsaUi();
            }

            internal void OnCaDbSyncChanged(object sender, EventArgs e)
            {
                // Only unchecking asks for confirmation. Any answer but Yes re-checks the box and
                // returns before the credentials panel is touched; the purge described happens at
                // save time, not here.
                if (!chkCaDbSync.Checked && AppDialog.Show(gjy.gcc.fzg, "Disabling CA Database Sync will immediately purge all locally cached certificate data from the Lordalin database when settings are saved.\n\nThe Lordalin CA Sync service will also be stopped and removed.\n\nCert Finder will revert to querying CAs directly in real time.\n\nContinue?", "Disable CA Database Sync", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, gjy.gcc.fzg._userSettings.DarkMode) != DialogResult.Yes)
                {
                    chkCaDbSync.Checked = true;
                    return;
                }
                pnlSyncCreds.Enabled = chkCaDbSync.Checked;
                MainForm.NoOp();
            }

            internal void OnLiveTestClick(object sender, EventArgs e)
            {
                // LiveDbTestScope carries the type and the connection string to the background
                // test. The values are read here, on the UI thread, before Task.Run starts.
                LiveDbTestScope c = new LiveDbTestScope();
                c.appSettingsSection = this;
                c.selType = ((cmbLiveDbType.SelectedIndex == 1) ? "SqlServer" : ((cmbLiveDbType.SelectedIndex == 2) ? "MySQL" : ((cmbLiveDbType.SelectedIndex == 3) ? "PostgreSQL" : "SQLite")));
                int result;
                int port = (int.TryParse(txtLivePort.Text.Trim(), out result) ? result : 0);
                bool winAuth = cmbLiveAuthMode.SelectedIndex >= 1;
                // Unlike the archive path, the live test uses the user's TLS checkbox.
                c.cs = AuditService.BuildExternalConnStr(c.selType, txtLiveServer.Text.Trim(), port, txtLiveDb.Text.Trim(), txtLiveUser.Text.Trim(), txtLivePwd.Text, winAuth, chkLiveRequireTls.Checked);
                lblLiveTestResult.Text = "Testing…";
                lblLiveTestResult.ForeColor = Color.Gray;
                // Apply stays hidden until the test succeeds; TestConnection shows it again only
                // when no error comes back.
                btnLiveApply.Visible = false;
                // The task is not awaited; TestConnection reports back through Invoke, so this
                // handler returns at once and the UI stays responsive.
                _ = Task.Run(c.TestConnection);
            }

            internal void PositionMigrateSpinner()
            {
                int y = scDatabase.AutoScrollPosition.Y;
                // X keeps the spinner 12 pixels from the right edge and is never negative.
                // AutoScrollPosition.Y is zero or negative, so Y is 12 plus the scrolled distance,
                // e.g. 212 after scrolling 200 pixels.
                pnlMigrateSpin.Location = new Point(Math.Max(0, scDatabase.ClientSize.Width - pnlMigrateSpin.Width - 12), -y + 12);
            }

            internal void OnDatabaseResize(object sender, EventArgs e)
            {
                PositionMigrateSpinner();
            }

            internal void OnDatabaseScroll(object sender, ScrollEventArgs e)
            {
                // Scroll events move the spinner only while it is shown; resize always repositions
                // it.
                if (pnlMigrateSpin.Visible)
                {
                    PositionMigrateSpinner();
                }
            }

            internal void RefreshOrgLogoPreview()
            {
                // The previous image is disposed first. Image.FromFile keeps its source file open
                // until the image is disposed, and this also releases the old bitmap's memory.
                pbxOrgLogo.Image?.Dispose();
                pbxOrgLogo.Image = null;
                // An empty path or a file that no longer exists leaves the preview blank. A file
                // that cannot be decoded as an image is swallowed and also leaves it blank.
                if (!string.IsNullOrEmpty(orgLogoStaged) && File.Exists(orgLogoStaged))
                {
                    try
                    {
                        pbxOrgLogo.Image = Image.FromFile(orgLogoStaged);
                    }
                    catch
                    {
                    }
                }
                lblOrgLogoFile.Text = (string.IsNullOrEmpty(orgLogoStaged) ? "(no logo selected)" : Path.GetFileName(orgLogoStaged));
            }

            internal void OnBrowseOrgLogoClick(object sender, EventArgs e)
            {
                using OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = Lang.T("Select Company Logo");
                openFileDialog.Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.ico)|*.png;*.jpg;*.jpeg;*.bmp;*.ico|All Files (*.*)|*.*";
                openFileDialog.CheckFileExists = true;
                // The dialog opens in the folder of the currently staged logo, but only if that
                // file still exists.
                if (!string.IsNullOrEmpty(orgLogoStaged) && File.Exists(orgLogoStaged))
                {
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(orgLogoStaged);
                }
                if (openFileDialog.ShowDialog(gjy.gcc.fzg) == DialogResult.OK)
                {
                    // The path is only staged here; nothing is copied or saved until the settings
                    // are saved elsewhere.
                    orgLogoStaged = openFileDialog.FileName;
                    RefreshOrgLogoPreview();
                }
            }

            internal void OnClearOrgLogoClick(object sender, EventArgs e)
            {
                // An empty string marks "no logo", which the preview shows as "(no logo
                // selected)".
                orgLogoStaged = "";
                RefreshOrgLogoPreview();
            }

            internal void PositionUpdateSpinner()
            {
                // The spinner sits 10 pixels from the top and 170 pixels in from the right edge of
                // gjy.detail, e.g. x = 730 for a client width of 900.
                pnlUpdSpin.Location = new Point(gjy.detail.ClientSize.Width - 160 - 10, 10);
            }

            internal void OnDetailResize(object sender, EventArgs e)
            {
                PositionUpdateSpinner();
            }

            internal void ShowUpdateSpinner()
            {
                // The spinner is positioned and raised above sibling controls before it is made
                // visible, so it appears in place and on top, and only then does its timer start.
                PositionUpdateSpinner();
                pnlUpdSpin.BringToFront();
                pnlUpdSpin.Visible = true;
                updSpinTimer.Start();
            }

            internal void HideUpdateSpinner()
            {
                // The timer is stopped before hiding so it does not keep ticking on an invisible
                // panel.
                updSpinTimer.Stop();
                pnlUpdSpin.Visible = false;
            }

            internal void SelectNavTile(Panel tile)
            {
                // Every nav tile's Tag must hold a string; it is matched against the first element
                // of each innerSections entry.
                string activeTag = (string)tile.Tag;
                (string, string, Panel)[] array = innerSections;
                for (int i = 0; i < array.Length; i++)
                {
                    (_, _, Panel item) = array[i];
                    // All section panels are hidden first, then every panel whose key equals the
                    // tag is shown, so exactly the matching sections remain visible.
                    item.Visible = false;
                }
                (string, string, Panel)[] array2 = innerSections;
                foreach ((string text, string _, Panel panel) in array2)
                {
                    if (text == activeTag)
                    {
                        panel.Visible = true;
                    }
                }
                // Every Panel in the nav strip is restyled: the chosen tile gets the active colour
                // and the rest the normal one. In light mode the text colour changes with it; in
                // dark mode text stays white.
                foreach (Control control in pnlAppNav.Controls)
                {
                    if (control is Panel panel2)
                    {
                        bool flag = panel2 == tile;
                        if (gjy.gcc.fzg._userSettings.DarkMode)
                        {
                            panel2.BackColor = (flag ? DkNavAct : DkNav);
                            foreach (Control control2 in panel2.Controls)
                            {
                                control2.ForeColor = Color.White;
                            }
                        }
                        else
                        {
                            panel2.BackColor = (flag ? Color.FromArgb(220, 235, 255) : ClrBtnBlue);
                            foreach (Control item2 in panel2.Controls)
                            {
                                item2.ForeColor = (flag ? Color.FromArgb(20, 60, 120) : Color.White);
                            }
                        }
                    }
                }
                // The version text and the log-folder display are refreshed only when the
                // Application section is opened, so they show current values each time it is
                // visited.
                if (activeTag == "Application" && gjy.gcc.fzg._refreshAppVersion != null)
                {
                    gjy.gcc.fzg._refreshAppVersion();
                }
                if (activeTag == "Application")
                {
                    gjy.gcc.fzg._refreshAppLogFolder?.Invoke();
                }
                BuildBreadcrumb(activeTag);
            }

            internal void NavigateToSection(string sectionName, bool fromBeta)
            {
                // The flag is set before the lookup, so it changes even when no tile carries
                // sectionName and nothing else happens.
                _arrivedFromBeta = fromBeta;
                Panel panel = pnlAppNav.Controls.OfType<Panel>().FirstOrDefault((Panel p) => (string)p.Tag == sectionName);
                if (panel != null)
                {
                    SelectNavTile(panel);
                }
            }

            /// <summary>
            /// The trail is rebuilt from scratch each time. "App Settings" is the first crumb and
            /// is active only on the Beta section. Other sections add the parent hub (if
            /// sectionParent lists one) and then the current section in bold, e.g. App Settings ›
            /// Parent › Current.
            /// </summary>
            internal void BuildBreadcrumb(string current)
            {
                // Layout is suspended while the crumbs are cleared and re-added, then resumed once
                // with a full layout pass.
                pnlBreadcrumb.SuspendLayout();
                pnlBreadcrumb.Controls.Clear();
                CrumbLayout layout;
                layout.linkColor = Color.FromArgb(30, 90, 180);
                layout.activeColor = Color.FromArgb(40, 60, 100);
                layout.sepColor = Color.FromArgb(140, 150, 170);
                layout.crumbFont = new Font("Segoe UI", 10f);
                layout.x = 0;
                AddCrumb(Lang.T("App Settings"), current == "Beta", NavigateToBeta, ref layout);
                if (current != "Beta")
                {
                    ParentHubLink hub = new ParentHubLink();
                    hub.scope = this;
                    if (sectionParent.TryGetValue(current, out hub.parentHub))
                    {
                        AddCrumbSeparator(ref layout);
                        AddCrumb(Lang.T(hub.parentHub), false, hub.Navigate, ref layout);
                    }
                    AddCrumbSeparator(ref layout);
                    // The active crumb is drawn as a plain label, so its click action is never
                    // invoked; an empty lambda fills the parameter.
                    AddCrumb(Lang.T(current), isActive: true, () => { }, ref layout);
                }
                pnlBreadcrumb.ResumeLayout(true);
                pnlBreadcrumb.BringToFront();
            }

            internal void AddCrumb(string text, bool isActive, Action onClick, ref CrumbLayout layout)
            {
                // The active crumb is a bold label with no click handler; every other crumb
                // becomes a LinkLabel that runs onClick.
                if (isActive)
                {
                    Label label = new Label
                    {
                        Text = text,
                        AutoSize = true,
                        Location = new Point(layout.x, 4),
                        Font = new Font(layout.crumbFont, FontStyle.Bold),
                        ForeColor = layout.activeColor
                    };
                    pnlBreadcrumb.Controls.Add(label);
                    // Each crumb advances layout.x by its preferred width plus a 6-pixel gap.
                    // layout is passed by ref, so the next crumb or separator starts where this
                    // one ends.
                    layout.x += label.PreferredWidth + 6;
                    return;
                }
                LinkLabel linkLabel = new LinkLabel
                {
                    Text = text,
                    AutoSize = true,
                    Location = new Point(layout.x, 4),
                    Font = layout.crumbFont,
                    LinkColor = layout.linkColor,
                    ActiveLinkColor = layout.linkColor,
                    Cursor = Cursors.Hand
                };
                linkLabel.LinkClicked += delegate
                {
                    onClick();
                };
                pnlBreadcrumb.Controls.Add(linkLabel);
                layout.x += linkLabel.PreferredWidth + 6;
            }

            internal void AddCrumbSeparator(ref CrumbLayout layout)
            {
                // Separators share the crumbs' top offset of 4 and advance x the same way, so
                // spacing stays even.
                Label label = new Label
                {
                    Text = "›",
                    AutoSize = true,
                    Location = new Point(layout.x, 4),
                    Font = new Font(layout.crumbFont, FontStyle.Bold),
                    ForeColor = layout.sepColor
                };
                pnlBreadcrumb.Controls.Add(label);
                layout.x += label.PreferredWidth + 6;
            }

            internal void NavigateToBeta()
            {
                // fromBeta is false because this jump leaves Beta for itself rather than arriving
                // from another section.
                NavigateToSection("Beta", fromBeta: false);
            }

            internal void OnWinEvtLogChanged(object sender, EventArgs e)
            {
                // The flag is written to the settings object as soon as it is toggled; only
                // turning it on registers the event-log source, and turning it off unregisters
                // nothing.
                gjy.gcc.fzg._settings.LogToWindowsEventLog = chkWinEvtLog.Checked;
                if (chkWinEvtLog.Checked)
                {
                    WindowsEventLogService.EnsureRegistered();
                }
            }
        }
    }

    public partial class MainForm
    {
        private sealed partial class AppSettingsSectionScope
        {
            public SettingsDetailScope gjy;
        }
    }
    public partial class MainForm
    {
        /// <summary>Breadcrumb layout state passed by ref from crumb to crumb.</summary>
        private partial struct CrumbLayout
        {
            internal Color linkColor;
            internal Color activeColor;
            internal Color sepColor;
            internal Font crumbFont;
            /// <summary>
            /// Left edge in pixels for the next crumb or separator; it starts at 0 and each added
            /// control moves it right.
            /// </summary>
            internal int x;
        }

        /// <summary>Test of the live (primary) database connection typed into App Settings.</summary>
        private sealed partial class LiveDbTestScope
        {
            public AppSettingsSectionScope appSettingsSection;
            /// <summary>
            /// One of "SqlServer", "MySQL", "PostgreSQL" or "SQLite", as mapped from the live
            /// database combo.
            /// </summary>
            public string selType;
            /// <summary>
            /// Connection string built from the live database fields, including the user's TLS
            /// choice.
            /// </summary>
            public string cs;

            /// <summary>
            /// Runs the test off the UI thread; on success the Apply button is offered, otherwise the
            /// error is shown.
            /// </summary>
            internal void TestConnection()
            {
                // This call runs on the pool thread; a null or empty result means the connection
                // succeeded and any other text is the error shown.
                string err = AuditService.TestExternalConnection(selType, cs);
                // Control.Invoke moves the label and button updates onto the UI thread and blocks
                // this pool thread until they finish.
                appSettingsSection.gjy.gcc.fzg.Invoke(new Action(() =>
                {
                    bool ok = string.IsNullOrEmpty(err);
                    appSettingsSection.lblLiveTestResult.Text = ok ? "✔ Connected successfully" : "✘ " + err;
                    appSettingsSection.lblLiveTestResult.ForeColor = ok ? Color.FromArgb(20, 100, 20) : Color.FromArgb(160, 30, 30);
                    appSettingsSection.btnLiveApply.Visible = ok;
                }));
            }
        }
    }
}
