/*
 * Nested helper types for MainForm: borderless-window resize handles, a transparent overlay panel,
 * a tab control that paints its own dark tab strip, plain data holders for combo entries, CRL
 * entries, gMSA account details and NDES registry readings, and a message filter that logs clicks.
 * EdgeResizer passes mouse-down on its area to the owning form, so Windows runs the resize loop
 * for the whole form. The click filter only observes messages and never consumes them.
 */
using System.Runtime.InteropServices;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// A transparent strip placed along a form edge or corner. It reports a fixed hit-test code
        /// so Windows shows the matching resize cursor and resizes the parent form when dragged.
        /// </summary>
        sealed class EdgeResizer : Panel
        {
            readonly int _ht;
            public EdgeResizer(int htCode, Cursor dragCursor)
            {
                _ht = htCode;
                Cursor = dragCursor;
                SetStyle(ControlStyles.AllPaintingInWmPaint
                       | ControlStyles.SupportsTransparentBackColor
                       | ControlStyles.UserPaint, true);
                BackColor = Color.Transparent;
                TabStop = false;
            }

            [DllImport("user32.dll")]
            static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
            const int WM_NCHITTEST        = 0x0084;
            const int WM_NCLBUTTONDOWN    = 0x00A1;

            protected override void WndProc(ref Message m)
            {
                // Tell Windows what region of this panel the cursor is over so
                // it will draw a real edge/corner resize cursor outside the
                // client area (where .NET's Cursor property doesn't reach).
                if (m.Msg == WM_NCHITTEST)
                {
                    // Answering every hit-test with the constructor's code makes Windows treat the
                    // whole panel as that border region. This is why it then sends
                    // WM_NCLBUTTONDOWN, not a client click.
                    m.Result = (IntPtr)_ht;
                    return;
                }
                // The panel class swallows WM_NCLBUTTONDOWN on non-client
                // borders — redirect to the parent form so Windows initiates
                // the drag-resize loop itself.
                if (m.Msg == WM_NCLBUTTONDOWN)
                {
                    var f = FindForm();
                    // The original wParam (hit-test code) and lParam (screen point) are forwarded
                    // unchanged. The form's resize loop then uses the same edge and start
                    // position; if there is no form, the click is simply dropped.
                    if (f != null) SendMessage(f.Handle, WM_NCLBUTTONDOWN, m.WParam, m.LParam);
                    return;
                }
                base.WndProc(ref m);
            }

            // No painting – fully transparent so the form's gradient shows.
            protected override void OnPaint(PaintEventArgs e) { }
            /// <summary>
            /// Both paint overrides are empty, so nothing is drawn and no background is erased.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e) { }
        }

        /// <summary>
        /// ToString returns Text, so a ComboBox shows Text while the code reads Value for the
        /// selected key.
        /// </summary>
        sealed class ComboItem
        {
            public string Text  = "";
            public string Value = "";
            public override string ToString() => Text;
        }

        /// <summary>
        /// Strings and the byte array start empty rather than null, so readers can use them without
        /// null checks.
        /// </summary>
        sealed class CrlListItem
        {
            public string Label      = "";
            public string CaName     = "";
            public string Server     = "";
            public string CaConfig   = "";
            public byte[] Crl        = [];
            public bool   IsDelta;
            public string Dn         = "";
            public string SourceUrl  = "";
            public Services.CrlData Parsed;
        }

        /// <summary>
        /// Being a record, it compares by value, but the List members compare by reference. Two
        /// instances with equal-content lists are still unequal.
        /// </summary>
        sealed record GmsaInfo(
            string SamAccountName,
            string DistinguishedName,
            string Description,
            int ManagedPasswordInterval,
            List<string> ServicePrincipalNames,
            List<string> PrincipalsAllowed,
            List<string> MemberOf,
            List<string> AllowedToDelegateTo,
            bool IsDisabled,
            string ManagedBy,
            bool IsGmsa,
            string QueryError,
            string PasswordLastSet,
            bool PasswordNeverExpires,
            string AccountExpires,
            string UserPrincipalName,
            string ObjectSid,
            string HomeDirectory,
            string LogonScript,
            string LastLogon,
            int BadPwdCount,
            bool IsLockedOut,
            int UserAccountControl);

        sealed class DarkTabControl : TabControl
        {
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                // Passing empty strings to SetWindowTheme turns off the visual-style theme for
                // this control, so the classic drawing path that the owner-draw code relies on is
                // used.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetWindowTheme(Handle, "", "");
            }

            // On some Windows themes, TabControl won't invoke OnDrawItem
            // while owner-drawn, so the underlying form's dark background
            // shows through where the tabs live.  As a robust fallback we
            // own the paint pipeline: fill the whole tab-header with the
            // theme colour ourselves, then drive OnDrawItem for each tab.
            bool _inPaint;
            protected override void WndProc(ref Message m)
            {
                const int WM_ERASEBKGND = 0x0014;
                const int WM_PAINT      = 0x000F;

                // For this message wParam is the HDC. Filling it with BackColor and returning 1
                // tells Windows the background is already erased, which keeps the default light
                // fill from flashing behind the tabs.
                if (m.Msg == WM_ERASEBKGND && DrawMode == TabDrawMode.OwnerDrawFixed)
                {
                    using var g = Graphics.FromHdc(m.WParam);
                    using var brush = new SolidBrush(BackColor);
                    g.FillRectangle(brush, ClientRectangle);
                    m.Result = (IntPtr)1;
                    return;
                }

                base.WndProc(ref m);

                // The tabs are drawn again after the default paint has finished, so this drawing
                // lands on top. _inPaint stops a paint message arriving during the loop from
                // starting a second pass.
                if (m.Msg == WM_PAINT && !_inPaint && DrawMode == TabDrawMode.OwnerDrawFixed)
                {
                    _inPaint = true;
                    try
                    {
                        using var g = this.CreateGraphics();
                        for (int i = 0; i < TabPages.Count; i++)
                        {
                            // Only the tab at SelectedIndex gets Selected. With no tab selected
                            // (-1), every tab is drawn as Default.
                            var state = (i == SelectedIndex)
                                ? DrawItemState.Selected
                                : DrawItemState.Default;
                            var e = new DrawItemEventArgs(
                                g, Font, GetTabRect(i), i, state, ForeColor, BackColor);
                            OnDrawItem(e);
                        }
                    }
                    finally
                    {
                        _inPaint = false;
                    }
                }
            }
        }

        // Transparent-background panel used for overlays - WS_EX_TRANSPARENT lets
        // parent-painted gradient show through when the panel has no paint of its own.
        sealed class TransparentPanel : Panel
        {
            public TransparentPanel()
            {
                SetStyle(
                    ControlStyles.AllPaintingInWmPaint
                  | ControlStyles.OptimizedDoubleBuffer
                  | ControlStyles.SupportsTransparentBackColor
                  | ControlStyles.UserPaint, true);
                BackColor = Color.Transparent;
            }
            protected override void OnPaintBackground(PaintEventArgs e) { } // no-op — parent paints
            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= 0x20;   // WS_EX_TRANSPARENT
                    return cp;
                }
            }
        }

        sealed class NdesRegData
        {
            public bool IntunePresent { get; set; }
            /// <summary>
            /// Keys compare case-insensitively, so value names read from the registry match
            /// whatever case the lookup uses. The dictionaries are get-only and are filled in place
            /// rather than replaced.
            /// </summary>
            public Dictionary<string, string> Mscep { get; } = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Maps a subkey name to that subkey's own value-name/value pairs, with
            /// case-insensitive keys at both levels.
            /// </summary>
            public Dictionary<string, Dictionary<string, string>> MscepSubKeys { get; } = new(StringComparer.OrdinalIgnoreCase);

            public string W3SvcStart      { get; set; } = "";
            public string W3SvcObjectName { get; set; } = "";
            public string W3SvcImagePath  { get; set; } = "";

            public string IisMajorVersion { get; set; } = "";
            public string IisMinorVersion { get; set; } = "";
            public string IisInstallPath  { get; set; } = "";
            public string IisWwwRoot      { get; set; } = "";

            public string IntuneVersion       { get; set; } = "";
            public string IntuneInstallDir    { get; set; } = "";
            public string IntuneServiceStart  { get; set; } = "";
            public string IntuneLastHeartbeat { get; set; } = "";

            public string Error { get; set; } = "";
        }

        /// <summary>
        /// Watches each left-button release in the application and writes a verbose log line naming
        /// the control under it.
        /// </summary>
        internal sealed class VerboseClickFilter : IMessageFilter
        {
            const int WM_LBUTTONUP = 0x0202;
            public bool PreFilterMessage(ref Message m)
            {
                // Returning false everywhere lets every message go on to its control, so logging
                // never changes behaviour.
                if (m.Msg != WM_LBUTTONUP) return false;
                var c = Control.FromHandle(m.HWnd);
                if (c == null) return false;
                string name = "";
                // Order matters: LinkLabel is tested before Label because it derives from it and
                // would otherwise be logged as a plain Label.
                switch (c)
                {
                    case Button b:       name = "Button \"" + Trunc(b.Text) + "\""; break;
                    // The filter runs before the click is handled, so Checked still holds the old
                    // value and the text shows the new state. For example, a checked box logs "→
                    // unchecked".
                    case CheckBox cb:    name = "CheckBox \"" + Trunc(cb.Text) + "\" → " + (cb.Checked ? "unchecked" : "checked"); break;
                    case RadioButton r:  name = "Radio \"" + Trunc(r.Text) + "\""; break;
                    case ComboBox cbo:   name = "ComboBox \"" + Trunc(cbo.Text) + "\""; break;
                    case TabControl tc:  name = "Tab \"" + tc.SelectedTab?.Text + "\""; break;
                    case LinkLabel l:    name = "Link \"" + Trunc(l.Text) + "\""; break;
                    case NumericUpDown n: name = $"NumericUpDown val={n.Value}"; break;
                    // Logs the control's Name, not its Text, so the typed content is not written
                    // to the log.
                    case TextBox t:      name = "TextBox \"" + Trunc(t.Name) + "\""; break;
                    case ListView lv:    name = "ListView \"" + c.Name + "\""; break;
                    case DataGridView g: name = "Grid \"" + c.Name + "\""; break;
                    case Panel p:        name = "Panel \"" + c.Name + "\""; break;
                    case Label la:       name = "Label \"" + Trunc(la.Text) + "\""; break;
                    case PictureBox pb:  name = "PictureBox \"" + c.Name + "\""; break;
                    default:             name = c.GetType().Name + " \"" + c.Name + "\""; break;
                }
                AppLogger.Verbose("Click: " + name);
                return false;
            }
            /// <summary>
            /// Text over 40 characters keeps its first 37, trimmed, plus "...". For example, a
            /// 50-character caption logs at most 40 characters; shorter text is only trimmed.
            /// </summary>
            static string Trunc(string s) => s.Length > 40 ? s.Substring(0,37).Trim() + "..." : s.Trim();
        }
    }
}
