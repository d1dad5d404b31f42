/*
 * Reads the settings of a scheduled task already deployed on a remote server back into a key/value
 * dictionary, and builds a PowerShell alert script. QuerySchedTaskForModifyAsync runs the schtasks
 * XML query on a worker thread and passes the XML to SchedTaskParseXmlInto. That method records
 * the trigger, the run-as account, the script path and the PowerShell parameters, the parameters
 * through SchedTaskParsePsArgs. For some task keys the script file is then read over an
 * admin-share path, and SchedTaskParseInlineScript adds variable values from it.
 * ApplyDeployedFieldsToControls copies such a dictionary onto checkboxes, combo boxes and text
 * boxes, and every parsing step swallows its errors, so a failure yields a partial or empty
 * dictionary rather than an exception.
 */
namespace Lordalin;

public partial class MainForm
{
    // ================================================================
    // Parses a CSV line from schtasks /Query /FO CSV /NH.
    // Returns a formatted hint string.
    // ================================================================
    private static string SchedTaskParseCsvStatus(string csvLine)
    {
        // Any exception, for example a null csvLine hitting the foreach, is turned into the fixed
        // "Task found" text instead of reaching the caller.
        try
        {
            // Split CSV respecting quoted fields
            var fields = new List<string>();
            // inQ flips on every double quote and the quote characters are dropped, so commas
            // inside quotes stay in the field: "A","B,C" splits into A and B,C.
            bool inQ = false;
            var sb = new System.Text.StringBuilder();
            foreach (char c in csvLine)
            {
                if (c == '"') { inQ = !inQ; continue; }
                if (c == ',' && !inQ) { fields.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            // The last field has no trailing comma, so it is added after the loop; an empty line
            // therefore yields one empty field.
            fields.Add(sb.ToString());

            // Index 2 = Status, Index 4 = Last Run Time, Index 3 = Next Run Time
            string status    = fields.Count > 2 ? fields[2] : "";
            // Each index is guarded by a count check, so a short row gives empty strings instead
            // of an out-of-range exception.
            string lastRun   = fields.Count > 4 ? fields[4] : "";
            string nextRun   = fields.Count > 3 ? fields[3] : "";

            // The labels are always kept, so a missing value shows as a bare label; Trim only
            // touches the ends, which here means the space left after "Next:" when nextRun is
            // empty.
            return $"Status: {status}  |  Last: {lastRun}  |  Next: {nextRun}".Trim(' ', '|');
        }
        catch { return "Task found"; }
    }

    // ================================================================
    // Queries a remote scheduled task's XML to extract settings
    // for the Modify panel. Returns a dictionary of parsed values.
    //
    // Uses Task.Run for the schtasks process call so the UI thread
    // stays free while schtasks runs.
    //
    // Inline scripts (Cleanup/Defrag/PendingRequests) are read via UNC
    // (\\server\C$\...).
    // ================================================================
    private async Task<Dictionary<string, string>> QuerySchedTaskForModifyAsync(
        string server, string taskName, string taskKey, string scriptFile)
    {
        // Keys are case-insensitive, so a parameter written as -days and a later lookup of "Days"
        // hit the same entry, and differently cased writes overwrite each other.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // On any failure the outer catch falls through and returns whatever keys were collected up
        // to that point.
        try
        {
            // ── 1. Run schtasks off the UI thread ──
            var (exitCode, output) = await Task.Run(() =>
                Helpers.ProcessHelper.RunProcess("schtasks", new[] { "/Query", "/S", server, "/TN", taskName, "/XML" }));
            // A non-zero exit code or an empty output sequence returns the empty dictionary, with
            // no other keys.
            if (exitCode != 0 || !output.Any()) return result;

            // The process output arrives as separate lines, so they are joined back into one
            // document before the XML parse.
            string rawXml = string.Join("\n", output);
            // This must run before step 2, because step 2 depends on the _ScriptPath key that this
            // call sets.
            SchedTaskParseXmlInto(rawXml, result);

            // ── 2. For inline-script tasks, read file via UNC (SMB) ──────────
            if ((taskKey == "Cleanup" || taskKey == "Defrag" ||
                 (taskKey == "Alert" && scriptFile.Contains("PendingRequests", StringComparison.OrdinalIgnoreCase))) &&
                result.TryGetValue("_ScriptPath", out var scriptPath) && !string.IsNullOrEmpty(scriptPath))
            {
                // Use UNC path: C:\Scripts\Cleanup.ps1
                //            →  \\server\C$\Scripts\Cleanup.ps1
                var localDir = Path.GetDirectoryName(scriptPath) ?? "";
                // This branch runs only for Cleanup, for Defrag, or for an Alert whose scriptFile
                // contains PendingRequests, and only when a non-empty _ScriptPath was found; the
                // directory is converted by SchedTaskLocalToUnc and the file name is appended
                // unchanged.
                var uncFile  = Path.Combine(SchedTaskLocalToUnc(server, localDir),
                                            Path.GetFileName(scriptPath));
                // The inner catch means an unreadable file still leaves all values taken from the
                // task XML in result.
                try
                {
                    var fileContent = await Task.Run(() => File.ReadAllText(uncFile));
                    // Runs after the argument parsing, so any key it sets overwrites a same-named
                    // value taken from the command line.
                    SchedTaskParseInlineScript(fileContent, taskKey, scriptFile, result);
                }
                catch { /* file may not be accessible — ignore */ }
            }
        }
        catch { /* return whatever we have */ }

        return result;
    }

    // Parses the task XML into an existing dictionary (extracted for reuse)
    private static void SchedTaskParseXmlInto(
        string xml,
        Dictionary<string, string> result)
    {
        // A malformed document makes XDocument.Parse throw before anything is written, so the
        // dictionary gets no keys from it; a later exception keeps the keys already set.
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            // Every element lookup below is qualified with this namespace, so elements without it
            // are not found.
            System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

            // ── Trigger ──────────────────────────────────────────────
            var calTrigger = doc.Descendants(ns + "CalendarTrigger").FirstOrDefault();
            // Only the first CalendarTrigger is read; without one, no StartTime, Frequency or
            // Repeat keys are written, but the run-as and argument sections still run.
            if (calTrigger != null)
            {
                // Start time
                var startBoundary = calTrigger.Element(ns + "StartBoundary")?.Value;
                // Only hour and minute of the parsed start boundary are kept, and the date is
                // dropped; a value that does not parse leaves StartTime unset.
                if (startBoundary is not null &&
                    DateTime.TryParse(startBoundary, out var dt))
                    result["StartTime"] = dt.ToString("HH:mm");

                // Repetition interval (for repeat-within-day tasks)
                var repetition = calTrigger.Element(ns + "Repetition");
                if (repetition != null)
                {
                    var interval = repetition.Element(ns + "Interval")?.Value ?? "";
                    if (!string.IsNullOrEmpty(interval))
                    {
                        // The interval is a duration such as PT1H30M; hours and minutes are summed
                        // into minutes, so PT1H30M gives 60 + 30 = 90.
                        int totalMins = 0;
                        var hMatch = System.Text.RegularExpressions.Regex.Match(interval, @"(\d+)H");
                        var mMatch = System.Text.RegularExpressions.Regex.Match(interval, @"(\d+)M");
                        if (hMatch.Success) totalMins += int.Parse(hMatch.Groups[1].Value) * 60;
                        if (mMatch.Success) totalMins += int.Parse(mMatch.Groups[1].Value);
                        // A duration with no H or M part gives 0 minutes, so neither repeat key is
                        // set.
                        if (totalMins > 0)
                        {
                            result["RepeatEnabled"] = "true";
                            // Math.Round uses banker's rounding: 90 minutes is 1.5 and gives 2,
                            // 150 minutes is 2.5 and gives 2, and 15 minutes rounds to 0 but is
                            // raised to 1 by Math.Max.
                            result["RepeatHours"]   = Math.Max(1, (int)Math.Round(totalMins / 60.0)).ToString();
                        }
                    }
                }

                // Frequency and day
                var byWeek     = calTrigger.Element(ns + "ScheduleByWeek");
                var byMonth    = calTrigger.Element(ns + "ScheduleByMonth");
                // Weekly is checked before monthly; any other schedule element, or none, falls
                // into the Daily branch.
                if (byWeek != null)
                {
                    result["Frequency"] = "Weekly";
                    // Day of week is nested: ScheduleByWeek > DaysOfWeek > Monday (e.g.)
                    var daysOfWeek = byWeek.Element(ns + "DaysOfWeek");
                    // Only the first day element is used, so a task that runs on several weekdays
                    // reports just the first.
                    var dayEl      = daysOfWeek?.Elements().FirstOrDefault();
                    if (dayEl != null)
                        result["DayOfWeek"] = SchedDayAbbrev(dayEl.Name.LocalName);
                }
                else if (byMonth != null)
                {
                    result["Frequency"] = "Monthly";
                    // DaysOfMonth is nested: ScheduleByMonth > DaysOfMonth > Day (value e.g. 15)
                    var daysOfMonth = byMonth.Element(ns + "DaysOfMonth");
                    var dayEl       = daysOfMonth?.Elements().FirstOrDefault();
                    // Non-digits are removed, then leading zeros, and an empty result becomes 1:
                    // "05" gives 5 and "0" gives 1.
                    if (dayEl != null)
                        result["DayOfMonth"] = new string(
                            System.Text.RegularExpressions.Regex.Replace(dayEl.Value, @"[^0-9]", "")
                               .TrimStart('0')
                               .DefaultIfEmpty('1')
                               .ToArray());
                }
                else
                {
                    result["Frequency"] = "Daily";
                }
            }

            // ── Principal (run-as) ────────────────────────────────────
            // SID-based UserId check is the most reliable — tasks can display
            // SYSTEM in multiple languages or with different absolute paths.
            var userId = doc.Descendants(ns + "UserId").FirstOrDefault()?.Value ?? "";
            // S-1-5-18 and S-1-5-20 are the well-known SIDs for LocalSystem and NetworkService;
            // the substring test also maps any id containing SYSTEM, and it is checked before
            // NetworkService.
            if (userId == "S-1-5-18" || userId.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
                                      || userId.Contains("SYSTEM", StringComparison.OrdinalIgnoreCase))
                result["RunAs"] = "SYSTEM";
            else if (userId == "S-1-5-20" || userId.Contains("NetworkService", StringComparison.OrdinalIgnoreCase))
                result["RunAs"] = "NT AUTHORITY\\NetworkService";
            else if (!string.IsNullOrEmpty(userId))
            {
                // Any other non-empty id is kept verbatim as Username; an empty id leaves RunAs
                // unset.
                result["RunAs"]   = "Domain User";
                result["Username"] = userId; // caller can decide whether to show or blank it
            }

            // ── Arguments ────────────────────────────────────────────
            var args = doc.Descendants(ns + "Arguments").FirstOrDefault()?.Value ?? "";
            // Only the first Arguments element is parsed; without one, no script path or parameter
            // keys are produced.
            if (!string.IsNullOrEmpty(args))
            {
                // Script path
                var scriptMatch = System.Text.RegularExpressions.Regex.Match(args, @"-File\s+""([^""]+\.ps1)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The quoted -File form is tried first; the unquoted fallback stops at whitespace,
                // and either form must end in .ps1.
                if (!scriptMatch.Success)
                    scriptMatch = System.Text.RegularExpressions.Regex.Match(args, @"-File\s+(\S+\.ps1)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (scriptMatch.Success)
                {
                    // For C:\Scripts\Cleanup.ps1 this gives ScriptFolder C:\Scripts; a later
                    // -ScriptFolder argument parsed by SchedTaskParsePsArgs overwrites that value.
                    result["_ScriptPath"] = scriptMatch.Groups[1].Value.Trim();
                    result["ScriptFolder"] = Path.GetDirectoryName(result["_ScriptPath"]) ?? "";
                }

                // Parameters — scan all -Name value pairs
                SchedTaskParsePsArgs(args, result);

                // Fix field name mismatches between script param names and GUI field names
                // Alert/scriptgen: -BackupRetention → UI field "Retention"
                if (result.TryGetValue("BackupRetention", out var br))
                    result["Retention"] = br;
                // Alert/scriptgen: -ScriptPath → UI field "ScriptTemp"
                if (result.TryGetValue("ScriptPath", out var sp))
                    result["ScriptTemp"] = sp;

                // Parse -Templates '...','...','...' into multi-line string for the textarea
                // e.g. -Templates 'Kerberos','Server','WebSSO' → "Kerberos\nServer\nWebSSO"
                var tplMatch = System.Text.RegularExpressions.Regex.Match(
                    args, @"-Templates\s+((?:'[^']*'(?:,\s*)?)+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Only single-quoted items form the list, e.g. -Templates 'A','B'; the generic
                // pair parser does not take a value that starts with a single quote.
                if (tplMatch.Success)
                {
                    var quoted = System.Text.RegularExpressions.Regex.Matches(
                        tplMatch.Groups[1].Value, @"'([^']*)'");
                    // Empty quoted items are dropped: 'A','','B' gives "A\nB".
                    result["Templates"] = string.Join("\n",
                        quoted.Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).Where(v => v.Length > 0));
                }
            }
        }
        catch { }
    }

    // Generic -ParamName value parser for schtasks Arguments strings
    private static void SchedTaskParsePsArgs(string args, Dictionary<string, string> result)
    {
        // The lookahead skips -File followed by whitespace, so the script path is not stored as a
        // parameter. A value is either double-quoted (group 2, which may be empty) or a bare token
        // with an optional leading $. For -ExecutionPolicy Bypass -Days 30 this gives
        // ExecutionPolicy=Bypass and Days=30.
        var pairs = System.Text.RegularExpressions.Regex.Matches(
            args,
            @"-(?!File\s)(\w+)\s+(?:""([^""]*)""|(\$?[\w\.\\/:\-]+))",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in pairs)
        {
            var key = m.Groups[1].Value;
            // A double-quoted empty string still counts as group 2, so the value becomes an empty
            // string rather than group 3.
            var val = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            // $true / $false → text comparable
            if (val.Equals("$true",  StringComparison.OrdinalIgnoreCase)) val = "true";
            if (val.Equals("$false", StringComparison.OrdinalIgnoreCase)) val = "false";
            // Later pairs with the same name overwrite earlier ones under the caller's key
            // comparer, and any existing key, including ScriptFolder, can be replaced.
            result[key] = val;
        }
    }

    // Parses inline script content for key variable values
    private static void SchedTaskParseInlineScript(
        string content,
        string taskKey,
        string scriptFile,
        Dictionary<string, string> result)
    {
        // Only the first match of each pattern is used; when a pattern is not found, result is
        // left unchanged.
        switch (taskKey)
        {
            case "Cleanup":
                // [int]$Days = 1825
                var daysMatch = System.Text.RegularExpressions.Regex.Match(
                    content, @"\[int\]\$Days\s*=\s*(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (daysMatch.Success) result["Days"] = daysMatch.Groups[1].Value;
                break;

            case "Defrag":
                // WaitMins: [int]$minutesToWaitforServiceStop = 5
                var waitMatch = System.Text.RegularExpressions.Regex.Match(
                    content, @"\[int\]\$minutesToWaitforServiceStop\s*=\s*(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Only a plain integer literal assigned to this typed variable is recognised.
                if (waitMatch.Success) result["WaitMins"] = waitMatch.Groups[1].Value;

                // LogPath: $myLogFile = "C:\PKI\ADCS_Logs"
                var logMatch = System.Text.RegularExpressions.Regex.Match(
                    content, @"\$myLogFile\s*=\s*""([^""]+)""",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Trailing slashes are stripped, so "C:\Logs\" becomes C:\Logs.
                if (logMatch.Success) result["LogPath"] = logMatch.Groups[1].Value.TrimEnd('\\', '/');
                break;

            // Alert adds nothing from the file; its values come from the task arguments alone.
            case "Alert":
                break;
        }
    }

    // Converts a full day name to 3-char abbreviation for UI dropdown
    private static string SchedDayAbbrev(string name)
    {
        // Matching ignores case through the upper-case form; any name not listed maps to SUN, so
        // the result is never empty.
        return name.ToUpperInvariant() switch
        {
            "MONDAY"    => "MON",
            "TUESDAY"   => "TUE",
            "WEDNESDAY" => "WED",
            "THURSDAY"  => "THU",
            "FRIDAY"    => "FRI",
            "SATURDAY"  => "SAT",
            "SUNDAY"    => "SUN",
            _           => "SUN"
        };
    }

    // Applies deployed field values from the task XML to the WinForms controls
    private static void ApplyDeployedFieldsToControls(
        Dictionary<string, string> deployed,
        Dictionary<string, Control> fields)
    {
        // Translate UI field keys to the keys produced by SchedTaskParseXmlInto / ParsePsArgs / ParseInlineScript
        static string DeployedKeyFor(string uiKey) => uiKey switch
        {
            "Freq"   => "Frequency",   // UI dropdown → XML Frequency
            "Day"    => "DayOfWeek",   // UI day field     → XML DayOfWeek
            _        => uiKey,         // all other keys (RepeatHours, Templates, Days, etc.) pass through unchanged
        };

        // UI fields with no matching deployed key are skipped, so those controls keep their
        // current values.
        foreach (var (fieldKey, ctrl) in fields)
        {
            string deployedKey = DeployedKeyFor(fieldKey);
            // Freq and Day are looked up as Frequency and DayOfWeek; all other keys are looked up
            // under their own names.
            if (!deployed.TryGetValue(deployedKey, out var val) || val == null) continue;
            val = val.Trim();

            if (ctrl is System.Windows.Forms.CheckBox chk)
            {
                // A leading $ is stripped so $true also works; only "true" or "1" checks the box,
                // and any other present value clears it.
                var v = val.TrimStart('$');
                chk.Checked = v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            else if (ctrl is System.Windows.Forms.ComboBox cbo)
            {
                // Find case-insensitive match in dropdown items
                if (val.Length == 0) continue;
                // An empty value is skipped above; with no case-insensitive item match, the
                // current selection is left as it is, while "weekly" selects an item "Weekly".
                int found = -1;
                for (int i = 0; i < cbo.Items.Count; i++)
                    if (string.Equals(cbo.Items[i]?.ToString(), val, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                if (found >= 0) cbo.SelectedIndex = found;
            }
            else if (ctrl is System.Windows.Forms.TextBox txt)
            {
                // The trimmed value replaces the text; controls that are not CheckBox, ComboBox or
                // TextBox are ignored.
                txt.Text = val;
            }
        }
    }

    // ================================================================
    // Generates the PowerShell script that e-mails a notification for
    // newly pending certificate requests.
    //
    // form = collected UI parameters
    // toArray / ccArray = PowerShell array literals of recipients
    // ================================================================
    private static string ScriptPendingAlert(
        Dictionary<string, string> form,
        string toArray, string ccArray)
    {
        // Defaults apply only to missing keys; a key that is present but empty is used as it is.
        string from     = form.GetValueOrDefault("From",       "pki@domain.com");
        string smtpHost = form.GetValueOrDefault("SmtpServer", "mail.domain.com");
        // A non-numeric port falls back to 25.
        int smtpPort    = int.TryParse(form.GetValueOrDefault("SmtpPort", "25"), out int p) ? p : 25;
        string acFolder = form.GetValueOrDefault("ScriptTemp", @"E:\PKI\Scripts\Temp");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("#Requires -Version 5.1");
        // Embedded double quotes are backtick-escaped for the PowerShell string; toArray and
        // ccArray are inserted verbatim, so they must already be valid PowerShell array
        // expressions.
        sb.AppendLine($"$from       = \"{from.Replace("\"","`\"")}\"");
        sb.AppendLine($"$to         = {toArray}");
        sb.AppendLine($"$cc         = {ccArray}");
        sb.AppendLine($"$smtpServer = \"{smtpHost.Replace("\"","`\"")}\"");
        sb.AppendLine($"$smtpPort   = {smtpPort}");
        sb.AppendLine($"$scriptPath = \"{acFolder.Replace("\"","`\"")}\"");
        // The state file sits in the parent of the temp folder, so for D:\X\Temp it is
        // D:\X\PendingNotified.txt.
        sb.AppendLine("$stateFile  = \"$(Split-Path $scriptPath -Parent)\\PendingNotified.txt\"");
        sb.AppendLine("if (-not (Test-Path $scriptPath)) { New-Item -ItemType Directory -Path $scriptPath -Force | Out-Null }");
        sb.AppendLine("function Write-Log { param([string]$Message,[string]$Level='INFO') Write-Output \"[$(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')][$Level] $Message\" }");
        // The CA name is read from the CertSvc Active registry value; if it cannot be read, the
        // script exits with code 1 before querying anything.
        sb.AppendLine("try { $caName = Get-ItemPropertyValue 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\CertSvc\\Configuration\\' -Name 'Active' -ErrorAction Stop }");
        sb.AppendLine("catch { Write-Log 'Could not read CA name.' 'ERROR'; exit 1 }");
        sb.AppendLine("$notifiedIDs = [System.Collections.Generic.HashSet[string]]::new()");
        // Only lines made up entirely of digits are loaded as already-notified request IDs.
        sb.AppendLine("if (Test-Path $stateFile) { Get-Content $stateFile | Where-Object { $_ -match '^\\d+$' } | ForEach-Object { [void]$notifiedIDs.Add($_.Trim()) } }");
        sb.AppendLine("Write-Log \"Loaded $($notifiedIDs.Count) previously-notified RequestID(s).\"");
        sb.AppendLine("$tempCsv = Join-Path $scriptPath 'temp_pending.csv'");
        // certutil writes the filtered request rows to a temporary CSV, which is imported and then
        // deleted.
        sb.AppendLine("try { certutil -view -restrict 'Disposition=9' -out 'RequestID,RequesterName,CommonName,OrgUnit' csv | Set-Content $tempCsv -Encoding UTF8 }");
        sb.AppendLine("catch { Write-Log \"certutil failed: $_\" 'ERROR'; exit 1 }");
        sb.AppendLine("$allPending = @()");
        sb.AppendLine("if (Test-Path $tempCsv) { $allPending = Import-Csv $tempCsv; Remove-Item $tempCsv -Force -ErrorAction SilentlyContinue }");
        sb.AppendLine("if ($allPending.Count -eq 0) { Write-Log 'No pending requests found.'; exit 0 }");
        sb.AppendLine("Write-Log \"certutil returned $($allPending.Count) pending request(s).\"");
        // The CSV headers written by certutil are used as property names; a row is new only if its
        // trimmed ID is numeric and not already in the state set.
        sb.AppendLine("$newRequests = $allPending | Where-Object { $id = $_.'Issued Request ID'.Trim(); $id -match '^\\d+$' -and -not $notifiedIDs.Contains($id) }");
        sb.AppendLine("if ($newRequests.Count -eq 0) { Write-Log 'All pending requests already notified.'; exit 0 }");
        sb.AppendLine("Write-Log \"Found $($newRequests.Count) new pending request(s).\"");
        sb.AppendLine("$subject = \"New certificate request(s) pending approval on $caName\"");
        // Each cell is HTML-encoded before it goes into the table, so request text cannot change
        // the mail markup.
        sb.AppendLine("$tableRows = $newRequests | ForEach-Object { \"<tr><td>$([System.Net.WebUtility]::HtmlEncode($_.'Issued Request ID'.Trim()))</td><td>$([System.Net.WebUtility]::HtmlEncode($_.'Requester Name'))</td><td>$([System.Net.WebUtility]::HtmlEncode($_.'Issued Common Name'))</td><td>$([System.Net.WebUtility]::HtmlEncode($_.'Issued Organization Unit'))</td></tr>\" }");
        sb.AppendLine("$body = @\"");
        sb.AppendLine("<html><body style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;\">");
        sb.AppendLine("<h3 style=\"color:#003366;\">$subject</h3>");
        sb.AppendLine("<p>The following request(s) are awaiting approval on <strong>$caName</strong>:</p>");
        sb.AppendLine("<table border=\"1\" cellpadding=\"5\" cellspacing=\"0\" style=\"border-collapse:collapse;width:100%;max-width:800px;\">");
        sb.AppendLine("  <thead style=\"background:#003366;color:#ffffff;\"><tr><th>Request ID</th><th>Requester</th><th>Common Name</th><th>Org Unit</th></tr></thead>");
        sb.AppendLine("  <tbody>$($tableRows -join \"`n\")</tbody>");
        sb.AppendLine("</table>");
        sb.AppendLine("<p style=\"color:#666;font-size:12px;\">Generated automatically on $($env:COMPUTERNAME).</p>");
        sb.AppendLine("</body></html>");
        // PowerShell requires the here-string terminator at the start of its own line, which
        // AppendLine ensures.
        sb.AppendLine("\"@");
        sb.AppendLine("try {");
        sb.AppendLine("    $mailArgs = @{ From=$from; To=$to; Subject=$subject; BodyAsHtml=$true; Body=$body; SmtpServer=$smtpServer; Port=$smtpPort; ErrorAction='Stop' }");
        // Cc is added to the splatted arguments only when the cc array has entries.
        sb.AppendLine("    if ($cc.Count -gt 0) { $mailArgs['Cc'] = $cc }");
        sb.AppendLine("    Send-MailMessage @mailArgs");
        sb.AppendLine("    Write-Log \"Email sent for RequestID(s): $(($newRequests.'Issued Request ID') -join ', ')\"");
        // IDs are appended to the state file only after Send-MailMessage succeeds, so a failed
        // send notifies the same requests again on the next run.
        sb.AppendLine("    $newRequests | ForEach-Object { $_.'Issued Request ID'.Trim() } | Add-Content $stateFile -Encoding UTF8");
        sb.AppendLine("    Write-Log \"State file updated.\"");
        // Exit code 1 marks any error; 0 covers both a sent mail and runs with nothing new to
        // report.
        sb.AppendLine("} catch { Write-Log \"Failed to send email: $($_.Exception.Message)\" 'ERROR'; exit 1 }");
        sb.AppendLine("exit 0");
        return sb.ToString();
    }
}
