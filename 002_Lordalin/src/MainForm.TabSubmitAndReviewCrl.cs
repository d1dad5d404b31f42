/*
 * Builds two operation tabs of the main form and supplies the Review CRL data and detail helpers.
 * The Submit tab lays out a request file, its decoded text, a requester, a template and a target
 * CA at fixed positions, and wires them to handlers that read the form's _submit* fields; Submit
 * starts disabled. The Review CRL tab pairs a list of CRLs on the left with a grid of revoked
 * serials on the right, and keeps its state in _reviewCrl* fields. FetchAllCaCrls gathers CRLs
 * from HTTP distribution points and from AD, merged by issuer. ShowCrlCertDetail joins one CRL
 * entry with the issuing CA's certutil -view row, which FormatCertutilCsv turns into aligned
 * lines.
 */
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
            // The panel is stored in _pnlSubmitRequest and also returned, so handlers elsewhere
            // can reach the same instance the caller docks.
            var tab = _pnlSubmitRequest = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = ClrBackground,
                AutoScroll = true,
                Padding    = new Padding(20),
            };

            // The tab's state (request, file, requester) lives in the form's _submit* fields that
            // the handlers below read; an expired licence leaves Submit disabled.
            _submitReadOnly = _licenseStatus == AppSettings.LicenseStatus.Expired;

            // Every control uses absolute coordinates inside the padded panel, so moving one row
            // means shifting every row below it by the same amount.
            var lblTitle = new Label
            {
                Text = "Submit a Certificate Request", Location = new Point(0, 0), AutoSize = true,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(25, 70, 155)
            };

            // Labels sit about 4 px lower than their input (44 against 40 here) so the label text
            // lines up with the text inside the box.
            var lblFile = new Label { Text = "Request file:", Location = new Point(0, 44), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // Read-only, so the user cannot type a path; the text is only set from code.
            var txtFile = _txtSubmitFile = new TextBox { Location = new Point(150, 40), Width = 470, ReadOnly = true };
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
            // Read-only and monospaced, so the decoded request keeps its column alignment and
            // cannot be edited.
            var rtfDecoded = _rtbSubmitCsr = new RichTextBox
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
            // Read-only like the file box; the requester is only filled from code, not by typing.
            var txtReq = _txtSubmitRequester = new TextBox { Location = new Point(200, 352), Width = 330, ReadOnly = true };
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
            // DropDownList restricts the choice to listed templates; free text cannot be entered.
            var cmbTmpl = _cmbSubmitTemplate = new ComboBox { Location = new Point(200, 388), Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };
            // Placed over the template combo's position and hidden at first, so whichever of the
            // two is visible occupies the same spot.
            var lblTmplEmbedded = _lblSubmitTemplateEmbedded = new Label { Location = new Point(200, 392), AutoSize = true, ForeColor = Color.FromArgb(40, 110, 60), Font = new Font("Segoe UI", 9f, FontStyle.Italic), Visible = false };

            var lblCa = new Label
            {
                Text = "Submit to CA:", Location = new Point(0, 428), AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            var cmbCa = _cmbSubmitCa = new ComboBox { Location = new Point(200, 424), Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };

            // Starts disabled; nothing in this method enables it, so it stays off until the submit
            // handlers decide the inputs allow it.
            var btnSubmit = _btnSubmitRequest = new Button
            {
                Text = "Submit (leave pending)", Location = new Point(0, 468), Width = 200, Height = 32,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(20, 110, 60), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold), Enabled = false
            };
            btnSubmit.FlatAppearance.BorderSize = 0;

            var lblStatus = _lblSubmitStatus = new Label
            {
                Location = new Point(210, 476), AutoSize = true,
                Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(80, 80, 90)
            };

            // Earlier entries in a Controls collection sit higher in z-order, so if both were
            // visible the template combo would cover the embedded-template label.
            tab.Controls.AddRange(new Control[]
            {
                lblTitle, lblFile, txtFile, btnBrowse, lblDecoded, rtfDecoded,
                lblReq, txtReq, btnReq, lblTmpl, cmbTmpl, lblTmplEmbedded, lblCa, cmbCa, btnSubmit, lblStatus
            });

            // Template and CA choices, file, requester and submit go through the form's submit
            // handlers (PopulateSubmitCombos fills the lists when the tab is shown).
            cmbTmpl.SelectedIndexChanged += _cmbSubmitTemplate_SelectedIndexChanged;
            cmbCa.SelectedIndexChanged   += _cmbSubmitCa_SelectedIndexChanged;
            btnBrowse.Click              += _btnSubmitBrowse_Click;
            btnReq.Click                 += _btnSubmitPickRequester_Click;
            btnSubmit.Click              += _btnSubmitRequest_Click;
            // Hooking VisibleChanged lets the tab refresh its lists each time it is shown, not
            // only once at build time.
            tab.VisibleChanged           += _pnlSubmitRequest_VisibleChanged;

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
            // Base CRLs merged by issuer; keys compare case-insensitively, so issuer strings that
            // differ only in letter case collapse into one entry.
            var byIssuer = new Dictionary<string, CrlListItem>(StringComparer.OrdinalIgnoreCase);
            // Delta CRLs are kept apart from base CRLs, so a base and a delta from the same issuer
            // both survive the merge.
            var byDelta  = new Dictionary<string, CrlListItem>(StringComparer.OrdinalIgnoreCase);
            // Candidate URLs from both discovery passes; the case-insensitive set means a URL seen
            // twice in different casing is downloaded only once.
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // First source: CA certificates stored in AD as DER bytes. A certificate that fails to
            // parse is logged and skipped, so one bad entry does not stop the scan.
            foreach (byte[] certDer in LdapService.GetAdCaCertificates())
            {
                try
                {
                    using var cert = new X509Certificate2(certDer);
                    // These URLs are added as returned, with no scheme filter here, unlike the
                    // configured URLs below.
                    foreach (string url in PkiChainService.ExtractCDPUrls(cert))
                        tried.Add(url);
                }
                catch (Exception ex)
                {
                    AppLogger.Verbose("ReviewCRL: CA-cert CDP extract failed: " + ex.Message);
                }
            }

            // CAs without a CAConfig string are skipped, since their configured URLs are read
            // through that config.
            foreach (var ca in _caList.Where(c => !string.IsNullOrWhiteSpace(c.CAConfig)))
            {
                try
                {
                    foreach (string url in PkiChainService.GetConfiguredStampedUrls(ca, true).Item2
                                 .Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                        tried.Add(url);
                }
                catch (Exception ex)
                {
                    AppLogger.Verbose("ReviewCRL: [" + ca.CAName + "] configured CDP read failed: " + ex.Message);
                }
            }

            // Counted after the set has removed duplicates, so this is the number of downloads
            // that will be attempted before the .crt/.cer filter.
            AppLogger.Verbose($"ReviewCRL: {tried.Count} distinct HTTP CDP URL(s) discovered.");

            // A failed download yields null, which is replaced by an empty byte array, so
            // ConsiderCrl always receives a buffer rather than null.
            foreach (string url in tried)
            {
                if (url.EndsWith(".crt", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(".cer", StringComparison.OrdinalIgnoreCase))
                    continue; // CA cert fetch, not a CRL
                // URL-sourced CRLs get an empty DN, while CRLs from the directory below get an
                // empty URL. The helper receives whichever source is known.
                ConsiderCrl(PkiChainService.TryDownloadCrl(url) ?? [], url, "", byIssuer, byDelta);
            }

            // Also read the base and delta CRLs AD publishes in its
            // CN=CDP container.
            try
            {
                // Both directory reads finish before either loop runs, so if the delta read
                // throws, the base CRLs just fetched are not added either.
                var adBase  = LdapService.GetPublishedCrls();
                var adDelta = LdapService.GetPublishedDeltaCrls();
                AppLogger.Verbose($"ReviewCRL: AD CN=CDP container returned {adBase.Count} base + {adDelta.Count} delta CRL object(s).");
                // The first two tuple elements are ignored; only the CRL bytes and the directory
                // DN reach ConsiderCrl.
                foreach (var (_, _, crlDer, dn) in adBase)
                    ConsiderCrl(crlDer, "", dn, byIssuer, byDelta);
                foreach (var (_, _, crlDer, dn) in adDelta)
                    ConsiderCrl(crlDer, "", dn, byIssuer, byDelta);
            }
            catch (Exception ex)
            {
                AppLogger.Verbose("ReviewCRL: AD-CDP supplement failed: " + ex.Message);
            }

            // All base CRLs come first, sorted by CA name, then all deltas sorted the same way;
            // for example base {"B", "a"} and delta {"A"} give a, B, then A.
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
            // The header is built from the CRL entry alone, so it is shown even when the database
            // lookup below fails.
            var head = new StringBuilder();
            head.AppendLine($"Serial number : {serialHex}");
            if (entry != null)
            {
                // DateTime.MinValue marks an unknown revocation time and is shown as "?".
                head.AppendLine($"Revoked on    : {(entry.RevocationDate == DateTime.MinValue ? "?" : entry.RevocationDate.ToString("yyyy-MM-dd HH:mm"))}");
                if (!string.IsNullOrEmpty(entry.Reason))
                    head.AppendLine($"Reason        : {entry.Reason}");
                // NotAfter is nullable, so the expiry line appears only when a value is present.
                if (entry.NotAfter.HasValue)
                    head.AppendLine($"Expires (DB)  : {entry.NotAfter:yyyy-MM-dd}");
            }
            // The CA config string is added in parentheses only when the CRL was matched to a
            // managed CA.
            head.AppendLine($"Issuing CA    : {item.CaName}" + (string.IsNullOrEmpty(item.CaConfig) ? "" : "  (" + item.CaConfig + ")"));
            head.AppendLine(new string('-', 60));
            string body;
            // Without a CA config there is nothing to query, so the body becomes a fixed notice
            // and no process is started.
            if (string.IsNullOrEmpty(item.CaConfig))
            {
                body = "CA database lookup unavailable: this CRL is not matched to a managed CA.";
            }
            else
            {
                try
                {
                    // Task.Run moves the certutil query to a thread-pool thread, so the UI stays
                    // responsive; awaited from the UI thread, the rest of the method resumes there
                    // to build the dialog.
                    var (exitCode, lines) = await Task.Run(() => QueryCaForSerial(item, serialHex));
                    // A zero exit code means the CSV is parsed; any other code shows the raw
                    // output lines so the user can see certutil's own message.
                    body = exitCode == 0
                        ? FormatCertutilCsv(lines)
                        : $"certutil -view returned exit {exitCode}:\n" + string.Join("\n", lines);
                }
                catch (Exception ex)
                {
                    // Exceptions become dialog text instead of propagating, so the dialog still
                    // opens with the CRL header.
                    body = "CA database lookup failed: " + ex.Message;
                }
            }

            // The using disposes the dialog and its child controls once ShowDialog returns.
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
            // Word wrap is off and both scrollbars are on, so the padded "header : value" columns
            // stay aligned for long values.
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
            // Centres the button horizontally; for an 800 px wide panel, x = (800 - 96) / 2 = 352.
            void Reposition() => btnClose.Location = new Point((pnlBtn.Width - btnClose.Width) / 2, 8);
            Reposition();
            // Re-centred on every panel resize, since a fixed location would drift off-centre when
            // the dialog is resized.
            pnlBtn.Resize += (s, e) => Reposition();
            pnlBtn.Controls.Add(btnClose);
            // Docking runs from the last added control backwards, so the bottom panel claims its
            // strip first and the Fill text box takes only the remaining space.
            dlg.Controls.Add(txt);
            dlg.Controls.Add(pnlBtn);
            // AcceptButton makes Enter press Close, and its DialogResult of OK closes the modal
            // dialog.
            dlg.AcceptButton = btnClose;
            // Dark mode is applied after all children are added, so the walk reaches every
            // control.
            if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Turns certutil -view CSV output into one "header : value" line per
        /// column of the first data row, skipping empty values.
        /// </summary>
        private static string FormatCertutilCsv(string[] lines)
        {
            // Each non-blank line is split into its quoted fields; doubled quotes inside a field
            // become one, so "a ""b""" yields a "b". Text outside quotes is ignored, and lines
            // with no quoted field are dropped.
            var rows = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l =>
                Regex.Matches(l, "\"((?:[^\"]|\"\")*)\"").Cast<Match>().Select(m => m.Groups[1].Value.Replace("\"\"", "\"")).ToList()
            ).Where(f => f.Count > 0).ToList();

            // The first row is taken as headers and the second as values; any later rows are
            // ignored.
            if (rows.Count < 2) return "No matching certificate row found in the CA database for this serial.";

            var headers = rows[0];
            var values  = rows[1];
            // Headers are padded to the longest one; with "Request ID" (10) and "Serial Number"
            // (13), the first line reads "Request ID    : 42".
            int width   = headers.Count > 0 ? headers.Max(h => h.Length) : 0;
            var sb      = new StringBuilder();
            // Stops at the shorter of the two rows, so a values row with fewer fields never reads
            // past its end.
            for (int i = 0; i < headers.Count && i < values.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(values[i])) continue; // skip empty
                sb.AppendLine($"{headers[i].PadRight(width)} : {values[i]}");
            }
            // Reached when every paired value was blank and skipped.
            return sb.Length > 0 ? sb.ToString() : "Row found but all columns were empty.";
        }

        private Panel BuildTabOpsReviewCRL()
        {
            // The returned panel holds three docked children: list, divider and the right panel.
            var tab = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            // The shown CRL, its list item and the loading state live in the form's _reviewCrl*
            // fields that the Review CRL handlers read.

            // ── List panel (left) ─────────────────────────────────────────
            var pnlList = new Panel { Dock = DockStyle.Left, Width = 250, BackColor = ClrBtnBlue, AutoScroll = true };
            // A 1 px panel between the list and the right panel acts as the visual divider.
            var pnlDivider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Color.FromArgb(200, 210, 230) };
            // IntegralHeight is off so the list fills its docked height exactly instead of
            // snapping to whole item rows.
            var lstCrls = _lstReviewCrls = new ListBox
            {
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f),
                BorderStyle = BorderStyle.None,
                BackColor = ClrBtnBlue, ForeColor = Color.White,
                IntegralHeight = false
            };
            var lblListHdr = _lblReviewCrlListHeader = new Label
            {
                Dock = DockStyle.Top, Height = 34, Text = "  Published CRLs",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White, BackColor = Color.FromArgb(18, 60, 120)
            };
            // As in the detail dialog, the Top header is added last so it docks first and the Fill
            // list takes the space below it.
            pnlList.Controls.Add(lstCrls);
            pnlList.Controls.Add(lblListHdr);

            // ── Right panel — header + grid ───────────────────────────────
            var pnlRight = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

            // A fixed 92 px header strip; its children use absolute positions, so lblHint at y 62
            // must stay within that height.
            var hdrPanel = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = ClrBackground, Padding = new Padding(16, 10, 16, 0) };
            var lblTitle = _lblReviewCrlTitle = new Label
            {
                Text = "Review CRL", Location = new Point(16, 6), AutoSize = true,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(25, 70, 155)
            };
            var lblMeta = _lblReviewCrlMeta = new Label { Location = new Point(18, 38), AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(70, 70, 90) };
            var lblStatus = _lblReviewCrlStatus = new Label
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

            // The fill weights below add to 100, so each reads as a percentage share of the width
            // when the grid fills its columns.
            var grid = _gridReviewCrl = MakeGrid();
            grid.Dock = DockStyle.Fill;
            // Turns off the blank new-row line, since rows here are only loaded from a CRL and
            // never typed in.
            grid.AllowUserToAddRows = false;
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Serial", HeaderText = "Serial Number", FillWeight = 26, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Revoked", HeaderText = "Revoked On", FillWeight = 16, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Reason", HeaderText = "Reason", FillWeight = 20, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Expiry", HeaderText = "Expires (DB)", FillWeight = 16, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InDb", HeaderText = "In CA DB", FillWeight = 10, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Stat", HeaderText = "Status", FillWeight = 12, ReadOnly = true });

            // The grid goes in before the header panel so the header docks first and the grid
            // fills what remains.
            pnlRight.Controls.Add(grid);
            pnlRight.Controls.Add(hdrPanel);

            // Added in reverse visual order: the list, added last, docks leftmost, the divider
            // sits next to it, and the right panel fills the rest.
            tab.Controls.Add(pnlRight);
            tab.Controls.Add(pnlDivider);
            tab.Controls.Add(pnlList);

            // Double-click / right-click → Open certificate… shows the CA's
            // record for the selected serial.
            grid.CellDoubleClick += _gridReviewCrl_CellDoubleClick;
            grid.CellMouseDown   += _gridReviewCrl_CellMouseDown;
            // The menu's single Open item runs ReviewCrlDetails_Click, the same detail action the
            // double-click gives.
            var ctx = new ContextMenuStrip();
            ctx.Items.Add("Open certificate…", null, ReviewCrlDetails_Click);
            grid.ContextMenuStrip = ctx;

            // Selecting a CRL in the list loads it into the grid.
            lstCrls.SelectedIndexChanged += _lstReviewCrls_SelectedIndexChanged;

            // Stored in a field so opening the Review CRL section starts the same load.
            _loadReviewCrls = () => _ = LoadReviewCrlsAsync();
            // Refresh goes through its own handler rather than calling _loadReviewCrls directly.
            btnRefresh.Click += _btnRefreshCrlList_Click;

            return tab;
        }
    }
}
