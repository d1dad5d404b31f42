/*
 * Handles the accept-risk menu item for one captured finding by passing it to the form's
 * AcceptOverviewRisk through the owner chain overview.outer.fin.ffp.
 */
using Lordalin.Helpers;
using Lordalin.Services;
using System;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed class AcceptRiskMenuScope
        {
            public PkiRiskFinding capturedFinding;
            public FindingRowMenuScope owner;

            public AcceptRiskMenuScope() { }
            internal void OnAcceptClick(System.Object sender, System.EventArgs e)
            {
                owner.overview.outer.fin.ffp.AcceptOverviewRisk(capturedFinding);
            }
        }
    }
}
