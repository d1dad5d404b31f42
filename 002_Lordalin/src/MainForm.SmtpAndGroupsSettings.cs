/*
 * Drives two parts of the App Settings screen. SmtpControls re-lays out the email rows whenever
 * the mode combo changes, showing only the rows the chosen mode uses and stacking them 36 pixels
 * apart. Its test button sends one message off the UI thread using the values currently typed, may
 * probe for TLS first, then reports and audits the result. GroupPermControls sizes the PKI groups
 * list to its panel and toggles hint labels. It also builds the per-group filter rule rows,
 * loading a group's stored member type and rules when that group is selected. The SMTP controls
 * are reached through the scope chain preferences, outerScope, formScope and fzg, so those fields
 * must be set before any handler runs.
 */
using System.Net;
using System.Net.Mail;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    // -- SMTP Test ---------------------------------------------------------

    private sealed partial class SmtpControls
    {
        /// <summary>
        /// Rebuilds the email section from the top, starting at y = 50, with each caption at x = 20
        /// (3 pixels lower to line up with its box) and each editor at x = 220. For Relay the rows
        /// fall at 50 for mode, 86 From, 122 Server, 158 Port, 194 PKI Team, 230 CC and 266
        /// Subject. The test button lands at 310, because the subject row advances 44 instead of
        /// 36.
        /// </summary>
        internal void LayoutSmtpControls()
        {
            int y = 50;

            preferences.lblMode.Location = new System.Drawing.Point(20, y + 3);
            preferences.outerScope.formScope.fzg._cmbSmtpMode.Location = new System.Drawing.Point(220, y);
            y += 36;

            // The index-to-mode mapping must match the combo's item order and the identical switch
            // in BtnTestEmail_Click. Any other index, including -1 when nothing is selected,
            // counts as None.
            string mode = preferences.outerScope.formScope.fzg._cmbSmtpMode.SelectedIndex switch
            {
                1 => "Relay",
                2 => "Authenticated",
                3 => "AppPassword",
                _ => "None"
            };
            bool noEmail = mode == "None";

            // Warning label sits where the server fields would be
            lblNoEmailWarn.Visible = noEmail;
            // In None mode the warning takes the row just under the mode combo, where From would
            // otherwise go. Its location is left unchanged while it is hidden.
            if (noEmail)
                lblNoEmailWarn.Location = new System.Drawing.Point(20, y);

            // This first pass shows or hides every server row as one block. The mode-specific pass
            // below overrides some of these settings, so it must run after this one. The info
            // label starts hidden and is only turned back on for AppPassword.
            bool showServer = !noEmail;
            preferences.lblFrom.Visible = preferences.outerScope.formScope.fzg._txtSmtpFrom.Visible = showServer;
            preferences.lblServer.Visible = preferences.outerScope.formScope.fzg._txtSmtpServer.Visible = showServer;
            preferences.lblPort.Visible = preferences.outerScope.formScope.fzg._txtSmtpPort.Visible = showServer;
            preferences.outerScope.formScope.fzg._lblSmtpM365Info.Visible = false;
            preferences.lblUser.Visible = preferences.outerScope.formScope.fzg._txtSmtpUser.Visible = showServer;
            preferences.outerScope.formScope.fzg._lblSmtpPass.Visible = preferences.outerScope.formScope.fzg._txtSmtpPassword.Visible = showServer;
            preferences.outerScope.formScope.fzg._chkSmtpTls.Visible = showServer;
            preferences.lblPkiTeam.Visible = preferences.outerScope.formScope.fzg._txtPkiTeamEmail.Visible = showServer;
            preferences.lblCcCert.Visible = preferences.outerScope.formScope.fzg._txtCcCertActions.Visible = showServer;

            btnTestEmail.Visible = showServer;
            lblTestEmailStatus.Visible = showServer;
            lblSubject.Visible = txtSubject.Visible = chkCustomSubject.Visible = showServer;

            if (!noEmail)
            {
                // From
                preferences.lblFrom.Location = new System.Drawing.Point(20, y + 3);
                preferences.outerScope.formScope.fzg._txtSmtpFrom.Location = new System.Drawing.Point(220, y);
                y += 36;

                // AppPassword uses fixed server settings, so its server and port boxes are hidden
                // and replaced by the info label, which occupies a single row.
                bool isM365 = mode == "AppPassword";

                // Server + Port (hidden for M365 — show fixed info label instead)
                preferences.lblServer.Visible = preferences.outerScope.formScope.fzg._txtSmtpServer.Visible = !isM365;
                preferences.lblPort.Visible = preferences.outerScope.formScope.fzg._txtSmtpPort.Visible = !isM365;
                preferences.outerScope.formScope.fzg._lblSmtpM365Info.Visible = isM365;

                if (!isM365)
                {
                    preferences.lblServer.Location = new System.Drawing.Point(20, y + 3);
                    preferences.outerScope.formScope.fzg._txtSmtpServer.Location = new System.Drawing.Point(220, y);
                    y += 36;
                    preferences.lblPort.Location = new System.Drawing.Point(20, y + 3);
                    preferences.outerScope.formScope.fzg._txtSmtpPort.Location = new System.Drawing.Point(220, y);
                    y += 36;
                }
                else
                {
                    // Info banner occupies one row height
                    preferences.outerScope.formScope.fzg._lblSmtpM365Info.Location = new System.Drawing.Point(220, y + 5);
                    // Writing the fixed host and port into the hidden boxes keeps them in line
                    // with BtnTestEmail_Click, which ignores the boxes in this mode and hard-codes
                    // the same values.
                    preferences.outerScope.formScope.fzg._txtSmtpServer.Text = "smtp.office365.com";
                    preferences.outerScope.formScope.fzg._txtSmtpPort.Text = "587";
                    y += 36;
                }

                // Credentials
                bool showCreds = mode != "Relay";
                // Relay sends without a login, so the user and password rows are hidden only for
                // Relay; None never reaches this point.
                preferences.lblUser.Visible = preferences.outerScope.formScope.fzg._txtSmtpUser.Visible = showCreds;
                preferences.outerScope.formScope.fzg._lblSmtpPass.Visible = preferences.outerScope.formScope.fzg._txtSmtpPassword.Visible = showCreds;
                if (showCreds)
                {
                    // The caption changes with the mode, since both Authenticated and AppPassword
                    // show the credential rows.
                    preferences.outerScope.formScope.fzg._lblSmtpPass.Text = mode == "AppPassword" ? "App Password:" : "Password:";
                    preferences.lblUser.Location = new System.Drawing.Point(20, y + 3);
                    preferences.outerScope.formScope.fzg._txtSmtpUser.Location = new System.Drawing.Point(220, y);
                    y += 36;
                    preferences.outerScope.formScope.fzg._lblSmtpPass.Location = new System.Drawing.Point(20, y + 3);
                    preferences.outerScope.formScope.fzg._txtSmtpPassword.Location = new System.Drawing.Point(220, y);
                    y += 36;
                }

                // TLS (only shown for Authenticated)
                bool showTls = mode == "Authenticated";
                // The TLS checkbox is shown only for Authenticated, because the test send always
                // uses TLS for AppPassword and never requests it for Relay.
                preferences.outerScope.formScope.fzg._chkSmtpTls.Visible = showTls;
                if (showTls)
                {
                    preferences.outerScope.formScope.fzg._chkSmtpTls.Location = new System.Drawing.Point(220, y + 2);
                    y += 36;
                }

                // PKI Team Email
                preferences.lblPkiTeam.Location = new System.Drawing.Point(20, y + 3);
                preferences.outerScope.formScope.fzg._txtPkiTeamEmail.Location = new System.Drawing.Point(220, y);
                y += 36;

                // CC
                preferences.lblCcCert.Location = new System.Drawing.Point(20, y + 3);
                preferences.outerScope.formScope.fzg._txtCcCertActions.Location = new System.Drawing.Point(220, y);
                y += 36;

                // Subject + checkbox
                lblSubject.Visible = txtSubject.Visible = chkCustomSubject.Visible = true;
                lblSubject.Location = new System.Drawing.Point(20, y + 3);
                txtSubject.Location = new System.Drawing.Point(220, y);
                chkCustomSubject.Location = new System.Drawing.Point(510, y + 2);
                // The subject row advances 8 pixels more than the others, which leaves a larger
                // gap before the test button row.
                y += 44;

                // Test button
                btnTestEmail.Location = new System.Drawing.Point(220, y);
                // The status text sits to the right of the button, 5 pixels lower so it lines up
                // with the button's caption.
                lblTestEmailStatus.Location = new System.Drawing.Point(380, y + 5);
            }
        }

        /// <summary>
        /// Sends one test message using the values currently in the form rather than saved
        /// settings. Validation failures return before the button is disabled, so it stays usable.
        /// After the send, the button is re-enabled and both the status label and the audit log
        /// record the outcome.
        /// </summary>
        internal async void BtnTestEmail_Click(object? sender, EventArgs e)
        {
            string smtpMode = preferences.outerScope.formScope.fzg._cmbSmtpMode.SelectedIndex switch
            {
                1 => "Relay",
                2 => "Authenticated",
                3 => "AppPassword",
                _ => "None"
            };
            // No Email mode does nothing here; layout also hides the button in that mode.
            if (smtpMode == "None") return;

            string toAddr = preferences.outerScope.formScope.fzg._txtPkiTeamEmail.Text.Trim();
            string fromAddr = preferences.outerScope.formScope.fzg._txtSmtpFrom.Text.Trim();
            // AppPassword ignores the server and port boxes and uses the fixed host with port 587.
            // Other modes parse the port box and fall back to 25 when it is not a whole number, so
            // "abc" or an empty box gives 25.
            string server = smtpMode == "AppPassword" ? "smtp.office365.com" : preferences.outerScope.formScope.fzg._txtSmtpServer.Text.Trim();
            int port = smtpMode == "AppPassword" ? 587
                : int.TryParse(preferences.outerScope.formScope.fzg._txtSmtpPort.Text, out int parsedPort) ? parsedPort : 25;
            // TLS is forced for AppPassword, follows the checkbox only for Authenticated, and is
            // never requested for Relay, even if the hidden checkbox is still ticked.
            bool useTls = smtpMode == "AppPassword" || (smtpMode == "Authenticated" && preferences.outerScope.formScope.fzg._chkSmtpTls.Checked);
            string user = preferences.outerScope.formScope.fzg._txtSmtpUser.Text.Trim();
            // The password is taken untrimmed, so any leading or trailing spaces are sent exactly
            // as typed.
            string pwd = preferences.outerScope.formScope.fzg._txtSmtpPassword.Text;
            string ccList = preferences.outerScope.formScope.fzg._txtCcCertActions.Text.Trim();

            // The To address is checked first, and only the first failing check is reported.
            if (string.IsNullOrWhiteSpace(toAddr))
            {
                lblTestEmailStatus.ForeColor = Color.FromArgb(180, 90, 0);
                lblTestEmailStatus.Text = "PKI Team Email address is required.";
                return;
            }
            // In AppPassword mode the server is the fixed host, so this check can only fail there
            // on an empty From.
            if (string.IsNullOrWhiteSpace(fromAddr) || string.IsNullOrWhiteSpace(server))
            {
                lblTestEmailStatus.ForeColor = Color.FromArgb(180, 90, 0);
                lblTestEmailStatus.Text = "From address and SMTP server are required.";
                return;
            }

            // Disabling the button stops a second click from starting a parallel send while the
            // first is still running.
            btnTestEmail.Enabled = false;
            lblTestEmailStatus.ForeColor = Color.FromArgb(80, 100, 130);
            lblTestEmailStatus.Text = "Sending…";

            // The body records the Windows user name, the machine name and the local time in
            // yyyy-MM-dd HH:mm:ss form.
            string body = "This is a test email sent from Lordalin to verify the Email / SMTP configuration in App Settings.\r\n\r\nThis message can be safely disregarded.\r\n\r\n"
                + $"Sent by:   {Environment.UserName} on {Environment.MachineName}\r\n"
                + $"Date/Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

            // Each attempt builds its own message and client because the using declarations
            // dispose them when that attempt ends. MailAddress throws on a malformed From, and
            // that exception surfaces as the send error reported below.
            MailMessage BuildMessage()
            {
                var msg = new MailMessage
                {
                    From = new MailAddress(fromAddr),
                    Subject = txtSubject.Text.Trim(),
                    Body = body,
                    IsBodyHtml = false
                };
                msg.To.Add(toAddr);
                // The CC list is split on semicolons and blank entries are dropped. Any entry the
                // collection rejects is skipped, so the remaining addresses still go out.
                foreach (string raw in ccList.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => c.Length > 0))
                {
                    try { msg.CC.Add(raw); } catch { }
                }
                return msg;
            }

            // Credentials are attached only when a user name is present. Otherwise the client
            // connects without logging in, because default Windows credentials are switched off.
            SmtpClient CreateClient(bool ssl)
            {
                var smtp = new SmtpClient(server, port)
                {
                    EnableSsl = ssl,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    UseDefaultCredentials = false
                };
                if (!string.IsNullOrEmpty(user))
                    smtp.Credentials = new NetworkCredential(user, pwd);
                return smtp;
            }

            // The blocking SmtpClient.Send runs on a pool thread so the form stays responsive, and
            // the await resumes on the UI thread, where the labels are updated. The third tuple
            // item, TLS used, is discarded.
            var (error, tlsAvailable, _) = await Task.Run<(Exception? Error, bool TlsAvailable, bool TlsUsed)>(() =>
            {
                // Without TLS requested, first probe whether the server accepts TLS
                if (!useTls)
                {
                    // When TLS was not requested, the first attempt still sends with SSL enabled.
                    // If that succeeds, the real test message has already gone out encrypted and
                    // no second send is made. Any failure in this probe, including a bad address,
                    // is discarded and the plain attempt follows.
                    try
                    {
                        using MailMessage probeMsg = BuildMessage();
                        using SmtpClient probeClient = CreateClient(true);
                        probeClient.Send(probeMsg);
                        return (null, true, true);
                    }
                    catch { }
                }
                // The main attempt uses the requested setting. On success tlsAvailable simply
                // mirrors useTls, so after a failed probe it is false.
                try
                {
                    using MailMessage msg = BuildMessage();
                    using SmtpClient client = CreateClient(useTls);
                    client.Send(msg);
                    return (null, useTls, useTls);
                }
                catch (Exception ex)
                {
                    // A failure reports no TLS availability, and the caller uses only the
                    // exception in that case.
                    return (ex, false, false);
                }
            });

            btnTestEmail.Enabled = true;
            if (error == null)
            {
                // There are three success outcomes. The probe succeeded although TLS was off,
                // which advises enabling it; the probe failed but the plain send worked; or TLS
                // was requested and used.
                if (tlsAvailable && !useTls)
                {
                    lblTestEmailStatus.ForeColor = Color.FromArgb(180, 100, 0);
                    lblTestEmailStatus.Text = "✔ Sent to " + toAddr + " — TLS is available on this server. Consider enabling TLS in settings.";
                }
                else if (!tlsAvailable && !useTls)
                {
                    lblTestEmailStatus.ForeColor = Color.FromArgb(0, 128, 0);
                    lblTestEmailStatus.Text = "✔ Sent to " + toAddr + ". Note: TLS is not available on this server — email sent unencrypted.";
                }
                else
                {
                    lblTestEmailStatus.ForeColor = Color.FromArgb(0, 128, 0);
                    lblTestEmailStatus.Text = "✔ Test email sent to " + toAddr + " (TLS encrypted).";
                }
                // The logged TlsUsed value is tlsAvailable, which is true whenever the message
                // went out with SSL, whether by request or through the probe.
                AuditService.Log("SmtpTest", $"{server}:{port}",
                    $"From={fromAddr}; To={toAddr}; Mode={smtpMode}; TlsRequested={useTls}; TlsUsed={tlsAvailable}", true);
            }
            else
            {
                lblTestEmailStatus.ForeColor = Color.Red;
                string failure = error.InnerException?.Message ?? error.Message;
                // The status shows the inner exception's message when there is one. Anything over
                // 80 characters is cut, so a 120-character message shows its first 80 characters
                // plus an ellipsis. The audit entry keeps the full text.
                lblTestEmailStatus.Text = failure.Length > 80 ? "✗ " + failure.Substring(0, 80) + "…" : "✗ " + failure;
                AuditService.Log("SmtpTest", $"{server}:{port}",
                    $"From={fromAddr}; To={toAddr}; Mode={smtpMode}; TlsRequested={useTls}; Failed={failure}", false);
            }
        }

        /// <summary>
        /// Warns every time the first item, No Email, is chosen, then re-lays out the section for
        /// the new mode. The layout runs only after the modal box has been closed.
        /// </summary>
        internal void CmbSmtpMode_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (preferences.outerScope.formScope.fzg._cmbSmtpMode.SelectedIndex == 0)
            {
                MessageBox.Show(preferences.outerScope.formScope.fzg,
                    "No Email mode will disable all email notifications in this application.\n\nCertificate request approvals, declines, and PKI alerts will not be sent.\n\nYou can re-enable email at any time by selecting a different mode.",
                    "Email Disabled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            LayoutSmtpControls();
        }
    }

    // -- Group permission editor -------------------------------------------

    private sealed partial class GroupPermControls
    {
        public Label lblGrpOuHint = null!;
        public RadioButton radOu = null!;
        public TextBox txtGrpOu = null!;
        public Label lblGrpFilterHint = null!;
        public RadioButton radFilter = null!;
        public TextBox txtGrpFilter = null!;
        public Button btnRemoveGroups = null!;
        public Label lblGroupsHint = null!;
        /// <summary>
        /// This is the Y position of the groups list's top edge in the panel. ScGroupsLayout
        /// subtracts it from the space above the hint to work out the list's height.
        /// </summary>
        public int listTop;
        public Button btnSelectAllGroups = null!;
        public Button btnFindGroups = null!;
        public Label lblGrpStatus = null!;
        public Button btnBrowseGrpOu = null!;
        /// <summary>
        /// Holds the rule rows in display order. Each row's Top is derived from its index (4 +
        /// index × 32), so this list and pnlRules.Controls must be kept in step.
        /// </summary>
        public List<Panel> ruleRows = null!;
        public Panel pnlRules = null!;
        /// <summary>
        /// These controls are shown or hidden together by SetGroupConfigState, depending on whether
        /// a group is selected.
        /// </summary>
        public Control[] configControls = null!;
        public Label lblConfigFor = null!;
        public ComboBox cmbMemberType = null!;
        public Label lblConfigStatus = null!;

        /// <summary>
        /// Each hint shows only while its radio button is selected and its box is empty. The four
        /// handlers below all route here, so any radio or text change rechecks both hints.
        /// </summary>
        internal void GrpHintVisibility_Changed()
        {
            lblGrpOuHint.Visible = radOu.Checked && string.IsNullOrEmpty(txtGrpOu.Text);
            lblGrpFilterHint.Visible = radFilter.Checked && string.IsNullOrEmpty(txtGrpFilter.Text);
        }

        internal void GrpOuRadio_CheckedChanged(object? sender, EventArgs e) => GrpHintVisibility_Changed();

        internal void GrpFilterRadio_CheckedChanged(object? sender, EventArgs e) => GrpHintVisibility_Changed();

        internal void GrpOuText_Changed(object? sender, EventArgs e) => GrpHintVisibility_Changed();

        internal void GrpFilterText_Changed(object? sender, EventArgs e) => GrpHintVisibility_Changed();

        internal void ScGroupsLayout()
        {
            int panelH = appSection.scGroups.ClientSize.Height;
            int panelW = appSection.scGroups.ClientSize.Width;
            // Returns early while the panel has no size, for example before it has been laid out,
            // so negative sizes are never computed.
            if (panelH <= 0 || panelW <= 0) return;

            // Buttons sit 35px from the bottom panel edge
            int grpBtnY = panelH - 35 - btnRemoveGroups.Height;

            // Hint sits 14px above the buttons
            int grpHintY = grpBtnY - 14 - lblGroupsHint.Height;

            // Group list fills the space below its top and stops 18px above the hint
            int available = grpHintY - 18;
            // For example, a 500-pixel-high panel with 30-pixel buttons and a 20-pixel hint puts
            // the buttons at 435 and the hint at 401, leaving 383. With listTop at 100 the list is
            // 283 high. The list is kept at least 120 high and 400 wide even when that exceeds the
            // computed space.
            int maxLh = Math.Max(120, available - listTop);
            appSection.gjy.gcc.fzg._lstPkiGroups.Size = new System.Drawing.Size(
                Math.Max(400, panelW - 40), maxLh);

            lblGroupsHint.Location = new System.Drawing.Point(20, grpHintY);
            btnRemoveGroups.Location = new System.Drawing.Point(20, grpBtnY);
            btnSelectAllGroups.Location = new System.Drawing.Point(192, grpBtnY);
        }

        /// <summary>
        /// Layout runs when the handle is created as well as on resize, so the list is sized as
        /// soon as the panel first has real dimensions.
        /// </summary>
        internal void ScGroups_HandleCreated(object? sender, EventArgs e) => ScGroupsLayout();

        internal void ScGroups_Resize(object? sender, EventArgs e) => ScGroupsLayout();

        /// <summary>
        /// Builds one unattached 30-pixel row of editors for a rule. With no existing rule it
        /// defaults to Flag, Username, starts with and empty text. The caller positions the row and
        /// adds it to ruleRows and pnlRules.
        /// </summary>
        internal Panel CreateRuleRow(FilterRule? existing = null)
        {
            var row = new Panel { Height = 30, Width = 840, BackColor = Color.White };

            var actionCombo = new ComboBox
            {
                Width = 72,
                Left = 4,
                Top = 4,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8.5f)
            };
            actionCombo.Items.AddRange(["Accept", "Flag"]);
            // Only Accept maps to the first item; any other action, and a new row, selects Flag.
            actionCombo.SelectedIndex = existing?.Action == FilterAction.Accept ? 0 : 1;

            var fieldCombo = new ComboBox
            {
                Width = 100,
                Left = 82,
                Top = 4,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8.5f)
            };
            fieldCombo.Items.AddRange(["Username", "Display Name"]);
            fieldCombo.SelectedIndex = existing?.Field == FilterField.DisplayName ? 1 : 0;

            var opCombo = new ComboBox
            {
                Width = 130,
                Left = 188,
                Top = 4,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8.5f)
            };
            opCombo.Items.AddRange(["starts with", "ends with", "contains", "not starts with", "not ends with", "not contains", "wildcard", "regex"]);
            // Item positions in the operator combo must match this switch. A null rule or an
            // unlisted operator falls back to starts with.
            opCombo.SelectedIndex = existing?.Operator switch
            {
                FilterOperator.StartsWith => 0,
                FilterOperator.EndsWith => 1,
                FilterOperator.Contains => 2,
                FilterOperator.NotStartsWith => 3,
                FilterOperator.NotEndsWith => 4,
                FilterOperator.NotContains => 5,
                FilterOperator.Wildcard => 6,
                FilterOperator.Regex => 7,
                _ => 0
            };

            var valueBox = new TextBox
            {
                Width = 180,
                Left = 324,
                Top = 5,
                Font = new Font("Segoe UI", 8.5f),
                Text = existing?.Value ?? "",
                PlaceholderText = "value"
            };

            var labelBox = new TextBox
            {
                Width = 160,
                Left = 510,
                Top = 5,
                Font = new Font("Segoe UI", 8.5f),
                Text = existing?.Label ?? "",
                PlaceholderText = "label (optional)"
            };

            var btnRemove = new Button
            {
                Text = "✕",
                Width = 28,
                Height = 24,
                Left = 676,
                Top = 3,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(200, 60, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8f),
                Cursor = Cursors.Hand
            };
            btnRemove.FlatAppearance.BorderSize = 0;
            // Removing a row restacks the remaining ones from the top in 32-pixel steps and
            // shrinks the scroll area. For example, three remaining rows sit at 4, 36 and 68 with
            // a scroll height of 104. The handler captures row, so each button removes its own
            // row.
            btnRemove.Click += (_, _) =>
            {
                ruleRows.Remove(row);
                pnlRules.Controls.Remove(row);
                int rTop = 4;
                foreach (var r in ruleRows) { r.Top = rTop; rTop += 32; }
                pnlRules.AutoScrollMinSize = new Size(0, rTop + 4);
            };

            // Tag keeps the five editors as a typed tuple, so the rule's values can be read back
            // from the row panel without searching its Controls.
            row.Tag = (actionCombo, fieldCombo, opCombo, valueBox, labelBox);
            row.Controls.AddRange(new Control[] { actionCombo, fieldCombo, opCombo, valueBox, labelBox, btnRemove });
            return row;
        }

        internal void BuildRuleRow_FromStored(FilterRule? existing = null)
        {
            Panel row = CreateRuleRow(existing);
            // Top is computed from the count before adding, so rows stack in insertion order. The
            // scroll height matches the removal handler's 4 + count × 32 + 4.
            row.Top = 4 + ruleRows.Count * 32;
            ruleRows.Add(row);
            pnlRules.Controls.Add(row);
            pnlRules.AutoScrollMinSize = new Size(0, 4 + ruleRows.Count * 32 + 4);
        }

        internal void BuildRuleRow_Click(object? sender, EventArgs e)
        {
            // The add button creates a blank rule row after the existing ones.
            BuildRuleRow_FromStored(null);
        }

        internal void SetGroupConfigState(bool show)
        {
            foreach (Control c in configControls) c.Visible = show;
        }

        /// <summary>
        /// Clearing ruleRows and pnlRules first stops rows from a previously selected group piling
        /// up. A group with no stored config gets member type index 0 and no rule rows.
        /// </summary>
        internal void LoadGroupConfig(string groupName)
        {
            lblConfigFor.Text = "Configuring: " + groupName;
            ruleRows.Clear();
            pnlRules.Controls.Clear();
            GroupConfig? existing = AppSettings.LoadGroupConfig(groupName);
            cmbMemberType.SelectedIndex = existing?.MemberType switch
            {
                MemberTypeFilter.User => 1,
                MemberTypeFilter.Computer => 2,
                _ => 0
            };
            if (existing != null)
            {
                foreach (FilterRule rule in existing.Rules)
                    BuildRuleRow_FromStored(rule);
            }
            // The status is reset so a message left from the previous group does not stay on
            // screen.
            lblConfigStatus.Text = "";
            lblConfigStatus.ForeColor = Color.Gray;
        }

        internal void GroupsList_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // With nothing selected, the config editors are hidden and no group is loaded.
            if (appSection.gjy.gcc.fzg._lstPkiGroups.SelectedItems.Count == 0)
            {
                SetGroupConfigState(false);
                return;
            }

            SetGroupConfigState(true);
            // The group name comes from the second column of the first selected item, so every
            // list item needs at least two columns.
            LoadGroupConfig(appSection.gjy.gcc.fzg._lstPkiGroups.SelectedItems[0].SubItems[1].Text);
        }
    }
}

