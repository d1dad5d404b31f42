/*
 * Builds the EoL tab and runs the revoke path it shares with the Cert Finder. BuildTabEolCerts
 * sets up a toolbar with the fetch button and status label, a grid of fixed-width columns, a
 * context menu, a colour legend, an empty-state panel and a spinner. It stores several of these in
 * form fields so BtnFetchEol_Click can reach them. "Revoke Certificate…" passes the selected row's
 * CertSearchResult tag to RevokeCertFromFinderAsync. That method shows a reason and email dialog,
 * gets the serial (from the result or through CertservClient), requires a TOTP check, and then
 * revokes. After the revoke it audits, records the revoked cert, prunes the matching Cert Finder
 * row and optionally emails the owner.
 */
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    // ── EoL tab ──────────────────────────────────────────────────────────────

    // Controls of the EoL tab that its fetch handler (BtnFetchEol_Click) uses.
    private Button btnFetch = null!;
    /// <summary>
    /// Reset to false each time the tab is built; the shown code does not read it.
    /// </summary>
    private bool fetching;
    private Panel lblEolWatermark = null!;
    private Panel pnlLegend = null!;
    private Panel eolSpinPanel = null!;
    private System.Windows.Forms.Timer eolSpinTimer = null!;

    // A colour square with its caption at x in a legend bar.
    private static void MakeLegendSwatch(Panel bar, int x, Color color, string text)
    {
        // A 12 px square at y 7; the caption sits 4 px to its right (x + 16) and 2 px higher, so
        // the text lines up with the square in the 26 px legend bar.
        var sw = new Panel { Location = new Point(x, 7), Size = new Size(12, 12), BackColor = color, BorderStyle = BorderStyle.FixedSingle };
        var lbl = new Label { Text = text, Location = new Point(x + 16, 5), AutoSize = true,
                              Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(60, 70, 100) };
        bar.Controls.Add(sw);
        bar.Controls.Add(lbl);
    }

    /// <summary>
    /// Builds the tab's control tree and assigns the shared fields btnFetch, lblEolStatus, grid,
    /// pnlLegend, lblEolWatermark, eolSpinPanel and eolSpinTimer, so it must run before any handler
    /// that uses them.
    /// </summary>
    private Panel BuildTabEolCerts()
    {
        var outer = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        // Toolbar
        var bar = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 48,
            BackColor = Color.FromArgb(230, 236, 252),
            Padding   = new Padding(8, 0, 8, 0)
        };
        btnFetch = new Button
        {
            Text      = "  ↻  Fetch Expiring Certs",
            Location  = new Point(8, 9),
            Width     = 180,
            Height    = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = ClrRefreshGreen,
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f),
        };
        btnFetch.FlatAppearance.BorderSize = 0;
        // The button goes into _trialRefreshButtons before UpdateTrialRefreshButtons is called, so
        // that call already includes this button.
        _trialRefreshButtons.Add(btnFetch);
        UpdateTrialRefreshButtons();

        // Assigned to the form field rather than a local, so the fetch handler can post progress
        // into this label.
        lblEolStatus = new Label
        {
            Text      = "Select templates for expiry notifications in App Settings → Cert Expiry, then click Fetch.",
            AutoSize  = false,
            Location  = new Point(200, 15),
            Size      = new Size(700, 20),
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(80, 80, 120)
        };

        bar.Controls.AddRange([btnFetch, lblEolStatus]);

        // Grid
        grid = MakeGrid();
        grid.Dock = DockStyle.Fill;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // With auto-sizing off, the widths given below stay fixed: 160+200+200+175+130+80+130+150
        // = 1225 px. Together with ScrollBars.Both, a narrower window scrolls horizontally instead
        // of squeezing the columns.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.ScrollBars = ScrollBars.Both;
        AddColFixed(grid, "CA",           "CA",          160);
        AddColFixed(grid, "Template",     "Template",    200);
        AddColFixed(grid, "CommonName",   "Common Name", 200);
        AddColFixed(grid, "Requester",    "Requester",   175);
        AddColFixed(grid, "Expires",      "Expires",     130);
        AddColFixed(grid, "DaysLeft",     "Days Left",    80);
        AddColFixed(grid, "EmailSent",    "Email Sent",  130);
        AddColFixed(grid, "SentBy",       "Sent By",     150);

        var eolCtx = new ContextMenuStrip();
        var miSendEmail = new ToolStripMenuItem("Email cert owner…");
        eolCtx.Items.Add(miSendEmail);
        var miRevoke = new ToolStripMenuItem("Revoke Certificate…");
        eolCtx.Items.Add(miRevoke);
        grid.ContextMenuStrip = eolCtx;

        // Color legend bar
        pnlLegend = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 26,
            BackColor = Color.FromArgb(240, 242, 248)
        };
        // Each swatch slot starts 82–86 px after the previous one. The legend only describes the
        // bands; the row colours themselves are not set by this method.
        MakeLegendSwatch(pnlLegend, 8,   Color.FromArgb(255, 177, 177), "≤7 days");
        MakeLegendSwatch(pnlLegend, 90,  Color.FromArgb(255, 210, 167), "8–15 days");
        MakeLegendSwatch(pnlLegend, 172, Color.FromArgb(255, 242, 167), "16–30 days");
        MakeLegendSwatch(pnlLegend, 258, Color.White, "31–60 days");

        // Watermark + spinner
        lblEolWatermark = MakeEmptyState("No EoL certificates found.", size: new Size(480, 120));
        // Hidden at first; it only appears when its visibility is changed outside this method.
        lblEolWatermark.Visible = false;
        (eolSpinPanel, eolSpinTimer) = MakeLockSpinner("Fetching expiring certs…");
        // Fill-docked like the grid, so when shown it covers the same area.
        eolSpinPanel.Dock = DockStyle.Fill;

        // WinForms docks in reverse z-order, and controls added last sit at the back. Adding the
        // fill controls first and bar/pnlLegend last lets the Top and Bottom bars claim their
        // edges before the fill area is computed.
        outer.Controls.Add(grid);
        outer.Controls.Add(eolSpinPanel);
        outer.Controls.Add(lblEolWatermark);
        outer.Controls.Add(pnlLegend);
        outer.Controls.Add(bar);

        fetching = false;

        // The fetch handler (BtnFetchEol_Click) reads these controls from the form's fields.
        btnFetch.Click += BtnFetchEol_Click;
        // Both open the email dialog for the selected row (a double-click selects its row).
        miSendEmail.Click += async (_, _) =>
        {
            // A right-click can open the menu with no row selected; in that case nothing happens.
            if (grid.SelectedRows.Count == 0) return;
            await SendEolEmail();
        };
        // The revoke of the selected row goes through the Cert Finder's revoke (authenticator check,
        // audit entry, status), the fuller twin of ShowRevokeCertDialog.
        miRevoke.Click += (_, _) =>
        {
            // Rows whose Tag is not a CertSearchResult are ignored. The returned task is
            // discarded, so the menu handler returns at once while the dialog and revoke run on.
            if (grid.SelectedRows.Count > 0 && grid.SelectedRows[0].Tag is CertSearchResult cert)
                _ = RevokeCertFromFinderAsync(cert);
        };
        grid.CellDoubleClick += async (_, e) =>
        {
            // Clicking a column header reports RowIndex −1; that case is skipped so only a data
            // row opens the email dialog.
            if (e.RowIndex < 0) return;
            await SendEolEmail();
        };

        return outer;
    }

    // The CA calls of the Cert Finder's revoke, through certutil -config.
    private static class CertservClient
    {
        // Serial number of a request, read from the CA database; "" when not found.
        public static string GetCertSerial(string caConfig, string requestId)
        {
            // The certutil exit code is discarded; only the output lines are searched for a
            // serial.
            var (_, lines) = ProcessHelper.RunCertutil("-config", caConfig, "-view", "-restrict",
                $"RequestID={requestId}", "-out", "RequestID,SerialNumber", "csv");
            foreach (var line in lines)
            {
                // csv output: RequestID first, serial second; the header row names the column.
                var parts = line.Split(',');
                // Lines with fewer than two comma-separated fields (blank or status lines) cannot
                // hold a serial.
                if (parts.Length < 2) continue;
                // Quotes and spaces are stripped, so a row like "17","61000000ab" yields
                // 61000000ab. The first such value after the header is returned.
                var val = parts[1].Trim().Trim('"');
                if (val.Length > 0 && !val.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase)
                                   && !val.Equals("Serial Number", StringComparison.OrdinalIgnoreCase))
                    return val;
            }
            return "";
        }

        // certutil -revoke; exit code 0 is success, the output lines explain a failure.
        public static (int Code, string[] Output) RevokeCertificate(string caConfig, string serial, int reasonCode) =>
            ProcessHelper.RunCertutil("-config", caConfig, "-revoke", serial, reasonCode.ToString());
    }

    /// <summary>
    /// Drops the revoked cert from the Cert Finder list, but only while its filter is "Active
    /// Only", where the row would now be wrong. With any other filter, or before the Cert Finder
    /// controls exist (null), the list is left alone.
    /// </summary>
    private void RemoveCertFinderRowIfActiveOnly(string caName, string requestId)
    {
        if (_cmbCertFinderStatus == null || _lstCertFinderResults == null)
        {
            return;
        }

        if (!string.Equals(_cmbCertFinderStatus.SelectedItem?.ToString(), "Active Only", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Walking from the end keeps the indices of rows not yet visited valid after RemoveAt;
        // every matching row is removed, not just the first.
        for (int i = _lstCertFinderResults.Items.Count - 1; i >= 0; i--)
        {
            // Only items tagged with the four-element tuple whose first item is the search result
            // are considered; other tags are skipped.
            if (_lstCertFinderResults.Items[i].Tag is not ValueTuple<Lordalin.Services.CertSearchResult, string, string, string> entry)
            {
                continue;
            }

            var cert = entry.Item1;
            // RequestId is compared exactly, while CaName ignores case.
            if (cert.RequestId == requestId && string.Equals(cert.CaName, caName, StringComparison.OrdinalIgnoreCase))
            {
                _lstCertFinderResults.Items.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Revokes one search result through a modal dialog. Cancel, a missing serial or a failed TOTP
    /// check each return before any CA call or email. Once certutil has run, the audit entry is
    /// written whether the revoke succeeded or failed. Only a success updates the revoked-cert
    /// record, the status bar and the Cert Finder list, and may trigger the email.
    /// </summary>
    private async Task RevokeCertFromFinderAsync(Lordalin.Services.CertSearchResult cert)
    {
        (int code, string reason)[] reasons =
        [
            (5, "Cessation of Operation"),
            (6, "Certificate Hold"),
            (4, "Superseded"),
            (3, "Affiliation Changed"),
            (2, "CA Compromise"),
            (1, "Key Compromise"),
            (0, "Unspecified")
        ];

        // Notification body for the chosen reason; the serial line is added after the revoke when
        // the search result had none.
        string BuildRevokeBody(string reason) =>
            $"Hello,\r\n\r\nThe following certificate has been revoked:\r\n\r\n" +
            $"  Common Name          : {cert.CommonName}\r\n" +
            $"  Issuing CA           : {cert.CaName}\r\n" +
            $"  Template             : {cert.TemplateName}\r\n" +
            $"  Requester            : {cert.RequesterName}\r\n" +
            $"  Request ID           : {cert.RequestId}\r\n" +
            (string.IsNullOrWhiteSpace(cert.SerialNumber) ? "" : $"  Serial Number        : {cert.SerialNumber.Trim()}\r\n") +
            $"  Revocation reason    : {reason}\r\n\r\n" +
            "If the certificate is still needed, please request a new one.\r\n\r\n" +
            "Regards,\r\nPKI Management";

        // Requester email from SAN (RFC822/Email fields)
        var requesterEmails = cert.SubjectAltName
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(l => l.TrimStart().StartsWith("RFC822 Name=", StringComparison.OrdinalIgnoreCase)
                     || l.TrimStart().StartsWith("Email Address=", StringComparison.OrdinalIgnoreCase))
            .Select(l => { int eidx = l.IndexOf('='); return eidx < 0 ? "" : l[(eidx + 1)..].Trim(); })
            .Where(e => !string.IsNullOrEmpty(e));

        // Also check SubjectOU for E= or EMAIL= fields
        var ouEmails = ExtractDnField(cert.SubjectOU, "E")
            .Concat(ExtractDnField(cert.SubjectOU, "EMAIL"))
            .Where(e => !string.IsNullOrEmpty(e));

        // The LINQ queries above are lazy and run here. SAN and DN addresses are merged,
        // duplicates that differ only by case are dropped, and the rest are joined with "; ".
        string toEmail = string.Join("; ", requesterEmails.Concat(ouEmails).Distinct(StringComparer.OrdinalIgnoreCase));
        // Blank CC settings are left out, so with only one of the two set there is no stray
        // separator.
        string ccEmail = string.Join("; ", new[] { _userSettings.CcCertActions, _userSettings.PkiTeamEmail }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // smtpOk only decides whether the email checkbox starts ticked; the user can still tick it
        // with SMTP unconfigured.
        bool smtpOk = _userSettings.SmtpMode != "None" && !string.IsNullOrEmpty(_userSettings.SmtpServer) && !string.IsNullOrEmpty(_userSettings.SmtpFrom);

        // The using disposes the dialog when the method ends, so its controls can still be read
        // after ShowDialog returns.
        using var dlg = new Form
        {
            Text            = "Revoke Certificate",
            Size            = new Size(600, 598),
            MinimumSize     = new Size(520, 540),
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9f)
        };

        // dy is a running y position: 16, 38, 64, 84, 118, 130, 156, 184, 212, 240 for the Body
        // label, and 260 for the body box.
        int dy = 16;
        var lblCert = new Label
        {
            Text      = $"Certificate: {cert.CommonName}  ({cert.CaName})",
            Location  = new Point(16, dy), Size = new Size(568, 18),
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(120, 20, 20)
        };
        dy += 22;
        var lblReq = new Label
        {
            Text      = $"Requester: {cert.RequesterName}   Request ID: {cert.RequestId}",
            Location  = new Point(16, dy), Size = new Size(568, 18),
            ForeColor = Color.FromArgb(60, 60, 80)
        };
        dy += 26;

        var lblReason = new Label { Text = "Revocation reason:", Location = new Point(16, dy), AutoSize = true };
        dy += 20;
        var cmbReason = new ComboBox
        {
            Location      = new Point(16, dy), Size = new Size(568, 26),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font          = new Font("Segoe UI", 9f)
        };
        // Items follow the array order, so cmbReason.SelectedIndex indexes straight back into
        // reasons. Index 0 (code 5, Cessation of Operation) is the default.
        foreach (var r in reasons) cmbReason.Items.Add($"{r.code} — {r.reason}");
        cmbReason.SelectedIndex = 0;
        dy += 34;

        // ── Email notification section ────────────────────────────────────────
        var divider = new Panel { Location = new Point(16, dy), Size = new Size(568, 1), BackColor = Color.FromArgb(180, 190, 220) };
        dy += 12;

        var chkEmail = new CheckBox
        {
            Text      = "Send revocation notification email",
            Location  = new Point(16, dy), AutoSize = true,
            Checked   = smtpOk,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120)
        };
        dy += 26;

        static Label MakeEmailLabel(string text, int y) => new()
        {
            Text = text, Location = new Point(16, y), AutoSize = false,
            Size = new Size(60, 18), Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(60, 60, 80)
        };
        var lblTo = MakeEmailLabel("To:", dy);
        var txtTo = new TextBox
        {
            Text     = toEmail,
            Location = new Point(80, dy), Size = new Size(504, 22),
            Font     = new Font("Segoe UI", 9f),
            Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        dy += 28;

        var lblCc = MakeEmailLabel("CC:", dy);
        var txtCc = new TextBox
        {
            Text     = ccEmail,
            Location = new Point(80, dy), Size = new Size(504, 22),
            Font     = new Font("Segoe UI", 9f),
            Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        dy += 28;

        var lblSubj = MakeEmailLabel("Subject:", dy);
        var txtSubj = new TextBox
        {
            Text     = $"Certificate Revoked — {cert.CommonName}",
            Location = new Point(80, dy), Size = new Size(504, 22),
            Font     = new Font("Segoe UI", 9f),
            Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        dy += 28;

        var lblBody = MakeEmailLabel("Body:", dy);
        dy += 20;
        var txtBody = new TextBox
        {
            Text       = BuildRevokeBody(reasons[0].reason),
            Location   = new Point(16, dy),
            Multiline  = true, ScrollBars = ScrollBars.Vertical,
            Font       = new Font("Consolas", 8.5f),
            ReadOnly   = false
        };
        // The initial Text was set in the initializer before this handler was attached, so the
        // flag starts false. Any later keystroke marks the body as the user's own.
        var bodyEdited = false;
        txtBody.TextChanged += (_, _) => bodyEdited = true;

        // Shared auto-body updater: called from both the Reason change handler and the
        // chkEmail.CheckedChanged handler so subject/body always match on open.
        void UpdateCompanionSubjBody()
        {
            // The DropDownList style and SelectedIndex = 0 mean the index is never −1 here.
            var (_, r) = reasons[cmbReason.SelectedIndex];
            if (!bodyEdited)
            {
                // Assigning Text fires TextChanged, which sets bodyEdited to true. The next line
                // puts it back, so automatic rebuilds do not count as user edits.
                txtBody.Text = BuildRevokeBody(r);
                bodyEdited   = false;
            }
            // The subject is rewritten on every call, whether or not it was edited.
            txtSubj.Text = $"Certificate Revoked — {cert.CommonName}";
        }

        // Update subject + body when reason changes (only if body not manually edited)
        cmbReason.SelectedIndexChanged += (_, _) => UpdateCompanionSubjBody();

        // Wire toggle: hide email fields when unchecked
        void ApplyEmailChecked(bool show)
        {
            lblTo.Visible = txtTo.Visible = lblCc.Visible = txtCc.Visible = lblSubj.Visible = txtSubj.Visible = lblBody.Visible = txtBody.Visible = show;
        }
        chkEmail.CheckedChanged += (_, _) =>
        {
            ApplyEmailChecked(chkEmail.Checked);
            UpdateCompanionSubjBody();   // always pick up the latest reason
        };
        // The handler above is not raised for the initializer's Checked value, so the initial
        // visibility must be applied here. With smtpOk false, all email fields start hidden.
        ApplyEmailChecked(chkEmail.Checked);

        // Buttons
        var pnlBtns = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.FromArgb(225, 232, 248) };
        // DialogResult.OK makes a click close the dialog with OK, without a Click handler.
        var btnOk     = new Button { Text = "Revoke",  Location = new Point(8, 7), Size = new Size(90, 28), BackColor = Color.FromArgb(160, 30, 30), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel",  Location = new Point(106, 7), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
        btnOk.FlatAppearance.BorderSize = 0;
        pnlBtns.Controls.AddRange([btnOk, btnCancel]);

        // Auto-resize the dialog to fit the body textbox after the form is shown
        dlg.Shown += (_, _) =>
        {
            // WinForms may shrink the form when AnchorStyles.Bottom buttons move the
            // client area. Explicitly restore the intended height once visible, then
            // resize the body textbox to fill the remaining space.
            const int targetH = 598;
            dlg.ClientSize = new Size(dlg.ClientSize.Width, targetH);
            int clientH = dlg.ClientSize.Height;           // actual available area
            // The body starts at its own top (260, under the Body label). At a client height of
            // 598 the body gets 598 − 260 − 44 − 16 = 278 px.
            const int pad = 16, panelH = 44;
            // At least 20 lines (164px) so the body textbox keeps a usable height
            // even when the dialog is small.
            const int minBodyH = 20 * 8 + 4;
            int bodyTop = txtBody.Top;
            int bodyH   = Math.Max(minBodyH, clientH - bodyTop - panelH - pad);
            // Width becomes the client width less 16 px on each side. At the default size, the
            // height works out as traced in the comment above.
            txtBody.Size = new Size(dlg.ClientSize.Width - pad * 2, bodyH);
        };
        // Keep body resized proportionally when the user manually resizes the dialog.
        dlg.Resize += (_, _) =>
        {
            const int pad = 16, panelH = 44;
            const int minBodyH = 20 * 8 + 4;
            int bodyTop = txtBody.Top;
            // Resize can fire before Shown has sized the body; the 164 px floor keeps the height
            // from going below a usable minimum.
            int bodyH   = Math.Max(minBodyH, dlg.ClientSize.Height - bodyTop - panelH - pad);
            // Preserve current width; only recalculate height
            txtBody.Size = new Size(txtBody.Width, bodyH);
        };

        // The placeholder appears only when neither the SAN nor the subject yielded an address.
        if (string.IsNullOrEmpty(toEmail))
            txtTo.PlaceholderText = "Enter recipient email address";

        dlg.Controls.AddRange([lblCert, lblReq, lblReason, cmbReason,
                                divider, chkEmail, lblTo, txtTo, lblCc, txtCc, lblSubj, txtSubj, lblBody, txtBody,
                                pnlBtns]);
        // Enter triggers Revoke and Esc triggers Cancel.
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;

        Lang.ApplyTo(dlg);
        // Dark mode is applied after every control has been added, so the walk reaches all of
        // them.
        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);

        // Cancel, Esc or closing the window ends here, before any serial lookup, CA call or email.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // All dialog values are captured before the first await, so nothing later depends on the
        // dialog's controls.
        bool  sendEmail  = chkEmail.Checked;
        var   emailTo    = txtTo.Text.Trim();
        var   emailCc    = txtCc.Text.Trim();
        var   emailSubj  = txtSubj.Text.Trim();
        var   emailBody  = txtBody.Text;
        int   reasonCode = reasons[cmbReason.SelectedIndex].code;
        string reasonTxt = reasons[cmbReason.SelectedIndex].reason;
        string serial    = cert.SerialNumber.Trim();

        // Fallback: if serial wasn't in the search result (e.g. cached result), fetch it now
        if (string.IsNullOrEmpty(serial))
        {
            // certutil runs on a pool thread so the UI stays responsive while the CA database is
            // queried.
            serial = await Task.Run(() => CertservClient.GetCertSerial(cert.CaConfig, cert.RequestId));
        }

        // An empty result from the lookup also ends the flow; the revoke needs a serial.
        if (string.IsNullOrEmpty(serial))
        {
            MessageBox.Show("Could not retrieve the certificate serial number from the CA database.\n\nThe certificate cannot be revoked from this view.",
                "Serial Number Not Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // OTP-gate the revoke before any CA call or email becomes possible.
        var otpFinderRevoke = VerifyTotp(
            $"Revoke certificate {serial} on {cert.CaConfig}",
            "RevokeCertificate");
        // A null result from VerifyTotp means the check failed. A non-null value is recorded below
        // as OtpUser in the audit entry.
        if (otpFinderRevoke == null)
        {
            MessageBox.Show(Lordalin.Helpers.Lang.T("Verification failed — action cancelled."),
                            Lordalin.Helpers.Lang.T("Access Denied"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Taken before the CA call, so the audit entry and the success message show the same time.
        var revokeDate = DateTime.Now;

        try
        {
            var (code, err) = await Task.Run(() =>
                CertservClient.RevokeCertificate(cert.CaConfig, serial, reasonCode));

            bool ok = code == 0;
            // Logged for both outcomes, with ok recording whether certutil returned 0.
            AuditService.Log("RevokeCertificate",
                $"Serial={serial}; CA={cert.CaName}",
                $"Requester={cert.RequesterName}; CN={cert.CommonName}; " +
                $"Reason={reasonTxt}; RevokeDate={revokeDate:yyyy-MM-dd HH:mm}; OtpUser={otpFinderRevoke}; Source=CertFinder",
                ok);

            // Update local RevokedCertificatesDB so the revoked cert is immediately
            // visible in RevokedCerts view without waiting for the next per-CA fetch.
            if (ok)
            {
                // The serial is the one actually revoked, which may come from the CA lookup rather
                // than the search result.
                AuditService.LogRevokedCert(
                    cert.RequestId, cert.CaName, cert.CommonName, cert.RequesterName,
                    cert.TemplateName, serial, "", cert.NotAfter, cert.Disposition, reasonTxt, "");
            }

            if (ok)
            {
                _statusLabel.Text = $"Certificate {serial} revoked ({reasonTxt}).";
                RemoveCertFinderRowIfActiveOnly(cert.CaName, cert.RequestId);

                // A ticked checkbox with an empty To field skips the email without a message.
                if (sendEmail && !string.IsNullOrEmpty(emailTo))
                {
                    try
                    {
                        // If the body has no serial yet (the result had none), a serial line is
                        // inserted right after the Request ID line. If that line was edited,
                        // Replace finds no match and the body is sent unchanged.
                        var finalBody = emailBody.Contains("Serial Number")
                            ? emailBody
                            : emailBody.Replace(
                                $"  Request ID           : {cert.RequestId}",
                                $"  Request ID           : {cert.RequestId}\r\n  Serial Number        : {serial}");
                        // Sent on a pool thread with the SMTP settings as they are now, not as
                        // they were when the dialog opened.
                        await Task.Run(() => EmailService.Send(
                            _userSettings.SmtpServer, _userSettings.SmtpPort,
                            _userSettings.SmtpUseTls, _userSettings.SmtpFrom,
                            _userSettings.SmtpUser, _userSettings.SmtpPassword,
                            emailTo, emailCc, emailSubj, finalBody, null,
                            _userSettings.SmtpMode));
                        _statusLabel.Text = $"Certificate {serial} revoked. Notification sent to {emailTo}.";
                    }
                    catch (Exception emailEx)
                    {
                        // The revoke is not undone; the status bar keeps the earlier "revoked"
                        // text, and the success box below still appears.
                        MessageBox.Show(
                            $"Certificate {serial} was successfully revoked, but the notification email could not be sent.\n\n" +
                            $"To: {emailTo}\nError: {emailEx.Message}",
                            "Email Send Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                MessageBox.Show(
                    $"Certificate successfully revoked.\n\nSerial: {serial}\nReason: {reasonTxt}\nDate: {revokeDate:yyyy-MM-dd HH:mm}",
                    "Certificate Revoked", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // Only the first four non-blank certutil lines are kept, joined by spaces, so the
                // status bar and message box stay short.
                var detail = string.Join(" ", err.Where(l => !string.IsNullOrWhiteSpace(l)).Take(4));
                _statusLabel.Text = $"Revocation failed: {detail}";
                MessageBox.Show($"Revocation failed:\n{detail}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex) { ShowError("Revocation failed", ex); }
    }
}
