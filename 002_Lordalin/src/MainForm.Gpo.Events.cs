/*
 * Handles the GPO tab's actions: opening the Group Policy editors, loading the Settings and Linked
 * To sub-tabs for one GpoInfo, and switching sub-tabs. The Manage button first requires elevation,
 * offering a relaunch through RestartAsAdmin. Once elevated, it opens the selected GPO's editor or
 * a picker built from the GPO list's row tags. The two loaders each clear and refill one ListView
 * and report through a status label. The Linked To loader records the GUID it asked for in
 * linkedToLoadedGuid and drops its result once a later lookup has replaced it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ============================================================
        //  GPO Event Handlers
        // ============================================================

        private void BtnManageGpo_Click(object? sender, EventArgs e)
        {
            // Without elevation nothing is opened: Yes relaunches elevated and exits this
            // instance, and No just returns.
            if (!AppSettings.IsRunningAsAdmin())
            {
                var msg =
                    "Opening Group Policy Management requires elevated (Administrator) permissions.\n\n" +
                    "Restart Lordalin?";
                if (MessageBox.Show(msg, "Administrator Required", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    RestartAsAdmin(5018);
                return;
            }

            // If a specific GPO is selected, open its edit dialog directly
            if (lsvGpoList.SelectedItems.Count > 0 && lsvGpoList.SelectedItems[0].Tag is GpoService.GpoInfo selectedGpo)
            {
                ManageSelectedGpo(selectedGpo);
                return;
            }

            // Otherwise show the picker list
            ManageGpoList();
        }

        /// <summary>
        /// Relaunches Lordalin elevated ("runas") and closes this instance. The caller's code is
        /// written to the log so the origin of the restart can be traced.
        /// </summary>
        private void RestartAsAdmin(int callerCode)
        {
            var exe = GetEntryExecutablePath();
            AppLogger.Info($"RestartAsAdmin({callerCode}): relaunching elevated from '{exe}'");
            try
            {
                // The runas verb works only through the shell, hence UseShellExecute. If the
                // elevation prompt is refused, Process.Start throws and the catch shows a message
                // instead of exiting.
                Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute  = true,
                    Verb             = "runas",
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                });
                // Reached only after the elevated process has started, so a failed relaunch leaves
                // this instance running.
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not relaunch Lordalin as Administrator: " + ex.Message,
                    "Relaunch Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the Group Policy Management Editor on one GPO, addressed by its LDAP path
        /// (cn={GUID},cn=policies,cn=system under the GPO's domain).
        /// </summary>
        private void ManageSelectedGpo(GpoService.GpoInfo gpo)
        {
            if (string.IsNullOrEmpty(gpo.Guid))
            {
                // A GPO known only by name (from a saved run) cannot be addressed; open GPMC.
                LaunchMsc("gpmc.msc");
                return;
            }
            // Braces are stripped here and re-added in the path, so the GUID ends up in exactly
            // one pair whether or not it came with them.
            string guid     = gpo.Guid.Trim('{', '}');
            // A domain such as corp.example.com becomes DC=corp,DC=example,DC=com; empty parts
            // from doubled or trailing dots are dropped, and a null domain gives an empty string.
            string domainDn = string.Join(",", (gpo.Domain ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(p => "DC=" + p));
            // The doubled braces in the interpolated string produce literal braces around the
            // GUID.
            string ldap     = $"LDAP://{gpo.Domain}/cn={{{guid}}},cn=policies,cn=system,{domainDn}";
            try
            {
                // Launched through the shell so the .msc file opens in its registered console; a
                // launch failure goes to the status bar instead of propagating.
                Process.Start(new ProcessStartInfo("gpme.msc", $"/gpobject:\"{ldap}\"") { UseShellExecute = true });
                _statusLabel.Text = $"Opened Group Policy editor for {gpo.Name}.";
            }
            catch (Exception ex) { _statusLabel.Text = $"Failed to open Group Policy editor: {ex.Message}"; }
        }

        /// <summary>
        /// Lets the user pick one of the listed GPOs to edit; with no GPOs listed, opens GPMC.
        /// </summary>
        private void ManageGpoList()
        {
            // Only rows tagged with a GpoInfo are offered; with none, the general console opens
            // instead.
            var gpos = lsvGpoList.Items.Cast<ListViewItem>()
                .Select(i => i.Tag).OfType<GpoService.GpoInfo>().ToList();
            if (gpos.Count == 0) { LaunchMsc("gpmc.msc"); return; }

            using var dlg = new Form
            {
                Text = "Manage GPOs", Size = new Size(460, 420), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false
            };
            // DisplayMember shows each GpoInfo by its Name while the item stays the object itself,
            // so the picked one can be passed straight to ManageSelectedGpo.
            var lst = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f), DisplayMember = "Name" };
            foreach (var g in gpos) lst.Items.Add(g);
            var pnl = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            var btnOk = new Button { Text = "Edit", DialogResult = DialogResult.OK, Size = new Size(90, 26), Location = new Point(250, 7) };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(90, 26), Location = new Point(346, 7) };
            pnl.Controls.AddRange(new Control[] { btnOk, btnCancel });
            dlg.Controls.Add(lst);
            dlg.Controls.Add(pnl);
            dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
            // Double-clicking an item closes the dialog with OK, the same as pressing Edit.
            lst.DoubleClick += (s2, e2) => { if (lst.SelectedItem != null) dlg.DialogResult = DialogResult.OK; };
            // Cancel, closing the window, or OK with nothing selected opens no editor.
            if (dlg.ShowDialog(this) == DialogResult.OK && lst.SelectedItem is GpoService.GpoInfo picked)
                ManageSelectedGpo(picked);
        }

        /// <summary>
        /// Fills the Settings list for one GPO from its SYSVOL data. It lists a summary row for the
        /// GPT PKI key, when a machine or user key path exists, then one row per record that
        /// RecordsFromRegPolFile returns, sorted by key path. It writes lstSettings directly,
        /// leaving allCurrentSettings untouched, and sets no delta flags.
        /// </summary>
        private async Task BuildAndShowGpoSettingsAsync(GpoService.GpoInfo info)
        {
            info = GpoService.WithGptPki(info);
            // Stops with an empty list when there is no GPT info, when both PKI fields are null,
            // or when the machine field holds one of the two not-found texts; the user field is
            // not checked against those texts.
            if (info.GptIni == null || info.GptIni is { IniPkiMachine: null, IniPkiUser: null } ||
                info.GptIni.IniPkiMachine == "✗ ADCS settings NOT found" || info.GptIni.IniPkiMachine == "✗ No PKI section in GPT.ini")
            {
                pnlCertDetail.Visible = false;
                lstSettings.Items.Clear();
                lblGpoStatus.Text = $"No PKI registry settings found in {info.Name}";
                lblGpoStatus.ForeColor = Color.FromArgb(140, 80, 0);
                return;
            }

            // Template record handed to the reader; KeyPath is domain\name, or just the name when
            // Domain is empty.
            var gpoSettingRecord = new GpoSettingRecord
            {
                Scope = info.Scope,
                CategoryName = "GPO",
                SettingName = info.Name,
                GpoName = info.Name,
                GpoGuid = info.Guid,
                KeyPath = info.Domain != "" ? $"{info.Domain}\\{info.Name}" : info.Name
            };

            var settings = new List<GpoService.GpoPkiSetting>();

            if (!string.IsNullOrEmpty(info.GptPkiMachineKeyPath) ||
                !string.IsNullOrEmpty(info.GptPkiUserKeyPath))
            {
                // The summary row shows the machine PKI text and prefers the machine key path,
                // falling back to the user key path.
                settings.Add(new GpoService.GpoPkiSetting
                {
                    Scope = info.Scope, Category = "GPO",
                    Setting = info.Name, Value = info.GptIni.IniPkiMachine,
                    KeyPath = info.GptPkiMachineKeyPath ?? info.GptPkiUserKeyPath
                });
            }

            var pkiRecords = GpoService.RecordsFromRegPolFile(info.SysvolPath, info.Scope, gpoSettingRecord);
            foreach (var r in pkiRecords)
            {
                settings.Add(new GpoService.GpoPkiSetting
                {
                    Scope = r.Scope, Category = r.CategoryName, Setting = r.SettingName,
                    Value = r.Value, KeyPath = r.KeyPath, RawData = r.RawData, ValueKind = r.ValueKind
                });
            }

            pnlCertDetail.Visible = false;
            lstSettings.BeginUpdate();
            lstSettings.Items.Clear();

            // OrderBy is stable, so rows with equal key paths keep their insertion order.
            var sorted = settings
                .OrderBy(s => s.KeyPath)
                .ToList();

            // The placeholder appears only when nothing was found and the GPO's own count is zero
            // too; with a nonzero count the list is left empty.
            if (sorted.Count == 0 && info.SettingsCount == 0)
            {
                sorted.Add(new GpoService.GpoPkiSetting
                {
                    Scope = info.Scope, Category = "Info", Setting = "No PKI/ADCS Settings",
                    Value = "This GPO does not contain PKI/ADCS-specific registry settings.",
                    KeyPath = "GroupPolicy.ViewOnly"
                });
            }

            foreach (var setting in sorted)
            {
                // The flag column stays blank, since this loader compares nothing with a previous
                // run.
                var item = new ListViewItem("") { Tag = setting };
                item.SubItems.Add(setting.Scope);
                item.SubItems.Add(setting.Category);
                item.SubItems.Add(setting.Setting);
                item.SubItems.Add(setting.Value);
                item.SubItems.Add(setting.KeyPath);
                lstSettings.Items.Add(item);
            }

            lstSettings.EndUpdate();
            lblGpoStatus.Text = $"{sorted.Count} PKI setting(s) from {info.Name}  —  {info.GptIni.IniPkiMachine}";
            lblGpoStatus.ForeColor = Color.FromArgb(100, 100, 120);
        }

        /// <summary>
        /// Fills the Linked To list. A GPO with a domain but no GUID gets one row naming the
        /// domain, and one with neither gets a hint. Otherwise link locations are fetched on a
        /// worker thread and listed, with disabled links greyed and enforced ones tinted.
        /// </summary>
        private async Task BuildAndShowLinkedToAsync(GpoService.GpoInfo info)
        {
            lblLinkedStatus.Text      = $"Looking up link locations for {info.Name}…";
            lblLinkedStatus.ForeColor = Color.FromArgb(100, 100, 120);
            lstLinkedTo.Items.Clear();

            // No GUID available (GPO not in AD) — show what we know
            if (!string.IsNullOrEmpty(info.Domain) && string.IsNullOrEmpty(info.Guid))
            {
                var item = new ListViewItem("OU / Domain");
                item.SubItems.Add(info.Domain);
                item.SubItems.Add("—"); item.SubItems.Add("—");
                lstLinkedTo.Items.Add(item);
                lblLinkedStatus.Text      = $"1 link location — {info.Name}";
                lblLinkedStatus.ForeColor = Color.FromArgb(60, 130, 60);
                return;
            }

            if (string.IsNullOrEmpty(info.Guid))
            {
                lblLinkedStatus.Text      = "No GUID available — run Scan GPOs for full link data.";
                lblLinkedStatus.ForeColor = Color.FromArgb(140, 80, 0);
                return;
            }

            // Set before the await so a second call for another GPO overwrites it. For example, if
            // B is selected while A's links load, A's call returns, finds B's GUID and exits
            // without touching the list.
            linkedToLoadedGuid = info.Guid;
            // Task.Run keeps the directory query off the UI thread; the code after the await
            // resumes on the UI thread, where it updates the list.
            var links = await Task.Run(() => GpoService.GetGpoLinkLocations(info.Guid));

            if (info.Guid != linkedToLoadedGuid) return;  // user switched GPO while loading

            lstLinkedTo.BeginUpdate();
            lstLinkedTo.Items.Clear();
            foreach (var (dn, gpLink, enforced, disabled) in links)
            {
                var item = new ListViewItem(gpLink);
                item.SubItems.Add(dn);
                item.SubItems.Add(enforced ? "Yes" : "No");
                item.SubItems.Add(disabled ? "Yes" : "No");
                // When a link is both disabled and enforced, the disabled styling is used.
                if (disabled)        { item.ForeColor = Color.FromArgb(140,140,140); item.BackColor = Color.FromArgb(248,248,248); }
                else if (enforced)   { item.BackColor = Color.FromArgb(255,252,230); }
                lstLinkedTo.Items.Add(item);
            }
            lstLinkedTo.EndUpdate();

            if (links.Count == 0)
            {
                lblLinkedStatus.Text      = $"No link locations found — {info.Name}  (GPO may not be linked or AD query failed)";
                lblLinkedStatus.ForeColor = Color.FromArgb(140, 80, 0);
            }
            else
            {
                lblLinkedStatus.Text      = $"{links.Count} link location(s) — {info.Name}";
                lblLinkedStatus.ForeColor = Color.FromArgb(60, 130, 60);
            }
        }

        /// <summary>
        /// Returns the previously active button to the inactive colours MakeGpoTabButton uses and
        /// styles the new one as active. It then hides all three panels before showing the given
        /// one, so only one is visible. With the already active button, it simply re-applies the
        /// active style.
        /// </summary>
        private void SelectGpoSubTab(Button btn, Panel panel)
        {
            // Restore previous button to inactive style
            if (activeGpoTab != null)
            {
                activeGpoTab.BackColor = _userSettings.DarkMode ? DkNav : Color.FromArgb(205, 215, 240);
                activeGpoTab.ForeColor = _userSettings.DarkMode ? DkFgMuted : Color.FromArgb(40, 60, 120);
                activeGpoTab.Font      = new Font("Segoe UI", 8.5f);
            }
            // Style the newly active button
            activeGpoTab           = btn;
            btn.BackColor          = _userSettings.DarkMode ? DkNavAct : Color.FromArgb(44, 100, 170);
            btn.ForeColor          = Color.White;
            btn.Font               = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            // Show only the selected panel
            pnlGpoOverview.Visible = false;
            pnlGpoSettings.Visible = false;
            pnlGpoLinkedTo.Visible = false;
            panel.Visible          = true;
        }
    }
}
