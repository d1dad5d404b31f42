/*
 * Handles the Health tab's actions, along with spinner placement for that tab and a few Cert
 * Finder helpers. On the Health tab it publishes CRLs on every configured CA in parallel through
 * certutil, refreshes health data in stages, runs an auto-refresh timer, and restarts a CA's
 * CertSvc service after a pick-and-confirm dialog. RefreshHealth and the auto-refresh handlers
 * share two pieces of state: the _healthLastRefresh timestamp, and btnRefresh2.UseWaitCursor,
 * which RefreshHealth sets while it runs and the timer tick reads as a busy flag. The nested
 * scopes keep references to controls and reposition them when sizes change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class HealthTabScope
        {
            /// <summary>
            /// Runs certutil -config &lt;config&gt; -crl against each CA on the thread pool,
            /// collects one result per CA, then shows a summary sorted by name. Exceptions are
            /// caught inside because the handler is async void.
            /// </summary>
            internal async void BtnPublish_Click(object a, EventArgs b)
            {
                // CAs with an empty CAConfig are skipped because certutil needs a -config target.
                var cas = enz._caList.Where(c => !string.IsNullOrEmpty(c.CAConfig)).ToList();
                if (cas.Count == 0)
                {
                    MessageBox.Show("No CAs are configured. Refresh health data first.",
                        "No CAs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The audit entry is written before any work starts, so the attempt is recorded
                // even if every CA fails.
                AuditService.Log("PublishCRLs", cas.Count + " CA(s)", "Publish CRLs initiated by " + Environment.UserName, true);
                enz._statusLabel.Text = "Publishing CRLs…";

                // A ConcurrentBag is used because the per-CA tasks add results from pool threads
                // at the same time, and it gives no order, hence the sort below.
                var results = new System.Collections.Concurrent.ConcurrentBag<(string caName, bool ok, string msg)>();
                try
                {
                    await Task.WhenAll(cas.Select(ca => Task.Run(() =>
                    {
                        var (code, output) = Helpers.ProcessHelper.RunCertutil(new[] { "-config", ca.CAConfig, "-crl" });
                        // Only exit code zero counts as success.
                        bool ok = code == 0;
                        // On failure the message is the last three non-blank output lines joined
                        // with spaces. For example, five lines with one blank among them yield the
                        // final three non-blank lines.
                        string msg = ok ? "Published successfully."
                                        : string.Join(" ", output.Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(3));
                        results.Add((ca.CAName, ok, msg));
                    })));

                    var sb = new System.Text.StringBuilder();
                    int failures = 0;
                    // Sorting by name gives a stable order no matter which CA finished first.
                    foreach (var r in results.OrderBy(r => r.caName))
                    {
                        sb.AppendLine($"{(r.ok ? "✅" : "❌")} {r.caName}: {r.msg}");
                        if (!r.ok) failures++;
                    }
                    // Any failure switches both the title and the icon to the warning form.
                    string title = failures == 0 ? "CRLs Published" : $"Publish CRLs — {failures} failure(s)";
                    MessageBox.Show(sb.ToString().TrimEnd(), title,
                        MessageBoxButtons.OK,
                        failures == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

                    AuditService.Log("PublishCRLs", "All CAs", Lang.T("Triggered CRL publication on {0} CA(s); {1} failure(s)", cas.Count, failures), true);
                    enz._statusLabel.Text = failures == 0 ? Lang.T("CRLs published.") : Lang.T("Publish CRLs: {0} failure(s) — see results.", failures);
                }
                catch (Exception ex)
                {
                    // An exception thrown inside any per-CA task is rethrown by Task.WhenAll and
                    // lands here, so no summary is shown even for CAs that did finish.
                    MessageBox.Show(Lang.T("CRL publication failed:\n{0}", ex.Message), Lang.T("Error"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    enz._statusLabel.Text = Lang.T("CRL publication failed.");
                }
            }

            /// <summary>
            /// Keeps the URL flyout docked to the right edge of Panel1 at a fixed 840 px width and
            /// full height. With a 1000 px panel X is 160; with a 600 px panel X clamps to 0 and
            /// the flyout runs past the right edge.
            /// </summary>
            internal void Panel1_Resize(object a, EventArgs b)
            {
                if (!enz._pnlUrlFlyout.Visible) return;
                int newW = 840;
                enz._pnlUrlFlyout.SetBounds(
                    Math.Max(0, split.Panel1.ClientSize.Width - newW), 0,
                    newW, split.Panel1.ClientSize.Height);
            }

            internal void HealthAutoRefreshTimer_Tick(object a, EventArgs b)
            {
                // Nothing happens while the tab is hidden; Tab_VisibleChanged also stops the timer
                // then.
                if (!tab.Visible) return;

                int secs = HealthAutoRefreshSeconds;
                string want = secs > 0 ? Lang.T("Autorefresh every {0} seconds", secs) : Lang.T("Autorefresh disabled");
                // The label is assigned only when the text differs, which avoids a redundant
                // update on every tick.
                if (lblHealthAutoRefresh.Text != want)
                    lblHealthAutoRefresh.Text = want;

                if (secs <= 0) return;

                // While a refresh is still running, each tick pushes the timestamp forward, so the
                // next automatic refresh comes a full interval after the last tick that saw the
                // busy flag.
                if (btnRefresh2.UseWaitCursor) { _healthLastRefresh = DateTime.UtcNow; return; }
                // With secs = 60, a refresh 45 s ago returns here, while one 61 s ago falls
                // through and triggers a refresh.
                if ((DateTime.UtcNow - _healthLastRefresh).TotalSeconds < secs) return;

                _healthLastRefresh = DateTime.UtcNow;
                // PerformClick goes through the button's Click handlers, so BtnRefresh2_Click runs
                // as well.
                btnRefresh2.PerformClick();
            }

            /// <summary>
            /// A manual click restarts the interval, so an automatic refresh cannot follow right
            /// after it.
            /// </summary>
            internal void BtnRefresh2_Click(object a, EventArgs b) => _healthLastRefresh = DateTime.UtcNow;

            internal void Tab_VisibleChanged(object a, EventArgs b)
            {
                // The timestamp is reset on show, so the first automatic refresh waits a full
                // interval after the tab appears.
                if (tab.Visible) { _healthLastRefresh = DateTime.UtcNow; healthAutoRefreshTimer.Start(); }
                else healthAutoRefreshTimer.Stop();
            }

            /// <summary>
            /// Loads health data, adds chain CAs found via AIA, rebuilds _healthData, verifies
            /// signatures, copies CRL expiry onto root rows, then repaints the grid and warning and
            /// loads disk data.
            /// </summary>
            internal async void RefreshHealth(object a, EventArgs b)
            {
                // Under a trial license each refresh must be allowed by ConsumeTrialRefresh. If it
                // returns false the method leaves before setting the wait cursor or spinner.
                if (enz._licenseStatus == AppSettings.LicenseStatus.Trial && !enz.ConsumeTrialRefresh(btnRefresh2))
                    return;

                enz._statusLabel.Text = "Refreshing PKI health data...";
                // UseWaitCursor also serves as the busy flag that HealthAutoRefreshTimer_Tick
                // checks.
                btnRefresh2.UseWaitCursor = true;
                enz._healthSpinShow?.Invoke();

                try
                {
                    // LoadHealthData runs off the UI thread; the await resumes on the UI context,
                    // so the status label updates below run on the UI thread.
                    var data = await Task.Run(LoadHealthData);

                    // Discover chain CAs referenced in AIA extensions
                    enz._statusLabel.Text = "Discovering chain CAs via AIA...";
                    var chainCAs = await Task.Run(() => HealthService.DiscoverChainCAs(data));

                    // The list is ordered as discovered chain CAs, then root rows that have a
                    // subject, then all non-root rows. Root rows with an empty CACertSubject are
                    // dropped here.
                    enz._healthData = chainCAs
                        .Concat(data.Where(d => d.IsRootCA &&   !string.IsNullOrEmpty(d.CACertSubject)))
                        .Concat(data.Where(d => !d.IsRootCA))
                        .ToList();

                    enz._statusLabel.Text = "Verifying CRL and certificate signatures against trust chain…";
                    // This step runs only after _healthData has been rebuilt above.
                    await Task.Run(VerifyHealthSignatures);

                    // Cross-reference CRL expiry onto root CA rows
                    foreach (var root in enz._healthData.Where(h => h.IsRootCA))
                    {
                        // For each root, the rows it issued are matched by comparing normalized
                        // DNs. The first of them with a CDP URL that has a CRL expiry supplies the
                        // root's values, and the break stops later issued rows from overwriting
                        // them. A root with no such row keeps whatever values it already had.
                        foreach (var h in enz._healthData.Where(h =>
                            !h.IsRootCA &&
                            MainForm.NormalizeDN(h.CACertIssuer) == MainForm.NormalizeDN(root.CACertSubject)))
                        {
                            var bestCrl = h.CDPUrls.FirstOrDefault(u => u.CRLExpiry != null);
                            if (bestCrl != null) { root.CRLExpiry = bestCrl.CRLExpiry; root.CRLDaysLeft = bestCrl.CRLDaysLeft; break; }
                        }
                    }

                    // The grid and warning are repainted after the cross-reference, so root rows
                    // show the copied expiry.
                    enz.PopulateGrid2();
                    enz.UpdateHealthWarning();

                    // Disk data loads last. A failure here reaches the catch after the grid has
                    // already been updated.
                    await enz.LoadDiskDataAsync();

                    enz._statusLabel.Text = Lang.T("PKI health refreshed.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Health refresh failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // The finally block clears the busy flag even on failure; otherwise the timer
                    // tick would keep postponing automatic refreshes.
                    btnRefresh2.UseWaitCursor = false;
                    enz._healthSpinHide?.Invoke();
                }
            }

            internal async void RestartCaService(object a, EventArgs b)
            {
                // The CA of the selected grid row, if any, becomes the default choice in the
                // picker.
                var preselected = GetSelectedRowCa();

                // ── Pick which CA to restart ────────────────────────────────────────
                var cas = enz._caList
                    .Where(c => !string.IsNullOrWhiteSpace(c.CAConfig) &&
                                !string.IsNullOrWhiteSpace(CaServiceControl.HostFromConfig(c.CAConfig)))
                    .ToList();
                // Only CAs whose config yields a host name were kept, so an empty list means there
                // is nothing that can be restarted.
                if (cas.Count == 0)
                {
                    MessageBox.Show(enz,
                        "No CAs with a resolvable host are available to restart.",
                        "Restart CA Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                CaInfo picked = null;
                using (var pick = new Form
                {
                    Text            = "Restart CA Service — pick CA",
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition   = FormStartPosition.CenterParent,
                    MinimizeBox     = false,
                    MaximizeBox     = false,
                    ShowInTaskbar   = false,
                    ClientSize      = new Size(420, 130),
                    BackColor       = enz._userSettings.DarkMode ? Color.FromArgb(40, 44, 52) : Color.White,
                    ForeColor       = enz._userSettings.DarkMode ? Color.White : Color.Black
                })
                {
                    var lbl = new Label { Text = "Which CA's CertSvc service should be restarted?",
                                           Location = new Point(14, 14), AutoSize = true,
                                           Font = new Font("Segoe UI", 9.5f) };
                    var cmb = new ComboBox { Location = new Point(14, 42), Width = 392,
                                              DropDownStyle = ComboBoxStyle.DropDownList,
                                              Font = new Font("Segoe UI", 9.5f) };
                    foreach (var c in cas) cmb.Items.Add($"{c.CAName}  —  {CaServiceControl.HostFromConfig(c.CAConfig)}");
                    // FindIndex returns -1 when the preselected CA is not in the filtered list,
                    // and Math.Max then falls back to the first entry.
                    int defaultIdx  = preselected != null
                        ? cas.FindIndex(c => string.Equals(c.CAConfig, preselected.CAConfig, StringComparison.OrdinalIgnoreCase))
                        : 0;
                    cmb.SelectedIndex = Math.Max(0, defaultIdx);

                    var btnGo = new Button { Text = "Restart…", DialogResult = DialogResult.OK,
                                              Location = new Point(232, 86), Width = 88 };
                    var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel,
                                                  Location = new Point(326, 86), Width = 80 };
                    pick.Controls.AddRange(new Control[] { lbl, cmb, btnGo, btnCancel });
                    pick.AcceptButton = btnGo;
                    pick.CancelButton = btnCancel;
                    if (enz._userSettings.DarkMode) ApplyDarkModeWalk(pick);

                    // Cancel, closing the dialog, or having no selection returns before any CA is
                    // chosen.
                    if (pick.ShowDialog(enz) != DialogResult.OK || cmb.SelectedIndex < 0) return;
                    picked = cas[cmb.SelectedIndex];
                }
                if (picked == null) return;

                // The host is derived again from the chosen config and checked before it is used.
                var host = CaServiceControl.HostFromConfig(picked.CAConfig);
                if (string.IsNullOrWhiteSpace(host))
                {
                    MessageBox.Show(enz, "CA config is missing a host name.", "Restart CA Service",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var caption = $"Restart the CertSvc service on {host} ({picked.CAName})?\n\n" +
                              "This will briefly interrupt enrollment and drop every in-flight RPC " +
                              "view (including any active certutil / MMC sessions on the CA).\n\n" +
                              "Lordalin will wait for the service to return to Running before reporting success.\n\n" +
                              "Continue?";

                var confirm = AppDialog.Show(enz, caption, "Restart CA Service",
                                              MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                                              MessageBoxDefaultButton.Button1, enz._userSettings.DarkMode);
                // Anything other than Yes abandons the restart.
                if (confirm != DialogResult.Yes) return;

                // The button stays disabled during the restart; UpdateRestartEnabled decides its
                // final state at the end.
                btnRestartCa.Enabled         = false;
                enz._lblHealthWarn.Text      = $"⟳  Restarting CertSvc on {host}…";
                enz._lblHealthWarn.ForeColor = Color.FromArgb(30, 60, 120);
                enz._lblHealthWarn.Visible   = true;

                // The restart runs on a pool thread to keep the UI responsive. The returned text
                // serves as the audit detail and the banner message whether or not the restart
                // succeeded.
                var (ok, error) = await System.Threading.Tasks.Task.Run(() =>
                    CaServiceControl.Restart(host));

                AuditService.Log("CA Service Restart",
                    $"{picked.CAName} ({host})",
                    error, ok);

                // This is called after every attempt, successful or not.
                CaManageRoleService.Invalidate(picked.CAConfig);

                enz._lblHealthWarn.Text      = (ok ? "✔  " : "✘  ") + error;
                enz._lblHealthWarn.ForeColor = ok
                    ? Color.FromArgb(30, 110, 40)
                    : Color.FromArgb(160, 30, 30);
                enz._lblHealthWarn.Visible   = true;

                AppDialog.Show(enz,
                    ok
                      ? $"CertSvc on {host} ({picked.CAName}) restarted successfully and is reporting Running."
                      : $"Restart of CertSvc on {host} ({picked.CAName}) did NOT complete:\n\n{error}",
                    "Restart CA Service",
                    MessageBoxButtons.OK,
                    ok ? MessageBoxIcon.Information : MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    enz._userSettings.DarkMode);

                // The task is discarded, so the try/catch only sees a synchronous throw; faults
                // after the first await go unobserved.
                try { _ = enz.LoadDiskDataAsync(); } catch { /* best-effort */ }
                UpdateRestartEnabled();
            }
        }

        /// <summary>
        /// Holds the Health tab's spinner panel and timer; all fields are assigned from outside
        /// before any method is called.
        /// </summary>
        private sealed class HealthSpinnerScope
        {
            public Panel hPnlSpin;
            public System.Windows.Forms.Timer hSpinTimer;
            public HealthTabScope healthTab;

            public HealthSpinnerScope() { }

            internal void PositionSpinner()
            {
                int pw = healthTab.split.Panel1.ClientSize.Width;
                int ph = healthTab.split.Panel1.ClientSize.Height;
                // The spinner is centred horizontally for a 120 px width and placed 170 px above
                // the bottom, clamped at 0. An 800×600 panel gives (340, 430).
                hPnlSpin.Location = new Point((pw - 120) / 2, Math.Max(0, ph - 110 - 60));
            }

            internal void PositionSpinnerHandler(object a, EventArgs b) => PositionSpinner();

            internal void ShowSpinner()
            {
                PositionSpinner();
                hPnlSpin.Visible = true;
                hPnlSpin.BringToFront();
                // Child controls are raised as well so they stay above the panel's siblings.
                foreach (Control ctrl in hPnlSpin.Controls) ctrl.BringToFront();
                hSpinTimer.Start();
            }

            /// <summary>
            /// The timer stops before the panel is hidden.
            /// </summary>
            internal void HideSpinner() { hSpinTimer.Stop(); hPnlSpin.Visible = false; }
        }

        private sealed partial class CertFinderTabScope
        {
            public CheckBox chkShowLordalinDb;
            public Panel pnlLeft;
            public Panel pnlCfBottom;
            public Panel cfSpinPanel;
            public Point ctxClickPoint;
            public ListView lstResults;
            public int ctxClickCol;
            public ContextMenuStrip ctxResults;
            public MainForm epu;
            public int rowY;
            public Panel pnlRows;
            public Font fontSub;
            public bool hasCmFilter;
            public string cmDropLabel;
            public Action checkDnsWarning;
            public Label lblDnsWarn;
            public Panel pnlFilterScroll;
            public ComboBox cmbStatus;
            public Button btnExportCsv;
            public Label lblStatus;
            public Label lblResultCount;
            public int cmFilterIdx;
            public Panel pnlResultsPlaceholder;
            public Label lblDnsWarnGrid;
            public Panel pnlGoneFishing;
            public Button btnSearch;
            public Button btnCancel;
            public System.Windows.Forms.Timer cfSpinTimer;
            public CancellationTokenSource _cts;
            public Label lblResultsPlaceholder;
            public int _detailGripX0;
            public int _detailGripW0;
            public Panel pnlDetail;
            public ListView lstDetailFields;
            public ToolStripMenuItem mnuDCopyVal;
            public ToolStripMenuItem mnuDCopyRow;
            public Panel pnlResults;
            public string _detailSerial;
            public string _detailCaConfig;
            public string _detailCN;
            public string _detailCaName;
            public string _detailRequester;
            public CertSearchResult _detailCert;
            public Button btnRevoke;
            public CancellationTokenSource _detailCts;
            public Label lblDetailTitle;
            public Panel tab;
            public EventHandler epv;
            public Action epw;
            public Action<string> epx;

            public CertFinderTabScope() { }

            /// <summary>
            /// The database checkbox is shown only when IsDbSearchAvailable returns true; any
            /// exception hides it instead of propagating.
            /// </summary>
            internal void UpdateDbCheckboxVisibility()
            {
                try   { chkShowLordalinDb.Visible = CaSyncQueryService.IsDbSearchAvailable(); }
                catch { chkShowLordalinDb.Visible = false; }
            }

            internal void CertFinderTab_VisibleChanged(object a, EventArgs b) => UpdateDbCheckboxVisibility();

            internal void UpdateDbCheckboxHandler(object a, EventArgs b) => UpdateDbCheckboxVisibility();

            internal void PositionCfSpinner()
            {
                // Places the spinner 30 px above the bottom panel. With pnlLeft 700, pnlCfBottom
                // 120 and a spinner 50 px tall, Y is 500; negative results clamp to 0.
                int cfSpinY = pnlLeft.Height - pnlCfBottom.Height - cfSpinPanel.Height - 30;
                if (cfSpinY < 0) cfSpinY = 0;
                cfSpinPanel.Location = new Point(0, cfSpinY);
                // The spinner panel is stretched to match the left panel's width.
                cfSpinPanel.Width    = pnlLeft.Width;
            }

            internal void PositionCfSpinnerHandler(object a, EventArgs b) => PositionCfSpinner();

            internal void PositionCfSpinnerOnLayout(object a, LayoutEventArgs b) => PositionCfSpinner();
        }
    }
}
