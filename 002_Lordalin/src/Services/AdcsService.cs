using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin.Services;

/// <summary>
/// Wraps all certutil.exe logic for the PKI Certificate Request Manager.
/// Pure data/process layer — no UI dependencies.
/// </summary>
public static class AdcsService
{
    /// <summary>
    /// Event source name and ID used for every deletion audit entry, for both remote and local
    /// writes. Changing either splits the audit trail across two sources or IDs.
    /// </summary>
    private const string EventSource = "PKI-CertRequestManager";
    private const int    EventId     = 4900;
    /// <summary>
    /// Upper bound on request IDs listed in one event entry. Larger deletions are split into
    /// numbered batches.
    /// </summary>
    private const int    MaxIdsPerEvent = 50;
    private const int    CR_DISP_ISSUED = 3;

    // ─── CSV line detection ───────────────────────────────────────────────
    // Matches only actual data rows — skips CertUtil: status lines, view config
    // noise like "Maximum Row Index: 0", and separator lines.
    private static bool IsCsvDataLine(string line) =>
        !string.IsNullOrWhiteSpace(line)
        && !line.StartsWith("CertUtil:", StringComparison.OrdinalIgnoreCase)
        && !line.StartsWith("Maximum Row", StringComparison.OrdinalIgnoreCase)
        && !Regex.IsMatch(line, @"^[-=]{2,}")
        && !Regex.IsMatch(line, @"^Row\s+\d");

