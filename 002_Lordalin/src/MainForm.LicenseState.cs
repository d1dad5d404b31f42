/*
 * Turns the current license status into window state and enforces trial and expiry limits.
 * ApplyLicenseState is the central pass: it enables or disables guarded controls, shows the header
 * badge, the colored banner and the settings status text, and locks scrolling when expired. It
 * calls the trial helpers last, so their caps on refresh and scan buttons win over the re-enabling
 * done earlier in that pass. ConsumeTrialRefresh and CheckWriteAllowed are gates that callers
 * check before doing work. The activation dialog validates and saves a code, changes
 * _licenseStatus and re-runs ApplyLicenseState. The failed-request loader queries every CA off the
 * UI thread and sends the unreachable ones to the warning bar.
 */
using System.IO.Compression;
using System.Security.Claims;
using System.ServiceProcess;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin;
using Ed = Lordalin.Services.AdcsService;
using LicenseStatus = Lordalin.Models.AppSettings.LicenseStatus;
using S = Lordalin.Models.AppSettings;

namespace Lordalin;

/// <summary>
///     Main application window for Lordalin: PKI Log Analyzer.
/// </summary>
public partial class MainForm : Form
{
    private void ApplyLicenseState()
    {
        // Re-posts itself to the UI thread, so any thread can call it after the status changes.
        if (InvokeRequired) { Invoke(new Action(ApplyLicenseState)); return; }

        // Only Expired counts as read-only; Trial keeps these guards enabled and is limited
        // through the export guards and the trial counters instead.
        bool readOnly = _licenseStatus == LicenseStatus.Expired;

        // Disable action buttons that modify data or export
        foreach (Control c in _readOnlyGuards) c.Enabled = !readOnly;
        // The Certificate Templates page's own rule stays in force over that loop: Publish, Unpublish
        // and Accept Risk are disabled under Evaluation as well as Expired.
        if (_licenseStatus == LicenseStatus.Trial)
            _btnPublishTemplate.Enabled = _btnUnpublishTemplate.Enabled = _btnAcceptRisk.Enabled = false;
        // Export controls follow IsEvaluationMode rather than readOnly, so they can be off even
        // when editing is allowed.
        foreach (Control c in _exportGuards) c.Enabled = !IsEvaluationMode;

        // ── Header warning badge ──────────────────────────────────────────────
        int hdrDays = _licenseStatus is LicenseStatus.Licensed or LicenseStatus.TrialActivated
            ? S.GetActivationDaysRemaining(_installationId) : -1;
        // hdrDays is -1 for Trial and Expired, so the badge below can only appear for Licensed or
        // TrialActivated with between 0 and 15 days left.
        if (_lblHeaderLicenseWarn != null)
        {
            if (hdrDays >= 0 && hdrDays <= 15)
            {
                // A missing expiry date gives an empty string, and the badge then reads "License
                // expires" with no date.
                string expDate = S.GetActivationExpiryDate(_installationId)?.ToString("dd/MM/yyyy") ?? "";
                _lblHeaderLicenseWarn.Text = hdrDays == 0
                    ? "  ⚠  License expires today  "
                    : $"  ⚠  License expires {expDate}  ";
                // The label width is set by hand from the measured text plus 24 pixels of padding,
                // so the badge fits whichever message was chosen.
                _lblHeaderLicenseWarn.Width = TextRenderer.MeasureText(
                    _lblHeaderLicenseWarn.Text, _lblHeaderLicenseWarn.Font).Width + 24;
                _lblHeaderLicenseWarn.Visible = true;
            }
            else
            {
                _lblHeaderLicenseWarn.Visible = false;
                // The label is collapsed to zero width as well as hidden, so it leaves no gap when
                // there is nothing to warn about.
                _lblHeaderLicenseWarn.Width = 0;
            }
        }

        // ── Banner ────────────────────────────────────────────────────────────
        if (_pnlLicenseBanner == null || _lblLicenseBanner == null) return;

        // The guarded cases come first. Licensed with more than 30 days, or with -1, falls through
        // to the hiding case further down. For example, Licensed with 45 days left shows no banner
        // but still shows the settings text.
        switch (_licenseStatus)
        {
            // This covers 0 to 30 days, which is wider than the badge's 15. With 1 day the text
            // reads "1 day", and with 2 it reads "2 days".
            case LicenseStatus.Licensed when hdrDays >= 0 && hdrDays <= 30:
                _pnlLicenseBanner.BackColor = Color.FromArgb(255, 243, 205);
                _lblLicenseBanner.ForeColor = Color.FromArgb(133, 77, 14);
                _lblLicenseBanner.Text = hdrDays == 0
                    ? "License expires today — contact BrivaRia to renew your activation code."
                    : $"License expires in {hdrDays} day{(hdrDays == 1 ? "" : "s")} — contact BrivaRia to renew your activation code.";
                // Recolors every button placed directly on the banner panel so it matches the
                // amber theme. The list is copied before the loop runs.
                _pnlLicenseBanner.Controls.OfType<Button>().ToList().ForEach(b =>
                {
                    b.BackColor = Color.FromArgb(200, 160, 50);
                    b.ForeColor = Color.White;
                });
                _pnlLicenseBanner.Visible = true;
                break;

            // A trial activation shows its countdown whenever the day count is known, with no
            // threshold, and uses a green theme.
            case LicenseStatus.TrialActivated when hdrDays >= 0:
                _pnlLicenseBanner.BackColor = Color.FromArgb(207, 237, 218);
                _lblLicenseBanner.ForeColor = Color.FromArgb(20, 90, 50);
                _lblLicenseBanner.Text = hdrDays == 0
                    ? "Trial activation expires today — contact BrivaRia to purchase a full license."
                    : $"Trial activation — {hdrDays} day{(hdrDays == 1 ? "" : "s")} remaining. Contact BrivaRia to purchase a full license.";
                _pnlLicenseBanner.Controls.OfType<Button>().ToList().ForEach(b =>
                {
                    b.BackColor = Color.FromArgb(30, 130, 70);
                    b.ForeColor = Color.White;
                });
                _pnlLicenseBanner.Visible = true;
                break;

            case LicenseStatus.Trial:
                // This counts trial days, not activation days. Zero or fewer days gives the
                // wording without a countdown, while the status stays Trial.
                int days = S.GetTrialDaysRemaining(_installationId);
                _pnlLicenseBanner.BackColor = Color.FromArgb(255, 243, 205);
                _lblLicenseBanner.ForeColor = Color.FromArgb(133, 77, 14);
                _lblLicenseBanner.Text = days <= 0
                    ? "30-day evaluation — reports and exports not available. Sample documents at https://pki-analyzer.example. Activate Lordalin to enable exports."
                    : $"30-day evaluation — {days} day{(days == 1 ? "" : "s")} remaining. Reports and exports not available — sample documents at https://pki-analyzer.example.";
                _pnlLicenseBanner.Controls.OfType<Button>().ToList().ForEach(b =>
                {
                    b.BackColor = Color.FromArgb(200, 160, 50);
                    b.ForeColor = Color.White;
                });
                _pnlLicenseBanner.Visible = true;
                break;

            // Expired switches to the red theme, and its text points to Settings for entering a
            // code.
            case LicenseStatus.Expired:
                _pnlLicenseBanner.BackColor = Color.FromArgb(220, 53, 69);
                _lblLicenseBanner.ForeColor = Color.White;
                _lblLicenseBanner.Text = "30-day evaluation ended — application is frozen. Enter an activation code in Settings to restore full access.";
                _pnlLicenseBanner.Controls.OfType<Button>().ToList().ForEach(b =>
                {
                    b.BackColor = Color.FromArgb(160, 20, 30);
                    b.ForeColor = Color.White;
                });
                _pnlLicenseBanner.Visible = true;
                break;

            // Reached by Licensed with more than 30 days or an unknown count, and by
            // TrialActivated with an unknown count. The banner is hidden in both.
            case LicenseStatus.Licensed:
            case LicenseStatus.TrialActivated:
                _pnlLicenseBanner.Visible = false;
                break;
        }

        // ── Settings panel status label ───────────────────────────────────────
        if (_lblAppSettingsActStatus != null)
        {
            // The button caption becomes "Re-activate" only for Licensed. Every other status keeps
            // "Activate".
            if (_licenseStatus == LicenseStatus.Licensed)
            {
                if (hdrDays >= 0)
                {
                    // The date here is rebuilt from the current UTC time plus hdrDays, not read
                    // from the stored expiry, so its wording and format differ from the header
                    // badge.
                    string expDate = DateTime.UtcNow.AddDays(hdrDays).ToString("MMMM d, yyyy");
                    _lblAppSettingsActStatus.Text = $"✔ Activated — expires {expDate} ({hdrDays} day{(hdrDays == 1 ? "" : "s")} remaining)";
                    // Turns amber at 30 days or fewer, which is the same threshold the banner
                    // uses.
                    _lblAppSettingsActStatus.ForeColor = hdrDays <= 30
                        ? Color.FromArgb(133, 77, 14)
                        : Color.FromArgb(20, 110, 40);
                }
                else
                {
                    _lblAppSettingsActStatus.Text = "✔ Activated";
                    _lblAppSettingsActStatus.ForeColor = Color.FromArgb(20, 110, 40);
                }
                if (_btnAppSettingsActivate != null)
                    _btnAppSettingsActivate.Text = "Re-activate";
            }
            else if (_licenseStatus == LicenseStatus.TrialActivated)
            {
                if (hdrDays >= 0)
                {
                    string expDate = DateTime.UtcNow.AddDays(hdrDays).ToString("MMMM d, yyyy");
                    _lblAppSettingsActStatus.Text = $"⏱ Trial activation — expires {expDate} ({hdrDays} day{(hdrDays == 1 ? "" : "s")} remaining)";
                    // A trial activation turns amber only in its last two days.
                    _lblAppSettingsActStatus.ForeColor = hdrDays <= 2
                        ? Color.FromArgb(133, 77, 14)
                        : Color.FromArgb(20, 90, 50);
                }
                else
                {
                    _lblAppSettingsActStatus.Text = "⏱ Trial activation";
                    _lblAppSettingsActStatus.ForeColor = Color.FromArgb(20, 90, 50);
                }
                if (_btnAppSettingsActivate != null)
                    _btnAppSettingsActivate.Text = "Activate";
            }
            else if (_licenseStatus == LicenseStatus.Trial)
            {
                // Trial counts evaluation days again here, and turns amber at 5 days or fewer.
                int d = S.GetTrialDaysRemaining(_installationId);
                _lblAppSettingsActStatus.Text = d <= 0 ? "⏱ 30-day evaluation (expired)" : $"⏱ 30-day evaluation — {d} day{(d == 1 ? "" : "s")} remaining";
                _lblAppSettingsActStatus.ForeColor = d <= 5 ? Color.FromArgb(133, 77, 14) : Color.FromArgb(80, 80, 100);
                if (_btnAppSettingsActivate != null)
                    _btnAppSettingsActivate.Text = "Activate";
            }
            else
            {
                // Expired ends up here, along with any status not handled above.
                _lblAppSettingsActStatus.Text = "Not activated";
                _lblAppSettingsActStatus.ForeColor = Color.FromArgb(100, 100, 120);
                if (_btnAppSettingsActivate != null)
                    _btnAppSettingsActivate.Text = "Activate";
            }
        }

        // ── Read-only mode: disable all data-refreshing buttons ──────────────
        if (readOnly)
        {
            // Lock every refresh / fetch button
            foreach (Button tb in _trialRefreshButtons)
                tb.Enabled = false;
            // Each of these buttons may not have been built yet, so each one is null-checked.
            if (_btnRunAssessment != null) _btnRunAssessment.Enabled = false;
            if (_btnOvSearch != null) _btnOvSearch.Enabled = false;
            if (_btnScanGpos != null) _btnScanGpos.Enabled = false;
            if (_btnFetchStats != null) _btnFetchStats.Enabled = false;

            // Removing the scrollbars stops browsing of data already loaded while read-only. The
            // same set of grids is restored below.
            foreach (DataGridView dgv in new DataGridView[] {
            _grid1, _grid2, _gridUrls, _diskGrid, _caEventsGrid, _gridPending,
            _gridTemplates, _lvRegistryValues, _dgvOverviewFindings, _grid3
        })
                if (dgv != null) dgv.ScrollBars = ScrollBars.None;
            foreach (RichTextBox rtb in new RichTextBox[] {
            _rtfFailedDetail, _rtfPendingDetail, _rtfTemplateDetail, _rtfConfigContent
        })
                if (rtb != null) rtb.ScrollBars = RichTextBoxScrollBars.None;
        }
        else
        {
            foreach (Button tb in _trialRefreshButtons)
                tb.Enabled = true;
            if (_btnRunAssessment != null) _btnRunAssessment.Enabled = true;
            // Search is re-enabled only when there are overview findings to search.
            if (_btnOvSearch != null) _btnOvSearch.Enabled = _overviewFindings.Count > 0;
            if (_btnScanGpos != null) _btnScanGpos.Enabled = true;
            if (_btnFetchStats != null) _btnFetchStats.Enabled = true;

            // Turns both scrollbars back on for the grids. The rich text boxes below get vertical
            // scrolling only.
            foreach (DataGridView dgv in new DataGridView[] {
            _grid1, _grid2, _gridUrls, _diskGrid, _caEventsGrid, _gridPending,
            _gridTemplates, _lvRegistryValues, _dgvOverviewFindings, _grid3
        })
                if (dgv != null) dgv.ScrollBars = ScrollBars.Both;
            foreach (RichTextBox rtb in new RichTextBox[] {
            _rtfFailedDetail, _rtfPendingDetail, _rtfTemplateDetail, _rtfConfigContent
        })
                if (rtb != null) rtb.ScrollBars = RichTextBoxScrollBars.Vertical;
        }

        // Re-apply trial-button enabled state LAST so it wins over the
        // generic refresh-button re-enable above.
        UpdateTrialScanButton();
        // This helper only ever disables buttons and sets tooltips. It never enables one, so it
        // can only narrow what the loop above allowed.
        UpdateTrialRefreshButtons();
    }

