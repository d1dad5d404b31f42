/*
 * Runs the certificate finder's actions: bulk revocation of the selected rows, permanent deletion
 * of one request row from a CA database, and a collapsible detail pane for a single certificate.
 * Revocation and deletion follow the same pattern. Each confirms in a dialog, gets one approval
 * from VerifyTotp, runs certutil off the UI thread through ProcessHelper, and then writes the
 * outcome to AuditService and reports it in _statusLabel and a message box. The detail pane
 * fetches fields through CertUtilHelper and builds header panels whose Tag holds a
 * CertDetailSection. RepositionSections restacks those sections after every build or toggle. When
 * fetching fails for a row that is no longer on the CA, the pane falls back to the values already
 * held in the CertSearchResult.
 */
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    // Batch revoke of the rows selected in the finder grid.
    // Serial number is resolved per row; falls back to certutil if empty.
    private async Task RevokeSelectedCertsFromFinderAsync(List<CertSearchResult> certs)
    {
        // A null or empty list returns at once, so no dialog is built, no approval is asked and
        // nothing is audited.
        if (certs == null || certs.Count == 0) return;

        // ── Reason picker ────────────────────────────────────────────────────
        (int code, string label)[] reasonCodes =
        [
            (5, "Cessation of Operation"),
            (6, "Certificate Hold"),
            (4, "Superseded"),
            (3, "Affiliation Changed"),
            (2, "CA Compromise"),
            (1, "Key Compromise"),
            (0, "Unspecified"),
        ];

        // The using declaration disposes the dialog and its child controls when the method exits,
        // including the early returns after Cancel or a failed approval.
        using var dlg = new Form
        {
            Text = $"Revoke {certs.Count} Certificates",
            Size = new Size(520, 320),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            BackColor = Color.FromArgb(240, 244, 252),
            Font = new Font("Segoe UI", 9f)
        };

        var lblMsg = new Label
        {
            Text = $"You are about to revoke {certs.Count} certificates.",
            Location = new Point(16, 16), Size = new Size(484, 20),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(120, 20, 20)
        };

        var lblInfo = new Label
        {
            Text = "A single TOTP approval will authorize the entire batch. " +
                   "Each revocation is audited individually.",
            Location = new Point(16, 40), Size = new Size(484, 34),
            ForeColor = Color.FromArgb(60, 60, 80)
        };

        // Show target list (first 5 + "and N more")
        var shown = Math.Min(5, certs.Count);
        // Only the first five targets are listed. For example, with 7 rows shown is 5, so five
        // bullet lines appear followed by "… and 2 more".
        var listText = string.Join("\r\n",
            certs.Take(shown).Select(c => $"  • {c.CommonName}   —   CA: {c.CaName}   (ReqID {c.RequestId})"));
        if (certs.Count > shown) listText += $"\r\n  … and {certs.Count - shown} more";
        var txtList = new TextBox
        {
            Text = listText,
            Location = new Point(16, 78), Size = new Size(484, 100),
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 8.5f), BackColor = Color.FromArgb(248, 250, 255)
        };

        var lblReason = new Label
        {
            Text = "Revocation reason (applied to all):",
            Location = new Point(16, 186), AutoSize = true
        };
        var cmbReason = new ComboBox
        {
            Location = new Point(16, 206), Size = new Size(484, 26),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 9f)
        };
        // Items are added in reasonCodes order, so the combo index maps straight back to
        // reasonCodes at the SelectedIndex lookup. The First lookup finds the tuple by its label,
        // and since every label is distinct it returns the entry being iterated, giving text such
        // as "5 — Cessation of Operation".
        foreach (var (_, lbl) in reasonCodes) cmbReason.Items.Add($"{reasonCodes.First(r => r.label == lbl).code} — {lbl}");
        // Index 0 preselects the first entry of reasonCodes, code 5.
        cmbReason.SelectedIndex = 0;

        var btnOk = new Button
        {
            Text = "Revoke All", Location = new Point(300, 246), Size = new Size(110, 28),
            DialogResult = DialogResult.OK,
            BackColor = Color.FromArgb(160, 30, 30), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
        };
        btnOk.FlatAppearance.BorderSize = 0;
        var btnCancel = new Button
        {
            Text = "Cancel", Location = new Point(418, 246), Size = new Size(82, 28),
            DialogResult = DialogResult.Cancel
        };

        dlg.Controls.AddRange([lblMsg, lblInfo, txtList, lblReason, cmbReason, btnOk, btnCancel]);
        // Enter presses Revoke All and Escape presses Cancel through AcceptButton and
        // CancelButton.
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;
        // Runs after AddRange, so every control is already a child of dlg when the dialog is
        // handed to Lang.ApplyTo and the dark-mode walk.
        Lang.ApplyTo(dlg);
        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
        // Any close other than Revoke All, including Escape and the title-bar close box, returns
        // here without approval, revocation or audit.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // DropDownList style with index 0 preselected keeps SelectedIndex within reasonCodes.
        var selPair = reasonCodes[cmbReason.SelectedIndex];
        int reasonCode = selPair.code;
        string reasonTxt = selPair.label;

        // ── Single TOTP approval for all ─────────────────────────────────────
        var distinctCas = string.Join(",", certs.Select(c => c.CaName).Distinct(StringComparer.OrdinalIgnoreCase));
        // The prompt names each CA once, compared case-insensitively, keeping the first spelling.
        // For example, rows on "CA1", "ca1" and "CA2" give "CA1,CA2". A null result means no
        // approval, and no row is touched.
        if (VerifyTotp($"Bulk revoke {certs.Count} certificates on {distinctCas}", "RevokeCertificate") is null)
        {
            MessageBox.Show(Lang.T("Verification failed — action cancelled."),
                Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // ── Per-row execution ────────────────────────────────────────────────
        int okCount = 0, failCount = 0;
        var errors = new List<string>();
        // The search button stays disabled while the loop runs. The finally block re-enables it
        // even when an exception escapes the loop.
        if (_btnCertSearch is not null) _btnCertSearch.Enabled = false;

        try
        {
            for (int idx = 0; idx < certs.Count; idx++)
            {
                var cert = certs[idx];
                // The position shown is 1-based, e.g. "Revoking 3 of 7: …".
                _statusLabel.Text = $"Revoking {idx + 1} of {certs.Count}: {cert.CommonName} ({cert.CaName})";
                // Processes pending window messages so the new status text paints before this
                // row's work starts.
                Application.DoEvents();

                // Resolve serial number — from grid if available, else query CA
                string serial = cert.SerialNumber.Trim();
                // An empty serial from the grid triggers a certutil -view query restricted to this
                // row's RequestID, run on the thread pool.
                if (string.IsNullOrEmpty(serial))
                {
                    serial = await Task.Run(() =>
                    {
                        // Item2 of the RunProcess result is read as the output lines. Each line is
                        // split on commas and its second column is taken as the serial.
                        foreach (var line in Helpers.ProcessHelper.RunProcess("certutil",
                            ["-config", cert.CaConfig, "-view", "-restrict",
                             $"RequestID={cert.RequestId}", "-out", "RequestID,SerialNumber", "csv"]).Item2)
                        {
                            var parts = line.Split(',');
                            if (parts.Length >= 2)
                            {
                                var val = parts[1].Trim().Trim('"');
                                // Blank values and the CSV header row ("SerialNumber" or "Serial
                                // Number") are skipped, and the first remaining value is returned
                                // with quotes stripped. For example, the line "12","abc" yields
                                // abc.
                                if (!string.IsNullOrEmpty(val) &&
                                    !val.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase) &&
                                    !val.Equals("Serial Number", StringComparison.OrdinalIgnoreCase))
                                    return val;
                            }
                        }
                        // An empty string means no serial was found; the check that follows turns
                        // this into a failed row.
                        return "";
                    });
                }

                // With no serial the row is counted as failed, gets an error line and a failed
                // audit entry, and the loop moves on without calling -revoke.
                if (string.IsNullOrEmpty(serial))
                {
                    failCount++;
                    errors.Add($"{cert.CommonName} ({cert.CaName}): serial number not found");
                    AuditService.Log("RevokeCertificate",
                        $"CA={cert.CaName}; ReqID={cert.RequestId}",
                        $"Bulk revoke failed — serial not found; Reason={reasonTxt}",
                        success: false);
                    continue;
                }

                try
                {
                    // Runs certutil -revoke with the serial and the numeric reason code off the UI
                    // thread; code is the process exit code.
                    var (code, output) = await Task.Run(() =>
                        Helpers.ProcessHelper.RunCertutil(
                            ["-config", cert.CaConfig, "-revoke", serial, reasonCode.ToString()]));

                    // Only exit code zero counts as success. An audit entry marked BulkOp is
                    // written for both outcomes.
                    bool ok = code == 0;
                    AuditService.Log("RevokeCertificate",
                        $"Serial={serial}; CA={cert.CaName}",
                        $"Requester={cert.RequesterName}; CN={cert.CommonName}; Reason={reasonTxt}; BulkOp=true; Source=CertFinder",
                        success: ok);

                    if (ok)
                    {
                        // Only successful revocations reach the revoked-certificate log. The
                        // thumbprint is passed as an empty string because the grid row does not
                        // carry it.
                        AuditService.LogRevokedCert(
                            cert.RequestId, cert.CaName,
                            cert.CommonName, cert.RequesterName, cert.TemplateName,
                            serial,
                            "", // ThumbPrint not available from panel grid
                            cert.NotAfter, cert.Disposition,
                            reasonTxt, "");
                        // Drop the row from the finder if it was still shown as Active.
                        RemoveCertFinderRowIfActiveOnly(cert.CaName, cert.RequestId);
                        // Each certificate's outcome increments exactly one counter: okCount here,
                        // or failCount in the other branches.
                        okCount++;
                    }
                    else
                    {
                        failCount++;
                        // The first two non-blank output lines form the error text for this row.
                        var errLine = string.Join(" ", output.Where(l => !string.IsNullOrWhiteSpace(l)).Take(2));
                        errors.Add($"{cert.CommonName} ({cert.CaName}): {errLine}");
                    }
                }
                catch (Exception ex)
                {
                    // An exception while running certutil counts as a failure and is audited, and
                    // the loop continues with the next certificate.
                    failCount++;
                    errors.Add($"{cert.CommonName} ({cert.CaName}): {ex.Message}");
                    AuditService.Log("RevokeCertificate", $"Serial={serial}; CA={cert.CaName}",
                        $"Bulk revoke exception: {ex.Message}", success: false);
                }
            }
        }
        finally
        {
            // Runs whether the loop finishes or throws.
            if (_btnCertSearch is not null) _btnCertSearch.Enabled = true;
        }

        // The status bar keeps the final counts after the summary box closes.
        _statusLabel.Text = $"Bulk revoke complete — {okCount} succeeded, {failCount} failed.";
        var summary = $"Revocation complete.\n\nSucceeded: {okCount}\nFailed: {failCount}";
        // At most ten errors are listed. For example, 13 errors show ten lines followed by "…and 3
        // more."
        if (errors.Count > 0)
            summary += "\n\nErrors:\n  " + string.Join("\n  ", errors.Take(10)) +
                       (errors.Count > 10 ? $"\n  …and {errors.Count - 10} more." : "");

        // The icon is a warning if any row failed, otherwise information.
        MessageBox.Show(summary, "Bulk Revocation Complete",
            MessageBoxButtons.OK,
            failCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    // ── Permanent FailedRequest cleanup — certutil -deleterow against the CA ──
    // Confirmation required; TOTP-approved; audited.
    // certutil indexes rows by RequestID, so we pass cert.RequestId.
    private async Task DeleteFromCaDbFromFinderAsync(CertSearchResult cert)
    {
        // ExistsOnCa false means the row is already gone from the CA. The user is told, and the
        // method returns before confirmation, approval or audit.
        if (!cert.ExistsOnCa)
        {
            AppDialog.Show(this,
                $"Lordalin DB indicates Request ID {cert.RequestId} is no longer on CA '{cert.CaName}'.\n\n" +
                "No action taken.",
                "Already Missing from CA",
                MessageBoxButtons.OK, MessageBoxIcon.Information,
                darkMode: _userSettings.DarkMode);
            return;
        }

        // Confirm first (destructive operation)
        var confirm = AppDialog.Show(this,
            $"Permanently delete this row from the CA database?\n\n" +
            $"  CA          : {cert.CaName}\n" +
            $"  Request ID  : {cert.RequestId}\n" +
            $"  Common Name : {cert.CommonName}\n\n" +
            $"This calls certutil -deleterow against the CA. The row will be removed from the " +
            $"CA database by Request ID. It does NOT revoke the certificate — if the cert has " +
            $"already been issued, CRL-based validation will not reflect this deletion.\n\n" +
            $"The Lordalin DB row is NOT deleted; it will be flagged 'Missing from CA' on the " +
            $"next CA Sync confirmation pass.",
            "Delete from CA DB",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button1,
            darkMode: _userSettings.DarkMode);

        // Only Yes continues. Button1, the Yes button, is the default, so pressing Enter confirms.
        if (confirm != DialogResult.Yes) return;

        // VerifyTotp returns the approving user or null. That user is written into the audit entry
        // as OtpUser.
        var otpUser = VerifyTotp("Delete from CA DB",
            $"RequestID={cert.RequestId}; CA={cert.CaName}");
        if (otpUser is null) return;

        try
        {
            // certutil -deleterow identifies the row by RequestId and runs on the thread pool.
            var (exit, output) = await Task.Run(() =>
                Helpers.ProcessHelper.RunCertutil(["-config", cert.CaConfig, "-deleterow", cert.RequestId]));

            var success = exit == 0;
            // Up to four non-blank output lines are collected, and only on failure; on success
            // outText stays empty.
            var outText = success ? "" : string.Join(" ", output.Where(l => !string.IsNullOrWhiteSpace(l)).Take(4));

            // Both outcomes are audited, and Error= is appended only when the exit code is
            // non-zero.
            AuditService.Log("DeleteFromCaDb",
                $"RequestID={cert.RequestId}; CA={cert.CaName}",
                $"Requester={cert.RequesterName}; CN={cert.CommonName}; " +
                $"Serial={cert.SerialNumber}; OtpUser={otpUser}; Source=CertFinder" +
                (success ? "" : $"; Error={outText}"),
                success: success);

            if (success)
            {
                _statusLabel.Text = $"Request ID {cert.RequestId} deleted from CA '{cert.CaName}'.";
                AppDialog.Show(this,
                    $"Request ID {cert.RequestId} was removed from CA '{cert.CaName}'.\n\n" +
                    $"The Lordalin DB row is retained — it will show as 'Missing from CA' " +
                    $"after the next CA Sync confirmation cycle.",
                    "Deleted", MessageBoxButtons.OK, MessageBoxIcon.Information,
                    darkMode: _userSettings.DarkMode);
            }
            else
            {
                _statusLabel.Text = $"Delete failed: {outText}";
                AppDialog.Show(this,
                    $"certutil -deleterow failed for Request ID {cert.RequestId} on CA '{cert.CaName}'.\n\n{outText}",
                    "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Error,
                    darkMode: _userSettings.DarkMode);
            }
        }
        catch (Exception ex)
        {
            // An exception from the certutil run is shown through ShowError; this path writes no
            // audit entry.
            ShowError("Delete from CA DB failed", ex);
        }
    }

    private async Task ShowCertDetailsAsync(CertSearchResult cert)
    {
        // Resets the pane before fetching: old sections are cleared, the scroll goes back to the
        // top, the copy buffer is emptied, and the pane is shown above its siblings.
        _lblCertFullHeader.Text = $"  {cert.CommonName}  —  {cert.CaName}  (Request ID: {cert.RequestId})";
        _lblCertFullStatus.Text = "Loading…";
        _pnlCertSections.Controls.Clear();
        // Must be reset, because RepositionSections adds AutoScrollPosition.Y to every top it
        // computes.
        _pnlCertSections.AutoScrollPosition = Point.Empty;
        _certCopyBuffer.Clear();
        _pnlCertFullDetail.Visible = true;
        _pnlCertFullDetailSep.Visible = true;
        _pnlCertFullDetail.BringToFront();
        _pnlCertFullDetailSep.BringToFront();

        // Local references used by the nested functions and the catch block below.
        var lblStatus = _lblCertFullStatus;
        var secContainer = _pnlCertSections;

        try
        {
            // ── Fetch & parse all fields off the UI thread ────────────────────
            var (parsed, sanDisplay) = await Task.Run(() =>
            {
                // Both certutil queries run off the UI thread. The SAN from the parsed fields
                // wins, and the separate extension fetch is used only when those fields give
                // nothing.
                var sanStr = Helpers.CertUtilHelper.FetchExtensionSan(cert.CaConfig, cert.RequestId);
                var p = Helpers.CertUtilHelper.ViewCertificateByRequestId(cert.CaConfig, cert.RequestId);
                var san = "";
                // When neither SAN key exists, FirstOrDefault yields a default pair whose value is
                // null, so san stays empty.
                if (p.FirstOrDefault(kv =>
                    kv.Key.Equals("SubjectAltName", StringComparison.OrdinalIgnoreCase) ||
                    kv.Key.Equals("Issued Subject Alternative Name", StringComparison.OrdinalIgnoreCase)) is var (_, v) && v is not null)
                    san = string.Join(", ", v);
                // Falls back to the extension query result only when the parsed fields gave a
                // blank SAN.
                if (string.IsNullOrWhiteSpace(san) && !string.IsNullOrWhiteSpace(sanStr))
                    san = sanStr;
                return (p, san);
            });

            // ── Colours ───────────────────────────────────────────────────────
            var clrHdrBg = Color.FromArgb(220, 230, 248);
            var clrHdrText = Color.FromArgb(30, 60, 120);
            var clrArrow = Color.FromArgb(44, 100, 170);
            var clrLbl = Color.FromArgb(60, 100, 170);
            var clrVal = Color.FromArgb(20, 20, 40);
            var clrBg = Color.FromArgb(248, 250, 255);
            var clrSep = Color.FromArgb(200, 212, 235);
            const int innerPad = 8;

            // secY is the top of the next section to build. AddLogSection advances it after each
            // section it adds.
            var secY = 4;

            // First non-empty value among the given key aliases
            string GetField(string[] keys)
            {
                // Aliases are tried in order, and the first non-blank value wins, matched
                // case-insensitively. For example, with "Issued Common Name" blank and
                // "CommonName" set, the CommonName value is returned. A missing key gives a
                // default pair whose null Value counts as blank.
                foreach (var key in keys)
                {
                    var hit = parsed.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(hit.Value)) return hit.Value;
                }
                return "";
            }

            void AddLogSection(string name, bool startExpanded,
                List<(string Label, string Value)> entries)
            {
                // A section is built only if at least one entry has a non-blank value. Otherwise
                // nothing is added and secY is unchanged.
                if (entries.Count == 0) return;

                var any = false;
                foreach (var (lbl, val) in entries)
                {
                    if (!string.IsNullOrWhiteSpace(val)) { any = true; break; }
                }
                if (!any) return;

                // Must equal the hdrH constant in RepositionSections, which restacks headers with
                // the same height.
                var hdrH = 26;
                var arrow = new Label
                {
                    Text = startExpanded ? "▾" : "▸",
                    Location = new Point(6, secY + 5), Size = new Size(14, 16),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = clrArrow, BackColor = Color.Transparent
                };
                var hdrLabel = new Label
                {
                    Text = name,
                    Location = new Point(22, secY + 5), AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = clrHdrText, BackColor = Color.Transparent,
                    Cursor = Cursors.Hand
                };
                // Width leaves room for the vertical scroll bar so the bar does not cover the
                // header.
                var hdrBar = new Panel
                {
                    BackColor = clrHdrBg,
                    Location = new Point(0, secY),
                    Size = new Size(secContainer.ClientSize.Width - SystemInformation.VerticalScrollBarWidth, hdrH)
                };

                // Collect rows snapshot for this section
                var contentRows = new List<(Control lbl, Control val)>();
                var hostPanels = new List<Panel>();
                // Rows start directly under the header; rowY advances by each row's height.
                var rowYStart = secY + hdrH;
                var rowY = rowYStart;

                for (int ei = 0; ei < entries.Count; ei++)
                {
                    var (fieldLabel, rawVal) = entries[ei];
                    // Leading spaces and the '└' tree character are removed before matching
                    // raw-certificate labels.
                    var cleaned = fieldLabel.TrimStart(' ', '\u2514');
                    var isRaw = cleaned.Equals("RawCertificate", StringComparison.OrdinalIgnoreCase)
                             || cleaned.Equals("Raw Certificate", StringComparison.OrdinalIgnoreCase)
                             || cleaned.Equals("Certificate Blob", StringComparison.OrdinalIgnoreCase);

                    // Blank values are skipped, except raw-certificate rows, which are always
                    // given a row.
                    if (string.IsNullOrWhiteSpace(rawVal) && !isRaw) continue;

                    var lblCtrl = new Label
                    {
                        Text = fieldLabel,
                        Location = new Point(innerPad, rowY + 3),
                        Size = new Size(182, 16),
                        Font = new Font("Segoe UI", 8.5f),
                        ForeColor = clrLbl, BackColor = Color.Transparent,
                        AutoEllipsis = true, Cursor = Cursors.Default
                    };

                    Control valCtrl;

                    if (isRaw)
                    {
                        // The text box shows the value with line breaks and tabs removed, while
                        // the banner is computed from the original value.
                        var rawStr = rawVal.Replace("\r", "").Replace("\n", "").Replace("\t", "");
                        
                        // GetCertStatus returns empty text when the value cannot be decoded as a
                        // certificate, which selects the no-banner layout below.
                        var (bannerText, bannerColor, _) = CertInfoHelper.GetCertStatus(rawVal);
                        if (!string.IsNullOrEmpty(bannerText))
                        {
                            var bannerLbl = new Label
                            {
                                Text = bannerText,
                                Location = new Point(innerPad, rowY + 3),
                                Size = new Size(secContainer.ClientSize.Width - (innerPad * 2) - 100, 22),
                                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                                ForeColor = bannerColor,
                                BackColor = Color.Transparent,
                                AutoEllipsis = true,
                                Visible = startExpanded
                            };
                            // The banner becomes its own content row, paired with an empty label,
                            // so it toggles with the section and moves with RepositionSections.
                            contentRows.Add((bannerLbl, new Label())); // empty spacer in contentRows
                            lblCtrl.Visible = false;
                            
                            valCtrl = new TextBox
                            {
                                Text = rawStr,
                                BorderStyle = BorderStyle.FixedSingle,
                                Multiline = true,
                                ReadOnly = true,
                                Location = new Point(innerPad, rowY + 32),
                                Size = new Size(secContainer.ClientSize.Width - (innerPad * 2) - 110 - SystemInformation.VerticalScrollBarWidth, 22),
                                Font = new Font("Consolas", 8f),
                                ForeColor = clrVal,
                                BackColor = clrBg,
                                ScrollBars = ScrollBars.Vertical,
                                WordWrap = true,
                                Cursor = Cursors.IBeam
                            };
                            
                            // With a banner, the text box sits 32 px down. This 29 plus the 64
                            // added below makes the row 93 px tall.
                            rowY += 29; // Move to next row after banner
                        }
                        else
                        {
                            // Without a banner, the raw text box sits in the value column at x
                            // 200, like other values.
                            valCtrl = new TextBox
                            {
                                Text = rawStr,
                                BorderStyle = BorderStyle.FixedSingle,
                                Multiline = true,
                                ReadOnly = true,
                                Location = new Point(200, rowY),
                                Size = new Size(secContainer.ClientSize.Width - 212 - SystemInformation.VerticalScrollBarWidth, 22),
                                Font = new Font("Consolas", 8f),
                                ForeColor = clrVal,
                                BackColor = clrBg,
                                ScrollBars = ScrollBars.Vertical,
                                WordWrap = true,
                                Cursor = Cursors.IBeam
                            };
                        }
                    }
                    else
                    {
                        // A null value becomes an empty string. UseMnemonic false shows '&'
                        // literally instead of as an access-key marker.
                        var bareVal = rawVal ?? "";
                        valCtrl = new Label
                        {
                            Text = bareVal,
                            Location = new Point(200, rowY + 3),
                            Size = new Size(508, 16),
                            Font = new Font("Segoe UI", 8.5f),
                            ForeColor = clrVal,
                            BackColor = Color.Transparent,
                            AutoEllipsis = true,
                            Cursor = Cursors.IBeam,
                            UseMnemonic = false,
                            TextAlign = ContentAlignment.MiddleLeft
                        };
                    }

                    // Rows are visible only in expanded sections; collapsed sections keep them
                    // hidden until the header is clicked.
                    lblCtrl.Visible = startExpanded; valCtrl.Visible = startExpanded;
                    // Rows are collected but not yet parented; WireSection adds them to the
                    // container.
                    contentRows.Add((lblCtrl, valCtrl));
                    // A plain row takes 32 px and a raw row 64 px.
                    rowY += isRaw ? 64 : 32;
                }

                // contentH is the expanded height of the rows. For example, three plain rows give
                // 96.
                var contentH = rowY - rowYStart;

                // Add the visible row controls to the container
                void WireSection()
                {
                    // WireSection adds a section's rows lazily, so rows of a collapsed section
                    // stay out of the container until it is first expanded. Layout is suspended
                    // while the controls are added.
                    secContainer.SuspendLayout();
                    foreach (var (lbl, val) in contentRows)
                    {
                        // Rows already in the container are not added again.
                        if (lbl.Parent == secContainer) continue;
                        // The label and value are added as a pair, so checking only the label's
                        // Parent is enough to skip rows added on an earlier expand.
                        secContainer.Controls.Add(lbl);
                        secContainer.Controls.Add(val);
                    }
                    secContainer.ResumeLayout();
                }

                // Expanded sections get their rows now; collapsed ones wait for Toggle.
                if (startExpanded) WireSection();

                void Toggle()
                {
                    // The section counts as expanded when its first row is visible, so shown is
                    // true when a collapsed section is being opened.
                    var shown = contentRows.Count > 0 && !contentRows[0].lbl.Visible;
                    if (shown) WireSection();
                    
                    foreach (var (lbl, val) in contentRows)
                    {
                        lbl.Visible = shown; val.Visible = shown;
                    }
                    // ▾ marks an expanded section and ▸ a collapsed one.
                    arrow.Text = shown ? "▾" : "▸";
                    secY += shown ? contentH : hdrH;
                    // Reposition sections below
                    RepositionSections(secContainer, clrSep);
                }

                // Wire header
                arrow.Click += (s, e) => Toggle();
                // The arrow, title and bar all toggle, so the whole header strip is clickable.
                hdrLabel.Click += (s, e) => Toggle();
                // The same Toggle closure is shared by all three handlers, so they act on one
                // section state.
                hdrBar.Click += (s, e) => Toggle();

                // Separator line
                var sep = new Panel
                {
                    BackColor = clrSep,
                    Location = new Point(0, secY + hdrH - 1),
                    Size = new Size(secContainer.ClientSize.Width - SystemInformation.VerticalScrollBarWidth,
                                   startExpanded ? contentH : 0),
                    Tag = "sepline"
                };

                // RepositionSections restacks the sections from these parts.
                hdrBar.Tag = new CertDetailSection(arrow, hdrLabel, sep, contentRows, contentH);
                // The header bar carrying the CertDetailSection tag is what RepositionSections
                // searches for; the arrow, title and separator are moved through that tag.
                secContainer.Controls.Add(hdrBar);
                secContainer.Controls.Add(arrow);
                secContainer.Controls.Add(hdrLabel);
                secContainer.Controls.Add(sep);

                // Advances by the header height, plus the content height if the section starts
                // expanded.
                secY += startExpanded ? hdrH + contentH : hdrH;
                // The stack is restacked after every section is added, so tops stay consistent as
                // sections accumulate.
                RepositionSections(secContainer, clrSep);
            }

            // ── Categorise parsed fields ──────────────────────────────────────
            // Collect which keys have been shown in a named section
            var shownSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Section: Subject attributes (expanded)
            AddLogSection("Subject", startExpanded: true, entries:
            [
                ("Common Name",      GetField(["Issued Common Name","CommonName","Common Name"])),
                ("Distinguished Name",GetField(["Issued Distinguished Name","DistinguishedName","Distinguished Name"])),

                ("Organization",     GetField(["Issued Organization","Organization"])),
                ("Org Unit",         GetField(["Issued Organizational Unit","Organizational Unit","OrgUnit"])),
                ("Locality",         GetField(["Issued Locality","Locality"])),
                ("State",            GetField(["Issued State","State"])),
                ("Country",          GetField(["Issued Country/Region","Issued Country","Country"])),

                ("Email",            GetField(["Issued Email Address","Issued EMail Address","EMail","Email Address"])),
            ]);

            // Section: Subject Alternative Names
            if (!string.IsNullOrWhiteSpace(sanDisplay))
                AddLogSection("Subject Alternative Names", startExpanded: true,
                    entries: [("SANs", sanDisplay)]);

            // Section: Issuer
            AddLogSection("Issuer", startExpanded: false, entries:
            [
                ("Issuer",           GetField(["Issued Issuer","Issuer"])),
                ("CA Name",          cert.CaName),
            ]);

            // Section: Validity
            AddLogSection("Validity", startExpanded: true, entries:
            [
                ("Valid From",       GetField(["Issued Certificate Start Date","NotBefore","Not Before"])),
                ("Valid To",         GetField(["Issued Certificate End Date","NotAfter","Not After"])),
            ]);

            // Section: Certificate identity
            AddLogSection("Certificate", startExpanded: true, entries:
            [
                ("Template OID",     GetField(["CertificateTemplate","Certificate Template","Issued Certificate Template","Template OID"])),
                ("Template Name",    GetField(["Certificate Template Name","CertificateTemplateName","Issued Certificate Template Name","Template Name"])),
                ("Serial Number",    GetField(["Serial Number","SerialNumber","Issued Serial Number","Certificate Serial Number"])),
                ("SHA1 Thumbprint",  GetField(["CertificateHash","Certificate Hash"])),
            ]);

            // Section: Public key & crypto
            var flagsRaw = GetField(["Issued Key Flags","KeySpec"]);
            var cryptoRaw = GetField(["Provider Type","ProviderType"]);
            AddLogSection("Public Key & Crypto", startExpanded: true, entries:
            [
                ("Algorithm",        GetField(["Issued Subject Public Key Algorithm","PublicKeyAlgorithm","Public Key Algorithm"])),
                ("Key Length",       GetField(["Issued Public Key Length","PublicKeyLength","Public Key Length"])),
                ("Key Flags / Spec", string.IsNullOrEmpty(flagsRaw) ? "" : DescribeKeyFlags(flagsRaw)),
                ("Key Usage",        GetField(["Issued Key Usage","KeyUsage","Key Usage"])),
                ("Enhanced Key Usage",GetField(["Issued Enhanced Key Usage","EnhancedKeyUsage","Enhanced Key Usage"])),
                ("CSP / Provider",   GetField(["Provider Name","ProviderName","CSP"])),
                ("Provider Type",    string.IsNullOrEmpty(cryptoRaw) ? "" : DescribeCryptoProvider(cryptoRaw)),
                ("Signature Algorithm", GetField(["Signature Algorithm","SignatureAlgorithm"])),
            ]);

            // Section: Extensions
            AddLogSection("Extensions", startExpanded: false, entries:
            [
                ("CRL Distribution Points",   GetField(["CRL Distribution Points","CRLDistributionPoints"])),
                ("Authority Info Access",      GetField(["Authority Information Access","AuthorityInformationAccess"])),
                ("Subject Key Identifier",     GetField(["Subject Key Identifier","SubjectKeyIdentifier"])),
                ("Authority Key Identifier",   GetField(["Authority Key Identifier","AuthorityKeyIdentifier"])),
                ("Basic Constraints",          GetField(["Issued Basic Constraints","BasicConstraints"])),
                ("OCSP No Revocation",         GetField(["OCSPNoRevocationCheck","OCSP No Revocation Check"])),
            ]);

            // Track all keys present in explicit sections
            shownSet.Clear();
            // Lists every alias read by the named sections, plus meta keys, so none of them
            // reappears under Additional Fields.
            shownSet.UnionWith(new[]
            {
                "SubjectAltName", "Issued Subject Alternative Name",
                // Subject keys (all aliases)
                "Issued Common Name", "CommonName", "Common Name",
                "Issued Distinguished Name", "DistinguishedName", "Distinguished Name",
                "Issued Organization", "Organization",
                "Issued Organizational Unit", "Organizational Unit", "OrgUnit",
                "Issued Locality", "Locality",
                "Issued State", "State",
                "Issued Country/Region", "Issued Country", "Country",
                "Issued Email Address", "Issued EMail Address", "EMail", "Email Address",
                "Issued Subject Alternative Name",
                // Issuer keys
                "Issued Issuer", "Issuer",
                // Validity keys
                "Issued Certificate Start Date", "NotBefore", "Not Before",
                "Issued Certificate End Date",   "NotAfter", "Not After",
                // Certificate identity keys
                "CertificateTemplate", "Certificate Template", "Issued Certificate Template", "Template OID",
                "Certificate Template Name", "CertificateTemplateName", "Issued Certificate Template Name", "Template Name",
                "Serial Number", "SerialNumber", "Issued Serial Number", "Certificate Serial Number",
                "CertificateHash", "Certificate Hash",
                // Crypto keys
                "Issued Subject Public Key Algorithm", "PublicKeyAlgorithm", "Public Key Algorithm",
                "Issued Public Key Length", "PublicKeyLength", "Public Key Length",
                "Issued Key Flags", "KeySpec",
                "Issued Key Usage", "KeyUsage", "Key Usage",
                "Issued Enhanced Key Usage", "EnhancedKeyUsage", "Enhanced Key Usage",
                "Provider Name", "ProviderName", "CSP",
                "Provider Type", "ProviderType",
                "Signature Algorithm", "SignatureAlgorithm",
                // Extension keys
                "CRL Distribution Points", "CRLDistributionPoints",
                "Authority Information Access", "AuthorityInformationAccess",
                "Subject Key Identifier", "SubjectKeyIdentifier",
                "Authority Key Identifier", "AuthorityKeyIdentifier",
                "Issued Basic Constraints", "BasicConstraints",
                "OCSPNoRevocationCheck", "OCSP No Revocation Check",
                // Meta keys — skip in leftover
                "Row", "RequestID", "Disposition", "Maximum Row Index", "Maximum Row",
                "RawCertificate"
            });

            // Leftover fields are those not in shownSet and not beginning with either listed
            // prefix. They keep the parse order.
            var leftover = parsed
                .Where(p => !shownSet.Contains(p.Key) &&
                            !p.Key.StartsWith("Issued Subject Alternative Name", StringComparison.OrdinalIgnoreCase) &&
                            !p.Key.StartsWith("Issued RDN Value", StringComparison.OrdinalIgnoreCase))
                .Select(p => (p.Key, p.Value))
                .ToList();
            // Built collapsed, and only when something remains.
            if (leftover.Count > 0)
                AddLogSection("Additional Fields", startExpanded: false, entries: leftover);

            // The scroll extent ends 4 px below the last section's bottom as it stood after
            // building.
            secContainer.AutoScrollMinSize = new Size(0, secY + 4);
            // The count covers all parsed fields, including those hidden as meta keys.
            lblStatus.Text = $"CA: {cert.CaName}  —  {parsed.Count} field(s) retrieved";

        }
        catch (Exception ex)
        {
            // Missing-from-CA rows: show what the Lordalin DB cache holds
            // under an orange banner.
            if (!cert.ExistsOnCa)
            {
                // For rows flagged as gone from the CA, any fetch or parse error replaces the pane
                // with values held in the CertSearchResult, under an orange banner.
                secContainer.Controls.Clear();
                var wY = 4;
                // The width is the panel width less the scroll bar and a margin, but never below
                // 300.
                var wW = Math.Max(300, secContainer.ClientSize.Width
                                       - SystemInformation.VerticalScrollBarWidth - 12);
                secContainer.Controls.Add(new Label
                {
                    Text     = "⚠  This certificate is no longer present on the CA database.\n" +
                               "     The information below was retained by the Lordalin CA Sync archive.",
                    Location = new Point(4, wY), Size = new Size(wW, 42),
                    Font     = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(160, 90, 0),
                    BackColor = Color.FromArgb(255, 248, 230),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding   = new Padding(10, 4, 4, 4),
                    BorderStyle = BorderStyle.FixedSingle
                });
                // The banner is 42 px tall, plus a 10 px gap before the first section.
                wY += 52;

                const int innerPad = 8;
                const int valMaxW  = 360;
                // W draws a flat section header and advances wY by 30 in total, 4 before and 26
                // after.
                void W(string section)
                {
                    wY += 4;
                    var hdr = new Label
                    {
                        Text = section,
                        Location = new Point(innerPad, wY), AutoSize = false,
                        Size = new Size(wW - 8, 22),
                        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(30, 60, 120),
                        BackColor = Color.FromArgb(220, 230, 248),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding   = new Padding(8, 0, 4, 0)
                    };
                    secContainer.Controls.Add(hdr);
                    wY += 26;
                }
                // R skips blank values. Labels sit at x 8 and values at x 160, with the value
                // width capped at 360; each row advances wY by 22.
                void R(string label, string? val)
                {
                    if (string.IsNullOrWhiteSpace(val)) return;
                    secContainer.Controls.Add(new Label
                    {
                        Text = label,
                        Location = new Point(innerPad, wY + 3), Size = new Size(148, 16),
                        Font = new Font("Segoe UI", 8.5f),
                        ForeColor = Color.FromArgb(60, 100, 170), AutoEllipsis = true
                    });
                    secContainer.Controls.Add(new Label
                    {
                        Text = val,
                        Location = new Point(160, wY + 3),
                        Size = new Size(Math.Min(valMaxW, wW - 172), 16),
                        Font = new Font("Segoe UI", 8.5f),
                        ForeColor = Color.FromArgb(20, 20, 40), AutoEllipsis = true
                    });
                    wY += 22;
                }

                // The archive view has no collapse behaviour; its headers and rows are placed once
                // in a fixed order.
                W("Subject");
                R("Common Name",    cert.CommonName);
                R("Subject / DN",   cert.SubjectOU);
                R("Requester",      cert.RequesterName);
                R("SANs",           cert.SubjectAltName);

                W("Validity");
                R("Expires",        cert.NotAfter);
                R("Disposition",    cert.Disposition);

                W("Certificate");
                R("Template",       cert.TemplateName);
                R("Serial Number",  cert.SerialNumber);
                R("Thumbprint",     cert.Thumbprint);

                W("Source");
                R("CA Name",        cert.CaName);
                R("CA Config",      cert.CaConfig);
                R("Request ID",     cert.RequestId);
                R("On CA",          "No — removed from the CA database");
                R("Data Source",    "Lordalin CA Sync archive (CaCertSync)");

                // The scroll extent ends 8 px below the last archived row.
                secContainer.AutoScrollMinSize = new Size(0, wY + 8);
                lblStatus.Text = $"Archived data — certificate no longer on CA '{cert.CaName}'";
            }
            else
            {
                // For rows still on the CA, the error message replaces the section area.
                var lblErr = new Label
                {
                    Text = $"Error retrieving certificate details:\n{ex.Message}",
                    Location = new Point(12, 12), AutoSize = true,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(160, 30, 30)
                };
                secContainer.Controls.Add(lblErr);
                // The status label shows only "Error"; the message is in the pane.
                lblStatus.Text = $"Error";
            }
        }
    }

    // Parts of one collapsible section of the certificate detail pane.
    private sealed record CertDetailSection(Label Arrow, Label Header, Panel Sep, List<(Control lbl, Control val)> Rows, int ContentHeight);

    /// <summary>
    /// Stacks the detail sections from the top: each header, then its rows when expanded. Rows
    /// keep their place relative to their header.
    /// </summary>
    private static void RepositionSections(Panel secContainer, Color clrSep)
    {
        // Must equal hdrH in AddLogSection, since header height decides where each next section
        // begins.
        const int hdrH = 26;
        // AutoScrollPosition.Y is zero or negative, so tops are in scrolled client coordinates.
        // For example, scrolled down by 100 px, the first header goes to -96.
        int y = 4 + secContainer.AutoScrollPosition.Y;
        secContainer.SuspendLayout();
        // Headers are found by their CertDetailSection tag and sorted by current Top, which keeps
        // the build order. ToList takes a snapshot before any control moves.
        foreach (var hdr in secContainer.Controls.OfType<Panel>().Where(p => p.Tag is CertDetailSection).OrderBy(p => p.Top).ToList())
        {
            var sec = (CertDetailSection)hdr.Tag!;
            // One offset moves the header, arrow, title and every row together, keeping their
            // relative places. For example, a header at 130 that belongs at 56 gets dy -74.
            int dy = y - hdr.Top;
            // Expanded state comes from the first row's visibility, the same test Toggle uses.
            bool expanded = sec.Rows.Count > 0 && sec.Rows[0].lbl.Visible;
            hdr.Top += dy; sec.Arrow.Top += dy; sec.Header.Top += dy;
            foreach (var (lbl, val) in sec.Rows) { lbl.Top += dy; val.Top += dy; }
            sec.Sep.BackColor = clrSep;
            sec.Sep.Top = y + hdrH - 1;
            // The separator spans the content height when expanded and shrinks to zero when
            // collapsed.
            sec.Sep.Height = expanded ? sec.ContentHeight : 0;
            // The next section starts below this header, plus its content if expanded.
            y += hdrH + (expanded ? sec.ContentHeight : 0);
        }
        secContainer.ResumeLayout();
    }

    /// <summary>certutil key spec / issued key flags as text, e.g. "1" → "AT_KEYEXCHANGE (1)".</summary>
    private static string DescribeKeyFlags(string raw)
    {
        // Takes the first hex (0x…) or decimal number in the text. For example, "0x2" gives 2,
        // "AT_SIGNATURE (2)", while 5 gives "0x5 (5)".
        var m = System.Text.RegularExpressions.Regex.Match(raw, @"0x[0-9a-fA-F]+|\d+");
        // Text with no number is returned trimmed.
        if (!m.Success) return raw.Trim();
        int v = m.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(m.Value.Substring(2), 16) : int.Parse(m.Value);
        return v switch
        {
            0 => "None (CNG key, 0)",
            1 => "AT_KEYEXCHANGE (1)",
            2 => "AT_SIGNATURE (2)",
            _ => $"0x{v:X} ({v})"
        };
    }

    /// <summary>CryptoAPI provider type number as its PROV_* name; 0 means a CNG key storage provider.</summary>
    private static string DescribeCryptoProvider(string raw)
    {
        // Takes the first run of decimal digits. For example, "24" gives "PROV_RSA_AES (24)" and 7
        // gives "Unknown provider type (7)".
        var m = System.Text.RegularExpressions.Regex.Match(raw, @"\d+");
        if (!m.Success) return raw.Trim();
        int v = int.Parse(m.Value);
        string name = v switch
        {
            0  => "CNG Key Storage Provider",
            1  => "PROV_RSA_FULL",
            2  => "PROV_RSA_SIG",
            3  => "PROV_DSS",
            4  => "PROV_FORTEZZA",
            5  => "PROV_MS_EXCHANGE",
            6  => "PROV_SSL",
            12 => "PROV_RSA_SCHANNEL",
            13 => "PROV_DSS_DH",
            18 => "PROV_DH_SCHANNEL",
            24 => "PROV_RSA_AES",
            _  => "Unknown provider type"
        };
        // The number is always kept in brackets after the name.
        return $"{name} ({v})";
    }

    /// <summary>Validity banner of a raw certificate dump (base64 or hex).</summary>
    private static class CertInfoHelper
    {
        /// <summary>
        /// Returns a banner text and colour, plus the loaded certificate, for one of four states:
        /// not yet valid, expired, expiring within 30 days, or valid.
        /// </summary>
        public static (string Text, Color Color, System.Security.Cryptography.X509Certificates.X509Certificate2? Cert) GetCertStatus(string raw)
        {
            var cert = TryLoad(raw);
            // Undecodable input gives empty text and Color.Empty; callers treat empty text as no
            // banner.
            if (cert == null) return ("", Color.Empty, null);
            // X509Certificate2 reports NotBefore and NotAfter in local time, so they are compared
            // with local DateTime.Now.
            var now = DateTime.Now;
            if (now < cert.NotBefore)
                return ($"⏳  Not yet valid — valid from {cert.NotBefore:yyyy-MM-dd HH:mm}", Color.FromArgb(150, 100, 0), cert);
            if (now > cert.NotAfter)
                return ($"✘  Expired on {cert.NotAfter:yyyy-MM-dd HH:mm}", Color.FromArgb(170, 30, 30), cert);
            // Whole days are truncated. For example, 30.9 days left gives 30 and the warning, 31.2
            // gives 31 and the valid banner, and under one day shows 0.
            int days = (int)(cert.NotAfter - now).TotalDays;
            return days <= 30
                ? ($"⚠  Expires in {days} day(s) — {cert.NotAfter:yyyy-MM-dd HH:mm}", Color.FromArgb(180, 90, 0), cert)
                : ($"✔  Valid until {cert.NotAfter:yyyy-MM-dd HH:mm}", Color.FromArgb(20, 120, 40), cert);
        }

        private static System.Security.Cryptography.X509Certificates.X509Certificate2? TryLoad(string raw)
        {
            // Blank lines and PEM armour lines starting with "-----" are dropped, and the rest are
            // trimmed.
            var lines = raw.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----", StringComparison.Ordinal));
            // All remaining whitespace is removed so the body is one continuous base64 or hex
            // string.
            string body = string.Concat(lines).Replace(" ", "").Replace("\t", "").Replace("\r", "");
            byte[]? der = null;
            // Base64 is tried first; a FormatException leaves der null.
            try { der = Convert.FromBase64String(body); } catch (FormatException) { }
            // Hex decoding is attempted only when base64 failed, and only for an even-length body
            // made entirely of hex digits.
            if (der == null && body.Length % 2 == 0 && body.All(Uri.IsHexDigit))
            {
                // Each pair of hex characters becomes one byte. For example, "ab01" gives 0xAB,
                // 0x01.
                der = new byte[body.Length / 2];
                for (int i = 0; i < der.Length; i++) der[i] = Convert.ToByte(body.Substring(i * 2, 2), 16);
            }
            // An empty body decodes to an empty array and is treated as no certificate.
            if (der == null || der.Length == 0) return null;
            // Any exception while building the certificate yields null instead of propagating.
            try { return new System.Security.Cryptography.X509Certificates.X509Certificate2(der); } catch { return null; }
        }
    }
}
