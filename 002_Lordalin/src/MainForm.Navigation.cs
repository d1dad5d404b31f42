using Lordalin.Helpers;
namespace Lordalin;

public partial class MainForm
{
    // ── Flyout panel state ───────────────────────────────────────────
    private Panel pnlFlyout;
    /// <summary>
    /// The border panel is kept when flyout contents are cleared, so it stays in place between
    /// flyouts.
    /// </summary>
    private Panel pnlFlyoutBorder;

    // ── Show a flyout form as a child of the right area ──

    private void ShowFlyout(Control form)
    {
        // Dispose old flyout content
        for (int i = pnlFlyout.Controls.Count - 1; i >= 0; i--)
        {
            // Removal runs from the last index down so that removing one control does not shift
            // the ones still to be checked.
            if (pnlFlyout.Controls[i] == pnlFlyoutBorder) continue;
            pnlFlyout.Controls.RemoveAt(i);
        }

        // Position form fills the content area
        form.Dock = DockStyle.Fill;
        // The form is added before localisation and dark mode so both walks reach it in the
        // flyout's control tree.
        pnlFlyout.Controls.Add(form);

        // Apply localization
        Lang.ApplyTo(form);

        // Apply dark mode if enabled
        if (_userSettings.DarkMode)
            ApplyDarkModeWalk(pnlFlyout);

        // Open the flyout
        pnlFlyout.Width = 500;
        // Brings the flyout to the front so it draws over the rest of the form.
        pnlFlyout.BringToFront();
    }

    /// <summary>
    /// Setting the width to zero hides the flyout, and its content is removed as well, so the next
    /// ShowFlyout starts from an empty panel.
    /// </summary>
    private void HideFlyout()
    {
        pnlFlyout.Width = 0;
        for (int i = pnlFlyout.Controls.Count - 1; i >= 0; i--)
        {
            if (pnlFlyout.Controls[i] == pnlFlyoutBorder) continue;
            pnlFlyout.Controls.RemoveAt(i);
        }
    }
}
