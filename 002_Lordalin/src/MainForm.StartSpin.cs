/*
 * Shows and hides a spinner panel over _pnlGridWrap, placing it horizontally centred and 10 pixels
 * above the wrapper's bottom edge, with its top edge clamped to zero.
 */
using System.Drawing;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // ─── Stats spin animation ────────────────────────────────────────────
        private void CenterStatsSpin(Panel statsSpin)
        {
            int x = (_pnlGridWrap.ClientSize.Width  - statsSpin.Width) / 2;
            // For example, a 300-pixel-high wrapper and a 40-pixel spinner give y = 250; if the
            // spinner is taller than the wrapper, y becomes 0.
            int y = (_pnlGridWrap.ClientSize.Height - statsSpin.Height) - 10;
            if (y < 0) y = 0;
            statsSpin.Location = new Point(x, y);
        }

        private void AttachStatsSpinCentering(Panel statsSpin)
        {
            // Each call adds another handler, and none is removed here.
            _pnlGridWrap.SizeChanged += (_, _) => CenterStatsSpin(statsSpin);
        }

        private void StartStatsSpin(Panel statsSpin, System.Windows.Forms.Timer statsSpinTimer)
        {
            CenterStatsSpin(statsSpin);
            statsSpin.BringToFront();
            statsSpin.Visible = true;
            statsSpinTimer.Start();
        }

        private void StopStatsSpin(Panel statsSpin, System.Windows.Forms.Timer statsSpinTimer)
        {
            statsSpinTimer.Stop();
            statsSpin.Visible = false;
        }
    }
}
