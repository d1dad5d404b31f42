/*
 * Drives the settings area of the main window: resetting application data, switching language and
 * theme, changing the PIN, removing PKI servers, searching the certificate archive and moving
 * between settings sections. Small scope classes each hold the controls and back-references one
 * group of handlers needs, so callbacks reach the form through chains such as Parent.gjy.gcc.fzg.
 * SettingsTabScope is the hub. HookActivity wires mouse and control-added events across a control
 * tree to TouchSettingsUnlock, which refreshes _settingsUnlockedAt. SelectSection compares that
 * timestamp against SettingsGracePeriod to relock "App Settings". Most handlers record their
 * outcome with AuditService.Log and persist changes through the settings objects' Save methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class SettingsTabScope
    {
        /// <summary>
        /// Three gates must pass in order before anything is deleted: TOTP verification, then a
        /// Yes/No confirmation, then either an in-process wipe when already elevated or an elevated
        /// relaunch of this executable with "--reset".
        /// </summary>
        internal void ResetSettingsClick(object a, EventArgs b)
        {
            // A null result from VerifyTotp counts as failed verification; returning here leaves
            // all settings untouched.
            if (fzg.VerifyTotp("Reset application settings", "ResetSettings") == null)
            {
                MessageBox.Show(fzg, Lang.T("Verification failed — reset cancelled."), Lang.T("Reset Cancelled"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // MessageBoxDefaultButton.Button2 makes "No" the default, so pressing Enter cancels
            // the reset.
            if (MessageBox.Show(fzg, "This will reset the application to its out-of-box state by clearing:\n\n  • All servers, PKI groups, and accepted-risk entries\n  • Survey answers, SMTP settings, PIN, and all other preferences\n  • Assessment history and GPO scan cache\n\nYour activation is preserved — you will not need to re-activate.\n\nThe application will restart automatically. Continue?", "Reset Application Settings — Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            if (AppSettings.IsRunningAsAdmin())
            {
                // Each cleanup step's error is appended here instead of propagating, so a registry
                // failure does not stop the AppData deletion from being attempted.
                StringBuilder stringBuilder = new StringBuilder();
                try
                {
                    // With throwOnMissingSubKey false, an already-absent key adds nothing to the
                    // error text and counts as success.
                    Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\BrivaRia\\Lordalin", throwOnMissingSubKey: false);
                }
                catch (Exception ex)
                {
                    stringBuilder.AppendLine("Registry: " + ex.Message);
                }
                try
                {
                    // Targets the per-user roaming AppData folder, which is separate from the
                    // machine-wide registry key above.
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrivaRia", "Lordalin");
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, recursive: true);
                    }
                }
                catch (Exception ex2)
                {
                    stringBuilder.AppendLine("AppData folder: " + ex2.Message);
                }
                // flag is true only when neither step appended an error; it sets both the audit
                // success value and whether the partial-result message is shown.
                bool flag = stringBuilder.Length == 0;
                AuditService.Log("ResetSettings", "Lordalin", flag ? "Settings and AppData cleared successfully" : ("Reset completed with errors: " + stringBuilder), flag);
                if (!flag)
                {
                    MessageBox.Show(fzg, "Reset completed with errors:\n\n" + stringBuilder, "Reset — Partial", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                // The restart happens even after a partial failure, once the user has dismissed
                // the error message.
                Application.Restart();
                return;
            }
            // HKLM keys need administrator rights, so a non-elevated instance offers to relaunch
            // itself elevated instead of attempting the wipe.
            if (MessageBox.Show(fzg, "Administrator privileges are required to clear the registry settings.\n\nClick OK to approve the elevation prompt. The application will restart automatically.", "Elevation Required", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            {
                return;
            }
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = Application.ExecutablePath;
                processStartInfo.Arguments = "--reset";
                processStartInfo.Verb = "runas";
                // UseShellExecute must be true for the "runas" verb to raise the elevation prompt.
                processStartInfo.UseShellExecute = true;
                ProcessStartInfo startInfo = processStartInfo;
                // Process.Start can return null, in which case the wait is skipped; otherwise this
                // instance restarts only after the elevated child has exited.
                Process.Start(startInfo)?.WaitForExit();
                Application.Restart();
            }
            catch (Win32Exception)
            {
            }
        }

        /// <summary>
        /// Loads the stored findings of the assessment run whose id is held in _deltaBaselineRunId.
        /// </summary>
        internal List<AssessmentFindingRecord> LoadBaselineRun()
        {
            return AuditService.LoadAssessmentRun(fzg._deltaBaselineRunId);
        }

        internal bool IsCurrentSiemType(object o)
        {
            // Case-insensitive match of o's string form against the configured SiemType; o must be
            // non-null because ToString is called on it directly.
            return string.Equals(o.ToString(), fzg._settings.SiemType, StringComparison.OrdinalIgnoreCase);
        }

        internal void LanguageChanged(object a, EventArgs b)
        {
            // Index 1 maps to "fr"; every other index, including -1 when nothing is selected, maps
            // to "en".
            string text = ((fzg._cmbLanguage.SelectedIndex == 1) ? "fr" : "en");
            // Doing nothing when the value is unchanged avoids a save and a restart prompt when
            // the event fires for the current language.
            if (!(text == fzg._userSettings.Language))
            {
                fzg._userSettings.Language = text;
                // A failed save is swallowed, so the language still switches for this session even
                // if it is not persisted.
                try
                {
                    fzg._userSettings.Save();
                }
                catch
                {
                }
                // Lang.Set followed by ApplyTo re-translates the open form immediately; the
                // restart prompt covers text these calls do not reach.
                Lang.Set(text);
                Lang.ApplyTo(fzg);
                fzg.RefreshFilterBarText();
                if (MessageBox.Show("Restart to fully apply the language change?", "Restart?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Application.Restart();
                }
            }
        }

        internal void DarkModeChanged(object a, EventArgs b)
        {
            // The same unchanged-value guard as LanguageChanged keeps programmatic checkbox
            // updates from triggering a save and prompt.
            if (!(fzg._chkDarkMode.Checked == fzg._userSettings.DarkMode))
            {
                fzg._userSettings.DarkMode = fzg._chkDarkMode.Checked;
                try
                {
                    fzg._userSettings.Save();
                }
                catch
                {
                }
                // Nothing is recolored in place here, so declining the prompt keeps the current
                // colors until the next start.
                string str = (fzg._userSettings.DarkMode ? "Dark" : "Light");
                if (MessageBox.Show($"Restart to apply {str} mode?", "Restart?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Application.Restart();
                }
            }
        }

        /// <summary>
        /// When a PIN exists, the current one must be proven with either the PIN or an OTP before
        /// the Create dialog appears; with no PIN set, the flow goes straight to creating one.
        /// </summary>
        internal void ChangePinClick(object a, EventArgs b)
        {
            if (fzg._settings.HasPin)
            {
                using PinDialog pinDialog = new PinDialog(PinDialogMode.Verify, fzg._userSettings.DarkMode);
                if (pinDialog.ShowDialog(fzg) != DialogResult.OK)
                {
                    AuditService.Log("ChangePIN", "ApplicationPIN", "PIN dialog cancelled — PIN change denied", success: false);
                    return;
                }
                // Access is denied only when both checks fail; a valid OTP alone is enough even if
                // the entered PIN is wrong.
                if (!fzg._settings.VerifyPin(pinDialog.EnteredPin) && !pinDialog.OtpValid)
                {
                    AuditService.Log("ChangePIN", "ApplicationPIN", "Incorrect current PIN — reset denied", success: false);
                    MessageBox.Show(Lang.T("Incorrect PIN. Reset cancelled."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                // arg is non-empty only for OTP verification, so only that path writes an extra
                // audit entry naming the OTP user.
                string arg = (pinDialog.OtpValid ? (" [OTP user: " + pinDialog.OtpUsername + "]") : "");
                if (!string.IsNullOrEmpty(arg))
                {
                    AuditService.Log("ChangePIN", "ApplicationPIN", "Current PIN verified via OTP" + arg, success: true);
                }
            }
            using PinDialog pinDialog2 = new PinDialog(PinDialogMode.Create, fzg._userSettings.DarkMode);
            if (pinDialog2.ShowDialog(fzg) != DialogResult.OK)
            {
                AuditService.Log("ChangePIN", "ApplicationPIN", "New-PIN dialog cancelled — PIN reset aborted", success: false);
                return;
            }
            // SetPin changes the in-memory settings before Save; if Save throws, the error is
            // shown while the in-memory settings still hold the new PIN.
            fzg._settings.SetPin(pinDialog2.EnteredPin);
            try
            {
                fzg._settings.Save();
                AuditService.Log("ChangePIN", "ApplicationPIN", "PIN changed by user", success: true);
                fzg._statusLabel.Text = "PIN updated successfully.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Settings Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        internal void SetStatus(string msg)
        {
            // BeginInvoke posts the update to the UI thread, so SetStatus can be called from
            // background work; it returns before the label actually changes.
            fzg.BeginInvoke(() =>
            {
                fzg._statusLabel.Text = msg;
            });
        }

        // -- PKI Servers list controls --------------------------------------------
        internal void RemovePkiServersClick(object a, EventArgs b)
        {
            // Reads the "Server" cell of each selected row, mapping a null value to empty and then
            // dropping empties, so rows without a server name are ignored.
            List<string> list = fzg._lstPkiServers.SelectedRows.Cast<DataGridViewRow>().Select((DataGridViewRow r) => r.Cells["Server"].Value?.ToString() ?? "").Where((string s) => !string.IsNullOrEmpty(s))
                .ToList();
            if (list.Count == 0)
            {
                MessageBox.Show("Select one or more servers to remove.", "Nothing Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show($"Remove {list.Count} server(s) from the PKI Servers list?", "Confirm Removal", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
            {
                return;
            }
            List<string> list2 = new List<string>();
            // Each server's entry, DB type and workgroup credentials are deleted in that order; an
            // exception is recorded and the loop moves on. Deletions that succeeded before the
            // throw for that server remain in effect.
            foreach (string item in list)
            {
                try
                {
                    AppSettings.DeletePkiServer(item);
                    AppSettings.DeletePkiServerDbType(item);
                    AppSettings.DeleteWorkgroupCreds(item);
                    AuditService.Log("RemovePkiServer", "Server=" + item, "", true);
                }
                catch (Exception ex)
                {
                    list2.Add(item + ": " + ex.Message);
                    AuditService.Log("RemovePkiServer", "Server=" + item, ex.Message, success: false);
                }
            }
            if (list2.Count > 0)
            {
                MessageBox.Show("Some entries could not be removed:\n\n" + string.Join("\n", list2), "Partial Failure", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            // The list is reloaded whether or not any removal failed, so the grid reflects what
            // actually remains.
            fzg.RefreshPkiServersList();
        }

        /// <summary>
        /// As an async void event handler, any exception from ImportServerCollectionAsync is raised
        /// on the UI synchronization context rather than returned to a caller.
        /// </summary>
        internal async void ImportServerCollectionClick(object a, EventArgs b)
        {
            await fzg.ImportServerCollectionAsync();
        }

        internal void ReportMigrationProgress((int, int) p)
        {
            // The tuple is formatted as (done, total); with an English culture, for example,
            // (1500, 20000) shows "Migrating… 1,500 / 20,000 records".
            fzg._statusLabel.Text = Lang.T("Migrating… {0:N0} / {1:N0} records", p.Item1, p.Item2);
        }

        internal void TouchSettingsUnlock(object s, EventArgs e)
        {
            // Activity only extends an existing unlock; it never unlocks, and it is ignored when
            // BypassPinRequirement is set.
            if (fzg._settingsUnlocked && !fzg._settings.BypassPinRequirement)
            {
                fzg._settingsUnlockedAt = DateTime.Now;
            }
        }

        internal void OnActivityMouse(object s, MouseEventArgs e)
        {
            TouchSettingsUnlock(s, e);
        }

        /// <summary>
        /// Attaches click and move handlers to parent and, recursively, to every descendant. It
        /// also subscribes to ControlAdded at each level, so controls added later, at any depth,
        /// get hooked too.
        /// </summary>
        internal void HookActivity(Control parent)
        {
            // The ??= pattern creates each delegate once and reuses the same instance for every
            // control.
            parent.MouseClick += activityMouseClickHandler ?? (activityMouseClickHandler = OnActivityMouseClick);
            parent.MouseMove += activityMouseMoveHandler ?? (activityMouseMoveHandler = OnActivityMouseMove);
            foreach (Control item in parent.Controls)
            {
                HookActivity(item);
            }
            parent.ControlAdded += activityControlAddedHandler ?? (activityControlAddedHandler = OnActivityControlAdded);
        }

        internal void OnActivityMouseClick(object s, MouseEventArgs e)
        {
            TouchSettingsUnlock(s, e);
        }

        internal void OnActivityMouseMove(object s, MouseEventArgs e)
        {
            TouchSettingsUnlock(s, e);
        }

        internal void OnActivityControlAdded(object a, ControlEventArgs e)
        {
            // Controls arriving through ControlAdded are hooked along with their whole subtree.
            if (e.Control != null)
            {
                HookActivity(e.Control);
            }
        }

        /// <summary>
        /// Tag carries the section name. Take an unlock at time T: leaving App Settings at T plus
        /// SettingsGracePeriod or later relocks, while leaving earlier keeps it unlocked. The
        /// second check relocks on the way back in if the period ran out while the user was in
        /// other sections.
        /// </summary>
        internal void SelectSection(Panel btn)
        {
            string text = (string)btn.Tag;
            // This exit check does not consult BypassPinRequirement, unlike the entry check below.
            if (fzg._currentSettingsSection == "App Settings" && text != "App Settings" && DateTime.Now - fzg._settingsUnlockedAt >= MainForm.SettingsGracePeriod)
            {
                fzg._settingsUnlocked = false;
            }
            if (text == "App Settings" && fzg._settingsUnlocked && !fzg._settings.BypassPinRequirement && DateTime.Now - fzg._settingsUnlockedAt >= MainForm.SettingsGracePeriod)
            {
                fzg._settingsUnlocked = false;
            }
            fzg._currentSettingsSection = text;
            // The update check starts only on the first App Settings visit in the form's lifetime;
            // the flag is set before the call so re-entry cannot start a second one, and the call
            // is not awaited.
            if (text == "App Settings" && !fzg._settingsUpdateChecked)
            {
                fzg._settingsUpdateChecked = true;
                fzg.CheckSettingsUpdateAsync();
            }
            // Only the detail panel whose key equals the tag stays visible; an unknown tag hides
            // every panel.
            foreach (KeyValuePair<string, Panel> detailPanel in detailPanels)
            {
                detailPanel.Value.Visible = detailPanel.Key == text;
            }
            foreach (Control item in pnlNav.Controls)
            {
                // Nav children that are not Panels keep their appearance untouched.
                if (!(item is Panel panel))
                {
                    continue;
                }
                bool flag = panel == btn;
                if (fzg._userSettings.DarkMode)
                {
                    panel.BackColor = (flag ? MainForm.DkNavAct : MainForm.DkNav);
                    foreach (Control item2 in panel.Controls)
                    {
                        item2.ForeColor = Color.White;
                    }
                    continue;
                }
                // In light mode the active entry gets a pale blue background with dark blue text,
                // and inactive entries keep white text on the button blue.
                panel.BackColor = (flag ? Color.FromArgb(220, 235, 255) : MainForm.ClrBtnBlue);
                foreach (Control item3 in panel.Controls)
                {
                    item3.ForeColor = (flag ? Color.FromArgb(20, 60, 120) : Color.White);
                }
            }
            // The _formReady guard keeps selections made during startup from overwriting the saved
            // LastSettingsSection; unlike the other saves in this file, this Save is not wrapped
            // in a try.
            if (fzg._formReady)
            {
                fzg._userSettings.LastSettingsSection = text;
                fzg._userSettings.Save();
            }
        }

        internal void SelectSectionByName(string sectionName)
        {
            // Picks the first nav panel whose Tag equals sectionName exactly; when nothing
            // matches, the current selection is left as it is.
            Panel panel = pnlNav.Controls.OfType<Panel>().FirstOrDefault((Panel p) => (string)p.Tag == sectionName);
            if (panel != null)
            {
                SelectSection(panel);
            }
        }
    }

    private sealed partial class SettingsDetailScope
    {
        public Panel detail;

        public SettingsTabScope gcc;
    }

    private sealed class StationCaptionScope
    {
        public string stnCapt;

        public HelpSectionScope Owner;

        internal void Apply()
        {
            // Passes the captured caption to the owner's ShowOpSub.
            Owner.ShowOpSub(stnCapt);
        }
    }

    private sealed class ConnectionCaptionScope
    {
        public string ctnCapt;

        public HelpSectionScope Owner;

        internal void Apply()
        {
            // Passes the captured caption to the owner's ShowCtrlSub.
            Owner.ShowCtrlSub(ctnCapt);
        }
    }

    private sealed class PathRowScope
    {
        public TextBox tVal;

        public string desc;

        public Action<string, TextBox> onMove;

        public AppSettingsSectionScope Parent;

        internal void CopyPathClick(object a, EventArgs b)
        {
            try
            {
                Parent.gjy.gcc.fzg.TryCopyToClipboard(tVal.Text, false);
            }
            catch
            {
            }
        }

        internal void OpenPathClick(object a, EventArgs b)
        {
            try
            {
                // For an existing file, explorer.exe opens its containing folder; any other text
                // is passed to it as typed.
                string value = (File.Exists(tVal.Text) ? Path.GetDirectoryName(tVal.Text) : (Directory.Exists(tVal.Text) ? tVal.Text : tVal.Text));
                Process.Start("explorer.exe", value);
            }
            catch
            {
            }
        }

        internal void MovePathClick(object a, EventArgs b)
        {
            // The browser starts in the file's folder, in the existing directory, or with no
            // preset path when the text points at nothing on disk.
            string str = (File.Exists(tVal.Text) ? Path.GetDirectoryName(tVal.Text) : (Directory.Exists(tVal.Text) ? tVal.Text : ""));
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.Description = "Select new location for " + desc;
            folderBrowserDialog.ShowNewFolderButton = true;
            folderBrowserDialog.SelectedPath = str;
            using FolderBrowserDialog folderBrowserDialog2 = folderBrowserDialog;
            if (folderBrowserDialog2.ShowDialog(Parent.gjy.gcc.fzg) == DialogResult.OK)
            {
                // The move itself is left to the onMove delegate, which receives the chosen folder
                // and the text box so it can update the displayed path.
                onMove(folderBrowserDialog2.SelectedPath, tVal);
            }
        }
    }

    private sealed class CertArchiveScope
    {
        public ListView lvArch;

        public ToolStripMenuItem mnuArchCopy;

        public ToolStripMenuItem mnuArchCopyRow;

        public TextBox txtActor;

        public DateTimePicker dtpFrom;

        public DateTimePicker dtpTo;

        public Label lblArchStatus;

        public bool _archShown;

        public SettingsDetailScope Section;

        internal void ArchiveMenuOpening(object a, CancelEventArgs b)
        {
            // Both copy items are enabled only while at least one row is selected.
            bool flag = lvArch.SelectedItems.Count > 0;
            mnuArchCopy.Enabled = flag;
            mnuArchCopyRow.Enabled = flag;
        }

        internal void CopyCellClick(object a, EventArgs b)
        {
            if (lvArch.SelectedItems.Count > 0 && lvArch.FocusedItem != null)
            {
                int num = ((lvArch.FocusedItem.SubItems.Count > 0) ? 0 : 0);
                // The column under the cursor is found by summing the widths of the columns before
                // it. With widths 120, 80 and 200, X = 150 falls in column 1 because 120 ≤ 150 <
                // 200; if no column matches, num stays at 0 and the first column is used.
                Point point = lvArch.PointToClient(Cursor.Position);
                for (int i = 0; i < lvArch.Columns.Count; i++)
                {
                    int num2 = 0;
                    for (int j = 0; j < i; j++)
                    {
                        num2 += lvArch.Columns[j].Width;
                    }
                    if (point.X >= num2 && point.X < num2 + lvArch.Columns[i].Width)
                    {
                        num = i;
                        break;
                    }
                }
                ListViewItem listViewItem = lvArch.SelectedItems[0];
                // A column index beyond the row's subitems yields empty text, and empty text is
                // not copied.
                string s = ((num < listViewItem.SubItems.Count) ? listViewItem.SubItems[num].Text : "");
                if (!string.IsNullOrEmpty(s))
                {
                    Section.gcc.fzg.TryCopyToClipboard(s, false);
                }
            }
        }

        internal void CopyRowClick(object a, EventArgs b)
        {
            if (lvArch.SelectedItems.Count > 0)
            {
                ListViewItem listViewItem = lvArch.SelectedItems[0];
                List<string> list = new List<string>();
                foreach (ListViewItem.ListViewSubItem subItem in listViewItem.SubItems)
                {
                    list.Add(subItem.Text);
                }
                // Joining with tabs means a paste into a spreadsheet fills one cell per column.
                Section.gcc.fzg.TryCopyToClipboard(string.Join("\t", list), false);
            }
        }

        internal void SearchArchive()
        {
            string actor = txtActor.Text.Trim();
            // An unchecked picker means no bound on that side, and .Date strips the time of day
            // before the search.
            DateTime? from = (dtpFrom.Checked ? new DateTime?(dtpFrom.Value.Date) : ((DateTime?)null));
            DateTime? to = (dtpTo.Checked ? new DateTime?(dtpTo.Value.Date) : ((DateTime?)null));
            // At most 2000 archive entries are returned for display.
            List<CertArchiveEntry> list = AuditService.SearchCertArchive(actor, from, to, 2000);
            // BeginUpdate and EndUpdate suppress repaints while the list is refilled. The subitem
            // order below must match the list's column order, and Tag keeps the full entry for
            // later use.
            lvArch.BeginUpdate();
            lvArch.Items.Clear();
            foreach (CertArchiveEntry item in list)
            {
                ListViewItem listViewItem = new ListViewItem(item.ArchivedAt);
                listViewItem.SubItems.Add(item.ArchivedBy);
                listViewItem.SubItems.Add(item.CommonName);
                listViewItem.SubItems.Add(item.SerialNumber);
                listViewItem.SubItems.Add(item.ChangeManagementValue);
                listViewItem.SubItems.Add(item.CaName);
                listViewItem.SubItems.Add(item.TemplateName);
                listViewItem.SubItems.Add(item.RequesterName);
                listViewItem.SubItems.Add(item.RevocationReason);
                listViewItem.SubItems.Add(item.RequestId);
                listViewItem.Tag = item;
                lvArch.Items.Add(listViewItem);
            }
            lvArch.EndUpdate();
            lblArchStatus.Text = ((list.Count == 1) ? "1 record" : $"{list.Count} records");
        }

        internal void SearchClick(object a, EventArgs b)
        {
            SearchArchive();
        }

        internal void ClearClick(object a, EventArgs b)
        {
            // Clearing empties the filters and the results without running a new search.
            txtActor.Clear();
            dtpFrom.Checked = false;
            dtpTo.Checked = false;
            lvArch.Items.Clear();
            lblArchStatus.Text = "";
        }

        internal void DetailVisibleChanged(object a, EventArgs b)
        {
            // The archive loads the first time the detail panel becomes visible; _archShown
            // prevents a reload on later visibility changes.
            if (Section.detail.Visible && !_archShown)
            {
                _archShown = true;
                SearchArchive();
            }
        }
    }

    private sealed class NavButtonScope
    {
        public Panel btn;

        public SettingsTabScope Nav;

        internal void ButtonClick(object a, EventArgs b)
        {
            // Both the panel and its label route to SelectSection with the panel, so clicking
            // either selects the section.
            Nav.SelectSection(btn);
        }

        internal void LabelClick(object a, EventArgs b)
        {
            Nav.SelectSection(btn);
        }
    }

    private sealed class AcmeRemovalScope
    {
        public Button btnRemoveAcme;

        public AppSettingsSectionScope Parent;

        internal void RefreshRemoveButton()
        {
            bool present;
            try
            {
                // Any exception from the presence check is treated as "not present", which hides
                // the removal button.
                present = AcmeProvisioningService.IsAcmePresentOnHost();
            }
            catch
            {
                present = false;
            }
            // Marshal back to UI thread before touching Visible.
            try
            {
                // BeginInvoke requires a window handle, so without one the visibility update is
                // skipped.
                if (Parent.gjy.gcc.fzg.IsHandleCreated)
                {
                    Parent.gjy.gcc.fzg.BeginInvoke(() =>
                    {
                        btnRemoveAcme.Visible = present;
                    });
                }
            }
            catch { /* form may be disposing */ }
        }
    }

    private sealed class AcmePresenceScope
    {
        public bool present;

        public AcmeRemovalScope Scope;

        internal void Apply()
        {
            // Applies the captured presence value to the removal button's visibility.
            Scope.btnRemoveAcme.Visible = present;
        }
    }

    private sealed partial class SmtpControls
    {
        public AppSettingsSectionScope Parent;

        internal void CustomSubjectChanged(object a, EventArgs b)
        {
            // Unchecking disables editing and restores the default subject text.
            txtSubject.Enabled = chkCustomSubject.Checked;
            if (!chkCustomSubject.Checked)
            {
                txtSubject.Text = "Lordalin Test Email";
            }
        }
    }
}

public partial class MainForm
{
    private sealed partial class SettingsTabScope
    {
        /// <summary>
        /// These cache the delegates that HookActivity creates on first use, so one instance per
        /// event kind is shared across all hooked controls.
        /// </summary>
        public MouseEventHandler activityMouseClickHandler;
        public MouseEventHandler activityMouseMoveHandler;
        public ControlEventHandler activityControlAddedHandler;
    }
}
