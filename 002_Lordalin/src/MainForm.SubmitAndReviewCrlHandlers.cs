/*
 * Drives part of the main window: template buttons, the ACME client grid, a tab that submits a
 * certificate request file to a CA through certreq, and a panel that reviews published CRLs. In
 * the submit tab, browsing inspects the file and fills the CA and template combos, and picking a
 * requester stores the principal. Every change recomputes whether Submit is enabled, and a
 * confirmed submit runs certreq and classifies its text output. In the CRL panel,
 * LoadReviewCrlsAsync fills a list box and a parallel item list. Selecting an entry calls
 * ShowReviewCrlAsync, which parses and renders the CRL, then cross-references serials with
 * LoadRevokedMapAsync and renders again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Views;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── Review CRL panel ──────────────────────────────────────────────────────────
        private ListBox? _lstReviewCrls;
        private Label? _lblReviewCrlTitle;
        private Label? _lblReviewCrlMeta;
        private DataGridView? _gridReviewCrl;
        private Label? _lblReviewCrlStatus;
        private Label? _lblReviewCrlListHeader;
        /// <summary>
        /// Parsed form of the CRL now on screen; its entries are changed in place when CA database
        /// data arrives.
        /// </summary>
        private CrlData? _reviewCrl;
        /// <summary>
        /// The list item most recently asked for; compared by reference after an await to detect
        /// that the user has moved on.
        /// </summary>
        private CrlListItem? _reviewCrlItem;
        /// <summary>
        /// Kept in step with _lstReviewCrls, so a list box index is also an index here.
        /// </summary>
        private readonly List<CrlListItem> _reviewCrlItems = new();
        /// <summary>
        /// Set for the whole of a load, so a second load started meanwhile returns at once.
        /// </summary>
        private bool _reviewCrlsLoading;
        /// <summary>
        /// Set only when at least one CRL was found, so an empty result is retried the next time
        /// EnsureReviewCrlsLoaded runs.
        /// </summary>
        private bool _reviewCrlsLoaded;

        // ── Submit certificate request tab ────────────────────────────────────────────
        private Panel? _pnlSubmitRequest;
        private ComboBox? _cmbSubmitCa;
        private ComboBox? _cmbSubmitTemplate;
        private TextBox? _txtSubmitFile;
        private RichTextBox? _rtbSubmitCsr;
        private TextBox? _txtSubmitRequester;
        private Label? _lblSubmitTemplateEmbedded;
        private Label? _lblSubmitStatus;
        private Button? _btnSubmitRequest;
        /// <summary>
        /// Result of inspecting the chosen file; null until a file is browsed and again after a
        /// reset.
        /// </summary>
        private CsrInfo? _submitCsr;
        /// <summary>
        /// Passed to certreq as the last argument of the submit command.
        /// </summary>
        private string _submitFilePath = "";
        /// <summary>
        /// Requester fields are filled by the principal picker; an empty name keeps Submit
        /// disabled.
        /// </summary>
        private string _submitRequesterName = "";
        private string _submitRequesterDn = "";
        private string _submitRequesterType = "";
        /// <summary>
        /// When true, Submit stays disabled whatever else is valid.
        /// </summary>
        private bool _submitReadOnly;

        // ── Certificate templates ─────────────────────────────────────────────────────

        private async void _btnUnpublishTemplate_Click(object sender, EventArgs e)
        {
            CertificateTemplate? template = GetSelectedTemplate();
            if (template == null) return;

            // The list is reloaded only when the interactive unpublish returns a non-empty
            // collection, so a cancelled or empty run leaves the grid as it was.
            if ((await UnpublishTemplateInteractive(template)).Count > 0)
                _loadTemplates();
        }

        private void _btnTemplateDetails_Click(object sender, EventArgs e)
        {
            CertificateTemplate? template = GetSelectedTemplate();
            if (template != null)
                ShowTemplateDetail(template);
        }

        // ── ACME clients ──────────────────────────────────────────────────────────────

        private void LoadAcmeClients()
        {
            // Rows are rebuilt from the store on each call rather than merged, so removed
            // credentials disappear.
            _acmeGrid.Rows.Clear();
            foreach (var cred in AcmeClientStore.Load())
            {
                _acmeGrid.Rows.Add(cred.KeyId, cred.ChangeTicket, cred.SourceIp, cred.ServerOwner, cred.Created, cred.Enabled ? "Active" : "Revoked");
            }
            // The warning appears only while restricted mode is off; otherwise the label is
            // emptied.
            _acmeLblStatus.Text = _userSettings.AcmeRestrictedMode
                ? "" : "Restricted mode is OFF — these credentials take effect once it is enabled in Settings.";
            UpdateAcmeClientButtons();
        }

        private void UpdateAcmeClientButtons()
        {
            // The revoke and remove buttons need a non-empty KeyId in the current row; a grid with
            // no current row disables both.
            var keyId = _acmeGrid.CurrentRow?.Cells["KeyId"].Value as string;
            bool selected = !string.IsNullOrEmpty(keyId);
            _acmeBtnRevoke.Enabled = _acmeBtnRemove.Enabled = selected;
        }

        private void _acmeClients_SelectionChanged(object sender, EventArgs e) => UpdateAcmeClientButtons();

        // ── Submit certificate request ────────────────────────────────────────────────

        /// <summary>Shows a template OID with its display name when the template is known.</summary>
        private string DescribeSubmitTemplate(string oidOrName, bool isOid)
        {
            // Template names are returned unchanged. An OID is looked up case-insensitively among
            // the known templates; a match gives "DisplayName (oid)", and an unknown OID is
            // returned as is.
            if (!isOid) return oidOrName;

            CertificateTemplate? template = _allTemplates.FirstOrDefault(t => string.Equals(t.OID, oidOrName, StringComparison.OrdinalIgnoreCase));
            if (template == null) return oidOrName;

            return template.DisplayName + " (" + oidOrName + ")";
        }

        private void PopulateSubmitCombos()
        {
            // Each combo is filled only while it is empty, so later changes to the CA or template
            // lists are not picked up here.
            if (_cmbSubmitCa.Items.Count == 0)
            {
                // CAs without a config string are left out, because the selected value becomes
                // certreq's -config argument.
                foreach (CaInfo ca in _caList.Where(c => !string.IsNullOrWhiteSpace(c.CAConfig)))
                    _cmbSubmitCa.Items.Add(new ComboItem { Text = ca.CAName, Value = ca.CAConfig });
            }

            if (_cmbSubmitTemplate.Items.Count == 0)
            {
                // Only templates with a non-blank PublishedOn that IsAdcsRoleOrDcTemplate does not
                // flag are offered, sorted by display name. The item value is the short name sent
                // in the CertificateTemplate attribute.
                foreach (CertificateTemplate template in _allTemplates
                             .Where(t => !string.IsNullOrWhiteSpace(t.PublishedOn) && !IsAdcsRoleOrDcTemplate(t))
                             .OrderBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase))
                    _cmbSubmitTemplate.Items.Add(new ComboItem { Text = template.DisplayName + " [" + template.ShortName + "]", Value = template.ShortName });
            }
        }

        private void UpdateSubmitButtonState()
        {
            // Submit needs a readable CSR, a requester, a template and a CA. The template may come
            // from the request itself, so a CSR with an embedded template enables Submit with no
            // combo selection.
            bool csrOk = _submitCsr != null && _submitCsr.Ok;
            bool hasRequester = !string.IsNullOrEmpty(_submitRequesterName);
            bool hasTemplate = _submitCsr?.EmbeddedTemplate != null || _cmbSubmitTemplate.SelectedIndex >= 0;
            bool hasCa = _cmbSubmitCa.SelectedIndex >= 0;
            _btnSubmitRequest.Enabled = csrOk & hasRequester & hasTemplate & hasCa && !_submitReadOnly;
        }

        private void ResetSubmitForm()
        {
            // Clears the request, requester and selections and restores the template combo, but
            // keeps the status label so the last result stays visible.
            _submitCsr = null;
            _submitFilePath = "";
            _submitRequesterName = _submitRequesterDn = _submitRequesterType = "";
            _txtSubmitFile.Clear();
            _rtbSubmitCsr.Clear();
            _txtSubmitRequester.Clear();
            _cmbSubmitTemplate.SelectedIndex = -1;
            _cmbSubmitTemplate.Visible = true;
            _lblSubmitTemplateEmbedded.Visible = false;
            _cmbSubmitCa.SelectedIndex = -1;
            UpdateSubmitButtonState();
        }

        private void _cmbSubmitTemplate_SelectedIndexChanged(object sender, EventArgs e) => UpdateSubmitButtonState();

        private void _cmbSubmitCa_SelectedIndexChanged(object sender, EventArgs e) => UpdateSubmitButtonState();

        private void _btnSubmitBrowse_Click(object sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Select a certificate request",
                Filter = "Certificate requests (*.req;*.csr;*.pem;*.p10;*.txt)|*.req;*.csr;*.pem;*.p10;*.txt|All files (*.*)|*.*"
            };
            // A cancelled dialog leaves the earlier file and CSR in place.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            _submitFilePath = dialog.FileName;
            _txtSubmitFile.Text = _submitFilePath;
            // The inspection result replaces any earlier CSR even if it failed; its Ok flag then
            // keeps Submit disabled.
            _submitCsr = CsrInspector.Inspect(_submitFilePath);
            _rtbSubmitCsr.Text = _submitCsr.PlainText;
            // Filled here too, because a file can be browsed before the panel's VisibleChanged
            // handler has run.
            PopulateSubmitCombos();

            // A template embedded in the request replaces the combo, and the submit then adds no
            // -attrib argument.
            if (_submitCsr.EmbeddedTemplate != null)
            {
                _lblSubmitTemplateEmbedded.Text = "Embedded in request: " + DescribeSubmitTemplate(_submitCsr.EmbeddedTemplate, _submitCsr.EmbeddedTemplateIsOid);
                _lblSubmitTemplateEmbedded.Visible = true;
                _cmbSubmitTemplate.Visible = false;
            }
            else
            {
                _lblSubmitTemplateEmbedded.Visible = false;
                _cmbSubmitTemplate.Visible = true;
            }
            UpdateSubmitButtonState();
        }

        private void _btnSubmitPickRequester_Click(object sender, EventArgs e)
        {
            using var picker = new AdPrincipalPickerDialog();
            // The dialog is themed before it is shown so it matches dark mode.
            if (_userSettings.DarkMode)
                ApplyDarkModeWalk(picker);

            // Cancelling or choosing a blank name keeps the previous requester.
            if (picker.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(picker.SelectedName))
                return;

            _submitRequesterName = picker.SelectedName;
            // A null DN or type is stored as an empty string, so later string building never sees
            // null.
            _submitRequesterDn = picker.SelectedDn ?? "";
            _submitRequesterType = picker.SelectedType ?? "";
            _txtSubmitRequester.Text = _submitRequesterName + "  (" + _submitRequesterType + ")";
            UpdateSubmitButtonState();
        }

        private async void _btnSubmitRequest_Click(object sender, EventArgs e)
        {
            // Repeats the button's checks, since the click handler reads the current state rather
            // than trusting the enabled flag.
            if (_submitCsr == null || !_submitCsr.Ok) return;
            if (_cmbSubmitCa.SelectedItem is not ComboItem caItem) return;

            bool hasEmbedded = _submitCsr.EmbeddedTemplate != null;
            // The combo's short name is used only when the request has no embedded template;
            // otherwise the template stays empty and no attribute is sent.
            string templateCn = hasEmbedded ? "" : (_cmbSubmitTemplate.SelectedItem as ComboItem)?.Value ?? "";
            if (!hasEmbedded && string.IsNullOrEmpty(templateCn)) return;

            // The CSR's common name is preferred for the prompt, falling back to the subject DN
            // when it is blank.
            string subject = string.IsNullOrWhiteSpace(_submitCsr.CommonName) ? _submitCsr.SubjectDn : _submitCsr.CommonName;
            if (MessageBox.Show(this,
                    $"Submit this request to {caItem.Text}?\n\n" +
                    $"Subject: {subject}\n" +
                    $"Requester: {_submitRequesterName} ({_submitRequesterType})\n" +
                    $"Template: {(hasEmbedded ? "(embedded in request)" : templateCn)}\n\n" +
                    "The request will be left PENDING for manual approval under Pending Requests.",
                    "Submit Certificate Request", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;

            // Disabled while certreq runs so the same request cannot be sent twice; it is enabled
            // again after the process returns, whatever the outcome.
            _btnSubmitRequest.Enabled = false;
            _lblSubmitStatus.ForeColor = Color.FromArgb(80, 80, 90);
            _lblSubmitStatus.Text = "Submitting…";

            var args = new List<string> { "-submit", "-q", "-config", caItem.Value };
            if (!hasEmbedded)
            {
                args.Add("-attrib");
                args.Add("CertificateTemplate:" + templateCn);
            }
            args.Add(_submitFilePath);

            // Runs on a pool thread with a 60000 ms timeout and no cancellation, keeping the UI
            // responsive while waiting.
            var (exitCode, lines) = await Task.Run(() => ProcessHelper.RunProcess("certreq", args.ToArray(), 60000, CancellationToken.None));
            string output = string.Join("\n", lines);
            AppLogger.Verbose($"SubmitCertRequest: certreq {string.Join(" ", args)} → exit {exitCode}\n{output}");

            // The request ID is taken from the first "RequestId: <digits>" in the output; without
            // one, "(unknown)" is shown and audited.
            Match match = Regex.Match(output, @"RequestId:\s*(\d+)", RegexOptions.IgnoreCase);
            string requestId = match.Success ? match.Groups[1].Value : "(unknown)";
            // Pending and issued are detected by case-insensitive substrings anywhere in the
            // output, so any line containing "pending" counts.
            bool pending = output.IndexOf("Under Submission", StringComparison.OrdinalIgnoreCase) >= 0
                           || output.IndexOf("Taken Under Submission", StringComparison.OrdinalIgnoreCase) >= 0
                           || output.IndexOf("pending", StringComparison.OrdinalIgnoreCase) >= 0;
            bool issued = output.IndexOf("Issued", StringComparison.OrdinalIgnoreCase) >= 0
                          || output.IndexOf("retrieved", StringComparison.OrdinalIgnoreCase) >= 0;

            // Audited on every outcome; the success flag is exit code zero alone, not the pending
            // or issued text.
            AuditService.Log("SubmitCertRequest", "CA=" + caItem.Text + "; RequestId=" + requestId,
                $"Requester={_submitRequesterName}({_submitRequesterType}); Subject={_submitCsr.SubjectDn}; Template={(hasEmbedded ? "embedded" : templateCn)}; Pending={pending}; Issued={issued}",
                exitCode == 0);

            _btnSubmitRequest.Enabled = true;

            // Checked in order. A non-zero exit counts as a failure only when no pending text
            // appears. Output with "Issued" and no pending text is a warning. Anything else,
            // including exit 0 with neither word, is reported as pending.
            if (exitCode != 0 && !pending)
            {
                _lblSubmitStatus.ForeColor = Color.FromArgb(170, 40, 40);
                _lblSubmitStatus.Text = "Submit failed.";
                MessageBox.Show(this, "Submission failed:\n\n" + output, "Submit Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (issued && !pending)
            {
                _lblSubmitStatus.ForeColor = Color.FromArgb(170, 90, 20);
                _lblSubmitStatus.Text = "CA issued immediately (Request " + requestId + ").";
                MessageBox.Show(this,
                    "The CA ISSUED this certificate immediately (Request ID " + requestId + ") — the template does not require manager approval, so it could not be left pending.\n\n" +
                    "To enforce always-pending submission, enable Manager Approval (Issuance Requirements) on the template.",
                    "Issued (not left pending)", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The form is reset only after a non-failure, so after a failure the user can
                // resubmit with the same inputs.
                ResetSubmitForm();
            }
            else
            {
                _lblSubmitStatus.ForeColor = Color.FromArgb(20, 110, 60);
                _lblSubmitStatus.Text = "Submitted — pending approval (Request " + requestId + ").";
                MessageBox.Show(this,
                    "Request submitted and left PENDING (Request ID " + requestId + ").\n\nApprove or deny it under Operations → Pending Requests.",
                    "Submitted", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ResetSubmitForm();
            }
        }

        private void _pnlSubmitRequest_VisibleChanged(object sender, EventArgs e)
        {
            // Refilled and rechecked each time the panel is shown, because the CA and template
            // lists may have loaded after the panel was built.
            if (_pnlSubmitRequest.Visible)
            {
                PopulateSubmitCombos();
                UpdateSubmitButtonState();
            }
        }

        // ── CRL certificate detail ────────────────────────────────────────────────────

        private static (int, string[]) QueryCaForSerial(CrlListItem item, string serialHex) =>
            ProcessHelper.RunProcess("certutil", new[] { "-config", item.CaConfig, "-view", "-restrict", "SerialNumber=" + serialHex, "-out", "RequestID,RequesterName,CommonName,DistinguishedName,CertificateTemplate,SerialNumber,NotBefore,NotAfter,Disposition,RevokedWhen,RevokedReason,CertificateHash", "csv" }, 120000, CancellationToken.None);

        private static void PositionCrlDetailCloseButton(Button btnClose, Panel pnlBtn)
        {
            // Keeps the close button 14 px from the panel's right edge and 8 px from its top,
            // based on the panel's current width.
            btnClose.Location = new Point(pnlBtn.Width - btnClose.Width - 14, 8);
        }

        // ── Review CRL ────────────────────────────────────────────────────────────────

        /// <summary>
        /// Revoked serials known to the CA database, keyed by normalized serial. Uses the
        /// synced database search when available, else a certutil view of the CA.
        /// </summary>
        private async Task<Dictionary<string, (DateTime? NotAfter, bool ExistsOnCa, bool InDb)>> LoadRevokedMapAsync(CrlListItem item)
        {
            // Keys are normalized serials compared without regard to case, so hex letter case does
            // not affect matching.
            var map = new Dictionary<string, (DateTime? NotAfter, bool ExistsOnCa, bool InDb)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Uses the synced database search when it reports itself available; otherwise it
                // queries the CA through certutil, and only if the item has a CA config.
                if (CaSyncQueryService.IsDbSearchAvailable())
                {
                    var search = await CaSyncQueryService.SearchAsync(new List<SearchFilter>(), "Disposition=21", true, CancellationToken.None);
                    foreach (CertSearchResult result in search.Results)
                    {
                        // The sync service keys a CA's rows by its server (PkiServers), as the live search reads them.
                        if (!string.IsNullOrEmpty(item.CaName)
                            && !string.Equals(result.CaName, item.CaName, StringComparison.OrdinalIgnoreCase)
                            && !_caList.Any(c => string.Equals(c.CAName, item.CaName, StringComparison.OrdinalIgnoreCase) && string.Equals(c.ServerName, result.CaName, StringComparison.OrdinalIgnoreCase))
                            && _caList.Any(c => string.Equals(c.CAName, item.CaName, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        // Rows whose serial normalizes to an empty string are dropped; a later row
                        // with the same serial overwrites an earlier one.
                        string serial = CrlInspector.NormalizeSerial(result.SerialNumber);
                        if (serial.Length == 0) continue;

                        // A NotAfter that does not parse is stored as null, which the grid shows
                        // as "(unknown)".
                        DateTime? notAfter = DateTime.TryParse(result.NotAfter, out DateTime parsed) ? parsed : null;
                        map[serial] = (notAfter, result.ExistsOnCa, true);
                    }
                }
                else if (!string.IsNullOrEmpty(item.CaConfig))
                {
                    // The exit code is discarded; only the output lines are parsed, so a failed
                    // query simply yields no rows.
                    var (_, lines) = await Task.Run(() => ProcessHelper.RunProcess("certutil",
                        new[] { "-config", item.CaConfig, "-view", "-restrict", "Disposition=21", "-out", "SerialNumber,NotAfter", "csv" },
                        120000, CancellationToken.None));

                    bool header = true;
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // Pulls each double-quoted CSV field and turns doubled quotes into single
                        // ones; unquoted text is not captured.
                        List<string> fields = Regex.Matches(line, "\"((?:[^\"]|\"\")*)\"")
                            .Cast<Match>().Select(m => m.Groups[1].Value.Replace("\"\"", "\""))
                            .ToList();
                        // Lines with fewer than two quoted fields are skipped, and the first line
                        // with two or more is taken as the column header.
                        if (fields.Count < 2) continue;

                        if (header)
                        {
                            header = false;
                            continue;
                        }

                        string serial = CrlInspector.NormalizeSerial(fields[0]);
                        if (serial.Length == 0) continue;

                        DateTime? notAfter = DateTime.TryParse(fields[1], out DateTime parsed) ? parsed : null;
                        // Rows read straight from the CA are marked as present on the CA.
                        map[serial] = (notAfter, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged; entries added before it are still returned, so the
                // map can be partial.
                AppLogger.Verbose("ReviewCRL LoadRevokedMap failed: " + ex.Message);
            }

            return map;
        }

        private void RenderReviewCrlRows()
        {
            // Cleared first, so with no parsed CRL the grid is left empty.
            _gridReviewCrl.Rows.Clear();
            if (_reviewCrl == null) return;

            foreach (CrlRevokedEntry entry in _reviewCrl.Entries)
            {
                // Column values: a MinValue revocation date shows "?", an empty reason "—", and a
                // null NotAfter "(unknown)". The database column shows Yes, Deleted or No, and
                // status puts Expired ahead of Valid or Not in DB.
                int index = _gridReviewCrl.Rows.Add(
                    entry.SerialHex,
                    entry.RevocationDate == DateTime.MinValue ? "?" : entry.RevocationDate.ToString("yyyy-MM-dd"),
                    string.IsNullOrEmpty(entry.Reason) ? "—" : entry.Reason,
                    entry.NotAfter?.ToString("yyyy-MM-dd") ?? "(unknown)",
                    entry.InDb ? (entry.ExistsOnCa ? "Yes" : "Deleted") : "No",
                    entry.Expired ? "Expired" : entry.InDb ? "Valid" : "Not in DB");

                // Rows known to the database but gone from the CA get a distinct text color.
                if (entry.InDb && !entry.ExistsOnCa)
                    _gridReviewCrl.Rows[index].DefaultCellStyle.ForeColor = Color.FromArgb(150, 90, 30);
            }
        }

        private async Task ShowReviewCrlAsync(CrlListItem item)
        {
            // Set before any await, so it marks this call as the current request.
            _reviewCrlItem = item;
            _lblReviewCrlTitle.Text = item.IsDelta ? "Review CRL — " + item.CaName + " (delta)" : "Review CRL — " + item.CaName;
            _lblReviewCrlMeta.Text = "Parsing…";
            _gridReviewCrl.Rows.Clear();

            // Parsing runs on the UI thread; a parse error stops here without querying the CA
            // database.
            _reviewCrl = CrlInspector.Parse(item.Crl);
            if (!_reviewCrl.Ok)
            {
                _lblReviewCrlMeta.Text = "Could not parse this CRL: " + _reviewCrl.ParseError;
                return;
            }

            string deltaPrefix = _reviewCrl.IsDelta ? "Delta CRL (changes since base) · " : "";
            string crlNumber = _reviewCrl.CrlNumber.HasValue ? $"   ·   CRL #{_reviewCrl.CrlNumber}" : "";
            _lblReviewCrlMeta.Text = $"{deltaPrefix}Issuer: {_reviewCrl.Issuer}   ·   This update: {_reviewCrl.ThisUpdate:yyyy-MM-dd}   ·   " +
                                     $"Next update: {_reviewCrl.NextUpdate?.ToString("yyyy-MM-dd") ?? "—"}   ·   {_reviewCrl.Entries.Count} revoked{crlNumber}";
            // The first render shows the CRL contents at once, before the slower database lookup.
            RenderReviewCrlRows();

            _lblReviewCrlStatus.Text = "Cross-referencing CA database…";
            var revoked = await LoadRevokedMapAsync(item);
            // If another CRL was selected during the lookup, this result is dropped so it cannot
            // overwrite the newer panel.
            if (!ReferenceEquals(_reviewCrlItem, item)) return;

            foreach (CrlRevokedEntry entry in _reviewCrl.Entries)
            {
                // Matches only when SerialHex has the form NormalizeSerial produces, apart from
                // letter case.
                if (revoked.TryGetValue(entry.SerialHex, out var known))
                {
                    entry.NotAfter = known.NotAfter;
                    entry.ExistsOnCa = known.ExistsOnCa;
                    entry.InDb = known.InDb;
                }
                else
                {
                    // Unmatched entries are explicitly reset, so flags from an earlier enrichment
                    // do not linger.
                    entry.InDb = false;
                    entry.ExistsOnCa = false;
                }
            }

            // An empty map gives the same message whether the CA had no matching rows or the
            // lookup failed.
            _lblReviewCrlStatus.Text = revoked.Count == 0 ? "No CA DB data (CRL shown without expiry enrichment)." : "";
            RenderReviewCrlRows();
        }

        private void OpenSelectedCrlEntry()
        {
            if (_reviewCrlItem == null || _gridReviewCrl.CurrentRow == null) return;

            // The serial comes from the grid's Serial column; the matching entry may be null and
            // is passed on as such.
            if (_gridReviewCrl.CurrentRow.Cells["Serial"].Value is not string serial || string.IsNullOrWhiteSpace(serial))
                return;

            CrlRevokedEntry? entry = _reviewCrl?.Entries.FirstOrDefault(x => string.Equals(x.SerialHex, serial, StringComparison.OrdinalIgnoreCase));
            ShowCrlCertDetail(_reviewCrlItem, serial, entry);
        }

        private void _gridReviewCrl_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A row index of -1 means a header cell was double-clicked, which opens nothing.
            if (e.RowIndex >= 0)
                OpenSelectedCrlEntry();
        }

        private void _gridReviewCrl_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A right click selects the clicked row and makes it current, so a context menu
            // command acting through CurrentRow targets that row.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                _gridReviewCrl.ClearSelection();
                _gridReviewCrl.Rows[e.RowIndex].Selected = true;
                _gridReviewCrl.CurrentCell = _gridReviewCrl.Rows[e.RowIndex].Cells["Serial"];
            }
        }

        private void ReviewCrlDetails_Click(object sender, EventArgs e) => OpenSelectedCrlEntry();

        private async void _lstReviewCrls_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Guards against an index outside _reviewCrlItems, such as while both lists are being
            // rebuilt.
            if (_lstReviewCrls.SelectedIndex < 0 || _lstReviewCrls.SelectedIndex >= _reviewCrlItems.Count)
                return;

            await ShowReviewCrlAsync(_reviewCrlItems[_lstReviewCrls.SelectedIndex]);
        }

        private async Task LoadReviewCrlsAsync()
        {
            // A load already in progress makes this call return at once rather than wait for it.
            if (_reviewCrlsLoading) return;

            _reviewCrlsLoading = true;
            try
            {
                _lblReviewCrlListHeader.Text = "  Loading CRLs…";
                _lblReviewCrlMeta.Text = "Fetching CRLs from the monitored CAs…";
                AppLogger.Verbose($"ReviewCRL: LoadCrls start — {_caList.Count} known CA(s)");

                // Fetched on a pool thread; the list controls are updated only after the await.
                List<CrlListItem> items = await Task.Run(() => FetchAllCaCrls());

                // Both lists are rebuilt in the same order so their indexes keep matching.
                _reviewCrlItems.Clear();
                _lstReviewCrls.Items.Clear();
                foreach (CrlListItem crl in items)
                {
                    _reviewCrlItems.Add(crl);
                    _lstReviewCrls.Items.Add(crl.Label);
                }

                _lblReviewCrlListHeader.Text = $"  Published CRLs ({_reviewCrlItems.Count})";
                _reviewCrlsLoaded = _reviewCrlItems.Count > 0;

                if (_reviewCrlItems.Count == 0)
                    _lblReviewCrlMeta.Text = "No CRLs found via the known CAs' publication paths (CDP) or the AD CN=CDP container. " +
                                             "Check that the CAs are reachable and that their CRL Distribution Points are HTTP or AD-published. " +
                                             "Verbose logging records the per-CA result.";
            }
            finally
            {
                // The flag is cleared even if fetching throws; the exception still passes to
                // whoever awaits the task.
                _reviewCrlsLoading = false;
            }
        }

        private void EnsureReviewCrlsLoaded()
        {
            // Starts a load only if nothing is loaded or loading; the task is not awaited.
            if (!_reviewCrlsLoaded && !_reviewCrlsLoading)
                _ = LoadReviewCrlsAsync();
        }

        /// <summary>
        /// Refresh ignores the loaded flag but is still blocked while a load is running.
        /// </summary>
        private void _btnRefreshCrlList_Click(object sender, EventArgs e) => _ = LoadReviewCrlsAsync();
    }

}
