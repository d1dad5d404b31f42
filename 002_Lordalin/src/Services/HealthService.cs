/*
 * Gathers health data for a certificate authority deployment by running certutil, PowerShell and
 * sc.exe, reading remote event logs, registry keys and IIS configuration, and probing HTTP
 * endpoints. GetCAHealthData builds one CaHealthData per configured CA, covering its certificate,
 * chain, AIA/CDP URL tests, CRL expiry and CertSvc state. DiscoverChainCAs then follows issuer
 * links upward to add parents that certutil cannot reach. VerifyWithChain runs last over the
 * combined list and relies on the CACertRaw and RawBytes values that those passes stored. The
 * other public methods report disk space, CA database and log sizes, recent events and IIS role
 * health per server. TestUrl is the shared URL probe, and certutil receives its input through temp
 * files that are deleted in finally blocks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using Lordalin.Models;

namespace Lordalin.Services;

/// <summary>
/// Holds only the two constants below; each method works from its arguments, external tools and
/// temp files.
/// </summary>
public static class HealthService
{
    /// <summary>
    /// Used as the event source in WriteEventLog when processing of stamped URLs throws.
    /// </summary>
    private const string EvtSource = "Lordalin";
    /// <summary>
    /// Log name for the Application log in the default event query of GetCaRecentEvents.
    /// </summary>
    private const string EvtLog = "Application";

    /// <summary>
    /// Returns one row per input CA, in input order. Failures never propagate: certificate and CRL
    /// problems end up in data.Error or StampedNote, and the service state is queried for every CA
    /// whatever happened before.
    /// </summary>
    public static List<CaHealthData> GetCAHealthData(List<CaInfo> caList)
    {
        var results = new List<CaHealthData>();

        foreach (var ca in caList)
        {
            // Identity fields are set first so that a CA whose certificate cannot be read still
            // produces a row naming it.
            var data = new CaHealthData
            {
                CAName = ca.CAName,
                CAConfig = ca.CAConfig,
                ServerName = ca.ServerName,
            };

            try
            {
                // Get CA cert via certutil -ca.cert
                var tempCert = Path.Combine(Path.GetTempPath(), $"pkimgr_cacert_{SanitizeName(ca.CAName)}.cer");
                // The inner try/finally removes the exported certificate file whether parsing
                // succeeds or throws. The outer catch records the exception message in data.Error.
                try
                {
                    // The output lines are discarded. A non-zero exit throws into the outer catch,
                    // so data.Error reads "certutil -ca.cert failed (exit N)" and the certutil
                    // -getcrls fallback below is skipped.
                    var (certExit, _) = Helpers.ProcessHelper.RunCertutil("-config", ca.CAConfig, "-ca.cert", tempCert);
                    if (certExit != 0) throw new Exception($"certutil -ca.cert failed (exit {certExit})");

                    // The certificate is disposed at the end of this block, which is why RawData
                    // is copied into CACertRaw before that point.
                    using (var cert = new X509Certificate2(tempCert))
                    {
                        // Cache raw bytes so callers can use the cert without reopening the temp file
                        data.CACertRaw = cert.RawData;
                        data.CACertSubject = cert.Subject;
                        data.CACertIssuer = cert.Issuer;
                        data.CACertNotBefore = cert.NotBefore;
                        data.CACertNotAfter = cert.NotAfter;
                        // Becomes negative once the certificate has expired.
                        // X509Certificate2.NotAfter is in local time, so it is compared with
                        // DateTime.Now.
                        data.CACertDaysLeft = (cert.NotAfter - DateTime.Now).TotalDays;

                        // Life used as a percentage. For example, a 3650-day validity with 912.5
                        // days elapsed gives 25.0. The value goes above 100 after expiry and below
                        // 0 before NotBefore. The totalDays > 0 guard avoids dividing by zero on a
                        // zero-length validity.
                        double totalDays = (cert.NotAfter - cert.NotBefore).TotalDays;
                        double elapsed = (DateTime.Now - cert.NotBefore).TotalDays;
                        data.CACertLifePct = totalDays > 0
                            ? Math.Round(elapsed / totalDays * 100, 1) : 0;

                        // Self‑signed = root CA
                        data.IsRootCA = cert.Subject == cert.Issuer;

                        // Chain verification (no revocation check at this stage;
                        // revocation is tested separately via HTTP CDP and certutil -verify)
                        using var chain = new X509Chain();
                        // With NoCheck, Build only checks chain structure, trust and time
                        // validity. When it fails, every status text is joined with "; " into
                        // ChainError.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        data.ChainValid = chain.Build(cert);
                        if (!data.ChainValid)
                            data.ChainError = string.Join("; ",
                                chain.ChainStatus.Select(s => s.StatusInformation.Trim()));

                        // Test AIA URLs from cert extension
                        // Root CAs are always signed by themselves — pass the cert as issuer
                        // so certutil -verify can do a signature check against the public key.
                        X509Certificate2? issuerForVerify = data.IsRootCA ? cert : null;
                        // Only URLs starting with "http" (case-insensitive, so https as well) are
                        // tested, and LDAP or file URLs are ignored. AIA is tested without an
                        // expected cert here, so TestUrl does not compare the published
                        // certificate with anything.
                        foreach (var url in PkiChainService.ExtractAIAUrls(cert).Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                            data.AIAUrls.Add(TestUrl(url, "AIA"));
                        // A root passes itself so its CRL signature is checked now. An
                        // intermediate passes null, and its CRLs are checked later by
                        // VerifyWithChain once the issuer certificate is known.
                        foreach (var url in PkiChainService.ExtractCDPUrls(cert).Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                            data.CDPUrls.Add(TestUrl(url, "CDP", issuerForVerify));

                        // ── Stamped URLs: the HTTP publication URLs configured on the CA ──
                        try
                        {
                            // The root branch adds the same UrlTestResult objects to both lists,
                            // so the stamped lists and the extension lists share instances rather
                            // than holding copies.
                            if (data.IsRootCA)
                            {
                                // Root CA: reuse the extension URL results and add any configured
                                // CDP URLs that are not already in the certificate.
                                foreach (var aiaResult in data.AIAUrls)
                                    data.StampedAIAUrls.Add(aiaResult);
                                foreach (var cdpResult in data.CDPUrls)
                                    data.StampedCDPUrls.Add(cdpResult);

                                // The extra registry lookup only runs when the CA has a config
                                // string.
                                if (!string.IsNullOrEmpty(ca.CAConfig))
                                {
                                    // Configured CDP URLs that already appear in the certificate
                                    // are skipped, ignoring case, so each one is fetched only
                                    // once.
                                    var knownCdp = new HashSet<string>(
                                        data.CDPUrls.Select(u => u.Url), StringComparer.OrdinalIgnoreCase);
                                    // Only the CRL list of the returned pair is used for a root.
                                    var (_, regCdp) = PkiChainService.GetConfiguredStampedUrls(ca, false);
                                    foreach (var regUrl in regCdp.Where(u => !knownCdp.Contains(u)))
                                    {
                                        // Each new URL is verified against the root's own
                                        // certificate and added to both CDPUrls and
                                        // StampedCDPUrls.
                                        var r = TestUrl(regUrl, "CDP", cert);
                                        data.CDPUrls.Add(r);
                                        data.StampedCDPUrls.Add(r);
                                    }
                                }
                            }
                            else
                            {
                                // Intermediate CA: test the publication URLs configured on the CA itself.
                                var (parentCaUrls, crlDistUrls) = PkiChainService.GetConfiguredStampedUrls(
                                    ca, false);
                                // The configured AIA URLs are tested with this CA's own
                                // certificate, so a published .crt/.cer file is compared with it.
                                // The configured CRL URLs are signature-verified against it.
                                foreach (var url in parentCaUrls)
                                    data.StampedAIAUrls.Add(TestUrl(url, "AIA", cert));
                                foreach (var url in crlDistUrls)
                                    data.StampedCDPUrls.Add(TestUrl(url, "CDP", cert));

                                // The note is only set when both lists came back empty. One
                                // configured URL of either kind suppresses it.
                                if (data.StampedAIAUrls.Count == 0 && data.StampedCDPUrls.Count == 0)
                                    data.StampedNote = "No HTTP AIA/CDP publication URLs are configured on this CA.";
                            }

                            // Pick up CRL expiry from whichever stamped URL returned it
                            var stampedWithData = data.StampedCDPUrls.FirstOrDefault(u => u.CRLExpiry.HasValue);
                            // The first stamped CDP result that yielded an expiry wins. For a
                            // root, the certificate's own CDP URLs come before the configured
                            // ones, so they take precedence.
                            if (stampedWithData != null)
                            {
                                data.CRLExpiry = stampedWithData.CRLExpiry;
                                data.CRLDaysLeft = stampedWithData.CRLDaysLeft;
                            }
                        }
                        catch (Exception stampedEvEx)
                        {
                            // The certificate, chain and AIA/CDP data already collected stay in
                            // place. Only stamped URL processing is abandoned, and the full
                            // exception text goes to the Application event log.
                            data.StampedNote = "Unexpected error acquiring stamped URL data: " + stampedEvEx.Message;
                            WriteEventLog(EvtSource,
                                "Lordalin: unexpected exception processing stamped URLs for CA \"" + ca.CAName + "\".\r\n\r\n" +
                                stampedEvEx.ToString());
                        }
                    }
                }
                finally
                {
                    // Runs even when certutil failed partway, so a partial export does not stay in
                    // the temp folder.
                    if (File.Exists(tempCert)) File.Delete(tempCert);
                }

                // Fallback used when no stamped CDP URL gave an expiry. The exit code of certutil
                // -getcrls is ignored; only the first line naming NextUpdate or "Next Update" is
                // parsed.
                if (!data.CRLExpiry.HasValue)
                {
                    // Use certutil -getcrls to check
                    var (_, crlLines) = Helpers.ProcessHelper.RunCertutil("-config", ca.CAConfig, "-getcrls");
                    var expiryLine = crlLines.FirstOrDefault(l =>
                        l.Contains("NextUpdate", StringComparison.OrdinalIgnoreCase) ||
                        l.Contains("Next Update", StringComparison.OrdinalIgnoreCase));
                    if (expiryLine != null && TryParseDate(expiryLine, out var expiry))
                    {
                        data.CRLExpiry = expiry;
                        // Days left is measured from the current local time, the same way as in
                        // ParseCrlExpiry.
                        data.CRLDaysLeft = (expiry - DateTime.Now).TotalDays;
                    }
                }
            }
            catch (Exception ex)
            {
                // Fields set before the exception (subject, dates, chain) remain alongside the
                // error message.
                data.Error = ex.Message;
            }

            // Query ADCS service state (best effort — does not depend on certutil succeeding)
            try
            {
                // Uses the raw ServerName. QueryServiceStatus already returns "Unknown" on a
                // non-zero exit, and this catch covers exceptions thrown while starting sc.exe.
                data.ServiceStatus = QueryServiceStatus(ca.ServerName, "CertSvc");
            }
            catch
            {
                data.ServiceStatus = "Unknown";
            }

            // Every CA adds exactly one row, whether or not it failed.
            results.Add(data);
        }

        return results;
    }

    /// <summary>
    /// Keys are server names and values are role strings. Each non-blank server gets one PowerShell
    /// WMI query for fixed disks (DriveType=3). Servers that fail add no rows and are only logged,
    /// so the result can be empty.
    /// </summary>
    public static List<DiskSpaceInfo> GetDiskSpace(Dictionary<string, string> serverRoles)
    {
        var results = new List<DiskSpaceInfo>();
        var local = Environment.MachineName;
        AppLogger.Verbose($"GetDiskSpace: starting probe for {serverRoles.Count} server(s)");
        foreach (var (server, role) in serverRoles)
        {
            // Blank keys are skipped without logging.
            if (string.IsNullOrWhiteSpace(server)) continue;
            // The anonymised form is used in every log line for this server.
            var anonServer = AppLogger.AnonServer(server);
            try
            {
                // Unlike GetCaLogFileCounts, a fully qualified form of the local name is not
                // treated as local here and is queried with -ComputerName.
                bool isLocal = server.Equals(local, StringComparison.OrdinalIgnoreCase) ||
                               server == "." || server == "localhost" || server == "127.0.0.1";

                // Single quotes are doubled for a PowerShell single-quoted literal, e.g. srv'1
                // becomes 'srv''1'. A local query omits the switch entirely.
                string serverFlag = isLocal ? "" : $"-ComputerName '{server.Replace("'", "''")}' ";
                // Each fixed disk prints one line such as "C:,107374182400,53687091200": device,
                // size and free bytes.
                string cmd = $"Get-WmiObject {serverFlag}-Class Win32_LogicalDisk -Filter \"DriveType=3\" | " +
                             "Select-Object DeviceID,Size,FreeSpace | " +
                             "ForEach-Object { \"$($_.DeviceID),$($_.Size),$($_.FreeSpace)\" }";

                var (exit, lines) = Helpers.ProcessHelper.RunProcess("powershell",
                    new[] { "-NonInteractive", "-NoProfile", "-Command", cmd }, 20000);
                int added = 0;
                // A non-zero exit adds no rows. Only up to three non-blank output lines are
                // logged, joined with " | ".
                if (exit == 0)
                {
                    foreach (var line in lines)
                    {
                        // Lines that do not split into exactly three parts, or whose sizes are not
                        // whole numbers (for example an empty Size), are skipped silently.
                        var parts = line.Trim().Split(',');
                        if (parts.Length == 3 &&
                            long.TryParse(parts[1], out long total) &&
                            long.TryParse(parts[2], out long free))
                        {
                            results.Add(new DiskSpaceInfo
                            {
                                ServerName = server,
                                Role = role,
                                Drive = parts[0].Trim(),
                                TotalBytes = total,
                                FreeBytes = free,
                            });
                            added++;
                        }
                    }
                    AppLogger.Verbose($"GetDiskSpace [{anonServer}] role={role} exit=0 drives={added}");
                }
                else
                {
                    var tail = string.Join(" | ", lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(3));
                    AppLogger.Verbose($"GetDiskSpace [{anonServer}] role={role} exit={exit} firstLines={tail}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their type name, and the loop continues with the next
                // server.
                AppLogger.Verbose($"GetDiskSpace [{anonServer}] exception: {ex.GetType().Name}: {ex.Message}");
            }
        }
        AppLogger.Verbose($"GetDiskSpace: completed — collected {results.Count} drive row(s)");
        return results;
    }

    /// <summary>
    /// Returns the number of *.log files in the CA database log directory of each unique
    /// CA server, together with that directory, keyed by server name.
    /// </summary>
    public static Dictionary<string, (int Count, string Dir)> GetCaLogFileCounts(List<CaInfo> caList)
    {
        // Case-insensitive keys, so "CA01" and "ca01" map to the same entry.
        var results = new Dictionary<string, (int Count, string Dir)>(StringComparer.OrdinalIgnoreCase);
        var local = Environment.MachineName;

        // A server hosting several CAs is probed only once.
        var uniqueServers = caList
            .Where(c => !string.IsNullOrWhiteSpace(c.ServerName))
            .Select(c => c.ServerName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var serverName in uniqueServers)
        {
            // Preset so that every server appears in the result, even when the probe fails or its
            // output cannot be parsed.
            results[serverName] = (0, "");
            try
            {
                // A fully qualified name such as "ca01.lab.test" counts as local when the machine
                // name is "CA01".
                bool isLocal = serverName.Equals(local, StringComparison.OrdinalIgnoreCase) ||
                               serverName.StartsWith(local + ".", StringComparison.OrdinalIgnoreCase) ||
                               serverName == "." || serverName == "localhost" || serverName == "127.0.0.1";

                // Prefers DBLogDirectory and falls back to DBDirectory on the Configuration key,
                // then on each sub-key; the first sub-key with either value wins. Prints
                // "count|dir", or "0|" when no existing directory was found.
                string script = "$base = 'HKLM:\\System\\CurrentControlSet\\Services\\CertSvc\\Configuration';"
                    + "$dir = (Get-ItemProperty $base -Name DBLogDirectory -ErrorAction SilentlyContinue).DBLogDirectory;"
                    + "if (-not $dir) { $dir = (Get-ItemProperty $base -Name DBDirectory -ErrorAction SilentlyContinue).DBDirectory; }"
                    + "if (-not $dir) {"
                    + "  foreach ($sub in (Get-ChildItem $base -ErrorAction SilentlyContinue)) {"
                    + "    $d = (Get-ItemProperty $sub.PSPath -Name DBLogDirectory -ErrorAction SilentlyContinue).DBLogDirectory;"
                    + "    if (-not $d) { $d = (Get-ItemProperty $sub.PSPath -Name DBDirectory -ErrorAction SilentlyContinue).DBDirectory; }"
                    + "    if ($d) { $dir = $d; break; }"
                    + "  }"
                    + "}"
                    + "if ($dir -and (Test-Path $dir -ErrorAction SilentlyContinue)) {"
                    + "  $cnt = (Get-ChildItem -Path $dir -Filter '*.log' -File -ErrorAction SilentlyContinue).Count;"
                    + "  \"$cnt|$dir\""
                    + "} else { \"0|\" }";

                // A remote server gets the same script inside an Invoke-Command script block. The
                // doubled braces in the interpolated string produce literal braces.
                string cmd = isLocal
                    ? script
                    : $"Invoke-Command -ComputerName '{serverName.Replace("'", "''")}' -ScriptBlock {{ {script} }}";

                var (exit, lines) = Helpers.ProcessHelper.RunProcess("powershell",
                    new[] { "-NonInteractive", "-NoProfile", "-Command", cmd }, 20000);
                // On a non-zero exit the preset (0, "") stays in place.
                if (exit == 0)
                {
                    foreach (var line in lines)
                    {
                        var trimmed = line.Trim();
                        int pipe = trimmed.IndexOf('|');
                        // The first line with a numeric part before "|" wins, e.g. "12|D:\CertLog"
                        // gives (12, "D:\CertLog"). A line holding only a number is also accepted,
                        // with an empty directory.
                        if (pipe >= 0 && int.TryParse(trimmed.Substring(0, pipe), out int count))
                        {
                            results[serverName] = (count, trimmed.Substring(pipe + 1));
                            break;
                        }
                        if (int.TryParse(trimmed, out int plainCount))
                        {
                            results[serverName] = (plainCount, "");
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        return results;
    }

    /// <summary>
    /// Returns the total size of the *.edb files in the CA database directory of each unique
    /// CA server, together with that directory, keyed by server name.
    /// </summary>
    public static Dictionary<string, (long Bytes, string Dir)> GetCaDbSizes(List<CaInfo> caList)
    {
        // Same per-server pattern as GetCaLogFileCounts, but it reads DBDirectory only and sums
        // the sizes of *.edb files.
        var results = new Dictionary<string, (long Bytes, string Dir)>(StringComparer.OrdinalIgnoreCase);
        var local = Environment.MachineName;

        var uniqueServers = caList
            .Where(c => !string.IsNullOrWhiteSpace(c.ServerName))
            .Select(c => c.ServerName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var serverName in uniqueServers)
        {
            // Preset so that failed or unparsable servers still report zero bytes and an empty
            // directory.
            results[serverName] = (0L, "");
            try
            {
                bool isLocal = serverName.Equals(local, StringComparison.OrdinalIgnoreCase) ||
                               serverName.StartsWith(local + ".", StringComparison.OrdinalIgnoreCase) ||
                               serverName == "." || serverName == "localhost" || serverName == "127.0.0.1";

                // Measure-Object yields no Sum when there are no .edb files, so the script
                // replaces that with 0 before printing "size|dir".
                string script = "$base = 'HKLM:\\System\\CurrentControlSet\\Services\\CertSvc\\Configuration';"
                    + "$dir = (Get-ItemProperty $base -Name DBDirectory -ErrorAction SilentlyContinue).DBDirectory;"
                    + "if (-not $dir) {"
                    + "  foreach ($sub in (Get-ChildItem $base -ErrorAction SilentlyContinue)) {"
                    + "    $d = (Get-ItemProperty $sub.PSPath -Name DBDirectory -ErrorAction SilentlyContinue).DBDirectory;"
                    + "    if ($d) { $dir = $d; break; }"
                    + "  }"
                    + "}"
                    + "if ($dir -and (Test-Path $dir -ErrorAction SilentlyContinue)) {"
                    + "  $sz = (Get-ChildItem -Path $dir -Filter '*.edb' -File -ErrorAction SilentlyContinue | Measure-Object -Property Length -Sum).Sum;"
                    + "  if (-not $sz) { $sz = 0 }"
                    + "  \"$sz|$dir\""
                    + "} else { \"0|\" }";

                string cmd = isLocal
                    ? script
                    : $"Invoke-Command -ComputerName '{serverName.Replace("'", "''")}' -ScriptBlock {{ {script} }}";

                // This probe logs the plain server name rather than the anonymised one.
                var (exit, lines) = Helpers.ProcessHelper.RunProcess("powershell.exe",
                    new[] { "-NoProfile", "-NonInteractive", "-Command", cmd }, 15000);
                AppLogger.Verbose($"GetCaDbSizes [{serverName}] exit={exit} lines={lines.Length}");
                // A failed run keeps the preset, logs up to three output lines and moves to the
                // next server.
                if (exit != 0)
                {
                    AppLogger.Verbose("GetCaDbSizes [" + serverName + "] failed: " +
                        string.Join(" | ", lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(3)));
                    continue;
                }

                bool parsed = false;
                foreach (var line in lines)
                {
                    // Null output lines are tolerated and, like blank lines, skipped.
                    var trimmed = line?.Trim() ?? "";
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    int pipe = trimmed.IndexOf('|');
                    // At least one character is required before "|", e.g. "5242880|C:\CertDB"
                    // gives 5242880 bytes. A line starting with "|" is skipped.
                    if (pipe > 0 && long.TryParse(trimmed.Substring(0, pipe), out long size))
                    {
                        var dir = trimmed.Substring(pipe + 1);
                        results[serverName] = (size, dir);
                        AppLogger.Verbose($"GetCaDbSizes [{serverName}] = {size} bytes, dir={dir}");
                        parsed = true;
                        break;
                    }
                }
                // Logged only when no line matched, so the preset value is what callers see.
                if (!parsed)
                {
                    AppLogger.Verbose("GetCaDbSizes [" + serverName + "] no parseable output: " +
                        string.Join(" | ", lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(3)));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Verbose("GetCaDbSizes [" + serverName + "] exception: " + ex.Message);
            }
        }

        return results;
    }

    /// <summary>
    /// Reads recent event log entries from every unique CA server, newest first.
    /// Uses the tracked-event selection when one is saved; otherwise reads critical,
    /// error and warning entries plus CA and CertSvc service-state events.
    /// </summary>
    public static List<CaEventRecord> GetCaRecentEvents(List<CaInfo> caList, int days = 7)
    {
        // Queries every distinct CA server in parallel and returns events from all of them, newest
        // first. Connection or query failures only drop that server's or that log's events.
        var results = new List<CaEventRecord>();
        var uniqueServers = caList
            .Where(c => !string.IsNullOrWhiteSpace(c.ServerName))
            .Select(c => c.ServerName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // timediff(@SystemTime) works in milliseconds, so 7 days becomes 604800000. This value
        // fills the {0} placeholder in each XPath, and since string.Format is used, the templates
        // may contain no other braces.
        long msWindow = (long)TimeSpan.FromDays(days).TotalMilliseconds;
        var logsToQuery = new List<(string LogName, string XPath)>();
        try
        {
            // A saved non-empty selection replaces the default queries completely. Catalog entries
            // are matched by the key built from log name and event ID.
            var selection = EventTrackingCatalog.LoadSelection();
            if (selection != null && selection.Count > 0)
            {
                foreach (var group in EventTrackingCatalog.All
                    .Where(e => selection.Contains(EventTrackingCatalog.Key(e.LogName, e.EventId)))
                    .GroupBy(e => e.LogName, StringComparer.OrdinalIgnoreCase))
                {
                    // One query per log, e.g. IDs 4624 and 4625 in one log give "EventID=4624 or
                    // EventID=4625".
                    var idFilter = string.Join(" or ", group.Select(e => $"EventID={e.EventId}"));
                    if (!string.IsNullOrEmpty(idFilter))
                        logsToQuery.Add((group.Key, "*[System[(" + idFilter + ") and TimeCreated[timediff(@SystemTime) <= {0}]]]"));
                }
            }
            else
            {
                // Defaults: critical, error and warning entries (levels 1 to 3) from Application
                // and System, every CA Operational event, and Service Control Manager events
                // 7035/7036 from System. If loading the selection throws, the catch leaves
                // logsToQuery empty and no events are read.
                logsToQuery.Add((EvtLog, "*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {0}]]]"));
                logsToQuery.Add(("System", "*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {0}]]]"));
                logsToQuery.Add(("Microsoft-Windows-CertificationAuthority/Operational", "*[System[TimeCreated[timediff(@SystemTime) <= {0}]]]"));
                logsToQuery.Add(("System", "*[System[Provider[@Name='Service Control Manager'] and (EventID=7035 or EventID=7036) and TimeCreated[timediff(@SystemTime) <= {0}]]]"));
            }
        }
        catch { }

        // Several server threads add records at once, so a concurrent collection is used. Its
        // unordered contents are sorted at the end.
        var bag = new ConcurrentBag<CaEventRecord>();
        Parallel.ForEach(uniqueServers, serverName =>
        {
            try
            {
                // A session whose server cannot be reached fails in the outer catch and drops that
                // server. A log missing on a server only drops that log, through the inner catch.
                using var session = new EventLogSession(serverName);
                foreach (var (logName, xpath) in logsToQuery)
                {
                    try
                    {
                        // ReverseDirection reads newest first, so the cap below keeps the most
                        // recent events.
                        var query = new EventLogQuery(logName, PathType.LogName, string.Format(xpath, msWindow))
                        {
                            Session = session,
                            ReverseDirection = true
                        };
                        using var reader = new EventLogReader(query);
                        int read = 0;
                        EventRecord? rec;
                        // At most 500 records are read per log per server. The count includes
                        // records later skipped by the filters, so filtering can leave fewer than
                        // 500.
                        while (read < 500 && (rec = reader.ReadEvent()) != null)
                        {
                            using (rec)
                            {
                                read++;
                                // Levels other than 1 to 3 use the record's display name, or
                                // "Info" when there is none.
                                string level = rec.Level switch
                                {
                                    1 => "Critical",
                                    2 => "Error",
                                    3 => "Warning",
                                    _ => rec.LevelDisplayName ?? "Info"
                                };

                                string description;
                                // FormatDescription can throw or return null when message
                                // resources are unavailable, so both cases get a fixed text.
                                try { description = rec.FormatDescription() ?? ""; }
                                catch { description = "(message not available)"; }

                                // Only the first line is kept. For example, "First line\r\nSecond"
                                // cuts at the \n, the trailing \r becomes a space and is trimmed,
                                // leaving "First line". A description starting with \n is kept
                                // whole, and anything longer than 300 characters gets an ellipsis.
                                string message = description;
                                int newline = message.IndexOf('\n');
                                if (newline > 0) message = message.Substring(0, newline);
                                if (message.Length > 300) message = message.Substring(0, 300) + "…";
                                message = message.Replace('\r', ' ').Trim();

                                // Service state changes: keep only those about the CA service
                                if ((rec.Id == 7035 || rec.Id == 7036) &&
                                    string.Equals(rec.ProviderName, "Service Control Manager", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The full description is searched, not the truncated message,
                                    // so the service name is found even past the first line.
                                    if (description.IndexOf("CertSvc", StringComparison.OrdinalIgnoreCase) < 0 &&
                                        description.IndexOf("Active Directory Certificate Services", StringComparison.OrdinalIgnoreCase) < 0)
                                        continue;
                                }

                                // Logon events: keep only the configured logon types
                                if ((rec.Id == 4624 || rec.Id == 4625) &&
                                    string.Equals(rec.ProviderName, "Microsoft-Windows-Security-Auditing", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Read for every matching record. An empty setting keeps all
                                    // logon events.
                                    var trackedTypes = AuditService.GetAppKv("TrackedLogonTypes", "") ?? "";
                                    if (trackedTypes.Length > 0)
                                    {
                                        // Entries that are not numbers, or are zero or less, are
                                        // dropped, e.g. "2, 10,x" gives {2, 10}.
                                        var allowed = trackedTypes.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                            .Select(s => int.TryParse(s.Trim(), out var t) ? t : -1)
                                            .Where(v => v > 0)
                                            .ToHashSet();
                                        int logonType = -1;
                                        // The logon type comes from the formatted text. When it
                                        // cannot be found, it stays -1 and the event is dropped
                                        // while a filter is set.
                                        var m = Regex.Match(description, @"Logon Type:\s*(\d+)", RegexOptions.IgnoreCase);
                                        if (m.Success && int.TryParse(m.Groups[1].Value, out int parsedType))
                                            logonType = parsedType;
                                        if (logonType <= 0 || !allowed.Contains(logonType))
                                            continue;
                                    }
                                }

                                // A record without TimeCreated gets DateTime.MinValue and so sorts
                                // last.
                                bag.Add(new CaEventRecord
                                {
                                    Time = rec.TimeCreated?.ToLocalTime() ?? DateTime.MinValue,
                                    ServerName = serverName,
                                    EventId = rec.Id,
                                    Level = level,
                                    Source = rec.ProviderName ?? "",
                                    LogName = logName,
                                    Message = message,
                                });
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        });

        results.AddRange(bag);
        // Sorted descending by time across all servers and logs.
        results.Sort((a, b) => b.Time.CompareTo(a.Time));
        return results;
    }

    // ── IIS / service-probe health ─────────────────────────────────────────────
    // Probes the IIS-hosted PKI services on their server roles: NDES (MSCEP GetCACaps),
    // CEP (ADPolicyProvider_CEP_* app paths) and CES (*_CES_* app paths). A 404 on any
    // of them is the most common "the role is installed but not actually serving" symptom.
    public static List<IisServerHealth> GetIisHealth(Dictionary<string, string> serverRoles)
    {
        // Only servers whose role string matches at least one of these four roles through
        // AppSettings.HasAnyRole are probed.
        string[] iisRoleArr = { "CEPS", "CEWS", "NDES", "CDP" };

        var uniqueServers = serverRoles
            .Where(kv => AppSettings.HasAnyRole(kv.Value, iisRoleArr) && !string.IsNullOrWhiteSpace(kv.Key))
            .Select(kv => (kv.Key, kv.Value))
            .ToList();

        // Returns an empty list without starting any tasks.
        if (uniqueServers.Count == 0) return new List<IisServerHealth>();

        // Probe each server in parallel and cap the whole batch - WaitAll per-task can stall
        // indefinitely on sandboxed hosts where the first TCP connect to a remote endpoint blocks.
        var tasks = uniqueServers
            .Select(w => Task.Run(() =>
            {
                // IsCdp only sets a flag. A CDP-only server has none of the three probe roles
                // below, so it falls through to the port-443 check.
                var result = new IisServerHealth
                {
                    ServerName = w.Item1,
                    Role       = w.Item2,
                    IsCdp      = AppSettings.HasRole(w.Item2, "CDP")
                };

                try
                {
                    // Never throw out of the task — a cancelled or faulted Task<T> re-throws
                    // its captured exception on .Result, which was dropping entire servers from
                    // the cache snapshot and showing as IIS "-/-/-" rows on the dashboard.
                    try { result.W3SvcStatus = QueryServiceStatus(w.Item1, "W3SVC"); }
                    catch { result.W3SvcStatus = "Unknown"; }

                    // Role-specific probe so the row colour reflects the right gateway:
                    // NDES -> MSCEP / SCEP endpoint; CEP -> ADPolicyProvider_CEP_* app paths;
                    // CES -> *_CES_* app paths. Generic port-443 fallback only
                    // fires when the server has none of these roles to probe.
                    bool hasNdes = AppSettings.HasRole(w.Item2, "NDES");
                    // The probe roles are checked in the order NDES, then CEP, then CES, and only
                    // the first one present is probed. A server with NDES and CEPS gets only the
                    // MSCEP probe.
                    bool hasCEP = AppSettings.HasRole(w.Item2, "CEPS");
                    bool hasCES = AppSettings.HasRole(w.Item2, "CEWS");

                    if (hasNdes)
                    {
                        try { result.NdesScepReachable = ProbeMscepEndpoint(w.Item1); }
                        catch { result.NdesScepReachable = false; }
                        // Separate query so a timeout here doesn't abort the SCEP probe.
                        // Runs inside the same per-server task so failures stay isolated.
                        try
                        {
                            // The RA certificate read gets its own 10-second wait. If it runs
                            // longer, the task is left running, its result is ignored and the
                            // NdesRaCert fields stay unset.
                            var raTask = Task.Run(() => GetNdesRaCertEarliestExpiry(w.Item1));
                            // Reading Result only after RanToCompletion means a faulted read does
                            // not throw here.
                            if (raTask.Wait(TimeSpan.FromSeconds(10)) && raTask.Status == TaskStatus.RanToCompletion)
                            {
                                result.NdesRaCertNotBefore     = raTask.Result.NotBefore;
                                result.NdesRaCertEarliestExpiry = raTask.Result.EarliestExpiry;
                            }
                        }
                        catch (Exception raEx)
                        {
                            AppLogger.Verbose($"GetIisHealth NDES RA-cert read failed for {AppLogger.AnonServer(w.Item1)}: {raEx.GetType().Name}: {raEx.Message}");
                        }
                    }
                    else if (hasCEP)
                    {
                        try { result.CepsServiceReachable = ProbeCepsService(w.Item1); }
                        catch { result.CepsServiceReachable = false; }
                    }
                    else if (hasCES)
                    {
                        try { result.CewsServiceReachable = ProbeCewsService(w.Item1); }
                        catch { result.CewsServiceReachable = false; }
                    }
                    else
                    {
                        try
                        {
                            using var tcp = new TcpClient();
                            // The wait handle also signals when a connection fails, so
                            // tcp.Connected must be checked as well. EndConnect is called inside
                            // its own try to observe any connect exception.
                            var ar = tcp.BeginConnect(w.Item1, 443, null, null);
                            result.Port443Open = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(4)) && tcp.Connected;
                            try { tcp.EndConnect(ar); } catch { }
                        }
                        catch { result.Port443Open = false; }
                    }
                }
                catch (Exception taskEx)
                {
                    // Last-resort guard: log for diagnostics but never throw out of the task —
                    // returning the partially-filled result lets healthy servers reach the
                    // snapshot even if one server's probe path threw unexpectedly.
                    AppLogger.Verbose($"GetIisHealth per-server probe failed for {AppLogger.AnonServer(w.Item1)}: {taskEx.GetType().Name}: {taskEx.Message}");
                }

                return result;
            }))
            .ToList();

        // Cap the whole batch at 50s. Tasks that miss the deadline are skipped and will be
        // refreshed next cycle — we never want the snapshot to serialise on one hung remote machine.
        var waitBudget = TimeSpan.FromSeconds(Math.Min(50, 60));
        try
        {
            var taskArray = tasks.ToArray();
            // The boolean result of WaitAll is ignored. Tasks still running when the budget ends
            // are left out of the result below.
            Task.WaitAll(taskArray, waitBudget);
        }
        catch (AggregateException aggEx)
        {
            // Only reached if a task faulted, which the catch-all inside each task body keeps from
            // happening in normal operation.
            AppLogger.Verbose($"GetIisHealth: WaitAll surfaced {aggEx.InnerExceptions.Count} faulted task(s); continuing with completed results.");
        }

        var rows = new List<IisServerHealth>(tasks.Count);
        foreach (var t in tasks)
        {
            // Only completed tasks are read, so a server whose probe hangs has no row at all.
            if (t.Status == TaskStatus.RanToCompletion)
                rows.Add(t.Result);
        }
        return rows;
    }

    // Returns true when a WCF endpoint responds with anything other than 404.
    // 401/403/200/500 all indicate the endpoint IS routed (the WCF pipeline is
    // answering); 404 means the service is missing on the remote server.
    private static bool ProbeWcfEndpoint(string url)
    {
        // Sends a GET with Windows default credentials and without following redirects, so a 3xx
        // also counts as reachable. Timeouts, TLS or DNS failures, and any other exception return
        // false.
        try
        {
            using var handler = new HttpClientHandler
            {
                UseDefaultCredentials = true,
                AllowAutoRedirect = false,
            };
            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(4);
            using var resp = client.GetAsync(url).GetAwaiter().GetResult();
            return resp.StatusCode != System.Net.HttpStatusCode.NotFound;
        }
        catch { return false; }
    }

    // CEP is a WCF service hosted under ADPolicyProvider_CEP_* IIS applications.
    // Probe the app paths found in IIS; if none can be read, try the standard
    // authentication-type application names.
    private static bool ProbeCepsService(string server)
    {
        // Each discovered path is tried with both suffixes in order, and the first endpoint that
        // is not a 404 returns true.
        var suffixes = new[] { "/service.svc/CEP/service.svc", "/service.svc" };
        var cepPaths = ReadIisAppPathsMatching(server, "ADPolicyProvider_CEP_");
        foreach (var cep in cepPaths)
        {
            foreach (var s in suffixes)
            {
                if (ProbeWcfEndpoint("https://" + server + cep.TrimEnd('/') + s))
                    return true;
            }
        }
        // When IIS listed CEP paths and none of them answered, the standard names are not tried.
        if (cepPaths.Count > 0)
            return false;
        // No IIS path read: fall back to the standard application names.
        foreach (var auth in new[] { "Kerberos", "UsernamePassword", "Certificate" })
        {
            foreach (var s in suffixes)
            {
                // The fallback can make up to six requests (three names times two suffixes), each
                // with a 4-second timeout.
                if (ProbeWcfEndpoint($"https://{server}/ADPolicyProvider_CEP_{auth}{s}"))
                    return true;
            }
        }
        return false;
    }

    private static bool ProbeCewsService(string server)
    {
        var suffixes = new[] { "/service.svc/CES/service.svc", "/service.svc" };
        // Paths are matched on "_CES_" anywhere in the IIS application path.
        var cewsPaths = ReadIisAppPathsMatching(server, "_CES_");

        foreach (var ces in cewsPaths)
        {
            foreach (var s in suffixes)
            {
                if (ProbeWcfEndpoint("https://" + server + ces.TrimEnd('/') + s))
                    return true;
            }
        }
        if (cewsPaths.Count > 0)
            return false;
        foreach (var prefix in new[] { "Kerberos", "UsernamePassword", "Certificate" })
        {
            foreach (var s in suffixes)
            {
                if (ProbeWcfEndpoint($"https://{server}/CES_{prefix}{s}"))
                    return true;
            }
        }
        return false;
    }

    // Returns IIS App Path values from a remote computer's applicationHost.config that
    // contain the provided match token (case-insensitive). Used to discover the per-instance
    // CEP / CES paths installed on each server.
    private static List<string> ReadIisAppPathsMatching(string server, string match)
    {
        var results = new List<string>();
        try
        {
            // A local server reads the file through %windir%, and a remote one through its C$
            // administrative share. A missing or unreachable file returns an empty list.
            var isLocal = string.IsNullOrEmpty(server) ||
                          server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                          server == "." || server == "localhost" || server == "127.0.0.1";
            var cfgPath = isLocal
                ? Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\config\applicationHost.config")
                : $@"\\{server}\C$\Windows\System32\inetsrv\config\applicationHost.config";
            if (!File.Exists(cfgPath)) return results;
            var doc = System.Xml.Linq.XDocument.Load(cfgPath);
            // Every <application> element in the file is considered, wherever it is nested. Paths
            // are matched by substring ignoring case, and duplicates are removed ignoring case.
            results.AddRange(
                doc.Descendants("application")
                   .Select(a => a.Attribute("path")?.Value ?? "")
                   .Where(p => p.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0)
                   .Distinct(StringComparer.OrdinalIgnoreCase)
            );
        }
        catch { /* IIS not reachable / no metabase - WCF paths fall back elsewhere */ }
        return results;
    }

    private static bool ProbeMscepEndpoint(string server)
    {
        // Any status other than 404 counts as reachable, using the same rules as ProbeWcfEndpoint
        // (default credentials, no redirects, 4-second timeout).
        var url = "https://" + server + "/certsrv/mscep/mscep.dll?operation=GetCACaps";

        try
        {
            using var handler = new HttpClientHandler
            {
                UseDefaultCredentials = true,
                AllowAutoRedirect = false,
            };
            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(4);
            using var resp = client.GetAsync(url).GetAwaiter().GetResult();
            return resp.StatusCode != System.Net.HttpStatusCode.NotFound;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the Certificate-Request-Agent certificates from the LocalMachine\My store
    /// on the given server and returns NotBefore / NotAfter of the selected one:
    /// the currently valid cert with the latest expiry, or, if none is valid,
    /// the cert with the latest expiry overall.
    /// </summary>
    private static (DateTime? NotBefore, DateTime? EarliestExpiry) GetNdesRaCertEarliestExpiry(string server)
    {
        // Certificates count only if their enhanced key usage list contains this exact OID value.
        const string targetOid = "1.3.6.1.4.1.311.20.2.1";

        var isLocal = string.IsNullOrEmpty(server) ||
                      server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                      server == "." || server == "localhost" || server == "127.0.0.1";
        var anonServer = AppLogger.AnonServer(server);
        var candidates = new List<(DateTime NotBefore, DateTime NotAfter, string Subject)>();

        try
        {
            // A local server uses the local hive. A remote one is opened through the remote
            // registry, in the 64-bit view.
            using var hive = isLocal
                ? Microsoft.Win32.Registry.LocalMachine
                : Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(
                      Microsoft.Win32.RegistryHive.LocalMachine, server,
                      Microsoft.Win32.RegistryView.Registry64);
            // Each sub-key of this key holds one stored certificate in its "Blob" value. A missing
            // key means the store could not be read.
            using var base64 = hive.OpenSubKey(@"SOFTWARE\Microsoft\SystemCertificates\My\Certificates");
            if (base64 is null)
            {
                AppLogger.Verbose($"GetNdesRaCertEarliestExpiry [{anonServer}]: My store unreachable");
                return (null, null);
            }

            foreach (var subKey in base64.GetSubKeyNames())
            {
                try
                {
                    using var sub = base64.OpenSubKey(subKey);
                    if (sub?.GetValue("Blob") is not byte[] blob) continue;

                    X509Certificate2? cert = null;
                    int pos = 0;
                    // The blob is read as a run of records: a 4-byte property ID at offset 0, a
                    // 4-byte length at offset 8, then the payload after the 12-byte header. For
                    // example, a record at 0 with length 1200 has its payload at 12..1211 and the
                    // next header at 1212. A length above int.MaxValue turns negative and ends the
                    // loop.
                    while (pos + 12 <= blob.Length)
                    {
                        uint propId  = BitConverter.ToUInt32(blob, pos);
                        int  propLen = (int)BitConverter.ToUInt32(blob, pos + 8);
                        pos += 12;
                        if (propLen < 0 || pos + propLen > blob.Length) break;
                        // If property 32 occurs more than once, the last one that parses wins.
                        // Payloads that fail to parse leave cert unchanged.
                        if (propId == 32) // CERT_CERT_PROP_ID
                        {
                            try { cert = new X509Certificate2(blob.AsSpan(pos, propLen).ToArray()); }
                            catch { /* skip malformed */ }
                        }
                        pos += propLen;
                    }
                    if (cert is null) continue;

                    bool hasCra = false;
                    // The outer loop also breaks once a match is found in any EKU extension.
                    foreach (var ext in cert.Extensions)
                    {
                        if (ext is X509EnhancedKeyUsageExtension eku)
                            foreach (var oid in eku.EnhancedKeyUsages)
                                if (oid.Value == targetOid) { hasCra = true; break; }
                        if (hasCra) break;
                    }
                    if (!hasCra) continue;

                    // Only the dates and subject are kept for selection.
                    candidates.Add((cert.NotBefore, cert.NotAfter, cert.Subject));
                }
                catch { /* skip malformed sub-key */ }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Verbose($"GetNdesRaCertEarliestExpiry [{anonServer}]: {ex.GetType().Name}: {ex.Message}");
            return (null, null);
        }

        if (candidates.Count == 0)
        {
            AppLogger.Verbose($"GetNdesRaCertEarliestExpiry [{anonServer}]: no Certificate-Request-Agent cert in My store");
            return (null, null);
        }

        // Prefer the currently valid cert with the latest expiry; otherwise fall back
        // to the cert with the latest expiry overall.
        var now = DateTime.Now;
        // FirstOrDefault on a value tuple returns default(DateTime) fields when nothing is active.
        // The check below depends on that.
        var active = candidates
            .Where(c => c.NotBefore <= now && c.NotAfter >= now)
            .OrderByDescending(c => c.NotAfter)
            .FirstOrDefault();
        // With cert A valid until next year, B expired and C not yet valid but expiring later, A
        // is chosen. With no valid cert, C is chosen because it has the latest NotAfter overall.
        var chosen = active.NotAfter != default ? active : candidates.OrderByDescending(c => c.NotAfter).First();
        AppLogger.Verbose($"GetNdesRaCertEarliestExpiry [{anonServer}]: {candidates.Count} CertRequestAgent cert(s); " +
                          $"selected NotBefore={chosen.NotBefore:yyyy-MM-dd} NotAfter={chosen.NotAfter:yyyy-MM-dd} " +
                          $"(active={active.NotAfter != default})");
        return (chosen.NotBefore, chosen.NotAfter);
    }

    // Maps sc.exe query output onto a small enum-style string the renderer can switch on.
    // Falls back to "Unknown" when the target is unreachable, the service doesn't exist, or
    // RPC is locked down.
    private static string QueryServiceStatus(string server, string serviceName)
    {
        var isLocal = string.IsNullOrEmpty(server) ||
                      server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                      server == "." || server == "localhost" || server == "127.0.0.1";
        var args = isLocal
            ? new[] { "query", serviceName }
            : new[] { $"\\\\{server}", "query", serviceName };
        var (exit, lines) = Helpers.ProcessHelper.RunProcess("sc.exe", args, 8000);
        // A non-zero exit (service missing, access denied, host unreachable) maps to "Unknown".
        if (exit != 0) return "Unknown";
        // Only the first line containing "STATE" is examined. The checks run in the order RUNNING,
        // STOPPED, PAUSED, STARTING, and any other state text maps to "Unknown".
        var stateLine = lines.FirstOrDefault(l => l.Contains("STATE", StringComparison.OrdinalIgnoreCase));
        if (stateLine == null) return "Unknown";
        if (stateLine.Contains("RUNNING",  StringComparison.OrdinalIgnoreCase)) return "Running";
        if (stateLine.Contains("STOPPED",  StringComparison.OrdinalIgnoreCase)) return "Stopped";
        if (stateLine.Contains("PAUSED",   StringComparison.OrdinalIgnoreCase)) return "Paused";
        if (stateLine.Contains("STARTING", StringComparison.OrdinalIgnoreCase)) return "Starting";
        return "Unknown";
    }

    /// <summary>
    /// Returns the CAs from the list whose CA certificate (read via
    /// <c>certutil -ca.cert</c>) is not self-signed.
    /// </summary>
    public static List<CaInfo> GetIssuingCAs(List<CaInfo> caList)
    {
        // Returns the subset of input CAs whose certificate subject differs from its issuer,
        // compared as exact strings, in input order. A CA whose export fails is left out without
        // logging.
        var results = new List<CaInfo>();
        foreach (var ca in caList)
        {
            // The "pkimgr_chk_" prefix keeps this file apart from the one written by
            // GetCAHealthData.
            var tempCert = Path.Combine(Path.GetTempPath(), $"pkimgr_chk_{SanitizeName(ca.CAName)}.cer");
            try
            {
                var (certExit, _) = Helpers.ProcessHelper.RunCertutil("-config", ca.CAConfig, "-ca.cert", tempCert);
                if (certExit == 0 && File.Exists(tempCert))
                {
                    using var cert = new X509Certificate2(tempCert);
                    if (cert.Subject != cert.Issuer)
                        results.Add(ca);
                }
            }
            catch { }
            finally
            { if (File.Exists(tempCert)) File.Delete(tempCert); }
        }
        return results;
    }
    // ── Chain discovery ───────────────────────────────────────────────────────

    /// <summary>
    /// Walks the AIA chain upward from already-known (locally reachable) CAs,
    /// discovering parent CAs (e.g. Offline Root) that are not reachable via
    /// certutil. Each discovered parent is tested for CRL expiry and CA cert
    /// validity, and flagged <see cref="CaHealthData.DiscoveredViaChain"/>=true.
    /// </summary>
    public static List<CaHealthData> DiscoverChainCAs(List<CaHealthData> knownCAs)
    {
        // Returns only the newly found parents, not the known CAs. seenSubjects holds normalized
        // subjects, so a parent already in the list, or found earlier in this walk, is never added
        // twice.
        var newCAs = new List<CaHealthData>();
        var seenSubjects = new HashSet<string>(
            knownCAs.Where(h => !string.IsNullOrEmpty(h.CACertSubject))
                    .Select(h => NormalizeSubject(h.CACertSubject)),
            StringComparer.OrdinalIgnoreCase);

        // Walks breadth-first. Only non-root CAs without an error start the walk, since a root has
        // no parent and a failed CA has no certificate data.
        var queue = new Queue<CaHealthData>(
            knownCAs.Where(h => !h.IsRootCA && string.IsNullOrEmpty(h.Error)));

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // A CA without an issuer name cannot be followed.
            if (string.IsNullOrEmpty(current.CACertIssuer)) continue;

            var issuerKey = NormalizeSubject(current.CACertIssuer);
            // Skipping known issuers also ends the walk when issuer links loop back.
            if (seenSubjects.Contains(issuerKey)) continue;

            // Download issuer cert via AIA URLs, fall back to Windows cert store
            X509Certificate2? issuerCert = null;
            // AIA URLs are tried in order until one download yields a certificate. After that, the
            // local Windows store is searched by the issuer's name.
            foreach (var aiaUrl in current.AIAUrls.Where(u => u.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
            {
                issuerCert = PkiChainService.TryDownloadCert(aiaUrl.Url);
                if (issuerCert != null) break;
            }
            issuerCert ??= PkiChainService.FindInWindowsStore(current.CACertIssuer);
            // An issuer found neither way is silently skipped, and the walk goes on with the rest
            // of the queue.
            if (issuerCert == null) continue;

            // The downloaded certificate's own subject and the child's issuer are both recorded,
            // as they differ when a different certificate came back.
            seenSubjects.Add(NormalizeSubject(issuerCert.Subject));
            // Recording the issuer name as well keeps a second child with the same issuer from
            // triggering another download.
            seenSubjects.Add(issuerKey);
            var health = BuildDiscoveredCAHealth(issuerCert);

            // A root without CRL data of its own takes the CRL expiry from the
            // child's CDP results, which point at the CRL the root publishes.
            if (health.IsRootCA)
            {
                if (!health.CRLExpiry.HasValue)
                {
                    // The first CDP result of the child that has an expiry supplies the root's CRL
                    // dates.
                    var probe = current.CDPUrls.FirstOrDefault(u => u.CRLExpiry.HasValue);
                    if (probe != null)
                    {
                        health.CRLExpiry = probe.CRLExpiry;
                        health.CRLDaysLeft = probe.CRLDaysLeft;
                    }
                }
            }

            // Non-root parents are queued so that their own issuers are looked up next.
            newCAs.Add(health);

            // Root CA: stop walking up (AIA self-signed cert would be a duplicate anyway)
            if (!health.IsRootCA)
                queue.Enqueue(health);
        }

        return newCAs;
    }

    /// <summary>
    /// Builds a row from a certificate alone: CAConfig and ServerName stay empty, so no certutil,
    /// stamped-URL or service checks apply. The life percentage, chain build and URL tests follow
    /// the same rules as in GetCAHealthData.
    /// </summary>
    private static CaHealthData BuildDiscoveredCAHealth(X509Certificate2 cert)
    {
        // The CA name is the subject CN, or the whole subject when it has no CN.
        var cn = ExtractCN(cert.Subject);
        var data = new CaHealthData
        {
            CAName = cn,
            CAConfig = "",
            ServerName = "",
            CACertRaw = cert.RawData,
            CACertSubject = cert.Subject,
            CACertIssuer = cert.Issuer,
            CACertNotBefore = cert.NotBefore,
            CACertNotAfter = cert.NotAfter,
            CACertDaysLeft = (cert.NotAfter - DateTime.Now).TotalDays,
            IsRootCA = cert.Subject == cert.Issuer,
            DiscoveredViaChain = true,
        };

        double totalDays = (cert.NotAfter - cert.NotBefore).TotalDays;
        double elapsed = (DateTime.Now - cert.NotBefore).TotalDays;
        data.CACertLifePct = totalDays > 0
            ? Math.Round(elapsed / totalDays * 100, 1) : 0;

        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        data.ChainValid = chain.Build(cert);
        if (!data.ChainValid)
            data.ChainError = string.Join("; ",
                chain.ChainStatus.Select(s => s.StatusInformation.Trim()));

        // AIA URLs are tested without an expected certificate, so no comparison is made at this
        // point.
        foreach (var url in PkiChainService.ExtractAIAUrls(cert)
            .Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
            data.AIAUrls.Add(TestUrl(url, "AIA"));

        // Root CAs are signed by themselves (see main CDP probe above for details).
        // Non-root parents may be signed by an offline higher-level CA the operator
        // doesn't have the public key for, so signature verification is skipped.
        X509Certificate2? issuerForDiscoveredVerify = data.IsRootCA ? cert : null;
        foreach (var url in PkiChainService.ExtractCDPUrls(cert)
            .Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
            data.CDPUrls.Add(TestUrl(url, "CDP", issuerForDiscoveredVerify));

        // The first CDP URL whose CRL gave an expiry decides CRLExpiry for a discovered root CA;
        // a non-root's own CDP URLs point at its issuer's CRL.
        var cdpWithData = data.CDPUrls.FirstOrDefault(u => u.CRLExpiry.HasValue);
        if (data.IsRootCA && cdpWithData != null)
        {
            data.CRLExpiry = cdpWithData.CRLExpiry;
            data.CRLDaysLeft = cdpWithData.CRLDaysLeft;
        }

        return data;
    }

    // ── Parsing/URL helpers ───────────────────────────────────────────────────

    private static string ExtractCN(string dn)
    {
        // Takes text after the first "CN=" up to the next comma, e.g. "CN=Lab Root CA, O=Lab"
        // gives "Lab Root CA". Without a match the input is returned unchanged.
        var m = Regex.Match(dn, @"CN=([^,]+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : dn;
    }

    // Strip spaces and uppercase so "CN=Foo, O=Bar" matches "CN=Foo,O=Bar"
    private static string NormalizeSubject(string dn) =>
        dn.Replace(" ", "").ToUpperInvariant();

    // Checks TCP reachability, then fetches the URL over HTTP. CRLs are parsed for
    // expiry (and signature when an issuer is given); AIA certs are compared with
    // the expected CA cert.
    private static UrlTestResult TestUrl(
        string url, string type, X509Certificate2? verifyCert = null)
    {
        // Returns a result object in every case. Failures before the HTTP request go to Error, and
        // failures of the request itself go to HTTPStatus with an "ERR: " prefix.
        var result = new UrlTestResult { Url = url, Type = type };
        try
        {
            var uri = new Uri(url);
            // A URL without an explicit port uses 443 for https and 80 for any other scheme.
            int port = uri.IsDefaultPort
                ? (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80)
                : uri.Port;

            using (var tcp = new TcpClient())
            {
                // The TCP check waits up to 3 seconds. If it times out, the method returns before
                // any HTTP request, with HTTPStatus left unset.
                var ar = tcp.BeginConnect(uri.Host, port, null, null);
                result.TCPReachable = ar.AsyncWaitHandle.WaitOne(3000);
                // The handle also signals when a connection is refused. In that case EndConnect
                // throws, so TCPReachable stays true while the outer catch fills Error.
                if (result.TCPReachable)
                    tcp.EndConnect(ar);
            }
            if (!result.TCPReachable) return result;

            var sw = Stopwatch.StartNew();
            try
            {
                // A new client with a 10-second timeout and default settings, without the default
                // credentials used by the IIS probes.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var resp = client.GetAsync(url).GetAwaiter().GetResult();
                sw.Stop();
                // The status code is stored as a number string such as "200". The body is read and
                // parsed whatever the status code was.
                result.HTTPStatus = ((int)resp.StatusCode).ToString();
                result.HTTPMs = sw.ElapsedMilliseconds;
                var mediaType = resp.Content.Headers.ContentType?.MediaType ?? "";
                var body = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                // Kept so that VerifyWithChain can check the CRL or AIA certificate again later
                // without downloading it a second time.
                result.RawBytes = body;

                // A CRL is recognised by ".crl" anywhere in the URL or by a CRL media type. The
                // AIA comparison only runs when an expected certificate was passed and the path
                // ends in a certificate file extension.
                if (url.Contains(".crl", StringComparison.OrdinalIgnoreCase) ||
                    mediaType.Contains("pkix-crl", StringComparison.OrdinalIgnoreCase) ||
                    mediaType.Contains("x-crl", StringComparison.OrdinalIgnoreCase))
                    ParseCrlExpiry(body, result, verifyCert);
                else if (type == "AIA" && verifyCert != null && IsCertUrl(url))
                    VerifyAiaCert(body, result, verifyCert);
            }
            catch (Exception httpEx)
            {
                sw.Stop();
                result.HTTPStatus = "ERR: " + httpEx.Message;
            }
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    private static bool IsCertUrl(string url)
    {
        var path = url.Split('?')[0].ToLowerInvariant();
        return path.EndsWith(".crt") || path.EndsWith(".cer") || path.EndsWith(".der") ||
               path.EndsWith(".p7b") || path.EndsWith(".p7c");
    }

    // Reads NextUpdate / ThisUpdate via certutil -dump and, when an issuer is given,
    // verifies the CRL signature via certutil -verify.
    private static void ParseCrlExpiry(byte[] crlBytes, UrlTestResult result, X509Certificate2? issuerCert = null)
    {
        // A GUID in the name gives every call its own file.
        var tempCrl = Path.Combine(Path.GetTempPath(), $"pkimgr_crl_{Guid.NewGuid():N}.crl");
        try
        {
            File.WriteAllBytes(tempCrl, crlBytes);
            // certutil's exit code is ignored. The first line naming "Next CRL Publish",
            // NextUpdate or "Next Update" supplies the expiry.
            var (_, dumpLines) = Helpers.ProcessHelper.RunCertutil("-dump", tempCrl);
            var nextLine = dumpLines.FirstOrDefault(l =>
                l.Contains("Next CRL Publish", StringComparison.OrdinalIgnoreCase) ||
                l.Contains("NextUpdate", StringComparison.OrdinalIgnoreCase) ||
                l.Contains("Next Update", StringComparison.OrdinalIgnoreCase));
            var thisLine = dumpLines.FirstOrDefault(l =>
                l.Contains("ThisUpdate", StringComparison.OrdinalIgnoreCase) ||
                l.Contains("This Update", StringComparison.OrdinalIgnoreCase));

            // CRLValid is true only while days left is above zero, e.g. 2.5 days left means valid
            // and -0.1 means expired.
            if (nextLine != null && TryParseDate(nextLine, out var next))
            {
                result.CRLExpiry = next;
                result.CRLDaysLeft = (next - DateTime.Now).TotalDays;
                result.CRLValid = result.CRLDaysLeft > 0;
            }
            else
            {
                // A CRL without a parsable next-update line is treated as valid.
                result.CRLValid = true;
            }

            if (thisLine != null && TryParseDate(thisLine, out var thisUpdate))
                result.CRLThisUpdate = thisUpdate;

            // The signature is only checked when an issuer certificate is given. A failed check
            // sets CRLValid to false even when the expiry looked fine.
            if (issuerCert != null)
            {
                var tempIssuer = Path.Combine(Path.GetTempPath(), $"pkimgr_crlissuer_{Guid.NewGuid():N}.cer");
                try
                {
                    File.WriteAllBytes(tempIssuer, issuerCert.RawData);
                    var (verifyExit, verifyLines) = Helpers.ProcessHelper.RunCertutil("-verify", tempCrl, tempIssuer);
                    if (verifyExit != 0)
                    {
                        result.CRLValid = false;
                        // The detail is the first non-blank output line that does not start with
                        // "CertUtil".
                        var detail = verifyLines.FirstOrDefault(l =>
                            !string.IsNullOrWhiteSpace(l) && !l.StartsWith("CertUtil", StringComparison.OrdinalIgnoreCase));
                        var msg = "CRL signature verification failed" + (detail != null ? ": " + detail.Trim() : ".");
                        // The message is appended after any earlier error, separated by two
                        // spaces.
                        result.Error = string.IsNullOrEmpty(result.Error) ? msg : result.Error + "  " + msg;
                    }
                }
                finally
                {
                    if (File.Exists(tempIssuer)) File.Delete(tempIssuer);
                }
            }
        }
        finally
        {
            if (File.Exists(tempCrl)) File.Delete(tempCrl);
        }
    }

    // Compares a published AIA cert with the expected CA cert.
    private static void VerifyAiaCert(byte[] certBytes, UrlTestResult result, X509Certificate2 expectedCert)
    {
        // Only Error is changed: it stays untouched on a thumbprint match and is appended to on a
        // mismatch or a parse failure.
        try
        {
            using var published = new X509Certificate2(certBytes);
            if (string.Equals(published.Thumbprint, expectedCert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                return;

            // Subjects are compared after removing spaces and uppercasing, so only spacing or case
            // differences count as the same CA name.
            if (string.Equals(NormalizeSubject(published.Subject), NormalizeSubject(expectedCert.Subject), StringComparison.Ordinal))
            {
                var msg = "AIA cert is outdated: same CA name but different public key (CA has been renewed — update the published cert).";
                result.Error = string.IsNullOrEmpty(result.Error) ? msg : result.Error + "  " + msg;
            }
            else
            {
                var msg = $"AIA cert subject mismatch: expected \"{expectedCert.Subject}\"" + $", got \"{published.Subject}\".";
                result.Error = string.IsNullOrEmpty(result.Error) ? msg : result.Error + "  " + msg;
            }
        }
        catch (Exception ex)
        {
            result.Error = string.IsNullOrEmpty(result.Error)
                ? "AIA cert could not be parsed: " + ex.Message
                : result.Error + "  AIA cert parse error: " + ex.Message;
        }
    }

    private static bool TryParseDate(string line, out DateTime result)
    {
        // The regex requires a month/day/year date, an hours:minutes time and an AM/PM marker.
        // Seconds are not captured, and 24-hour output never matches. DateTime.TryParse uses the
        // current culture, so a day-first culture reads the first number as the day.
        var m = Regex.Match(line, @"\d{1,2}/\d{1,2}/\d{4}\s+\d{1,2}:\d{2}\s*[AP]M", RegexOptions.IgnoreCase);
        if (m.Success && DateTime.TryParse(m.Value, out result))
            return true;
        result = default;
        return false;
    }

    private static string SanitizeName(string name)
    {
        // Characters that Windows forbids in file names become "_", e.g. "Lab/CA:1" becomes
        // "Lab_CA_1".
        return Regex.Replace(name, @"[\\/:*?""<>|]", "_");
    }

    private static void WriteEventLog(string source, string message)
    {
        // Messages are capped at 30000 characters plus a truncation marker. The entry is written
        // with type Error and event ID 1001, and any write failure is swallowed.
        if (message.Length > 30000)
            message = message[..30000] + "\r\n[... truncated]";
        try { EventLog.WriteEntry(source, message, EventLogEntryType.Error, 1001); }
        catch { }
    }

    // ── Encoding / chain verification ────────────────────────────────────────

    /// <summary>
    /// Second-pass verification: for each non-root CA whose issuer cert was fetched
    /// in this pass, checks the CRLs already downloaded from its CDP URLs with
    /// <c>certutil -verify</c> (signature only) and compares its AIA certs with the issuer.
    /// </summary>
    public static void VerifyWithChain(List<CaHealthData> allHealth)
    {
        // Build Subject→RawData lookup from certs already fetched in this pass
        var certBySubject = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first certificate for each normalized subject, so when subjects repeat,
        // the earlier entry in allHealth is the one used as issuer.
        foreach (var h in allHealth)
        {
            if (h.CACertRaw != null && !string.IsNullOrEmpty(h.CACertSubject))
                certBySubject.TryAdd(NormalizeSubject(h.CACertSubject), h.CACertRaw);
        }

        // Roots are skipped because their own CDP URLs were already checked against themselves
        // during collection.
        foreach (var h in allHealth.Where(x => !x.IsRootCA))
        {
            if (!string.IsNullOrEmpty(h.CACertIssuer) &&
                certBySubject.TryGetValue(NormalizeSubject(h.CACertIssuer), out var issuerBytes))
            {
                // Issuers are only found among certificates collected in this pass. A CA whose
                // issuer is absent gets no second check.
                using var parentCert = new X509Certificate2(issuerBytes);

                foreach (var cdp in h.CDPUrls)
                {
                    var b = cdp.RawBytes;
                    // Only CDP results that actually received a body are checked. Results with
                    // unreachable URLs have no bytes.
                    if (b != null && b.Length > 0) VerifyCrlSignatureOnly(cdp, parentCert);
                }

                foreach (var aia in h.AIAUrls)
                {
                    var b2 = aia.RawBytes;
                    // The published AIA certificate of a child should be its issuer, so it is
                    // compared with the parent certificate rather than with the child's own.
                    if (b2 != null && b2.Length > 0 && IsCertUrl(aia.Url))
                        VerifyAiaCert(aia.RawBytes!, aia, parentCert);
                }
            }
        }
    }

    // Signature-only CRL verification (no chain build) against an already-fetched issuer cert.
    private static void VerifyCrlSignatureOnly(UrlTestResult result, X509Certificate2 issuerCert)
    {
        // Both files get GUID names and are deleted in the finally block, even after an early
        // return.
        var tempCrl = Path.Combine(Path.GetTempPath(), $"pkimgr_crl_{Guid.NewGuid():N}.crl");
        var tempIssuer = Path.Combine(Path.GetTempPath(), $"pkimgr_issuer_{Guid.NewGuid():N}.cer");
        try
        {
            File.WriteAllBytes(tempCrl, result.RawBytes!);
            File.WriteAllBytes(tempIssuer, issuerCert.RawData);
            // A non-zero exit marks the CRL invalid and appends the first meaningful output line
            // to Error.
            var (exit, lines) = Helpers.ProcessHelper.RunCertutil("-verify", tempCrl, tempIssuer);
            if (exit != 0)
            {
                result.CRLValid = false;
                var detail = lines.FirstOrDefault(l =>
                    !string.IsNullOrWhiteSpace(l) && !l.StartsWith("CertUtil", StringComparison.OrdinalIgnoreCase));
                var msg = "CRL signature verification failed against expected issuer" + (detail != null ? ": " + detail.Trim() : ".");
                result.Error = string.IsNullOrEmpty(result.Error) ? msg : result.Error + "  " + msg;
                return;
            }

            // A false left by an earlier expiry check is kept. Otherwise a passing signature check
            // sets CRLValid to true.
            if (result.CRLValid != false)
                result.CRLValid = true;
        }
        finally
        {
            if (File.Exists(tempCrl)) File.Delete(tempCrl);
            if (File.Exists(tempIssuer)) File.Delete(tempIssuer);
        }
    }
}
