/*
 * Provides two modal WinForms dialogs built in code. The first is an info box whose height fits
 * its measured text. The second is a progress dialog: it runs a caller-supplied job on a
 * thread-pool task, passes step updates back to the UI thread with BeginInvoke, and fills in the
 * outcome list only once the job returns. A shared runComplete flag, set on the UI thread, decides
 * whether closing the progress dialog asks for confirmation first. When dark mode is requested,
 * each dialog is handed to MainForm.ApplyDarkModeWalk after it is fully built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lordalin.Views
{
    /// <summary>
    /// Small shared styling helpers for Acme provisioning dialogs.
    /// </summary>
    internal static class AcmeUi
    {
        /// <summary>
        /// Used as the text colour for the info message and for the progress step label.
        /// </summary>
        internal static readonly Color HeaderBlue = Color.FromArgb(30, 60, 120);
        internal static readonly Color HintGray = Color.FromArgb(110, 110, 130);

        /// <summary>
        /// Gives a button a borderless flat look with bold white text on the given colour; both
        /// dialogs use it for their single green button.
        /// </summary>
        internal static void StyleBtn(Button b, Color back)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = back;
            b.ForeColor = Color.White;
            b.Cursor = Cursors.Hand;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }

        /// <summary>
        /// Themed replacement for MessageBox.Show(text, title) — a white body with a single OK button
        /// instead of the stock OS alert.
        /// </summary>
        internal static void ShowStyledInfo(IWin32Window owner, bool darkMode, string title, string message)
        {
            // The using disposes the form after ShowDialog returns; the 640x60 size is provisional
            // and is replaced once the message has been measured.
            using var dlg = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowIcon = false,
                ShowInTaskbar = false,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9.5f),
                ClientSize = new Size(640, 60),
            };

            var txt = new TextBox
            {
                Text = message,
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = HeaderBlue,
                Dock = DockStyle.Fill,
            };
            // The text width is the 640 px body minus the body's 18 px left and right padding,
            // which is 604 px.
            int textWidth = 640 - 18 - 18;
            int textHeight;
            // Measures the message wrapped at 604 px in the dialog font, then adds 12 px of slack.
            using (var g = dlg.CreateGraphics())
                textHeight = (int)Math.Ceiling(g.MeasureString(message, dlg.Font, textWidth).Height) + 12;
            // Clamps the body height to 56–460 px; for example, a measured height of 100 gives
            // textHeight 112 and bodyH 136, so the client area is 188 px high, and anything taller
            // than the cap scrolls.
            int bodyH = Math.Min(Math.Max(textHeight + 24, 56), 460);

            var btnOk = new Button { Text = "OK", Width = 96, Height = 30, DialogResult = DialogResult.OK };
            StyleBtn(btnOk, Color.FromArgb(40, 110, 60));

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                BackColor = Color.FromArgb(245, 247, 252),
            };
            var body = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(18, 16, 18, 8),
            };
            body.Controls.Add(txt);
            dlg.ClientSize = new Size(640, bodyH + footer.Height);
            // Right-aligns the button 16 px from the edge; y=11 centres a 30 px button in the 52
            // px footer.
            btnOk.Location = new Point(dlg.ClientSize.Width - btnOk.Width - 16, 11);
            btnOk.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            footer.Controls.Add(btnOk);
            // Adding the Fill body before the Bottom footer lets WinForms dock the footer first,
            // so the body fills only the space left above it.
            dlg.Controls.Add(body);
            dlg.Controls.Add(footer);
            dlg.AcceptButton = btnOk;
            // Escape is bound to the same OK button, so every way of dismissing the dialog returns
            // OK.
            dlg.CancelButton = btnOk;
            if (darkMode) MainForm.ApplyDarkModeWalk(dlg);

            dlg.ShowDialog(owner);
        }

        /// <summary>
        /// Runs a list of ActionResult-producing Deploy(..., log) calls on a background thread with a
        /// marquee progress bar / step counter and a scrolling log, then shows the full result
        /// list once the work completes rather than as it happens.
        /// </summary>
        internal static List<T> RunActionsWithProgress<T>(
            IWin32Window owner, bool darkMode, string windowTitle, string runningNoun,
            Func<Action<int, int, string>, List<T>> run, Func<T, (bool Ok, string Name, string Detail)> render)
        {
            // Filled only on the UI thread inside Finish, so it stays empty if the job throws or
            // the dialog closes before completion.
            var results = new List<T>();
            // Declared outside the try so the finally block can dispose whatever was created.
            Form? dlg = null;
            try
            {
                dlg = new Form
                {
                    Text = windowTitle,
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MinimizeBox = false,
                    MaximizeBox = false,
                    ControlBox = true,
                    ShowIcon = false,
                    ShowInTaskbar = false,
                    BackColor = Color.White,
                    Font = new Font("Segoe UI", 9.5f),
                    ClientSize = new Size(600, 340),
                };

                var top = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.White };
                var lblStep = new Label
                {
                    Location = new Point(16, 12),
                    Size = new Size(568, 22),
                    AutoEllipsis = true,
                    ForeColor = HeaderBlue,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Text = "Starting…",
                };
                // Marquee style while running because the total is not known in advance; Finish
                // switches it to a full continuous bar.
                var bar = new ProgressBar
                {
                    Location = new Point(16, 42),
                    Size = new Size(568, 16),
                    Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 30,
                };
                top.Controls.AddRange(new Control[] { lblStep, bar });

                var log = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    WordWrap = false,
                    ScrollBars = ScrollBars.Both,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.White,
                    Font = new Font("Consolas", 9f),
                };

                var footer = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 52,
                    BackColor = Color.FromArgb(245, 247, 252),
                };
                var btnClose = new Button
                {
                    Text = "Close", Width = 96, Height = 30, DialogResult = DialogResult.OK, Enabled = true,
                };
                StyleBtn(btnClose, Color.FromArgb(40, 110, 60));
                btnClose.Location = new Point(dlg.ClientSize.Width - btnClose.Width - 16, 11);
                btnClose.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                footer.Controls.Add(btnClose);

                // Docking follows the same order rule: the Fill log is added first, and the footer
                // and top panel then claim their edges.
                dlg.Controls.Add(log);
                dlg.Controls.Add(footer);
                dlg.Controls.Add(top);
                dlg.AcceptButton = btnClose;

                if (darkMode) MainForm.ApplyDarkModeWalk(dlg);

                // Written only inside the BeginInvoke callback and read by FormClosing, so both
                // accesses run on the UI thread.
                bool runComplete = false;

                void AppendLog(string s) => log.AppendText(s + "\r\n");

                // Posts its completion work to the UI thread; it returns early if the dialog has
                // no handle, and an exception from BeginInvoke (for example, if the form was torn
                // down mid-call) is swallowed.
                void Finish(Action populate)
                {
                    if (!dlg.IsHandleCreated) return;
                    try
                    {
                        dlg.BeginInvoke(new Action(() =>
                        {
                            bar.Style = ProgressBarStyle.Continuous;
                            bar.Maximum = 1;
                            bar.Value = 1;
                            populate();
                            runComplete = true;
                            btnClose.Focus();
                        }));
                    }
                    catch { }
                }

                // While work is still running, closing asks for confirmation with No as the
                // default; any answer but Yes cancels the close. Once runComplete is set, the
                // dialog closes without asking.
                dlg.FormClosing += (_, e) =>
                {
                    if (!runComplete)
                    {
                        var ask = MessageBox.Show(dlg,
                            $"{runningNoun} is still running. Close this window anyway?\n\n" +
                            "Actions already underway are not rolled back — check AD and this host before re-running.",
                            $"{runningNoun} in progress", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                        if (ask != DialogResult.Yes) e.Cancel = true;
                    }
                };

                // The job starts on Shown, so the window handle already exists when the first
                // BeginInvoke arrives; ShowDialog keeps pumping messages while the task runs.
                dlg.Shown += (_, _) => Task.Run(() =>
                {
                    try
                    {
                        // The callback receives the completed count, the total and a message; for
                        // example, done=2 and total=5 shows "Step 3 of 5", done=5 and total=5 is
                        // capped to "Step 5 of 5", and total=0 shows the message alone.
                        var r = run((done, total, msg) =>
                        {
                            if (!dlg.IsHandleCreated) return;
                            try
                            {
                                dlg.BeginInvoke(new Action(() =>
                                {
                                    lblStep.Text = total > 0 ? $"Step {Math.Min(done + 1, total)} of {total}: {msg}" : msg;
                                }));
                            }
                            catch { }
                        });
                        Finish(() =>
                        {
                            // Copies the outcomes into the list that is returned after the dialog
                            // closes.
                            results.AddRange(r);
                            // render is called once here to count successes and again below for
                            // each log line, so it should give the same answer each time.
                            int ok = r.Count(x => render(x).Ok);
                            lblStep.Text = ok == r.Count
                                ? $"Complete — {ok} of {r.Count} action(s) succeeded."
                                : $"Finished with errors — {ok} of {r.Count} action(s) succeeded.";
                            foreach (var res in r)
                            {
                                var (rOk, rName, rDetail) = render(res);
                                AppendLog($"{(rOk ? "[OK] " : "[FAIL]")} {rName}\r\n        {rDetail}\r\n");
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // A faulted job is logged and reported in the dialog; results stays empty,
                        // and the Close button still works because Finish marks the run complete.
                        Services.AppLogger.Error($"AcmeProvisioning progress dialog ({windowTitle}): worker faulted: {ex.Message}");
                        Finish(() =>
                        {
                            lblStep.Text = $"{windowTitle} did not complete.";
                            AppendLog($"[FAIL] {windowTitle}\r\n        {ex.Message}\r\n");
                        });
                    }
                });

                // Blocks until the user closes the dialog, then returns whatever Finish has added
                // by that point.
                dlg.ShowDialog(owner);
                return results;
            }
            finally
            {
                dlg?.Dispose();
            }
        }
    }
}
