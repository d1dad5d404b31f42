/*
 * Handles tab switches and refreshes the accepted-risk, PKI group and PKI server lists for the
 * main form. On each tab change it clears stale status text, hides timeline previews, locks the
 * Assessment survey when that tab is left, and ends an expired Settings unlock. When the
 * Assessment tab is entered and _assessmentNeedsRebuild is set, it rebuilds that tab;
 * RefreshPkiServersList sets that flag. VerifyTotp gates actions behind an authenticator code and
 * writes every outcome to the audit log. The list refreshes rebuild their rows from saved
 * settings, sorted by key.
 */
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
namespace Lordalin;

public partial class MainForm : Form
{
    private void Tabs_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Status text is cleared only when another tab owns it and it is not an in-progress
        // message. For example, "Scanning..." or "Select a CA:" stays, while "Done" is cleared.
        if (_statusOwningTab >= 0 && _statusOwningTab != _tabs!.SelectedIndex)
        {
            var curMsg = _statusLabel!.Text ?? "";
            bool cIntermed = curMsg.EndsWith("…", StringComparison.Ordinal) ||
                             curMsg.EndsWith("...", StringComparison.Ordinal) ||
                             curMsg.EndsWith(":", StringComparison.Ordinal);
            if (curMsg.Length > 0 && !cIntermed)
            { _statusLabel!.Text = ""; _statusOwningTab = -1; }
        }

        // Hide timeline previews on any tab change
        if (_tabs!.SelectedIndex != 0)
        {
            HidePendingDetail();
            HideFailedDetail();
            HideTemplateDetail();
        }
        // The null-conditional call does nothing when no survey lock callback is set.
        if (_tabs.SelectedIndex != 1) _surveyLock?.Invoke();  // Assessment left → lock and clear

        // Invalidate Assessment tab when it's entered — auto-recovers from data/source
        // switches made while on Settings, without requiring a manual BuildTabAssessment() call.
        if (_tabs.SelectedIndex == 1 && _assessmentNeedsRebuild)
        {
            // The flag is cleared before the rebuild, so if setting SelectedIndex below re-enters
            // this handler, the tab is not rebuilt again.
            _assessmentNeedsRebuild = false;
            var freshTab = BuildTabAssessment();
            // Removing the page and inserting the new one at the same index keeps the tab order.
            _tabs.TabPages.RemoveAt(1);
            _tabs.TabPages.Insert(1, freshTab);
            _tabs.SelectedIndex = 1;
            // Where index 1 stayed selected through the swap (Mono), the new page is still hidden.
            freshTab.Show();
            Lang.ApplyTo(freshTab);
            // The new page has empty controls, so the CA list is filled again. Overview findings,
            // filters and search are restored only when findings exist.
            PopulateStatsCAList();
            if (_overviewFindings.Count > 0)
            {
                ApplyOverviewFilter();
                UpdateOverviewSummary(_overviewFindings);
                _txtOverviewSearch!.Enabled = true;
                _btnOvSearch!.Enabled = true;
            }
        }

        // Check Settings grace period on any tab change
        if (_settingsUnlocked && !_settings.BypassPinRequirement &&
            DateTime.Now - _settingsUnlockedAt >= SettingsGracePeriod)
        {
            // Expiry is checked only on a tab change, so an unlock can outlast the grace period
            // until the user switches tabs. With the PIN bypass on, the unlock never lapses here.
            _settingsUnlocked = false;
        }

        // v1.1.13.1558: Remember last selected tab
        if (_formReady)
        {
            // The tab is saved only after _formReady is set, so selections made before then are
            // not stored.
            _userSettings.LastTabIndex = _tabs!.SelectedIndex;
            _userSettings.Save();
        }

