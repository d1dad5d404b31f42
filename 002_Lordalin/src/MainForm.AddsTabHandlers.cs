/*
 * Drives the Active Directory PKI tab and the overview toolbar of the main window. The scan button
 * runs ScanAllContainers on a worker task, which gathers enterprise CA names and their LDAP
 * publication flags, scans each configured container and hands the per-container lists to
 * OnScanCompleted on the UI thread. That handler fills addsScanCache and sets addsScanDone, and
 * from then on ShowContainerObjects and the selection handlers render from the cache only.
 * Deleting an object goes through confirmation, TOTP and audit steps, then drops it from both the
 * list and the cache. Small helper classes restore a status label on a timer tick, collect a
 * required reason from a dialog, and lay out and filter the overview section through state reached
 * via outer.fin.ffp.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using FontStyle = System.Drawing.FontStyle;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class AddsTabScope
        {
            /// <summary>
            /// Fills the side detail pane for the first selected object and echoes its DN in the
            /// status label; list items whose Tag is not a PkiAddsObject are ignored.
            /// </summary>
            internal void OnObjectSelectionChanged(object sender, EventArgs e)
            {
                // With nothing selected, the status resets only if it still shows a DN written
                // below, so scan or count messages written by other handlers are left alone.
                if (lsvObjects.SelectedItems.Count == 0)
                {
                    if (lblAddsStatus.Text.StartsWith("DN: ", StringComparison.Ordinal))
                    {
                        lblAddsStatus.Text = "Scan complete — select a container.";
                        lblAddsStatus.ForeColor = Color.FromArgb(100, 100, 120);
                        lblAddsStatus.Cursor = Cursors.Default;
                    }
                    return;
                }

                var selItem = lsvObjects.SelectedItems[0];
                // Error rows built by ScanAllContainers also carry a PkiAddsObject Tag, so they
                // open the pane too, just without a DN line.
                if (!(selItem.Tag is LdapService.PkiAddsObject item))
                    return;

                // Show DN in status bar
                if (!string.IsNullOrWhiteSpace(item.DistinguishedName))
                {
                    // The "DN: " prefix is the marker the empty-selection branch above tests for,
                    // so changing it here needs the same change there.
                    lblAddsStatus.Text        = "DN: " + item.DistinguishedName;
                    lblAddsStatus.ForeColor   = Color.FromArgb(30, 80, 160);
                    lblAddsStatus.Cursor      = Cursors.Hand;
                    lblAddsStatus.Font        = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                }

                lblAddsDetailTitle.Text = item.Name;
                rtbAddsDetail.Clear();

                // Status line
                rtbAddsDetail.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                // Risk decides the colour first, using the same colour per level as
                // ShowContainerObjects; only when RiskLevel is none of High, Moderate or Low does
                // Status "Informational" get its own colour, and everything else, such as error
                // rows with RiskLevel "None", falls to the last colour.
                rtbAddsDetail.SelectionColor = item.RiskLevel == "High"     ? Color.FromArgb(160, 30, 30)
                                             : item.RiskLevel == "Moderate" ? Color.FromArgb(160, 90, 0)
                                             : item.RiskLevel == "Low"      ? Color.FromArgb(120, 90, 0)
                                             : item.Status    == "Informational"
                                                ? Color.FromArgb(30, 80, 180)
                                                : Color.FromArgb(0, 120, 60);
                // The selection formatting set just before each AppendText applies to the text
                // appended, which is why every section sets its font and colour first.
                rtbAddsDetail.AppendText($"Status: {item.Status}  |  Risk: {item.RiskLevel}\n\n");

                // Detail
                if (!string.IsNullOrWhiteSpace(item.Detail))
                {
                    rtbAddsDetail.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                    rtbAddsDetail.SelectionColor = Color.FromArgb(60, 60, 80);
                    rtbAddsDetail.AppendText(item.Detail + "\n\n");
                }

                // DN (smaller, grey)
                if (!string.IsNullOrWhiteSpace(item.DistinguishedName))
                {
                    rtbAddsDetail.SelectionFont  = new Font("Segoe UI", 7.5f);
                    rtbAddsDetail.SelectionColor = Color.FromArgb(120, 120, 140);
                    rtbAddsDetail.AppendText("DN: " + item.DistinguishedName + "\n\n");
                }

                // Explanation
                rtbAddsDetail.SelectionFont  = new Font("Segoe UI", 8.5f);
                rtbAddsDetail.SelectionColor = Color.FromArgb(40, 40, 60);
                // Explanation is appended even when empty, so the pane always ends with this
                // section.
                rtbAddsDetail.AppendText(item.Explanation);

                // Places the pane against the right edge of pnlAddsContent at full height while
                // keeping its current width; BringToFront keeps it above sibling controls in that
                // panel.
                pnlAddsDetail.SetBounds(pnlAddsContent.ClientSize.Width - pnlAddsDetail.Width, 0, pnlAddsDetail.Width, pnlAddsContent.ClientSize.Height);
                pnlAddsDetail.BringToFront();
                pnlAddsDetail.Visible = true;
            }

            /// <summary>
            /// Starts a fresh scan; the button stays disabled until OnScanCompleted, so neither a
            /// second click nor the auto-scan in OnContainerSelectionChanged can start an
            /// overlapping scan. addsScanDone keeps its earlier value, so during a rescan
            /// ShowContainerObjects reports "No scan data" rather than asking for a scan.
            /// </summary>
            internal void OnScanClick(object sender, EventArgs e)
            {
                btnScanAdds.Enabled = false;
                btnScanAdds.Text = "  ⏳  Scanning…";
                addsScanCache.Clear();
                lsvObjects.Items.Clear();
                lblAddsStatus.Text = "Scanning Active Directory PKI containers…";
                lblAddsStatus.ForeColor = Color.FromArgb(30, 100, 180);

                // The continuation is bound to the synchronization context captured here, so
                // OnScanClick must run on the UI thread for OnScanCompleted to touch controls; it
                // runs whether the task succeeded or faulted.
                Task.Run(() => ScanAllContainers())
                    .ContinueWith(OnScanCompleted, TaskScheduler.FromCurrentSynchronizationContext());
            }

            /// <summary>
            /// Runs off the UI thread and touches no controls; it only reads pkiContainers and
            /// calls the LDAP and chain services, returning one list per container keyed
            /// case-insensitively.
            /// </summary>
            internal Dictionary<string, List<LdapService.PkiAddsObject>> ScanAllContainers()
            {
                // This call sits outside any try, so an exception here faults the whole task and
                // OnScanCompleted shows "Scan failed".
                HashSet<string> enrollmentCaNames = LdapService.GetEnrollmentServicesCaNames();
                var caCertPublished = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var crlPublished    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var hostToCaName    = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // CA lookup is best effort: if listing or checking CAs throws, whatever was
                // collected before the throw is kept and the container scans still run with those
                // sets.
                try
                {
                    foreach (CaInfo ca in LdapService.GetEnterpriseCAList())
                    {
                        if (!string.IsNullOrEmpty(ca.ServerName))
                        {
                            // Keys by the part before the first dot, e.g. "srv1.a.b" gives "srv1";
                            // a later CA on the same short host name overwrites the earlier entry.
                            string host = ca.ServerName.Split('.')[0];
                            hostToCaName[host] = ca.CAName;
                        }

                        // The two flags fill caCertPublished and crlPublished by CA name, compared
                        // without case.
                        var (hasCaCert, hasCrl) = PkiChainService.HasLdapPublication(ca);
                        if (hasCaCert)
                            caCertPublished.Add(ca.CAName);
                        if (hasCrl)
                            crlPublished.Add(ca.CAName);
                    }
                }
                catch
                {
                }

                var results = new Dictionary<string, List<LdapService.PkiAddsObject>>(StringComparer.OrdinalIgnoreCase);
                foreach (string container in pkiContainers)
                {
                    // A failure in one container becomes a single "Error" object for it, so the
                    // other containers still scan and the exception message shows as that row's
                    // Detail.
                    try
                    {
                        // Container names that differ only in case share one key, so the later
                        // scan overwrites the earlier one.
                        results[container] = LdapService.ScanPkiContainer(container, enrollmentCaNames, caCertPublished, crlPublished, hostToCaName);
                    }
                    catch (Exception ex)
                    {
                        results[container] = new List<LdapService.PkiAddsObject>
                        {
                            new LdapService.PkiAddsObject
                            {
                                Name        = "Error",
                                Status      = "Error",
                                RiskLevel   = "None",
                                Detail      = ex.Message,
                                Explanation = "Scan failed for this container."
                            }
                        };
                    }
                }
                return results;
            }

            /// <summary>
            /// Results are copied into addsScanCache before addsScanDone is set, since
            /// ShowContainerObjects needs both; a faulted task only reports a message and leaves
            /// the cache empty from OnScanClick.
            /// </summary>
            internal void OnScanCompleted(Task<Dictionary<string, List<LdapService.PkiAddsObject>>> t)
            {
                if (t.IsFaulted)
                {
                    // A task fault wraps the thrown exception in an AggregateException, hence
                    // InnerException; the null-conditional chain leaves just "Scan failed: " when
                    // there is none.
                    lblAddsStatus.Text = "Scan failed: " + t.Exception?.InnerException?.Message;
                    lblAddsStatus.ForeColor = Color.FromArgb(160, 30, 30);
                }
                else
                {
                    foreach (var entry in t.Result)
                        addsScanCache[entry.Key] = entry.Value;
                    addsScanDone = true;

                    // Refreshes the selected container's objects, or selects and shows the first
                    // container when none is selected; an empty container list shows nothing.
                    if (lsvContainers.SelectedItems.Count > 0)
                    {
                        ShowContainerObjects(lsvContainers.SelectedItems[0].Tag?.ToString() ?? "");
                    }
                    else if (lsvContainers.Items.Count > 0)
                    {
                        lsvContainers.Items[0].Selected = true;
                        ShowContainerObjects(lsvContainers.Items[0].Tag?.ToString() ?? "");
                    }

                    // Written after ShowContainerObjects, so this message replaces its
                    // per-container summary in the label.
                    lblAddsStatus.Text = "Scan complete — select a container.";
                    lblAddsStatus.ForeColor = Color.FromArgb(100, 100, 120);
                }
                // Re-enabled in both branches, so a failed scan can be retried and
                // OnContainerSelectionChanged can auto-scan again.
                btnScanAdds.Enabled = true;
                btnScanAdds.Text = "  🔍  Scan ADDS";
            }

            /// <summary>
            /// Switches the right-hand area between the object list and the templates panel; the
            /// key comes from the item's Tag, not its text, and always hides the detail pane.
            /// </summary>
            internal void OnContainerSelectionChanged(object sender, EventArgs e)
            {
                if (lsvContainers.SelectedItems.Count == 0)
                    return;

                string key = lsvContainers.SelectedItems[0].Tag?.ToString() ?? "";
                bool isTemplates = key.Equals("Certificate Templates", StringComparison.OrdinalIgnoreCase);
                lsvObjects.Visible = !isTemplates;
                pnlAddsDetail.Visible = false;
                pnlAddsTemplates.Visible = isTemplates;

                if (!isTemplates)
                {
                    // Before the first scan, picking a container starts one instead of showing an
                    // empty list, and OnScanCompleted then renders the selection. While a scan
                    // runs the button is disabled, so ShowContainerObjects shows its scan prompt
                    // instead.
                    if (!addsScanDone && btnScanAdds.Enabled)
                    {
                        btnScanAdds.PerformClick();
                        return;
                    }
                    ShowContainerObjects(key);
                }
            }

            /// <summary>
            /// Jumps to the templates view of this tab and optionally opens one template's detail,
            /// each step through assessmentSection.fin.ffp; any exception is only logged verbosely,
            /// so a failure midway leaves the steps before it in effect.
            /// </summary>
            internal void NavigateToAssessmentTemplate(string shortName)
            {
                try
                {
                    // The setter is skipped when index 1 is already selected, avoiding a needless
                    // selection change.
                    if (assessmentSection.fin.ffp._tabs.SelectedIndex != 1)
                        assessmentSection.fin.ffp._tabs.SelectedIndex = 1;

                    // Both members must be set; if either is null the activation step is skipped
                    // and the rest still runs.
                    if (assessmentSection.fin.ffp._asmntActivate != null && assessmentSection.fin.ffp._asmntAddsBtn != null)
                        assessmentSection.fin.ffp._asmntActivate.Invoke(assessmentSection.fin.ffp._asmntAddsBtn);

                    foreach (ListViewItem containerItem in lsvContainers.Items)
                    {
                        // Uses the same Tag key and case-insensitive comparison as
                        // OnContainerSelectionChanged; EnsureVisible scrolls the matched row into
                        // view.
                        if (string.Equals(containerItem.Tag?.ToString(), "Certificate Templates", StringComparison.OrdinalIgnoreCase))
                        {
                            containerItem.Selected = true;
                            containerItem.Focused = true;
                            lsvContainers.EnsureVisible(containerItem.Index);
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(shortName))
                    {
                        // ShortName is matched without case and the first match wins; an unknown
                        // or empty name opens no detail.
                        CertificateTemplate template = assessmentSection.fin.ffp._allTemplates
                            .FirstOrDefault(t => string.Equals(t.ShortName, shortName, StringComparison.OrdinalIgnoreCase));
                        if (template != null)
                            assessmentSection.fin.ffp.ShowTemplateDetail(template);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Verbose($"_navigateToAssessmentTemplate({shortName}): {ex.GetType().Name}: {ex.Message}");
                }
            }

            internal async void OnDeleteObjectClick(object sender, EventArgs e)
            {
                if (lsvObjects.SelectedItems.Count == 0)
                    return;
                if (!(lsvObjects.SelectedItems[0].Tag is LdapService.PkiAddsObject obj))
                    return;

                // Captured before any await so the row removed on success is the one confirmed,
                // even if the selection changes while the delete runs.
                ListViewItem selItem = lsvObjects.SelectedItems[0];
                // A cACertificate object carrying raw certificate bytes is handled as one value
                // inside NTAuthCertificates: only that value is removed, not the object.
                bool isNtAuthCert = obj.ObjectClass == "cACertificate" && obj.RawData != null;

                string prompt = isNtAuthCert
                    ? "Remove this certificate from NTAuthCertificates?\n\n" +
                      $"Name:    {obj.Name}\n" +
                      $"Status:  {obj.Status}  (Risk: {obj.RiskLevel})\n" +
                      $"Detail:  {obj.Detail}\n\n" +
                      $"Container DN:\n{obj.DistinguishedName}\n\n" +
                      "This removes the cACertificate attribute value. The container object itself is not deleted.\nThis action cannot be undone."
                    : "Permanently delete this object from Active Directory?\n\n" +
                      $"Name:    {obj.Name}\n" +
                      $"Class:   {obj.ObjectClass}\n" +
                      $"Status:  {obj.Status}  (Risk: {obj.RiskLevel})\n" +
                      $"Detail:  {obj.Detail}\n\n" +
                      $"Distinguished Name:\n{obj.DistinguishedName}\n\n" +
                      "This action cannot be undone.";

                // The default button is No, so pressing Enter cancels; declining is audited as an
                // unsuccessful attempt.
                if (MessageBox.Show(prompt, "Confirm Delete AD Object",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    AuditService.Log(isNtAuthCert ? "DeleteNTAuthCert" : "DeleteAdObject", obj.DistinguishedName,
                        $"Name={obj.Name}; Class={obj.ObjectClass}; User declined confirmation prompt", false);
                    return;
                }

                // A null result from VerifyTotp stops the delete and is audited as failed or
                // cancelled verification.
                if (assessmentSection.fin.ffp.VerifyTotp("Delete AD object: " + obj.Name, "DeleteAdObject") == null)
                {
                    AuditService.Log(isNtAuthCert ? "DeleteNTAuthCert" : "DeleteAdObject", obj.DistinguishedName,
                        $"Name={obj.Name}; Class={obj.ObjectClass}; TOTP verification failed or cancelled", false);
                    return;
                }

                // Built before the attempt so the finally block logs full context whatever the
                // outcome; NotAfter appears only when set, formatted yyyy-MM-dd.
                string auditDetail = $"Name={obj.Name}; Class={obj.ObjectClass}; Status={obj.Status}; " +
                                     $"RiskLevel={obj.RiskLevel}; Detail={obj.Detail}" +
                                     (obj.NotAfter.HasValue ? $"; NotAfter={obj.NotAfter.Value:yyyy-MM-dd}" : "") +
                                     "; DN=" + obj.DistinguishedName;
                bool success = false;

                try
                {
                    bool onlyCertificate = false;
                    try
                    {
                        // LDAP work runs on the thread pool; each await resumes on the UI thread,
                        // which the MessageBox calls and selItem.Remove rely on.
                        if (isNtAuthCert)
                            await Task.Run(() => LdapService.RemoveCertFromNTAuth(obj.DistinguishedName, obj.RawData));
                        else
                            await Task.Run(() => LdapService.DeleteAdObject(obj.DistinguishedName));
                        success = true;
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("only certificate"))
                    {
                        // Detected only by the exception message containing "only certificate";
                        // any other InvalidOperationException falls to the generic error box
                        // below.
                        onlyCertificate = true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Delete failed:\n" + ex.Message, "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    // Escalation path: two confirmations, each defaulting to No and audited when
                    // declined, then a second TOTP check under its own action name.
                    if (onlyCertificate)
                    {
                        if (MessageBox.Show(
                                "⚠  This is the only remaining certificate in NTAuthCertificates.\n\n" +
                                "The cACertificate attribute is mandatory — it cannot be set to empty.\n\n" +
                                "To remove this entry you must DELETE THE ENTIRE NTAuthCertificates object.\n\n" +
                                "WARNING: Deleting this object will immediately break ALL certificate-based\n" +
                                "authentication in the domain (smart card logon, client certificate auth,\n" +
                                "etc.) until the object is recreated and populated.\n\n" +
                                "Only proceed if you are decommissioning ALL CAs in this forest or\n" +
                                "working in an isolated lab environment.\n\n" +
                                "Object DN:\n" + obj.DistinguishedName +
                                "\n\nDo you want to DELETE the entire NTAuthCertificates object?",
                                "Delete Entire NTAuthCertificates Object?",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        {
                            // Returns inside the try still pass through finally, so each declined
                            // prompt here is logged twice: its own entry and the generic one with
                            // success false.
                            AuditService.Log("DeleteNTAuthCert", obj.DistinguishedName, "User declined first NTAuthCertificates-object deletion prompt", false);
                            return;
                        }

                        if (MessageBox.Show(
                                "FINAL CONFIRMATION\n\nThis will permanently delete:\nCN=NTAuthCertificates from Active Directory.\n\n" +
                                "This action CANNOT be undone without an AD backup.\n\nClick YES to delete. Click NO to cancel.",
                                "Final Confirmation — Delete NTAuthCertificates",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        {
                            AuditService.Log("DeleteNTAuthCert", obj.DistinguishedName, "User declined final NTAuthCertificates-object deletion prompt", false);
                            return;
                        }

                        // A failed TOTP here has no dedicated audit entry; the finally block still
                        // records the attempt with success false.
                        if (assessmentSection.fin.ffp.VerifyTotp("Delete entire NTAuthCertificates object: " + obj.DistinguishedName, "DeleteNTAuth") == null)
                            return;

                        try
                        {
                            // Deletes the whole object by its DN; isNtAuthCert stays true, so the
                            // final audit uses the DeleteNTAuthCert action.
                            await Task.Run(() => LdapService.DeleteAdObject(obj.DistinguishedName));
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Delete failed:\n" + ex.Message, "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                finally
                {
                    // Runs on every path through the try, including early returns and caught
                    // failures, so each attempt past the first TOTP check gets an outcome record.
                    AuditService.Log(isNtAuthCert ? "DeleteNTAuthCert" : "DeleteAdObject", obj.DistinguishedName, auditDetail, success);
                }

                // Neither the list nor the cache changes unless an LDAP call succeeded.
                if (!success)
                    return;

                // Also removes obj from the cached list of the container selected now, so
                // re-showing that container does not bring the row back.
                selItem.Remove();
                if (lsvContainers.SelectedItems.Count > 0)
                {
                    string key = lsvContainers.SelectedItems[0].Tag?.ToString() ?? "";
                    if (addsScanCache.TryGetValue(key, out List<LdapService.PkiAddsObject> cached))
                        cached.Remove(obj);
                }
            }
        }

        /// <summary>
        /// Holds a one-shot timer plus the status text and colour to restore; the first tick stops
        /// and disposes the timer, then writes the saved text and colour back to the ADDS status
        /// label.
        /// </summary>
        private sealed class StatusRestore
        {
            public System.Windows.Forms.Timer t2;
            public string prev;
            public Color prevColor;
            public AddsTabScope adds;

            internal void OnTimerTick(object sender, EventArgs e)
            {
                t2.Stop();
                t2.Dispose();
                adds.lblAddsStatus.Text = prev;
                adds.lblAddsStatus.ForeColor = prevColor;
            }
        }

        /// <summary>
        /// Backs a dialog that requires a non-empty reason: blank or whitespace-only input shows an
        /// error and keeps the dialog open; otherwise the trimmed text stays in addsReason and the
        /// dialog closes with OK.
        /// </summary>
        private sealed class ReasonPrompt
        {
            public string addsReason;
            public TextBox txtAddsRsn;
            public Label lblAddsErr;
            public Form dlgAdds;

            internal void OnOkClick(object sender, EventArgs e)
            {
                addsReason = txtAddsRsn.Text.Trim();
                if (addsReason.Length == 0) { lblAddsErr.Text = "A reason is required."; return; }
                dlgAdds.DialogResult = DialogResult.OK;
                dlgAdds.Close();
            }
        }

        private sealed partial class OverviewSectionScope
        {
            public Panel toolbar;
            public Button btnReport;
            public Button btnExcel;
            public CheckBox chkExportAll;
            public CheckBox chkScanForeign;
            public Button btnRun;
            public Button btnAddRef;
            public Button[] sevBtns;
            /// <summary>
            /// Maps each severity button to its severity key; buttons missing here are skipped by
            /// RefreshSeverityButtons.
            /// </summary>
            public Dictionary<Button, string> sevBtnMap;
            public Button btnOvSearch;
            public TextBox txtSearch;
            public Panel filterBar;
            /// <summary>
            /// Invoked by Enter in the search box and by the search button.
            /// </summary>
            public Action doOverviewSearch;
            public Button catAll;
            public Button[] catBtns;
            public Button catH;
            public Button catS;
            public Font ovDetailFont;
            public int ctxOvRow;
            public int ctxOvCol;
            public ContextMenuStrip ctxOv;
            public Color ovDetailBgSel;
            public Color ovDetailBg;
            public Color ovDetailBorder;
            public Color ovDetailFgSel;
            public Color ovDetailFg;
            public Font ovDetailBoldFont;
            public Label ovLockLbl;
            public hg outer;

            /// <summary>
            /// Lays controls out right to left from 8 px inside the right edge at top 8: Report,
            /// Excel, a 50 px gap, then both checkboxes in one column as wide as the wider one
            /// (second at top 32), then Run and Add Ref. E.g. width 900 and 100 px buttons: Report
            /// at 792, Excel at 688, x is 630 before the checkboxes.
            /// </summary>
            internal void OnToolbarLayout(object sender, LayoutEventArgs e)
            {
                // Skips layout while the toolbar has no width, which would otherwise place
                // controls at negative x.
                if (toolbar.Width <= 0)
                    return;

                int x = toolbar.Width - 8;
                btnReport.Location = new Point(x - btnReport.Width, 8);
                x -= btnReport.Width + 4;
                btnExcel.Location = new Point(x - btnExcel.Width, 8);
                x -= btnExcel.Width + 8;
                x -= 50;

                int chkWidth = Math.Max(chkExportAll.Width, chkScanForeign.Width);
                int chkLeft = x - chkWidth;
                chkExportAll.Location = new Point(chkLeft, 8);
                chkScanForeign.Location = new Point(chkLeft, 32);
                x -= chkWidth + 8;

                btnRun.Location = new Point(x - btnRun.Width, 8);
                x -= btnRun.Width + 8;
                btnAddRef.Location = new Point(x - btnAddRef.Width, 8);
            }

            /// <summary>
            /// Each button's Tag holds at least three colours: [0] idle back, [1] idle text, [2]
            /// active back with white text; active means its severity is in _overviewFilterSevSet.
            /// Buttons without such a Tag keep their colours.
            /// </summary>
            internal void RefreshSeverityButtons()
            {
                foreach (Button btn in sevBtns)
                {
                    if (!sevBtnMap.TryGetValue(btn, out string severity))
                        continue;

                    bool active = outer.fin.ffp._overviewFilterSevSet.Contains(severity);
                    if (btn.Tag is Color[] colors && colors.Length >= 3)
                    {
                        btn.BackColor = active ? colors[2] : colors[0];
                        btn.ForeColor = active ? Color.White : colors[1];
                    }
                }
            }

            /// <summary>
            /// Pins the search button 8 px from the right edge at the text box's top and stretches
            /// the text box to end 4 px before the button.
            /// </summary>
            internal void OnFilterBarResize(object sender, EventArgs e)
            {
                btnOvSearch.Top = txtSearch.Top;
                btnOvSearch.Left = filterBar.ClientSize.Width - 8 - btnOvSearch.Width;
                txtSearch.Width = btnOvSearch.Left - txtSearch.Left - 4;
            }

            internal void RunOverviewSearch()
            {
                outer.fin.ffp._overviewSearchText = txtSearch.Text.Trim();
                outer.fin.ffp.ApplyOverviewFilter();
            }

            /// <summary>
            /// Typing only stores the trimmed text; the filter is reapplied live only when the box
            /// is empty or whitespace, so clearing restores the full list while real searches wait
            /// for Enter or the button.
            /// </summary>
            internal void OnSearchTextChanged(object sender, EventArgs e)
            {
                outer.fin.ffp._overviewSearchText = txtSearch.Text.Trim();
                if (outer.fin.ffp._overviewSearchText.Length == 0)
                    outer.fin.ffp.ApplyOverviewFilter();
            }

            internal void OnSearchKeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress keeps the Enter key from reaching the text box, so a
                    // single-line TextBox does not beep.
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    doOverviewSearch.Invoke();
                    return;
                }

                // Escape clears and resets
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    txtSearch.Clear();
                }
            }

            internal void OnSearchButtonClick(object sender, EventArgs e)
            {
                doOverviewSearch.Invoke();
            }

            /// <summary>
            /// The three category handlers differ only in the stored category and the chip marked;
            /// each stores the filter value before marking and reapplying.
            /// </summary>
            internal void OnCategoryAllClick(object sender, EventArgs e)
            {
                outer.fin.ffp._overviewFilterCat = "All";
                MainForm.MarkCategoryChip(catAll, catBtns);
                outer.fin.ffp.ApplyOverviewFilter();
            }

            internal void OnCategoryHealthClick(object sender, EventArgs e)
            {
                outer.fin.ffp._overviewFilterCat = "Health";
                MainForm.MarkCategoryChip(catH, catBtns);
                outer.fin.ffp.ApplyOverviewFilter();
            }

            internal void OnCategorySecurityClick(object sender, EventArgs e)
            {
                outer.fin.ffp._overviewFilterCat = "Security";
                MainForm.MarkCategoryChip(catS, catBtns);
                outer.fin.ffp.ApplyOverviewFilter();
            }

            internal void OnSeverityResetClick(object sender, EventArgs e)
            {
                // Replaces the set with a new one holding only "All", so after the refresh no
                // severity button shows active unless one maps to "All".
                outer.fin.ffp._overviewFilterSevSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "All" };
                RefreshSeverityButtons();
                outer.fin.ffp.ApplyOverviewFilter();
            }

            internal void OnOverviewSelectionChanged(object sender, EventArgs e)
            {
                // Add Ref is enabled only while at least one selected row carries a PkiRiskFinding
                // Tag; selecting only other rows disables it.
                btnAddRef.Enabled = outer.fin.ffp._dgvOverviewFindings.SelectedRows
                    .Cast<DataGridViewRow>()
                    .Any(r => r.Tag is PkiRiskFinding);
            }
        }
    }

    public partial class MainForm
    {
        private sealed partial class AddsTabScope
        {
            /// <summary>
            /// Set by a successful scan and never cleared by these methods; it gates
            /// ShowContainerObjects and the auto-scan on container selection.
            /// </summary>
            public bool addsScanDone;
            public Button btnScanAdds;
            public Label lblAddsDetailTitle;
            public Label lblAddsStatus;
            public ListView lsvContainers;
            public ListView lsvObjects;
            public Panel pnlAddsContent;
            public Panel pnlAddsDetail;
            public Panel pnlAddsTemplates;
            public RichTextBox rtbAddsDetail;
        }
    }

    public partial class MainForm
    {
        private sealed partial class AddsTabScope
        {
            public hg assessmentSection;
            /// <summary>
            /// Scanned in this order; ShowContainerObjects finds data only when a container list
            /// item's Tag matches one of these names, ignoring case.
            /// </summary>
            public string[] pkiContainers;
            /// <summary>
            /// Case-insensitive, so a Tag that differs from a container name only in case still
            /// finds its data.
            /// </summary>
            public Dictionary<string, List<LdapService.PkiAddsObject>> addsScanCache = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Lists the scanned objects of one container, coloured by risk, and sums up the risks
            /// in the status line; before a scan, or for a container without data, says so.
            /// </summary>
            internal void ShowContainerObjects(string containerName)
            {
                // Clears first, so the early return below leaves an empty list and a hidden detail
                // pane.
                lsvObjects.Items.Clear();
                pnlAddsDetail.Visible = false;
                if (!addsScanDone || !addsScanCache.TryGetValue(containerName, out var cached) || cached == null)
                {
                    lblAddsStatus.Text = addsScanDone ? "No scan data for '" + containerName + "'." : "Run  🔍 Scan ADDS  first.";
                    lblAddsStatus.ForeColor = Color.FromArgb(160, 100, 0);
                    return;
                }
                lsvObjects.BeginUpdate();
                foreach (var o in cached)
                {
                    var item = new ListViewItem(o.Status) { Tag = o };
                    item.SubItems.Add(o.Name);
                    item.SubItems.Add(o.ObjectClass);
                    item.SubItems.Add(o.Detail);
                    // Other risk levels, including "None" on error rows, keep the list's default
                    // colours.
                    switch (o.RiskLevel)
                    {
                        case "High":     item.ForeColor = Color.FromArgb(160, 30, 30); item.BackColor = Color.FromArgb(255, 236, 236); break;
                        case "Moderate": item.ForeColor = Color.FromArgb(160, 90, 0);  item.BackColor = Color.FromArgb(255, 245, 210); break;
                        case "Low":      item.ForeColor = Color.FromArgb(120, 90, 0);  item.BackColor = Color.FromArgb(255, 248, 220); break;
                    }
                    lsvObjects.Items.Add(item);
                }
                lsvObjects.EndUpdate();
                // E.g. 5 objects with 1 High and 2 Low give "5 object(s) — 1 high-risk, 2
                // low-risk" in the High colour; with no risky objects the text ends "all OK".
                int high = cached.Count(o => o.RiskLevel == "High");
                int mod  = cached.Count(o => o.RiskLevel == "Moderate");
                int low  = cached.Count(o => o.RiskLevel == "Low");
                var parts = new List<string>();
                if (high > 0) parts.Add($"{high} high-risk");
                if (mod  > 0) parts.Add($"{mod} moderate");
                if (low  > 0) parts.Add($"{low} low-risk");
                lblAddsStatus.Text = parts.Count > 0 ? $"{cached.Count} object(s) — {string.Join(", ", parts)}" : $"{cached.Count} object(s) — all OK";
                // The label colour follows the worst risk level present.
                lblAddsStatus.ForeColor = high > 0 ? Color.FromArgb(160, 30, 30) : mod > 0 ? Color.FromArgb(160, 90, 0)
                    : low > 0 ? Color.FromArgb(120, 90, 0) : Color.FromArgb(0, 120, 60);
            }
        }
    }
    public partial class MainForm
    {
        /// <summary>Marks the chosen category chip: dark blue with white text; the others go back to their idle colours.</summary>
        private static void MarkCategoryChip(Button active, Button[] buttons)
        {
            foreach (Button b in buttons)
            {
                // Compared by reference, so active is highlighted only if it is one of buttons;
                // otherwise every chip goes idle.
                bool on = b == active;
                b.BackColor = on ? ClrBtnBlue : Color.FromArgb(205, 215, 240);
                b.ForeColor = on ? Color.White : Color.FromArgb(30, 60, 120);
            }
        }
    }
}
