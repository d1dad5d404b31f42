using System.Drawing;
using System.Windows.Forms;

namespace Lordalin.GUI;

/// <summary>
/// Confirmation shown before audit log rows are written to a CSV file: the file holds actors,
/// machines, targets and details in plain text. OK continues to the file picker.
/// </summary>
internal sealed class LogExportDialog : Form
{
    public LogExportDialog()
    {
        Text = "Export Audit Log";
        Size = new Size(460, 210);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 9f);

        var lbl = new Label
        {
            Text = "The exported CSV file contains audit log entries (actor, machine, action, target and " +
                   "details) in plain text.\n\nStore it where only authorised staff can read it. " +
                   "The export itself is recorded in the audit log.",
            Location = new Point(16, 14),
            Size = new Size(412, 96),
        };
        var btnOk = new Button { Text = "Export…", Size = new Size(90, 28), Location = new Point(240, 124), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", Size = new Size(90, 28), Location = new Point(338, 124), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { lbl, btnOk, btnCancel });
        AcceptButton = btnOk;
        CancelButton = btnCancel;
    }
}
