/*
 * Searches one or more certificate authorities by running certutil, and returns the matching
 * certificate rows together with per-CA error messages. SearchAsync splits the filters into OR
 * groups. For each CA, each group becomes one restricted, CSV-formatted certutil query; rows are
 * then parsed and checked again client-side where the server-side restriction cannot express the
 * filter. DNS-name filters are handled last: each remaining candidate's Subject Alternative Name
 * is fetched with an extra certutil call, and those results are kept in a process-wide cache
 * shared by every search. The remaining static helpers build restrict clauses, match wildcards and
 * template names, parse certutil text and CSV, and turn certutil errors into readable messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin.Services;

public static class CertSearchService
{
    private const int SearchTimeoutMs = 300_000;   // 5 min — large CA ingests can be slow over network
    /// <summary>
    /// Timeout for each single-request SAN lookup, far shorter than the bulk search timeout because
    /// each call returns one row.
    /// </summary>
    private const int SanLookupTimeoutMs = 15_000;
    /// <summary>
    /// Maximum certutil SAN lookups running at once within one 50-candidate batch of one CA.
    /// </summary>
    private const int SanLookupConcurrency = 4;
    /// <summary>
    /// Number of CAs searched at the same time by SearchAsync.
    /// </summary>
    private const int CaParallelism = 4;
    /// <summary>
    /// Entry count at which FetchSanFromFullView evicts part of the SAN cache before adding.
    /// </summary>
    private const int MaxSanCacheSize = 10_000;
    /// <summary>
    /// Columns requested from certutil; the header parsing in SearchAsync accepts these names and
    /// also several display-style names for each column.
    /// </summary>
    private const string OutCols = "RequestID,RequesterName,CertificateTemplate,CommonName,NotAfter,Disposition,SerialNumber,NotBefore,DistinguishedName,CertificateHash";

    // ── SAN result cache ──────────────────────────────────────────────────────
    // Keyed by "caConfig|requestId" (lower-cased). Populated on first DNS-filter
    // hit; subsequent searches for the same request skip the certutil -view call.
    private static readonly ConcurrentDictionary<string, string> _sanCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The dictionary already compares case-insensitively, so lower-casing here only normalises the
    /// stored key text.
    /// </summary>
    private static string SanCacheKey(string caConfig, string requestId)
        => (caConfig + "|" + requestId).ToLowerInvariant();

    /// <summary>
    /// After clearing, DNS-filtered searches rerun certutil for every candidate, including lookups
    /// that earlier returned nothing.
    /// </summary>
    public static void ClearSanCache() => _sanCache.Clear();

    /// <summary>
    /// Returns results and error strings rather than throwing for per-CA failures; cancellation is
    /// rethrown, so a cancelled search ends in an exception instead of partial results.
    /// afterRequestIdPerCa limits each CA to rows with a higher RequestID.
    /// </summary>
    public static async Task<(List<CertSearchResult> Results, List<string> Errors)> SearchAsync(
        List<CaInfo> caList,
        List<SearchFilter> filters,
        string dispositionClause,
        IReadOnlyList<CertificateTemplate> templates,
        Action<string>? progress,
        CancellationToken ct,
        Dictionary<string, long>? afterRequestIdPerCa = null)
    {
        // Concurrent bags because up to CaParallelism CA tasks add to them at the same time.
        var resultsBag = new ConcurrentBag<CertSearchResult>();
        var errorsBag  = new ConcurrentBag<string>();

        // With no CAs the result is empty and a single configuration error is returned.
        if (caList.Count == 0)
        {
            errorsBag.Add("No CAs are configured.  Add CA servers in App Settings → PKI Servers.");
            return (resultsBag.ToList(), errorsBag.ToList());
        }

        // ── Template lookup tables (for restriction building + client-side matching) ─
        var tmplByShort   = (templates ?? Array.Empty<CertificateTemplate>())
                            .Where(t => !string.IsNullOrEmpty(t.ShortName))
                            .GroupBy(t => t.ShortName.Replace(" ", ""), StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Short and display names are keyed with spaces removed and OIDs as-is; when several
        // templates share a key, the first one listed wins.
        var tmplByDisplay = (templates ?? Array.Empty<CertificateTemplate>())
                            .Where(t => !string.IsNullOrEmpty(t.DisplayName))
                            .GroupBy(t => t.DisplayName.Replace(" ", ""), StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var tmplByOid     = (templates ?? Array.Empty<CertificateTemplate>())
                            .Where(t => !string.IsNullOrEmpty(t.OID))
                            .GroupBy(t => t.OID, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Governs whether an exact TemplateOid restrict is also confirmed client-side against
        // known templates.
        bool templatesLoaded = tmplByOid.Count > 0 || tmplByShort.Count > 0;

        // With no filters this yields one empty group, so each CA is still queried once with an
        // open restriction.
        var orGroups = SplitOrGroups(filters);

        // Each CA runs independently; an ordinary exception in one CA becomes an error entry and
        // does not stop the others.
        await Parallel.ForEachAsync(caList,
            new ParallelOptions { MaxDegreeOfParallelism = CaParallelism, CancellationToken = ct },
            async (ca, token) =>
            {
                token.ThrowIfCancellationRequested();
                progress?.Invoke($"Searching {ca.CAName}…");

                try
                {
                    // Per-CA set of "config|requestId" keys, so a row matched by several OR groups
                    // appears only once.
                    var seen       = new HashSet<string>();
                    var caResults  = new List<CertSearchResult>();

                    // Each OR group is a separate certutil query; the CA's results are the union
                    // of all groups.
                    foreach (var group in orGroups)
                    {
                        token.ThrowIfCancellationRequested();

                        // DNS filters never reach the restrict string; pass 2 checks them against
                        // SANs fetched one request at a time.
                        var dnsFilters      = group.Where(f => f.Field == SearchField.DnsName).ToList();
                        var nonDns          = group.Where(f => f.Field != SearchField.DnsName).ToList();
                        var restrictParts   = new List<string>();
                        var clientFilters   = new List<(SearchField Field, string Value)>();

                        // The disposition clause is added to every group's restriction.
                        if (!string.IsNullOrEmpty(dispositionClause))
                            restrictParts.Add(dispositionClause);

                        foreach (var f in nonDns)
                        {
                            if (f.Field == SearchField.TemplateName)
                            {
                                // Whenever a clause is built, or the template is a wildcard, the
                                // row is also checked client-side, because certutil may show the
                                // template as a name, a display name or an OID.
                                var (rClause, needsClient) = BuildTemplateClause(f.Value, tmplByShort, tmplByDisplay, tmplByOid);
                                if (rClause != null)
                                    restrictParts.Add(rClause);
                                if (needsClient || rClause != null)
                                    clientFilters.Add((f.Field, f.Value));
                            }
                            else if (f.Field == SearchField.TemplateOid)
                            {
                                // An exact OID goes to certutil directly; a wildcard or empty
                                // value is only matched client-side.
                                var inputOid = f.Value.Trim();
                                bool isPattern = inputOid.Contains('*') || inputOid.Contains('?');
                                if (!string.IsNullOrEmpty(inputOid) && !isPattern)
                                {
                                    restrictParts.Add("CertificateTemplate=" + inputOid);
                                    // Confirming the OID client-side only helps when template
                                    // tables exist to cross-reference the value certutil prints.
                                    if (templatesLoaded)
                                        clientFilters.Add((f.Field, f.Value));
                                }
                                else
                                {
                                    clientFilters.Add((f.Field, f.Value));
                                }
                            }
                            else
                            {
                                // Other fields use BuildClause, which returns either a server
                                // clause or a request for client matching.
                                var (r, needsClient) = BuildClause(f);
                                if (r != null)   restrictParts.Add(r);
                                if (needsClient) clientFilters.Add((f.Field, f.Value));
                            }
                        }

                        // Incremental refresh: append RequestID bound (picks up only newer certs).
                        // Lookup order: CAName → CAConfig → ServerName (legacy).
                        if (afterRequestIdPerCa != null)
                        {
                            // The highest ID among the CA's name, config and server keys wins; for
                            // example, name 120 and config 150 give "RequestID>150". A missing or
                            // zero ID adds nothing.
                            long lastId = 0L;
                            if (afterRequestIdPerCa.TryGetValue(ca.CAName, out var idByName))
                                lastId = idByName;
                            if (afterRequestIdPerCa.TryGetValue(ca.CAConfig, out var idByConfig) && idByConfig > lastId)
                                lastId = idByConfig;
                            if (afterRequestIdPerCa.TryGetValue(ca.ServerName, out var idByHost) && idByHost > lastId)
                                lastId = idByHost;

                            if (lastId > 0)
                                restrictParts.Add($"RequestID>{lastId}");
                        }

                        // Restrict parts are joined with commas into one argument.
                        string restrictStr = string.Join(",", restrictParts);
                        // When no part exists, "RequestID>0" keeps the restrict argument non-empty
                        // while matching every row.
                        string restrict    = string.IsNullOrEmpty(restrictStr) ? "RequestID>0" : restrictStr;

                        var args = new List<string>
                        {
                            "-config", ca.CAConfig,
                            "-view",
                            "-restrict", restrict,
                            "-out", OutCols,
                            "csv"
                        };

                        // RunProcess is synchronous, so it runs on the thread pool and is bounded
                        // by SearchTimeoutMs and the token.
                        var (exitCode, lines) = await Task.Run(
                            () => ProcessHelper.RunProcess("certutil", args.ToArray(), SearchTimeoutMs, token),
                            token);

                        // A failing query records a readable error and skips this group; the other
                        // groups of the same CA still run.
                        if (exitCode != 0)
                        {
                            errorsBag.Add($"{ca.CAName}: {ExtractCertutilError(lines, exitCode)}");
                            continue;
                        }

                        // Drops blank lines, certutil status lines, separators and "Row N" lines,
                        // leaving the CSV header followed by data rows.
                        var dataLines = lines.Where(IsDataLine).ToArray();
                        // Only a header, or nothing at all, means the CA returned no rows for this
                        // group.
                        if (dataLines.Length <= 1) continue;

                        // Each index is -1 when none of its header aliases is present; Get then
                        // yields "" for that column.
                        var headers  = ParseCsvLine(dataLines[0]);
                        var idIdx    = IndexOfAny(headers, "Issued Request ID", "Request ID", "RequestID");
                        var nameIdx  = IndexOfAny(headers, "Requester Name", "RequesterName");
                        var tmplIdx  = IndexOfAny(headers, "Certificate Template", "CertificateTemplate", "Cert Template", "Template", "Template Name");
                        var cnIdx    = IndexOfAny(headers, "Common Name", "Issued Common Name", "CommonName", "SubjectCommonName", "Subject Common Name");
                        var expIdx   = IndexOfAny(headers, "Certificate Expiration Date", "NotAfter", "Not After", "Expiration Date");
                        var dispIdx  = IndexOfAny(headers, "Request Disposition", "Disposition");
                        var serialIdx= IndexOfAny(headers, "Certificate Serial Number", "Issued Serial Number", "Serial Number", "SerialNumber");
                        var notBefIdx= IndexOfAny(headers, "Certificate Effective Date", "NotBefore", "Not Before");
                        var dnIdx    = IndexOfAny(headers, "DistinguishedName", "Issued Distinguished Name", "Issued Subject", "Subject", "Issued Dist Name", "Distinguished Name");
                        var hashIdx  = IndexOfAny(headers, "Certificate Hash", "CertificateHash", "Thumbprint");

                        // Pass 1 — parse and apply client-side filters (no additional certutil calls)
                        var candidates = new List<(string ReqId, string Name, string Tmpl, string Cn,
                                                   string Exp, string Disp, string Serial,
                                                   string DN, string Hash, string NotBef)>();
                        // Skips the header row; every other row is checked against all client
                        // filters before it becomes a candidate.
                        foreach (var line in dataLines.Skip(1))
                        {
                            token.ThrowIfCancellationRequested();
                            var f     = ParseCsvLine(line);
                            // Returns the trimmed field with quotes removed, or "" for a missing
                            // column or a short row.
                            string Get(int i) => i < 0 || i >= f.Length ? "" : f[i].Trim('"').Trim();
                            var reqId = Get(idIdx);
                            // Rows without a request ID are dropped, since the ID keys the dedup
                            // set and the SAN lookup.
                            if (string.IsNullOrEmpty(reqId)) continue;

                            bool clientMatch = true;
                            // Client filters are ANDed within the group; the first failure rejects
                            // the row.
                            foreach (var (field, value) in clientFilters)
                            {
                                // IssuedAfterHours keeps rows whose NotBefore, parsed in the
                                // current culture, falls within the last N hours of local time;
                                // for example, 24 keeps certificates effective since this time
                                // yesterday. An unparsable hour value or date rejects the row.
                                bool match = field switch
                                {
                                    SearchField.RequestId      => reqId               is string r1 && WildcardMatch(r1, value),
                                    SearchField.RequesterName  => Get(nameIdx)        is string r2 && WildcardMatch(r2, value),
                                    SearchField.TemplateName   => Get(tmplIdx)        is string r3 && MatchesTemplateName(r3, value, tmplByShort, tmplByDisplay, tmplByOid),
                                    SearchField.TemplateOid    => Get(tmplIdx)        is string r4 && MatchesTemplateOid(r4, value, tmplByShort, tmplByDisplay, tmplByOid),
                                    SearchField.CommonName     => Get(cnIdx)          is string r5 && WildcardMatch(r5, value),
                                    SearchField.SerialNumber   => Get(serialIdx)      is string r6 && WildcardMatch(r6, value),
                                    SearchField.OrgUnit        => Get(dnIdx)          is string r7 && MatchesDnField(r7, value),
                                    SearchField.IssuedAfterHours =>
                                        double.TryParse(value, System.Globalization.NumberStyles.Any,
                                                System.Globalization.CultureInfo.InvariantCulture, out double hrs)
                                        && Get(notBefIdx) is string nbStr
                                        && DateTime.TryParse(nbStr, out DateTime nb)
                                        && nb >= DateTime.Now.AddHours(-hrs),
                                    _ => WildcardMatch("", value)
                                };
                                // Stops at the first failed filter, so later filters are not
                                // evaluated for this row.
                                if (!match) { clientMatch = false; break; }
                            }
                            if (!clientMatch) continue;

                            candidates.Add((reqId, Get(nameIdx), Get(tmplIdx), Get(cnIdx),
                                           Get(expIdx), Get(dispIdx), Get(serialIdx),
                                           Get(dnIdx), Get(hashIdx), Get(notBefIdx)));
                        }

                        // Pass 2 — with DNS filters, process in batches of 50 and emit progress after
                        // each batch; otherwise all candidates are added directly.
                        if (dnsFilters.Count > 0)
                        {
                            // Batches bound how many SAN lookups are in flight and give progress
                            // updates; for example, 120 candidates report 50/120, 100/120 and then
                            // 120/120, each sent before its batch is looked up.
                            int total       = candidates.Count;
                            int processed   = 0;
                            const int Batch = 50;

                            // Cancellation is checked once per batch and again inside each lookup.
                            for (int batchStart = 0; batchStart < total; batchStart += Batch)
                            {
                                token.ThrowIfCancellationRequested();
                                var batch = candidates.Skip(batchStart).Take(Batch).ToList();
                                processed += batch.Count;
                                progress?.Invoke($"Checking SAN: {processed}/{total} cert(s) in {ca.CAName}…");

                                // Fetch SANs in parallel with a per-batch concurrency cap
                                var sanSem = new SemaphoreSlim(SanLookupConcurrency);
                                // Only non-empty SANs are stored; a candidate missing here is
                                // treated as having an empty SAN and fails every DNS filter.
                                var sanMap = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                                // All lookups of the batch are started together, and the semaphore
                                // lets only SanLookupConcurrency of them run certutil at once.
                                await Task.WhenAll(batch.Select(async cand =>
                                {
                                    // Waiting honours the token, so a cancelled search stops
                                    // queued lookups before they take a slot.
                                    await sanSem.WaitAsync(token);
                                    try
                                    {
                                        token.ThrowIfCancellationRequested();
                                        string s = await Task.Run(
                                            () => FetchSanFromFullView(ca.CAConfig, cand.ReqId, token), token);
                                        if (!string.IsNullOrEmpty(s))
                                            sanMap[cand.ReqId] = s;
                                    }
                                    finally { sanSem.Release(); }
                                }));

                                // Candidates are checked in their original CSV order, not in
                                // lookup completion order.
                                foreach (var cand in batch)
                                {
                                    token.ThrowIfCancellationRequested();
                                    // Each DNS filter must match at least one hostname in the SAN;
                                    // for example, filters "web*" and "*.example.com" both pass
                                    // for SAN "DNS Name=web.example.com".
                                    string san = sanMap.TryGetValue(cand.ReqId, out var s) ? s : "";

                                    bool sanMatch = true;
                                    foreach (var dnsF in dnsFilters)
                                    {
                                        bool found = ExtractDnsHostnames(san)
                                            .Any(dns => WildcardMatch(dns, dnsF.Value));
                                        if (!found) { sanMatch = false; break; }
                                    }
                                    if (!sanMatch) continue;

                                    // The matched SAN text is carried into the result; duplicates
                                    // from earlier OR groups are skipped.
                                    if (seen.Add(ca.CAConfig + "|" + cand.ReqId))
                                        caResults.Add(new CertSearchResult(
                                            ca.CAName, ca.CAConfig, cand.ReqId,
                                            cand.Name, cand.Tmpl, cand.Cn,
                                            cand.DN, san, cand.Exp,
                                            cand.Disp, cand.Serial, cand.Hash, true, cand.NotBef));
                                }

                                // A new semaphore is created and disposed for each batch, once
                                // every lookup of that batch has finished.
                                sanSem.Dispose();
                            }
                        }
                        else
                        {
                            // Without DNS filters no SAN is fetched, so results carry an empty SAN
                            // string.
                            foreach (var cand in candidates)
                            {
                                if (seen.Add(ca.CAConfig + "|" + cand.ReqId))
                                    caResults.Add(new CertSearchResult(
                                        ca.CAName, ca.CAConfig, cand.ReqId,
                                        cand.Name, cand.Tmpl, cand.Cn,
                                        cand.DN, "", cand.Exp,
                                        cand.Disp, cand.Serial, cand.Hash, true, cand.NotBef));
                            }
                        }
                    }

                    // Results reach the shared bag only after every group of this CA finishes, so
                    // an exception part-way through adds none of this CA's rows.
                    foreach (var cr in caResults)
                        resultsBag.Add(cr);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { errorsBag.Add($"{ca.CAName}: {ex.Message}"); }
            });

        // Results are in no particular order across CAs, because the bag is filled by concurrent
        // tasks.
        return (resultsBag.ToList(), errorsBag.ToList());
    }

    /// <summary>The Requester Name of a certutil -view -restrict (no -out) block; "" when absent.</summary>
    public static string ParseRequesterNameFromCertView(string[] lines)
    {
        // certutil -view prints the column as:  Requester Name: "LORDALIN\alice"
        foreach (var line in lines)
        {
            var t = line.Trim();
            // The first matching line wins; surrounding whitespace and quotes are removed from the
            // value.
            if (t.StartsWith("Requester Name:", StringComparison.OrdinalIgnoreCase))
                return t.Substring("Requester Name:".Length).Trim().Trim('"');
        }
        // An empty string means the block had no Requester Name line.
        return "";
    }

    /// <summary>
    /// Parses the Subject Alternative Name section from a certutil -view -restrict (no -out) block.
    /// Block format: "      Subject Alternative Name\n          DNS Name=host.example.com\nValue:"
    /// Public so it can be unit-tested without running certutil.
    /// </summary>
    public static string ParseSanFromFullView(string[] lines)
    {
        // Collects the indented entry lines under the SAN heading, stripped of leading whitespace.
        var sanLines  = new List<string>();
        bool inSan    = false;
        // Indentation of the heading line; entries must be indented further than this to belong to
        // the section.
        int  expectedIndent = 0;

        foreach (var line in lines)
        {
            // Zero-length lines are skipped in both states, so they never end the SAN section.
            if (line.Length == 0) continue;

            if (!inSan)
            {
                string trimmed = line.TrimStart();
                if (trimmed.TrimEnd().Equals("Subject Alternative Name", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, a heading with six leading spaces sets 6, and entries indented
                    // by ten spaces are then collected.
                    expectedIndent = line.Length - trimmed.Length;
                    inSan = true;
                }
            }
            else
            {
                // A whitespace-only line that is not empty ends the section.
                if (string.IsNullOrWhiteSpace(line)) break;
                string trimmed = line.TrimStart();
                int indent = line.Length - trimmed.Length;
                // The first line indented no deeper than the heading, such as a following "Value:"
                // line at the same or a lower level, ends the section.
                if (indent <= expectedIndent || string.IsNullOrEmpty(trimmed)) break;
                sanLines.Add(trimmed);
            }
        }

        // Entries are joined with newlines, which ExtractDnsHostnames splits on again.
        return string.Join("\n", sanLines);
    }

    // Checks _sanCache first; falls back to certutil -view (no -out).
    // An empty string is stored for failed lookups so they are never retried either.
    private static string FetchSanFromFullView(string caConfig, string requestId,
        CancellationToken ct = default)
    {
        // A cache hit returns at once without running certutil, including an empty result from an
        // earlier lookup.
        string key = SanCacheKey(caConfig, requestId);
        if (_sanCache.TryGetValue(key, out var cached)) return cached;

        // Restricting to one RequestID with no -out gives the full row dump, which contains the
        // SAN extension text.
        var args = new[] { "-config", caConfig, "-view", "-restrict", "RequestID=" + requestId };
        var (exitCode, lines) = ProcessHelper.RunProcess("certutil", args, SanLookupTimeoutMs, ct);
        // A failed certutil run is treated the same as a certificate with no SAN.
        string sanResult = exitCode == 0 ? ParseSanFromFullView(lines) : "";

        // Evict 25% when the cache is full so repeated calls stay warm
        if (_sanCache.Count >= MaxSanCacheSize)
        {
            // Removes 2,500 keys in the dictionary's enumeration order, which has no defined
            // relation to when they were added.
            int toRemove = MaxSanCacheSize / 4;
            foreach (var k in _sanCache.Keys.Take(toRemove))
                _sanCache.TryRemove(k, out _);
        }
        // TryAdd keeps an entry that another concurrent lookup already stored for the same key.
        _sanCache.TryAdd(key, sanResult);

        return sanResult;
    }

    /// <summary>
    /// Returns the hostnames found in SAN text; for example, "DNS
    /// Name=a.example.com&amp;dns=b.example.com" yields a.example.com and b.example.com.
    /// </summary>
    private static IEnumerable<string> ExtractDnsHostnames(string sanValue)
    {
        // An empty SAN yields no hostnames, so it fails every DNS filter.
        if (string.IsNullOrEmpty(sanValue)) yield break;
        // Entries may be separated by line breaks or '&'; blank pieces are dropped.
        var entries = sanValue.Split(new[] { '\n', '\r', '&' },
                                     StringSplitOptions.RemoveEmptyEntries)
                              .Select(e => e.Trim())
                              .Where(e => !string.IsNullOrEmpty(e));

        // Bare entries count as hostnames only when they contain a dot and neither '=' nor '@',
        // which leaves out other name types and email-style values.
        foreach (var entry in entries)
        {
            if (entry.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase))
                yield return entry[9..].Trim();
            else if (entry.StartsWith("dns=", StringComparison.OrdinalIgnoreCase))
                yield return entry[4..].Trim();
            else if (!entry.Contains('=') && !entry.Contains('@') && entry.Contains('.'))
                yield return entry;
        }
    }

    // ── OR-group splitting ────────────────────────────────────────────────────

    private static List<List<SearchFilter>> SplitOrGroups(List<SearchFilter> filters)
    {
        // Consecutive filters are ANDed within a group, and an Or conditional starts a new group;
        // for example, A, B(Or), C(And) gives [[A], [B, C]].
        var groups  = new List<List<SearchFilter>>();
        var current = new List<SearchFilter>();

        // The conditional on the first filter is ignored, since it has no earlier filter to join.
        for (int i = 0; i < filters.Count; i++)
        {
            var f = filters[i];
            if (i > 0 && f.Conditional == SearchConditional.Or && current.Count > 0)
            {
                groups.Add(current);
                current = new List<SearchFilter>();
            }
            current.Add(f);
        }

        // The last group is added even when it holds a single filter.
        if (current.Count > 0)
            groups.Add(current);

        // For an empty filter list, groups is empty and one empty group is returned instead.
        return groups.Count > 0 ? groups : new List<List<SearchFilter>> { current };
    }

    // ── Template restrict-clause builder ─────────────────────────────────────

    /// <summary>
    /// Builds the certutil restrict clause for a TemplateName filter.
    /// Returns the clause string (or null if none can be built)
    /// and whether a follow-up client-side filter pass is needed.
    /// Strategy: exact match via OID (most reliable), or exact match via short/display name.
    /// If the input is a wildcard pattern no clause is built and matching is done client-side.
    /// </summary>
    private static (string? RestrictClause, bool NeedsClientFilter) BuildTemplateClause(
        string userInput,
        Dictionary<string, CertificateTemplate> byShort,
        Dictionary<string, CertificateTemplate> byDisplay,
        Dictionary<string, CertificateTemplate> byOid)
    {
        // A blank template name adds neither a clause nor a client filter, so it does not narrow
        // the search.
        var input = userInput.Trim();
        if (string.IsNullOrEmpty(input))
            return (null, false);

        // If it looks like a wildcard, handle client-side
        if (input.Contains('*') || input.Contains('?'))
            return (null, true);

        // Short and display names are looked up with spaces removed, matching how the lookup
        // tables were keyed; OIDs use the input as typed.
        var noSpaces = input.Replace(" ", "");

        // try exact lookup
        var tmpl = byShort.GetValueOrDefault(noSpaces)
                ?? byDisplay.GetValueOrDefault(noSpaces)
                ?? byOid.GetValueOrDefault(input);   // OIDs use dots, no spaces

        // The CA stores a version 1 template by its name and a version 2+ one by its OID.
        if (tmpl != null && !string.IsNullOrEmpty(tmpl.OID) && tmpl.SchemaVersion != 1)
            return ($"CertificateTemplate={tmpl.OID}", false);

        // Fallback: short name lookup
        if (tmpl != null && !string.IsNullOrEmpty(tmpl.ShortName))
            return ($"CertificateTemplate={tmpl.ShortName.Replace(" ", "")}", false);

        // Unknown template — pass through whatever the user typed and hope CA recognises it
        return ($"CertificateTemplate={noSpaces}", true);
    }

    /// <summary>
    /// Client-side comparison of a certutil-displayed template name against a user/wildcard pattern.
    /// certutil may display the short name OR display name OR OID depending on AD configuration.
    /// </summary>
    private static bool MatchesTemplateName(string certutilValue, string pattern,
        Dictionary<string, CertificateTemplate> byShort,
        Dictionary<string, CertificateTemplate> byDisplay,
        Dictionary<string, CertificateTemplate> byOid)
    {
        var cvNoSpaces = certutilValue.Replace(" ", "");
        var pNoSpaces  = pattern.Replace(" ", "");

        // Direct wildcard match on raw value
        if (WildcardMatch(cvNoSpaces, pNoSpaces)) return true;

        // Cross-reference: get display name / short name and try each
        var tmpl = byShort.GetValueOrDefault(cvNoSpaces)
                ?? byDisplay.GetValueOrDefault(cvNoSpaces)
                ?? byOid.GetValueOrDefault(certutilValue.Trim().Split(' ')[0]);   // "OID Name" of a v2+ template

        if (tmpl == null) return false;

        // The pattern is tried against the template's display name, short name and OID; for
        // example, "Web*" matches when certutil shows only the OID of a template whose display
        // name starts with "Web".
        return WildcardMatch(tmpl.DisplayName.Replace(" ", ""), pNoSpaces)
            || WildcardMatch(tmpl.ShortName.Replace(" ", ""),   pNoSpaces)
            || WildcardMatch(tmpl.OID,                           pattern.Trim());
    }

    /// <summary>
    /// Client-side comparison of a certutil-displayed template OID against a user/wildcard pattern.
    /// certutil may display the OID, the short name, or the display name depending on AD configuration.
    /// </summary>
    private static bool MatchesTemplateOid(string certutilValue, string pattern,
        Dictionary<string, CertificateTemplate> byShort,
        Dictionary<string, CertificateTemplate> byDisplay,
        Dictionary<string, CertificateTemplate> byOid)
    {
        // An empty OID pattern matches every row.
        var p = pattern.Trim();
        if (string.IsNullOrEmpty(p)) return true;

        // The trimmed raw value is tried first, then the OID of the template it names.
        var cv = certutilValue.Trim();

        // direct comparison (or wildcard) against the raw certutil value
        if (WildcardMatch(cv, p)) return true;

        // cross-reference: look up template and compare against its OID
        var cvNoSpaces = cv.Replace(" ", "");
        // The raw value may be a short name, a display name or an OID, so all three tables are
        // tried in that order.
        var tmpl = byShort.GetValueOrDefault(cvNoSpaces)
                ?? byDisplay.GetValueOrDefault(cvNoSpaces)
                ?? byOid.GetValueOrDefault(cv);

        // A value that matches no known template fails unless the raw comparison above already
        // matched.
        if (tmpl == null) return false;

        // Only the resolved template's OID is compared here, not its names.
        return WildcardMatch(tmpl.OID, p);
    }

    // ── Other restrict clause builder ─────────────────────────────────────────

    private static (string? Clause, bool NeedsClientFilter) BuildClause(SearchFilter f)
    {
        // An empty value adds no clause and no client filter, so the filter is effectively
        // ignored.
        var v = f.Value.Trim();
        if (string.IsNullOrEmpty(v)) return (null, false);

        switch (f.Field)
        {
            // DNS filters are checked only against SANs in pass 2.
            case SearchField.DnsName:
                return (null, false);

            case SearchField.TemplateName:
            case SearchField.TemplateOid:
                return (null, false);

            // OU and hours filters have no server clause; they are always checked on the parsed
            // rows.
            case SearchField.OrgUnit:
                return (null, true);

            case SearchField.IssuedAfterHours:
                return (null, true);

            // An exact ID is filtered by certutil only; for example, "42" becomes "RequestID=42",
            // while "4*" is matched client-side.
            case SearchField.RequestId:
            {
                // try the restrict clause; fall back to client filtering for wildcards
                if (!v.Contains('*') && !v.Contains('?'))
                    return ("RequestID=" + v, false);
                return (null, true);
            }

            // Common and requester names are always matched client-side, even without wildcards.
            case SearchField.CommonName:
            case SearchField.RequesterName:
                return (null, true);

            // Serial numbers follow the same rule as request IDs: an exact value becomes a
            // restrict clause, and a wildcard is matched client-side.
            case SearchField.SerialNumber:
            {
                if (!v.Contains('*') && !v.Contains('?'))
                    return ("SerialNumber=" + v, false);
                return (null, true);
            }

            // Any other field adds no clause and no client filter.
            default:
                return (null, false);
        }
    }

    /// <summary>
    /// Matches a specific DN attribute value (e.g. OU) from a certutil DistinguishedName string.
    /// The encoded pattern is "OU\0pattern". Extracts all matching attribute values from the DN
    /// and tests each against the wildcard pattern — avoids false partial matches on other attributes.
    /// </summary>
    private static bool MatchesDnField(string dn, string encodedPattern)
    {
        // Without a NUL separator, the whole DN string is compared against the pattern.
        int sep = encodedPattern.IndexOf('\0');
        if (sep < 0) return WildcardMatch(dn, encodedPattern);

        // The attribute name before the separator selects which DN components are tested.
        string dnKey  = encodedPattern[..sep];
        string valuePattern = encodedPattern[(sep + 1)..];

        // DN format from certutil: "CN=xxx, OU=Private, OU=Example Org, ..."
        var pattern = new System.Text.RegularExpressions.Regex(
            @"(?:^|,)\s*" + System.Text.RegularExpressions.Regex.Escape(dnKey) + @"\s*=\s*([^,]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Every occurrence of the attribute is tried; for example, DN "CN=x, OU=Sales, OU=Main"
        // with "OU\0Sa*" captures "Sales" and "Main", and "Sales" matches.
        foreach (System.Text.RegularExpressions.Match m in pattern.Matches(dn))
        {
            if (WildcardMatch(m.Groups[1].Value.Trim(), valuePattern))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Full-string, case-insensitive matching where '*' is any run of characters and '?' is exactly
    /// one; for example, "web*" becomes "^web.*$".
    /// </summary>
    public static bool WildcardMatch(string input, string pattern)
    {
        // Without wildcards this is a plain case-insensitive equality, and no regex is built.
        if (!pattern.Contains('*') && !pattern.Contains('?'))
            return input.Equals(pattern, StringComparison.OrdinalIgnoreCase);

        // Escaping first keeps other regex characters literal, then the escaped '*' and '?' become
        // their regex forms.
        string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                                 .Replace("\\*", ".*")
                                 .Replace("\\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(input, regex,
               System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    // ── Utilities ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Extracts the meaningful certutil error message from output lines.
    /// certutil prints "CertUtil: &lt;message&gt;" for its own errors and a bare
    /// "CertUtil: WIN32: N (0x...)" for raw RPC/OS errors.  We skip the bare HRESULT
    /// line when a human-readable line with the same prefix precedes it.
    /// </summary>
    internal static string ExtractCertutilError(IReadOnlyList<string> lines, int exitCode)
    {
        // Only lines starting with "CertUtil:" are considered, trimmed of surrounding whitespace.
        var certutilLines = lines
            .Where(l => l.StartsWith("CertUtil:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l.Trim())
            .ToList();

        // Prefer the first "CertUtil: <human text>" line that is not just "WIN32: N (0x...)" or bare HRESULT
        var humanLine = certutilLines.FirstOrDefault(l =>
        {
            // Lines carrying "FAILED" or "0x" are treated as code lines, and a line with nothing
            // after the prefix is skipped.
            var after = l["CertUtil:".Length..].Trim();
            return !after.Contains("FAILED", StringComparison.OrdinalIgnoreCase)
                && !after.Contains("0x", StringComparison.OrdinalIgnoreCase)
                && l.Length > "CertUtil: ".Length;
        });

        // Fall back to whatever certutil lines exist, or a generic message
        var result = humanLine != null
            ? humanLine["CertUtil:".Length..].Trim().TrimEnd('.')
            : (certutilLines.FirstOrDefault() ?? $"exit {exitCode}");

        // The message may be replaced by a fixed explanation when a known error code appears in
        // any of the certutil lines.
        return TranslateWellKnown(certutilLines, result);
    }

    private static string TranslateWellKnown(IReadOnlyList<string> lines, string message)
    {
        // Rules are checked in order and the first hit wins; each test is a plain substring search
        // over all certutil lines joined together.
        string all = string.Join(" ", lines);
        if (all.Contains("800706ba", StringComparison.OrdinalIgnoreCase) ||
            all.Contains("1722",     StringComparison.Ordinal))
            return "CA server is unreachable — RPC server unavailable (0x800706ba). Verify the CA service is running and the server is network-accessible.";
        if (all.Contains("800706be", StringComparison.OrdinalIgnoreCase) ||
            all.Contains("1726",     StringComparison.Ordinal))
            return "RPC call to CA failed (0x800706be). The CA service may have terminated unexpectedly — check the ADCS event log.";
        if (all.Contains("80070005", StringComparison.OrdinalIgnoreCase) ||
            all.Contains("WIN32: 5",  StringComparison.OrdinalIgnoreCase))
            return "Access denied (0x80070005). The current account does not have permission to query the CA database.";
        if (all.Contains("8007052e", StringComparison.OrdinalIgnoreCase))
            return "Logon failure (0x8007052e). Check that the account running Lordalin has CA read access.";
        if (all.Contains("80070057", StringComparison.OrdinalIgnoreCase))
            return "Invalid parameter passed to certutil (0x80070057). Verify the CA Config string is correct in App Settings.";
        // With no known code present, the message chosen by ExtractCertutilError is returned
        // unchanged.
        return message;
    }

    /// <summary>
    /// Used by SearchAsync to keep only the CSV header and data rows from certutil output.
    /// </summary>
    internal static bool IsDataLine(string line) =>
        !string.IsNullOrWhiteSpace(line)
        && !line.StartsWith("CertUtil:",     StringComparison.OrdinalIgnoreCase)
        && !line.StartsWith("Maximum Row",    StringComparison.OrdinalIgnoreCase)
        && !System.Text.RegularExpressions.Regex.IsMatch(line, @"^[-=]{2,}")
        && !System.Text.RegularExpressions.Regex.IsMatch(line, @"^Row\s+\d");

    /// <summary>
    /// Candidates are tried in priority order, so the first alias present in the header decides the
    /// column, whatever its position.
    /// </summary>
    private static int IndexOfAny(string[] headers, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            // Header cells are compared with their surrounding quotes removed, ignoring case.
            int i = Array.FindIndex(headers, h =>
                h.Trim('"').Equals(c, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Splits one CSV line on commas outside quotes; quote characters are dropped, and a doubled
    /// quote inside quotes becomes one literal quote.
    /// </summary>
    internal static string[] ParseCsvLine(string line)
    {
        var fields  = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuote = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // For example, "a,b","c""d",e parses to a,b then c"d then e.
                if (inQuote && i + 1 < line.Length && line[i + 1] == '"')
                { current.Append('"'); i++; }
                else
                    inQuote = !inQuote;
            }
            else if (c == ',' && !inQuote)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
                current.Append(c);
        }
        // The final field is always added, so an empty line gives one empty field and a trailing
        // comma gives an empty last field.
        fields.Add(current.ToString());

        return fields.ToArray();
    }
}