    // ── Trial helpers ───────────────────────────────────────────────────────

    /// <summary>
    /// Updates the enabled state and tooltip of refresh / fetch buttons in Trial mode.
    /// Once the persisted counter reaches the cap the buttons are disabled.
    /// </summary>
    private void UpdateTrialRefreshButtons()
    {
        // Outside Trial the count is never read and is treated as 0, so nothing is blocked.
        bool isTrial = _licenseStatus == LicenseStatus.Trial;
        int used = isTrial ? S.GetTrialRefreshCount() : 0;
        // The same cap of 15 is written again in ConsumeTrialRefresh. The two values must match,
        // or the tooltip and the gate will disagree.
        const int limit = 15;
        bool blocked = isTrial && used >= limit;

        foreach (Button b in _trialRefreshButtons)
        {
            // Buttons that are null or already disposed are skipped, so the list can hold entries
            // that are not live.
            if (b == null || b.IsDisposed) continue;
            if (isTrial)
            {
                // One ToolTip is created lazily and shared with the scan button.
                _trialTip ??= new ToolTip();
                if (blocked)
                {
                    b.Enabled = false;
                    _trialTip.SetToolTip(b,
                        $"Trial limit reached ({used}/{limit}). Activate Lordalin to continue using refresh / fetch operations.");
                }
                else
                {
                    // Below the cap the button's enabled state is left alone and only the usage
                    // text changes.
                    _trialTip.SetToolTip(b,
                        $"Trial mode: {used} of {limit} refresh / fetch operations used.");
                }
            }
            else
            {
                // Outside Trial the tooltip text is cleared. If no trial tooltip was ever created
                // there is nothing to clear.
                _trialTip?.SetToolTip(b, "");
            }
        }
    }

