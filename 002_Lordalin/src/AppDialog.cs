using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lordalin;

/// <summary>
/// Drop-in replacement for MessageBox.Show that renders through the app's own
/// dark/light theme instead of the OS chrome.
/// </summary>
internal static class AppDialog
{
    /// <param name="darkMode">
    /// Pass <c>MainForm.DarkMode</c> at the call site. Services don't have
    /// access to the app-wide flag, so view + service layers both need this
    /// threaded through as a parameter.
    /// </param>
    public static DialogResult Show(
        IWin32Window? owner,
        string message,
        string title,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon    icon    = MessageBoxIcon.Information,
        MessageBoxDefaultButton defaultBtn = MessageBoxDefaultButton.Button1,
        bool darkMode = false)
    {
        // The dialog is disposed when Show returns, and its result has been read by then.
        using var dlg = new AppDialogForm(message, title, buttons, icon, defaultBtn, darkMode);
        // Without an owner, CenterParent has no parent to center on.
        return owner is not null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
    }
}

internal sealed class AppDialogForm : Form
{
    public AppDialogForm(
        string message,
        string title,
        MessageBoxButtons buttons,
        MessageBoxIcon    icon,
        MessageBoxDefaultButton defaultBtn,
        bool darkMode)
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition   = FormStartPosition.CenterParent;
        MaximizeBox     = false;
        MinimizeBox     = false;
        ShowInTaskbar   = false;
        Text            = "Lordalin";
        Font            = new Font("Segoe UI", 9f);
        BackColor       = Color.FromArgb(240, 244, 252);

        // Accent color keyed to icon.
        var accent = icon switch
        {
            MessageBoxIcon.Error   or MessageBoxIcon.Stop => Color.FromArgb(160, 40, 40),
            MessageBoxIcon.Warning                         => Color.FromArgb(140, 90, 0),
            _                                              => Color.FromArgb(30, 60, 120),
        };
        var buttonAccent = icon switch
        {
            MessageBoxIcon.Error   or MessageBoxIcon.Stop => Color.FromArgb(180, 40, 40),
            MessageBoxIcon.Warning                         => Color.FromArgb(200, 140, 0),
            _                                              => Color.FromArgb(44, 100, 170),
        };

        // Thin accent strip along the top edge.
        var stripPanel = new Panel
        {
            Location  = new Point(0, 0),
            Size      = new Size(440, 4),
            BackColor = buttonAccent,
        };

        var titleLabel = new Label
        {
            Text      = title,
            Location  = new Point(18, 14),
            Size      = new Size(404, 24),
            Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = accent,
        };

        var messageFont = new Font("Segoe UI", 9f);
        // The text is measured at the label's 404px width with word wrap, so the label grows to
        // fit. The extra 4px keeps the last line from being clipped.
        var measured = TextRenderer.MeasureText(message, messageFont,
            new Size(404, int.MaxValue), TextFormatFlags.WordBreak);
        var messageLabel = new Label
        {
            Text      = message,
            Location  = new Point(18, 44),
            Size      = new Size(404, measured.Height + 4),
            Font      = messageFont,
            ForeColor = Color.FromArgb(60, 60, 80),
        };

        var btnSpecs = buttons switch
        {
            MessageBoxButtons.YesNo            => new[] { ("Yes", DialogResult.Yes), ("No", DialogResult.No) },
            MessageBoxButtons.YesNoCancel      => new[] { ("Yes", DialogResult.Yes), ("No", DialogResult.No), ("Cancel", DialogResult.Cancel) },
            MessageBoxButtons.RetryCancel      => new[] { ("Retry", DialogResult.Retry), ("Cancel", DialogResult.Cancel) },
            MessageBoxButtons.OKCancel         => new[] { ("OK", DialogResult.OK), ("Cancel", DialogResult.Cancel) },
            MessageBoxButtons.AbortRetryIgnore => new[] { ("Abort", DialogResult.Abort), ("Retry", DialogResult.Retry), ("Ignore", DialogResult.Ignore) },
            _                                  => new[] { ("OK", DialogResult.OK) },
        };

        // Bottom button row height is 42px (28 btn + 14 padding). The row starts
        // 18px below the message label.
        int labelBottom = messageLabel.Bottom + 18;
        int buttonRowHeight = 28;
        int rowTotalHeight  = buttonRowHeight + 14;

        // Right-align N buttons: first button's left edge sized so
        // N * 88 + (N-1) * 8 ends exactly at x = 422.
        int btnWidth = 88;
        int btnGap   = 8;
        int rowRight = 422;
        // This is worked out for each button count. With 3 buttons the span is 3*88 + 2*8 = 280,
        // so the first button's left edge is 142 and the last button ends at 422, leaving an 18px
        // right margin like the left one.
        int totalBtnSpan = btnSpecs.Length * btnWidth + (btnSpecs.Length - 1) * btnGap;
        int firstBtnLeft = rowRight - totalBtnSpan;

        ClientSize = new Size(440, labelBottom + rowTotalHeight);

        Controls.Add(stripPanel);
        Controls.Add(titleLabel);
        Controls.Add(messageLabel);

        for (int i = 0; i < btnSpecs.Length; i++)
        {
            var (text, result) = btnSpecs[i];
            // Only indexes 0 to 2 can be the default. A default button beyond the button count,
            // such as Button3 with YesNo, sets no AcceptButton.
            bool isDefault =
                (i == 0 && defaultBtn == MessageBoxDefaultButton.Button1) ||
                (i == 1 && defaultBtn == MessageBoxDefaultButton.Button2) ||
                (i == 2 && defaultBtn == MessageBoxDefaultButton.Button3);

            var btn = new Button
            {
                Text         = text,
                DialogResult = result,
                Location     = new Point(firstBtnLeft + i * (btnWidth + btnGap), labelBottom),
                Size         = new Size(btnWidth, 28),
                FlatStyle    = FlatStyle.Flat,
                BackColor    = isDefault ? Color.FromArgb(44, 100, 170) : Color.FromArgb(150, 155, 170),
                ForeColor    = Color.White,
                Font         = new Font("Segoe UI", 9f),
            };
            btn.FlatAppearance.BorderSize = 0;

            if (isDefault) AcceptButton = btn;
            Controls.Add(btn);
        }

        // ESC maps to the last button that carries a dialog result.
        CancelButton = Controls.OfType<Button>().LastOrDefault(b => b.DialogResult != DialogResult.None);

        // Language is applied before the dark theme, and both run after the layout is fixed.
        // Translated captions do not resize the message label or the buttons.
        Helpers.Lang.ApplyTo(this);

        // Run the same recursive dark-theme pass MainForm uses, so buttons,
        // panels, and labels all pick up BackColor/ForeColor from the
        // palette rather than the hardcoded colors above.
        if (darkMode) MainForm.ApplyDarkModeWalk(this);
    }
}
