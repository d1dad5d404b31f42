using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>
    /// Exports the Assessment Overview findings to an Excel workbook — either every
    /// finding or only the rows matching the current filters.
    /// </summary>
    private void ExportOverviewToExcel()
    {
        // Export is refused before any dialog opens when no assessment or import has produced
        // findings.
        if (_overviewFindings.Count == 0)
        {
            MessageBox.Show("Run the assessment first before exporting.", "No Data",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A missing checkbox counts as "export all".
        bool exportAll = _chkOvExportAll?.Checked ?? true;
        // The filtered view is materialised once so that Count() and the write loop below see the
        // same rows.
        IEnumerable<PkiRiskFinding> rows = exportAll
            ? _overviewFindings
            : EnumerateFilteredOverviewFindings().ToList();
        int rowCount = rows.Count();
        // Filters can exclude every finding even when findings exist, so this check is separate
        // from the one above.
        if (rowCount == 0)
        {
            MessageBox.Show(
                "No rows match the current filters. Either adjust the filters or check 'Export All' to export every finding.",
                "Nothing to Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The file name shows whether the export was filtered and has a minute-level timestamp,
        // e.g. PKI_Assessment_filtered_20240301_0915.xlsx.
        using var sfd = new SaveFileDialog
        {
            Title      = "Export Assessment Overview — Excel",
            Filter     = "Excel files (*.xlsx)|*.xlsx",
            FileName   = $"PKI_Assessment_{(exportAll ? "" : "filtered_")}{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            DefaultExt = "xlsx",
        };
        if (sfd.ShowDialog() != DialogResult.OK)
            return;

        try
        {
            using var wb = new XLWorkbook();
            // Filtered and full exports get different sheet names so the workbook itself shows
            // which one it is.
            var ws = wb.Worksheets.Add(exportAll ? "Assessment" : "Assessment (Filtered)");

            string[] headers =
            {
                "Severity", "Category", "Server", "Role", "Section", "Check", "Control ID",
                "Source", "Finding", "Recommendation", "Executive Statement"
            };
            // ClosedXML cells are 1-based, so header index 0 goes to column 1.
            for (int col = 0; col < headers.Length; col++)
            {
                var cell = ws.Cell(1, col + 1);
                cell.Value = headers[col];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(44, 100, 170);
                cell.Style.Font.FontColor = XLColor.White;
            }

            AppLogger.Verbose($"ExportOverviewToExcel: exportAll={exportAll} rowCount={rowCount} target={sfd.FileName}");

            // Data starts at row 2 because row 1 holds the headers and is frozen below.
            int row = 2;
            foreach (var f in rows)
            {
                // "Good" and "NA" both take the positive wording of the executive statement; every
                // other severity takes the risk wording.
                bool isGood = f.Severity is "Good" or "NA";
                // Findings without a control ID get an empty executive statement instead of a
                // lookup.
                string execStatement = !string.IsNullOrEmpty(f.ControlId)
                    ? ControlTextService.GetText(f.ControlId, isGood, _ctrlTextVarMap)
                    : "";

                ws.Cell(row, 1).Value  = f.SeverityLabel;
                ws.Cell(row, 2).Value  = f.Category;
                ws.Cell(row, 3).Value  = f.Server;
                ws.Cell(row, 4).Value  = f.Role;
                ws.Cell(row, 5).Value  = f.Section;
                ws.Cell(row, 6).Value  = f.CheckName;
                ws.Cell(row, 7).Value  = f.ControlId;
                ws.Cell(row, 8).Value  = f.Source;
                // Finding and recommendation text are templates filled from their argument lists,
                // so the raw template never reaches the sheet.
                ws.Cell(row, 9).Value  = ResolveFindingText(f.Finding, f.FindingArgs);
                ws.Cell(row, 10).Value = ResolveFindingText(f.Recommendation, f.RecommendationArgs);
                ws.Cell(row, 11).Value = execStatement;

                if (!string.IsNullOrEmpty(f.ControlId))
                {
                    var idCell = ws.Cell(row, 7);
                    idCell.Style.Font.FontName = "Courier New";
                    idCell.Style.Font.Bold = true;
                    idCell.Style.Font.FontColor = XLColor.FromArgb(50, 80, 140);
                    idCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }

                // Row tint by severity.
                string label = f.SeverityLabel;
                // The tint matches on substrings of the display label, not on Severity, so a label
                // such as "Critical (x)" still gets tinted; any other label stays uncoloured.
                ws.Row(row).Style.Fill.BackgroundColor =
                    label.Contains("Critical") ? XLColor.FromArgb(255, 218, 218) :
                    label.Contains("High")     ? XLColor.FromArgb(255, 236, 208) :
                    label.Contains("Moderate") ? XLColor.FromArgb(255, 252, 208) :
                    label.Contains("Good")     ? XLColor.FromArgb(218, 245, 218) :
                                                 XLColor.NoColor;
                row++;
            }

            // Auto-fit is capped at width 80; the three long text columns are then set to fixed
            // widths, which override the auto-fit.
            ws.Columns().AdjustToContents(1, 80);
            ws.Column(9).Width  = 60;
            ws.Column(10).Width = 60;
            ws.Column(11).Width = 80;
            ws.SheetView.FreezeRows(1);
            // The save happens inside the try, so a locked or read-only target file shows the
            // error box instead of escaping.
            wb.SaveAs(sfd.FileName);

            MessageBox.Show(Lang.T("Saved to:\n{0}", new object[] { sfd.FileName }), Lang.T("Export Complete"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed:\n" + ex.Message, "Export Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Deletes an empty leftover application directory, then keeps deleting empty parent
    /// directories (at most five levels) while the parent is one of the application's own folders.
    /// </summary>
    private static void CleanOldAppDir(string dir)
    {
        try
        {
            // A directory that does not exist is a no-op.
            if (!Directory.Exists(dir))
                return;

            string current = dir;
            // At most five levels are removed, which bounds the walk even when every parent has an
            // accepted name.
            for (int depth = 0; depth < 5; depth++)
            {
                // Only completely empty directories are deleted; the first non-empty level stops
                // the walk and keeps everything above it.
                if (!Directory.Exists(current)
                    || Directory.GetFiles(current).Length != 0
                    || Directory.GetDirectories(current).Length != 0)
                    break;

                Directory.Delete(current);

                string? parent = Path.GetDirectoryName(current);
                if (parent == null)
                    break;

                string parentName = new DirectoryInfo(parent).Name;
                // The walk only climbs into a parent whose folder name is on this list, so
                // unrelated empty folders such as a user profile root are never touched.
                if (!parentName.Equals("BrivaRia", StringComparison.OrdinalIgnoreCase)
                    && !parentName.Equals("Lordalin", StringComparison.OrdinalIgnoreCase)
                    && !parentName.Equals("Logs", StringComparison.OrdinalIgnoreCase)
                    && !parentName.Equals("database", StringComparison.OrdinalIgnoreCase)
                    && !parentName.Equals("UpdateCache", StringComparison.OrdinalIgnoreCase))
                    break;

                current = parent;
            }
        }
        catch { }
    }

    private async Task ImportServerCollectionAsync()
    {
        AppLogger.Verbose("ImportServerCollectionAsync: started");

        string? zipPath;
        using (var ofd = new OpenFileDialog
        {
            Title           = "Select PKI Collection ZIP File",
            Filter          = "PKI Collection ZIP|*.zip|All Files|*.*",
            RestoreDirectory = true,
        })
        {
            if (ofd.ShowDialog(this) != DialogResult.OK)
            {
                AppLogger.Verbose("ImportServerCollectionAsync: cancelled at file picker");
                return;
            }
            zipPath = ofd.FileName;
            AppLogger.Verbose($"ImportServerCollectionAsync: selected {zipPath}");
        }

        // Read collection.json from within the ZIP.
        ServerCollectionData? data = null;
        try
        {
            // The entry is matched by file name only, so the first collection.json found at any
            // depth is used.
            using var zip   = System.IO.Compression.ZipFile.OpenRead(zipPath);
            // collection.json may sit at the root or inside a subdirectory; match on the entry name.
            var entry = zip.Entries.FirstOrDefault(
                            e => e.Name.Equals("collection.json", StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                MessageBox.Show(this,
                    "The selected ZIP does not contain a 'collection.json' file.\n\n"
                    + "Please select a ZIP produced by LordalinCollection.exe.",
                    "Invalid Collection File",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using var stream = entry.Open();
            // Case-insensitive binding accepts JSON property names in any casing.
            data = await System.Text.Json.JsonSerializer.DeserializeAsync<ServerCollectionData>(
                stream,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to read collection file:\n{ex.Message}", "Import Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // A hostname is required because it is the key used for the server list, the
        // imported-collection map and replacing findings.
        if (data == null || string.IsNullOrEmpty(data.Hostname))
        {
            MessageBox.Show(this, "The collection.json could not be parsed or contains no hostname.",
                "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string collectedAt = data.CollectedAt;

        // Confirm with the user.
        string collectorVer = string.IsNullOrEmpty(data.CollectorVersion) ? "unknown" : data.CollectorVersion;
        var confirm = MessageBox.Show(
            this,
            $"Import collection data for:\n\n" +
            $"  Hostname : {data.Hostname}\n" +
            $"  Role     : {(string.IsNullOrEmpty(data.Role) ? "(not specified)" : data.Role)}\n" +
            $"  Collected: {collectedAt}\n" +
            $"  Collector: v{collectorVer}\n\n" +
            "Assessment controls will be run against this data and findings merged into the overview.\n" +
            "The server will be added to the PKI Servers list if not already present.\n\n" +
            "Continue?",
            "Import Server Collection",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (confirm != DialogResult.Yes)
            return;

        // Register the server in the Assessment server list so it appears in the overview.
        string server = data.Hostname;
        // A collection with no role is assessed as an Issuing CA.
        string role   = string.IsNullOrEmpty(data.Role) ? "Issuing CA" : data.Role;
        // Servers already in the list keep their saved role; only new hostnames are added.
        if (!AppSettings.LoadPkiServers().ContainsKey(server))
        {
            AppSettings.SavePkiServer(server, role);
            RefreshPkiServersList();
        }

        // Run all assessment controls against the imported data.
        _statusLabel.Text = $"Running assessment against collection data for {server}…";
        List<PkiRiskFinding> imported;
        try
        {
            var markedGroups = AppSettings.LoadMarkedPkiGroups();
            // The checks run off the UI thread; the three null arguments are inputs this import
            // path does not provide.
            imported = await Task.Run(() =>
                GatherServerRiskFindings(server, role, markedGroups, data, null, null, null, _healthData));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Assessment failed:\n{ex.Message}", "Import Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Keep the imported data so it can be reused without re-scanning.
        _importedCollections[server] = data;

        // Persist a scan batch for this imported server, stamped with the import time.
        {
            // The timestamp is UTC in the form 2024-03-01T09:15:00Z.
            string importScanTime  = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss") + "Z";
            // The stored role is the collection's own role when present, otherwise the default
            // chosen above.
            var    importRole      = data.Role.Length > 0 ? data.Role : role;
            var    importServerEntry = (server, importRole, data);
            // The batch save is fire-and-forget; its result and any exception are not observed
            // here.
            _ = Task.Run(() =>
                AuditService.SaveServerScanBatch(importScanTime,
                    new[] { importServerEntry }));
        }

        // Merge into _overviewFindings — replace any previous import for this server.
        _overviewFindings = _overviewFindings
                        .Where(f => !f.Server.Equals(server, StringComparison.OrdinalIgnoreCase))
                        .Concat(imported)
                        .OrderBy(f => f.SeverityOrder)
                        .ThenBy(f => f.Category)
                        .ThenBy(f => f.Server)
                        .ToList();

        // Save audit snapshot (same as Run Assessment).
        var dbSnapshot = _overviewFindings
            .Select(f => new AssessmentFindingRecord(
                f.Severity,
                f.Category,
                f.Server,
                f.Role,
                f.CheckName,
                ResolveTemplateForPersist(f.Finding, f.FindingArgs),
                ResolveTemplateForPersist(f.Recommendation, f.RecommendationArgs),
                f.Source,
                "",
                ""))
            .ToList();
        // The snapshot covers the whole merged overview, not just this server, and is saved
        // without waiting.
        _ = Task.Run(() => AuditService.SaveAssessmentRun(dbSnapshot, null));

        AuditService.Log("ImportCollection", $"Server={server}",
            $"Role={role}, Findings={imported.Count}, Collector=v{collectorVer}",
            success: true);

        // The control-text map is rebuilt after the merge because executive statements depend on
        // the current findings.
        _ctrlTextVarMap = BuildControlTextVarMap();
        // The server filter is reset to "All" so the newly imported server is visible.
        _overviewFilterServer = "All";
        ApplyOverviewFilter();
        _dgvOverviewFindings.Invalidate();
        UpdateOverviewSummary(_overviewFindings);
        _txtOverviewSearch.Enabled     = _overviewFindings.Count > 0;
        _btnOvSearch.Enabled           = _overviewFindings.Count > 0;
        _statusLabel.Text              = $"Imported {imported.Count} finding(s) from collection data for {server}.";

        // "Good" and "NA" findings are not risks; NA is counted in neither number, so bad plus
        // good can be less than the total.
        int bad  = imported.Count(f => f.Severity is "Critical" or "High" or "Moderate" or "Low");
        int good = imported.Count(f => f.Severity == "Good");
        MessageBox.Show(this,
            $"Collection data for '{server}' imported successfully.\n\n" +
            $"  {imported.Count} findings  ({bad} risk / {good} good)\n\n" +
            "The Assessment tab has been updated. Switch to Assessment → Overview to review.",
            "Import Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Finds CA hosts referenced by CEWS / CEPS / NDES servers in the collected data
    /// that are not yet in the monitored server list.
    /// </summary>
    private static List<(string Server, string Role, string Source)> FindUnmonitoredCaServers(
        Dictionary<string, string> monitoredServers,
        ConcurrentDictionary<string, ServerCollectionData> collectionData)
    {
        var unmonitored = new List<(string Server, string Role, string Source)>();
        // Deduplication is case-insensitive on the CA host as written, so the same CA named by
        // several enrollment servers is reported once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (server, cd) in collectionData)
        {
            string sectRole = cd.Role;

            // Enrollment-role servers point at a CA; resolve that CA's host name.
            if (AppSettings.HasAnyRole(sectRole, "CEWS", "CEPS", "NDES"))
            {
                string? rawCa = null;

                // NDES: read the CAConfig registry value.
                if (AppSettings.HasRole(sectRole, "NDES"))
                {
                    // For NDES the registry value is used first; web.config is scanned only when
                    // the value is absent.
                    rawCa = cd.RegStr(
                        @"SOFTWARE\Microsoft\Cryptography\MSCEP", "CAConfig");
                }

                // Fallback: scan <CAConfig> / <add key="CA"> / <add key="CAConfig"> in collected
                // web.config files.
                if (rawCa == null)
                {
                    // The first web.config that yields a match wins; the three patterns are tried
                    // in order within each file.
                    foreach (var wcContent in cd.WebConfigFiles.Values)
                    {
                        // <CAConfig>host</CAConfig>
                        var m = Regex.Match(wcContent,
                            "<CAConfig[^>]*>\\s*([^<]+)\\s*</CAConfig>",
                            RegexOptions.IgnoreCase);
                        if (m.Success) { rawCa = m.Groups[1].Value.Trim(); break; }

                        // <add key="CA" value="host"/> or <add key="CAConfig" value="host"/>
                        m = Regex.Match(wcContent,
                            "<add\\s[^>]*key=\"CA(?:Config)?\"[^>]*value=\"([^\"]+)\"",
                            RegexOptions.IgnoreCase);
                        if (m.Success) { rawCa = m.Groups[1].Value.Trim(); break; }

                        // Also catch attribute order reversed: value before key
                        m = Regex.Match(wcContent,
                            "<add\\s[^>]*value=\"([^\"]+)\"[^>]*key=\"CA(?:Config)?\"",
                            RegexOptions.IgnoreCase);
                        if (m.Success) { rawCa = m.Groups[1].Value.Trim(); break; }
                    }
                }

                // An empty value is treated the same as no value.
                if (!string.IsNullOrEmpty(rawCa))
                {
                    // Strip logical CA name: "HOST\CA-NAME" → "HOST"
                    string caHost = rawCa.Contains('\\')
                                         ? rawCa.Split('\\')[0].Trim()
                                         : rawCa.Trim();
                    if (!string.IsNullOrEmpty(caHost))
                    {
                        // Use short name for dedup — CA may be FQDN, target may be short
                        string caShort = caHost.Split('.')[0];
                        bool mCA = monitoredServers.Keys.Any(s =>
                            string.Equals(s.Split('.')[0], caShort, StringComparison.OrdinalIgnoreCase));
                        if (!mCA && seen.Add(caHost))
                            unmonitored.Add((caHost, "CA", $"{sectRole} on {server}"));
                    }
                }
            }
        }

        return unmonitored;
    }

    /// <summary>
    /// Queries the most recently installed hotfix on the server via WMI's
    /// Win32_QuickFixEngineering class. Returns null on any error or if none is found.
    /// </summary>
    private static DateTime? QueryLatestHotfixViaWmi(string srv)
    {
        try
        {
            // An empty server name queries the local machine.
            string target = string.IsNullOrEmpty(srv) ? "." : srv;
            var connectionOptions = new ConnectionOptions
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            var scope = new ManagementScope(@"\\" + target + @"\root\cimv2", connectionOptions);
            // The connection is made before querying so an unreachable host fails within the
            // 15-second timeout and returns null.
            scope.Connect();

            string queryStr = "SELECT InstalledOn FROM Win32_QuickFixEngineering";
            using var searcher = new ManagementObjectSearcher(scope, new SelectQuery(queryStr));
            DateTime? latest = null;

            foreach (ManagementBaseObject mbo in searcher.Get())
            {
                string ioStr = mbo["InstalledOn"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(ioStr)) continue;

                // InstalledOn is tried as a date in the invariant culture first, then the current
                // culture.
                if (DateTime.TryParse(ioStr, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out DateTime dt) ||
                    DateTime.TryParse(ioStr, CultureInfo.CurrentCulture,
                        DateTimeStyles.AssumeLocal, out dt))
                {
                    if (!latest.HasValue || dt > latest.Value)
                        latest = dt;
                }
                else if (long.TryParse(ioStr, NumberStyles.HexNumber,
                             CultureInfo.InvariantCulture, out long ft) && ft > 0)
                {
                    try
                    {
                        // Out-of-range FILETIME values throw here and are skipped instead of
                        // ending the scan.
                        DateTime dt2 = DateTime.FromFileTimeUtc(ft);
                        if (!latest.HasValue || dt2 > latest.Value)
                            latest = dt2;
                    }
                    catch { }
                }
            }
            // Null when no entry carries a usable install date.
            return latest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> with Windows impersonation set to the credentials
    /// registered for <paramref name="forestRootDns"/> in AppSettings.
    ///
    /// If no forest is given, no credentials are registered for it, <c>LogonUser</c> fails
    /// (or is not there: off Windows), or the impersonated call throws, <paramref name="action"/>
    /// is run under the current identity instead.
    /// </summary>
    private static T RunUnderForeignForestCredentials<T>(string forestRootDns, Func<T> action)
    {
        // No forest means the action runs as the current identity.
        if (string.IsNullOrWhiteSpace(forestRootDns))
            return action();

        var creds = AppSettings.LoadForeignForests()
            .FirstOrDefault(f => string.Equals(f.ForestRootDns, forestRootDns, StringComparison.OrdinalIgnoreCase));
        // A forest entry without both username and password is treated as unregistered.
        if (creds == null || string.IsNullOrEmpty(creds.Username) || string.IsNullOrEmpty(creds.Password))
            return action();

        // Split a DOMAIN\ prefix off the username so LogonUser gets the domain as a
        // separate parameter.
        string userPart = creds.Username;
        string? domainPart = null;
        int bsPos = userPart.IndexOf('\\');
        // A position greater than 0 means a leading backslash does not produce an empty domain;
        // "CORP\svc" splits into domain "CORP" and user "svc".
        if (bsPos > 0)
        {
            domainPart = userPart[..bsPos];
            userPart   = userPart[(bsPos + 1)..];
        }

        // Logon type 9 keeps the local identity and uses the supplied credentials only for
        // outbound network access; provider 3 is the one required for that logon type.
        // advapi32 is Windows only.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return action();
        if (!LogonUserW(userPart, domainPart, creds.Password,
                /* NEW_CREDENTIALS */ 9, /* WINNT50 */ 3, out nint rawToken))
        {
            int le = Marshal.GetLastWin32Error();
            AppLogger.Verbose($"LogonUser(NEW_CREDENTIALS) failed for forest {forestRootDns}: Win32 error {le}");
            return action();
        }

        // The token handle is closed on every exit path, including the fallback.
        using var token = new SafeAccessTokenHandle(rawToken);
        try
        {
            return WindowsIdentity.RunImpersonated(token, action);
        }
        catch (Exception ex)
        {
            AppLogger.Verbose($"RunImpersonated for forest {forestRootDns} threw {ex.GetType().Name}: {ex.Message}");
            return action();
        }
    }

    /// <summary>
    /// Probes whether the Remote Registry on <paramref name="server"/> can be read
    /// using the current ambient identity.
    ///
    /// Returns (true, "") on success, or (false, &lt;reason&gt;) on any error.
    /// </summary>
    private static (bool Ok, string Reason) ProbeRemoteRegistryUnderCurrentCredentials(string server)
    {
        try
        {
            // Opening the remote base key alone does not prove read access, so a real subkey is
            // opened and a value read.
            using var bk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
            using var sk = bk.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
            if (sk == null) return (false, "could not open SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            // The value itself is discarded; only whether the read succeeds matters.
            _ = sk.GetValue("ProductName");
            return (true, "");
        }
        catch (UnauthorizedAccessException uaex) { return (false, "access denied — " + uaex.Message); }
        catch (IOException ioex)                  { return (false, "I/O — " + ioex.Message); }
        catch (System.Security.SecurityException sex) { return (false, "security — " + sex.Message); }
        catch (Exception ex)                      { return (false, ex.GetType().Name + " — " + ex.Message); }
    }
}