    /// <summary>
    /// Updates the "Run Assessment" button in trial mode. Disables once the scan cap is reached.
    /// </summary>
    private void UpdateTrialScanButton()
    {
        // Returns early when there is no live assessment button.
        if (_btnRunAssessment == null || _btnRunAssessment.IsDisposed) return;
        bool isTrial = _licenseStatus == LicenseStatus.Trial;
        int used = isTrial ? S.GetTrialScanCount() : 0;
        // The scan cap is 5, which is separate from the refresh cap of 15. The scan counter is not
        // incremented anywhere in this code.
        const int limit = 5;
        bool blocked = isTrial && used >= limit;

        // The button is disabled only once used reaches 5. Below that, only the tooltip shows the
        // count, for example "3 of 5".
        if (isTrial)
        {
            _trialTip ??= new ToolTip();
            if (blocked)
            {
                _btnRunAssessment.Enabled = false;
                _trialTip.SetToolTip(_btnRunAssessment,
                    $"Trial scan limit reached ({used}/{limit}). Activate Lordalin to run another assessment.");
            }
            else
            {
                _trialTip.SetToolTip(_btnRunAssessment,
                    $"Trial mode: {used} of {limit} assessment scans used.");
            }
        }
        else
        {
            _trialTip?.SetToolTip(_btnRunAssessment, "");
        }
    }