public partial class MainForm
{
    private sealed partial class SmtpControls
    {
        public Button btnTestEmail;
        public CheckBox chkCustomSubject;
        /// <summary>
        /// Shown only in No Email mode, in place of the server rows.
        /// </summary>
        public Label lblNoEmailWarn;
        public Label lblSubject;
        public Label lblTestEmailStatus;
        public TextBox txtSubject;
        /// <summary>
        /// LayoutSmtpControls and both handlers reach the mode combo and the SMTP text boxes
        /// through this field, so it must be assigned before any of them runs.
        /// </summary>
        public PreferencesScope preferences;
    }

    /// <summary>
    /// The preferences section of App Settings: the SMTP row captions, the PKI groups panel, and
    /// the section scope that leads back to the Settings tab.
    /// </summary>
    private sealed partial class PreferencesScope
    {
        public Label lblMode;
        public Label lblServer;
        public Label lblPort;
        public Label lblUser;
        public Label lblFrom;
        public Label lblPkiTeam;
        public Label lblCcCert;
        public Panel scGroups;
        public SettingsSectionScope outerScope;
    }

    /// <summary>A section of the Settings tab; formScope is the tab's own closure.</summary>
    private sealed partial class SettingsSectionScope
    {
        public SettingsTabScope formScope;
    }
}
