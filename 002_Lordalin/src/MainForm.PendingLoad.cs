/*
 * Loads pending certificate requests from the CA and checks each one against the user settings.
 * The checks cover the change-number subject field pattern, wildcard SANs, authorized SAN domains
 * and, for computer accounts, the AD hostname. It fills the pending grid and `_pendingDetails`, a
 * per-request detail map keyed by request ID, then starts background DNS and ping tests that
 * rewrite each row's Status cell and append to that request's error list.
 * `RunPendingNetworkTestsAsync` depends on `LoadPendingAsync` having filled both the grid and
 * `_pendingDetails`, because it finds each detail through the row's ReqId cell and writes back by
 * row index. The file also has show/hide helpers for the pending, template and failed-request
 * detail panels, plus a check of one template's replication across all DCs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    // ── Pending load ──────────────────────────────────────────────────────────

    // True when a value of the change-number subject field matches the configured pattern
    // (* and ? wildcards, case-insensitive); a pattern written as "FIELD=..." is read without its
    // field prefix, e.g. "OU=RITM*" for field OU.
    private static bool IsMatch(string value, string pattern, string field)
    {
        var p = pattern.Trim();
        // The prefix is compared case-insensitively, so "ou=RITM*" is also stripped, but only the
        // prefix of the field in use. With field OU, a pattern "O=X*" is kept whole and matched as
        // written.
        if (p.StartsWith(field + "=", StringComparison.OrdinalIgnoreCase)) p = p[(field.Length + 1)..].Trim();
        return WildcardMatch(p, value.Trim());
    }

    /// <summary>
    /// Resets the pending view to the grid and fetches requests off the UI thread. It resolves
    /// requester accounts in AD, then builds one grid row and one `PendingRowData` per request.
    /// Finally it starts the network tests without awaiting them, so this method returns while they
    /// still run. Any exception ends the load with a message in the status bar.
    /// </summary>
    private async Task LoadPendingAsync()
    {
        _pnlPendingDetail!.Visible = false;
        _currentDetail = null;
        _lblPendingWatermark!.Visible = false;
        _gridPending!.Visible = true;
        _statusLabel!.Text    = "Loading pending requests...";

        try
        {
            // The blocking CA query runs on the thread pool. The code after the await goes on to
            // touch controls, so it relies on resuming on the UI context.
            var pending = await Task.Run(() => CaService.GetPendingRequests());

            var authorizedDomains = _userSettings.AuthorizedDomains;
            var ouPattern         = _userSettings.PendingOuPattern;
            var ritmField         = _userSettings.RitmSubjectField.ToUpperInvariant();
            // With no authorized domains configured, every validation is skipped: change-number,
            // wildcard, domain and AD checks. No cell is highlighted either. Only the network
            // tests can still add errors.
            var hasConfig         = authorizedDomains.Count > 0;

            // Update OU column header to reflect the active RITM subject field
            _gridPending!.Columns["OU"]!.HeaderText = ritmField switch
            {
                "O"  => "Organization",
                "L"  => "Locality",
                "ST" => "State / Province",
                "C"  => "Country",
                "E"  => "Email",
                "DC" => "Domain Component",
                _    => "Org Unit",       // default OU
            };

            var authorized    = authorizedDomains;
            var ouPat         = ouPattern;
            var adDnsCache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

            // Batch-resolve all unique computer accounts to AD hostnames in one parallel pass
            var computerAccounts = pending
                .Select(r =>
                {
                    // Strips the domain part and the trailing '$', e.g. "CORP\WEB01$" becomes
                    // "WEB01" and "CORP\svc" becomes "svc". Every distinct requester is therefore
                    // looked up, not only computers. The cache is keyed by the name without '$'.
                    var sam = r.RequesterName.Contains('\\')
                        ? r.RequesterName[(r.RequesterName.IndexOf('\\') + 1)..]
                        : r.RequesterName;
                    return sam.TrimEnd('$');
                })
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Skips the thread-pool hop when there is nothing to resolve, leaving the cache empty.
            if (computerAccounts.Count > 0)
            {
                var resolved = await Task.Run(() =>
                {
                    var dict = new ConcurrentDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                    // Each lookup is blocking, so they run in parallel. A concurrent dictionary is
                    // needed because several threads write results at once. A null value is stored
                    // when the account has no host record. The directory holds computer accounts
                    // with their trailing '$', so it is added back for the lookup.
                    Parallel.ForEach(computerAccounts, name =>
                        dict[name] = LdapService.GetComputerDnsName(name + "$"));
                    return dict;
                });
                // Copies into the plain case-insensitive cache that the row loop reads on the UI
                // thread.
                foreach (var kvp in resolved) adDnsCache[kvp.Key] = kvp.Value;
            }

            // Sort newest-first
            pending = pending.OrderByDescending(r => r.SubmittedWhen).ToList();

            // Both are cleared before refilling so no detail or row from an earlier load survives.
            _pendingDetails.Clear();
            _gridPending.Rows.Clear();

            foreach (var req in pending)
            {
                var errors = new List<string>();

                // Change Management Number — extract ALL Subject DN entries for the configured field
                var ouEntries = ExtractDnField(req.SubjectDN, ritmField);
                // Passes when validation is off or no pattern is set. Otherwise at least one entry
                // of the field must match. E.g. a DN with OU=RITM0012 and OU=IT, against pattern
                // "RITM*", passes on the first entry.
                bool ouOk     = !hasConfig || string.IsNullOrWhiteSpace(ouPat)
                                    || ouEntries.Any(ou => IsMatch(ou, ouPat, ritmField));
                if (!ouOk)
                    errors.Add($"No Change Management Number ({ouPattern}).");

                // Wildcard cert → always triggers manual RITM processing
                var sanEntries = req.SAN.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase))
                    .Select(s => s["DNS Name=".Length..].Trim()).ToList();
                // Only a leading '*' counts here. `TestableSanHosts` separately drops any name
                // containing '*' anywhere.
                if (hasConfig && sanEntries.Any(s => s.StartsWith("*")))
                    errors.Add("Wildcard certificate requested");

                // SAM account for AD lookup — read before the domain check (needed for computer detection)
                var sam = req.RequesterName.Contains('\\')
                    ? req.RequesterName[(req.RequesterName.IndexOf('\\') + 1)..]
                    : req.RequesterName;
                // The account name without '$' is the key into `adDnsCache`.
                var netbios = sam.TrimEnd('$');

                // SAN DNS names must be in the authorized list
                var dcEntries = hasConfig ? sanEntries : [];
                // Adds one error per SAN DNS name that no authorized entry accepts, so two bad
                // names give two errors.
                foreach (var dc in dcEntries.Where(d => !authorized.Any(a => IsAuthorizedDomain(a, d))))
                    errors.Add($"Unauthorized domain: {dc}");

                // If cert is for a computer account, compare cert domains against AD Hostname.
                // Only for computer certs — service certs (DOMAIN\svc) use DNS Name
                // SANs intentionally and must not be checked against their own AD record.
                if (hasConfig && sam.EndsWith("$")
                    && adDnsCache.TryGetValue(netbios, out var adHost))
                {
                    // A cached null means the lookup found no host record. A mismatch is only
                    // reported when the request has SAN DNS names and none equals the AD host
                    // case-insensitively. E.g. SAN "app.example.com" against AD host
                    // "web01.example.com" gives an error.
                    if (adHost is null)
                        errors.Add($"AD account not found: {sam}");
                    else if (dcEntries.Count > 0 &&
                             !dcEntries.Any(dc => StringComparer.OrdinalIgnoreCase.Equals(dc, adHost)))
                        errors.Add($"SAN doesn't match AD record for {sam} ({adHost})");
                }

                // Change management number display
                var changeMgmtValue = string.Join(", ", ExtractDnField(req.SubjectDN, ritmField));
                // The fallbacks run in order: entries of the field in SubjectDN, then the same
                // field parsed from SubjectOU, then the raw SubjectOU text.
                if (string.IsNullOrEmpty(changeMgmtValue))
                    changeMgmtValue = string.Join(", ", ExtractDnField(req.SubjectOU, ritmField));
                if (string.IsNullOrEmpty(changeMgmtValue))
                    changeMgmtValue = req.SubjectOU;

                // The same `errors` list object is kept in the detail, and the network tests later
                // append their failures to it.
                var detail = new PendingRowData
                {
                    RequestId      = req.RequestID,
                    CAConfig       = req.CAConfig,
                    CAName         = req.CAName,
                    RequesterName  = req.RequesterName,
                    CommonName     = req.CommonName,
                    SAN            = req.SAN,
                    SubjectDN      = req.SubjectDN,
                    ChangeMgmtField = ritmField,
                    ChangeMgmtValue = changeMgmtValue?.Trim() ?? "",
                    Errors         = errors,
                };
                // Keyed by request ID; a repeated ID overwrites the earlier detail.
                _pendingDetails[req.RequestID] = detail;

                // Status column: ⟳ if any network test will be performed (non-wildcard DNS Name or IP Address present)
                var (testedDnsNames, testedIpAddresses) = TestableSanHosts(req.SAN);
                // Any testable host means the row shows ⟳ even if validation errors already exist.
                // The final ✓/✗ is decided when the tests finish.
                bool networkTestsScheduled = testedDnsNames.Count > 0 || testedIpAddresses.Count > 0;
                // When tests are scheduled, colouring the Status cell waits for the test callback.
                bool willHaveServiceOrComputerFiltering = networkTestsScheduled;
                var statusDisplay = networkTestsScheduled ? "⟳" : errors.Count > 0 ? "✗" : "✓";

                // Unlike the detail's value, this skips the parsed-SubjectOU step and falls
                // straight back to the raw SubjectOU. The grid and the detail panel can therefore
                // show different text.
                var ouValue = string.Join(", ", ExtractDnField(req.SubjectDN, ritmField));
                if (string.IsNullOrEmpty(ouValue)) ouValue = req.SubjectOU;

                // The values are positional and must follow the grid's column order. The ReqId
                // column is what the network tests read back later.
                var rowIdx = _gridPending.Rows.Add(
                    statusDisplay, req.RequestID, req.RequesterName,
                    req.SubmittedWhen, req.CommonName, ouValue, req.CertificateTemplate, req.CAName);

                var row = _gridPending.Rows[rowIdx];
                // The OU cell turns red only when validation is on and the change-number check
                // failed.
                if (hasConfig && !ouOk)
                    HighlightCell(row.Cells["OU"], ClrHighRed, ClrHighRedFg);
                // Rows without network tests get their final colour now: red with errors, green
                // without.
                if (hasConfig && !willHaveServiceOrComputerFiltering)
                    HighlightCell(row.Cells["Status"],
                        errors.Count > 0 ? ClrHighRed : ClrHighGreen,
                        errors.Count > 0 ? ClrHighRedFg : ClrHighGreenFg);
            }

            // Clear any row selection so the selection highlight doesn't hide the cell colours.
            _gridPending.ClearSelection();
            // Clearing `CurrentCell` as well as the selection removes the focus highlight from the
            // first row.
            _gridPending.CurrentCell = null;

            // With no requests the grid is hidden and the watermark is shown instead, and no tests
            // are started.
            if (pending.Count == 0)
            {
                _gridPending.Visible           = false;
                _lblPendingWatermark!.Visible   = true;
                _statusLabel.Text              = "Ready.   No pending requests found.";
            }
            else
            {
                // The message depends on whether validation is configured. Either way, tests run
                // for rows that have testable hosts.
                _statusLabel.Text = hasConfig
                    ? $"Pending: {pending.Count} request(s). Running network tests…"
                    : $"⚠  {pending.Count} pending request(s) loaded — configure Authorized Domains in Settings to enable validation.";

                // Fire-and-forget: run DNS + ping and update Status column when done
                RunPendingNetworkTestsAsync();
            }
        }
        catch (Exception ex)
        {
            // The grid may already be partly filled when this is reached, since rows are added one
            // at a time.
            _statusLabel.Text = "Pending requests load failed: " + ex.Message;
        }
    }

    // The SAN hosts the pending network tests check: DNS names without a wildcard, and IP addresses.
    private static (List<string> DnsNames, List<string> IpAddresses) TestableSanHosts(string san)
    {
        var sanRaw     = san.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim()).ToList();
        var dnsNames   = sanRaw.Where(s => s.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase))
                               .Select(s => s["DNS Name=".Length..].Trim())
                               .Where(h => h.Length > 0 && !h.Contains('*')).ToList();
        var ipAddresses = sanRaw.Where(s => s.StartsWith("IP Address=", StringComparison.OrdinalIgnoreCase))
                               .Select(s => s["IP Address=".Length..].Trim())
                               .Where(h => h.Length > 0).ToList();
        return (dnsNames, ipAddresses);
    }

    /// <summary>
    /// Starts one task per grid row that has testable hosts; rows run in parallel while hosts
    /// within a row run one after another. Each task writes its results back on the UI thread
    /// through `Invoke`. Once all tasks finish, the status bar is updated.
    /// </summary>
    private async Task RunPendingNetworkTestsAsync()
    {
        // Capture UI state on the calling thread before going async
        bool highlightEnabled = _userSettings.AuthorizedDomains.Count > 0;
        var tasks = new List<Task>();

        for (int i = 0; i < _gridPending!.Rows.Count; i++)
        {
            // The request ID comes back from the grid cell, and rows without a stored detail are
            // skipped.
            var reqId = _gridPending.Rows[i].Cells["ReqId"].Value?.ToString() ?? "";
            if (!_pendingDetails.TryGetValue(reqId, out var detail)) continue;

            var (dnsNames, ipAddresses) = TestableSanHosts(detail.SAN);
            // Rows with nothing to test keep the status and colour set during load.
            if (dnsNames.Count == 0 && ipAddresses.Count == 0) continue;

            // The row index and detail are copied for the closure, and the row is later found
            // again by this index.
            int cap       = i;
            var capDetail = detail;
            tasks.Add(Task.Run(async () =>
            {
                var dnsOk  = new Dictionary<string, bool>();
                var pingOk = new Dictionary<string, bool>();

                // DNS via async — no thread pool work item
                foreach (var host in dnsNames)
                {
                    // A DNS name counts as resolved when the lookup throws no exception. Each name
                    // is then pinged with a 2000 ms timeout, and only an IPStatus of Success
                    // counts as reachable.
                    try { await System.Net.Dns.GetHostAddressesAsync(host); dnsOk[host] = true; }
                    catch { dnsOk[host] = false; }
                    try
                    {
                        using var ping = new System.Net.NetworkInformation.Ping();
                        var r = await ping.SendPingAsync(host, 2000);
                        pingOk[host] = r.Status == System.Net.NetworkInformation.IPStatus.Success;
                    }
                    catch { pingOk[host] = false; }
                }
                // IP addresses are only pinged, never resolved.
                foreach (var host in ipAddresses)
                {
                    try
                    {
                        using var ping = new System.Net.NetworkInformation.Ping();
                        var r = await ping.SendPingAsync(host, 2000);
                        pingOk[host] = r.Status == System.Net.NetworkInformation.IPStatus.Success;
                    }
                    catch { pingOk[host] = false; }
                }

                // Skips the UI update once the form is disposed.
                if (IsDisposed) return;
                // `Invoke` runs the update on the UI thread and makes the worker wait until it
                // completes.
                _gridPending.Invoke(() =>
                {
                    // Guard: the user may have switched to another view before this callback ran
                    if (cap >= _gridPending.Rows.Count) return;
                    var row       = _gridPending.Rows[cap];

                    // The results are stored on the detail so the detail panel can show per-host
                    // outcomes.
                    capDetail.DnsResults         = dnsOk;
                    capDetail.PingResults        = pingOk;
                    capDetail.NetworkTestsDone   = true;

                    // A host absent from the map reads as false and so is reported as failed.
                    foreach (var h in dnsNames.Where(h => !dnsOk.GetValueOrDefault(h)))
                        capDetail.Errors.Add($"DNS resolution failed: {h}");
                    foreach (var h in dnsNames.Concat(ipAddresses).Where(h => !pingOk.GetValueOrDefault(h)))
                        capDetail.Errors.Add($"Ping failed: {h}");

                    // Validation errors from load count too, so a row with an unauthorized domain
                    // shows ✗ even when every host answers.
                    bool hasServerIssue = capDetail.Errors.Count > 0;
                    row.Cells["Status"].Value = hasServerIssue ? "✗" : "✓";
                    if (highlightEnabled)
                        HighlightCell(row.Cells["Status"],
                            !hasServerIssue ? ClrHighGreen : ClrHighRed,
                            !hasServerIssue ? ClrHighGreenFg : ClrHighRedFg);

                    // Refresh detail panel if this request is currently open
                    if (_currentDetail?.RequestId == capDetail.RequestId)
                        PopulatePendingDetail(capDetail);
                });
            }));
        }

        // The final status waits for every row, so it reflects all tests.
        await Task.WhenAll(tasks);
        if (!IsDisposed)
            Invoke(() => _statusLabel!.Text = highlightEnabled
                ? $"Pending: {_gridPending.Rows.Count} request(s). Network tests complete."
                : $"⚠  {_gridPending.Rows.Count} pending request(s) — configure Authorized Domains in Settings to enable validation.");
    }

    // ── Detail panel helpers ──────────────────────────────────────────────────

    private void ShowPendingDetail(PendingRowData detail)
    {
        // `_currentDetail` is set first; the network test callback compares against it to decide
        // whether to refresh the panel.
        _currentDetail = detail;
        _lblDetailTitle!.Text = "Request " + detail.RequestId + "  ·  " + detail.CAName;
        _gridPending!.Visible = false;
        _lblPendingWatermark!.Visible = false;
        PopulatePendingDetail(detail);
        _pnlPendingDetail!.Visible = true;
    }

    /// <summary>
    /// The decline and issue sub-panels are hidden too. The grid or the watermark is shown
    /// depending on whether any pending details are stored.
    /// </summary>
    private void HidePendingDetail()
    {
        _pnlPendingDecline!.Visible = false;
        _pnlPendingIssue!.Visible   = false;
        _pnlPendingDetail!.Visible  = false;
        _currentDetail              = null;
        bool hasData = _pendingDetails.Count > 0;
        _gridPending!.Visible          = hasData;
        _lblPendingWatermark!.Visible  = !hasData;
    }

    /// <summary>
    /// Declared async void, so failures outside the try block are not observed by any caller.
    /// </summary>
    private async void ShowTemplateDetail(CertificateTemplate tmpl)
    {
        _currentTemplate = tmpl;

        // Disable grid while fetching ACL from LDAP (blocking call — keep off UI thread)
        _gridTemplates!.Enabled = false;
        // An empty ACL is used when the template has no LDAP path.
        List<(string, bool, bool, bool, bool, bool)> acl = [];
        try
        {
            if (!string.IsNullOrEmpty(tmpl.LdapPath))
                acl = await Task.Run(() => LdapService.GetTemplateEnrollmentAcl(tmpl.LdapPath));
        }
        catch (Exception ex)
        {
            _statusLabel!.Text = "Template ACL load failed: " + ex.Message;
            // On failure the detail panel is not shown. The finally block still re-enables the
            // grid.
            return;
        }
        finally { _gridTemplates!.Enabled = true; }

        // `_currentTemplate` is set before the await, so a later click replaces it and this stale
        // result is discarded.
        if (!ReferenceEquals(_currentTemplate, tmpl)) return; // user clicked another row

        _currentTemplateAcl = acl;

        _lblTemplateDetailTitle!.Text = tmpl.DisplayName + "  ·  " + tmpl.ShortName;
        PopulateTemplateDetail(tmpl, acl);

        bool hasIssues = tmpl.SecurityIssues.Count > 0;
        // The risk footer shows only for templates with issues that are not accepted. A null
        // `_acceptedRisks` counts as not accepted.
        bool isAccepted = _acceptedRisks != null
            && _acceptedRisks.ContainsKey(tmpl.ShortName);
        _pnlRiskFooter!.Visible = hasIssues && !isAccepted;

        bool isPublished = !string.IsNullOrWhiteSpace(tmpl.PublishedOn);
        // Publish is offered only for custom templates that are unpublished; Unpublish is offered
        // whenever the template is published.
        _btnPublishTemplate!.Visible   = tmpl.IsCustomTemplate && !isPublished;
        _btnUnpublishTemplate!.Visible = isPublished;

        // The template toolbar and grid are hidden so the detail panel takes their place.
        _chkTmplPublished!.Visible = false;
        _chkTmplCustomOnly!.Visible = false;
        _chkTmplDefaultOnly!.Visible = false;
        _btnTmplExportExcel!.Visible = false;
        _pnlTmplToolbar!.Visible        = false;
        _gridTemplates!.Visible         = false;
        _pnlTemplateDetail!.Visible  = true;
    }

    private void ShowFailedDetail(FailedRequest req)
    {
        _currentFailedRequest = req;
        _lblFailedDetailTitle!.Text = $"Request {req.RequestID}  ·  {req.Disposition}  ·  {req.CAName}";
        PopulateFailedDetail(req);
        // The DC check button appears only when there is a template name and the failure looks
        // like a permission denial.
        _btnCheckTemplateDCs!.Visible = !string.IsNullOrEmpty(req.CertificateTemplate) && IsTemplatePermissionError(req);
        _grid1!.Visible               = false;
        _pnlFailedDetail!.Visible     = true;
    }

    /// <summary>
    /// Returns true when the failure looks like a certificate-template permission denial.
    /// 0x80094012 = CERTSRV_E_TEMPLATE_PERMISSION_DENIED
    /// Disposition message is also matched for broader catch-all coverage.
    /// </summary>
    private static bool IsTemplatePermissionError(FailedRequest req)
    {
        // A null code or message is treated as empty. The keyword fallback is broad: any message
        // containing "access", for example, returns true even without a matching code.
        var code = req.StatusCode ?? "";
        var msg  = req.DispositionMessage ?? "";
        // Primary: explicit HRESULT codes
        if (code.Contains("80094012", StringComparison.OrdinalIgnoreCase)) return true; // TEMPLATE_PERMISSION_DENIED
        if (code.Contains("80094011", StringComparison.OrdinalIgnoreCase)) return true; // TEMPLATE_AUTOENROLLMENT_DENIED
        if (code.Contains("80070005", StringComparison.OrdinalIgnoreCase)) return true; // E_ACCESSDENIED
        // Fallback: text contains template/permission keywords (for interface path failures)
        return msg.Contains("permission",  StringComparison.OrdinalIgnoreCase)
            || msg.Contains("template",    StringComparison.OrdinalIgnoreCase)
            || msg.Contains("denied",      StringComparison.OrdinalIgnoreCase)
            || msg.Contains("access",      StringComparison.OrdinalIgnoreCase)
            || msg.Contains("enroll",      StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With `refresh` set, the failed list is reloaded and the returned task is discarded.
    /// Otherwise the grid or the watermark is shown depending on whether `_allRequests` has
    /// entries.
    /// </summary>
    private void HideFailedDetail(bool refresh = false)
    {
        _pnlFailedDetail!.Visible = false;
        _currentFailedRequest     = null;
        if (refresh)
        {
            _ = LoadFailedAsync();
        }
        else
        {
            bool hasData = _allRequests.Count > 0;
            _grid1!.Visible                = hasData;
            _lblFailedWatermark!.Visible    = !hasData;
        }
    }

    private async Task CheckTemplateDCsAsync()
    {
        // The request is captured locally so a change of `_currentFailedRequest` during the await
        // does not affect this run.
        var req = _currentFailedRequest;
        if (req is null || string.IsNullOrEmpty(req.CertificateTemplate)) return;
        _btnCheckTemplateDCs!.Enabled = false;
        _btnCheckTemplateDCs.Text     = "  ⏳  Checking…";
        List<AdDcCheckResult> results;
        try
        {
            // The blocking check across all DCs runs off the UI thread.
            results = await Task.Run(() => LdapService.CheckTemplateOnAllDCs(req.CertificateTemplate));
        }
        catch (Exception ex)
        {
            MessageBox.Show("DC check failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally
        {
            // The button is restored whether the check succeeds or fails.
            _btnCheckTemplateDCs!.Enabled = true;
            _btnCheckTemplateDCs.Text     = "  🔍  Check All DCs";
        }
        // The dialog opens only after a successful check, and after the button has been restored.
        ShowAdConvergenceDialog(results, $"Template \"{req.CertificateTemplate}\" — AD Replication Check", true);
    }
}
