using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
 

        // ── Submit tab ────────────────────────────────────────────────────────────

        private Panel BuildTabOpsSubmitRequest()
        {
            var tab = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = ClrBackground,
                AutoScroll = true,
                Padding    = new Padding(20),
            };

            // These locals are captured by every handler below and make up the tab's state.
            // Requester values picked before any file is loaded are copied onto the request once a
            // file is parsed.
            bool subReadOnly  = _licenseStatus == AppSettings.LicenseStatus.Expired;
            // Stays null until a file parses. A parse failure leaves the previous request in
            // place.
            CertRequest? csr  = null;
            string       filePath     = "";
            string       requesterName = "";
            string       requesterDn   = "";
            string       requesterType = "";

            var lblTitle = new Label
            {
                Text = "Submit a Certificate Request", Location = new Point(0, 0), AutoSize = true,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(25, 70, 155)
            };

            var lblFile = new Label { Text = "Request file:", Location = new Point(0, 44), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            var txtFile = new TextBox { Location = new Point(150, 40), Width = 470, ReadOnly = true };
            var btnBrowse = new Button
            {
                Text = "Browse…", Location = new Point(630, 39), Width = 90, Height = 26,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(60, 100, 160), ForeColor = Color.White
            };
            btnBrowse.FlatAppearance.BorderSize = 0;

            var lblDecoded = new Label
            {
                Text = "Decoded request:", Location = new Point(0, 78), AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            var rtfDecoded = new RichTextBox
            {
                Location = new Point(0, 100), Width = 720, Height = 240,
                ReadOnly = true, Font = new Font("Consolas", 9f),
                BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle
            };

            var lblReq = new Label
            {
                Text = "Requested by / for (AD):", Location = new Point(0, 356), AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            var txtReq = new TextBox { Location = new Point(200, 352), Width = 330, ReadOnly = true };
            var btnReq = new Button
            {
                Text = "Select…", Location = new Point(540, 351), Width = 90, Height = 26,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(60, 100, 160), ForeColor = Color.White
            };
            btnReq.FlatAppearance.BorderSize = 0;
            

            var lblTmpl = new Label
            {
                Text = "Certificate template:", Location = new Point(0, 392), AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            var cmbTmpl = new ComboBox { Location = new Point(200, 388), Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };
            var lblTmplEmbedded = new Label { Location = new Point(200, 392), AutoSize = true, ForeColor = Color.FromArgb(40, 110, 60), Font = new Font("Segoe UI", 9f, FontStyle.Italic), Visible = false };

            var lblCa = new Label
            {
                Text = "Submit to CA:", Location = new Point(0, 428), AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            var cmbCa = new ComboBox { Location = new Point(200, 424), Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };

            var btnSubmit = new Button
            {
                Text = "Submit (leave pending)", Location = new Point(0, 468), Width = 200, Height = 32,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(20, 110, 60), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold), Enabled = false
            };
            btnSubmit.FlatAppearance.BorderSize = 0;

            var lblStatus = new Label
            {
                Location = new Point(210, 476), AutoSize = true,
                Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(80, 80, 90)
            };

            tab.Controls.AddRange(new Control[]
            {
                lblTitle, lblFile, txtFile, btnBrowse, lblDecoded, rtfDecoded,
                lblReq, txtReq, btnReq, lblTmpl, cmbTmpl, lblTmplEmbedded, lblCa, cmbCa, btnSubmit, lblStatus
            });

            // nested: keep the request's template in sync with the selected template
            cmbTmpl.SelectedIndexChanged += (s, e) =>
            {
                // The combo selection is the only route by which a user-chosen template reaches
                // the request object. The submit call later passes csr.CertTemplate as the
                // template override.
                if (csr != null && cmbTmpl.SelectedItem is string t) csr.CertTemplate = t;
            };

            // nested: fetch allowed templates from the chosen CA
            cmbCa.SelectedIndexChanged += (s, e) =>
            {
                // Clear first so templates from the previously selected CA never remain listed
                // under a different CA.
                cmbTmpl.Items.Clear();
                if (cmbCa.SelectedItem is not CaInfo ca || string.IsNullOrWhiteSpace(ca.CAConfig))
                    return;
                try
                {
                    foreach (var name in CaConfigService.QueryTemplates(ca.CAConfig, false))
                        cmbTmpl.Items.Add(name);
                    if (cmbTmpl.Items.Count > 0) cmbTmpl.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not load templates: {ex.Message}\n\nYou can still type a template name manually.",
                        "Template Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // After a load failure, the list switches to an editable drop-down so a
                    // template name can be typed. It is never switched back to DropDownList in
                    // this method.
                    cmbTmpl.DropDownStyle = ComboBoxStyle.DropDown;
                }
                // If no templates came back and the request carries no embedded template, show the
                // request's own template name as the combo text.
                if (csr != null && !csr.TemplateEmbedded && cmbTmpl.Items.Count == 0)
                    cmbTmpl.Text = csr.CertTemplate;
            };

            btnBrowse.Click += (s, e) =>
            {
                string? path = PickFile("CertReq files|*.req;*.p10;*.pem;*.crs;*.csr;*.tmp;*.txt|All files|*.*");
                if (path == null) return;

                if (!File.Exists(path))
                {
                    MessageBox.Show($"File not found:\n{path}", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Size limits are checked before parsing. Zero bytes is rejected, and so is
                // anything above 64 * 1024 = 65,536 bytes; 65,536 is accepted.
                long size = new FileInfo(path).Length;
                if (size == 0)
                {
                    MessageBox.Show($"The selected file is empty (0 bytes):\n{path}\n\nPlease select a valid certificate request file.",
                        "Empty File", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (size > 64 * 1024)
                {
                    MessageBox.Show($"The selected file is unusually large ({size:N0} bytes).\n\nCertificate requests are typically under 4 KB. Please verify you selected the correct file:\n{path}",
                        "File Too Large", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The path is recorded and shown before parsing. If parsing then fails, filePath
                // still names this file.
                filePath    = path;
                txtFile.Text = path;
                try
                {
                    // Requester values chosen earlier are copied onto the freshly parsed request,
                    // because the request object is replaced on every browse.
                    csr         = CertRequest.FromFile(path);
                    csr.RequesterName = requesterName;
                    csr.RequesterDn   = requesterDn;
                    csr.RequesterType = requesterType;
                    // A validation exception lands in the catch below, so the decoded view shows
                    // the error text instead of the request.
                    SsscCryptoService.ValidateCsr(csr.RawPem, info: null);
                    rtfDecoded.Text = csr.ToDecodedText();

                    // Template state is rebuilt for each new file, so a template from the previous
                    // request never carries over.
                    cmbTmpl.Items.Clear();
                    lblTmplEmbedded.Visible = false;
                    // With an embedded template, the combo is hidden and a label takes its exact
                    // position and width. The single item added keeps the combo's item count
                    // non-zero, so the text fallback below is skipped.
                    if (csr.TemplateEmbedded)
                    {
                        cmbTmpl.Visible = false;
                        lblTmplEmbedded.Text = $"Embedded in CSR: {csr.CertTemplate}";
                        lblTmplEmbedded.Location = cmbTmpl.Location;
                        lblTmplEmbedded.Width = cmbTmpl.Width;
                        lblTmplEmbedded.Visible = true;
                        cmbTmpl.Items.Add(csr.CertTemplate);
                    }
                    else if (cmbCa.SelectedItem is CaInfo selCa && !string.IsNullOrWhiteSpace(selCa.CAConfig))
                    {
                        foreach (var name in CaConfigService.QueryTemplates(selCa.CAConfig, false))
                            cmbTmpl.Items.Add(name);
                        if (cmbTmpl.Items.Count > 0) cmbTmpl.SelectedIndex = 0;
                    }

                    // If still no templates, fall back to the name read from the request itself.
                    if (cmbTmpl.Items.Count == 0)
                        cmbTmpl.Text = csr.CertTemplate;

                    Log($"Request file selected: {path}");
                    Log($"Subject: {csr.Subject}");
                    Log($"Key: {csr.KeyType} {csr.KeyLength} bits");
                    Log($"Request type: {csr.RequestId}");
                    Log($"Certificate template: {csr.CertTemplate}");
                }
                catch (Exception ex)
                {
                    rtfDecoded.Text = $"Unable to parse the CSR file.\n{ex.Message}";
                    Log($"Request file could not be parsed: {ex.Message}");
                }
                // Submit is enabled on both the success and the parse-failure paths of this
                // handler.
                btnSubmit.Enabled = true;
            };

            btnReq.Click += (s, e) =>
            {
                // The picker returns name, DN and requester type together. Nothing changes if it
                // is cancelled.
                if (!ShowRequesterPicker(out string n, out string dn, out string rt)) return;
                // The requester is stored in two places: in the captured locals, for requests
                // loaded later, and on the current request, if one exists.
                requesterName  = txtReq.Text = n;
                requesterDn    = dn;
                requesterType  = rt;
                if (csr != null)
                {
                    csr.RequesterName = n;
                    csr.RequesterDn   = dn;
                    csr.RequesterType = rt;
                }
                Log($"Requester set to: {n}");
            };

            btnSubmit.Click += (s, e) =>
            {
                Log($"Submit button clicked. Selected file: {filePath}");
                // The embedded label is visible only for requests with an embedded template. In
                // that case the request's own template is kept and the combo is ignored.
                if (lblTmplEmbedded.Visible && csr != null)
                {
                    csr.CertTemplate = csr.TemplateEmbedded ? csr.CertTemplate : (cmbTmpl.SelectedItem as string ?? "");
                }
                // Checks run in this order: template, then requester, then CA. Each one stops the
                // submit with a warning before any button is disabled.
                if (!csr!.TemplateEmbedded && string.IsNullOrWhiteSpace(csr!.CertTemplate))
                {
                    MessageBox.Show("Please select a certificate template before submitting.",
                        "Template Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Name and type are both required. The DN is not checked.
                if (string.IsNullOrWhiteSpace(csr!.RequesterName) || string.IsNullOrWhiteSpace(csr!.RequesterType))
                {
                    MessageBox.Show("Please select the requester using the \"Select…\" button before submitting.",
                        "Requester Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var ca = cmbCa.SelectedItem as CaInfo;
                if (ca == null || string.IsNullOrWhiteSpace(ca.CAConfig))
                {
                    Log("Submit failed: no CA selected.");
                    MessageBox.Show("Please select a destination CA before submitting.",
                        "CA Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Both buttons are disabled during submission. They are re-enabled at the end
                // whether the submit succeeded or failed.
                btnSubmit.Enabled    = false;
                btnBrowse.Enabled    = false;
                lblStatus.ForeColor  = Color.FromArgb(80, 80, 90);
                lblStatus.Text       = $"Submitting to {ca.CAName}…";

                // Only the file name and the request's PEM text are handed to the submission
                // service, not the full path.
                var file = new CertDistributionService.ReceivedCsrFile
                {
                    FileName = Path.GetFileName(filePath),
                    RawPem   = csr.RawPem
                };

                // The requester values passed here come from the captured locals rather than from
                // the request object. The template comes from the request, so a combo change made
                // after loading is included.
                var (ok, newPath, reqId, attrCol, attrValue, resultMsg, errorList) =
                    CaSubmissionService.SubmitToCaAttributed(file, ca.CAConfig, "",
                                                            requesterName, requesterDn, requesterType,
                                                            templateOverride: csr?.CertTemplate,
                                                            removeSource: false);

                if (ok)
                {
                    // Failure to delete the file is ignored and does not turn a successful submit
                    // into a failure.
                    try { File.Delete(file.FullPath); } catch { /* non-fatal */ }

                    lblStatus.ForeColor = Color.FromArgb(20, 110, 60);
                    // The "saved as" part is added to the status only when the service returned a
                    // path.
                    lblStatus.Text      = string.IsNullOrEmpty(newPath)
                        ? $"Submitted to {ca.CAName} — {resultMsg}"
                        : $"Submitted to {ca.CAName} — {resultMsg}, saved as {newPath}";

                    Log($"Submit succeeded to {ca.CAName}, template '{csr.CertTemplate}'. Result: {resultMsg}");
                    StatusCode = $"Certificate request submitted to {ca.CAName}";

                    MessageBox.Show(
                        $"Certificate request was sent to {ca.CAName} and saved as {newPath} for reference.\n\nPlease contact a CA operator if you need to expedite the approval process.",
                        "LORDALIN",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    lblStatus.ForeColor = Color.FromArgb(180, 40, 40);
                    lblStatus.Text      = $"Failed — {resultMsg}";
                    Log($"Submit failed: {resultMsg}");
                    var detail = new StringBuilder(resultMsg);
                    if (errorList != null)
                    {
                        // Only entries flagged HasError are listed. Each one is shown with its
                        // index and column.
                        foreach (var err in errorList.Where(x => x.HasError))
                            detail.AppendLine($"\n[{err.Index}] {err.Column}: {err.ErrorText}");
                    }
                    MessageBox.Show(detail.ToString(), "Submit Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                btnSubmit.Enabled = true;
                btnBrowse.Enabled = true;
            };

            tab.VisibleChanged += (s, e) =>
            {
                // The tab reloads its CA list every time it becomes visible, and does nothing when
                // it is hidden.
                if (!tab.Visible) return;
                cmbCa.Items.Clear();
                // AD entries and CAs without a config string are left out, because a submit needs
                // a config string.
                foreach (var c in _caList.Where(c => !c.IsAd && !string.IsNullOrWhiteSpace(c.CAConfig)))
                    cmbCa.Items.Add(c);
                // The remembered index is clamped to the last item. For example, an index of 5
                // with 3 CAs selects index 2. With no CAs, Math.Min yields -1, which leaves
                // nothing selected.
                if (_lastSelectedCa > 0)
                    cmbCa.SelectedIndex = Math.Min(_lastSelectedCa, cmbCa.Items.Count - 1);
                else if (cmbCa.Items.Count > 0)
                    cmbCa.SelectedIndex = 0;
            };

            return tab;
        }

        // ══════════════════════════════════════════════════════════════════════
        // Ops — Review CRL
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Discovers every distinct HTTP CRL distribution URL stamped in the
        /// AD enterprise CA certificates and configured on the managed CAs,
        /// downloads those CRLs, adds the base and delta CRLs published in
        /// AD's CN=CDP container, and returns the base CRLs followed by the
        /// delta CRLs, deduplicated by issuer.
        /// </summary>

        private List<CrlListItem> FetchAllCaCrls()
        {
            // Base and delta CRLs are stored separately, each keyed case-insensitively, so a base
            // CRL and a delta CRL with the same key never replace each other.
            var byIssuer = new Dictionary<string, CrlListItem>(StringComparer.OrdinalIgnoreCase);
            var byDelta  = new Dictionary<string, CrlListItem>(StringComparer.OrdinalIgnoreCase);
            // A case-insensitive set, so the same URL found in a CA certificate and in a CA's
            // configuration is downloaded only once.
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (byte[] certDer in LdapService.GetAdCaCertificates())
            {
                try
                {
                    // Each certificate is parsed on its own, so one bad certificate only skips its
                    // own URLs.
                    using var cert = new X509Certificate2(certDer);
                    foreach (string url in PkiChainService.ExtractCDPUrls(cert))
                        tried.Add(url);
                }
                catch (Exception ex)
                {
                    AppLogger.Verbose("ReviewCRL: CA-cert CDP extract failed: " + ex.Message);
                }
            }

            foreach (var ca in _caList.Where(c => !string.IsNullOrWhiteSpace(c.CAConfig)))
            {
                try
                {
                    // Only entries starting with "http" are kept from the configured list. A
                    // failure on one CA is logged, and the remaining CAs are still read.
                    foreach (string url in PkiChainService.GetConfiguredStampedUrls(ca, true).Item2
                                 .Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                        tried.Add(url);
                }
                catch (Exception ex)
                {
                    AppLogger.Verbose("ReviewCRL: [" + ca.CAName + "] configured CDP read failed: " + ex.Message);
                }
            }

            AppLogger.Verbose($"ReviewCRL: {tried.Count} distinct HTTP CDP URL(s) discovered.");

            foreach (string url in tried)
            {
                // URLs ending in .crt or .cer are skipped.
                if (url.EndsWith(".crt", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(".cer", StringComparison.OrdinalIgnoreCase))
                    continue; // CA cert fetch, not a CRL
                // URL-sourced CRLs get an empty CA name, while CRLs from the directory below get
                // an empty URL. The helper receives whichever source is known.
                AddCrlsToLists(PkiChainService.TryDownloadCrl(url), url, "", ref byIssuer, ref byDelta);
            }

            // Also read the base and delta CRLs AD publishes in its
            // CN=CDP container.
            try
            {
                // Both directory queries sit in one try block. If either one throws, neither set
                // of directory CRLs is added, but the URL downloads already collected are kept.
                var adBase  = LdapService.GetPublishedCrls();
                var adDelta = LdapService.GetPublishedDeltaCrls();
                AppLogger.Verbose($"ReviewCRL: AD CN=CDP container returned {adBase.Count} base + {adDelta.Count} delta CRL object(s).");
                foreach (var (_, _, crlDer, caName) in adBase)
                    AddCrlsToLists(crlDer, "", caName, ref byIssuer, ref byDelta);
                foreach (var (_, _, crlDer, caName) in adDelta)
                    AddCrlsToLists(crlDer, "", caName, ref byIssuer, ref byDelta);
            }
            catch (Exception ex)
            {
                AppLogger.Verbose("ReviewCRL: AD-CDP supplement failed: " + ex.Message);
            }

            // Base CRLs come first and delta CRLs after them, each sorted by CA name ignoring
            // case, so the list order is stable across refreshes.
            var deduped = byIssuer.Values.OrderBy(i => i.CaName, StringComparer.OrdinalIgnoreCase)
                .Concat(byDelta.Values.OrderBy(i => i.CaName, StringComparer.OrdinalIgnoreCase))
                .ToList();
            AppLogger.Verbose($"ReviewCRL: {byIssuer.Count} base + {byDelta.Count} delta CRL(s) after dedup by issuer.");
            return deduped;
        }

        /// <summary>
        /// Shows a dialog for a revoked serial: the CRL revocation details
        /// followed by the certificate's row from the issuing CA's database
        /// (certutil -view), when the CRL is matched to a managed CA.
        /// </summary>
        private async Task ShowCrlCertDetail(CrlListItem item, string serialHex, CrlRevokedEntry? entry)
        {
            var head = new StringBuilder();
            head.AppendLine($"Serial number : {serialHex}");
            if (entry != null)
            {
                // DateTime.MinValue is treated as "no date" and printed as "?".
                head.AppendLine($"Revoked on    : {(entry.RevocationDate == DateTime.MinValue ? "?" : entry.RevocationDate.ToString("yyyy-MM-dd HH:mm"))}");
                if (!string.IsNullOrEmpty(entry.Reason))
                    head.AppendLine($"Reason        : {entry.Reason}");
                if (entry.NotAfter.HasValue)
                    head.AppendLine($"Expires (DB)  : {entry.NotAfter:yyyy-MM-dd}");
            }
            // The config string is shown only when the CRL matched a managed CA. When it is empty,
            // the database lookup is skipped.
            head.AppendLine($"Issuing CA    : {item.CaName}" + (string.IsNullOrEmpty(item.CaConfig) ? "" : "  (" + item.CaConfig + ")"));
            head.AppendLine(new string('-', 60));
            string body;
            if (string.IsNullOrEmpty(item.CaConfig))
            {
                body = "CA database lookup unavailable: this CRL is not matched to a managed CA.";
            }
            else
            {
                try
                {
                    // The database query runs off the UI thread. A non-zero exit prints the raw
                    // output lines instead of the formatted row.
                    var (exitCode, lines) = await Task.Run(() => CaConfigService.QueryIssuedGroupedRow(item.CaConfig, serialHex));
                    body = exitCode == 0
                        ? FormatCertutilCsv(lines)
                        : $"certutil -view returned exit {exitCode}:\n" + string.Join("\n", lines);
                }
                catch (Exception ex)
                {
                    body = "CA database lookup failed: " + ex.Message;
                }
            }

            using var dlg = new Form
            {
                Text            = "Revoked Certificate — " + serialHex,
                StartPosition   = FormStartPosition.CenterParent,
                Size            = new Size(780, 620),
                MinimumSize     = new Size(520, 360),
                ShowIcon        = false,
                ShowInTaskbar   = false,
                BackColor       = Color.White,
            };
            var txt = new TextBox
            {
                Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = new Font("Consolas", 9.5f), BackColor = Color.White,
                Text = head.ToString() + body,
            };
            var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.FromArgb(245, 247, 252) };
            var btnClose = new Button
            {
                Text = "Close", Width = 96, Height = 30, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(120, 120, 120), ForeColor = Color.White,
                DialogResult = DialogResult.OK,
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // Centres the button horizontally and reruns on every resize. For example, a 700-pixel
            // panel gives x = (700 - 96) / 2 = 302.
            void Reposition() => btnClose.Location = new Point((pnlBtn.Width - btnClose.Width) / 2, 8);
            Reposition();
            pnlBtn.Resize += (s, e) => Reposition();
            pnlBtn.Controls.Add(btnClose);
            dlg.Controls.Add(txt);
            dlg.Controls.Add(pnlBtn);
            dlg.AcceptButton = btnClose;
            // Dark mode is applied after all controls are added, so the walk reaches each of them.
            if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Turns certutil -view CSV output into one "header : value" line per
        /// column of the first data row, skipping empty values.
        /// </summary>
        private static string FormatCertutilCsv(string[] lines)
        {
            // Each line is split into double-quoted fields, and a doubled quote inside a field
            // becomes a single quote. Lines with no quoted field are dropped.
            var rows = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l =>
                Regex.Matches(l, "\"((?:[^\"]|\"\")*)\"").Cast<Match>().Select(m => m.Groups[1].Value.Replace("\"\"", "\"")).ToList()
            ).Where(f => f.Count > 0).ToList();

            // Row 0 holds the headers and row 1 the first data row. Anything past row 1 is
            // ignored.
            if (rows.Count < 2) return "No matching certificate row found in the CA database for this serial.";

            var headers = rows[0];
            var values  = rows[1];
            // Headers are padded to the longest one so the colons line up. With "Serial Number"
            // (13 characters) and "Issued", "Issued" is padded to 13.
            int width   = headers.Count > 0 ? headers.Max(h => h.Length) : 0;
            var sb      = new StringBuilder();
            // The loop stops at whichever row is shorter, so a short data row never indexes past
            // its own end.
            for (int i = 0; i < headers.Count && i < values.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(values[i])) continue; // skip empty
                sb.AppendLine($"{headers[i].PadRight(width)} : {values[i]}");
            }
            return sb.Length > 0 ? sb.ToString() : "Row found but all columns were empty.";
        }

        private Panel BuildTabOpsReviewCRL()
        {
            var tab = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            var crlItems = new List<CrlListItem>();
            // Both fields are set by the list selection. Double-click and the context menu read
            // them to find the CA and the revocation entry.
            CrlListItem? currentItem = null; // the CRL behind the revoked-cert rows currently shown
            X509CertificateRevocationList? currentCrl = null; // kept so double-click can find the row's revocation entry
            // loading blocks a second fetch while one is running. loaded is reset by Refresh.
            bool loaded = false, loading = false;

            // ── List panel (left) ─────────────────────────────────────────
            var pnlList = new Panel { Dock = DockStyle.Left, Width = 250, BackColor = ClrBtnBlue, AutoScroll = true };
            var pnlDivider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Color.FromArgb(200, 210, 230) };
            var lstCrls = new ListBox
            {
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f),
                BorderStyle = BorderStyle.None,
                BackColor = ClrBtnBlue, ForeColor = Color.White,
                IntegralHeight = false
            };
            var lblListHdr = new Label
            {
                Dock = DockStyle.Top, Height = 34, Text = "  Published CRLs",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White, BackColor = Color.FromArgb(18, 60, 120)
            };
            pnlList.Controls.Add(lstCrls);
            pnlList.Controls.Add(lblListHdr);

            // ── Right panel — header + grid ───────────────────────────────
            var pnlRight = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

            var hdrPanel = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = ClrBackground, Padding = new Padding(16, 10, 16, 0) };
            var lblTitle = new Label
            {
                Text = "Review CRL", Location = new Point(16, 6), AutoSize = true,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(25, 70, 155)
            };
            var lblMeta = new Label { Location = new Point(18, 38), AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(70, 70, 90) };
            var lblStatus = new Label
            {
                Location = new Point(430, 8), AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(110, 110, 130)
            };
            var btnRefresh = new Button
            {
                Text = "  ↻  Refresh", Location = new Point(620, 4), Width = 110, Height = 26,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(60, 100, 160),
                ForeColor = Color.White, Font = new Font("Segoe UI", 9f)
            };
            btnRefresh.FlatAppearance.BorderSize = 0;

            var lblHint = new Label
            {
                Text = "Double-click a row (or right-click → Open) to view the full certificate record from the CA / sync database.",
                Location = new Point(18, 62),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(110, 110, 130)
            };

            hdrPanel.Controls.AddRange(new Control[] { lblTitle, lblMeta, lblStatus, btnRefresh, lblHint });

            var grid = MakeGrid();
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Serial", HeaderText = "Serial Number", FillWeight = 26, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Revoked", HeaderText = "Revoked On", FillWeight = 16, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Reason", HeaderText = "Reason", FillWeight = 20, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Expiry", HeaderText = "Expires (DB)", FillWeight = 16, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InDb", HeaderText = "In CA DB", FillWeight = 10, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Stat", HeaderText = "Status", FillWeight = 12, ReadOnly = true });

            pnlRight.Controls.Add(grid);
            pnlRight.Controls.Add(hdrPanel);

            tab.Controls.Add(pnlRight);
            tab.Controls.Add(pnlDivider);
            tab.Controls.Add(pnlList);

            // Double-click / right-click → Open certificate… shows the CA's
            // record for the selected serial.
            grid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) return;
                // An empty serial cell does nothing.
                string serial = Convert.ToString(grid.Rows[e.RowIndex].Cells["Serial"].Value) ?? "";
                if (string.IsNullOrEmpty(serial)) return;
                // The entry is looked up ignoring case. It may be null when no CRL is loaded or
                // the serial is not found, and the dialog then prints only the serial and CA
                // lines.
                var entry = currentCrl?.RevokedCertificates.FirstOrDefault(x =>
                    string.Equals(x.SerialNumber, serial, StringComparison.OrdinalIgnoreCase));
                // The task is discarded, so the handler returns at once while the dialog's lookup
                // runs.
                _ = ShowCrlCertDetail(currentItem!, serial, entry);
            };
            grid.CellMouseDown += (s, e) =>
            {
                // A right-click selects only the row under the pointer before the context menu
                // opens.
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    grid.ClearSelection();
                    grid.Rows[e.RowIndex].Selected = true;
                }
            };
            var ctx = new ContextMenuStrip();
            ctx.Items.Add("Open certificate…", null, (s, e) =>
            {
                string serial = grid.CurrentRow == null ? "" : Convert.ToString(grid.CurrentRow.Cells["Serial"].Value) ?? "";
                if (string.IsNullOrEmpty(serial)) return;
                var entry = currentCrl?.RevokedCertificates.FirstOrDefault(x =>
                    string.Equals(x.SerialNumber, serial, StringComparison.OrdinalIgnoreCase));
                _ = ShowCrlCertDetail(currentItem!, serial, entry);
            });
            grid.ContextMenuStrip = ctx;

            lstCrls.SelectedIndexChanged += (s, e) =>
            {
                // The selection is recorded before loading starts, so detail dialogs use the CRL
                // the grid is showing.
                currentItem = lstCrls.SelectedItem as CrlListItem;
                _ = ShowCrl(currentItem);
            };

            async Task ShowCrl(CrlListItem? item)
            {
                if (item == null) return;
                // Clearing rows and the CRL before any await prevents rows from the previous CRL
                // being paired with the new selection.
                grid.Rows.Clear();
                currentCrl = null;
                bool hasEntries = item.Entry.RevokedCertificates.Count > 0;
                try
                {
                    // CA DB rows are fetched whenever the CRL is matched to a CA.
                    var dbRows = string.IsNullOrEmpty(item.CaConfig)
                        ? new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
                        : await Task.Run(() => CaConfigService.QueryAllRevokedRows(item.CaConfig));
                    // The "0 entries" message appears only when both the CRL and the CA database
                    // have no revoked rows.
                    if (!hasEntries && dbRows.Count == 0)
                    {
                        lblMeta.Text = $"CRL #{item.Entry.CrlNumber}  ·  {item.CaName}  ·  0 entries";
                        lblStatus.Text = "No revoked certificates in this CRL";
                        lblStatus.ForeColor = Color.FromArgb(20, 110, 60);
                        return;
                    }
                    lblStatus.Text = "Running CRL checker…";
                    var rows = await Task.Run(() => CrlCheckerService.BuildFromCrl(item.Entry.Crl, dbRows));
                    // currentCrl is set only after the rows are built. Until then, row lookups
                    // find no entry.
                    currentCrl = item.Entry.Crl;
                    lblMeta.Text = $"CRL #{item.Entry.CrlNumber}  ·  {item.CaName}  ·  {item.Entry.HashAlg}  ·  {rows.Count} revoked";
                    lblStatus.Text = $"{rows.Count} records from CRL + CA database";
                    lblStatus.ForeColor = Color.FromArgb(20, 110, 60);
                    foreach (var row in rows)
                        grid.Rows.Add(row.Serial, row.Revoked, row.Reason, row.Expiry, row.InDb, row.StatusLabel);
                }
                catch (Exception ex)
                {
                    lblStatus.Text = $"Error: {ex.Message}";
                    lblStatus.ForeColor = Color.FromArgb(180, 40, 40);
                }
            }

            Action loadReviewCrls = async () =>
            {
                // A reentry guard, so a repeated Refresh click is ignored while a fetch is
                // running. The finally block always clears it.
                if (loading) return;
                loading = true; lstCrls.Items.Clear(); grid.Rows.Clear();
                currentCrl = null;
                lblStatus.Text = "Fetching CRLs…"; lblStatus.ForeColor = Color.FromArgb(110, 110, 130); lblMeta.Text = "";
                try
                {
                    // All discovery and downloads run on a worker thread. List and grid updates
                    // happen after the await.
                    var items = await Task.Run(() => FetchAllCaCrls());
                    foreach (var item in items) lstCrls.Items.Add(item);
                    // Selecting the first item triggers the selection handler, which loads that
                    // CRL.
                    if (lstCrls.Items.Count > 0)
                        lstCrls.SelectedIndex = 0;
                    else
                    {
                        lblStatus.Text = "No CRLs found — check CA is reachable from this server"; lblStatus.ForeColor = Color.FromArgb(180, 40, 40);
                    }
                    loaded = true;
                }
                catch (Exception ex)
                {
                    lblStatus.Text = $"Error: {ex.Message}"; lblStatus.ForeColor = Color.FromArgb(180, 40, 40);
                }
                finally { loading = false; }
            };
            // Stored in a field so code outside this tab can start the same load.
            _loadReviewCrls = loadReviewCrls;

            // Refresh clears loaded before loading again, so the reload runs in full.
            btnRefresh.Click += (s, e) => { loaded = false; loadReviewCrls(); };

            return tab;
        }
    }
}
