/*
 * Imports an offline collection package chosen by the user and, when the package carries collected
 * data, assesses that server and merges the results into the assessment overview. The click
 * handler passes the chosen file to CollectorService.Import and refreshes the collector sessions
 * and the PKI inventory. It then runs GatherServerRiskFindings on a worker thread and replaces any
 * earlier findings for the same host. The combined list is saved to the audit database in the
 * background, and the overview grid, summary and search controls are refreshed. The import button
 * stays disabled while this runs and is re-enabled in the finally block on every path.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using DrawingImage = System.Drawing.Image;
using Lordalin.Services;
using Lordalin.Models;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ================================================================
        // IMPORT HANDLER — imports a collection package and runs the
        // assessment for the imported server.
        // ================================================================
        private async void BtnImport_Click(object sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog();
            dlg.Title = "Import Lordalin Collection Package";
            dlg.Filter = "Lordalin Package|*.lordalinpkg|All Files|*.*";

            // Cancelling the dialog returns before anything is disabled or changed, so there is
            // nothing to restore.
            if (dlg.ShowDialog() != DialogResult.OK) return;

            // The import reports on the Offline Collector page's own status line and list.
            var lblStatus = collectorPage.lblStatus;
            lblStatus.Text = "  Importing…";
            // The button is disabled so a second import cannot start while the awaited assessment
            // below is still running. The finally block re-enables it, including after the early
            // return for a failed import.
            btnImport.Enabled = false;

            try
            {
                // Import is called directly on the UI thread and its result is used at once; only
                // the assessment below is moved to a worker thread.
                var result = CollectorService.Import(dlg.FileName);
                // A failed import leaves the sessions list, PKI inventory and overview findings
                // unchanged.
                if (!result.Success)
                {
                    lblStatus.Text = "  Import failed: " + result.Error;
                    AppDialog.Show(this, "Import failed:\n\n" + result.Error, "Import Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                    return;
                }
                collectorPage.RefreshSessions();

                // Refresh the PKI inventory (Settings → PKI Servers; the Assessment role sections
                // rebuild from it). RefreshAssessmentPkiServersList fills _pnlRegistryServers, a
                // Registry tab list that no builder makes, so it is not called here. The inventory
                // is refreshed before the assessment, so the server appears even if assessment
                // later throws.
                RefreshPkiServersList();

                // ---- Run assessment on this server's collected data ----
                if (result.CollectionData != null)
                {
                    lblStatus.Text = $"  Running assessment for {result.Hostname}…";

                    var markedGroups       = AppSettings.LoadMarkedPkiGroups();
                    var colData            = result.CollectionData;
                    // The await resumes on the UI thread, so the control updates that follow run
                    // there. The merge then drops every existing finding whose Server matches this
                    // host, ignoring case, and appends the new ones. For example, 5 findings for
                    // CA01, 3 for CA02 and 4 new findings from importing ca01 leave 7 findings,
                    // sorted by severity order, then category, then server.
                    var serverFindings = await Task.Run(() =>
                        GatherServerRiskFindings(result.Hostname, result.NormalizedRole,
                            markedGroups, colData,
                            null, null, null, _healthData));

                    // Merge: keep findings from other servers, overwrite this one
                    _overviewFindings = _overviewFindings
                        .Where(f => !f.Server.Equals(result.Hostname, StringComparison.OrdinalIgnoreCase))
                        .Concat(serverFindings)
                        .OrderBy(f => f.SeverityOrder).ThenBy(f => f.Category).ThenBy(f => f.Server)
                        .ToList();

                    // Persist to audit database
                    var dbSnapshot = _overviewFindings.Select(f =>
                        new AssessmentFindingRecord(
                            f.Severity, f.Category, f.Server, f.Role,
                            f.CheckName,
                            ResolveTemplateForPersist(f.Finding,        f.FindingArgs),
                            ResolveTemplateForPersist(f.Recommendation, f.RecommendationArgs),
                            f.Source, "", "")).ToList();
                    // The save is not awaited and its task is discarded, so a failure inside
                    // SaveAssessmentRun is not reported here. dbSnapshot is already a separate
                    // list, so later changes to _overviewFindings do not alter what is saved.
                    _ = Task.Run(() =>
                        AuditService.SaveAssessmentRun(dbSnapshot, null));

                    _ctrlTextVarMap = BuildControlTextVarMap();
                    _overviewFilterServer = "All";

                    ApplyOverviewFilter();
                    _dgvOverviewFindings.Invalidate();
                    UpdateOverviewSummary(_overviewFindings);
                    // The search box and button are enabled only when at least one finding exists
                    // across all servers, not just the imported one.
                    _txtOverviewSearch.Enabled = _overviewFindings.Count > 0;
                    _btnOvSearch.Enabled       = _overviewFindings.Count > 0;

                    // Only Critical, High, Moderate and Low count as issues; findings of any other
                    // severity count toward the total but not toward issues. For example, 10
                    // findings with 3 High and 2 Low give 5 issues.
                    int serverIssues = serverFindings.Count(f =>
                        f.Severity is "Critical" or "High" or "Moderate" or "Low");
                    lblStatus.Text =
                        $"  Imported {result.Hostname} — {serverFindings.Count} findings ({serverIssues} issues)";

                    AppDialog.Show(this,
                        $"Import complete.\n\n" +
                        $"Hostname : {result.Hostname}\n" +
                        $"Roles    : {result.Roles}\n" +
                        $"OS       : {result.OsVersion}\n\n" +
                        $"Assessment findings: {serverFindings.Count}  ({serverIssues} risk items)\n\n" +
                        $"The Assessment → Overview tab has been updated.",
                        "Import Complete",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                }
                else
                {
                    // Without collected data there is no assessment, and the overview findings are
                    // left as they were.
                    lblStatus.Text = $"  Imported {result.Hostname} ({result.Roles})";
                    AppDialog.Show(this,
                        $"Import successful.\n\n" +
                        $"Hostname : {result.Hostname}\n" +
                        $"Roles    : {result.Roles}\n" +
                        $"OS       : {result.OsVersion}\n\n" +
                        $"The server has been added to the PKI inventory. " +
                        $"Run the assessment to include collected data.",
                        "Import Complete",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the import, the refreshes or the assessment all end here. The
                // status line shows only generic text, and the message appears in the dialog.
                lblStatus.Text = "  Import error.";
                AppDialog.Show(this, "Import error:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
            }
            finally
            {
                btnImport.Enabled = true;
            }
        }
    }

    public partial class MainForm
    {
        /// <summary>
        /// Disabled for the duration of an import to prevent overlapping runs.
        /// </summary>
        private Button btnImport;
        /// <summary>
        /// The Offline Collector page whose status label and session list the import handler
        /// updates.
        /// </summary>
        private CollectorSessionsPage collectorPage;
    }
}
