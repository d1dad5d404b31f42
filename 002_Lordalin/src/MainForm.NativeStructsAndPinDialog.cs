/*
 * Declares native interop structs nested in MainForm and a modal dialog that collects either a
 * settings PIN or a one-time authenticator code. The constructor picks one of three layouts from
 * PinDialogMode. TotpOnly builds a username-plus-code form and returns early. Create asks for a
 * PIN twice. Any other mode asks for a PIN and, when TOTP users exist, adds radio buttons that
 * swap the PIN row for a code panel. The OK/Verify handler checks the input and, on success, fills
 * EnteredPin or OtpUsername and OtpValid, sets DialogResult.OK and closes, so a caller reads those
 * properties after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Field order Left, Right, Top, Bottom matches the Win32 MARGINS layout, which lists both
        /// widths before both heights; reordering the fields would apply the values to the wrong
        /// sides when marshaled.
        /// </summary>
        private struct DwmMargins
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;
        }

        /// <summary>
        /// CharSet.Unicode makes the string field marshal as a wide-character pointer, as the
        /// Unicode network management structures expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOCALGROUP_INFO_0
        {
            public string lgrpi0_name;
        }

        /// <summary>
        /// The SID stays a raw IntPtr, so turning it into an account name needs a separate
        /// conversion step.
        /// </summary>
        private struct LOCALGROUP_MEMBERS_INFO_0
        {
            public IntPtr lgrmi0_sid;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOCALGROUP_MEMBERS_INFO_3
        {
            public string lgrmi3_domainandname;
        }

        /// <summary>
        /// The five POINT fields follow the fixed Win32 MINMAXINFO order; ptReserved must stay
        /// first, or every later field would be read at the wrong offset.
        /// </summary>
        private struct MINMAXINFO
        {
            public NativePOINT ptReserved;
            public NativePOINT ptMaxSize;
            public NativePOINT ptMaxPosition;
            public NativePOINT ptMinTrackSize;
            public NativePOINT ptMaxTrackSize;
        }

        /// <summary>
        /// Four int fields followed by four Unicode strings, in the order of the Win32 NETRESOURCE
        /// structure; with CharSet.Unicode each string marshals as a wide-character pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// Two 32-bit ints laid out like the Win32 POINT, which lets MINMAXINFO be marshaled field
        /// by field.
        /// </summary>
        private struct NativePOINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// The unsigned fields mirror the DWORD lockout members of the Win32 USER_MODALS_INFO_3
        /// structure, in the same order.
        /// </summary>
        private struct USER_MODALS_INFO_3
        {
            public uint usrmod3_lockout_duration;
            public uint usrmod3_lockout_observation_window;
            public uint usrmod3_lockout_threshold;
        }
    }
}

namespace Lordalin
{
    /// <summary>
    /// Builds all of its controls in code inside the constructor, and every handler is a closure
    /// over local variables rather than fields.
    /// </summary>
    internal sealed class PinDialog : Form
    {
        /// <summary>
        /// Starts as an empty string, so a caller that reads it after Cancel or after an OTP
        /// success gets "" rather than null.
        /// </summary>
        public string EnteredPin { get; private set; } = "";

        /// <summary>
        /// Set to true only by a successful code check, in TotpOnly mode or in the OTP branch of
        /// PIN mode.
        /// </summary>
        public bool OtpValid { get; private set; }

        /// <summary>
        /// Stays null unless a one-time code validates; it then holds the Username of the matching
        /// TOTP record, not the raw text typed.
        /// </summary>
        public string OtpUsername { get; private set; }

        /// <summary>
        /// requireOtpUsername changes only the OTP panel of PIN mode: it adds a username box, so
        /// the code is checked against that one user instead of every stored user.
        /// </summary>
        public PinDialog(PinDialogMode mode, bool darkMode = false, bool requireOtpUsername = false)
        {
            // TotpOnly builds a separate fixed 400x215 form and returns before any of the PIN
            // layout code runs.
            if (mode == PinDialogMode.TotpOnly)
            {
                Text = "Lordalin";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                BackColor = Color.FromArgb(240, 244, 252);
                Font = new Font("Segoe UI", 9f);
                ClientSize = new Size(400, 215);

                Label lblOtpTitle = new Label
                {
                    Text = "Confirm Identity",
                    Location = new Point(16, 16),
                    Size = new Size(368, 24),
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 120)
                };
                Label lblOtpInfo = new Label
                {
                    Text = "This action requires a registered authenticator code.\nEnter your username and 6-digit code to proceed.",
                    Location = new Point(16, 46),
                    Size = new Size(368, 36),
                    ForeColor = Color.FromArgb(60, 60, 80)
                };
                Label lblOtpUser = new Label
                {
                    Text = "Username:",
                    Location = new Point(16, 96),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 120)
                };
                TextBox txtUser2 = new TextBox
                {
                    Location = new Point(100, 93),
                    Width = 195,
                    Font = new Font("Segoe UI", 10f)
                };
                Label lblOtpCode = new Label
                {
                    Text = "Code:",
                    Location = new Point(16, 126),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 120)
                };
                // MaxLength 6 caps typing at six characters; the handler still accepts shorter
                // non-empty codes and leaves judging them to TotpHelper.Validate.
                TextBox txtCode2 = new TextBox
                {
                    Location = new Point(100, 123),
                    Width = 130,
                    Font = new Font("Segoe UI", 10f),
                    MaxLength = 6
                };
                Label lblErr2 = new Label
                {
                    Location = new Point(16, 156),
                    Size = new Size(368, 18),
                    ForeColor = Color.FromArgb(180, 0, 0),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Italic)
                };
                // An assembly with no version yields an empty footer rather than an exception.
                System.Reflection.Assembly exeAsm = System.Reflection.Assembly.GetExecutingAssembly();
                Version exeVer = exeAsm.GetName().Version;
                string verStr = exeVer != null
                    ? $"v{exeVer.Major}.{exeVer.Minor}.{exeVer.Build}.{exeVer.Revision}"
                    : "";
                Label footer2 = new Label
                {
                    Text = verStr,
                    AutoSize = true,
                    Font = new Font("Segoe UI", 7.5f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(160, 160, 180),
                    Location = new Point(16, 182)
                };
                Button btnOk2 = new Button
                {
                    Text = "Verify",
                    Location = new Point(208, 178),
                    Width = 80,
                    Height = 28,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(44, 100, 170),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9f)
                };
                btnOk2.FlatAppearance.BorderSize = 0;
                Button btnCancel2 = new Button
                {
                    Text = "Cancel",
                    Location = new Point(300, 178),
                    Width = 84,
                    Height = 28,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(160, 160, 160),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9f),
                    DialogResult = DialogResult.Cancel
                };
                btnCancel2.FlatAppearance.BorderSize = 0;
                // Checks run in order (username, then code, then lookup and validation), and the
                // first failure writes its message and returns, so only one error shows at a time.
                btnOk2.Click += (_, _) =>
                {
                    lblErr2.Text = "";
                    string uTypedOk = txtUser2.Text.Trim();
                    string cTypedOk = txtCode2.Text.Trim();
                    if (uTypedOk.Length == 0)
                    {
                        lblErr2.Text = Lang.T("Enter your username and 6-digit code.");
                        return;
                    }
                    if (cTypedOk.Length == 0)
                    {
                        lblErr2.Text = Lang.T("Enter your 6-digit code.");
                        return;
                    }
                    // A null record and a code that fails validation produce the same message, so
                    // the text does not reveal which part was wrong.
                    AuditService.TotpUser usr = AuditService.LoadTotpUser(uTypedOk);
                    if (usr == null || !TotpHelper.Validate(usr.Secret, cTypedOk))
                    {
                        lblErr2.Text = Lang.T("Invalid username or one-time code.");
                        return;
                    }
                    OtpUsername = usr.Username;
                    OtpValid = true;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                // SuppressKeyPress stops the Return keystroke from reaching the text box, and
                // PerformClick sends it through the same validation as a mouse click.
                KeyEventHandler handleEnter2 = delegate (object _, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return)
                    {
                        e.SuppressKeyPress = true;
                        btnOk2.PerformClick();
                    }
                };
                txtUser2.KeyDown += handleEnter2;
                txtCode2.KeyDown += handleEnter2;
                // CancelButton reuses btnCancel2, whose DialogResult.Cancel closes the dialog with
                // no extra handler.
                AcceptButton = btnOk2;
                CancelButton = btnCancel2;
                Controls.AddRange(new Control[9] { lblOtpTitle, lblOtpInfo, lblOtpUser, txtUser2, lblOtpCode, txtCode2, lblErr2, btnOk2, btnCancel2 });
                // The footer is added in a second AddRange call after the nine main controls.
                Controls.AddRange(new Control[1] { footer2 });
                Lang.ApplyTo(this);
                if (darkMode)
                    MainForm.ApplyDarkModeWalk(this);
                // Focus starts in the username box because the username is checked first.
                ActiveControl = txtUser2;
                return;
            }
            // In Create mode no TOTP users are loaded, so hasOtp is always false there and the OTP
            // toggle never appears while a PIN is being created.
            bool isCreate = mode == PinDialogMode.Create;
            List<AuditService.TotpUser> otpUsers = (isCreate ? null : AuditService.LoadAllTotpUsers());
            bool hasOtp = otpUsers != null && otpUsers.Count > 0;
            Text = "Lordalin";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(240, 244, 252);
            Font = new Font("Segoe UI", 9f);
            // Layout figures for the OTP view. Without a username box: panel height 36, radios at
            // 91+36+12=139, error at 167, buttons at 167+18+8=193, form height 193+28+12=233. With
            // one: panel height 62, radios 165, error 193, buttons 219, height 259.
            int otpInputH = (requireOtpUsername ? 62 : 36);
            int otpInputY = 91;
            // PIN-view figures by mode: Create gives error at 202, buttons at 226 and height 266;
            // PIN entry with TOTP users gives 158, 182 and 222, leaving room for the radio row at
            // 130; plain PIN entry gives 124, 140 and 190.
            int pinModeH = (hasOtp ? 222 : (isCreate ? 266 : 190));
            int otpRadiosY = otpInputY + otpInputH + 12;
            int otpErrorY = otpRadiosY + 28;
            int otpBtnY = otpErrorY + 18 + 8;
            int otpModeH = otpBtnY + 28 + 12;
            int initErrorY = (isCreate ? 202 : (hasOtp ? 158 : 124));
            int initBtnY = (isCreate ? 226 : (hasOtp ? 182 : 140));
            ClientSize = new Size(400, (isCreate ? 266 : (hasOtp ? pinModeH : 190)));
            Label lblTitle = new Label
            {
                Text = (isCreate ? "Create Settings PIN" : "Settings PIN Required"),
                Location = new Point(16, 16),
                Size = new Size(368, 24),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120)
            };
            Label lblInfo = new Label
            {
                Text = (isCreate ? "Choose a PIN to protect settings.\nThis PIN will be required for all future changes.\nMinimum 8 digits." : "Settings are protected. Enter your PIN to continue."),
                Location = new Point(16, 46),
                Size = new Size(368, (isCreate ? 72 : 36)),
                ForeColor = Color.FromArgb(60, 60, 80)
            };
            // In Create mode the PIN row drops 38 pixels, to 132/129, to clear the taller
            // three-line info label.
            Label lblPin = new Label
            {
                Text = "PIN:",
                Location = new Point(16, 94 + (isCreate ? 38 : 0)),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120)
            };
            TextBox txtPin = new TextBox
            {
                Location = new Point(90, 91 + (isCreate ? 38 : 0)),
                Width = 200,
                UseSystemPasswordChar = true,
                Font = new Font("Segoe UI", 10f)
            };
            TextBox txtConfirm = null;
            Label lblConfirm = null;
            if (isCreate)
            {
                // The confirm row at 168/165 exists only in Create mode; elsewhere txtConfirm
                // stays null, which the Enter wiring and the control list check for.
                lblConfirm = new Label
                {
                    Text = "Confirm:",
                    Location = new Point(16, 168),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 120)
                };
                txtConfirm = new TextBox
                {
                    Location = new Point(90, 165),
                    Width = 200,
                    UseSystemPasswordChar = true,
                    Font = new Font("Segoe UI", 10f)
                };
            }

            // --- OTP mode toggle (two options: PIN or OTP) ---
            Label lblError = null;
            // These are declared null up front so the radio handler, built before them, can
            // capture the variables; it reads them only when fired, after the constructor has
            // assigned them.
            Label footer = null;
            Button btnOk = null;
            Button btnCancel = null;
            Panel pnlOtp = null;
            TextBox txtOtpUser = null;
            TextBox txtOtpCode = null;
            RadioButton rdoPin = null;
            RadioButton rdoOtp = null;
            // The OTP toggle is built only when at least one TOTP user exists, so with none the
            // dialog is a plain PIN prompt and rdoOtp stays null.
            if (hasOtp)
            {
                rdoPin = new RadioButton
                {
                    Text = Lang.T("Use PIN"),
                    Checked = true,
                    Location = new Point(16, 130),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(30, 60, 120),
                    Cursor = Cursors.Hand
                };
                rdoOtp = new RadioButton
                {
                    Text = Lang.T("Use One-Time Code"),
                    Location = new Point(110, 130),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(30, 60, 120),
                    Cursor = Cursors.Hand
                };
                // The panel sits at Y 91, the same row as the PIN box, and starts hidden;
                // switching modes shows one and hides the other in that slot.
                Panel panel = new Panel();
                panel.Location = new Point(16, otpInputY);
                panel.Size = new Size(368, otpInputH);
                panel.Visible = false;
                pnlOtp = panel;
                // With a username row the code row moves down to Y 36 inside the panel; without it
                // the code row sits at Y 4.
                int codeY = (requireOtpUsername ? 36 : 4);
                if (requireOtpUsername)
                {
                    Label lblOU = new Label
                    {
                        Text = "Username:",
                        Location = new Point(0, 4),
                        AutoSize = true,
                        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(30, 60, 120)
                    };
                    txtOtpUser = new TextBox
                    {
                        Location = new Point(100, 1),
                        Width = 200,
                        Font = new Font("Segoe UI", 10f)
                    };
                    pnlOtp.Controls.AddRange(new Control[2] { lblOU, txtOtpUser });
                }
                Label lblOtpC = new Label
                {
                    Text = "Code:",
                    Location = new Point(0, codeY),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 120)
                };
                // The text box is placed 3 pixels above its label, the same offset as the PIN row
                // (label 94, box 91), so baselines line up.
                TextBox tbc = new TextBox
                {
                    Location = new Point(100, codeY - 3),
                    Width = 130,
                    Font = new Font("Segoe UI", 10f),
                    MaxLength = 6
                };
                txtOtpCode = tbc;
                pnlOtp.Controls.AddRange(new Control[2] { lblOtpC, txtOtpCode });
                // Saves the initial radio row Y of 130 so switching back to PIN mode can restore
                // it.
                int pinRadiosY = rdoPin.Location.Y;
                // Only rdoPin gets a handler: the two radios share a container, so choosing either
                // one flips rdoPin.Checked and fires this event both ways. It moves the radios,
                // error label, buttons and footer between the PIN figures and the OTP figures,
                // resizes the form, and moves focus to the first empty-able field of the visible
                // mode.
                rdoPin.CheckedChanged += delegate
                {
                    bool pinMode = rdoPin.Checked;
                    lblPin.Visible = pinMode;
                    txtPin.Visible = pinMode;
                    pnlOtp.Visible = !pinMode;
                    int radioRowY = (pinMode ? pinRadiosY : otpRadiosY);
                    rdoPin.Location = new Point(rdoPin.Location.X, radioRowY);
                    rdoOtp.Location = new Point(rdoOtp.Location.X, radioRowY);
                    lblError.Location = new Point(16, (pinMode ? initErrorY : otpErrorY));
                    btnOk.Location = new Point(208, (pinMode ? initBtnY : otpBtnY));
                    btnCancel.Location = new Point(300, (pinMode ? initBtnY : otpBtnY));
                    // (28 - PreferredHeight) / 2 + 1 centres the footer text on the 28-pixel
                    // button row; a 14-pixel label, for example, lands 7+1=8 pixels below the
                    // button top.
                    footer.Location = new Point(16, (pinMode ? initBtnY : otpBtnY) + (28 - footer.PreferredHeight) / 2 + 1);
                    ClientSize = new Size(400, (pinMode ? pinModeH : otpModeH));
                    if (pinMode)
                        txtPin.Focus();
                    else if (txtOtpUser != null)
                        txtOtpUser.Focus();
                    else
                        txtOtpCode?.Focus();
                };
            }
            // Starts at the PIN-view error position; the radio handler moves it once the view
            // changes.
            lblError = new Label
            {
                Location = new Point(16, initErrorY),
                Size = new Size(368, 18),
                ForeColor = Color.FromArgb(180, 0, 0),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic)
            };
            Version _v = Assembly.GetExecutingAssembly().GetName().Version;
            string _verStr = _v != null ? $"v{_v.Major}.{_v.Minor}.{_v.Build}.{_v.Revision}" : "";
            footer = new Label
            {
                Text = _verStr,
                AutoSize = true,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(160, 160, 180)
            };
            Button b2 = new Button
            {
                Text = "OK",
                Location = new Point(208, initBtnY),
                Width = 80,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(44, 100, 170),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f)
            };
            b2.FlatAppearance.BorderSize = 0;
            btnOk = b2;
            Button b3 = new Button
            {
                Text = "Cancel",
                Location = new Point(300, initBtnY),
                Width = 84,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(160, 160, 160),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f),
                DialogResult = DialogResult.Cancel
            };
            b3.FlatAppearance.BorderSize = 0;
            btnCancel = b3;
            // The branch is chosen by Create mode first, then by the OTP radio being checked, and
            // otherwise falls back to plain PIN entry.
            btnOk.Click += delegate
            {
                lblError.Text = "";
                if (isCreate)
                {
                    // Only the character count is tested here: a 7-character entry is rejected and
                    // 8 passes.
                    if (txtPin.Text.Length < 8)
                    {
                        lblError.Text = Lang.T("PIN must be at least 8 digits.");
                    }
                    else if (txtPin.Text != txtConfirm.Text)
                    {
                        // On a mismatch only the confirm box is cleared and focused, so the first
                        // entry is kept for the retry.
                        lblError.Text = Lang.T("PINs do not match. Please re-enter.");
                        txtConfirm.Clear();
                        txtConfirm.Focus();
                    }
                    else
                    {
                        EnteredPin = txtPin.Text;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
                else if (rdoOtp != null && rdoOtp.Checked)
                {
                    // txtOtpCode is non-null here, because rdoOtp exists only when the OTP panel
                    // was built.
                    string codeTyped = txtOtpCode.Text.Trim();
                    if (codeTyped.Length == 0)
                    {
                        lblError.Text = Lang.T("Enter your 6-digit code.");
                    }
                    else
                    {
                        string validUser = null;
                        // With a username the code is checked against that single record; the
                        // username must be non-empty before any lookup happens.
                        if (requireOtpUsername)
                        {
                            string uTyped = txtOtpUser.Text.Trim();
                            if (uTyped.Length == 0)
                            {
                                lblError.Text = Lang.T("Enter your username and 6-digit code.");
                                return;
                            }
                            AuditService.TotpUser found = AuditService.LoadTotpUser(uTyped);
                            // A missing record and a wrong code both leave validUser null and end
                            // in the same error message.
                            if (found != null && TotpHelper.Validate(found.Secret, codeTyped))
                                validUser = found.Username;
                        }
                        else
                        {
                            // Without a username every stored user is loaded again at click time,
                            // and the first one whose secret accepts the code is taken, so the
                            // loop order decides the match if two secrets accept the same code.
                            foreach (AuditService.TotpUser u in AuditService.LoadAllTotpUsers())
                            {
                                if (TotpHelper.Validate(u.Secret, codeTyped))
                                {
                                    validUser = u.Username;
                                    break;
                                }
                            }
                        }
                        // validUser is the single success signal for both the username path and
                        // the loop path.
                        if (validUser == null)
                        {
                            lblError.Text = Lang.T("Invalid username or one-time code.");
                        }
                        else
                        {
                            OtpUsername = validUser;
                            OtpValid = true;
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                    }
                }
                else if (txtPin.Text.Length == 0)
                {
                    // This empty check is the only PIN test in entry mode; the dialog compares the
                    // PIN to nothing and only hands it back through EnteredPin.
                    lblError.Text = Lang.T("Please enter your PIN.");
                }
                else
                {
                    // OtpValid stays false on this path, which tells a caller a PIN was entered
                    // rather than a code.
                    EnteredPin = txtPin.Text;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            // The same Enter handler is attached to every text box that exists, so Return anywhere
            // runs the OK logic with the mode's checks.
            KeyEventHandler handleEnter = delegate (object _, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    btnOk.PerformClick();
                }
            };
            txtPin.KeyDown += handleEnter;
            if (txtConfirm != null)
                txtConfirm.KeyDown += handleEnter;
            if (txtOtpUser != null)
                txtOtpUser.KeyDown += handleEnter;
            if (txtOtpCode != null)
                txtOtpCode.KeyDown += handleEnter;
            // Setting AcceptButton and CancelButton also ties Enter and Escape to the form.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // Initial footer placement uses the PIN-view button row; the radio handler repositions
            // it when the mode changes.
            footer.Location = new Point(16, initBtnY + (28 - footer.PreferredHeight) / 2 + 1);
            // Optional controls are added only when they were created, since the null entries for
            // unused modes cannot go into Controls.
            var controlsList = new List<Control>
            {
                lblTitle, lblInfo, lblPin, txtPin
            };
            if (lblConfirm != null)
                controlsList.Add(lblConfirm);
            if (txtConfirm != null)
                controlsList.Add(txtConfirm);
            if (rdoPin != null)
                controlsList.Add(rdoPin);
            if (rdoOtp != null)
                controlsList.Add(rdoOtp);
            if (pnlOtp != null)
                controlsList.Add(pnlOtp);
            controlsList.Add(lblError);
            controlsList.Add(btnOk);
            controlsList.Add(btnCancel);
            controlsList.Add(footer);
            // All controls are in Controls before Lang.ApplyTo and the dark-mode pass run over the
            // form.
            Controls.AddRange(controlsList.ToArray());
            Lang.ApplyTo(this);
            if (darkMode)
                MainForm.ApplyDarkModeWalk(this);
            // Focus starts in the PIN box, because PIN is the default choice in every non-TotpOnly
            // mode.
            ActiveControl = txtPin;
        }
    }
}
