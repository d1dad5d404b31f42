/*
 * Rebuilds two grids on the form: one listing failed, denied or errored certificate requests, and
 * one listing CA health followed by IIS server health. PopulateGrid1 reads _allRequests, sorts it
 * newest first, tints each row by disposition and switches between the grid and a watermark.
 * PopulateGrid2 reads _healthData and then _iisData, derives expiry and lifetime figures, and
 * colours individual cells by state. CA rows keep their _healthData index in Tag; IIS rows leave
 * Tag unset. Both methods clear their grids first, so each call rebuilds the grid instead of
 * appending, and both end with nothing selected.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Drawing;
using Lordalin.Models;
using Lordalin.Helpers;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ================================================================== Grid 1 helpers

        /// <summary>Fills a status cell with its colour and white text.</summary>
        private static void SetCellColor(DataGridViewRow row, string column, Color back)
        {
            // row.Cells[column] looks the cell up by column name, so the name must match a column
            // defined on the grid.
            row.Cells[column].Style.BackColor = back;
            row.Cells[column].Style.ForeColor = Color.White;
        }

        /// <summary>
        /// Each row stores its request object in Tag. The leading false fills the Selected checkbox
        /// column, so every row starts unchecked.
        /// </summary>
        private void PopulateGrid1()
        {
            _grid1.Rows.Clear();
            // SubmittedWhen is text parsed with DateTime.TryParse under the current culture. Text
            // that will not parse sorts as DateTime.MinValue, so those requests end up at the
            // bottom of the descending order.
            foreach (var r in _allRequests
                .OrderByDescending(r => DateTime.TryParse(r.SubmittedWhen, out var d) ? d : DateTime.MinValue)
                .ToList())
            {
                int idx = _grid1.Rows.Add(false, r.RequestID, r.Disposition,
                    r.StatusCode, r.DispositionMessage,
                    r.SubmittedWhen, r.RequesterName, r.CertificateTemplate, r.CAName);
                // The disposition checks are exact and case-sensitive: "Denied" gets ClrDenied,
                // "Error" gets pale pink, and any other value falls through to ClrFailed.
                _grid1.Rows[idx].DefaultCellStyle.BackColor =
                    r.Disposition == "Denied" ? ClrDenied :
                    r.Disposition == "Error" ? Color.FromArgb(255, 230, 250) : ClrFailed;
                _grid1.Rows[idx].Tag = r;
            }

            // With zero requests the grid, export button and delete button are hidden and the
            // watermark label shows instead.
            bool hasData = _allRequests.Count > 0;
            _grid1.Visible               = hasData;
            _lblFailedWatermark.Visible  = !hasData;
            _btnFailedExport.Visible     = hasData;
            _btnFailedDelete.Visible     = hasData;
            _statusLabel.Text            = hasData
                ? Lang.T("Ready.   {0} failed/denied request(s) loaded.", _allRequests.Count)
                : Lang.T("Ready.   No failed or denied requests found.");
            if (hasData)
            {
                // Rows.Add can leave a current cell behind, so both the selection and the current
                // cell are cleared. The header box is reset to empty to match the unchecked rows.
                _grid1.ClearSelection();
                _grid1.CurrentCell = null;
                _grid1.Columns["Selected"].HeaderText = "☐";
            }
        }

        // ================================================================== Grid 2 helpers

        private void PopulateGrid2()
        {
            // The URL grid and its title are cleared as well, so URL results from an earlier CA do
            // not stay on screen beside the new rows.
            _grid2.Rows.Clear();
            _gridUrls.Rows.Clear();
            _lblUrlTitle.Text = Lang.T("  Select a CA above to view AIA / CDP URL test results");

            // An index loop is used because i is stored in each row's Tag.
            for (int i = 0; i < _healthData.Count; i++)
            {
                var ca = _healthData[i];

                // Clamp life% to 0–100 range (cert outside validity window shows negative or >100%)
                double certDays = ca.CACertNotAfter.HasValue
                    ? (ca.CACertNotAfter.Value - DateTime.Now).TotalDays
                    : ca.CACertDaysLeft;
                // When both validity dates exist and the span is positive, life % is elapsed days
                // divided by total days, times 100, rounded to one place. Example: issued 1000
                // days ago and expiring in 1000 days gives 1000/2000*100 = 50.0, which triggers
                // the renewal warning. Without both dates the stored CACertLifePct is used.
                double rawLifePct = (ca.CACertNotBefore.HasValue && ca.CACertNotAfter.HasValue
                    && (ca.CACertNotAfter.Value - ca.CACertNotBefore.Value).TotalDays > 0)
                    ? Math.Round((DateTime.Now - ca.CACertNotBefore.Value).TotalDays
                        / (ca.CACertNotAfter.Value - ca.CACertNotBefore.Value).TotalDays * 100, 1)
                    : ca.CACertLifePct;
                // Example: an expired certificate computing 120.3 becomes 100, and one not yet
                // valid computing -4 becomes 0.
                double lifePct = rawLifePct < 0 ? 0 : rawLifePct > 100 ? 100 : rawLifePct;

                // The remarks are joined with "  |  " into the last column.
                var remarks = new List<string>();
                if (!string.IsNullOrEmpty(ca.Error))
                    remarks.Add(Lang.T("ERROR: {0}", ca.Error));
                if (ca.DiscoveredViaChain)
                    remarks.Add(Lang.T("Discovered via AIA chain walk (not in AD)"));
                if (lifePct >= 50)
                    remarks.Add(Lang.T("⚠ CA cert {0}% of lifetime used — renew soon", lifePct));
                // A chain remark is added only when there is no Error, so a row in error shows the
                // error text rather than a chain failure.
                if (!ca.IsRootCA && !ca.ChainValid && string.IsNullOrEmpty(ca.Error))
                    remarks.Add(Lang.T("Chain: {0}", ca.ChainError));

                // When NotAfter is missing, the row shows "N/A" for expiry, 0 for days left and a
                // blank life %.
                string certExpiry  = ca.CACertNotAfter.HasValue ? ca.CACertNotAfter.Value.ToString("yyyy-MM-dd HH:mm") : Lang.T("N/A");
                double certDaysVal = ca.CACertNotAfter.HasValue ? Math.Round(certDays, 1) : 0;
                string lifePctStr  = ca.CACertNotAfter.HasValue ? $"{lifePct}%" : "";
                string crlExpiry   = ca.CRLExpiry.HasValue ? ca.CRLExpiry.Value.ToString("yyyy-MM-dd HH:mm") : Lang.T("N/A");
                double crlDaysLeft = ca.CRLExpiry.HasValue ? Math.Round(ca.CRLDaysLeft, 1) : 0;
                // A root always reads "Self-signed" whatever ChainValid holds. Any Error turns the
                // chain column into "N/A".
                string chainStatus = string.IsNullOrEmpty(ca.Error)
                    ? (ca.IsRootCA ? Lang.T("Self-signed") : ca.ChainValid ? Lang.T("✔ Valid") : Lang.T("✘ Invalid"))
                    : Lang.T("N/A");

                // The argument order must follow the grid's column order: type, name, service,
                // cert expiry, days, life %, chain, CRL expiry, CRL days, remarks.
                int idx = _grid2.Rows.Add(
                    ca.IsRootCA ? Lang.T("Root") : Lang.T("Issuing"),
                    ca.CAName,
                    Lang.T(ca.ServiceStatus),
                    certExpiry,
                    certDaysVal,
                    lifePctStr,
                    chainStatus,
                    crlExpiry,
                    crlDaysLeft,
                    string.Join("  |  ", remarks));

                var r = _grid2.Rows[idx];
                r.Tag = i; // index into _healthData

                // The comparisons are exact: "Running" is green, "Unknown" is grey, and any other
                // status is red.
                Color svcColor = ca.ServiceStatus == "Running" ? Color.FromArgb(40, 160, 60)
                               : ca.ServiceStatus == "Unknown" ? Color.FromArgb(140, 140, 160)
                               : Color.FromArgb(220, 53, 53);
                r.Cells["SvcStatus"].Style.BackColor = svcColor;
                r.Cells["SvcStatus"].Style.ForeColor = Color.White;

                // Rows with an Error skip every expiry, CRL, life and chain colour, keeping only
                // the service colour and possibly the CA name highlight.
                if (string.IsNullOrEmpty(ca.Error))
                {
                    SetCellColor(r, "CertDaysLeft", ColorHelper.GetExpiryColor(certDaysVal));
                    SetCellColor(r, "CertExpiry",   ColorHelper.GetExpiryColor(certDaysVal));
                    // A root found by the chain walk gets the CRL colouring (isRootCrl: true). An
                    // issuing CA is flagged only when its CRL has one day or less left.
                    if (ca.IsRootCA && ca.DiscoveredViaChain && ca.CRLExpiry.HasValue)
                    {
                        SetCellColor(r, "CRLDaysLeft", ColorHelper.GetExpiryColor(crlDaysLeft, isRootCrl: true));
                        SetCellColor(r, "CRLExpiry",   ColorHelper.GetExpiryColor(crlDaysLeft, isRootCrl: true));
                    }
                    else if (!ca.IsRootCA && ca.CRLExpiry.HasValue && crlDaysLeft <= 1)
                    {
                        // crlDaysLeft <= 1 also covers CRLs that have already expired, where the
                        // value is negative.
                        Color noCrlColor = Color.FromArgb(255, 255, 180);
                        r.Cells["CRLDaysLeft"].Style.BackColor = noCrlColor;
                        r.Cells["CRLDaysLeft"].Style.ForeColor = Color.FromArgb(80, 60, 0);
                        r.Cells["CRLExpiry"].Style.BackColor   = noCrlColor;
                        r.Cells["CRLExpiry"].Style.ForeColor   = Color.FromArgb(80, 60, 0);
                    }
                    // This uses the same 50% threshold as the renewal remark, so the highlight and
                    // the remark always appear together.
                    if (lifePct >= 50)
                    {
                        r.Cells["LifePctWarning"].Style.BackColor = Color.FromArgb(255, 200, 0);
                        r.Cells["LifePctWarning"].Style.ForeColor = Color.FromArgb(80, 50, 0);
                    }
                    // Roots get slate blue because their self-signed status is not a pass or fail;
                    // issuing CAs get green or red.
                    r.Cells["ChainStatus"].Style.BackColor = ca.IsRootCA ? Color.FromArgb(100, 120, 160)
                                                           : ca.ChainValid ? Color.FromArgb(40, 160, 60)
                                                           : Color.FromArgb(220, 53, 53);
                    r.Cells["ChainStatus"].Style.ForeColor = Color.White;
                }

                // A CA is flagged for an Error or, if it is not a root, for an invalid chain or
                // any bad stamped AIA/CDP URL. A URL is bad when TCP is unreachable, CRLValid is
                // explicitly false (null passes), it has an Error, its status starts with "ERR",
                // or its status is a number of 400 or more. Example: a reachable URL returning
                // "404" is flagged by the last test. Roots are never flagged for their URLs.
                bool caHasIssues = !string.IsNullOrEmpty(ca.Error)
                    || (!ca.IsRootCA && !ca.ChainValid)
                    || (!ca.IsRootCA && (ca.StampedAIAUrls.Concat(ca.StampedCDPUrls)).Any(u =>
                        !(u.TCPReachable && u.CRLValid != false && string.IsNullOrEmpty(u.Error)
                            && !u.HTTPStatus.StartsWith("ERR", StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrEmpty(u.HTTPStatus)
                            && int.TryParse(u.HTTPStatus, out var sc) && sc >= 400)));
                if (caHasIssues)
                {
                    // The name cell is shaded light red with dark red text.
                    r.Cells["CAName"].Style.BackColor = Color.FromArgb(255, 191, 191);
                    r.Cells["CAName"].Style.ForeColor = Color.FromArgb(140, 0, 0);
                }
            }

            // Loop 2: append IIS server entries (CDP servers are skipped, as are servers in
            // _importedCollections whose service status is unknown)
            var importedCdpServerNames = new HashSet<string>(_importedCollections.Keys, StringComparer.OrdinalIgnoreCase);
            // importedCdpServerNames matches server names against _importedCollections keys
            // without regard to case.
            foreach (var srv in _iisData)
            {
                if (srv.IsCdp
                    || (importedCdpServerNames.Contains(srv.ServerName)
                        && srv.W3SvcStatus.Equals("Unknown", StringComparison.OrdinalIgnoreCase)))
                    continue;

                // The first true flag in the order NDES, CEPS, CEWS decides the remark. A server
                // with none of these reports the port 443 state instead.
                string endpointRemark = srv.IsNdes
                    ? (srv.NdesScepReachable ? "mscep.dll: Reachable" : "mscep.dll: Unavailable")
                    : srv.IsCeps
                        ? (srv.CepsServiceReachable ? "service.svc: Reachable" : "service.svc: Unavailable")
                        : srv.IsCews
                            ? (srv.CewsServiceReachable ? "service.svc: Reachable" : "service.svc: Unavailable")
                            : (srv.Port443Open ? "Port 443: Open" : "Port 443: Closed");

                // These stay empty for servers without an NDES RA certificate. The days value is
                // typed object so it can hold either "" or a double.
                string iisCertExpiry = "";
                object iisCertDaysLeft = "";
                string iisLifePct = "";
                if (srv.IsNdes && srv.NdesRaCertEarliestExpiry.HasValue)
                {
                    DateTime expiry = srv.NdesRaCertEarliestExpiry.Value;
                    DateTime? notBefore = srv.NdesRaCertNotBefore;
                    iisCertExpiry = expiry.ToString("yyyy-MM-dd HH:mm");
                    iisCertDaysLeft = Math.Round((expiry - DateTime.Now).TotalDays, 1);
                    // This uses the same elapsed-over-total formula and 0–100 clamp as the CA
                    // rows, and only when NotBefore exists and the span is positive.
                    if (notBefore.HasValue && (expiry - notBefore.Value).TotalDays > 0)
                    {
                        double iisLifePctVal = Math.Round((DateTime.Now - notBefore.Value).TotalDays / (expiry - notBefore.Value).TotalDays * 100, 1);
                        if (iisLifePctVal < 0) iisLifePctVal = 0;
                        if (iisLifePctVal > 100) iisLifePctVal = 100;
                        iisLifePct = $"{iisLifePctVal}%";
                    }
                }

                string remark = srv.OverallStatus + "  |  " + endpointRemark;

                // The chain and CRL columns are left blank for IIS rows, and no Tag is set.
                int idx = _grid2.Rows.Add(
                    "IIS", srv.ServerName, srv.W3SvcStatus,
                    iisCertExpiry, iisCertDaysLeft, iisLifePct, "", "", "",
                    remark);

                var r = _grid2.Rows[idx];
                if (srv.IsNdes && srv.NdesRaCertEarliestExpiry.HasValue)
                {
                    // The colour is computed from the unrounded days, while the CA rows pass the
                    // rounded value. Only the background is set, so the text keeps its default
                    // colour.
                    Color certColor = ColorHelper.GetExpiryColor((srv.NdesRaCertEarliestExpiry.Value - DateTime.Now).TotalDays);
                    r.Cells["CertExpiry"].Style.BackColor   = certColor;
                    r.Cells["CertDaysLeft"].Style.BackColor = certColor;
                }

                // Svc status color (matches CA grid)
                Color iSvcColor = srv.W3SvcStatus == "Running" ? Color.FromArgb(40, 160, 60)
                                : srv.W3SvcStatus == "Unknown" ? Color.FromArgb(140, 140, 160)
                                : Color.FromArgb(220, 53, 53);
                r.Cells["SvcStatus"].Style.BackColor = iSvcColor;
                r.Cells["SvcStatus"].Style.ForeColor = Color.White;

                // CAName cell = server health status
                Color statusBg = srv.OverallStatus == "OK"                                        ? Color.FromArgb(200, 240, 210)
                               : srv.IsCdp && srv.OverallStatus == "443 Unavailable"             ? Color.FromArgb(255, 230, 130)
                               : Color.FromArgb(255, 191, 191);
                // The text colour is picked by comparing against the "OK" background: dark green
                // on green, brown on every other background.
                r.Cells["CAName"].Style.BackColor = statusBg;
                r.Cells["CAName"].Style.ForeColor = statusBg == Color.FromArgb(200, 240, 210) ? Color.FromArgb(0, 90, 30)
                                                   : Color.FromArgb(110, 50, 0);
                // Every IIS row gets a pale blue default background that sets it apart from CA
                // rows. The cell styles set above take precedence over it.
                r.DefaultCellStyle.BackColor = Color.FromArgb(248, 252, 255);
            }

            // The grid ends with no row selected and no current cell.
            _grid2.ClearSelection();
            _grid2.CurrentCell = null;
        }
    }
}
