using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lordalin.Views;

/// <summary>
/// Asks which parts of the assessment report to export and which finding severities to list.
/// Everything is ticked at first; OK needs at least one section and one severity.
/// </summary>
internal sealed class ReportSectionPickerDialog : Form
{
    /// <summary>The report's parts, one per kind of data the export receives.</summary>
    public static readonly string[] Sections =
    {
        "Executive Summary", "Findings", "Previous Assessment Comparison", "Certificate Statistics",
        "PKI Infrastructure", "Certificate Templates", "Server Collections",
    };

    /// <summary>Finding severities as the assessment labels them.</summary>
    public static readonly string[] Severities =
    {
        "Critical", "High", "Moderate", "Low", "Informational", "Good", "Risk Accepted", "NA",
    };

    public HashSet<string> SelectedSections { get; } = new(Sections);
    public HashSet<string> SelectedSeverities { get; } = new(Severities);

    public ReportSectionPickerDialog()
    {
        Text = "Export Assessment — Report Contents";
        Size = new Size(520, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 9f);

        CheckedListBox MakeList(string caption, string[] items, int x)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(x, 12), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
            var clb = new CheckedListBox { Location = new Point(x, 36), Size = new Size(230, 230), CheckOnClick = true };
            foreach (var i in items) clb.Items.Add(i, true);
            Controls.Add(clb);
            return clb;
        }
        var clbSections = MakeList("Sections", Sections, 12);
        var clbSeverities = MakeList("Severities", Severities, 260);

        var btnOk = new Button { Text = "Export…", Size = new Size(90, 28), Location = new Point(302, 300), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", Size = new Size(90, 28), Location = new Point(400, 300), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { btnOk, btnCancel });
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        void Sync()
        {
            SelectedSections.Clear();
            SelectedSections.UnionWith(clbSections.CheckedItems.Cast<string>());
            SelectedSeverities.Clear();
            SelectedSeverities.UnionWith(clbSeverities.CheckedItems.Cast<string>());
            btnOk.Enabled = SelectedSections.Count > 0 && SelectedSeverities.Count > 0;
        }
        // ItemCheck fires before the item's state changes, so the lists are read after it.
        clbSections.ItemCheck += (_, _) => BeginInvoke(new System.Action(Sync));
        clbSeverities.ItemCheck += (_, _) => BeginInvoke(new System.Action(Sync));
    }
}
