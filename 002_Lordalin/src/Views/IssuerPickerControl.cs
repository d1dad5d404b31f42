using System.Drawing;
using System.Windows.Forms;

namespace Lordalin;

/// <summary>
/// Drop-down panel with a check box per issuing CA, shown under its filter button by
/// MainForm.ToggleIssuerPicker (which places, sizes and shows it). Starts hidden.
/// </summary>
internal sealed class IssuerPickerControl : UserControl
{
    public IssuerPickerControl()
    {
        Visible     = false;
        Height      = 160;
        BorderStyle = BorderStyle.FixedSingle;
        BackColor   = Color.White;
        Controls.Add(new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None });
    }
}
