/*
 * Supports a checkable list of directory groups, found either under an OU or by a name filter
 * depending on isOuMode. FindGroups returns matches for value, and found is the list that the
 * count label measures against. Check changes refresh the count label and the Add button. The
 * toggle button checks or unchecks every row, and the bottom panel's layout handler keeps its
 * three buttons right-aligned.
 */
using System;
using System.Windows.Forms;
using Lordalin.Models;
using System.Drawing;
using DrawingPoint = System.Drawing.Point;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed partial class GroupSearchPicker
        {
            public bool isOuMode;
            public string value = "";
            public System.Collections.Generic.List<(string sam, string distinguishedName, string displayName)> found = new();
            public ListView lvSel = null!;
            public Label lblSelCount = null!;
            public Button btnSelAdd = null!;
            public Button btnSelAll = null!;
            public Button btnSelCancel = null!;
            public Panel pnlBottom = null!;

            internal System.Collections.Generic.List<(string sam, string distinguishedName, string displayName)> FindGroups() { return isOuMode ? Lordalin.Services.LdapService.FindGroupsByOu(value) : Lordalin.Services.LdapService.FindGroupsByNameFilter(value); }
            internal void UpdateSelectionCount()
            {
                int sel = lvSel.CheckedItems.Count;
                // For example, 3 checked rows out of 12 found gives "3 of 12 selected" and enables
                // Add; 0 checked disables Add.
                lblSelCount.Text = $"{sel} of {found.Count} selected";
                btnSelAdd.Enabled = sel > 0;
            }
            internal void OnItemChecked(object? sender, ItemCheckedEventArgs e) => UpdateSelectionCount();
            internal void OnToggleAll(object? sender, EventArgs e)
            {
                // If every row is already checked, all rows are unchecked; otherwise all are
                // checked. An empty list counts as not all checked. The button text then names the
                // opposite action.
                bool allChk = lvSel.Items.Count > 0 && lvSel.CheckedItems.Count == lvSel.Items.Count;
                foreach (ListViewItem item in lvSel.Items) item.Checked = !allChk;
                btnSelAll.Text = allChk ? "  ✓  Check All" : "  □  Uncheck All";
            }
            internal void OnBottomLayout(object? sender, LayoutEventArgs e)
            {
                // Places the buttons right to left with an 8 px right margin and 6 px gaps. For
                // example, a panel 400 wide with a 90-wide Cancel and a 90-wide Add puts Cancel's
                // left edge at 302 and Add's at 206.
                btnSelCancel.Location = new DrawingPoint(pnlBottom.Width - btnSelCancel.Width - 8, 8);
                btnSelAdd.Location = new DrawingPoint(btnSelCancel.Left - btnSelAdd.Width - 6, 8);
                btnSelAll.Location = new DrawingPoint(btnSelAdd.Left - btnSelAll.Width - 6, 8);
            }
        }
    }
}
