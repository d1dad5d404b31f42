/*
 * Keeps the assessment overlay covering a detail panel below its top-docked header whenever that
 * panel resizes, doing nothing while the overlay is hidden.
 */
using Lordalin.Helpers;
using System;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed class AssessDetailScope
        {
            public string name;
            public System.Windows.Forms.Panel detail;
            public AssessmentPageScope assessment;

            public AssessDetailScope() { }
            internal void OnDetailResize(object sender, System.EventArgs e)
            {
                if (!assessment.ffp._pnlAssessOverlay.Visible) return;
                // The header height is the sum of all Top-docked children, so headers of 40 and 30
                // pixels place the overlay at y=70 with the panel's height minus 70.
                int headerH = ((System.Windows.Forms.Control)detail).Controls.OfType<System.Windows.Forms.Control>().Where(c => c.Dock == System.Windows.Forms.DockStyle.Top).Sum(c => c.Height);
                assessment.ffp._pnlAssessOverlay.SetBounds(0, headerH, ((System.Windows.Forms.Control)detail).Width, ((System.Windows.Forms.Control)detail).Height - headerH);
            }
        }
    }
}