    // ─── CSV parsing — handles quoted fields that may contain commas ──────
    // e.g. "Issued Subject": "CN=foo, OU=bar, O=baz"
    // Naive line.Split(',') breaks on those; this parser respects quotes.
    private static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var sb     = new StringBuilder();
        bool inQuote = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside a quoted field, a doubled quote becomes one literal quote and both
                // characters are consumed. Any other quote toggles quoting. Example: "a ""b"",
                // c",d parses to [a "b", c] and [d].
                if (inQuote && i + 1 < line.Length && line[i + 1] == '"')
                { sb.Append('"'); i++; } // escaped double-quote inside field
                else
                    inQuote = !inQuote;
            }
            else if (c == ',' && !inQuote)
            {
                fields.Add(sb.ToString()); sb.Clear();
            }
            else
                sb.Append(c);
        }
        // The last field is added after the loop, so a trailing comma yields a trailing empty
        // field. An empty line yields one empty field, never zero.
        fields.Add(sb.ToString());
        return [.. fields];
    }

    // ─── Template OID resolution ──────────────────────────────────────────
    // certutil -view returns a version 2+ template as "OID TemplateName" and a version 1
    // template by its name alone — resolve either to the friendly name via Active Directory
    // lookup (oidMap holds both the OID and the name of each template).
    private static string ResolveTemplate(string raw, Dictionary<string, string> oidMap)
    {
        // Only values starting with digits or dots are treated as OIDs. The OID is the text before
        // the first space; any other value is looked up as it is. If it is not in oidMap, the
        // whole raw string is returned unchanged, name part included.
        string key = Regex.IsMatch(raw, @"^[\d\.]+") ? raw.Split(' ')[0].Trim() : raw;
        if (oidMap.TryGetValue(key, out string? friendly))
            return friendly;
        return raw;
    }

    // ─── Get failed/denied requests from a single CA ─────────────────────
    public static List<FailedRequest> GetFailedRequests(
        string caConfig, string caName, Dictionary<string, string> oidMap)
    {
        var results = new List<FailedRequest>();
        var seen    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var caSw    = AppLogger.VerboseStart("GetFailedRequests " + AppLogger.AnonServer(caName));

        // Disposition 30..31 covers both failed and denied rows in one query. They are told apart
        // below by the Disposition column.
        string[] lines = ProcessHelper.RunProcess("certutil",
                ["-config", caConfig, "-view",
                 "-restrict",  "Disposition>=30,Disposition<=31",
                 "-out",       "RequestID,StatusCode,DispositionMessage,SubmittedWhen,RequesterName,CertificateTemplate,Disposition",
                 "csv"]).Output
            .Where(IsCsvDataLine).ToArray();

        // The first surviving line is the header. One line or none means there are no data rows,
        // so the result is an empty list.
        if (lines.Length <= 1) return results;

        var headers = ParseCsvLine(lines[0]);

        // Each lookup tries several header spellings in order and takes the first match. A column
        // that is not found gives -1, and Get then returns an empty string for it.
        int iID      = FindColumn(new[] { "Issued Request ID", "Request ID",             "RequestID"              }, headers);
        int iStatus  = FindColumn(new[] { "Status Code",       "Request Status Code",     "StatusCode"             }, headers);
        int iMsg     = FindColumn(new[] { "Disposition Message","Request Disposition Message","DispositionMessage"  }, headers);
        int iDate    = FindColumn(new[] { "Submitted When",    "Request Submission Date", "SubmittedWhen", "Submission Date" }, headers);
        int iReq     = FindColumn(new[] { "Requester Name",    "Request Requester Name",  "RequesterName"          }, headers);
        int iTempl   = FindColumn(new[] { "Certificate Template", "CertificateTemplate"                              }, headers);
        int iDisp    = FindColumn(new[] { "Disposition",       "Request Disposition"                              }, headers);

        foreach (var line in lines.Skip(1))
        {
            var fields = ParseCsvLine(line);
            // Missing columns (-1) and rows shorter than the header both yield an empty string
            // rather than throwing.
            string Get(int idx) => idx >= 0 && idx < fields.Length ? fields[idx].Trim('"').Trim() : "";

            string reqId = Get(iID);
            if (string.IsNullOrEmpty(reqId)) continue;

            // The key includes the CA config, so the same request ID from different CAs is kept. A
            // repeated ID within one CA's output is dropped after its first row.
            string key = caConfig + "|" + reqId;
            if (!seen.Add(key)) continue;

            string rawDisp = Get(iDisp);
            // 31 maps to Denied and 30 to Error. Any other number is shown as the raw value. A
            // non-numeric value is also kept raw, and an empty value becomes Failed.
            string disposition = int.TryParse(rawDisp, out int dispNum)
                ? dispNum == 31 ? "Denied" : dispNum == 30 ? "Error" : rawDisp
                : string.IsNullOrEmpty(rawDisp) ? "Failed" : rawDisp;

            results.Add(new FailedRequest
            {
                RequestID          = reqId,
                Disposition        = disposition,
                StatusCode         = Get(iStatus),
                DispositionMessage = Get(iMsg),
                SubmittedWhen      = Get(iDate),
                RequesterName      = Get(iReq),
                CertificateTemplate= ResolveTemplate(Get(iTempl), oidMap),
                CAName             = caName,
                CAConfig           = caConfig
            });
        }

        AppLogger.VerboseEnd(caSw, "GetFailedRequests " + AppLogger.AnonServer(caName), true, results.Count);
        return results;
    }

    /// <summary>Returns pending requests (Disposition=9) across multiple CAs.</summary>
    public static List<FailedRequest> GetPendingRequests(List<CaInfo> caList, Dictionary<string, string> oidMap)
    {
        // Splits a certificate DN into all values for a given attribute tag (e.g. CN or OU).
        static string[] DnAttrs(string dn, string tag) =>
            Regex.Matches(dn, @"(?:^|,)\s*" + tag + @"=([^,]+)", RegexOptions.IgnoreCase)
                 .Cast<Match>().Select(m => m.Groups[1].Value.Trim()).Where(s => s.Length > 0).ToArray();

        var results = new List<FailedRequest>();
        var swAll   = AppLogger.VerboseStart($"GetPendingRequests caCount={caList.Count}");
        foreach (var ca in caList)
        {
            string caAnon = AppLogger.AnonServer(ca.CAName);
            var caSw = AppLogger.VerboseStart("  GetPendingRequests " + caAnon);
            try
            {
                var (exit, lines) = ProcessHelper.RunCertutil(
                    ["-config", ca.CAConfig, "-view",
                     "-restrict",  "Disposition=9",
                     "-out",       "RequestID,Request.SubmittedWhen,Request.RequesterName,CertificateTemplate,Request.DistinguishedName",
                     "csv"]);
                // A non-zero certutil exit skips this CA without logging, and no rows are added
                // for it.
                if (exit != 0) continue;

                var csvLines = lines.Where(IsCsvDataLine).ToArray();
                if (csvLines.Length <= 1) continue;

                var headers = ParseCsvLine(csvLines[0]);
                int iID   = FindColumn(new[] { "Issued Request ID", "Request ID"                     }, headers);
                // Prefer Request Submission Date — it has a proper timestamp for pending (Disposition=9) rows;
                // Issued Certificate Expiration Date is always blank for those rows.
                int iDate = FindColumn(new[] { "Request Submission Date", "Submission Date"           }, headers);
                int iReq  = FindColumn(new[] { "Requester Name"                                       }, headers);
                int iTmpl = FindColumn(new[] { "Certificate Template"                                 }, headers);
                int iDN   = FindColumn(new[] { "Request Distinguished Name", "Distinguished Name",
                                               "Request Subject", "Issued Subject", "Subject"          }, headers);

                // Marks where this CA's rows begin in the shared list, so the SAN pass below only
                // touches rows added for this CA.
                int addedForCa = results.Count;
                foreach (var line in csvLines.Skip(1))
                {
                    var f = ParseCsvLine(line);
                    string Get(int idx) => idx >= 0 && idx < f.Length ? f[idx].Trim('"').Trim() : "";
                    string reqId = Get(iID);
                    if (string.IsNullOrEmpty(reqId)) continue;
                    string subjectDN = Get(iDN);
                    // Full CN list for the subject/cert summary panel — all values on
                    // separate lines so wildcard patterns like "*.corp.example" aren't truncated.
                    string fullCN = string.Join("\n", DnAttrs(subjectDN, "CN"));
                    // Derive SubjectOU from the same DN — always populated even when the
                    // Request Attributes "certificatesubjectou" field is absent.
                    string subjectOU = string.Join(", ", DnAttrs(subjectDN, "OU"));
                    results.Add(new FailedRequest
                    {
                        RequestID           = reqId,
                        Disposition         = "Pending",
                        SubmittedWhen       = Get(iDate),
                        RequesterName       = Get(iReq),
                        CertificateTemplate = ResolveTemplate(Get(iTmpl), oidMap),
                        CAName              = ca.CAName,
                        CAConfig            = ca.CAConfig,
                        CommonName          = fullCN,
                        SubjectDN           = subjectDN,
                        SubjectOU           = subjectOU
                    });
                }
                // SAN requires -restrict RequestID= (the pending-queue view omits it).
                // Fetch per request — typically only a handful of pending requests exist.
                for (int i = addedForCa; i < results.Count; i++)
                    results[i].SAN = ParseSanForRequest(ca.CAConfig, results[i].RequestID);
            }
            catch (Exception ex)
            {
                // Rows already added for this CA before the exception stay in the results. Those
                // added before the SAN pass finished may have no SAN value.
                AppLogger.Verbose($"  GetPendingRequests {caAnon} error [{ex.GetType().Name}]");
                AppLogger.VerboseEnd(caSw, "GetPendingRequests " + caAnon, false);
                continue;
            }
            // The count passed here is the running total across all CAs so far, not this CA's own
            // count.
            AppLogger.VerboseEnd(caSw, "GetPendingRequests " + caAnon, true, results.Count);
        }
        AppLogger.VerboseEnd(swAll, $"GetPendingRequests total", true, results.Count);
        return results;
    }

    // Runs the restricted certutil view for one request ID and extracts the SAN value.
    // Returns empty string when no SAN is present in the request.
    private static string ParseSanForRequest(string caConfig, string requestId)
    {
        try
        {
            var (exit, lines) = ProcessHelper.RunCertutil(
                ["-config", caConfig, "-view", "-restrict", $"RequestID={requestId}"]);
            // Any failure, including a non-zero exit or an exception, yields an empty SAN rather
            // than an error.
            if (exit != 0) return "";
            var vals   = new List<string>();
            bool inSan = false;
            int  blockCol = -1;  // column (leading spaces) of first SAN entry; -1 = not yet set
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var trimmed = line.Trim();
                if (!inSan)
                {
                    // Request field lines start with a digit ("4 - Subject Alternative Name").
                    // Request Attributes / Certificate Extension sections start with a letter.
                    if (!char.IsDigit(trimmed[0])
                        && trimmed.IndexOf("Subject Alternative Name", StringComparison.OrdinalIgnoreCase) >= 0)
                    { inSan = true; blockCol = -1; }
                    continue;
                }
                // In SAN block — stop as soon as we reach a lower-indent line.
                int col = line.Length - line.TrimStart().Length;
                // The first line after the header fixes the block's indent. Lines at that indent
                // or deeper are collected, and the first shallower line ends the block. Example:
                // entries at 4 spaces are kept, and a line at 2 spaces stops collection.
                if (blockCol < 0) { blockCol = col; vals.Add(trimmed); }
                else if (col < blockCol) break;
                else vals.Add(trimmed);
            }
            // Entries are joined with newlines. If the header is found but no entries follow, the
            // result is empty.
            return string.Join("\n", vals.Where(v => v.Length > 0));
        }
        catch { return ""; }
    }

    // ─── Issued cert counts grouped by CA + template ─────────────────────
    public static List<IssuedCertCount> GetIssuedCertCounts(
        List<CaInfo> caList, Dictionary<string, string> oidMap)
    {
        var results = new List<IssuedCertCount>();
        foreach (var ca in caList)
        {
            try
            {
                var (exit, lines) = ProcessHelper.RunCertutil(
                    ["-config", ca.CAConfig, "-view",
                     "-restrict", "Disposition=20",
                     "-out", "RequestID,CertificateTemplate",
                     "csv"]);
                if (exit != 0) continue;
                var csvLines = lines.Where(IsCsvDataLine).ToArray();
                if (csvLines.Length <= 1) continue;
                var headers = ParseCsvLine(csvLines[0]);
                // Only the exact "Certificate Template" header is accepted here. If it is absent,
                // this CA contributes nothing.
                int iTemplate = Array.FindIndex(headers, h => h.Trim('"').Equals("Certificate Template", StringComparison.OrdinalIgnoreCase));
                if (iTemplate < 0) continue;

                // Rows too short to reach the template column are dropped. Grouping uses the raw
                // value, so two raw values that resolve to the same friendly name become separate
                // entries.
                var groups = csvLines.Skip(1)
                    .Select(l => ParseCsvLine(l))
                    .Where(f => f.Length > iTemplate)
                    .Select(f => f[iTemplate].Trim('"').Trim())
                    .GroupBy(t => t);

                foreach (var g in groups)
                    results.Add(new IssuedCertCount
                    {
                        CAName   = ca.CAName,
                        Template = ResolveTemplate(g.Key, oidMap),
                        Count    = g.Count()
                    });
            }
            catch { }
        }
        return results;
    }

    // ─── Issued cert counts by template filtered by Active / Expired / Revoked / Denied / Failed ──
    // viewType: "Active" | "Expired" | "Revoked" | "Denied" | "Failed"
    public static Dictionary<string, int> GetCertCountsByTemplate(
        CaInfo ca, string viewType, Dictionary<string, string> oidMap)
    {
        // Keys are resolved template names compared case-insensitively, so raw values that resolve
        // to the same name are summed into one entry.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Active and Expired both query issued rows (20) and differ only by the local NotAfter
            // comparison below. An unrecognised viewType also queries 20 but applies no expiry
            // filter.
            bool needsExpiry = viewType == "Active" || viewType == "Expired";
            int disposition = viewType switch {
                "Revoked" => 21,
                "Denied"  => 31,
                "Failed"  => 30,
                _         => 20  // Active, Expired (CAs record both as issued)
            };
            string columns = needsExpiry ? "CertificateTemplate,NotAfter" : "CertificateTemplate";
            var (exit, lines) = ProcessHelper.RunCertutil(
                ["-config", ca.CAConfig, "-view",
                 "-restrict", $"Disposition={disposition}",
                 "-out", columns,
                 "csv"]);
            if (exit != 0) return result;
            var dataLines = lines.Where(IsCsvDataLine).ToArray();
            if (dataLines.Length <= 1) return result;
            var headers   = ParseCsvLine(dataLines[0]);
            int Idx(string name) => Array.FindIndex(headers, h => h.Trim('"').Equals(name, StringComparison.OrdinalIgnoreCase));
            int iTmpl     = Idx("Certificate Template");
            if (iTmpl < 0) return result;
            // Active vs. Expired is split locally by comparing NotAfter with now.
            int iNotAfter = needsExpiry ? FindNotAfterIndex(headers) : -1;
            DateTime now  = DateTime.Now;

            foreach (var line in dataLines.Skip(1))
            {
                var fields = ParseCsvLine(line);
                string Get(int idx) => idx >= 0 && idx < fields.Length ? fields[idx].Trim('"').Trim() : "";
                string rawTmpl = Get(iTmpl);
                if (string.IsNullOrEmpty(rawTmpl)) continue;

                // If no NotAfter column is found, or its value does not parse, the row is counted
                // in both the Active and Expired views.
                if (needsExpiry && iNotAfter >= 0
                    && DateTime.TryParse(Get(iNotAfter), out DateTime notAfter))
                {
                    // A certificate whose NotAfter equals the current time counts as expired.
                    // Parsing and comparison use local time and the current culture.
                    bool isExpired = notAfter <= now;
                    if (viewType == "Active"  &&  isExpired) continue;
                    if (viewType == "Expired" && !isExpired) continue;
                }

                string tmpl = ResolveTemplate(rawTmpl, oidMap);
                result[tmpl] = result.TryGetValue(tmpl, out int c) ? c + 1 : 1;
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Returns the index of the NotAfter column in a certutil CSV header,
    /// or -1 when none of the known header variants is present.
    /// </summary>
    private static int FindNotAfterIndex(string[] headers)
    {
        // certutil's CSV header for the NotAfter column has varied across
        // versions; check the known variants.
        string[] candidates =
        {
            "Certificate Expiration Date",
            "NotAfter",
            "Not After",
            "Expiration Date"
        };
        // Candidates are checked in list order, so an earlier variant wins when several are
        // present.
        foreach (string c in candidates)
        {
            int idx = Array.FindIndex(headers,
                h => h.Trim('"').Equals(c, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) return idx;
        }
        return -1;
    }

    /// <summary>
    /// Deletes failed request rows from ADCS database and writes audit Event Log entries.
    /// Returns list of error messages (empty = all succeeded).
    /// </summary>
    public static List<string> DeleteRequests(List<FailedRequest> rows)
    {
        // Captured once and recorded in every audit entry written by this call.
        string performer = WindowsIdentity.GetCurrent().Name;
        var    errors    = new List<string>();

        // Rows are grouped by CA config, so each CA gets its own audit entries and batch
        // numbering.
        foreach (var group in rows.GroupBy(r => r.CAConfig))
        {
            string caConfig  = group.Key;

            // Extract machine portion from "machine\CAName" for Event Log targeting.
            int sepIdx       = caConfig.IndexOf('\\');
            // A config without a backslash is used whole as both the machine and the CA name.
            string machine   = sepIdx >= 0 ? caConfig[..sepIdx]   : caConfig;
            string caName    = sepIdx >= 0 ? caConfig[(sepIdx+1)..] : caConfig;

            // Capture IDs before deletion so they can go in the log entry
            var ids = group.Select(r => r.RequestID).ToList();

            // Delete one at a time.
            var failedIDs = new List<string>();
            foreach (var id in ids)
            {
                var (code, output) = ProcessHelper.RunCertutil(["-config", caConfig, "-deleterow", id]);
                if (code != 0)
                {
                    // The reason is the last output line mentioning an error, a hex code or
                    // "denied". It is empty when no line matches.
                    string reason = output.LastOrDefault(o =>
                        o.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                        o.Contains("0x") || o.Contains("denied", StringComparison.OrdinalIgnoreCase)) ?? "";
                    errors.Add($"Failed ID {id} from '{caName}': {reason}");
                    failedIDs.Add(id);
                }
            }

            // Write Event Log audit entries for successfully deleted rows.
            var successIDs = ids.Where(id => !failedIDs.Contains(id)).ToList();
            if (successIDs.Count > 0)
            {
                // Example: 120 successful IDs give 3 batches of 50, 50 and 20, labelled "Batch 1
                // of 3" to "Batch 3 of 3".
                int chunks = (int)Math.Ceiling(successIDs.Count / (double)MaxIdsPerEvent);
                for (int i = 0; i < successIDs.Count; i += MaxIdsPerEvent)
                {
                    var chunk     = successIDs.Skip(i).Take(MaxIdsPerEvent).ToList();
                    int batchNum  = i / MaxIdsPerEvent + 1;
                    string message =
                        $"PKI Certificate Request Deletion\n" +
                        $"Executed by: {performer}\n" +
                        $"CA: {caName}\n" +
                        $"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                        $"Batch {batchNum} of {chunks}\n" +
                        $"IDs: {string.Join(", ", chunk)}";
                    // An event log failure is recorded as an error, but the deletions already done
                    // stand.
                    try { WriteEventLogEntry(machine, message); }
                    catch (Exception ex) { errors.Add($"Event log failed for '{caName}': {ex.Message}"); }
                }
            }
        }

        return errors;
    }

    // Writes to Application log, Source=PKI-CertRequestManager, EventId=4900.
    // Type: Information. Category: 0.
    private static void WriteEventLogEntry(string machineName, string message)
    {
        // Ensure source exists before writing — requires elevation on first run only.
        // After the source is registered, SourceExists() returns immediately.
        try
        {
            // Registering the source on the target machine needs rights there. Any failure in this
            // block, including failure to write the entry, falls through to the local write.
            if (!EventLog.SourceExists(EventSource, machineName))
            {
                var data = new EventSourceCreationData(EventSource, "Application") { MachineName = machineName };
                EventLog.CreateEventSource(data);
            }

            using var log = new EventLog("Application", machineName, EventSource);
            log.WriteEntry(message, EventLogEntryType.Information, EventId);
        }
        catch
        {
            // Fallback: write to local machine if remote target fails
            if (!EventLog.SourceExists(EventSource))
                EventLog.CreateEventSource(EventSource, "Application");

            // Exceptions from the local fallback are not caught here. They reach the caller, which
            // records them as errors.
            using var log = new EventLog("Application", ".", EventSource);
            log.WriteEntry(message, EventLogEntryType.Information, EventId);
        }
    }

    // ─── ICertAdmin wrappers (late-bound COM) ─────────────────────────────
    // CertificateAuthority.Admin's ProgID is registered to certadm.dll and is
    // called late-bound. ResubmitRequest returns the raw CR_DISP_* code; the
    // (Code, Message) tuple lets the caller surface actionable feedback.
    public static (int Code, string Message) ResubmitRequest(string caConfig, string requestId)
    {
        // The ID must parse as an int before any COM object is created. A non-numeric ID throws
        // without contacting the CA.
        if (!int.TryParse(requestId, out var pid))
            throw new ArgumentException($"Invalid request ID: '{requestId}'");

        Type adminType = Lordalin.Stubs.Ca.ComStandIn.GetTypeFromProgID("CertificateAuthority.Admin")
            ?? throw new InvalidOperationException("CertificateAuthority.Admin ProgID not found — certadm.dll may not be registered.");
        dynamic admin = Activator.CreateInstance(adminType)!;
        try
        {
            // The returned CR_DISP_* code is passed back raw with its message. Codes not in
            // CrDispMessage are reported as unknown, not rejected.
            int disp = (int)admin.ResubmitRequest(caConfig, pid);
            return (disp, CrDispMessage(disp));
        }
        finally
        {
            // Released in finally so the COM object is freed even when the call throws.
            if (System.Runtime.InteropServices.Marshal.IsComObject((object)admin))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(admin);
        }
    }

    public static void DenyRequest(string caConfig, string requestId)
    {
        if (!int.TryParse(requestId, out var pid))
            throw new ArgumentException($"Invalid request ID: '{requestId}'");

        Type adminType = Lordalin.Stubs.Ca.ComStandIn.GetTypeFromProgID("CertificateAuthority.Admin")
            ?? throw new InvalidOperationException("CertificateAuthority.Admin ProgID not found — certadm.dll may not be registered.");
        dynamic admin = Activator.CreateInstance(adminType)!;
        try
        {
            // Errors from the CA surface as exceptions from the late-bound call. Nothing is
            // returned on success.
            admin.DenyRequest(caConfig, pid);
        }
        finally
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject((object)admin))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(admin);
        }
    }

    /// <summary>Maps a CR_DISP_* code to a human-readable message.</summary>
    private static string CrDispMessage(int disp) => disp switch
    {
        0 => "Incomplete",
        1 => "Error",
        2 => "Denied",
        3 => "Issued",
        4 => "Issued (out of band)",
        5 => "Under submission",
        6 => "Revoked",
        _ => $"Unknown disposition ({disp})"
    };

    // ─── CSV column helpers ───────────────────────────────────────────────
    private static int FindColumn(string[] headers, string name)
    {
        for (int i = 0; i < headers.Length; i++)
            if (headers[i].Trim('"').Equals(name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// Differs from the overload above only by argument order: candidate names come first, then
    /// headers. Names are tried in order and the first matching header index wins, or -1 if none
    /// match.
    /// </summary>
    private static int FindColumn(string[] names, string[] headers)
    {
        foreach (var n in names)
        {
            int i = FindColumn(headers, n);
            if (i >= 0) return i;
        }
        return -1;
    }
}