    /// <summary>
    /// Increments the trial refresh counter and refreshes button enabled state.
    /// Returns false if the counter has already hit the limit (caller should
    /// short-circuit and not perform the refresh). Outside Trial mode this always returns true.
    /// </summary>
    private bool ConsumeTrialRefresh(Button btn)
    {
        // Outside Trial the gate always allows the action and the counter is left unchanged.
        if (_licenseStatus != LicenseStatus.Trial) return true;
        int used = S.GetTrialRefreshCount();
        const int limit = 15;
        // With 14 used, the call below raises the count to 15 and allows this refresh. The next
        // call sees 15, shows the dialog and returns false.
        if (used >= limit)
        {
            AppDialog.Show(this,
                $"This trial copy has reached the {limit}-refresh limit. " +
                "Activate Lordalin (Settings → App Settings → Activation) to keep using refresh / fetch operations.",
                "Trial Limit Reached", MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
            // Button states are refreshed even when the action is refused, so buttons disabled
            // elsewhere match the count again.
            UpdateTrialRefreshButtons();
            return false;
        }
        // The counter goes up before the caller does its refresh, so a refresh that later fails
        // still counts toward the limit.
        S.IncrementTrialRefreshCount();
        UpdateTrialRefreshButtons();
        return true;
    }

    // Lightweight check before performing any write operation.
    // Returns false if in expired state and shows a message; true if the write is allowed.
    private bool CheckWriteAllowed()
    {
        // Only Expired blocks writes; Trial returns true here.
        if (_licenseStatus != LicenseStatus.Expired) return true;
        MessageBox.Show(this,
            "An active license is required to perform write operations.\n\n" +
            "The license has expired.\n\n" +
            "Click Activate in the license banner or under Settings → App Settings → Application.",
            "Activation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }
    /// <summary>Shows the warning bar above the status bar naming the CAs that did not answer;
    /// with none, the bar is hidden.</summary>
    private void ShowOfflineWarning(List<string> offlineCAs)
    {
        // A null or empty list hides the bar. The ! below only silences the null warning, since
        // that branch runs only when the list has entries.
        bool any = offlineCAs != null && offlineCAs.Count > 0;
        _lblWarn.Text     = any ? "⚠  " + Lang.T("Offline or unreachable CA(s): {0}", string.Join(", ", offlineCAs!)) : "";
        // The height is set to 0 as well as hiding the bar, so it takes no layout space.
        _pnlWarn.Height   = any ? 30 : 0;
        _pnlWarn.Visible  = any;
    }

    private void ShowActivationDialog()
    {
        // Falls back to creating or fetching the installation ID when the field is empty, so the
        // dialog always has an ID to show and validate against.
        string installId = string.IsNullOrEmpty(_installationId) ? S.GetOrCreateInstallationId() : _installationId;

        using Form dlg = new()
        {
            Text = "Activate Lordalin",
            Size = new Size(560, 232),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.FromArgb(245, 247, 252)
        };

        // A running vertical offset. Each row adds its own height so the controls stack in order.
        int y = 20;

        Label lblInstallDesc = new()
        {
            Text = "Installation ID:",
            AutoSize = true,
            Location = new Point(20, y + 3),
            ForeColor = Color.FromArgb(30, 60, 120),
            Font = new Font("Segoe UI", 9f)
        };
        TextBox txtInstallId = new()
        {
            Text = installId,
            ReadOnly = true,
            BackColor = SystemColors.Control,
            Location = new Point(160, y),
            Width = 310,
            Font = new Font("Segoe UI", 9f),
            BorderStyle = BorderStyle.FixedSingle
        };
        Button btnCopyInstall = new()
        {
            Text = "📋",
            Location = new Point(474, y + 1),
            Width = 26,
            Height = 22,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(210, 218, 238),
            Font = new Font("Segoe UI", 9f),
            Cursor = Cursors.Hand
        };
        btnCopyInstall.FlatAppearance.BorderSize = 1;
        btnCopyInstall.FlatAppearance.BorderColor = Color.FromArgb(170, 182, 210);
        // Any clipboard failure is swallowed, so the copy button cannot crash the dialog.
        btnCopyInstall.Click += (_, _) => { try { TryCopyToClipboard(installId, true); } catch { } };
        y += 28;

        Label lblInstallHint = new()
        {
            Text = "Send your Installation ID to BrivaRia to receive an activation code.",
            AutoSize = true,
            Location = new Point(160, y),
            ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Italic)
        };
        y += 26;

        Label lblActDesc = new()
        {
            Text = "Activation Code:",
            AutoSize = true,
            Location = new Point(20, y + 3),
            ForeColor = Color.FromArgb(30, 60, 120),
            Font = new Font("Segoe UI", 9f)
        };
        // Input is forced to upper case, so a code typed in lower case is passed on in upper case.
        TextBox txtCode = new()
        {
            Location = new Point(160, y),
            Width = 310,
            Font = new Font("Segoe UI", 9f),
            CharacterCasing = CharacterCasing.Upper
        };
        y += 30;

        Label lblStatus = new()
        {
            Text = "",
            AutoSize = true,
            Location = new Point(160, y),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        y += 22;

        Button btnOk = new()
        {
            Text = "Activate",
            Location = new Point(160, y),
            Width = 100,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = ClrBtnGreen,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnOk.FlatAppearance.BorderSize = 0;
        Button btnCancel = new()
        {
            Text = "Cancel",
            Location = new Point(268, y),
            Width = 80,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(200, 204, 220),
            Font = new Font("Segoe UI", 9f),
            Cursor = Cursors.Hand,
            DialogResult = DialogResult.Cancel
        };
        btnCancel.FlatAppearance.BorderSize = 0;

        btnOk.Click += (_, _) =>
        {
            // The code is trimmed before it is checked, so pasted spaces do not cause a rejection.
            string code = txtCode.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                lblStatus.Text = "Please enter the activation code provided by BrivaRia.";
                lblStatus.ForeColor = Color.FromArgb(133, 77, 14);
                return;
            }
            // Validation is tied to this installation ID. A code for another installation fails
            // here, before anything is saved.
            if (!S.ValidateActivationId(installId, code, ""))
            {
                lblStatus.Text = "✗ Invalid code — does not match this installation ID.";
                lblStatus.ForeColor = Color.FromArgb(160, 30, 30);
                return;
            }
            // A valid code that cannot be saved leaves the status unchanged and keeps the dialog
            // open, with both an inline message and a message box.
            if (!S.SaveActivation(installId, code, ""))
            {
                lblStatus.Text = "✗ Could not save — restart as Administrator and try again.";
                lblStatus.ForeColor = Color.FromArgb(160, 30, 30);
                MessageBox.Show(dlg,
                    "The activation code is valid but could not be written to the registry.\n\n" +
                    "Restart Lordalin as Administrator to persist the activation.",
                    "Activation Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The status is chosen from the kind of key and set before ApplyLicenseState, because
            // that method reads the field.
            _licenseStatus = S.IsTrialActivationKey(code) ? LicenseStatus.TrialActivated : LicenseStatus.Licensed;
            ApplyLicenseState();
            // The expiry is read after saving, so it reflects the activation just stored, or
            // "unknown" if none can be read.
            DateTime? exp = S.GetActivationExpiryDate(installId);
            string expDateStr = exp.HasValue ? exp.Value.ToString("dd/MM/yyyy") : "unknown";
            AuditService.Log("Activated", "License",
                "Application activated successfully — expires " + expDateStr +
                (_licenseStatus == LicenseStatus.TrialActivated ? " (trial activation)" : ""),
                success: true);
            // Setting OK before Close lets the using block dispose the dialog after ShowDialog
            // returns.
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };

        dlg.Controls.AddRange(new Control[] { lblInstallDesc, txtInstallId, btnCopyInstall, lblInstallHint, lblActDesc, txtCode, lblStatus, btnOk, btnCancel });
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;
        // Dark mode is applied after all the controls are added, so the walk reaches every one of
        // them.
        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
        dlg.ShowDialog(this);
    }

    // ══════════════════════════════════════════════════════════════════
    // Static data-load helpers
    // ══════════════════════════════════════════════════════════════════

    private static (List<FailedRequest> requests, List<string> offlineCAs) LoadFailedRequests(
        List<CaInfo> caList, Dictionary<string, string> oidMap)
    {
        // Runs on a worker thread and touches no controls. It only builds the two lists.
        List<FailedRequest> all = [];
        List<string> offline = [];
        foreach (CaInfo ca in caList)
        {
            try
            {
                // Each CA has its own try block, so one unreachable CA does not stop the others
                // from loading.
                List<FailedRequest> list = Ed.GetFailedRequests(ca.CAConfig, ca.CAName, oidMap);
                all.AddRange(list);
            }
            catch (Exception ex)
            {
                // Records the CA name, server and error message, which ShowOfflineWarning later
                // joins with commas.
                offline.Add($"{ca.CAName} ({ca.ServerName}): {ex.Message}");
            }
        }
        return (all, offline);
    }

    private async Task LoadFailedAsync()
    {
        // A guard against re-entry. The flag is set before the first await, so a second click
        // during a refresh returns at once.
        if (_failedLoading) return;
        _failedLoading = true;
        _statusLabel.Text = Lang.T("Refreshing failed/denied requests...");
        try
        {
            (List<FailedRequest> requests, List<string> offline) result =
                await Task.Run(() => LoadFailedRequests(_caList, _oidMap));
            // After the await, execution is back on the UI context, so grids and labels can be
            // updated directly.
            _allRequests = result.requests;
            ShowOfflineWarning(result.offline);
            PopulateGrid1();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Refresh failed:\n" + ex.Message, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The flag is reset in finally, so a failed refresh still allows the next one.
            _failedLoading = false;
        }
    }
}
