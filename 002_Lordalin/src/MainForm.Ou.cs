/*
 * Two small classes hold state for UI event handlers. OuBrowserPicker loads the domain root and
 * its top-level OUs into a tree, with the LDAP calls running outside the UI thread. It enables OK
 * only when the selected node carries a DN and looks up groups under selectedDn. FilterRuleCopier
 * adds a new rule row to its owner, copied from a captured rule.
 */
using System;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;
using System.Drawing;
using System.Threading.Tasks;
using System.Collections.Generic;
using DrawingPoint = System.Drawing.Point;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed class OuBrowserPicker
        {
            public Button btnOuOk = null!; public Label lblOuStatus = null!;
            public TreeView tvOu = null!; public string selectedDn = null!;
            internal void OnOuAfterSelect(object? sender, TreeViewEventArgs e)
            {
                // A node without a non-empty string Tag cannot be confirmed. The status label
                // shows the selected DN, or clears when there is none.
                btnOuOk.Enabled = e.Node?.Tag is string dn && !string.IsNullOrEmpty(dn);
                lblOuStatus.Text = e.Node?.Tag as string ?? "";
            }
            /// <summary>
            /// async void because it is an event handler. The LDAP calls run on the thread pool,
            /// the tree is built after each await, and any failure is written to the status label
            /// instead of escaping.
            /// </summary>
            internal async void OnOuPickerLoad(object? sender, EventArgs e)
            {
                try
                {
                    var (domainName, rootDn) = await Task.Run(LdapService.GetDomainRoot);
                    var children = await Task.Run(() => LdapService.GetOuChildren(rootDn));
                    // The root node is tagged with the root DN so the domain itself can be
                    // selected.
                    var rootNode = new TreeNode(domainName) { Tag = rootDn, ForeColor = Color.FromArgb(30, 60, 120) };
                    rootNode.NodeFont = new Font(tvOu.Font, FontStyle.Bold);
                    foreach (var child in children) rootNode.Nodes.Add(MainForm.BuildOuTreeNode(child));
                    tvOu.Nodes.Add(rootNode);
                    rootNode.Expand();
                    lblOuStatus.Text = $"{children.Count} top-level OU(s) in {domainName}.";
                }
                catch (Exception ex) { lblOuStatus.Text = "Failed to load AD: " + ex.Message; }
            }
            internal System.Collections.Generic.List<(string, string, string)> FindGroupsInOu() { return LdapService.FindGroupsByOu(selectedDn); }
        }
        private sealed class FilterRuleCopier
        {
            public FilterRule capturedRule = null!; public MainForm.GroupPermControls owner = null!;
            /// <summary>
            /// Builds a fresh FilterRule from the five copied fields, so the new row does not share
            /// the captured instance. Any other property keeps its default value.
            /// </summary>
            internal void OnClick(object? sender, EventArgs e) { owner.BuildRuleRow_FromStored(new FilterRule { Action = capturedRule.Action, Field = capturedRule.Field, Operator = capturedRule.Operator, Value = capturedRule.Value, Label = capturedRule.Label }); }
        }
    }
}
