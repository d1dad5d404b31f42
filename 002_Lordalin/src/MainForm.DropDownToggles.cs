using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lordalin
{
    // Pure UI-behaviour helpers with no MainForm dependency.
    public partial class MainForm : Form
    {
        /// <summary>
        /// Clicking the button while its drop-down is open closes it instead of reopening, so the
        /// button acts as a toggle.
        /// </summary>
        static void ToggleCfBtnDropDown(ToolStripDropDownButton btn)
        {
            if (btn.DropDown.Visible)
            {
                btn.DropDown.Close();
                return;
            }
            // ShowDropDown runs first so the popup exists and is sized; a ContextMenuStrip is then
            // re-shown at a position chosen from the screen's free space.
            btn.ShowDropDown();
            if (btn.DropDown is ContextMenuStrip popup)
            {
                var sb = popup.SourceControl ?? popup;
                var btnRect = sb.RectangleToScreen(sb.ClientRectangle);
                Rectangle workArea;
                // Screen lookup can throw for odd rectangles; the primary working area is the
                // fallback.
                try { workArea = Screen.FromRectangle(btnRect).WorkingArea; }
                catch { workArea = SystemInformation.WorkingArea; }
                // PreferredSize can report zero height before layout, so the current Height is
                // used then.
                int popupH = popup.PreferredSize is { Height: > 0 } ph ? ph.Height : popup.Height;
                // The 2-pixel slack lets a popup that ends just past the work area still open
                // downward.
                if (btnRect.Bottom + popupH <= workArea.Bottom + 2)
                    popup.Show(sb, new System.Drawing.Point(0, sb.Height), ToolStripDropDownDirection.BelowRight);
                else
                    popup.Show(sb, new System.Drawing.Point(0, 0), ToolStripDropDownDirection.AboveRight);
            }
        }

        static void ToggleIssuerPicker(IssuerPickerControl picker, Button btn)
        {
            // The picker is added to pnlRealContent, which is one panel level
            // above the button's parent (pnlFilterContent).  Convert the button
            // position to pnlRealContent coordinates so the picker appears
            // directly below the button rather than at the top of the panel.
            if (picker.Visible) { picker.Visible = false; return; }
            // A picker with no parent has no coordinate space to place into, so it stays hidden.
            var parent = picker.Parent;
            if (parent == null) return;
            // Button coordinates are relative to its own parent; converting through screen space
            // maps them into the picker's parent even across panel levels.
            var pt = btn.Parent?.PointToScreen(new System.Drawing.Point(btn.Left, btn.Bottom)) ?? new System.Drawing.Point(btn.Left, btn.Bottom);
            var client = parent.PointToClient(pt);
            // The picker never shrinks below the button width.
            picker.MinimumSize = new System.Drawing.Size(btn.Width, 0);
            picker.Location = new System.Drawing.Point(client.X, client.Y);
            picker.Width = btn.Width;
            picker.Visible = true;
            // Brought to front so sibling controls in the shared panel do not cover it.
            picker.BringToFront();
        }
    }
}
