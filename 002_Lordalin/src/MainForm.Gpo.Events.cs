using System;
using System.Collections.Generic;
using System.Drawing;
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
            if (!IsRunningAsAdministrator())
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

        private async Task BuildAndShowGpoSettingsAsync(GpoService.GpoInfo info)
        {
            // This covers a GPO with no GPT.ini data, with neither PKI section, or with a
            // machine-section status string marking an absence. The two sentinel strings must
            // match what produced them exactly.
            if (info.GptIni == null || info.GptIni is { IniPkiMachine: null, IniPkiUser: null } ||
                info.GptIni.IniPkiMachine == "✗ ADCS settings NOT found" || info.GptIni.IniPkiMachine == "✗ No PKI section in GPT.ini")
            {
                pnlCertDetail.Visible = false;
                lstSettings.Items.Clear();
                lblGpoStatus.Text = $"No PKI registry settings found in {info.Name}";
                lblGpoStatus.ForeColor = Color.FromArgb(140, 80, 0);
                return;
            }

            // This record is passed as the template the reg-pol reader uses. KeyPath falls back to
            // the bare name when Domain is empty.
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
                // One summary row is added when either key path is set. The machine key path wins,
                // but the value is always the machine status.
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

            // The rows are sorted only by key path, so rows with the same key keep the order in
            // which they were read.
            var sorted = settings
                .OrderBy(s => s.KeyPath)
                .ToList();

            // The placeholder row is added only when both parsing and the GPO's own count report
            // zero, so an empty result from a GPO that has settings stays empty.
            if (sorted.Count == 0 && info.SettingsCount == 0)
            {
                sorted.Add(new GpoService.GpoPkiSetting
                {
                    Scope = info.Scope, Category = "Info", Setting = "No PKI/ADCS Settings",
                    Value = "This GPO does not contain PKI/ADCS-specific registry settings.",
                    KeyPath = "GroupPolicy.ViewOnly"
                });
            }

            // These rows carry no diff flag; change marking happens only in RebuildGpoList.
            foreach (var setting in sorted)
            {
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
        /// This method awaits on the UI thread, so the controls can be touched after the await. A
        /// newer request can overwrite linkedToLoadedGuid while it is waiting.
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

            // The GUID is recorded before the await so a later selection replaces it, and the
            // guard after the await then drops this stale result.
            linkedToLoadedGuid = info.Guid;
            var links = await Task.Run(() => GpoService.GetGpoLinkLocations(info.Guid));

            // This exit skips updating the status label, which leaves the newer request's "Looking
            // up…" text in place.
            if (info.Guid != linkedToLoadedGuid) return;  // user switched GPO while loading

            lstLinkedTo.BeginUpdate();
            lstLinkedTo.Items.Clear();
            foreach (var (dn, gpLink, enforced, disabled) in links)
            {
                var item = new ListViewItem(gpLink);
                item.SubItems.Add(dn);
                item.SubItems.Add(enforced ? "Yes" : "No");
                item.SubItems.Add(disabled ? "Yes" : "No");
                // A disabled link's grey styling takes precedence over the enforced tint.
                if (disabled)        { item.ForeColor = Color.FromArgb(140,140,140); item.BackColor = Color.FromArgb(248,248,248); }
                else if (enforced)   { item.BackColor = Color.FromArgb(255,252,230); }
                lstLinkedTo.Items.Add(item);
            }
            lstLinkedTo.EndUpdate();

            // An empty result cannot tell an unlinked GPO from a failed query, so the message
            // names both.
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

        private void SelectGpoSubTab(Button btn, Panel panel)
        {
            // Restore previous button to inactive style
            if (activeGpoTab != null)
            {
                // The previous button's font is replaced each time and the old Font object is not
                // disposed.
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
