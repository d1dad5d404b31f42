/*
 * Runs the main window's modal tool dialogs: starting and stopping certificate auto-renewal,
 * removing evicted cluster nodes, downloading reports, and editing settings. The settings dialog
 * also covers app updates, repair, the OU picker and the documentation window. Every dialog is
 * built in code, themed with ApplyDarkModeWalk when dark mode is on, and shown modally. Its
 * control values are read only after it closes with OK. Long work goes to CertificateService,
 * CleanupService, ReportService and UpdateService, awaited directly or through Task.Run. Status
 * text and shared flags such as _stopAutoRenew, _initialRescanDone and _readmeWindow are updated
 * through ApplyUiState or Progress<string> callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using System.DirectoryServices.Protocols;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using System.Diagnostics.CodeAnalysis;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Asks for a certificate file, then runs the renewal loop in
        /// CertificateService.RunAutoRenewAsync until it succeeds, times out or is stopped. Nothing
        /// changes in the main window until the dialog returns OK with an existing file. From then
        /// on, the try/finally always returns the Auto-Renew and Stop buttons to their idle state,
        /// even if path validation or the service throws.
        /// </summary>
        private async void BtnAutoRenew_Click(object? sender, EventArgs e)
        {
            // Throwaway modal dialog holding one path field, a Browse button, a hint line and
            // OK/Cancel. It is disposed by hand once its text has been read.
            var certForm = new Form
            {
                Text = "Auto-Renewal Certificate",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                Width = 480,
                Height = 175,
                BackColor = Color.FromArgb(240, 244, 252),
                Font = new Font("Segoe UI", 9F),
            };

            var lblExistingCert = new Label { Text = "Existing cert (optional):", Location = new Point(10, 14), Size = new Size(130, 18) };
            // Free-text field for the certificate path. Its TextChanged handler below drives both
            // the Browse button and the hint label.
            var txtExistingCertPath = new TextBox { Name = "txtExistingCertPath", Location = new Point(143, 12), Size = new Size(290, 25) };
            // Starts disabled. The TextChanged handler enables it only while the typed or pasted
            // path points at an existing file.
            var btnBrowseCert = new Button { Name = "btnBrowseCert", Text = "Browse", Location = new Point(435, 11), Size = new Size(34, 26), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(130, 130, 130), ForeColor = Color.White, Font = new Font("Segoe UI", 7.5F), Enabled = false };
            btnBrowseCert.FlatAppearance.BorderSize = 0;

            // Shows either the default hint or a shortened form of the chosen path. It turns green
            // once a real file is named.
            var lblExistingCertStatus = new Label
            {
                Name = "lblExistingCertStatus",
                Text = "Leave blank to enroll a new certificate",
                Location = new Point(143, 40),
                Size = new Size(326, 18),
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Italic),
            };

            var btnOk = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Width = 80,
                Location = new Point(286, 95),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 80, 160),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
            };
            btnOk.FlatAppearance.BorderSize = 0;

            var btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Width = 80,
                Location = new Point(376, 95),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(180, 60, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
            };
            btnCancel.FlatAppearance.BorderSize = 0;

            // Enter triggers OK and Esc triggers Cancel, so keyboard use goes through the same
            // DialogResult path as the buttons.
            certForm.AcceptButton = btnOk;
            certForm.CancelButton = btnCancel;
            certForm.Controls.AddRange([lblExistingCert, txtExistingCertPath, btnBrowseCert, lblExistingCertStatus, btnOk, btnCancel]);

            //? Browse button for existing certificate path
            btnBrowseCert.Click += (_, _) =>
            {
                // Offers certificate extensions first but allows any file. CheckFileExists makes
                // the dialog itself reject names that do not exist.
                var openDlg = new OpenFileDialog { Title = "Select Certificate File", Filter = "Certificates (*.cer;*.crt;*.pfx;*.p12)|*.cer;*.crt;*.pfx;*.p12|All files (*.*)|*.*", CheckFileExists = true };
                if (openDlg.ShowDialog(certForm) == DialogResult.OK)
                {
                    txtExistingCertPath.Text = openDlg.FileName;
                    lblExistingCertStatus.Text = "Using existing cert for CertChange";
                    lblExistingCertStatus.ForeColor = Color.FromArgb(30, 100, 30);
                }
            };

            //? Enable Browse button only when a valid cert path is entered or pasted
            txtExistingCertPath.TextChanged += (_, _) =>
            {
                // Strips spaces and one layer of surrounding quotes, so a path pasted as
                // "C:\certs\a.pfx" with its quotes still passes File.Exists.
                var certPath = txtExistingCertPath.Text.Trim().Trim('\"', '\'');
                // Keeps the label within one line. A 60-character path becomes "..." plus its last
                // 45 characters, 48 characters in all. Paths of 48 characters or fewer are shown
                // whole.
                var display = certPath.Length > 48 ? "..." + certPath[^45..] : certPath;
                // File.Exists returns false for an empty or blank string, so clearing the box
                // disables Browse and restores the default hint.
                btnBrowseCert.Enabled = File.Exists(certPath);
                lblExistingCertStatus.Text = File.Exists(certPath) ? $"Path: {display}" : "Leave blank to enroll a new certificate";
                lblExistingCertStatus.ForeColor = File.Exists(certPath) ? Color.FromArgb(30, 100, 30) : Color.Gray;
            };

            // Theming runs before ShowDialog, so the dialog first appears with dark colours rather
            // than repainting after it opens.
            if (_userSettings.DarkMode)
                ApplyDarkModeWalk(certForm);

            // Cancel, Esc or the close box leaves here with no renewal flags touched.
            if (certForm.ShowDialog(this) != DialogResult.OK)
                return;

            // The text is read before Dispose, using the same trimming as the TextChanged handler,
            // so the value matches what the hint label showed.
            var existingThumbprint = txtExistingCertPath.Text.Trim().Trim('\"', '\'');
            certForm.Dispose();

            // Runs the existence check again after the dialog closes. OK does not depend on Browse
            // or the hint, so a blank or missing path can still arrive here.
            if (string.IsNullOrWhiteSpace(existingThumbprint) || !File.Exists(existingThumbprint))
            {
                AppDialog.Show(this,
                    "Select an existing certificate file (.cer/.pfx) in the dialog before starting renewal.",
                    "Missing Certificate File",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    _userSettings.DarkMode);
                _statusLabel.Text = "Auto-renewal cancelled — no certificate file selected.";
                return;
            }

            // Marks a run as active and clears _stopAutoRenew, so a Stop pressed during an earlier
            // run cannot end this one at once. It also swaps Auto-Renew for the Stop button.
            ApplyUiState(() =>
            {
                _autoRenewRunning = true;
                _stopAutoRenew = false;
                _btnAutoRenew.Enabled = false;
                _btnStopRenew.Visible = true;
                _btnStopRenew.Enabled = true;
                _statusLabel.Text = "Starting auto-renewal...";
            });

            try
            {
                // The validated path, not the raw text, goes to the service. Since this line is
                // inside the try, a validation exception still reaches the finally block that
                // resets the buttons.
                var validatedPath = FileSystemValidator.ValidateFilePath(existingThumbprint);
                // Progress<string> captures the UI synchronization context where it is created.
                // Messages reported from the service's background work therefore update
                // _statusLabel on the UI thread.
                var progressText = new Progress<string>(msg => _statusLabel.Text = msg);
                // Passes three channels to the service: an elapsed-minutes callback for the
                // waiting message, a stop predicate that reads _stopAutoRenew on every call, and
                // the progress reporter for free text.
                var renewResult = await CertificateService.RunAutoRenewAsync(
                    validatedPath,
                    elapsedMinutes => ApplyUiState(() => _statusLabel.Text = $"Elapsed {elapsedMinutes}m - waiting for ADCS confirmation..."),
                    () => _stopAutoRenew, progressText);

                if (renewResult.Success)
                {
                    // True only for 0 to 30 days inclusive. 30 qualifies, while 31 or an expired
                    // value of -1 does not.
                    var below30Days = renewResult.DaysUntil >= 0 && renewResult.DaysUntil <= 30;
                    ApplyUiState(() =>
                    {
                        _statusLabel.Text = $"Certificate renewed — expires {renewResult.RenewedAt:yyyy-MM-dd} ({renewResult.DaysUntil} days away)";
                        // Removes any existing status marker and then prefixes exactly one, so
                        // repeated renewals never stack icons. Examples: DaysUntil -3 gives ❌, 45
                        // gives ⚠, 75 gives ⏰, 120 gives ✅.
                        _lblExpiryStatus.Text = _lblExpiryStatus.Text.Replace("❌", "").Replace("⚠", "").Replace("⏰", "").Replace("✅", "").Insert(0, renewResult.DaysUntil < 0 ? "❌ " : renewResult.DaysUntil < 60 ? "⚠ " : renewResult.DaysUntil < 90 ? "⏰ " : "✅ ");
                        if (below30Days)
                        {
                            // The minutes shown come from AutoRenewSettings.WaitMinutes applied to
                            // the saved wait index, so the note follows the Confirm Wait setting.
                            // UpdateFormHeight runs after the flag is set so the window can grow
                            // to show the extra line.
                            _lblCertRenewal.Text = $"Note: Certificate expiry is within 30 days. Auto-renewal is enabled — confirmation window {AutoRenewSettings.WaitMinutes(_userSettings.AutoRenewWaitSetting)} minutes.";
                            _autoRenewInfoVisible = true;
                            UpdateFormHeight();
                        }
                    });
                }
                else
                {
                    // Only this exact error text counts as a user stop. Any other failure text
                    // takes the timeout branch below, including alert sending.
                    if (renewResult.Error == "Certificate enrollment pending — stopped by user")
                    {
                        ApplyUiState(() => _statusLabel.Text = "Auto-renewal stopped — enrollment still pending.");
                    }
                    else
                    {
                        // Timeout handling. Email or event-log alerts go out only when the
                        // Auto-renew alerts setting is above 0 (Disabled).
                        ApplyUiState(() => _statusLabel.Text = "Auto-renewal timed out — check ADCS server manually.");
                        if (_userSettings.AutoRenewAlerts > 0)
                        {
                            // Maps the settings index to a report mode: 1 is email only, and 2,
                            // the last combo entry, adds the event log.
                            var mode = _userSettings.AutoRenewAlerts == 1 ? "HTML email" : "HTML email + event log";
                            // Pauses four seconds on the current thread before the failure report
                            // is built and sent.
                            Thread.Sleep(4000);
                            // Any non-empty status returned by the report call is appended after a
                            // separator, so the timeout message stays visible next to it.
                            var failStatus = ReportService.SendAutoRenewReport(false, $"Auto-renewal timed out after {AutoRenewSettings.WaitMinutes(_userSettings.AutoRenewWaitSetting)} minutes.", mode, _userSettings);
                            if (!string.IsNullOrEmpty(failStatus))
                                ApplyUiState(() => _statusLabel.Text = _statusLabel.Text + "  |  " + failStatus);
                        }
                    }
                }
            }
            finally
            {
                // Runs on success, failure or exception. It clears the running flag, re-enables
                // Auto-Renew and hides Stop while leaving it enabled for the next run.
                ApplyUiState(() =>
                {
                    _autoRenewRunning = false;
                    _btnAutoRenew.Enabled = true;
                    _btnStopRenew.Visible = false;
                    _btnStopRenew.Enabled = true;
                });
            }
        }

        /// <summary>
        /// Requests a stop; it does not cancel anything directly. The renewal loop notices on its
        /// next call to the () =&gt; _stopAutoRenew predicate.
        /// </summary>
        private void BtnStopRenew_Click(object? sender, EventArgs e)
        {
            // This flag is read by the predicate passed to RunAutoRenewAsync and is cleared again
            // when the next run starts.
            _stopAutoRenew = true;
            _btnStopRenew.Enabled = false;
            _btnStopRenew.Text = "Stopping...";
            _statusLabel.Text = "Stopping...";
        }

        //* ── Cleanup ───────────────────────────────────────────────────────────
        private async void ShowCleanupForm()
        {
            // Lists evicted cluster nodes on demand and removes the ones the user picks after a
            // Yes/No confirmation. The node list is read from the ListBox after the modal dialog
            // closes, which works because the form is not disposed before that point.
            var frm = new Form
            {
                Text = "Cleanup — Evicted Cluster Nodes",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                Width = 420,
                Height = 300,
                BackColor = Color.FromArgb(240, 244, 252),
                Font = new Font("Segoe UI", 9F),
            };

            var lblTarget = new Label { Name = "lblTarget", Text = "", Location = new Point(10, 10), Size = new Size(390, 18), ForeColor = Color.FromArgb(30, 30, 80), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            var lblInfo = new Label { Text = "Select evicted nodes to remove:", Location = new Point(10, 30), Size = new Size(390, 18), ForeColor = Color.FromArgb(50, 50, 80) };
            // MultiSimple lets each click toggle a node without Ctrl, so several nodes can be
            // chosen for one removal.
            var lstNodes = new ListBox { Location = new Point(10, 54), Size = new Size(390, 100), SelectionMode = SelectionMode.MultiSimple, Font = new Font("Segoe UI", 9F) };
            var lblLatest = new Label { Text = "Latest cert expiry date:", Location = new Point(10, 166), Size = new Size(200, 18), ForeColor = Color.FromArgb(50, 50, 80) };
            var lblLatestVal = new Label { Text = "—", Name = "lblLatestVal", Location = new Point(213, 164), Size = new Size(187, 18), ForeColor = Color.FromArgb(30, 30, 80), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            var lblCheck = new Label { Text = "Evicted nodes check (WMI Status):", Location = new Point(10, 188), Size = new Size(200, 18), ForeColor = Color.FromArgb(50, 50, 80) };
            var lblCheckStat = new Label { Text = "Not checked", Name = "lblCheckStat", Location = new Point(213, 186), Size = new Size(187, 18), ForeColor = Color.FromArgb(180, 0, 0), Font = new Font("Segoe UI", 8.5F) };
            // Marquee bar placed over the expiry row and shown only while the background check
            // runs.
            var progress = new ProgressBar { Location = new Point(10, 160), Size = new Size(390, 14), Style = ProgressBarStyle.Marquee, Visible = false };
            var btnCheck = new Button { Text = "Check Status", Width = 95, Height = 26, Location = new Point(10, 210), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(100, 140, 200), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F) };
            btnCheck.FlatAppearance.BorderSize = 0;
            // Carries DialogResult.OK, so clicking it closes the dialog and the removal code after
            // ShowDialog runs. It is enabled before any check, in which case the empty selection
            // is caught below.
            var btnRemove = new Button { Text = "Remove Selected", Width = 140, Height = 26, Location = new Point(112, 210), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(180, 60, 60), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F) };
            btnRemove.FlatAppearance.BorderSize = 0;
            var btnCancel = new Button { Text = "Cancel", Width = 80, Height = 26, Location = new Point(317, 210), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(130, 130, 130), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F) };
            btnCancel.FlatAppearance.BorderSize = 0;

            frm.AcceptButton = btnRemove;
            frm.CancelButton = btnCancel;
            frm.Controls.AddRange([lblTarget, lblInfo, lstNodes, progress, lblLatest, lblLatestVal, lblCheck, lblCheckStat, btnRemove, btnCheck, btnCancel]);

            // Disables both action buttons during the check so Remove cannot act on a list that is
            // about to be replaced, and so a second check cannot start.
            btnCheck.Click += async (_, _) =>
            {
                btnRemove.Enabled = false;
                btnCheck.Enabled = false;
                btnCheck.Text = "Checking…";
                progress.Visible = true;
                lblCheckStat.Text = "Checking evicted nodes…";
                lblCheckStat.ForeColor = Color.FromArgb(180, 100, 0);

                // The node query runs on a thread-pool thread. The await resumes on the UI thread,
                // so the controls below are updated directly.
                var results = await Task.Run(CleanupService.GetPendingEvictedNodes);

                // Height is reset to the dialog's original value each time a check completes.
                frm.Height = 300;
                lblTarget.Text = results.TargetServer;
                lstNodes.Items.Clear();
                progress.Visible = false;
                // Remove becomes usable only when the check returned at least one node.
                btnRemove.Enabled = results.Nodes.Count > 0;
                btnCheck.Enabled = true;
                btnCheck.Text = "Check Status";

                foreach (var node in results.Nodes)
                    lstNodes.Items.Add(node);

                // An error from the service is shown in amber and ends the handler. Any nodes
                // returned with it have already been added to the list.
                if (!string.IsNullOrEmpty(results.Error))
                {
                    lblCheckStat.Text = results.Error;
                    lblCheckStat.ForeColor = Color.FromArgb(180, 100, 0);
                    return;
                }

                // Dark mode uses a lighter blue in place of the green used on the light theme for
                // the same status text.
                if (_userSettings.DarkMode)
                {
                    lblCheckStat.Text = "No evicted nodes";
                    lblCheckStat.ForeColor = Color.FromArgb(140, 160, 220);
                }
                else
                {
                    lblCheckStat.Text = "No evicted nodes";
                    lblCheckStat.ForeColor = Color.FromArgb(0, 128, 0);
                }
            };

            if (_userSettings.DarkMode)
                ApplyDarkModeWalk(frm);

            // Blocks until Remove, Cancel or close. Only DialogResult.OK, which comes from Remove
            // or Enter, leads to removal.
            var dialogResult = frm.ShowDialog(this);

            if (dialogResult == DialogResult.OK)
            {
                // Items were added as strings, so Cast<string> matches. Selection order follows
                // the list order, not the order of clicks.
                var selectedNodes = lstNodes.SelectedItems.Cast<string>().ToList();
                // Covers Remove pressed before any check, or with nothing highlighted.
                if (selectedNodes.Count == 0)
                {
                    _statusLabel.Text = "No nodes selected.";
                    return;
                }

                // The default button is No (Button2), so pressing Enter on the confirmation does
                // not remove anything.
                var confirm = AppDialog.Show(this,
                    $@"Are you sure you want to remove the following evicted nodes from the cluster?

Nodes: {string.Join(", ", selectedNodes)}

This action cannot be undone without rejoining the nodes.",
                    "Confirm Removal",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2,
                    _userSettings.DarkMode);

                if (confirm != DialogResult.Yes)
                {
                    _statusLabel.Text = "Cleanup cancelled.";
                    return;
                }

                // The Cleanup button stays disabled until the removal call returns.
                _btnCleanup.Enabled = false;
                _statusLabel.Text = "Removing evicted cluster nodes...";
                // Hands the background call its own list, separate from the one joined into the
                // confirmation text.
                var evictedNodes = selectedNodes.ToList();
                var progressText = new Progress<string>(msg => _statusLabel.Text = msg);

                // Task.Run unwraps the returned Task, so the await waits for the removal to
                // finish, not just for it to start.
                var result = await Task.Run(() => CleanupService.RemoveEvictedNodesAsync(evictedNodes, progressText));

                // On success the service's Result text is appended. On failure only a generic
                // pointer to the logs is shown.
                _statusLabel.Text = result.Success
                    ? $"Cleanup complete — {result.Result}"
                    : "Cleanup error - check logs.";
                _btnCleanup.Enabled = true;
            }
        }

        //* ── Download report ───────────────────────────────────────────────────
        private async void ShowDownloadReportForm()
        {
            // Collects report type, format, zip option, an optional CA source and a file name. It
            // then asks for the final location and generates the report on a background thread.
            // The chosen format, zip flag and recent CA and name entries are kept for the next
            // visit. Recent entries are saved only when the result does not contain "Error".
            var frm = new Form
            {
                Text = "Download Report",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                Width = 460,
                Height = 380,
                BackColor = Color.FromArgb(240, 244, 252),
                Font = new Font("Segoe UI", 9F),
            };

            var grp = new GroupBox { Text = "Report Type", Location = new Point(10, 10), Size = new Size(428, 150), ForeColor = Color.FromArgb(50, 50, 80) };
            var rbAll = new RadioButton { Text = "Full report — all certificate levels", Location = new Point(15, 20), Size = new Size(390, 22), Checked = true, Font = new Font("Segoe UI", 8.5F) };
            var rbRoot = new RadioButton { Text = "Root CA only", Location = new Point(15, 46), Size = new Size(390, 22), Font = new Font("Segoe UI", 8.5F) };
            var rbIntermediate = new RadioButton { Text = "Intermediate CA only", Location = new Point(15, 72), Size = new Size(390, 22), Font = new Font("Segoe UI", 8.5F) };
            var rbIssuing = new RadioButton { Text = "Issuing CA only", Location = new Point(15, 98), Size = new Size(390, 22), Font = new Font("Segoe UI", 8.5F) };
            var rbEnroll = new RadioButton { Text = "Certificate enrollment request", Location = new Point(15, 124), Size = new Size(390, 22), Font = new Font("Segoe UI", 8.5F) };
            grp.Controls.AddRange([rbAll, rbRoot, rbIntermediate, rbIssuing, rbEnroll]);

            var lblSep = new Label { Text = "Format:", Location = new Point(10, 172), Size = new Size(230, 18), ForeColor = Color.FromArgb(50, 50, 80) };
            var cmbFormat = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(246, 168),
                Size = new Size(192, 25),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5F),
            };
            // The index order here must match the SelectedIndex switch and the _reportFormatIndex
            // mapping further down: HTML 0, CSV 1, XML 2, JSON 3.
            cmbFormat.Items.AddRange(["HTML (.html)", "CSV — Excel (.csv)", "XML (.xml)", "JSON (.json)"]);
            // Restores the format chosen on the previous download.
            cmbFormat.SelectedIndex = _reportFormatIndex;

            var chkZip = new CheckBox { Text = "Zip output file(s)", Location = new Point(10, 200), Size = new Size(430, 20), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80), Checked = _zipReport };
            var lblOpt = new Label { Text = "Optional — leave blank to draw inputs from the application.", Location = new Point(10, 226), Size = new Size(430, 16), ForeColor = Color.Gray, Font = new Font("Segoe UI", 7.5F, FontStyle.Italic) };

            var lblPath = new Label { Text = "Path to CA server or PKI host:", Location = new Point(10, 246), Size = new Size(430, 18), ForeColor = Color.FromArgb(50, 50, 80) };
            var cmbCaPath = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(10, 264), Size = new Size(295, 25), Font = new Font("Segoe UI", 8.5F) };
            // Recent CA paths fill the drop-down, but DropDown style still allows a new path to be
            // typed.
            cmbCaPath.Items.AddRange(_userSettings.RecentCaPaths.Cast<string>().ToArray());
            var btnBrowse = new Button { Text = "Browse", Location = new Point(313, 264), Size = new Size(60, 25), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(130, 130, 130), ForeColor = Color.White, Font = new Font("Segoe UI", 7.5F) };
            btnBrowse.FlatAppearance.BorderSize = 0;

            var lblFile = new Label { Text = "Report filename and location.", Location = new Point(10, 296), Size = new Size(430, 18), ForeColor = Color.FromArgb(50, 50, 80) };
            var cmbFilename = new ComboBox { Location = new Point(10, 324), Size = new Size(295, 25), Font = new Font("Segoe UI", 9F) };
            cmbFilename.Items.AddRange(_userSettings.RecentReportNames.Cast<string>().ToArray());
            // Default name is the lower-cased machine name, then _report_, then the month, day and
            // four-digit year with no separators.
            cmbFilename.Text = $"{Environment.MachineName.ToLowerInvariant()}_report_{DateTime.Now:MMddyyyy}";
            var btnReportBrowse = new Button { Text = "Browse", Location = new Point(313, 324), Size = new Size(60, 25), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(130, 130, 130), ForeColor = Color.White, Font = new Font("Segoe UI", 7.5F) };
            btnReportBrowse.FlatAppearance.BorderSize = 0;

            var btnOk = new Button
            {
                Text = "Download",
                Width = 90,
                Height = 28,
                Location = new Point(230, 356),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 120, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                DialogResult = DialogResult.OK,
            };
            btnOk.FlatAppearance.BorderSize = 0;

            var btnCancel = new Button
            {
                Text = "Cancel",
                Width = 90,
                Height = 28,
                Location = new Point(350, 356),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(180, 60, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                DialogResult = DialogResult.Cancel,
            };
            btnCancel.FlatAppearance.BorderSize = 0;

            frm.AcceptButton = btnOk;
            frm.CancelButton = btnCancel;
            frm.Controls.AddRange([grp, lblSep, cmbFormat, chkZip, lblOpt, lblPath, cmbCaPath, btnBrowse, lblFile, cmbFilename, btnReportBrowse, btnOk, btnCancel]);

            // CheckFileExists is false, so a name that does not exist yet can be returned from the
            // picker.
            btnBrowse.Click += (_, _) =>
            {
                var dlg = new OpenFileDialog { Title = "Select Certificate or Select Path", Filter = "Certificates|*.cer;*.crt;*.pfx|All files|*.*", CheckFileExists = false };
                if (dlg.ShowDialog(frm) == DialogResult.OK)
                    cmbCaPath.Text = dlg.FileName;
            };

            btnReportBrowse.Click += (_, _) =>
            {
                // Only the base name is written back to the combo. The extension is applied later
                // from the chosen format or the zip option.
                var dlg = new SaveFileDialog { Title = "Save Report As", Filter = "HTML|*.html|CSV|*.csv|XML|*.xml|JSON|*.json", DefaultExt = ".html" };
                dlg.FileName = cmbFilename.Text;
                if (dlg.ShowDialog(frm) == DialogResult.OK)
                    cmbFilename.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
            };

            if (_userSettings.DarkMode)
                ApplyDarkModeWalk(frm);

            if (frm.ShowDialog(this) != DialogResult.OK)
                return;

            // Checks the radio buttons in order and falls back to ReportType.All, which is the
            // option selected by default.
            var reportType = rbRoot.Checked ? ReportType.RootCa
                : rbIntermediate.Checked ? ReportType.IntermediateCa
                    : rbIssuing.Checked ? ReportType.IssuingCa
                        : rbEnroll.Checked ? ReportType.Certificate
                            : ReportType.All;

            // Any index beyond 2, including -1 for no selection, is treated as JSON.
            var format = cmbFormat.SelectedIndex switch
            {
                0 => ReportFormat.Html,
                1 => ReportFormat.Csv,
                2 => ReportFormat.Xml,
                _ => ReportFormat.Json,
            };

            // Maps the format back to its index for the next visit. After the switch above this
            // always equals 0 to 3, even if SelectedIndex was -1.
            _reportFormatIndex = format switch { ReportFormat.Html => 0, ReportFormat.Csv => 1, ReportFormat.Xml => 2, _ => 3 };
            _zipReport = chkZip.Checked;
            // Extension used for the save picker filter and default extension when the output is
            // not zipped.
            var ext = format switch { ReportFormat.Html => ".html", ReportFormat.Csv => ".csv", ReportFormat.Xml => ".xml", _ => ".json" };
            var zip = _zipReport;
            // Same trimming as the certificate path, so a quoted pasted path is accepted. An empty
            // value is passed on to the report service as is.
            var caPath = cmbCaPath.Text.Trim().Trim('\"', '\'');
            var reportName = cmbFilename.Text.Trim();

            // A cleared name falls back to the same machine-and-date pattern used to prefill the
            // combo.
            var outputPath = !string.IsNullOrEmpty(reportName)
                ? reportName
                : $"{Environment.MachineName.ToLowerInvariant()}_report_{DateTime.Now:MMddyyyy}";

            // For JSON the extension ".json" gives the filter "JSON|*.json".
            // GetFileNameWithoutExtension strips any extension the user typed, so the filter's
            // extension is used instead.
            var picker = new SaveFileDialog
            {
                FileName = Path.GetFileNameWithoutExtension(outputPath),
                Filter = $"{ext.TrimStart('.').ToUpper()}|*{ext}",
                DefaultExt = ext,
            };
            // Zipping replaces both the filter and the suggested name. For example, srv_report
            // becomes srv_report.zip.
            if (zip)
            {
                picker.Filter = "Zip Archive|*.zip";
                picker.FileName = Path.GetFileNameWithoutExtension(outputPath) + ".zip";
            }

            if (picker.ShowDialog(this) != DialogResult.OK)
                return;

            var path = picker.FileName;
            // Values saved to the recent lists after success. A blank CA path is recorded as this
            // machine's name, and the report name is taken from the file actually picked.
            var lastCaPickerVal = string.IsNullOrWhiteSpace(caPath) ? Environment.MachineName : caPath;
            var lastReportNamePickerVal = Path.GetFileNameWithoutExtension(path);
            ApplyUiState(() =>
            {
                _btnDownloadReport.Enabled = false;
                _statusLabel.Text = "Generating report…";
            });

            try
            {
                string result;
                // The picker's path goes through FileSystemValidator.ValidatePath first. A throw
                // skips generation but still re-enables the button in the finally block.
                var validOutputPath = FileSystemValidator.ValidatePath(path);
                // _lastResults is captured by the lambda and read when the background task runs,
                // not when the dialog closed.
                result = await Task.Run(() => ReportService.GenerateReport(reportType, format, validOutputPath, zip, caPath, _lastResults));

                // Success is judged by text: any result containing "Error" is reported as a
                // failure, and the recent lists are left unchanged.
                if (result.Contains("Error"))
                    ApplyUiState(() => _statusLabel.Text = "Error while downloading report file - check event viewer or log file.");
                else
                {
                    // Lower-cases every appearance of the machine name, matching the lower-case
                    // names used for report files.
                    var displayResult = result.Replace(Environment.MachineName, Environment.MachineName.ToLowerInvariant());
                    // In compact mode the text is only stored in _lastReportResult. Otherwise it
                    // goes to both the status bar and the last-certificate label.
                    if (_userSettings.CompactWindow)
                        _lastReportResult = displayResult;
                    else
                    {
                        ApplyUiState(() =>
                        {
                            _statusLabel.Text = displayResult;
                            _lblLastCert.Text = displayResult;
                        });
                    }
                    // The recent lists are updated and saved only after a successful generation.
                    AddRecentCaPath(lastCaPickerVal);
                    AddRecentReportName(lastReportNamePickerVal);
                    SaveRecentItems();
                }
            }
            finally
            {
                // Re-enables Download whether generation succeeded, reported an error or threw.
                ApplyUiState(() => _btnDownloadReport.Enabled = true);
            }
        }

        /// <summary>
        /// Builds the settings dialog, which holds mail, auto-renew, backup, plugin, update and
        /// OU-scan options. The update, check, repair, OU-browse and documentation buttons act
        /// immediately while the dialog is open. The rest is written to _userSettings only when the
        /// dialog closes with OK, then saved and applied.
        /// </summary>
        private void BtnSettings_Click(object? sender, EventArgs e)
        {
            // The using declaration disposes the dialog and its controls when this method returns,
            // after the OK values have been copied out.
            using var frm = new Form
            {
                Text = Lang.T("Settings"),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                Width = 500,
                Height = 732,
                BackColor = Color.FromArgb(240, 244, 252),
                Font = new Font("Segoe UI", 9F),
            };

            var grp = new GroupBox { Text = Lang.T("Settings"), Location = new Point(10, 10), Size = new Size(460, 665), ForeColor = Color.FromArgb(50, 50, 80) };

            var chkSaveConfig = new CheckBox { Text = Lang.T("Save config on exit"), Location = new Point(15, 22), Size = new Size(430, 20), Font = new Font("Segoe UI", 8.5F), Checked = _userSettings.SaveOnExit };

            var lblEmailFrom = new Label { Text = Lang.T("From address:"), Location = new Point(15, 50), Size = new Size(160, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            var cmbEmailFrom = new ComboBox { Location = new Point(15, 66), Size = new Size(430, 22), Font = new Font("Segoe UI", 8.5F) };
            // From and To share the same recent notification list as their suggestions. Each can
            // still take free text.
            cmbEmailFrom.Items.AddRange(_userSettings.RecentNotificationList.Cast<string>().ToArray());
            // From and To are both filled from the same recent list and start from the saved
            // SmtpFrom and PkiTeamEmail values.
            cmbEmailFrom.Text = _userSettings.SmtpFrom;

            var lblEmailTo = new Label { Text = Lang.T("To address(es):"), Location = new Point(15, 96), Size = new Size(160, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            var cmbEmailTo = new ComboBox { Location = new Point(15, 112), Size = new Size(430, 22), Font = new Font("Segoe UI", 8.5F) };
            cmbEmailTo.Items.AddRange(_userSettings.RecentNotificationList.Cast<string>().ToArray());
            cmbEmailTo.Text = _userSettings.PkiTeamEmail;

            var lblEmailGateway = new Label { Text = Lang.T("Mail gateway:"), Location = new Point(15, 142), Size = new Size(180, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            var txtEmailGateway = new TextBox { Location = new Point(15, 158), Size = new Size(250, 22), Font = new Font("Segoe UI", 8.5F), Text = _userSettings.SmtpServer };
            var lblEmailPort = new Label { Text = Lang.T("Port:"), Location = new Point(305, 142), Size = new Size(50, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            // Port is limited to the TCP range 1–65535 and is converted back to int on save.
            var nudEmailPort = new NumericUpDown { Location = new Point(305, 158), Size = new Size(55, 22), Font = new Font("Segoe UI", 8.5F), Minimum = 1, Maximum = 65535, Value = _userSettings.SmtpPort };
            var lblSsl = new Label { Text = Lang.T("SSL:"), Location = new Point(370, 142), Size = new Size(50, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            var chkSsl = new CheckBox { Location = new Point(373, 160), Size = new Size(20, 20), Font = new Font("Segoe UI", 8.5F), Checked = _userSettings.SmtpUseTls, CheckAlign = ContentAlignment.MiddleCenter };

            var lblAutoRenew = new Label { Text = Lang.T("Auto-renew alerts:"), Location = new Point(15, 182), Size = new Size(150, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            var cmbAutoRenewAlerts = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(15, 198), Size = new Size(430, 22), Font = new Font("Segoe UI", 8.5F) };
            cmbAutoRenewAlerts.Items.AddRange([Lang.T("Disabled"), Lang.T("HTML email only"), Lang.T("HTML email + event log")]);
            // Clamp guards against saved indexes outside the list. A stored 5 selects index 2 and
            // a stored -1 selects index 0. The same pattern is used for the wait and backup
            // combos.
            cmbAutoRenewAlerts.SelectedIndex = Math.Clamp(_userSettings.AutoRenewAlerts, 0, cmbAutoRenewAlerts.Items.Count - 1);

            var lblAutoRenewWait = new Label { Text = Lang.T("Confirm Wait:"), Location = new Point(15, 228), Size = new Size(150, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            var cmbAutoRenewWait = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(15, 244), Size = new Size(430, 22), Font = new Font("Segoe UI", 8.5F) };
            cmbAutoRenewWait.Items.AddRange(["Disabled", "5m", "10m", "15m", "20m", "40m", "60m"]);
            // The index, not the minutes, is saved. AutoRenewSettings.WaitMinutes turns it into
            // minutes where it is used.
            cmbAutoRenewWait.SelectedIndex = Math.Clamp(_userSettings.AutoRenewWaitSetting, 0, cmbAutoRenewWait.Items.Count - 1);

            var lblBackup = new Label { Text = Lang.T("Auto-back up DB on exit:"), Location = new Point(15, 274), Size = new Size(150, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            var cmbBackupMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(15, 290), Size = new Size(430, 22), Font = new Font("Segoe UI", 8.5F) };
            cmbBackupMode.Items.AddRange([Lang.T("Disabled"), Lang.T("Backup now and on exit"), Lang.T("Backup on exit"), Lang.T("Backup now")]);
            cmbBackupMode.SelectedIndex = Math.Clamp(_userSettings.BackupMode, 0, cmbBackupMode.Items.Count - 1);

            var cmbBackupLocations = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                Location = new Point(15, 320),
                Size = new Size(355, 22),
                Font = new Font("Segoe UI", 8.5F),
            };
            // The most recent backup location is preselected when one exists. Otherwise
            // BackupLocationHelper.Get supplies the text for the saved BackupLocIndex.
            foreach (var loc in _userSettings.RecentBackupLocs)
                cmbBackupLocations.Items.Add(loc);
            if (cmbBackupLocations.Items.Count > 0)
                cmbBackupLocations.SelectedIndex = 0;
            else
                cmbBackupLocations.Text = BackupLocationHelper.Get(_userSettings.BackupLocIndex);

            var btnBrowseBackupLocation = new Button
            {
                Text = Lang.T("Browse"),
                Location = new Point(380, 320),
                Size = new Size(65, 22),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(130, 130, 130),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 7.5F),
            };
            btnBrowseBackupLocation.FlatAppearance.BorderSize = 0;

            var cmbBackupDayDateFormat = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(305, 348),
                Size = new Size(140, 22),
                Font = new Font("Segoe UI", 8.5F),
            };

            grp.Controls.AddRange([chkSaveConfig,
                lblEmailFrom, cmbEmailFrom, lblEmailTo, cmbEmailTo, lblEmailGateway, txtEmailGateway,
                lblEmailPort, nudEmailPort, lblSsl, chkSsl,
                lblAutoRenew, cmbAutoRenewAlerts,
                lblAutoRenewWait, cmbAutoRenewWait,
                lblBackup, cmbBackupMode,
                cmbBackupLocations, btnBrowseBackupLocation,
                cmbBackupDayDateFormat]);

            var lblDate = new Label { Text = Lang.T("Backup folder format:"), Location = new Point(15, 352), Size = new Size(150, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            grp.Controls.Add(lblDate);
            cmbBackupDayDateFormat.Items.AddRange([Lang.T("Day of Month  (MM-yyyy)"), Lang.T("Date of Month    (MMddyyyy)")]);
            // Index 0 is the MM-yyyy folder style and index 1 is MMddyyyy. Unlike the other
            // combos, the saved value is assigned without clamping.
            cmbBackupDayDateFormat.SelectedIndex = _userSettings.BackupDayDateFormat;

            var lblBackupRetentionDays = new Label { Text = Lang.T("Retention Period (days):"), Location = new Point(15, 380), Size = new Size(150, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            // Retention of 0 to 3650 days, which is up to about ten years.
            var nudRetention = new NumericUpDown
            {
                Location = new Point(305, 378),
                Size = new Size(140, 22),
                Font = new Font("Segoe UI", 8.5F),
                Minimum = 0,
                Maximum = 3650,
                Value = _userSettings.BackupRetentionDays,
            };
            grp.Controls.Add(lblBackupRetentionDays);
            grp.Controls.Add(nudRetention);

            var sepPluginsVisual = new Label { Text = "Plugins", Location = new Point(15, 410), Size = new Size(430, 20), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = SystemColors.ControlDarkText, BackColor = Color.Transparent };
            // Line colour for the section header, chosen to match the theme.
            Color sepPluginsColor = _userSettings.DarkMode ? Color.FromArgb(60, 80, 120) : Color.FromArgb(180, 180, 200);
            // Draws a horizontal rule at half the label's height. It starts 6 pixels after the
            // measured header text and runs to the label's right edge, so the text and rule form
            // one separator.
            sepPluginsVisual.Paint += (s, e) =>
            {
                var lbl = (Label)s!;
                int y = lbl.Height / 2;
                var textSize = e.Graphics.MeasureString(lbl.Text, lbl.Font!);
                e.Graphics.DrawLine(new Pen(sepPluginsColor), (int)textSize.Width + 6, y, lbl.Width, y);
            };
            grp.Controls.Add(sepPluginsVisual);

            // Read-only display of the Plugins folder next to the executable. It is not saved.
            var txtPluginsDir = new TextBox { Text = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins"), Location = new Point(15, 434), Size = new Size(345, 22), Font = new Font("Segoe UI", 8.5F), ReadOnly = true };

            var chkProPacket = new CheckBox { Text = Lang.T("Pro Packet (ProStore)"), Location = new Point(15, 460), Size = new Size(430, 20), Font = new Font("Segoe UI", 8.5F), Checked = _userSettings.PluginProPacket };

            var chkProVerson = new CheckBox { Text = Lang.T("Pro Version (EasyVersion)"), Location = new Point(15, 482), Size = new Size(430, 20), Font = new Font("Segoe UI", 8.5F), Checked = _userSettings.PluginProVersion };

            var chkAdRepair = new CheckBox { Text = Lang.T("AD Repair (RSAT-ADDS)"), Location = new Point(15, 504), Size = new Size(430, 20), Font = new Font("Segoe UI", 8.5F), Checked = _userSettings.PluginAdRepair };

            grp.Controls.AddRange([sepPluginsVisual, txtPluginsDir, chkProPacket, chkProVerson, chkAdRepair]);

            var sepReleaseVisual = new Label { Text = Lang.T("FOR INTERNAL RELEASE ONLY"), Location = new Point(15, 530), Size = new Size(430, 20), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = SystemColors.ControlDarkText, BackColor = Color.Transparent };
            Color sepReleaseColor = _userSettings.DarkMode ? Color.FromArgb(60, 80, 120) : Color.FromArgb(180, 180, 200);
            sepReleaseVisual.Paint += (s, e) =>
            {
                var lbl = (Label)s!;
                int y = lbl.Height / 2;
                var textSize = e.Graphics.MeasureString(lbl.Text, lbl.Font!);
                e.Graphics.DrawLine(new Pen(sepReleaseColor), (int)textSize.Width + 6, y, lbl.Width, y);
            };
            grp.Controls.Add(sepReleaseVisual);

            var lblUpdateUrl = new Label { Text = Lang.T("Application Update Source:"), Location = new Point(15, 556), Size = new Size(430, 16), Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(50, 50, 80) };
            var btnCheckUpdate = new Button { Text = "  🔎  " + Lang.T("Check"), Width = 110, Height = 24, Location = new Point(15, 614), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(60, 120, 180), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F) };
            btnCheckUpdate.FlatAppearance.BorderSize = 0;

            var btnUpdateNow = new Button { Text = "  ↻  " + Lang.T("Update Now"), Width = 140, Height = 24, Location = new Point(130, 614), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(34, 120, 60), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F) };
            btnUpdateNow.FlatAppearance.BorderSize = 0;

            var btnRepair = new Button { Text = "  🔧  " + Lang.T("Repair"), Width = 120, Height = 24, Location = new Point(280, 614), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(120, 60, 60), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F) };
            btnRepair.FlatAppearance.BorderSize = 0;

            // A null saved URL shows as empty. The trimmed text is used by every update, check and
            // repair call and is saved on OK.
            var txtUpdateUrl = new TextBox { Text = _userSettings.AppUpdateUrl ?? string.Empty, Location = new Point(15, 574), Size = new Size(430, 20), Font = new Font("Segoe UI", 8.5F) };

            var lblScanOu = new Label
            {
                Text = "Restrict PKI Server Scan to OU (optional — subtree):",
                Location = new Point(15, 652),
                Size = new Size(430, 16),
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.FromArgb(50, 50, 80),
            };
            // Toggling the box enables or disables the OU text field through the CheckedChanged
            // handler below.
            var chkScanOu = new CheckBox
            {
                Text = "Enable OU restriction",
                Location = new Point(15, 670),
                Size = new Size(200, 20),
                Font = new Font("Segoe UI", 8.5F),
                Checked = _userSettings.ScanOuEnabled,
            };
            var txtScanOu = new TextBox
            {
                Text = _userSettings.ScanOuBase ?? string.Empty,
                Location = new Point(15, 695),
                Size = new Size(335, 20),
                Font = new Font("Segoe UI", 8.5F),
                Enabled = _userSettings.ScanOuEnabled,
            };
            var btnScanOuBrowse = new Button
            {
                Text = "Browse…",
                Location = new Point(355, 695),
                Size = new Size(90, 20),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(130, 130, 130),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 7.5F),
            };
            btnScanOuBrowse.FlatAppearance.BorderSize = 0;

            // Opens a lazily loaded Active Directory OU tree. The domain node and top-level OUs
            // load when the dialog is shown, and deeper levels load when a node is expanded. The
            // picked DN is copied into the scan OU field, and the restriction is switched on.
            btnScanOuBrowse.Click += (_, _) =>
            {
                var ouForm = new Form
                {
                    Text = "Select Scan OU",
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ShowInTaskbar = false,
                    Width = 520,
                    Height = 470,
                    BackColor = Color.FromArgb(240, 244, 252),
                    Font = new Font("Segoe UI", 9F),
                };

                var lblOuInstr = new Label
                {
                    Text = "Select an OU to restrict the PKI server scan to. The scan includes the selected OU and all its nested OUs (subtree).",
                    Location = new Point(12, 10),
                    Size = new Size(480, 32),
                    ForeColor = Color.FromArgb(60, 60, 100),
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                };
                // HideSelection is false, so the chosen OU stays highlighted while focus is on the
                // buttons.
                var tvOu = new TreeView
                {
                    Location = new Point(12, 48),
                    Size = new Size(480, 310),
                    HideSelection = false,
                    Font = new Font("Segoe UI", 9F),
                    BorderStyle = BorderStyle.FixedSingle,
                };
                var lblOuStatus = new Label
                {
                    Location = new Point(12, 368),
                    Size = new Size(480, 18),
                    ForeColor = Color.Gray,
                    Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                    Text = "Loading…",
                };
                // Disabled until a node carrying a DN in its Tag is selected.
                var btnOuOk = new Button
                {
                    Text = "  Use OU",
                    Width = 110,
                    Height = 28,
                    Location = new Point(280, 395),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(30, 80, 160),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9F),
                    Enabled = false,
                    DialogResult = DialogResult.OK,
                };
                btnOuOk.FlatAppearance.BorderSize = 0;

                var btnOuCancel = new Button
                {
                    Text = "Cancel",
                    Width = 90,
                    Height = 28,
                    Location = new Point(398, 395),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(180, 60, 60),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9F),
                    DialogResult = DialogResult.Cancel,
                };
                btnOuCancel.FlatAppearance.BorderSize = 0;

                ouForm.AcceptButton = btnOuOk;
                ouForm.CancelButton = btnOuCancel;
                ouForm.Controls.AddRange([lblOuInstr, tvOu, lblOuStatus, btnOuOk, btnOuCancel]);

                //? Expand-on-demand
                tvOu.BeforeExpand += (_, e) =>
                {
                    // Only a node whose single child is the __loading__ placeholder is queried.
                    // Once filled, a node keeps its children, so each OU is fetched at most once
                    // per dialog.
                    var node = e.Node!;
                    if (node.Nodes.Count == 1 && node.Nodes[0].Text == "__loading__")
                    {
                        node.Nodes.Clear();
                        // A node with no string Tag is queried with an empty DN.
                        var dn = node.Tag as string ?? "";
                        try
                        {
                            foreach (var child in LdapService.GetOuChildren(dn))
                            {
                                node.Nodes.Add(CreateEmptyOuNode(child));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures appear as a child node with no Tag. Selecting it leaves Use
                            // OU disabled.
                            node.Nodes.Add(new TreeNode($"Error: {ex.Message}"));
                        }
                    }
                };

                //? Selection
                tvOu.AfterSelect += (_, e) =>
                {
                    // Enables Use OU only for nodes with a non-empty DN Tag. The status line shows
                    // that DN, or nothing for untagged nodes.
                    btnOuOk.Enabled = e.Node?.Tag is string dn && !string.IsNullOrEmpty(dn);
                    lblOuStatus.Text = e.Node?.Tag as string ?? "";
                };

                //? Load on form show (async)
                ouForm.Load += async (_, _) =>
                {
                    try
                    {
                        // Both LDAP calls run off the UI thread. The awaits resume on the UI
                        // thread, so the tree is built directly.
                        var (domainName, rootDn) = await Task.Run(LdapService.GetDomainRoot);
                        var topOus = await Task.Run(() => LdapService.GetOuChildren(rootDn));

                        var domainNode = new TreeNode(domainName)
                        {
                            Tag = rootDn,
                            ForeColor = Color.FromArgb(30, 60, 120),
                        };
                        // The domain root carries rootDn as its Tag, so the whole domain can be
                        // picked as the scan base.
                        domainNode.NodeFont = new Font(tvOu.Font, FontStyle.Bold);

                        foreach (var ou in topOus)
                            domainNode.Nodes.Add(CreateEmptyOuNode(ou));
                        tvOu.Nodes.Add(domainNode);
                        // Expanded at once so the top-level OUs are visible without a click.
                        domainNode.Expand();

                        lblOuStatus.Text = $"{topOus.Count} top-level OU(s) in {domainName}.";
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the domain lookup or the first-level query leaves the
                        // tree empty and shows the message.
                        lblOuStatus.Text = $"Failed to load AD: {ex.Message}";
                    }
                };

                if (_userSettings.DarkMode)
                    ApplyDarkModeWalk(ouForm);

                // Cancel leaves the existing OU text and checkbox unchanged.
                if (ouForm.ShowDialog(this) != DialogResult.OK)
                    return;

                // Uses the tree's current selection. An empty result leaves the fields as they
                // were.
                var selectedDn = tvOu.SelectedNode?.Tag as string ?? "";
                if (string.IsNullOrEmpty(selectedDn)) return;
                txtScanOu.Text = selectedDn;
                chkScanOu.Checked = true;
                txtScanOu.Enabled = true;
            };

            // The OU text field can be edited only while the restriction is enabled.
            chkScanOu.CheckedChanged += (_, _) => txtScanOu.Enabled = chkScanOu.Checked;

            var lblAppVersion = new Label
            {
                Text = "Checking for updates…",
                Location = new Point(15, 599),
                Size = new Size(430, 14),
                Font = new Font("Segoe UI", 8F),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleLeft,
            };

            var btnReadme = new Button
            {
                Text = Lang.T("View Documentation"),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(100, 140, 200),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8F),
                Width = 115,
                Height = 24,
                Location = new Point(400, 574),
            };
            btnReadme.FlatAppearance.BorderSize = 0;

            //? Display current version
            var curVer = Assembly.GetExecutingAssembly().GetName().Version;
            // Shows the running assembly version as major.minor.build, for example v3.2.14. It is
            // blank if no version is available.
            lblAppVersion.Text = curVer != null ? $"v{curVer.Major}.{curVer.Minor}.{curVer.Build}" : "";
            lblAppVersion.ForeColor = Color.FromArgb(100, 110, 140);
            lblAppVersion.Font = new Font("Consolas", 8.5F);

            grp.Controls.AddRange([lblUpdateUrl, btnUpdateNow, btnCheckUpdate, btnRepair, txtUpdateUrl,
                lblScanOu, chkScanOu, txtScanOu, btnScanOuBrowse, lblAppVersion, btnReadme]);

            //? Update Now button
            btnUpdateNow.Click += async (_, _) =>
            {
                // Runs an update check and then branches on the result. Up to date offers a forced
                // refresh. Network and failure results show a dialog. Any other status is treated
                // as an update being available and asks before installing. Every install attempt
                // is written to AppLogger and AuditService.
                var curVer = Assembly.GetExecutingAssembly().GetName().Version;
                var curVerStr = curVer != null ? $"v{curVer.Major}.{curVer.Minor}.{curVer.Build}" : "unknown";
                AppLogger.Info($"Update Now clicked — current version: {curVerStr}");
                btnUpdateNow.Enabled = false;
                btnUpdateNow.Text = "  …  Checking…";
                // The status bar gets its slogan again for the duration of the call, and
                // RestoreStatusSlogan in each finally block undoes this.
                ResetStatusToSlogan();
                UpdateResult result;
                try
                {
                    // First pass is a check with no progress reporter. The button stays disabled
                    // until it returns.
                    result = await UpdateService.CheckAndApplyAsync(txtUpdateUrl.Text.Trim(), null, true);
                }
                finally
                {
                    // Restores the button even when the update call throws. The exception still
                    // leaves the handler, and the switch below is skipped.
                    btnUpdateNow.Enabled = true;
                    btnUpdateNow.Text = "  ↻  Update Now";
                    RestoreStatusSlogan();
                }
                switch (result.Status)
                {
                    case UpdateStatus.UpToDate:
                        //? Show a confirmation dialog — files may be corrupt even if version matches
                        var runningExe2 = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                        // Prefers the file version of the running executable. If the module path
                        // is missing or its version text does not parse, it falls back to the
                        // assembly version.
                        var runningVer2 = runningExe2 != null && Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(runningExe2).FileVersion, out var rv2)
                            ? rv2
                            : Assembly.GetExecutingAssembly().GetName().Version;
                        // True only when the source reports a parsable version lower than the
                        // running one. For example, running 2.4.0 against a source at 2.3.5 is
                        // true.
                        var sourceIsOlder = !string.IsNullOrEmpty(result.NewVersion)
                            && Version.TryParse(result.NewVersion, out var _v)
                            && runningVer2 != null && _v < runningVer2;
                        // An older source gets a warning about installing older files. Otherwise
                        // the text explains that everything will be downloaded again.
                        var forceMsg = sourceIsOlder
                            ? $"\r\n\r\n⚠ WARNING: The update source has v{result.NewVersion}, which is OLDER than your running version.\r\nForce-refreshing will re-install the older server files over your current installation."
                            : "\r\n\r\nThis will re-download all components from the update source regardless of version.";

                        var forceConfirm = MessageBox.Show(
                            $"{result.Message}\r\n\r\nWould you like to force-refresh all application components?{forceMsg}",
                            "Up to Date",
                            MessageBoxButtons.YesNo,
                            sourceIsOlder ? MessageBoxIcon.Warning : MessageBoxIcon.Information,
                            MessageBoxDefaultButton.Button2);

                        // The default button is No, so pressing Enter does not start a forced
                        // refresh.
                        if (forceConfirm != DialogResult.Yes) break;

                        btnUpdateNow.Enabled = false;
                        btnUpdateNow.Text = "  …  Refreshing…";
                        ResetStatusToSlogan();
                        var forceProgress = new Progress<string>(msg => _statusLabel.Text = msg);
                        try
                        {
                            // Second call with forceRefresh and a progress reporter, whose
                            // messages stream into the status bar.
                            result = await UpdateService.CheckAndApplyAsync(txtUpdateUrl.Text.Trim(), forceProgress, forceRefresh: true);
                        }
                        finally
                        {
                            btnUpdateNow.Enabled = true;
                            btnUpdateNow.Text = "  ↻  Update Now";
                            RestoreStatusSlogan();
                        }

                        //* Audit log + app log the outcome
                        AppLogger.Info($"Update ForceRefresh: {curVerStr} → v{result.NewVersion} Status={result.Status}");
                        {
                            // Logged as a failure only for NetworkUnavailable or Failed. Other
                            // statuses are recorded as non-failures.
                            var forceUrl = txtUpdateUrl.Text.Trim();
                            var forceOutcome = $"ForceRefresh; Status={result.Status}; NewVersion={result.NewVersion}; {result.Message}";
                            var forceFailure = result.Status is UpdateStatus.NetworkUnavailable or UpdateStatus.Failed;
                            AuditService.Log("AppUpdate", forceUrl, forceOutcome, forceFailure);
                        }

                        switch (result.Status)
                        {
                            case UpdateStatus.Updated:
                                AppDialog.Show(this, result.Message, "Refresh Complete", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                                break;
                            // For RestartRequired, the message stays visible for 1.5 seconds. Then
                            // Application.Exit runs, and return skips the rest of the handler.
                            case UpdateStatus.RestartRequired:
                                _statusLabel.Text = $"{result.Message} Restarting…";
                                await Task.Delay(1500);
                                Application.Exit();
                                return;
                            case UpdateStatus.UpToDate:
                                AppDialog.Show(this, result.Message, "Nothing to Refresh", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                                break;
                            case UpdateStatus.NetworkUnavailable:
                                AppDialog.Show(this, $"Cannot reach the update server:\r\n\r\n{result.Message}", "Update Server Unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                                break;
                            case UpdateStatus.Failed:
                                AppDialog.Show(this, $"Refresh failed:\r\n\r\n{result.Message}", "Refresh Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                                break;
                            default:
                                AppDialog.Show(this, result.Message, "Refresh", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                                break;
                        }
                        break;
                    case UpdateStatus.NetworkUnavailable:
                        AppDialog.Show(this,
                            $"Cannot reach the update server:\r\n\r\n{result.Message}",
                            "Update Server Unavailable",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1,
                            _userSettings.DarkMode);
                        break;
                    case UpdateStatus.Failed:
                        AppDialog.Show(this,
                            $"Update check failed:\r\n\r\n{result.Message}",
                            "Update Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error,
                            MessageBoxDefaultButton.Button1,
                            _userSettings.DarkMode);
                        break;
                    // Reached by every status not handled above, which includes UpdateAvailable.
                    default: //? UpdateAvailable
                        // Whether elevation is needed is shown in the confirmation dialog before
                        // anything is installed.
                        var requiresElev = UpdateService.RequiresElevation();
                        var confirm = ShowUpdateAvailableDialog(this, result.NewVersion, requiresElev, _userSettings.DarkMode);

                        // Anything but Yes ends with "Update cancelled." and installs nothing.
                        if (confirm != DialogResult.Yes)
                        {
                            _statusLabel.Text = "Update cancelled.";
                            break;
                        }

                        btnUpdateNow.Enabled = false;
                        btnUpdateNow.Text = "  …  Updating…";
                        ResetStatusToSlogan();
                        var updateProgress = new Progress<string>(msg => _statusLabel.Text = msg);
                        try
                        {
                            // Install call with progress and without forceRefresh. It takes its
                            // own result, which may differ from the check's.
                            result = await UpdateService.CheckAndApplyAsync(txtUpdateUrl.Text.Trim(), updateProgress);
                        }
                        finally
                        {
                            btnUpdateNow.Enabled = true;
                            btnUpdateNow.Text = "  ↻  Update Now";
                            RestoreStatusSlogan();
                        }

                        {
                            AppLogger.Info($"Update: {curVerStr} → v{result.NewVersion} Status={result.Status}");
                            var upUrl = txtUpdateUrl.Text.Trim();
                            var upOutcome = $"Status={result.Status}; NewVersion={result.NewVersion}; {result.Message}";
                            var upFailure = result.Status is UpdateStatus.NetworkUnavailable or UpdateStatus.Failed;
                            AuditService.Log("AppUpdate", upUrl, upOutcome, upFailure);
                        }

                        // Statuses not listed here, such as UpToDate, end the install path without
                        // a dialog.
                        switch (result.Status)
                        {
                            case UpdateStatus.Updated:
                                AppDialog.Show(this, result.Message, "Updated", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                                break;
                            case UpdateStatus.RestartRequired:
                                _statusLabel.Text = $"{result.Message} Restarting…";
                                await Task.Delay(1500);
                                Application.Exit();
                                return;
                            case UpdateStatus.NetworkUnavailable:
                                AppDialog.Show(this,
                                    $"Cannot reach the update server:\r\n\r\n{result.Message}",
                                    "Update Server Unavailable",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning,
                                    MessageBoxDefaultButton.Button1,
                                    _userSettings.DarkMode);
                                break;
                            case UpdateStatus.Failed:
                                AppDialog.Show(this,
                                    $"Update failed:\r\n\r\n{result.Message}",
                                    "Update Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error,
                                    MessageBoxDefaultButton.Button1,
                                    _userSettings.DarkMode);
                                break;
                        }
                        break;
                }
            };

            //? Hook check
            btnCheckUpdate.Click += async (_, _) =>
            {
                // Check only: the button shows an ellipsis while waiting. The result then sets the
                // version label's text and colour in one tuple assignment. Up to date is green, an
                // available update is amber, and unreachable or failed is red. Any other status
                // shows its message in grey.
                btnCheckUpdate.Enabled = false;
                btnCheckUpdate.Text = "  …";
                UpdateResult result;
                try
                {
                    // Same call form as the first pass of Update Now, with no progress reporter.
                    // The finally block restores the button even if the call throws.
                    result = await UpdateService.CheckAndApplyAsync(
                        txtUpdateUrl.Text.Trim(), null, true);
                }
                finally
                {
                    btnCheckUpdate.Enabled = true;
                    btnCheckUpdate.Text = "  🔎  Check";
                }
                (lblAppVersion.Text, lblAppVersion.ForeColor) = result.Status switch
                {
                    UpdateStatus.UpToDate => ($"✓  Up to date (v{result.NewVersion})", Color.FromArgb(0, 128, 0)),
                    UpdateStatus.UpdateAvailable => ($"↑  v{result.NewVersion} available — click Update Now to install.", Color.FromArgb(180, 80, 0)),
                    UpdateStatus.NetworkUnavailable => ("⚠  Cannot reach update server.", Color.FromArgb(180, 0, 0)),
                    UpdateStatus.Failed => ($"⚠  {result.Message}", Color.FromArgb(180, 0, 0)),
                    _ => (result.Message, Color.Gray),
                };
            };

            //? Force Repair button
            btnRepair.Click += async (_, _) =>
            {
                // Asks before overwriting the installation. Anything but Yes returns without
                // changing any button state.
                if (MessageBox.Show(
                        Lang.T("This will re-download and reinstall the current version from the update source, overwriting all application files.\n\nContinue?"),
                        Lang.T("Repair Installation"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                btnRepair.Enabled = false;
                btnRepair.Text = "  …  Repairing…";
                ResetStatusToSlogan();
                var progress = new Progress<string>(msg => _statusLabel.Text = msg);
                UpdateResult result;
                try
                {
                    // A forced refresh from the update source, with progress messages sent to the
                    // status bar.
                    result = await UpdateService.CheckAndApplyAsync(txtUpdateUrl.Text.Trim(), progress, forceRefresh: true);
                }
                finally
                {
                    btnRepair.Enabled = true;
                    btnRepair.Text = "  🔧  Repair";
                    RestoreStatusSlogan();
                }
                {
                    // The version is read again here for the log line. Repair is audited as
                    // AppRepair, separate from AppUpdate.
                    var cv = Assembly.GetExecutingAssembly().GetName().Version;
                    var current = cv != null ? $"v{cv.Major}.{cv.Minor}.{cv.Build}" : "unknown";
                    AppLogger.Info($"Repair: {current} → v{result.NewVersion} Status={result.Status}");
                    var repUrl = txtUpdateUrl.Text.Trim();
                    var repOutcome = $"Status={result.Status}; NewVersion={result.NewVersion}; {result.Message}";
                    var repFailure = result.Status is UpdateStatus.NetworkUnavailable or UpdateStatus.Failed;
                    AuditService.Log("AppRepair", repUrl, repOutcome, repFailure);
                }
                // Same outcome handling as the update paths, but uses plain MessageBox and
                // translated titles. RestartRequired exits after a 1.5 second delay.
                switch (result.Status)
                {
                    case UpdateStatus.Updated:
                        MessageBox.Show(result.Message, Lang.T("Repair Complete"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    case UpdateStatus.RestartRequired:
                        _statusLabel.Text = $"{result.Message} Restarting…";
                        await Task.Delay(1500);
                        Application.Exit();
                        return;
                    case UpdateStatus.NetworkUnavailable:
                        MessageBox.Show($"Cannot reach the update source:\r\n\r\n{result.Message}", Lang.T("Repair Failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;
                    case UpdateStatus.Failed:
                        MessageBox.Show($"Repair failed:\r\n\r\n{result.Message}", Lang.T("Repair Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    default:
                        MessageBox.Show(result.Message, Lang.T("Repair"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                }
            };

            //? btnReadme — relaunch asynchronously when clicked
            var capturedReadmeSnap = _userSettings with { ReadmeCheckNow = true };
            // The settings snapshot with ReadmeCheckNow set, _scanCts and this form are captured
            // once when the dialog is built. Later clicks reuse these values even if the fields
            // change.
            var capturedReadmeIface = _scanCts;
            var capturedReadmeParent = this;
            btnReadme.Click += async (_, _) =>
            {
                // The first click, for the whole app run, only sets the shared _initialRescanDone
                // flag and starts the background relaunch. This is the same flag that
                // LaunchReadmeViewer checks.
                if (!_initialRescanDone)
                {
                    _initialRescanDone = true;
                    StartReadmeCheckIfNeeded();
                    return;
                }
                // With no open documentation window, one is created from the captured values and
                // shown modally.
                if (_readmeWindow is not { IsDisposed: false })
                {
                    _readmeWindow = new ReadmeWindow(capturedReadmeSnap, capturedReadmeIface, capturedReadmeParent);
                    _readmeWindow.ShowDialog();
                    return;
                }
                // While a window is still open, the relaunch is delegated to RelaunchReadmeAsync.
                await RelaunchReadmeAsync();
            };

            // OK carries DialogResult.OK. Only that result reaches the block that copies control
            // values into _userSettings.
            var btnOk = new Button
            {
                Text = Lang.T("OK"),
                Width = 90,
                Height = 28,
                Location = new Point(275, 686),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 120, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                DialogResult = DialogResult.OK,
            };
            btnOk.FlatAppearance.BorderSize = 0;

            var btnCancel = new Button
            {
                Text = Lang.T("Cancel"),
                Width = 90,
                Height = 28,
                Location = new Point(380, 686),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(180, 60, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                DialogResult = DialogResult.Cancel,
            };
            btnCancel.FlatAppearance.BorderSize = 0;

            frm.AcceptButton = btnOk;
            frm.CancelButton = btnCancel;
            frm.Controls.AddRange([grp, btnOk, btnCancel]);

            if (_userSettings.DarkMode)
                ApplyDarkModeWalk(frm);

            // Cancel discards every field edit. Actions already taken by the update, repair or OU
            // buttons stay in effect.
            if (frm.ShowDialog(this) != DialogResult.OK)
                return;

            // The with-expression builds a new settings record from the current one, so fields
            // without a control here keep their values. Combo indexes are stored as positions.
            // BackupLocIndex is derived from the location text through
            // BackupLocationHelper.GetIndex.
            _userSettings = _userSettings with
            {
                SaveOnExit = chkSaveConfig.Checked,
                SmtpFrom = cmbEmailFrom.Text.Trim(),
                PkiTeamEmail = cmbEmailTo.Text.Trim(),
                SmtpServer = txtEmailGateway.Text,
                SmtpPort = (int)nudEmailPort.Value,
                SmtpUseTls = chkSsl.Checked,
                AutoRenewAlerts = cmbAutoRenewAlerts.SelectedIndex,
                AutoRenewWaitSetting = cmbAutoRenewWait.SelectedIndex,
                BackupMode = cmbBackupMode.SelectedIndex,
                BackupLocIndex = BackupLocationHelper.GetIndex(cmbBackupLocations.Text.Trim()),
                BackupDayDateFormat = cmbBackupDayDateFormat.SelectedIndex,
                BackupRetentionDays = (int)nudRetention.Value,
                AppUpdateUrl = txtUpdateUrl.Text.Trim(),
                ScanOuEnabled = chkScanOu.Checked,
                ScanOuBase = txtScanOu.Text.Trim(),
                PluginProPacket = chkProPacket.Checked,
                PluginProVersion = chkProVerson.Checked,
                PluginAdRepair = chkAdRepair.Checked,
            };

            // Order: recent lists first, then the settings record, then ApplyUserSettings so the
            // main window reflects the new values.
            SaveRecentItems();
            SaveUserSettings();
            ApplyUserSettings();
        }

        //? Warmup helper — reads the process thread count in a background thread,
        //? then populates the shared Threads dropdown.
        private async Task WarmupAdcsThreadsAsync()
        {
            // Fills the shared Threads drop-down from the process's current thread count. Item 0
            // holds the count seen at startup, followed by entries 1 to the upper limit.
            try
            {
                // The process thread list is read on a thread-pool thread, and only the resulting
                // count comes back.
                int detectedMax = await Task.Run(delegate
                {
                    return System.Diagnostics.Process.GetCurrentProcess().Threads.Count;
                });
                int startupThreads = detectedMax;

                // A count of 1 or less raises the upper limit to 20. startupThreads keeps the
                // measured value for the first item.
                if (detectedMax <= 1) detectedMax = 20;
                ApplyUiState(delegate
                {
                    // Rebuilds the list from scratch, so calling this again does not duplicate
                    // entries.
                    _cmbThreads.Items.Clear();
                    _cmbThreads.Items.Add(startupThreads.ToString());
                    for (int i = 1; i <= detectedMax; i++)
                        _cmbThreads.Items.Add(i.ToString());

                    _cmbThreads.SelectedIndex = Math.Min(Math.Max(startupThreads - 1, 0), detectedMax);
                    _statusLabel.Text = "Ready";
                });
            }
            catch
            {
                //? Fallback if thread detection fails
                ApplyUiState(delegate
                {
                    // If anything above throws, the list becomes "1" followed by 1 to 20, with
                    // index 1 selected, and the status still shows Ready.
                    _cmbThreads.Items.Clear();
                    _cmbThreads.Items.Add("1");
                    for (int i = 1; i <= 20; i++)
                        _cmbThreads.Items.Add(i.ToString());
                    _cmbThreads.SelectedIndex = 1;
                    _statusLabel.Text = "Ready";
                });
            }
        }

        /// <summary>
        /// One-shot entry point: it shares the _initialRescanDone guard with the documentation
        /// button, so whichever runs first claims the initial launch.
        /// </summary>
        private void LaunchReadmeViewer()
        {
            if (_initialRescanDone) return;
            _initialRescanDone = true;
            RelaunchReadmeInBackground();
        }

        private void RelaunchReadmeInBackground()
        {
            // Called from a background thread, it re-queues itself on the UI thread with
            // BeginInvoke and returns at once.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(RelaunchReadmeInBackground);
                return;
            }
            // When a documentation window is already open, this call only asks it to close through
            // ScheduleClose and does not open a new one.
            if (_readmeWindow is ReadmeWindow existing && !existing.IsDisposed)
            {
                existing.ScheduleClose();
                return;
            }
            // Does nothing if the main form is gone or has no handle yet, since the window is
            // created with this form as its parent.
            if (IsDisposed || !IsHandleCreated)
                return;
            // Takes a fresh snapshot of the current settings with ReadmeCheckNow set, unlike the
            // values captured by the settings dialog.
            var snap = _userSettings with { ReadmeCheckNow = true };
            var iface = _scanCts;
            _readmeWindow = new ReadmeWindow(snap, iface, this);
            _readmeWindow.ShowDialog();
        }

        /// <summary>
        /// Forwards directly to RelaunchReadmeInBackground. The first documentation-button click
        /// goes through here.
        /// </summary>
        private void StartReadmeCheckIfNeeded()
        {
            RelaunchReadmeInBackground();
        }
    }
}
