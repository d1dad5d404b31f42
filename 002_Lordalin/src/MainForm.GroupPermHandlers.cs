/*
 * Event handlers for the PKI group panel. One pair saves or clears a per-group configuration
 * (member type plus filter rules), keyed by the group selected in
 * appSection.gjy.gcc.fzg._lstPkiGroups. The other pair adds groups from Active Directory, either
 * by a name or OU search with a checklist of results, or by picking an OU from a lazily loaded
 * tree. Directory searches run through Task.Run while the triggering button is disabled, and the
 * button is restored afterwards. Every change is written through AppSettings, and most outcomes
 * are recorded with AuditService.Log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class GroupPermControls
        {
            /// <summary>
            /// Builds a GroupConfig from the editor and saves it under the selected group's name.
            /// With no group selected it does nothing. Member type index 1 gives User, 2 gives
            /// Computer, and any other index, including -1 for an empty combo, gives Any.
            /// </summary>
            internal void BtnSaveConfig_Click(object sender, EventArgs e)
            {
                if (appSection.gjy.gcc.fzg._lstPkiGroups.SelectedItems.Count == 0) return;
                // The group name comes from the second column (SubItems[1]) of the first selected
                // row, not from the row's own text, and it is the key passed to SaveGroupConfig.
                string groupName = appSection.gjy.gcc.fzg._lstPkiGroups.SelectedItems[0].SubItems[1].Text;

                // Build config from UI
                var config = new Lordalin.Models.GroupConfig
                {
                    MemberType = cmbMemberType.SelectedIndex == 1 ? Models.MemberTypeFilter.User
                              : cmbMemberType.SelectedIndex == 2 ? Models.MemberTypeFilter.Computer
                              : Models.MemberTypeFilter.Any
                };

                foreach (var rowCtrl in ruleRows)
                {
                    // A rule row is read only if its Tag is a five-element tuple in the order
                    // action combo, field combo, operator combo, value box, label box. A row with
                    // another Tag shape or a wrong control type is skipped without any message.
                    var controls = rowCtrl.Tag as System.Runtime.CompilerServices.ITuple;
                    if (controls == null || controls.Length != 5) continue;
                    var cmbAction  = controls[0] as ComboBox;
                    var cmbField   = controls[1] as ComboBox;
                    var cmbOp      = controls[2] as ComboBox;
                    var txtValue   = controls[3] as TextBox;
                    var txtLabel   = controls[4] as TextBox;
                    if (cmbAction == null || cmbField == null || cmbOp == null || txtValue == null || txtLabel == null) continue;
                    // A row whose value is blank is dropped, so an untouched new row is never
                    // saved as a rule, while a blank label is allowed.
                    if (string.IsNullOrWhiteSpace(txtValue.Text)) continue;
                    // Action index 0 means Accept and every other index, including -1, means Flag.
                    // Field index 1 means DisplayName and anything else means Username.
                    var action = cmbAction.SelectedIndex == 0 ? Models.FilterAction.Accept : Models.FilterAction.Flag;
                    var field  = cmbField.SelectedIndex == 1 ? Models.FilterField.DisplayName : Models.FilterField.Username;
                    // Operator indexes follow the combo order, for example 6 gives Wildcard and 7
                    // gives Regex. Index 0 and any unlisted index, such as -1 or 8, fall through
                    // to StartsWith.
                    var op     = cmbOp.SelectedIndex switch
                    {
                        1 => Models.FilterOperator.EndsWith,
                        2 => Models.FilterOperator.Contains,
                        3 => Models.FilterOperator.NotStartsWith,
                        4 => Models.FilterOperator.NotEndsWith,
                        5 => Models.FilterOperator.NotContains,
                        6 => Models.FilterOperator.Wildcard,
                        7 => Models.FilterOperator.Regex,
                        _ => Models.FilterOperator.StartsWith
                    };
                    // Value and label are trimmed, so " PKI* " is stored as "PKI*".
                    config.Rules.Add(new Models.FilterRule { Action = action, Field = field, Operator = op, Value = txtValue.Text.Trim(), Label = txtLabel.Text.Trim() });
                }

                // The status label and the audit entry both reflect the outcome. A successful save
                // logs details such as "MemberType=User; Rules=3". A failed save shows the
                // exception message in red and logs the entry as unsuccessful.
                try
                {
                    AppSettings.SaveGroupConfig(groupName, config);
                    lblConfigStatus.Text = "Saved ✓";
                    lblConfigStatus.ForeColor = Color.FromArgb(20, 100, 20);
                    AuditService.Log("SavePkiGroupConfig", "Group=" + groupName, "MemberType=" + config.MemberType + "; Rules=" + config.Rules.Count, true);
                }
                catch (Exception ex)
                {
                    lblConfigStatus.Text = "Save failed: " + ex.Message;
                    lblConfigStatus.ForeColor = Color.FromArgb(160, 30, 30);
                    AuditService.Log("SavePkiGroupConfig", "Group=" + groupName, "Failed=" + ex.Message, false);
                }
            }

            /// <summary>
            /// Clears the stored configuration of the selected group after a Yes/No confirmation
            /// that names the group. Without a selection it does nothing.
            /// </summary>
            internal void BtnClearConfig_Click(object sender, EventArgs e)
            {
                if (appSection.gjy.gcc.fzg._lstPkiGroups.SelectedItems.Count == 0) return;
                string groupName = appSection.gjy.gcc.fzg._lstPkiGroups.SelectedItems[0].SubItems[1].Text;
                if (MessageBox.Show(appSection.gjy.gcc.fzg, "Clear the configuration for '" + groupName + "'?\n\nThis will remove the member type setting and all filter rules.", "Clear Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    // Declining is still audited, as an unsuccessful entry, and nothing else
                    // changes.
                    AuditService.Log("ClearPkiGroupConfig", "Group=" + groupName, "User declined confirmation prompt", false);
                    return;
                }

                try
                {
                    // The stored configuration is deleted before LoadGroupConfig reloads the editor for this
                    // group, so the editor shows the cleared state.
                    AppSettings.DeleteGroupConfig(groupName);
                    LoadGroupConfig(groupName);
                    lblConfigStatus.Text = "Configuration cleared.";
                    lblConfigStatus.ForeColor = Color.Gray;
                    AuditService.Log("ClearPkiGroupConfig", "Group=" + groupName, "Configuration cleared", true);
                }
                catch (Exception ex)
                {
                    // Any exception from the delete or the reload lands here, so the status shows
                    // the error even if the delete itself succeeded before LoadGroupConfig threw.
                    lblConfigStatus.Text = "Error: " + ex.Message;
                    lblConfigStatus.ForeColor = Color.FromArgb(160, 30, 30);
                    AuditService.Log("ClearPkiGroupConfig", "Group=" + groupName, "Failed=" + ex.Message, false);
                }
            }

            /// <summary>
            /// Searches for groups using the chosen mode and text, shows the results in a modal
            /// checklist, and saves each checked group as a PKI group.
            /// </summary>
            internal async void BtnFindGroups_Click(object sender, EventArgs e)
            {
                var state = new GroupSearchPicker();
                state.isOuMode = radOu.Checked;
                state.value = state.isOuMode ? txtGrpOu.Text.Trim() : txtGrpFilter.Text.Trim();
                // Text that is empty after trimming stops here with a prompt, before anything is
                // saved or searched.
                if (string.IsNullOrEmpty(state.value)) { MessageBox.Show(appSection.gjy.gcc.fzg, state.isOuMode ? "Enter an OU distinguished name." : "Enter a name filter (e.g. PKI*).", "Input Required", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The search mode and text are saved before the search runs, so they are kept even
                // when the search fails, finds nothing or the dialog is cancelled.
                AppSettings.SavePkiGroupSearch(state.isOuMode ? "OU" : "Filter", state.value);
                // Disabling the button prevents a second overlapping search. Both the failure path
                // and the success path restore its text and state.
                btnFindGroups.Enabled = false; btnFindGroups.Text = "  …  Searching…";
                lblGrpStatus.Text = "Searching Active Directory…"; lblGrpStatus.ForeColor = Color.Gray;
                List<(string Name, string Description, string Dn)> found;
                try
                {
                    // FindGroups runs on a thread-pool thread so the form stays responsive. The
                    // await resumes on the UI thread, which is why the controls below can be
                    // touched directly.
                    found = await Task.Run(state.FindGroups);
                    state.found = found;
                }
                catch (Exception ex) { lblGrpStatus.Text = "Search failed: " + ex.Message; lblGrpStatus.ForeColor = Color.FromArgb(160, 30, 30); btnFindGroups.Enabled = true; btnFindGroups.Text = "  🔍  Find Groups"; return; }
                btnFindGroups.Enabled = true; btnFindGroups.Text = "  🔍  Find Groups";
                // An empty result ends with an amber status and no dialog.
                if (found.Count == 0) { lblGrpStatus.Text = "No groups found."; lblGrpStatus.ForeColor = Color.FromArgb(160, 80, 0); return; }

                // The picker dialog is built entirely in code. Its title and caption both carry
                // the result count.
                var dlg = new Form { Text = $"Found {found.Count} Group(s) — Select to Add", FormBorderStyle = FormBorderStyle.Sizable, StartPosition = FormStartPosition.CenterParent, MaximizeBox = true, MinimizeBox = false, ShowInTaskbar = false, MinimumSize = new Size(600, 380), Width = 760, Height = 480, BackColor = Color.FromArgb(240, 244, 252), Font = new Font("Segoe UI", 9f) };
                var lbl = new Label { Text = $"Select the groups to add to the PKI Groups list ({found.Count} found).", Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(60, 60, 100) };
                
                state.lvSel = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, MultiSelect = true, CheckBoxes = true, GridLines = true, Font = new Font("Segoe UI", 8.5f), BorderStyle = System.Windows.Forms.BorderStyle.None };

                state.lvSel.Columns.Add("Name", 200); state.lvSel.Columns.Add("Description", 260); state.lvSel.Columns.Add("Distinguished Name", 260);
                // Every row starts checked, so pressing Add Selected without changes adds all
                // results. The Tag keeps the (name, description, DN) tuple so the add loop reads
                // values from it rather than from the column text.
                foreach (var (n, desc, dn) in found) { var item = new ListViewItem(n) { Checked = true }; item.SubItems.Add(desc); item.SubItems.Add(dn); item.Tag = (n, desc, dn); state.lvSel.Items.Add(item); }

                state.pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
                // The count label starts at "N of N selected" because every row begins checked.
                state.lblSelCount = new Label { Text = $"{found.Count} of {found.Count} selected", Location = new Point(12, 12), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(60, 80, 120) };
                state.btnSelAll = new Button { Text = "  ✓  Check All", Width = 110, Height = 28, Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(60, 100, 160), ForeColor = Color.White, Font = new Font("Segoe UI", 9f) }; state.btnSelAll.FlatAppearance.BorderSize = 0;
                state.btnSelAdd = new Button { Text = "  ✚  Add Selected", Width = 130, Height = 28, Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 110, 40), ForeColor = Color.White, Font = new Font("Segoe UI", 9f), DialogResult = DialogResult.OK }; state.btnSelAdd.FlatAppearance.BorderSize = 0;
                state.btnSelCancel = new Button { Text = "Cancel", Width = 90, Height = 28, Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(160, 30, 30), ForeColor = Color.White, Font = new Font("Segoe UI", 9f), DialogResult = DialogResult.Cancel }; state.btnSelCancel.FlatAppearance.BorderSize = 0;
                
                state.lvSel.ItemChecked += state.OnItemChecked;
                state.btnSelAll.Click += state.OnToggleAll;
                state.pnlBottom.Controls.AddRange(new Control[] { state.lblSelCount, state.btnSelAll, state.btnSelAdd, state.btnSelCancel });
                state.pnlBottom.Layout += state.OnBottomLayout;
                dlg.AcceptButton = state.btnSelAdd; dlg.CancelButton = state.btnSelCancel;
                dlg.Controls.Add(state.pnlBottom); dlg.Controls.Add(state.lvSel); dlg.Controls.Add(lbl);
                // Dark mode is applied to the whole dialog tree before it is shown, so the
                // built-in light colours are replaced.
                if (appSection.gjy.gcc.fzg._userSettings.DarkMode) ApplyDarkModeWalk(dlg);
                var dlgResult = dlg.ShowDialog(appSection.gjy.gcc.fzg);
                // The search box is cleared whatever the dialog result. It re-reads radOu.Checked
                // at this point instead of using state.isOuMode.
                if (radOu.Checked) txtGrpOu.Clear(); else txtGrpFilter.Clear();
                // Cancelling or closing the dialog adds nothing, although the search text was
                // already saved earlier.
                if (dlgResult != DialogResult.OK) return;
                int added = 0;
                // Only checked rows are added, and only if their Tag matches the three-string
                // tuple. A save that throws is written to AppLogger and is not counted in added.
                foreach (ListViewItem item in state.lvSel.CheckedItems)
                    if (item.Tag is (string n, string desc, string dn))
                    {
                        try { AppSettings.SavePkiGroup(n, dn, desc, false); added++; }
                        catch (Exception ex) { AppLogger.Error($"SavePkiGroup [{n}] failed during OU browse add: {ex.Message}"); }
                        AuditService.Log("AddPkiGroup", "Group=" + n, "DN=" + dn + "; Description=" + desc, true);
                    }
                // The list is refreshed once after all saves. For example, three checked rows with
                // one failed save report "2 group(s) added."
                appSection.gjy.gcc.fzg.RefreshPkiGroupsList();
                lblGrpStatus.Text = $"{added} group(s) added.";
                lblGrpStatus.ForeColor = Color.FromArgb(20, 100, 20);
            }

            // ---------------- Group Search --------
            internal async void BtnBrowseGrpOu_Click(object sender, EventArgs args)
            {
                // Shows an OU tree dialog, then saves every group that picker.FindGroupsInOu
                // returns for the chosen OU, with no checklist step. The Add Groups button starts
                // disabled and the status label starts at "Loading…".
                var picker = new OuBrowserPicker();
                var dlg = new Form { Text = "Add Groups from OU", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Width = 520, Height = 470, BackColor = Color.FromArgb(240, 244, 252), Font = new Font("Segoe UI", 9f) };
                var lbl = new Label { Text = "Select an OU. All AD groups directly in that OU will be added to the PKI Groups list.", Location = new Point(12, 10), Size = new Size(480, 32), ForeColor = Color.FromArgb(60, 60, 100), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic) };
                picker.tvOu = new TreeView { Location = new Point(12, 48), Size = new Size(480, 310), HideSelection = false, Font = new Font("Segoe UI", 9f), BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle };
                picker.lblOuStatus = new Label { Location = new Point(12, 368), Size = new Size(480, 18), ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f, FontStyle.Italic), Text = "Loading…" };
                picker.btnOuOk = new Button { Text = "  Add Groups", Width = 110, Height = 28, Location = new Point(280, 395), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 80, 160), ForeColor = Color.White, Font = new Font("Segoe UI", 9f), Enabled = false, DialogResult = DialogResult.OK }; picker.btnOuOk.FlatAppearance.BorderSize = 0;
                var btnOuCancel = new Button { Text = "Cancel", Width = 90, Height = 28, Location = new Point(398, 395), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(180, 60, 60), ForeColor = Color.White, Font = new Font("Segoe UI", 9f), DialogResult = DialogResult.Cancel }; btnOuCancel.FlatAppearance.BorderSize = 0;
                dlg.AcceptButton = picker.btnOuOk; dlg.CancelButton = btnOuCancel;
                dlg.Controls.AddRange(new Control[] { lbl, picker.tvOu, picker.lblOuStatus, picker.btnOuOk, btnOuCancel });
                // Children are loaded lazily. A node whose only child is the "__loading__"
                // placeholder has that child removed on first expand and gets its real children
                // from LdapService.GetOuChildren, using the node's Tag as the parent DN (an empty
                // string when the Tag is not a string). Later expands find real children and fetch
                // nothing. A failed fetch leaves a single error node, which is not a placeholder,
                // so it is not retried. The call runs synchronously on the UI thread.
                picker.tvOu.BeforeExpand += (_, e) => { var n = e.Node; if (n.Nodes.Count == 1 && n.Nodes[0].Text == "__loading__") { n.Nodes.Clear(); var p = n.Tag as string ?? ""; try { foreach (var c in LdapService.GetOuChildren(p)) n.Nodes.Add(CreateOuTreeNode(c)); } catch (Exception ex) { n.Nodes.Add(new TreeNode("Error: " + ex.Message)); } } };
                picker.tvOu.AfterSelect += picker.OnOuAfterSelect;
                // The Load handler runs before the dialog first appears, so it can fill the tree
                // while "Loading…" is shown.
                dlg.Load += picker.OnOuPickerLoad;
                if (appSection.gjy.gcc.fzg._userSettings.DarkMode) ApplyDarkModeWalk(dlg);
                // The DN is read from the selected node's Tag as the dialog closes (Mono's TreeView
                // has no selected node once it has closed). A node with no string Tag, such as an
                // error node, gives an empty DN and the method returns without searching.
                dlg.FormClosing += (_, _) => picker.selectedDn = picker.tvOu.SelectedNode?.Tag as string ?? "";
                if (dlg.ShowDialog(appSection.gjy.gcc.fzg) != DialogResult.OK) return;
                if (string.IsNullOrEmpty(picker.selectedDn)) return;
                // The browse button is disabled during the OU search, and the finally block
                // restores it on every path, including the early return for an empty result and
                // any exception.
                btnBrowseGrpOu.Enabled = false; btnBrowseGrpOu.Text = "  Loading…";
                lblGrpStatus.Text = "Searching groups in OU…"; lblGrpStatus.ForeColor = Color.Gray;
                try
                {
                    // FindGroupsInOu runs on a thread-pool thread, and saving resumes on the UI
                    // thread after the await.
                    var found = await Task.Run(picker.FindGroupsInOu);
                    if (found.Count == 0) { lblGrpStatus.Text = "No groups found in that OU."; lblGrpStatus.ForeColor = Color.FromArgb(160, 80, 0); return; }
                    // Each group is saved and audited with Source=BrowseOU. A failed save is
                    // written to AppLogger and the loop continues with the next group.
                    foreach (var (n, desc, dn) in found) { try { AppSettings.SavePkiGroup(n, dn, desc, false); } catch (Exception ex) { AppLogger.Error($"SavePkiGroup [{n}] failed: {ex.Message}"); } AuditService.Log("AddPkiGroup", "Group=" + n, "DN=" + dn + "; Source=BrowseOU", true); }
                    appSection.gjy.gcc.fzg.RefreshPkiGroupsList();
                    // The reported count is found.Count, so it counts the groups returned by the
                    // search rather than the saves that succeeded.
                    lblGrpStatus.Text = $"{found.Count} group(s) added from OU.";
                    lblGrpStatus.ForeColor = Color.FromArgb(20, 100, 20);
                }
                catch (Exception ex) { lblGrpStatus.Text = "Error: " + ex.Message; lblGrpStatus.ForeColor = Color.FromArgb(160, 30, 30); }
                finally { btnBrowseGrpOu.Enabled = true; btnBrowseGrpOu.Text = "  📁  Browse OU…"; }
            }
        }

        private sealed partial class GroupSearchPickerFields
        {
            public bool isOuMode;
            public string value;
            public ListView lvSel;
            public Label lblSelCount;
            public List<(string Name, string Description, string Dn)> found;
            public Button btnSelAdd;
            public Button btnSelAll;
            public Button btnSelCancel;
            public Panel pnlBottom;
        }
    }

    public partial class MainForm
    {
        // The group editor's closure (decompiled mv) is the same class as GroupPermControls; appSection is
        // its link to the App Settings closure.
        private sealed partial class GroupPermControls
        {
            public AppSettingsSectionScope appSection;
        }
    }
}
