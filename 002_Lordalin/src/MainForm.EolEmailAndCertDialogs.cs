/*
 * Builds three dialogs on the main form that act on one certificate: an expiry notice email, a
 * revocation with an optional email, and a read-only detail view. Each dialog reads the request's
 * full CA record by running certutil -view limited to its RequestID. It then merges the parsed
 * text lines with the CertSearchResult stored in the grid row's Tag, or with the one passed in.
 * Email addresses come from an LDAP lookup first and from email entries in the SAN second. A
 * second partial block supplies the grid, the status label, small parsing helpers and the button
 * factory for the bottom bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ─── EOL EMAIL SENDER ───
        private async System.Threading.Tasks.Task SendEolEmail()
        {
            // Only the first selected row is used, and with no selection the method does nothing
            // at all.
            if (grid.SelectedRows.Count == 0) return;
            
            // The settings are checked before any certutil or LDAP work. The message names the
            // first problem found, in this order: mode "None", then an empty server, then an empty
            // From address.
            if (owner._userSettings.SmtpMode == "None" ||
                string.IsNullOrWhiteSpace(owner._userSettings.SmtpServer) ||
                string.IsNullOrWhiteSpace(owner._userSettings.SmtpFrom))
            {
                MessageBox.Show(
                    (owner._userSettings.SmtpMode == "None" ? "Email notifications are disabled." :
                     string.IsNullOrWhiteSpace(owner._userSettings.SmtpServer) ? "SMTP server is not configured." :
                     "Sender (From) address is not configured.") +
                    "\n\nGo to Settings → App Settings → Email / SMTP to configure email before sending notifications.",
                    "Email Not Configured", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Rows whose Tag is not a CertSearchResult are ignored without a message.
            var row  = grid.SelectedRows[0];
            var cert = row.Tag as Services.CertSearchResult;
            if (cert == null) return;

            // Compute days remaining
            if (!DateTime.TryParse(cert.NotAfter, out var expDt)) return;
            // Partial days round up, so an expiry 2.1 days away gives 3 and one 0.2 days away
            // gives 1. An expiry up to a day in the past gives 0, and older ones give negative
            // numbers. An unparseable NotAfter already made the method return silently on the line
            // above.
            int daysLeft = (int)Math.Ceiling((expDt - DateTime.Now).TotalDays);

            // The finally block below always overwrites this text with the grid count, whether or
            // not the certutil read succeeds.
            lblEolStatus.Text = "Fetching certificate details…";

            // ── Full cert view (one CertUtil -config call gives both SAN + Subject DN) ──
            string certSan = "", certSubjectDn = "";
            // Any failure in certutil or in parsing leaves certSan and certSubjectDn empty. The
            // SAN email fallback, the RITM line and the SAN block below then simply produce
            // nothing.
            try
            {
                var (san, subjectDn) = await System.Threading.Tasks.Task.Run(() =>
                {
                    var r  = Helpers.ProcessHelper.RunProcess("certutil", new[]
                        { "-config", cert.CaConfig, "-view", "-restrict", $"RequestID={cert.RequestId}" }, 15000);
                    var lines = r.Output;
                    var sanVal   = Services.CertSearchService.ParseSanFromFullView(lines);
                    var dnVal    = "";
                    // The first output line shaped like "Distinguished Name : value" supplies the
                    // subject DN, with surrounding quotes trimmed. The scan stops at that first
                    // match.
                    foreach (var l in lines)
                    {
                        var dnM = System.Text.RegularExpressions.Regex.Match(l,
                            @"Distinguished Name\s*:\s*(.+)",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (dnM.Success) { dnVal = dnM.Groups[1].Value.Trim().Trim('"'); break; }
                    }
                    return (sanVal, dnVal);
                });
                certSan       = san;
                certSubjectDn = subjectDn;
            }
            catch { }
            finally { lblEolStatus.Text = $"{grid.Rows.Count} certificate(s) expiring within 60 days."; }

            // ── Requester email via LDAP (auto-resolve, editable in dialog) ──
            // LDAP is a network call — run on background thread so the UI stays responsive.
            string requesterEmail = "";
            if (!string.IsNullOrEmpty(cert.RequesterName) &&
                cert.RequesterName.Contains('\\'))          // DOMAIN\user format only
            {
                try { requesterEmail = await System.Threading.Tasks.Task.Run(() =>
                          Services.LdapService.GetUserEmail(cert.RequesterName) ?? ""); }
                catch { }
            }
            if (string.IsNullOrEmpty(requesterEmail))
            {
                // Fallback: email entries in the SAN, then E / EMAIL in the subject DN
                var fromSan = certSan
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim())
                    .Where(l => l.StartsWith("RFC822 Name=",   StringComparison.OrdinalIgnoreCase) ||
                                l.StartsWith("Email Address=",  StringComparison.OrdinalIgnoreCase))
                    .Select(l => { int i = l.IndexOf('='); return i >= 0 ? l[(i+1)..].Trim() : ""; })
                    .FirstOrDefault(e => !string.IsNullOrEmpty(e)) ?? "";
                // E values are tried before EMAIL values, and the first one found wins. If nothing
                // is found, the To address stays empty and can be typed in the dialog.
                if (string.IsNullOrEmpty(fromSan))
                    fromSan = ExtractDnField(certSubjectDn, "E").Concat(ExtractDnField(certSubjectDn, "EMAIL")).FirstOrDefault() ?? "";
                requesterEmail = fromSan;
            }

            // Urgency prefix for subject
            string urgencyPrefix = daysLeft <= 7  ? "[CRITICAL] " :
                                   daysLeft <= 15 ? "[URGENT] "   :
                                   daysLeft <= 30 ? "[WARNING] "  : "";
            // For example, daysLeft 12 gives "[URGENT] Cert Expiry in 12 Days", 5 gives
            // "[CRITICAL] …", and 45 gives no prefix.
            string subject = $"{urgencyPrefix}Cert Expiry in {daysLeft} Days";

            // ── Template: display name + OID from already-loaded cert templates ──
            string templateName = cert.TemplateName;
            string templateOid  = "";
            // The certificate's template string may be a short name, a display name or an OID. The
            // first template in _allTemplates that matches any of them, ignoring case, is used.
            // Its display name and OID replace the defaults only when they are non-empty.
            var tmplMatch = owner._allTemplates.FirstOrDefault(t =>
                (!string.IsNullOrEmpty(t.ShortName)   && t.ShortName.Equals(cert.TemplateName,   StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(t.DisplayName) && t.DisplayName.Equals(cert.TemplateName, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(t.OID)         && t.OID.Equals(cert.TemplateName,         StringComparison.OrdinalIgnoreCase)));
            if (tmplMatch != null)
            {
                if (!string.IsNullOrEmpty(tmplMatch.DisplayName)) templateName = tmplMatch.DisplayName;
                if (!string.IsNullOrEmpty(tmplMatch.OID))         templateOid  = tmplMatch.OID;
            }

            // ── RITM / 3rd-party DN field from Subject DN (PendingOuPattern + RitmSubjectField) ──
            string ritmLine      = "";
            // The configured field name is uppercased before it is handed to ExtractDnField.
            string ritmFieldUP   = owner._userSettings.RitmSubjectField.ToUpperInvariant();
            // Strip trailing * and spaces from PendingOuPattern so the prefix can be used as a StartsWith() check
            string ritmPrefix    = owner._userSettings.PendingOuPattern.TrimEnd('*', ' ');
            if (!string.IsNullOrEmpty(certSubjectDn) && !string.IsNullOrEmpty(ritmFieldUP))
            {
                // Only values that start with the prefix are kept, and an empty prefix keeps every
                // value. For example, a pattern "RITM*" gives the prefix "RITM", which keeps
                // "RITM0012".
                var ritmVals = ExtractDnField(certSubjectDn, ritmFieldUP)
                    .Where(v => string.IsNullOrEmpty(ritmPrefix) || v.StartsWith(ritmPrefix, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // The prefix itself serves as the row label, and several matching values are
                // joined with commas on one line.
                if (ritmVals.Count > 0)
                    ritmLine = $"  {ritmPrefix}               : {string.Join(", ", ritmVals)}\r\n";
            }

            // ── SAN block for email body (cleaned, indented under label) ──
            string sanBlock = "";
            if (!string.IsNullOrEmpty(certSan))
            {
                // Each non-blank SAN line is trimmed and indented four spaces under a "Subject Alt
                // Names:" header. The block is preceded by a blank line in the body.
                var sanLines = certSan
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                if (sanLines.Count > 0)
                    sanBlock = $"  Subject Alt Names:\r\n{string.Join("\r\n", sanLines.Select(s => $"    {s}"))}\r\n";
            }

            // Email body — no Request ID
            string body =
                $"Dear {cert.RequesterName},\r\n\r\n" +
                $"This is an automated notification from the PKI Management system.\r\n\r\n" +
                $"A certificate issued to you will expire in {daysLeft} day(s):\r\n\r\n" +
                $"  Common Name : {cert.CommonName}\r\n" +
                ritmLine +
                $"  Template    : {templateName}\r\n" +
                (string.IsNullOrEmpty(templateOid) ? "" : $"  Template OID: {templateOid}\r\n") +
                $"  Issued by   : {cert.CaName}\r\n" +
                $"  Expires     : {expDt:yyyy-MM-dd}\r\n" +
                (sanBlock.Length > 0 ? $"\r\n{sanBlock}" : "") +
                $"\r\nPlease renew this certificate as early as possible to avoid service disruption.\r\n\r\n" +
                $"If you require assistance, please contact your PKI administrator.\r\n\r\nRegards,\r\nPKI Management";

            // The selection is read again after the awaits above. When it is empty at this point,
            // the audit record and the grid stamp are skipped.
            var targetRow = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0] : null;
            // Only a true result from ShowEolEmailDialog leads to the audit record and the row
            // update. The subject and body passed here are the dialog's starting values.
            if (owner.ShowEolEmailDialog(requesterEmail, subject, body, cert, daysLeft) && targetRow != null)
            {
                var nowEs = DateTime.Now;
                string sendTimestamp = nowEs.ToString("yyyy-MM-dd HH:mm");
                string sentByUser    = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                // The audit write runs on a background thread. The grid cells are set only after
                // it completes.
                await System.Threading.Tasks.Task.Run(() =>
                    Services.AuditService.RecordEolEmailSent(cert.CaConfig, cert.RequestId, cert.CaName, cert.CommonName));
                // The row is stamped with the local time to the minute and the current Windows
                // account name.
                targetRow.Cells["EmailSent"].Value = sendTimestamp;
                targetRow.Cells["SentBy"].Value    = sentByUser;
            }
        }


        /// <summary>
        /// Asks for a revocation reason and an optional notice email. On OK it revokes the
        /// certificate through certutil, triggers a refresh of the expiry list and, if chosen,
        /// sends the email in the background.
        /// </summary>
        private void ShowRevokeCertDialog()
        {
            if (grid.SelectedRows.Count == 0) return;
            var row  = grid.SelectedRows[0];
            var cert = row.Tag as Services.CertSearchResult;
            if (cert == null) return;

            // Enrich missing fields
            if (string.IsNullOrEmpty(cert.RequesterName) && string.IsNullOrEmpty(cert.SubjectAltName))
            {
                // certutil runs only when both fields are missing. Each missing field is filled
                // through `with`, which builds a new value held in the local cert, so row.Tag
                // keeps the old one.
                try
                {
                    var r  = Helpers.ProcessHelper.RunProcess("certutil", new[] { "-config", cert.CaConfig, "-view", "-restrict", $"RequestID={cert.RequestId}" });
                    var lines = r.Output;
                    if (string.IsNullOrEmpty(cert.RequesterName)) cert = cert with { RequesterName = Services.CertSearchService.ParseRequesterNameFromCertView(lines) };
                    if (string.IsNullOrEmpty(cert.SubjectAltName)) cert = cert with { SubjectAltName = Services.CertSearchService.ParseSanFromFullView(lines) };
                }
                catch {}
            }

            // The combo lists these labels in the same order, so cmbReason.SelectedIndex indexes
            // this array directly. The number paired with a label is the reason code that certutil
            // -revoke receives.
            var  reasons = new[] {
                (0, "Unspecified"),
                (1, "Key Compromised"),
                (2, "CA Compromised"),
                (3, "Affiliation Changed"),
                (4, "Superseded"),
                (5, "Cessation of Operation"),
                (6, "Certificate Hold"),
                (9, "Privilege Withdrawn")
            };

            // The body reads the enriched cert captured above. It stamps the time at each call, so
            // the date shown is when the body was last built, not when the revocation ran.
            string BuildBody(string reasonText) =>
                $"Dear {cert.RequesterName},\r\n\r\n" +
                $"The following certificate has been revoked:\r\n\r\n" +
                $"  Common Name          : {cert.CommonName}\r\n" +
                $"  Certificate Authority: {cert.CaName}\r\n" +
                $"  Request ID           : {cert.RequestId}\r\n" +
                (!string.IsNullOrEmpty(cert.SerialNumber) ? $"  Serial Number        : {cert.SerialNumber}\r\n" : "") +
                $"  Revocation Reason    : {reasonText}\r\n" +
                $"  Revocation Date      : {DateTime.Now:yyyy-MM-dd HH:mm}\r\n\r\n" +
                $"If you believe this was done in error, please contact the PKI team.";

            using var dlg = new Form
            {
                Text            = "Revoke Certificate",
                ClientSize      = new Size(500, 420),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox     = false,
                MinimizeBox     = false,
                StartPosition   = FormStartPosition.CenterParent,
                BackColor       = Color.White
            };

            dlg.Controls.Add(new Label
            {
                Text     = $"CN: {cert.CommonName}",
                Bounds   = new Rectangle(16, 14, 452, 20),
                Font     = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 40, 40),
                AutoSize = false
            });
            dlg.Controls.Add(new Label { Text = "Reason:", Bounds = new Rectangle(16, 52, 60, 20) });
            var cmbReason = new ComboBox
            {
                Bounds        = new Rectangle(82, 48, 280, 24),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Selecting index 0 means the dialog opens on "Unspecified", which matches the initial
            // body text.
            foreach (var (_, txt) in reasons) cmbReason.Items.Add(txt);
            cmbReason.SelectedIndex = 0;
            dlg.Controls.Add(cmbReason);

            // The box starts unchecked, and every email control below starts disabled to match.
            var chkEmail = new CheckBox
            {
                Text      = "Send email notification",
                Bounds    = new Rectangle(16, 88, 220, 22),
                Checked   = false,
                ForeColor = Color.FromArgb(30, 60, 120)
            };
            dlg.Controls.Add(chkEmail);

            var lblTo = new Label { Text = "To:", Bounds = new Rectangle(16, 110, 40, 18), ForeColor = Color.Gray, Enabled = false };
            
            string requesterEmail = "";
            if (!string.IsNullOrEmpty(cert.RequesterName))
            {
                var ldapEmail = Services.LdapService.GetUserEmail(cert.RequesterName);
                if (!string.IsNullOrEmpty(ldapEmail)) requesterEmail = ldapEmail;
            }
            if (string.IsNullOrEmpty(requesterEmail) && !string.IsNullOrEmpty(cert.SubjectAltName))
            {
                var sanLines = cert.SubjectAltName.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var first = sanLines.Select(l => l.Trim())
                    .Where(l => l.StartsWith("RFC822 Name=", StringComparison.OrdinalIgnoreCase) ||
                                l.StartsWith("Email Address=", StringComparison.OrdinalIgnoreCase))
                    .Select(l => { int i = l.IndexOf('='); return i >= 0 ? l[(i + 1)..].Trim() : ""; })
                    .FirstOrDefault(e => !string.IsNullOrEmpty(e));
                // A SAN email is used only when LDAP returned nothing. If neither source finds an
                // address, the To box stays empty for the user to fill.
                if (first != null) requesterEmail = first;
            }

            var txtTo = new TextBox { Bounds = new Rectangle(100, 108, 362, 22), Text = requesterEmail, Enabled = false, BackColor = Color.FromArgb(245,245,245) };
            var lblCc = new Label { Text = "CC:", Bounds = new Rectangle(16, 136, 40, 18), ForeColor = Color.Gray, Enabled = false };
            var txtCc = new TextBox { Bounds = new Rectangle(100, 134, 362, 22), Enabled = false, BackColor = Color.FromArgb(245,245,245) };
            var lblSubj = new Label { Text = "Subject:", Bounds = new Rectangle(16, 164, 60, 18), ForeColor = Color.Gray, Enabled = false };
            var txtSubj = new TextBox { Bounds = new Rectangle(80, 162, 382, 22), Text = "Certificate Revoked - " + cert.CommonName, Enabled = false, BackColor = Color.FromArgb(245,245,245) };
            var lblBody = new Label { Text = "Body:", Bounds = new Rectangle(16, 192, 450, 18), ForeColor = Color.Gray, Enabled = false };
            var txtBody = new TextBox
            {
                Bounds     = new Rectangle(16, 212, 448, 145),
                Text       = BuildBody(reasons[0].Item2),
                Multiline  = true,
                WordWrap   = true,
                AcceptsReturn = true,
                AcceptsTab = false,
                Enabled    = false,
                ScrollBars = ScrollBars.Vertical,
                Font       = new Font("Consolas", 8.5f),
                BackColor  = Color.FromArgb(245, 245, 245)
            };
            // The initial Text is set before this handler is attached, so bodyEdited starts false.
            // Any later keystroke sets it and freezes the body against reason changes.
            bool bodyEdited = false;
            txtBody.TextChanged += (_, __) => bodyEdited = true;
            cmbReason.SelectedIndexChanged += (_, __) =>
            {
                // Without saving and restoring the flag, the programmatic Text assignment would
                // fire TextChanged. The first reason change would then count as a user edit and
                // stop every later rebuild.
                if (!bodyEdited)
                {
                    bool e = bodyEdited;   // protect guard flag during auto-set
                    txtBody.Text = BuildBody(reasons[cmbReason.SelectedIndex].Item2);
                    bodyEdited = e;
                }
            };
            dlg.Controls.AddRange(new Control[] { lblTo, txtTo, lblCc, txtCc, lblSubj, txtSubj, lblBody, txtBody });

            // One switch covers all eight email controls, so the checkbox enables or disables them
            // together.
            void SetEmailControlsEnabled(bool en)
            {
                foreach (var c in new Control[] { lblTo, txtTo, lblCc, txtCc, lblSubj, txtSubj, lblBody, txtBody })
                    c.Enabled = en;
            }
            chkEmail.CheckedChanged += (_s, _e) => SetEmailControlsEnabled(chkEmail.Checked);

            // Buttons pinned to the bottom of the dialog
            var pnlBtns = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(242, 246, 255) };
            // Buttons with a DialogResult close the modal dialog when clicked. The AcceptButton
            // and CancelButton settings below map Enter to Revoke and Esc to Cancel.
            var btnRevoke = new Button { Text = "Revoke", DialogResult = DialogResult.OK, Bounds = new Rectangle(294, 10, 90, 28) };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(392, 10, 90, 28) };
            pnlBtns.Controls.AddRange(new Control[] { btnRevoke, btnCancel });
            dlg.Controls.Add(pnlBtns);
            dlg.AcceptButton = btnRevoke;
            dlg.CancelButton = btnCancel;

            // Body fills the space between its top and the button bar
            int dy = txtBody.Top;
            // The body keeps 16-pixel side margins and stretches down to 8 pixels above the button
            // bar, never below 80 pixels tall. At the starting 500×420 size with top 212, the
            // height is 420 − 48 − 8 − 212 = 152.
            void LayoutBody()
            {
                txtBody.Width  = dlg.ClientSize.Width - 32;
                txtBody.Height = Math.Max(80, dlg.ClientSize.Height - pnlBtns.Height - 8 - dy);
            }
            dlg.Load   += (_s, _e) => LayoutBody();
            dlg.Resize += (_s2, _e2) => LayoutBody();

            // Anything other than the Revoke button, including closing the window, returns before
            // any revocation.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            var serial = cert.SerialNumber;
            // When the result has no serial number, it is read as CSV. The second column of the
            // first line whose value is not blank and is not a header label is taken.
            if (string.IsNullOrEmpty(serial))
            {
                var r = Helpers.ProcessHelper.RunProcess("certutil", new[] { "-config", cert.CaConfig, "-view", "-restrict", $"RequestID={cert.RequestId}", "-out", "RequestID,SerialNumber", "csv" }, 30000);
                foreach (var line in r.Output)
                {
                    var parts = line.Split(',');
                    if (parts.Length >= 2)
                    {
                        var val = parts[1].Trim().Trim('"');
                        if (!string.IsNullOrEmpty(val) && !val.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase) && !val.Equals("Serial Number", StringComparison.OrdinalIgnoreCase))
                        { serial = val; break; }
                    }
                }
            }
            // The reason is read from the combo after the dialog closes. This is safe because the
            // controls still exist until the using block disposes the dialog.
            var rCode  = reasons[cmbReason.SelectedIndex].Item1;
            // The result of the revoke is checked here. The refresh and the optional email
            // run only if certutil succeeded.
            var (exitCode, output) = Helpers.ProcessHelper.RunCertutil(new[] { "-config", cert.CaConfig, "-revoke", serial, rCode.ToString() });
            // On failure, up to the first four non-blank output lines are joined with spaces in
            // the error box. No refresh or email follows.
            if (exitCode != 0)
            {
                MessageBox.Show("Revocation failed:\n" + string.Join(" ", output.Where(l => !string.IsNullOrWhiteSpace(l)).Take(4)), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            
            // The refresh is not awaited. RefreshCertExpiryStatus already returns a completed
            // task.
            _ = owner.RefreshCertExpiryStatus();

            if (chkEmail.Checked)
            {
                // The email fields are copied into locals on the UI thread. The background task
                // then never touches controls of the dialog, which is about to be disposed.
                string finalBody = txtBody.Text;
                string emailTo   = txtTo.Text.Trim();
                string emailCc   = txtCc.Text.Trim();
                string emailSubj = txtSubj.Text.Trim();
                // The send is fire-and-forget, so its outcome is not observed here.
                _ = System.Threading.Tasks.Task.Run(() => SendDeclineEmail(emailTo, emailCc, emailSubj, finalBody));
            }
        }

        // ─── CERT DETAIL DIALOG ───
        // Grouped sections read from the CA's view of the request
        private async void ShowCertDetailDialog(Services.CertSearchResult cert)
        {
            // As an async void method, it returns to its caller at the first await, and the modal
            // dialog opens only once certutil has finished. The window is sizable but cannot
            // shrink below 560×400.
            using var dlg = new Form
            {
                Text            = "Certificate Details",
                ClientSize      = new Size(660, 640),
                FormBorderStyle = FormBorderStyle.Sizable,
                MaximizeBox     = false,
                MinimizeBox     = false,
                StartPosition   = FormStartPosition.CenterParent,
                BackColor       = Color.White,
                MinimumSize     = new Size(560, 400)
            };

            // The scrolling section area sits above the 52-pixel bottom bar and is anchored on all
            // sides, so it grows with the window.
            var secContainer = new Panel
            {
                Bounds     = new Rectangle(0, 0, dlg.ClientSize.Width, dlg.ClientSize.Height - 52),
                Anchor     = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoScroll = true,
                BackColor  = Color.White
            };
            dlg.Controls.Add(secContainer);

            // secY is the running vertical cursor. Each section header adds 28 pixels (6 + 22),
            // and each shown row adds 24.
            int secY = 14;
            // The width leaves room for a vertical scroll bar and is never less than 240. It is
            // measured once here, so later resizing does not widen the value boxes.
            int ContentWidth() => Math.Max(240, secContainer.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            int contentW = ContentWidth();

            // ─── Fetch Certificate Attributes ───
            var (parsed, san) = await System.Threading.Tasks.Task.Run(() =>
            {
                var rawOut = Helpers.ProcessHelper.RunProcess("certutil", 
                    new[]{ "-config", cert.CaConfig, "-view", "-restrict", $"RequestID={cert.RequestId}" }, 30000).Output;
                var list = new List<(string K, string V)>();
                // Blank lines and certutil's closing status lines are skipped. Each remaining line
                // is split at its first '=' into a key and a value. Values that are blank or
                // "EMPTY" are dropped, and quotes around a value are trimmed.
                foreach (var raw in rawOut)
                {
                    var t = raw.Trim();
                    if (string.IsNullOrEmpty(t)) continue;
                    if (t.StartsWith("CertUtil", StringComparison.OrdinalIgnoreCase) && (t.Contains("command completed") || t.Contains("FAILED"))) continue;
                    var eq = IndexOfFirstEquals(t);
                    // An eq of 0 or -1 means the line starts with '=' or has none, so the line is
                    // skipped.
                    if (eq > 0)
                    {
                        // Keys that are entirely quoted are skipped, because they are wrapped
                        // value lines rather than field names.
                        var key = t[..eq].Trim(); if (string.IsNullOrEmpty(key) || key.Contains('=') || RowHasQuotedScalar(key)) continue;
                        var val = t[(eq + 1)..].Trim().Trim('\"');
                        if (!string.IsNullOrWhiteSpace(val) && !val.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) list.Add((key, val));
                    }
                }
                // A SAN already on the search result wins. Otherwise it is parsed from the same
                // certutil output.
                var sanText = !string.IsNullOrWhiteSpace(cert.SubjectAltName) ? cert.SubjectAltName : Services.CertSearchService.ParseSanFromFullView(rawOut);
                return (list, sanText);
            });

            void AddSection(string title)
            {
                secY += 6;
                secContainer.Controls.Add(new Label
                {
                    Text = "── " + title + " ──",
                    Location = new Point(4, secY), AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 120)
                });
                secY += 22;
            }
            // Blank values are skipped entirely, so missing fields leave no empty rows.
            void AddRow(string lbl, string? val)
            {
                if (string.IsNullOrWhiteSpace(val)) return;
                secContainer.Controls.Add(new Label {
                    Text = lbl, Location = new Point(14, secY + 2), Size = new Size(155, 18),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(60, 100, 170)
                });
                // A borderless read-only TextBox is used so the value can be selected and copied.
                secContainer.Controls.Add(new TextBox {
                    Text = val, Location = new Point(172, secY), Size = new Size(contentW - 186, 20),
                    ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White,
                    Font = new Font("Segoe UI", 9f)
                });
                secY += 24;
            }
            // The keys are tried in the order given, and for each key only its first parsed
            // occurrence counts. The first non-empty value wins, and the result is "" when none is
            // found. For example, FV("Validity") matches a parsed "validity = 1 Year" regardless
            // of case.
            string FV(params string[] keys) => keys.Select(k => parsed.FirstOrDefault(p => p.K.Equals(k, StringComparison.OrdinalIgnoreCase)).V ?? "").FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";

            AddSection("Section From CA Information");
            AddRow("CA Name", cert.CaName);
            AddRow("CA Host", cert.CaHost);
            AddRow("Config String", cert.CaConfig);
            AddRow("Template", cert.TemplateName);

            AddSection("Request");
            AddRow("Request ID", cert.RequestId);
            AddRow("Requester", cert.RequesterName);

            AddSection("Certificate");
            AddRow("Issued Common Name", cert.CommonName);
            // FV never returns null, so this pattern reduces to a non-empty test. When the parse
            // gives nothing, the grid's own value is shown instead.
            AddRow("Certificate Template", FV("Certificate Template", "Certificate Template Name", "Template") is {} f0 && !string.IsNullOrEmpty(f0) ? f0 : cert.TemplateName);
            AddRow("Certificate Validity Period", FV("Certificate Validity Period", "Validity"));
            // The fallback dates go through FmtExp, so they show as yyyy-MM-dd HH:mm when they
            // parse.
            AddRow("Cert Effective Date", FV("Cert Effective Date", "Effective Date", "NotBefore") is {} f1 && !string.IsNullOrEmpty(f1) ? f1 : FmtExp(cert.NotBefore));
            AddRow("Cert Expiration Date", FV("Cert Expiration Date", "Certificate Expiration Date", "Expiration Date", "Expires", "Expire", "NotAfter") is {} f2 && !string.IsNullOrEmpty(f2) ? f2 : FmtExp(cert.NotAfter));
            AddRow("Public Key Container", FV("Public Key Container"));

            AddSection("Public Key");
            AddRow("Public Key Length", FV("Public Key Length", "PublicKey Size", "Key Size", "KeyLength"));
            AddRow("Public Key Algorithm", FV("Signature Algorithm", "SignatureAlgorithm", "Public Key Algorithm", "Algorithm"));

            AddSection("Enhanced Key Usage");
            AddRow("Client Authentication (1.3.6.1.5.5.7.3.2)", FV("Client Authentication"));
            AddRow("Server Authentication (1.3.6.1.5.5.7.3.1)", FV("Server Authentication", "Server Certificate"));

            AddSection("Subject Alternative Name Section");
            AddRow("SAN (DNS)", FV("Subject Alternative Name", "SAN", "DNS Name", "DNS") is {} f8 && !string.IsNullOrEmpty(f8) ? f8 : san);

            AddSection("Subject of Certificate Section");
            AddRow("Common Name (CN)", FV("Subject Common Name", "Common Name", "CN", "Subject", "Subject Name") is {} f9 && !string.IsNullOrEmpty(f9) ? f9 : cert.CommonName);
            AddRow("Country (C)", FV("C", "Country"));

            AddSection("Certificate Serial Number");
            AddRow("Serial Number", cert.SerialNumber);

            var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(242, 246, 255) };
            // The 110-pixel button is centred, with x at half the width minus 55 and never below
            // 14. At 660 wide, x is 275.
            pnlBottom.Controls.Add(BtnBottom("Close", Math.Max(14, dlg.ClientSize.Width / 2 - 55), 16, (s, e) => dlg.Close(), false, 110));
            dlg.Controls.Add(pnlBottom);
            dlg.ShowDialog(this);
        }
    }

    public partial class MainForm
    {
        private Label lblEolStatus;
        private DataGridView grid;
        // The EOL sender was lifted from a closure over the form; owner is that form.
        private MainForm owner => this;

        /// <summary>
        /// Re-reads the expiring-certificate list after a change (for example a revocation); it is
        /// the list's own Fetch, so the trial refresh rule applies to it as well.
        /// </summary>
        private Task RefreshCertExpiryStatus()
        {
            // The click handler is called directly with a null sender. The returned task is
            // already complete, so awaiting it waits for nothing beyond the handler's synchronous
            // part.
            BtnFetchEol_Click(null, EventArgs.Empty);
            return Task.CompletedTask;
        }

        /// <summary>Position of the first '=' of a certutil "Name = Value" line, or -1.</summary>
        private static int IndexOfFirstEquals(string line) => line.IndexOf('=');

        /// <summary>True for a key that is really a quoted value ("..." or '...') wrapped onto its own line.</summary>
        private static bool RowHasQuotedScalar(string key) =>
            key.Length >= 2 && ((key[0] == '"' && key[key.Length - 1] == '"') || (key[0] == '\'' && key[key.Length - 1] == '\''));

        /// <summary>A stored date shown as yyyy-MM-dd HH:mm; text that is not a date is shown as it is.</summary>
        private static string FmtExp(string value) =>
            DateTime.TryParse(value, out var d) ? d.ToString("yyyy-MM-dd HH:mm") : (value ?? "");

        /// <summary>A flat button for a dialog's bottom bar; the primary one is blue, the others grey.</summary>
        private static Button BtnBottom(string text, int x, int y, EventHandler onClick, bool primary, int width)
        {
            // The y argument is shifted up 6 pixels, so y 16 places a 30-pixel-tall button at 10
            // within the bar.
            var b = new Button
            {
                Text = text, Location = new Point(x, y - 6), Size = new Size(width, 30), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? ClrBtnBlue : Color.FromArgb(120, 130, 150), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f), Cursor = Cursors.Hand
            };
            // A zero border gives the flat look, with only the back colour marking the button.
            b.FlatAppearance.BorderSize = 0;
            b.Click += onClick;
            return b;
        }
    }
}
