/*
 * Commits one registry value to a remote CA server, restarts CertSvc there, refreshes the edited
 * row and then offers to repeat the same write on other CA servers. DoCommitRegistryChangeAsync
 * confirms the change, requires a TOTP check, writes through TryWriteRegValue on a worker thread
 * and restarts the service through RestartCertSvc, which runs certutil stop, waits, then runs
 * start. It then re-reads the value with ReadSingleRegValueAsync, formats it with
 * FormatRegistryValue, and reloads the selected tree node only if that read fails.
 * ReplicateRegistryChangeAsync loops over targets chosen in PickOtherCaServer and rewrites the
 * CA-name key segment with AdjustCertSvcKeyPath. The rest maps server roles to event-log sources,
 * exports an event grid to CSV and runs a dry-run update check for the settings version label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Helpers;

namespace Lordalin
{
    // ── Main Form ─────────────────────────────────────────────────────────────
    public partial class MainForm : Form
    {
        /// <summary>
        /// writeName is the registry value name actually written and re-read, while displayName
        /// appears only in dialogs and audit text. onValueReread receives the kind name and
        /// formatted value after a successful re-read. Returning at either prompt leaves the
        /// registry untouched.
        /// </summary>
        private async Task DoCommitRegistryChangeAsync(string server, string keyPath, string writeName, string displayName, RegistryValueKind kind, object newValue, Action<string, string>? onValueReread = null)
        {
            var ok = MessageBox.Show(
                $"Commit this registry change to  \\\\{server} ?\n\n" +
                $"  Key:    {keyPath}\n" +
                $"  Value:  {displayName}\n\n" +
                $"CertSvc will be restarted on that server for the change to take effect.",
                "Confirm Registry Change", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ok != DialogResult.Yes) return;
            // A null result from VerifyTotp stops the commit before anything is written.
            if (VerifyTotp("Registry edit — \\\\" + server + "\\" + displayName, "RegistryEdit") == null) return;

            // Initialised because the lambda assigns it through out, and the compiler cannot prove
            // the lambda ran before writeErr is read below.
            string writeErr = "";
            // The remote registry call runs off the UI thread; awaiting resumes on the form's
            // synchronization context, so the message boxes and labels below are touched from the
            // UI thread.
            bool writeOk = await Task.Run(() => TryWriteRegValue(server, keyPath, writeName, kind, newValue, out writeErr));
            if (!writeOk)
            {
                MessageBox.Show("Registry write failed on " + server + ":\n" + writeErr,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A failed write is audited as unsuccessful and no service restart is attempted.
                AuditService.Log("RegistryEdit", "Server=" + server,
                    $"Key={keyPath}; Value={displayName}; NewValue={newValue}; WriteFailed={writeErr}", false);
                return;
            }

            _statusLabel.Text = "Restarting CertSvc on " + server + "…";
            // RestartCertSvc catches its own exceptions and returns them as the error text, so the
            // tuple is normally assigned; the finally restores the cursor and status label even if
            // the task faults.
            bool restartOk; string restartErr = "";
            try
            {
                (restartOk, restartErr) = await Task.Run(() => RestartCertSvc(server));
            }
            finally
            {
                Cursor = Cursors.Default;
                _statusLabel.Text = "Ready.";
            }
            // The audit success flag is the restart result, so a successful write with a failed
            // restart is logged as unsuccessful.
            AuditService.Log("RegistryEdit", "Server=" + server,
                $"Key={keyPath}; Value={displayName}; NewValue={newValue}; CertSvcRestarted={restartOk}", restartOk);
            MessageBox.Show(
                restartOk
                    ? "Registry updated and CertSvc restarted on " + server + "."
                    : $"Registry updated on {server} but CertSvc restart failed:\n{restartErr}\n\nRestart CertSvc manually.",
                restartOk ? "Success" : "Service Restart Failed",
                MessageBoxButtons.OK, restartOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            // Give the registry a moment to settle
            await Task.Delay(250);

            // Single-row refresh: re-read just this one value and hand it to the
            // caller instead of doing a full reload.
            var (readOk, readKind, currentDisplay, readErr) = await ReadSingleRegValueAsync(server, keyPath, writeName);
            // Callback exceptions are logged and swallowed so the replication prompt below still
            // appears.
            if (readOk)
            {
                try { onValueReread?.Invoke(readKind, currentDisplay); }
                catch (Exception cbEx) { AppLogger.Error("Registry row refresh callback failed: " + cbEx.Message); }
            }
            else
            {
                // Fall back to a full reload only if the single read failed.
                AppLogger.Warn($"Post-commit re-read failed for {server} {keyPath}\\{writeName}: {readErr} — falling back to full reload");
                try
                {
                    // The full reload runs only while the tree still shows the same server and has
                    // a selected node; otherwise the view is left as it is.
                    if (_tvRegistryKeys != null && _currentRegServer == server && _tvRegistryKeys.SelectedNode != null)
                        await LoadRegistryValuesAsync(_tvRegistryKeys.SelectedNode);
                }
                catch (Exception reloadEx) { AppLogger.Error("Post-commit fallback reload failed: " + reloadEx.Message); }
            }

            // After-the-fact replication prompt — same change can be applied to another
            // CA without re-reading values or re-defining the write itself.
            await ReplicateRegistryChangeAsync(server, keyPath, writeName, displayName, kind, newValue);
        }
        // After-the-fact replication: ask whether to apply the just-committed change
        // to another CA. If yes, pick the target, adjust the key path for the target's
        // CA name, confirm, write, restart CertSvc.
        private async Task ReplicateRegistryChangeAsync(string appliedServer, string keyPath, string writeName,
                                                         string displayName, RegistryValueKind kind, object newValue)
        {
            // Loop while the admin says yes — keep applying to other CAs until they stop.
            // `appliedServer` advances to the last applied target so the next dialog's
            // PickOtherCaServer excludes that one.
            while (true) {
                // Each pass asks again; answering No, or cancelling the target picker, ends the
                // loop.
                var replicate = MessageBox.Show(
                    "Apply the same change to another CA?",
                    "Replicate Change", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (replicate != DialogResult.Yes) break;

                string? target = PickOtherCaServer(appliedServer);
                if (string.IsNullOrEmpty(target)) break;

                string targetPath = AdjustCertSvcKeyPath(keyPath, target);
                // The comparison ignores case, so a path that differs only in letter case is not
                // flagged as adjusted.
                bool pathAdjusted = !string.Equals(targetPath, keyPath, StringComparison.OrdinalIgnoreCase);

                string confirmMsg =
                    $"Commit to  \\\\{target}  and restart CertSvc?\n\n" +
                    $"  Key:    {targetPath}\n  Value:  {displayName}";
                if (pathAdjusted) confirmMsg += "\n\n  (key path adjusted from source — CA name substituted)";

                // Declining here goes back to the "another CA?" prompt without advancing
                // appliedServer.
                if (MessageBox.Show(confirmMsg, "Confirm",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) continue;

            // The same write, restart and audit sequence as the initial commit, applied to the
            // target with the adjusted key path.
            string writeErr2 = "";
            bool writeOk2 = await Task.Run(() => TryWriteRegValue(target, targetPath, writeName, kind, newValue, out writeErr2));
            if (!writeOk2) {
                MessageBox.Show("Registry write failed on " + target + ":\n" + writeErr2,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AuditService.Log("RegistryEdit", "Server=" + target,
                    $"Key={targetPath}; Value={displayName}; NewValue={newValue}; ReplicatedFrom={appliedServer}; WriteFailed={writeErr2}", false);
                // On a failed write appliedServer is not advanced, so the same target can be
                // offered again on the next pass.
                continue;
            }

            _statusLabel.Text = "Restarting CertSvc on " + target + "…";
            bool restartOk2; string restartErr2 = "";
            try
            {
                (restartOk2, restartErr2) = await Task.Run(() => RestartCertSvc(target));
            }
            finally
            {
                Cursor = Cursors.Default;
                _statusLabel.Text = "Ready.";
            }
            // ReplicatedFrom is the previously applied server, which after the first pass is the
            // last replica target and not the server the change started on.
            AuditService.Log("RegistryEdit", "Server=" + target,
                $"Key={targetPath}; Value={displayName}; NewValue={newValue}; ReplicatedFrom={appliedServer}; CertSvcRestarted={restartOk2}", restartOk2);
            MessageBox.Show(
                restartOk2
                    ? "Registry updated and CertSvc restarted on " + target + "."
                    : $"Registry updated on {target} but CertSvc restart failed:\n{restartErr2}\n\nRestart CertSvc manually.",
                restartOk2 ? "Success" : "Service Restart Failed",
                MessageBoxButtons.OK, restartOk2 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

                appliedServer = target; // advance exclude filter for next iteration
            }
        }
        /// <summary>
        /// Candidates are PKI Servers entries whose role is exactly "CA" (case-insensitive), so
        /// entries with other role strings such as "Root CA" are not offered; the excluded server
        /// is matched by name regardless of case. Returns null when there are no candidates or the
        /// dialog is cancelled.
        /// </summary>
        private string? PickOtherCaServer(string excludeServer)
        {
            List<string> candidates = AppSettings.LoadPkiServers()
                .Where(kv => kv.Value.Equals("CA", StringComparison.OrdinalIgnoreCase)
                          && !kv.Key.Equals(excludeServer, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .OrderBy(s => s)
                .ToList();
            if (candidates.Count == 0)
            {
                MessageBox.Show("No other CA servers found in the PKI Servers list.",
                    "No Other CAs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
        var dlg = new Form
        {
            Text = "Select Target CA", FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = false,
            ClientSize = new Size(380, 148),
            BackColor = Color.FromArgb(240, 244, 252), Font = new Font("Segoe UI", 9),
        };
        dlg.Controls.Add(new Label { Text = "Apply to which CA?", Location = new Point(16, 16), AutoSize = true });
        var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(16, 38), Size = new Size(348, 24) };
        cmb.Items.AddRange(candidates.Cast<object>().ToArray());
        // Index 0 is valid because the empty list returned earlier, so pressing OK without
        // changing the selection picks the first name in sorted order.
        cmb.SelectedIndex = 0;
        dlg.Controls.Add(cmb);
        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(220, 228, 244) };
        var btnOk     = MakeButton("  OK",     8, Color.FromArgb(0, 112, 184), 80);
        var btnCancel = MakeButton("  Cancel", 96, ClrBtnGray, 80);
        // Setting DialogResult on a modal form closes it and becomes the ShowDialog return value.
        btnOk.Click     += (_, _) => { dlg.DialogResult = DialogResult.OK; };
        btnCancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; };
        btnPanel.Controls.AddRange(new Control[] { btnOk, btnCancel });
        dlg.Controls.Add(btnPanel);
        dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
            // Honour DarkMode even though this popup is built directly.
            if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
            // Enter and Esc map to the OK and Cancel buttons; closing from the title bar yields
            // Cancel and therefore null.
            return dlg.ShowDialog(this) == DialogResult.OK ? cmb.SelectedItem?.ToString() : null;
        }
        /// <summary>
        /// Replaces the path segment after "\Configuration\" with the target CA's name. Example:
        /// "...\CertSvc\Configuration\CA-A\PolicyModules\X" for a target whose CAName is "CA-B"
        /// becomes "...\Configuration\CA-B\PolicyModules\X"; if no backslash follows the segment,
        /// the suffix is empty. The path is returned unchanged when the marker is absent, no entry
        /// in _caList matches, or the match has an empty CAName.
        /// </summary>
        private string AdjustCertSvcKeyPath(string keyPath, string targetServer)
        {
            int idx = keyPath.IndexOf(@"\Configuration\", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return keyPath;
            int subStart = idx + @"\Configuration\".Length;
            int nextSep = keyPath.IndexOf('\\', subStart);
            // Matches an exact server name, or a short name against a fully qualified one in
            // either direction, e.g. "ca2" against "ca2.corp.local".
            var target = _caList.FirstOrDefault(ca =>
                ca.ServerName.Equals(targetServer, StringComparison.OrdinalIgnoreCase) ||
                ca.ServerName.StartsWith(targetServer + ".", StringComparison.OrdinalIgnoreCase) ||
                targetServer.StartsWith(ca.ServerName + ".", StringComparison.OrdinalIgnoreCase));
            if (target == null || string.IsNullOrEmpty(target.CAName)) return keyPath;
            string suffix = nextSep < 0 ? "" : keyPath.Substring(nextSep);   // e.g. "\PolicyModules\..."
            return keyPath.Substring(0, subStart) + target.CAName + suffix;
        }
        /// <summary>
        /// Opens HKLM on the named machine and sets the value on the existing key, creating the
        /// value if it is absent. A missing key or any exception produces false with a message
        /// instead of throwing.
        /// </summary>
        private static bool TryWriteRegValue(string server, string keyPath, string valueName,
                                              RegistryValueKind kind, object value, out string error)
        {
            error = "";
            try
            {
                using var remote = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
                using var key = remote.OpenSubKey(keyPath, writable: true);
                if (key == null) { error = "Key not found: " + keyPath; return false; }
                key.SetValue(valueName, value, kind);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
        /// <summary>Runs certutil with a command line and returns its exit code and output text.</summary>
        private static (int Code, string Output) RunCertutil(string commandLine)
        {
            // Lines from RunCertutilLines are joined with the platform newline into one output
            // string.
            var (code, lines) = RunCertutilLines(commandLine);
            return (code, string.Join(Environment.NewLine, lines));
        }

        private static (bool Ok, string Error) RestartCertSvc(string server)
        {
            try
            {
                // No "\\server " prefix is added when the name equals the local NetBIOS name; a
                // fully qualified local name does not match and still gets the prefix.
                string srvArg = string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                                ? ""
                                : @"\\" + server + " ";
                // The stop result is ignored and a fixed 4000 ms pause follows; only the start
                // command's exit code decides success, and a non-zero code returns certutil's
                // output as the error text.
                RunCertutil(srvArg + "stop CertSvc"); Thread.Sleep(4000);
                var (code, output) = RunCertutil(srvArg + "start CertSvc");
                if (code != 0) return (false, output);
                return (true, "");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }
        // Returns the role-specific source list and service-name fragment list.
        // Service fragments are matched as case-insensitive substrings against
        // the assembled "Source: Message" string.
        private static (string[] Logs, string[] Services) RoleEventLogSources(string role)
        {
            // Role strings must match exactly, because a switch on strings is case-sensitive; any
            // other role gets the Application and System logs with no service fragments.
            return role switch
            {
                "CA" or "Root CA" or "Issuing CA" or "Policy CA" or "Enterprise Root CA" => (
                    new[] { "Application", "System", "Microsoft-Windows-CertificationAuthority/Operational" },
                    new[] { "CertSvc", "Active Directory Certificate Services", "Microsoft-Windows-CertificationAuthority", "ADCS", "Service Control Manager", "CA-Defrag", "Backup-CA", "SendMail-CertExpiry", "Lordalin" }),
                "NDES" => (
                    new[] { "Application", "System" },
                    new[] { "MSCEP", "MSCEP_Admin", "NDESConnector", "W3SVC", "WAS", "Microsoft-Windows-IIS-W3SVC", "Microsoft-Windows-HttpService", "Service Control Manager" }),
                "OCSP" => (
                    new[] { "Application", "System" },
                    new[] { "OnlineCertStatus", "OCSPSvc", "Microsoft Online Certificate Status Protocol", "W3SVC", "WAS", "Microsoft-Windows-IIS-W3SVC", "Service Control Manager" }),
                "CDP" => (
                    new[] { "System", "Application" },
                    new[] { "W3SVC", "WAS", "Microsoft-Windows-IIS-W3SVC", "Microsoft-Windows-HttpService", "Service Control Manager" }),
                "CEPS" => (
                    new[] { "Application", "System" },
                    new[] { "CEPS", "PolicyEnrollmentWebService", "W3SVC", "WAS", "Microsoft-Windows-IIS-W3SVC", "Service Control Manager" }),
                "CEWS" => (
                    new[] { "Application", "System" },
                    new[] { "CertificateEnrollmentWebService", "W3SVC", "WAS", "Microsoft-Windows-IIS-W3SVC", "Service Control Manager" }),
                "DB" => (
                    new[] { "Application", "System" },
                    new[] { "MSSQLSERVER", "MSSQL$SQLEXPRESS", "MSSQL$MSSQLSERVER", "mysql", "PostgreSQL", "Service Control Manager" }),
                "HV" => (
                    new[] { "Application", "System" },
                    new[] { "Microsoft-Windows-Hyper-V-Worker", "Microsoft-Windows-Hyper-V-VMMS", "Microsoft-Windows-Hyper-V-Hypervisor", "Service Control Manager" }),
                _ => (
                    new[] { "Application", "System" },
                    Array.Empty<string>()),
            };
        }
        /// <summary>
        /// The header row comes from every column's HeaderText, then each row's cells in column
        /// order, all passed through CsvEscape.
        /// </summary>
        private void ExportEventLogGrid(DataGridView dgv)
        {
            if (dgv.Rows.Count == 0)
            {
                MessageBox.Show("No data to export. Click Fetch first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Minute resolution, so two exports in the same minute propose the same file name.
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmm");
            using var sfd = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = "EventLogs_" + ts + ".csv",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                var lines = new List<string>
                {
                    string.Join(",", dgv.Columns.Cast<DataGridViewColumn>().Select(c => CsvEscape(c.HeaderText)))
                };
                foreach (DataGridViewRow row in dgv.Rows)
                    lines.Add(string.Join(",", row.Cells.Cast<DataGridViewCell>().Select(c => CsvEscape(c.Value?.ToString() ?? ""))));
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllLines(sfd.FileName, lines, Encoding.UTF8);
                _statusLabel.Text = $"Exported {dgv.Rows.Count} row(s) → {sfd.FileName}";
            }
            catch (Exception ex) { MessageBox.Show("Export failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        // Returns (Ok, ValueKind string, FormattedValue, ErrorMessage).
        // Used by the post-commit single-row refresh.
        private static async Task<(bool Ok, string Kind, string Value, string Err)> ReadSingleRegValueAsync(
            string server, string keyPath, string writeName)
        {
            // Every failure is returned as a tuple with Ok false instead of being thrown, so the
            // caller can fall back to a full reload.
            return await Task.Run(() =>
            {
                try
                {
                    using var remote = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
                    using var rk = remote.OpenSubKey(keyPath);
                    if (rk == null) return (false, "", "", "Key not found: " + keyPath);
                    // The name is checked first, ignoring case, so an absent value is reported as
                    // a plain error before GetValueKind is reached.
                    if (!rk.GetValueNames().Contains(writeName, StringComparer.OrdinalIgnoreCase))
                        return (false, "", "", "Value not on this CA");
                    object? val = rk.GetValue(writeName);
                    var kind = rk.GetValueKind(writeName);
                    return (true, kind.ToString(), FormatRegistryValue(val, kind), "");
                }
                catch (Exception ex) { return (false, "", "", ex.Message); }
            });
        }
        // Human-friendly display for each registry value kind.
        //   Binary      → hex bytes (space-separated, uppercase)
        //   MultiString → joined with newline
        //   DWord/QWord → hex + decimal
        //   String      → verbatim
        private static string FormatRegistryValue(object? val, RegistryValueKind kind)
        {
            // Example: DWord 255 becomes "0x000000FF  (255)", and DWord -1 becomes "0xFFFFFFFF
            // (-1)" because the value is a signed int. Binary bytes 01 and AB become "01 AB".
            // ExpandString and other kinds use ToString on whatever GetValue returned.
            if (val == null) return "(null)";
            return kind switch
            {
                RegistryValueKind.Binary      => BitConverter.ToString((byte[])val).Replace("-", " "),
                RegistryValueKind.MultiString => string.Join("\n", (string[])val),
                RegistryValueKind.DWord       => $"0x{(int)val:X8}  ({val})",
                RegistryValueKind.QWord       => $"0x{(long)val:X16}  ({val})",
                _                             => val.ToString() ?? ""
            };
        }
        private void Tabs_Selecting(object? sender, TabControlCancelEventArgs e) { }
        /// <summary>
        /// Resets the version label to its base text before checking, so repeated calls do not
        /// append the "Available" note twice.
        /// </summary>
        private async Task CheckSettingsUpdateAsync()
        {
            // Nothing happens until the version label has been created.
            if (_lblVersionLabel == null) return;
            _lblVersionLabel.Text = Lang.T("Current version:") + "  " + _versionLabelBaseText;
            _lblVersionLabel.ForeColor = Color.FromArgb(30, 60, 120);
            try
            {
                // As a dry run this only checks for an update and installs nothing.
                var result = await UpdateService.CheckAndApplyAsync(
                    _settings.UpdateSourceUrl, null, dryRun: true, forceRefresh: false);

                // Only an available update changes the label, by appending the new version and
                // switching the text to amber.
                if (result.Status == UpdateStatus.UpdateAvailable)
                {
                    _lblVersionLabel.Text = (_lblVersionLabel.Text ?? "") +
                        "     ⬆  Available:  v" + result.NewVersion;
                    _lblVersionLabel.ForeColor = Color.FromArgb(140, 80, 0);
                    // Keep _lblUpdateStatus hidden in the settings tab.
                    _lblUpdateStatus.Visible = false;
                }
                // All other outcomes are silent here.
            }
            catch { } // best-effort only
        }
    }
}
