/*
 * Handles the App Settings page of the main form: restarting the app after an update check, a
 * PIN-gated unlock that lapses after a grace period, discarding unsaved edits, and bulk-adding PKI
 * servers from an Active Directory OU. The unlock state lives in _settingsUnlocked and
 * _settingsUnlockedAt. BtnUnlockSettings_Click sets both, the idle timer tick clears the flag, and
 * Detail_VisibleChanged re-evaluates it whenever the section is shown. pnlLocked and pnlUnlocked
 * are toggled as a pair so exactly one of them is visible. Discard only reads stored values back
 * into controls and saves nothing.
 */
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>
    /// Disabling the button for the length of the await blocks a second click from starting another
    /// check. This is an async void event handler, so any exception that escapes after the
    /// try/finally block goes to the WinForms thread exception handler.
    /// </summary>
    private async void BtnReloadApp_Click(object? sender, EventArgs e)
    {
        // Offer an inline silent update check before reloading, so the user can
        // pull the latest code without the install dialog in the way. If that
        // check itself fails (no network, etc.) we fall straight through
        // to the plain reload.
        btnReloadApp.Enabled = false;
        btnReloadApp.Text    = "  …  Checking…";
        bool proceed;
        try
        {
            // Only r.Status and r.NewVersion are read from the result.
            var r = await UpdateService.CheckAndApplyAsync(_settings.UpdateSourceUrl, null, true, false);
            // Example: Status UpdateAvailable with NewVersion "2.1" produces the prompt text, a
            // blank line, then "⬆  Version 2.1 is available…". UpToDate adds the up-to-date line,
            // and any other status adds nothing.
            string extra = r.Status == UpdateStatus.UpdateAvailable
                ? "\r\n\r\n⬆  Version " + r.NewVersion + " is available — use \"Update Now\" to install it first."
                : r.Status == UpdateStatus.UpToDate
                    ? "\r\n\r\nThe application is up to date."
                    : "";
            // The Information icon is used only when an update is available; every other status
            // uses the Question icon.
            proceed = MessageBox.Show("Restart the application now?" + extra,
                "Reload Application", MessageBoxButtons.YesNo,
                r.Status == UpdateStatus.UpdateAvailable ? MessageBoxIcon.Information : MessageBoxIcon.Question)
              == DialogResult.Yes;
        }
        catch
        {
            // Any exception from the update check still offers the restart, just without status
            // text.
            proceed = MessageBox.Show("Restart the application now?",
                "Reload Application", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
        finally
        {
            // Restore the button wording before we either relaunch or return to the user.
            btnReloadApp.Enabled = true;
            // The restored caption goes through Lang.T so it matches the current UI language.
            btnReloadApp.Text    = Lang.T("  ↺  Reload Application");
        }
        // Answering No leaves the app running with the button already restored by the finally
        // block.
        if (!proceed) return;

        // Relaunch after current process exits (Application.Exit tears down the
        // message pump; the delay gives Windows time to start the new process).
        try { Process.Start(new ProcessStartInfo { FileName = Application.ExecutablePath, UseShellExecute = true }); } catch { }
        // Reached even when Process.Start threw, because that exception is discarded.
        await Task.Delay(300);
        System.Windows.Forms.Application.Exit();
    }

    /// <summary>
    /// The grace period is measured from _settingsUnlockedAt, which this file sets only at unlock
    /// time. Example: with a 10-minute period and an unlock at minute 0, the first tick at or after
    /// minute 10 locks the settings and logs "10-minute", the TotalMinutes value formatted with F0.
    /// </summary>
    private void SettingsIdleTimer_Tick(object? sender, EventArgs e)
    {
        // Auto-lock after grace period has elapsed
        if (_settingsUnlocked && !_settings.BypassPinRequirement &&
            DateTime.Now - _settingsUnlockedAt >= SettingsGracePeriod)
        {
            // Stopping the timer ends the ticks until the next unlock, or until the section is
            // shown again while unlocked.
            _settingsUnlocked       = false;
            pnlUnlocked.Visible     = false;
            pnlLocked.Visible       = true;
            settingsIdleTimer.Stop();
            AuditService.Log("SettingsAutoLocked", "AppSettings",
                $"Settings auto-locked after {SettingsGracePeriod.TotalMinutes:F0}-minute inactivity", true);
        }
    }

    /// <summary>
    /// The sender is cast to Control, so this handler expects to be attached to a control's
    /// VisibleChanged event. When the section is shown, it first expires a stale unlock, then
    /// applies the PIN bypass, then re-applies an unexpired grace period, and finally syncs the
    /// panels and the timer.
    /// </summary>
    private void Detail_VisibleChanged(object? sender, EventArgs e)
    {
        // Only monitor while the Settings section (the sender) is visible
        if (!((Control)sender!).Visible) { settingsIdleTimer.Stop(); return; }
        // Repeats the tick's expiry test, because the timer is stopped while the section is hidden
        // and could not lock it during that time.
        if (_settingsUnlocked && !_settings.BypassPinRequirement &&
            DateTime.Now - _settingsUnlockedAt >= SettingsGracePeriod)
            _settingsUnlocked = false;
        // Guarded by !_settingsUnlocked, so the bypass audit entry and the list refreshes happen
        // once per locked-to-unlocked transition, not on every show.
        if (!_settingsUnlocked && _settings.BypassPinRequirement)
        {
            _settingsUnlocked   = true;
            _settingsUnlockedAt = DateTime.Now;
            AuditService.Log("PINBypassed", "AppSettings", "PIN bypass — settings auto-unlocked on navigation", true);
            RefreshAcceptedRisksList();
            RefreshPkiServersList();
            RefreshPkiGroupsList();
        }
        // A locked state with less than the grace period elapsed since the last unlock is treated
        // as still unlocked.
        if (!_settingsUnlocked && DateTime.Now - _settingsUnlockedAt < SettingsGracePeriod)
            _settingsUnlocked = true;
        if (_settingsUnlocked)
        {
            pnlLocked.Visible   = false;
            pnlUnlocked.Visible = true;
            // With the bypass on, the timer is never started, so settings never auto-lock.
            if (!_settings.BypassPinRequirement) settingsIdleTimer.Start();
        }
        else
        {
            pnlUnlocked.Visible = false;
            pnlLocked.Visible   = true;
            settingsIdleTimer.Stop();
        }
    }

    /// <summary>
    /// Three paths grant access: the PIN bypass, creating a PIN on first use, or verifying a PIN or
    /// OTP. Each successful path falls through to the shared unlock block below. Cancelling or
    /// failing returns early and leaves the settings locked.
    /// </summary>
    private void BtnUnlockSettings_Click(object? sender, EventArgs e)
    {
        // Already unlocked: the panels are reshown without resetting _settingsUnlockedAt, so the
        // existing grace period keeps running.
        if (_settingsUnlocked)
        {
            pnlUnlocked.Visible = true;
            pnlLocked.Visible   = false;
            return;
        }
        if (_settings.BypassPinRequirement)
        {
            AuditService.Log("PINBypassed", "AppSettings", "PIN bypass — settings unlock authorized", true);
        }
        else if (!_settings.HasPin)
        {
            // First use: create the PIN, which unlocks without a second prompt
            using var dlg = new PinDialog(PinDialogMode.Create, _userSettings.DarkMode, false);
            // Cancelling PIN creation returns without writing an audit entry.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _settings.SetPin(dlg.EnteredPin);
            try { _settings.Save(); }
            catch (Exception ex)
            {
                // PinHash is emptied before returning, so a failed save leaves no PIN hash in
                // _settings and the settings stay locked.
                _settings.PinHash = "";
                AppLogger.Error("_settings.Save failed during PIN create: " + ex.Message, null);
                MessageBox.Show(ex.Message, "Settings Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        else
        {
            using var dlg = new PinDialog(PinDialogMode.Verify, _userSettings.DarkMode, true);
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                // A cancel is logged under the same PINVerified event with success set to false.
                AuditService.Log("PINVerified", "AppSettings", "PIN dialog cancelled — settings unlock denied", false);
                return;
            }
            // Either a matching PIN or a valid OTP from the dialog is enough to unlock.
            if (!_settings.VerifyPin(dlg.EnteredPin) && !dlg.OtpValid)
            {
                AuditService.Log("PINVerified", "AppSettings", "Incorrect PIN — settings unlock denied", false);
                MessageBox.Show(Lang.T("Incorrect PIN. App Settings remain locked."), Lang.T("Access Denied"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Example: OtpValid true with OtpUsername "admin1" logs "Authorised settings unlock
            // [OTP user: admin1]". A PIN-only unlock logs the text without the bracket.
            string otpNote = dlg.OtpValid ? " [OTP user: " + dlg.OtpUsername + "]" : "";
            AuditService.Log("PINVerified", "AppSettings", "Authorised settings unlock" + otpNote, true);
        }

        // The timestamp starts the grace period that the tick handler and Detail_VisibleChanged
        // measure against.
        _settingsUnlocked   = true;
        _settingsUnlockedAt = DateTime.Now;
        pnlUnlocked.Visible = true;
        pnlLocked.Visible   = false;
        if (!_settings.BypassPinRequirement) settingsIdleTimer.Start();
        RefreshAcceptedRisksList();
        RefreshPkiServersList();
        RefreshPkiGroupsList();
        // The pending section is cleared before the callback runs, so it is used only once. If
        // _navigateToAppInnerSection is null, the section is dropped.
        if (!string.IsNullOrEmpty(_pendingAppInnerSection))
        {
            string section = _pendingAppInnerSection;
            _pendingAppInnerSection = "";
            _navigateToAppInnerSection?.Invoke(section);
        }
    }

    /// <summary>
    /// Values come from _settings, _userSettings, the AuditService key-value store and the stored
    /// database passwords. Nothing is written back.
    /// </summary>
    private void BtnSettingsDiscard_Click(object? sender, EventArgs e)
    {
        // ── Re-populate all controls from the last-saved state ────────────────
        chkVerboseLogging.Checked = _settings.VerboseLogging;
        chkDebugMode.Checked      = _settings.DebugMode;
        chkAutoUpdate.Checked     = _settings.AutoUpdate;
        txtUpdateUrl.Text         = _settings.UpdateSourceUrl;
        // Audit DB location
        _txtAuditDbSettings.Text = Path.GetDirectoryName(AuditService.DbPath) ?? AuditService.DbPath;
        // Live DB fields
        cmbLiveDbType.SelectedIndex = _settings.AuditLiveDbType switch { "SqlServer" => 1, "MySQL" => 2, "PostgreSQL" => 3, _ => 0 };
        txtLiveServer.Text = _settings.AuditLiveDbServer;
        // A port of zero or less shows as an empty box.
        txtLivePort.Text   = _settings.AuditLiveDbPort > 0 ? _settings.AuditLiveDbPort.ToString() : "";
        txtLiveDb.Text     = _settings.AuditLiveDbName;
        txtLiveUser.Text   = _settings.AuditLiveDbUser;
        chkLiveWinAuth.Checked = _settings.AuditLiveDbWinAuth;
        txtLivePwd.Text    = AppSettings.LoadLiveDbPassword();
        // Archive policy
        numRetentionValue.Value = (decimal)Math.Max(0, int.TryParse(AuditService.GetAppKv("AuditRetentionValue", "0"), out var rv) ? rv : 0);
        // Days maps to 0 and Months to 1. Every other value, including the default "Years", maps
        // to 2.
        cmbRetentionUnit.SelectedIndex = AuditService.GetAppKv("AuditRetentionUnit", "Years") switch { "Days" => 0, "Months" => 1, _ => 2 };
        // Falls back to 90 when parsing fails, then is raised to the control's Minimum. Example:
        // with Minimum 1, a stored "0" shows as 1.
        numArchiveDays.Value    = Math.Max(numArchiveDays.Minimum, (decimal)(int.TryParse(AuditService.GetAppKv("AuditArchiveDays", "90"), out var ad) ? ad : 90));
        numCaLogWarn.Value      = (decimal)AppSettings.CaLogWarnThreshold;
        // Archive DB
        cmbArchiveType.SelectedIndex = AuditService.GetAppKv("AuditArchiveDbType", "SQLite") switch { "SqlServer" => 1, "MySQL" => 2, "PostgreSQL" => 3, _ => 0 };
        txtArcServer.Text  = AuditService.GetAppKv("AuditArchiveDbServer", "");
        // Same rule as the live port: a missing or non-positive stored port leaves the box empty.
        int arcPort = int.TryParse(AuditService.GetAppKv("AuditArchiveDbPort", "0"), out var ap) ? ap : 0;
        txtArcPort.Text    = arcPort > 0 ? arcPort.ToString() : "";
        txtArcDb.Text      = AuditService.GetAppKv("AuditArchiveDbName", "");
        txtArcUser.Text    = AuditService.GetAppKv("AuditArchiveDbUser", "");
        // Only the exact stored string "1" checks the box.
        chkArcWinAuth.Checked = AuditService.GetAppKv("AuditArchiveDbWinAuth", "0") == "1";
        txtArcPwd.Text        = AppSettings.LoadArchiveDbPassword();
        // Must run after the archive type and WinAuth controls are set, because it enables fields
        // based on them.
        UpdateArchiveDbFieldState();
        // User settings
        _txtDomains.Text = string.Join("\r\n", _userSettings.AuthorizedDomains);
        _txtOuPattern.Text = _userSettings.PendingOuPattern;
        // Upper-casing lets a stored "st" match "ST". Unknown fields select index 0.
        _cmbRitmSubjectField.SelectedIndex = _userSettings.RitmSubjectField.ToUpperInvariant() switch
            { "O" => 1, "L" => 2, "ST" => 3, "C" => 4, "E" => 5, "DC" => 6, _ => 0 };
        // The language is taken from Lang.Current, not from the saved settings. "fr" selects 1,
        // and anything else selects 0.
        _cmbLanguage.SelectedIndex = Lang.Current == "fr" ? 1 : 0;
        // SMTP
        _cmbSmtpMode.SelectedIndex = _userSettings.SmtpMode switch { "Relay" => 1, "Authenticated" => 2, "AppPassword" => 3, _ => 0 };
        _txtSmtpFrom.Text     = _userSettings.SmtpFrom;
        _txtSmtpServer.Text   = _userSettings.SmtpServer;
        _txtSmtpPort.Text     = _userSettings.SmtpPort.ToString();
        _txtSmtpUser.Text     = _userSettings.SmtpUser;
        _txtSmtpPassword.Text = _userSettings.SmtpPassword;
        _chkSmtpTls.Checked   = _userSettings.SmtpUseTls;
        // PKI Team email + CC patterns
        _txtPkiTeamEmail.Text   = _userSettings.PkiTeamEmail;
        _txtCcCertActions.Text  = _userSettings.CcCertActions;
        // Get the organization
        txtOrgName.Text      = AuditService.GetAppKv("OrgName",     "");
        txtOrgCountry.Text   = AuditService.GetAppKv("OrgCountry",  "");
        txtOrgProvince.Text  = AuditService.GetAppKv("OrgProvince", "");
        txtOrgCity.Text      = AuditService.GetAppKv("OrgCity",     "");
        // Reload the staged logo from the persisted blob so a discard restores the
        // last-saved logo (or clears it if none had been saved).
        orgLogoStaged = GetOrgLogoTempPath();
        refreshOrgLogo();
        _statusLabel.Text = "Changes discarded.";
    }

    /// <summary>
    /// Runs the OU lookup and role detection on the thread pool, so the UI stays responsive. New
    /// servers are saved as MGMT first and then overwritten with their detected role. Only servers
    /// added in this run are probed. The finally block restores the button and spinner on every
    /// exit, including the early returns.
    /// </summary>
    private async void BtnAddOuServers_Click(object? sender, EventArgs e)
    {
        string ouPath = txtScanOu.Text.Trim();
        if (string.IsNullOrEmpty(ouPath))
        {
            MessageBox.Show(this, "Enter an OU distinguished name first, or use Browse… to pick one.",
                "OU Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        btnAddOuServers.Enabled = false;
        // The caption is captured here so the finally block can restore whatever text the button
        // had.
        string prevText = btnAddOuServers.Text;
        btnAddOuServers.Text = "  ⏳  Loading…";
        pnlOuSpin.Visible = true;
        pnlOuSpin.BringToFront();
        ouSpinTimer.Start();
        try
        {
            _statusLabel.Text = "Enumerating computers in OU \"" + ouPath + "\"…";
            List<(string, string)> computers;
            try
            {
                // Each tuple is read below as (hostName, accountName).
                computers = await Task.Run(() => LdapService.GetComputersInOu(ouPath));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "OU enumeration failed:\n\n" + ex.Message, "Scan Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _statusLabel.Text = "OU enumeration failed.";
                return;
            }
            // An empty result returns before the confirmation, so the OU path is not saved.
            if (computers.Count == 0)
            {
                MessageBox.Show(this, "No computer accounts found in that OU subtree.", "Add Servers",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this,
                    $"Found {computers.Count} computer account(s) in OU subtree:\n\n" + $"  {ouPath}\n\n"
                    + "Add all of them to the PKI Servers list?\n\nNewly added servers start with role \"MGMT\" and have their actual\nrole auto-detected via LdapService.DetectServerRole.",
                    "Confirm Bulk Add", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The OU path is saved only after the user confirms the bulk add.
            AppSettings.SaveAdScanOuPath(ouPath);
            // Loaded once before the loop and used only for the ContainsKey test.
            var existing = AppSettings.LoadPkiServers();
            int added = 0, skipped = 0;
            var addedServers = new List<string>();
            var saveErrors = new List<string>();
            foreach (var (hostName, accountName) in computers)
            {
                // The host name is preferred and the account name is the fallback. An entry with
                // both empty is skipped without being counted.
                string server = !string.IsNullOrEmpty(hostName) ? hostName : accountName;
                if (string.IsNullOrEmpty(server)) continue;
                if (existing.ContainsKey(server))
                {
                    skipped++;
                }
                else
                {
                    try
                    {
                        AppSettings.SavePkiServer(server, "MGMT");
                        added++;
                        addedServers.Add(server);
                    }
                    catch (Exception ex)
                    {
                        // A server that failed to save is not added to addedServers, so role
                        // detection skips it.
                        saveErrors.Add(server + ": " + ex.Message);
                    }
                }
            }

            int detected = 0, unreachable = 0;
            if (addedServers.Count > 0)
            {
                _statusLabel.Text = $"Detecting roles on {addedServers.Count} newly added server(s)…";
                // An empty or null role counts as unreachable, and that server keeps MGMT.
                var roles = await Task.Run(() => DetectServerRoles(addedServers));
                foreach (var (server, role) in roles)
                {
                    // A failed save of a detected role is ignored by the catch below and counted
                    // as neither detected nor unreachable.
                    if (string.IsNullOrEmpty(role)) { unreachable++; continue; }
                    try
                    {
                        AppSettings.SavePkiServer(server, role);
                        detected++;
                        AuditService.Log("DetectPkiServerRole", "Server=" + server, "Role=" + role, true);
                    }
                    catch { }
                }
            }

            RefreshPkiServersList();
            var sb = new StringBuilder();
            // Example: 5 found, 3 added, 2 skipped, 2 detected and 1 unreachable produce the
            // header plus four bullet lines. Categories with a zero count are left out.
            sb.AppendLine($"OU enumeration complete.  {computers.Count} computer(s) found.\n");
            if (added > 0)       sb.AppendLine($"  • {added} server(s) added to the list.");
            if (skipped > 0)     sb.AppendLine($"  • {skipped} server(s) already in the list (skipped).");
            if (detected > 0)    sb.AppendLine($"  • {detected} role(s) auto-detected on the newly added servers.");
            if (unreachable > 0) sb.AppendLine($"  • {unreachable} newly added server(s) were unreachable for role detection — left as MGMT.");
            if (saveErrors.Count > 0)
            {
                sb.AppendLine("\nSave errors:");
                foreach (var err in saveErrors) sb.AppendLine($"  • {err}");
            }
            // TrimEnd drops the trailing newline left by the last AppendLine.
            MessageBox.Show(this, sb.ToString().TrimEnd(), "Add Servers — Complete",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _statusLabel.Text = $"Add Servers: {added} added, {detected} roles detected.";
        }
        finally
        {
            ouSpinTimer.Stop();
            pnlOuSpin.Visible = false;
            btnAddOuServers.Text = prevText;
            btnAddOuServers.Enabled = true;
        }
    }
}

public partial class MainForm
{
    private Button btnAddOuServers;
    private Button btnReloadApp;
    private CheckBox chkArcWinAuth;
    private CheckBox chkAutoUpdate;
    private CheckBox chkDebugMode;
    private CheckBox chkLiveWinAuth;
    private CheckBox chkVerboseLogging;
    private ComboBox cmbArchiveType;
    private ComboBox cmbLiveDbType;
    private ComboBox cmbRetentionUnit;
    private NumericUpDown numArchiveDays;
    private NumericUpDown numCaLogWarn;
    private NumericUpDown numRetentionValue;
    /// <summary>
    /// Discard points this at GetOrgLogoTempPath() before asking refreshOrgLogo to redraw.
    /// </summary>
    private string orgLogoStaged;
    // Redraws the organisation logo preview; set by the page that shows the preview (as _loadTemplates is).
    private Action refreshOrgLogo = () => { };

    /// <summary>
    /// The archive database fields follow the engine: SQLite needs no server, port or
    /// credentials; Windows authentication (SQL Server only) needs no user name or password.
    /// </summary>
    private void UpdateArchiveDbFieldState()
    {
        // SelectedIndex -1 (nothing selected) is treated like SQLite. Example: MySQL (index 2)
        // enables every text field and disables WinAuth. SQL Server with WinAuth checked disables
        // only the user and password boxes. A WinAuth box left checked under another engine is
        // ignored.
        bool sqlite = cmbArchiveType.SelectedIndex <= 0;
        bool sqlServer = cmbArchiveType.SelectedIndex == 1;
        chkArcWinAuth.Enabled = sqlServer;
        bool winAuth = sqlServer && chkArcWinAuth.Checked;
        txtArcServer.Enabled = txtArcPort.Enabled = txtArcDb.Enabled = !sqlite;
        txtArcUser.Enabled = txtArcPwd.Enabled = !sqlite && !winAuth;
    }
    private System.Windows.Forms.Timer ouSpinTimer;
    private Panel pnlLocked;
    private Panel pnlOuSpin;
    private Panel pnlUnlocked;
    private System.Windows.Forms.Timer settingsIdleTimer;
    private TextBox txtArcDb;
    private TextBox txtArcPort;
    private TextBox txtArcPwd;
    private TextBox txtArcServer;
    private TextBox txtArcUser;
    private TextBox txtLiveDb;
    private TextBox txtLivePort;
    private TextBox txtLivePwd;
    private TextBox txtLiveServer;
    private TextBox txtLiveUser;
    private TextBox txtOrgCity;
    private TextBox txtOrgCountry;
    private TextBox txtOrgName;
    private TextBox txtOrgProvince;
    private TextBox txtScanOu;
    private TextBox txtUpdateUrl;
}
