/*
 * Fills the certificate detail panel when a row in the search results list is selected. The row's
 * tagged CertSearchResult supplies the first block of fields at once. A background certutil query
 * for that request ID then adds the serial, validity dates and hash. The _detail* fields keep the
 * selected certificate's context, and _detailSerial is set only when revocation is offered. A
 * shared cancellation source lets a newer selection abandon an older query.
 */
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    async void LstResults_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Deselection and rows without a CertSearchResult tag leave the current detail panel
        // unchanged.
        if (lstResults.SelectedItems.Count == 0) return;
        var tag = lstResults.SelectedItems[0].Tag;
        if (tag is not CertSearchResult r) return;

        // The serial is cleared and the revoke button is hidden first, so a serial from the
        // previous selection can never be revoked against this one.
        _detailSerial = null;
        _detailCaConfig = r.CaConfig;
        _detailCaName = r.CaName;
        _detailRequester = r.RequesterName;
        _detailCN = r.CommonName;
        _detailCert = r;
        btnRevoke.Visible = false;
        btnRevoke.Enabled = false;
        // Cancels any earlier lookup so its late result cannot write into the panel for this newer
        // selection.
        _detailCts?.Cancel();
        _detailCts = new CancellationTokenSource();
        var ct = _detailCts.Token;

        lstDetailFields.Items.Clear();
        lblDetailTitle.Text = "Loading…";
        // Docks the panel against the right edge of the results area at its full height, then
        // raises it above the list.
        pnlDetail.SetBounds(pnlResults.ClientSize.Width - pnlDetail.Width, 0, pnlDetail.Width, pnlResults.ClientSize.Height);
        pnlDetail.BringToFront();
        pnlDetail.Visible = true;

        void AddHeader(string title)
        {
            var item = new ListViewItem(title) { BackColor = Color.FromArgb(235, 240, 255) };
            item.SubItems.Add("");
            item.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lstDetailFields.Items.Add(item);
        }
        void AddField(string field, string value)
        {
            var item = new ListViewItem(field);
            item.SubItems.Add(value);
            lstDetailFields.Items.Add(item);
        }

        AddHeader("── From Search Results ──");
        AddField("CA", r.CaName);
        AddField("CA Config", r.CaConfig);
        AddField("Request ID", r.RequestId);
        AddField("Requester Name", r.RequesterName);
        AddField("Template", r.TemplateName);
        AddField("Common Name", r.CommonName);
        AddField("Expires", r.NotAfter);
        AddField("Disposition", r.Disposition);

        try
        {
            var (exit, lines) = await Task.Run(() =>
                ProcessHelper.RunProcess("certutil",
                    ["-config", r.CaConfig, "-view",
                     "-restrict", "RequestID=" + r.RequestId,
                     "-out", "RequestID,SerialNumber,CommonName,NotBefore,NotAfter,RequesterName,CertificateTemplate,Disposition,CertificateHash",
                     "csv"],
                    60_000), ct);
            // Cancellation reaching Task.Run after the process has started is not seen there, so
            // the token is checked again once certutil returns.
            if (ct.IsCancellationRequested) return;

            if (exit == 0)
            {
                // Only lines starting with a quote are kept as CSV rows. The first is taken as the
                // header row and the second as the one record that matches the restricted
                // RequestID.
                var body = lines.Where(l => l.StartsWith('"')).ToArray();
                if (body.Length >= 2)
                {
                    var headers = SplitCsvLine(body[0]);
                    var vals = SplitCsvLine(body[1]);

                    // Tries each candidate column name in order and returns the first header that
                    // matches, or -1. For example, with headers ["Request ID","Serial Number"],
                    // the lookup ["Serial Number","SerialNumber"] gives 1.
                    int ColIndex(string[] names)
                    {
                        foreach (var name in names)
                        {
                            for (int idx = 0; idx < headers.Length; idx++)
                            {
                                if (string.Equals(headers[idx], name, StringComparison.OrdinalIgnoreCase)) return idx;
                            }
                        }
                        return -1;
                    }
                    // A missing column (-1) or a short value row gives an empty string, and empty
                    // values are not added as fields.
                    string ColValue(int idx) => idx >= 0 && idx < vals.Length ? vals[idx] : "";

                    AddHeader("── Certificate Details ──");
                    string serial = ColValue(ColIndex(["Serial Number", "SerialNumber"]));
                    string validFrom = ColValue(ColIndex(["Certificate Effective Date", "NotBefore", "Not Before"]));
                    string validTo = ColValue(ColIndex(["Certificate Expiration Date", "NotAfter", "Not After"]));
                    string hash = ColValue(ColIndex(["CertificateHash", "Certificate Hash"]));

                    if (!string.IsNullOrEmpty(serial)) AddField("Serial Number", serial);
                    if (!string.IsNullOrEmpty(validFrom)) AddField("Valid From", validFrom);
                    if (!string.IsNullOrEmpty(validTo)) AddField("Valid To", validTo);
                    if (!string.IsNullOrEmpty(hash)) AddField("Cert Hash", hash);

                    // Revocation is offered only when a serial was found and the search result's
                    // disposition is Issued, case-insensitively.
                    if (!string.IsNullOrEmpty(serial) && r.Disposition.Equals("Issued", StringComparison.OrdinalIgnoreCase))
                    {
                        _detailSerial = serial;
                        btnRevoke.Visible = true;
                        btnRevoke.Enabled = true;
                    }
                }
            }
            else
            {
                AddHeader("── Detail Query Failed ──");
                AddField("Exit Code", exit.ToString());
                // Shows only the first line starting with "CertUtil:", if there is one, as the
                // error text.
                var certutilLine = lines.FirstOrDefault(l => l.StartsWith("CertUtil:", StringComparison.OrdinalIgnoreCase));
                if (certutilLine != null) AddField("Error", certutilLine);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            AddHeader("── Error ──");
            AddField("Message", ex.Message);
        }

        // Falls back to the request ID when the common name is empty. A cancelled lookup returns
        // early and never reaches this line.
        lblDetailTitle.Text = string.IsNullOrEmpty(r.CommonName) ? "Request " + r.RequestId : r.CommonName;
    }

    void CfTab_VisibleChanged(object? sender, EventArgs e)
    {
        // Hides the full-detail panel and its separator when the tab containing them becomes
        // hidden.
        if (sender is Control tab && !tab.Visible && _pnlCertFullDetail != null && _pnlCertFullDetail.Visible)
        {
            _pnlCertFullDetail.Visible = false;
            _pnlCertFullDetailSep.Visible = false;
        }
    }
}

public partial class MainForm
{
    private string _detailCN;
    private string _detailCaConfig;
    private string _detailCaName;
    private Lordalin.Services.CertSearchResult _detailCert;
    /// <summary>
    /// Replaced on each selection, and the previous instance is cancelled.
    /// </summary>
    private CancellationTokenSource _detailCts;
    private string _detailRequester;
    /// <summary>
    /// Non-null only after a successful lookup for an issued certificate.
    /// </summary>
    private string _detailSerial;
    private Button btnRevoke;
    private Label lblDetailTitle;
    private ListView lstDetailFields;
    private ListView lstResults;
    private Panel pnlDetail;
    private Panel pnlResults;
}