        // v1.1.13.1515: Repaint tab chevron on selection change
        if (_userSettings.DarkMode)
            _tabs!.Invalidate();
    }

    // ── RBAC ────────────────────────────────────────────────────
    private string? VerifyTotp(string action, string auditTarget)
    {
        // Returns the approving name, or null for denial. With the bypass on, it returns
        // "DevBypass" and logs a success without showing a dialog.
        if (_settings.BypassPinRequirement)
        {
            AuditService.Log("PINBypassed", auditTarget,
                $"Dev bypass — {action} authorized", true);
            return "DevBypass";
        }

        // v1.1.13.1585: Fail early if no TOTP users registered — show popup, do not proceed to verify
        if (AuditService.LoadAllTotpUsers().Count == 0)
        {
            AppDialog.Show(this, Lang.T("No authenticator is registered.\n\nRegister a TOTP user under Settings → App Settings → Security before this action can proceed."),
                Lang.T("Authenticator Required"), MessageBoxButtons.OK, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
            AuditService.Log("TOTPDenied", auditTarget, $"{action} — no TOTP users registered", false);
            return null;
        }

        // Authorization needs both an OK result and a valid code, so an OK with a wrong code is
        // logged as denied.
        using var dlg = new PinDialog(PinDialogMode.TotpOnly, _userSettings.DarkMode);
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.OtpValid)
        {
            AuditService.Log("TOTPVerified", auditTarget,
                $"{action} — authorized by {dlg.OtpUsername}", true);
            return dlg.OtpUsername;
        }

        AuditService.Log("TOTPDenied", auditTarget,
            $"{action} — invalid code or cancelled", false);
        return null;
    }

    private void RefreshAcceptedRisksList()
    {
        if (_lstAcceptedRisks == null) return;
        _lstAcceptedRisks.Items.Clear();
        // Columns follow the order reason, expiry, approver, added date, and an empty expiry shows
        // as a dash.
        foreach (var kv in _acceptedRisks.OrderBy(k => k.Key))
        {
            var (reason, expiry, added, approvedBy) = kv.Value;
            var item = new ListViewItem(kv.Key);
            item.SubItems.Add(reason);
            item.SubItems.Add(string.IsNullOrEmpty(expiry) ? "—" : expiry);
            item.SubItems.Add(approvedBy);
            item.SubItems.Add(added);
            _lstAcceptedRisks.Items.Add(item);
        }
    }

    private void RefreshPkiGroupsList()
    {
        if (_lstPkiGroups == null) return;
        var groups = AppSettings.LoadPkiGroupsFull();
        _lstPkiGroups.BeginUpdate();
        _lstPkiGroups.Items.Clear();
        foreach (var kv in groups.OrderBy(k => k.Key))
        {
            var (role, desc, monitored) = kv.Value;
            // The first column has no text and only carries the checkbox that shows the group's
            // monitored flag.
            var item = new ListViewItem("") { Checked = monitored };
            item.SubItems.Add(kv.Key);
            item.SubItems.Add(desc);
            item.SubItems.Add(role);
            _lstPkiGroups.Items.Add(item);
        }
        _lstPkiGroups.EndUpdate();
    }

    private void RefreshPkiServersList()
    {
        // Invalidate Assessment tab — server tags/domains affect dashboard findings
        _assessmentNeedsRebuild = true;

        // Seed all survey CAs into the PKI server list so they appear in the Servers tab.
        // v1.2.0.599: each CA is added with role = "Issuing CA" (known CA from survey).
        var knownSurvey = AppSettings.LoadPkiServers();
        foreach (var ca in _caList)
        {
            // CA servers not yet stored are saved as "Issuing CA". If the save fails, the error is
            // only logged and the local copy is still updated, so the row appears in this refresh
            // anyway.
            if (!string.IsNullOrWhiteSpace(ca.ServerName) && !knownSurvey.ContainsKey(ca.ServerName))
            {
                try { AppSettings.SavePkiServer(ca.ServerName, "Issuing CA"); }
                catch (Exception ex) { AppLogger.Error($"SavePkiServer [{ca.ServerName}] failed: {ex.Message}"); }
                knownSurvey[ca.ServerName] = "Issuing CA"; // keep local copy in sync
            }
        }

        _lstPkiServers.Rows.Clear();
        var serverSources = AppSettings.LoadPkiServerSources();
        foreach (var kv in knownSurvey.OrderBy(k => k.Key))
        {
            string server = kv.Key, role = kv.Value;
            var roleCol = (DataGridViewComboBoxColumn)_lstPkiServers.Columns["Role"];
            // Any role not yet in the combo column is added first, so the cell value is one of the
            // column's items.
            if (!roleCol.Items.Contains(role))
                roleCol.Items.Add(role);
            // Servers with no recorded source default to "Direct". Only "OfflineCollector" shows
            // as Offline Collector; any other value shows as Direct Scan.
            string src    = serverSources.TryGetValue(server, out var s) ? s : "Direct";
            string sourceDisplay = src == "OfflineCollector" ? "Offline Collector" : "Direct Scan";
            int rowIdx = _lstPkiServers.Rows.Add(server, role, sourceDisplay);
            var row = _lstPkiServers.Rows[rowIdx];
            // When a server carries both tags, the Not Accessible styling wins and the workgroup
            // branch is skipped.
            if (AppSettings.IsServerNotAccessible(server))
            {
                row.DefaultCellStyle.ForeColor = Color.FromArgb(160, 60, 60);
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 245, 245);
                row.Cells["Server"].ToolTipText = "Tagged as Not Accessible — no credentials provided";
            }
            else if (AppSettings.IsWorkgroupServer(server))
            {
                row.DefaultCellStyle.ForeColor = Color.FromArgb(100, 70, 0);
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 252, 235);
                row.Cells["Server"].ToolTipText = "Workgroup server — stored DPAPI credentials in use";
            }
        }
    }
}
