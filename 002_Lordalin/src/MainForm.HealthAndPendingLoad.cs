using System.Collections;
using System.DirectoryServices;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    private async Task LoadDiskDataAsync()
    {
        // With no CAs this returns at once, and the disk, IIS, event and size fields keep their
        // previous values.
        if (_caList.Count == 0)
        {
            return;
        }

        _statusLabel.Text = Lang.T("Checking disk space and IIS health…");

        // External-DB info is resolved BEFORE the role-map build so the
        // connect-string host can be added to the role map; otherwise a DB on
        // a host that is neither a CA nor a PKI server would be missing from
        // the disk space table. It is read on a background thread because it
        // may open database connections.
        try
        {
            // The external DB lookup must finish before the role map is built, because its host is
            // added to that map below.
            _externalDbInfo = await Task.Run(AuditService.GetExternalDbInfo);
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("LoadDiskDataAsync GetExternalDbInfo failed: " + ex.GetType().Name + ": " + ex.Message);
            // A failed lookup leaves the info null, and the role map is then built without a DB
            // host.
            _externalDbInfo = null;
        }

        // Build role map from known CAs + Settings PKI server list, plus the
        // database connect-string host (added BEFORE the disk / IIS queries).
        Dictionary<string, string> serverRoles;
        try
        {
            serverRoles = BuildServerRoleMap();

            // Register the database connect-string host as a "DB" role so the
            // disk grid includes it even when it is neither a CA nor a PKI
            // server. Match by exact name OR by leading-hostname prefix to
            // catch FQDN vs short-name variants of the same machine.
            var machineName = _externalDbInfo?.MachineName;
            if (!string.IsNullOrWhiteSpace(machineName))
            {
                var alreadyCovered = serverRoles.ContainsKey(machineName);
                if (!alreadyCovered)
                {
                    // Compares only the leading host label, upper-cased, so "db01.corp.local" and
                    // "DB01" count as the same machine. With this test, any two hosts that share a
                    // first label are treated as one, even in different domains.
                    var dbPrefix = machineName.Contains('.')
                        ? machineName[..machineName.IndexOf('.')].ToUpperInvariant()
                        : machineName.ToUpperInvariant();
                    alreadyCovered = serverRoles.Keys.Any(k =>
                        (k.Contains('.') ? k[..k.IndexOf('.')].ToUpperInvariant() : k.ToUpperInvariant()) == dbPrefix);
                }

                // The DB host is added only when no CA or PKI-server entry already covers it, so
                // an existing role is never replaced by "DB".
                if (!alreadyCovered)
                {
                    serverRoles[machineName] = "DB";
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("LoadDiskDataAsync BuildServerRoleMap failed: " + ex.GetType().Name + ": " + ex.Message);
            serverRoles = new(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            _diskData = await Task.Run(() => HealthService.GetDiskSpace(serverRoles));
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("LoadDiskDataAsync GetDiskSpace failed: " + ex.GetType().Name + ": " + ex.Message);
            _diskData = new();
        }

        try
        {
            PopulateDiskGrid();
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("PopulateDiskGrid failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        List<IisServerHealth> iisData;
        try
        {
            iisData = await Task.Run(() => HealthService.GetIisHealth(serverRoles));
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("LoadDiskDataAsync GetIisHealth failed: " + ex.GetType().Name + ": " + ex.Message);
            iisData = new();
        }
        _iisData = iisData;

        // CA audit log file count and log drive per server
        try
        {
            var countsDrives = await Task.Run(() => HealthService.GetCaLogFileCounts(_caList));
            _caLogCounts = countsDrives.ToDictionary(kv => kv.Key, kv => kv.Value.Item1, StringComparer.OrdinalIgnoreCase);
            // Keeps only a leading drive letter and colon, upper-cased, so "d:\CertLog" becomes
            // "D:". Paths without one, such as UNC paths, give "".
            _caLogDrives = countsDrives.ToDictionary(kv => kv.Key, kv =>
                kv.Value.Item2.Length >= 2 && kv.Value.Item2[1] == ':'
                    ? kv.Value.Item2[..2].ToUpperInvariant()
                    : "", StringComparer.OrdinalIgnoreCase);
            // The disk grid is redrawn after each extra data set arrives, so the columns fill in
            // step by step. A failed redraw is logged and does not discard the data just loaded.
            try { PopulateDiskGrid(); }
            catch (Exception ex) { AppLogger.Verbose("PopulateDiskGrid (post-logCounts) failed: " + ex.GetType().Name + ": " + ex.Message); }
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("LoadDiskDataAsync GetCaLogFileCounts failed: " + ex.GetType().Name + ": " + ex.Message);
            _caLogCounts = new(StringComparer.OrdinalIgnoreCase);
            _caLogDrives = new(StringComparer.OrdinalIgnoreCase);
        }

        // Recent CA events (last N days) for the events grid.
        // Kept off the main thread because it queries every CA.
        try
        {
            _caRecentEvents = await Task.Run(() => HealthService.GetCaRecentEvents(_caList, HealthEventsDays));
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("LoadDiskDataAsync GetCaRecentEvents failed: " + ex.GetType().Name + ": " + ex.Message);
            _caRecentEvents = new();
        }

        // Cache Lordalin's own audit log UTC timestamps once per LoadDiskDataAsync
        // run, so the events grid does not read the audit log for every row.
        try
        {
            _lordalinAuditUtc = await Task.Run(() =>
            {
                try
                {
                    // Only the most recent 10000 audit entries are read. Entries with an empty or
                    // unparseable timestamp are skipped.
                    var entries = Lordalin.Services.AuditService.LoadRecent(10000);
                    var list = new List<DateTime>(entries.Count);
                    foreach (var e in entries)
                    {
                        var ts = e.Timestamp;
                        if (string.IsNullOrEmpty(ts))
                        {
                            continue;
                        }

                        // The optional " UTC" suffix is removed before the exact parse. The
                        // remaining text is taken as UTC and kept as UTC.
                        if (ts.EndsWith(" UTC", StringComparison.Ordinal))
                        {
                            ts = ts[..^4];
                        }

                        if (DateTime.TryParseExact(ts.Trim(), "yyyy-MM-dd HH:mm:ss",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                            out var dt))
                        {
                            list.Add(dt);
                        }
                    }
                    // The timestamps are sorted ascending so the events grid can search the cached
                    // array instead of reading the log for every row.
                    list.Sort();
                    return list.ToArray();
                }
                catch
                {
                    // Any failure inside the task returns an empty array, so the outer catch only
                    // sees exceptions thrown by Task.Run itself.
                    return Array.Empty<DateTime>();
                }
            });
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("LoadDiskDataAsync audit-timestamps cache failed: " + ex.GetType().Name + ": " + ex.Message);
            _lordalinAuditUtc = Array.Empty<DateTime>();
        }

        // Repopulate the events grid now that the event and audit-log data are loaded.
        try
        {
            PopulateCaEventsGrid();
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("PopulateCaEventsGrid failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        try
        {
            var sizes = await Task.Run(() => HealthService.GetCaDbSizes(_caList));
            _caDbSizes = sizes.ToDictionary(kv => kv.Key,
                kv =>
                {
                    // Sizes of 1 GiB or more show one decimal; smaller sizes show whole MB or KB.
                    // For example, 2147483648 bytes gives "2.0 GB", 5242880 gives "5 MB", and 0 or
                    // negative gives "".
                    var gb = kv.Value.Bytes > 0
                        ? kv.Value.Bytes >= (long)1073741824
                            ? $"{kv.Value.Bytes / 1073741824.0:F1} GB"
                            : kv.Value.Bytes >= (long)1048576
                                ? $"{kv.Value.Bytes / 1048576.0:F0} MB"
                                : $"{kv.Value.Bytes / 1024.0:F0} KB"
                        : "";
                    // Uses the same drive-letter rule as the log drives, applied to the database
                    // path.
                    var drive = kv.Value.Dir.Length >= 2 && kv.Value.Dir[1] == ':'
                        ? kv.Value.Dir[..2].ToUpperInvariant() : "";
                    return (gb, drive);
                }, StringComparer.OrdinalIgnoreCase);
            try { PopulateDiskGrid(); }
            catch (Exception ex) { AppLogger.Verbose("PopulateDiskGrid (post-dbSizes) failed: " + ex.GetType().Name + ": " + ex.Message); }
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("LoadDiskDataAsync GetCaDbSizes failed: " + ex.GetType().Name + ": " + ex.Message);
            _caDbSizes = new(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            PopulateGrid2();
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("PopulateGrid2 failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        // The final status depends only on whether disk data came back, not on the other queries.
        _statusLabel.Text = _diskData.Count > 0
            ? Lang.T("Disk space loaded.")
            : Lang.T("Disk space: no data returned — check PowerShell remoting on CA servers.");
    }

    private async Task LoadHealthAsync()
    {
        _statusLabel.Text = "Loading PKI health data...";
        _healthSpinShow?.Invoke();
        try
        {
        List<CaHealthData> data;
        try
        {
            // Health data is gathered on a background thread because it
            // contacts every CA and builds certificate chains.
            data = await Task.Run(() => HealthService.GetCAHealthData(_caList));

            // Discover chain CAs via AIA walking — may find hops not in CAList
            _statusLabel.Text = "Discovering chain CAs via AIA...";
            var discovered = await Task.Run(() => HealthService.DiscoverChainCAs(data));

            // Row order is fixed: chain-walk discoveries first, then root CAs, then all non-root
            // CAs.
            _healthData = discovered
                .Concat(data.Where(h => h.IsRootCA))
                .Concat(data.Where(h => !h.IsRootCA))
                .ToList();

            // A root CA with no CRL expiry of its own takes the expiry and days-left from the
            // first CDP entry, with an expiry, on a subordinate it issued. The break stops after
            // the first subordinate that supplies one.
            foreach (var root in _healthData.Where(h => h.IsRootCA
                && !h.CRLExpiry.HasValue && !string.IsNullOrEmpty(h.CACertSubject)))
            {
                foreach (var sub in _healthData.Where(h => !h.IsRootCA
                    && NormalizeDN(h.CACertIssuer) == NormalizeDN(root.CACertSubject)))
                {
                    var crlUrl = sub.CDPUrls.FirstOrDefault(u => u.CRLExpiry != null);
                    if (crlUrl != null)
                    {
                        root.CRLExpiry = crlUrl.CRLExpiry;
                        root.CRLDaysLeft = crlUrl.CRLDaysLeft;
                        break;
                    }
                }
            }

            PopulateGrid2();
            UpdateHealthWarning();

            // Disk, IIS, log-count, event and DB-size data are loaded only after the health grid
            // is filled and the health warning updated, so health results appear without waiting
            // for these slower queries.
            await LoadDiskDataAsync();

            _statusLabel.Text = discovered.Count > 0
                ? $"PKI health loaded — {discovered.Count} additional CA(s) discovered via chain walk."
                : "PKI health loaded.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "PKI health load failed: " + ex.Message;
        }
        }
        finally
        {
            // The spinner is hidden in finally, so it is cleared even when loading fails.
            _healthSpinHide?.Invoke();
        }
    }
    private Dictionary<string, string> BuildServerRoleMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Two-source merge:
        //   1. CA servers from the CA list
        //   2. PkiServer list from Settings (manual)

        // 1. CA servers from the CA list
        foreach (var ca in _caList.Where(c => !string.IsNullOrEmpty(c.ServerName)))
        {
            // TryAdd keeps the first entry for each host, so a CA role is never overwritten by a
            // Settings entry. Hosts are compared case-insensitively.
            map.TryAdd(ca.ServerName, "CA");
        }

        // 2. Manual PkiServers list from Settings — TryAdd won't override CA entry
        foreach (var (name, info) in AppSettings.LoadPkiServers())
        {
            var host = name;
            var role = info;
            if (!string.IsNullOrEmpty(host))
            {
                map.TryAdd(host, role);
            }
        }

        return map;
    }

    private static string NormalizeDN(string dn) =>
        dn.Trim().Replace(" ", "").ToUpperInvariant();

    private static void HighlightCell(DataGridViewCell cell, Color back, Color fore)
    {
        cell.Style.BackColor = back;
        cell.Style.ForeColor = fore;
        // The selection colours are set to the same values, so the highlight stays visible when
        // the cell is selected.
        cell.Style.SelectionBackColor = back;
        cell.Style.SelectionForeColor = fore;
    }

    private static bool IsAuthorizedDomain(string entry, string host)
    {
        // Any entry containing '*' goes through WildcardMatch, where '?' also acts as a wildcard.
        // An entry with only '?' is compared literally.
        if (entry.Contains('*'))
        {
            return WildcardMatch(entry, host);
        }

        // A plain entry matches the host itself or any subdomain of it. The leading dot means
        // "example.com" matches "a.example.com" but not "badexample.com".
        return string.Equals(host, entry, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + entry, StringComparison.OrdinalIgnoreCase);
    }

    private bool CanLoadPending()
    {
        // Pending requests cannot load until at least one authorized domain is configured.
        return _userSettings.AuthorizedDomains.Count > 0;
    }

    private void ShowPendingSettingsRequired()
    {
        _statusLabel.Text = "Pending: open the Settings tab and add at least one Authorized Domain.";
    }

    private static bool WildcardMatch(string pattern, string input)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return false;
        }

        // Regex.Escape turns '*' and '?' into "\*" and "\?", which are then mapped to ".*" and
        // ".". The pattern is anchored at both ends, so "*.corp" matches "a.b.corp" (".*" also
        // spans dots) but not "corp".
        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(input, regex, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Parses DN strings like "CN=Issuing CA 01, OU=PKI, O=Example Org, C=US".
    /// Splits on commas and extracts every value for the requested tag
    /// (CN, OU, O, L, ST, C, Email, DC, ...).
    /// </summary>
    private static IEnumerable<string> ExtractDnField(string? dn, string tag)
    {
        if (string.IsNullOrEmpty(dn))
        {
            yield break;
        }

        // The tag must begin the string or follow a comma, so "OU" does not match inside "ROU=".
        // Each value runs up to the next comma, and empty values are dropped.
        var regex = new System.Text.RegularExpressions.Regex(
            @"(?:^|,)\s*" + System.Text.RegularExpressions.Regex.Escape(tag) + @"\s*=\s*([^,]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in regex.Matches(dn))
        {
            var v = m.Groups[1].Value.Trim();
            if (v.Length > 0)
            {
                yield return v;
            }
        }
    }

    /// <summary>
    /// Splits a DN string into ordered (Tag, Value) pairs using the same comma-split
    /// logic as ExtractDnField. Preserves the order and the original case of the tag.
    /// </summary>
    private static IEnumerable<(string Tag, string Value)> ExtractAllDnFields(string? dn)
    {
        if (string.IsNullOrEmpty(dn))
        {
            yield break;
        }

        // A tag must start with a letter and may contain letters, digits and dots. The tag keeps
        // its original case for DnTagFriendly.
        var regex = new System.Text.RegularExpressions.Regex(
            @"(?:^|,)\s*([A-Za-z][A-Za-z0-9.]*)\s*=\s*([^,]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in regex.Matches(dn))
        {
            var tag = m.Groups[1].Value.Trim();
            var val = m.Groups[2].Value.Trim();
            if (val.Length > 0)
            {
                yield return (tag, val);
            }
        }
    }

    /// <summary>Maps standard DN attribute short tags to readable names.</summary>
    private static string DnTagFriendly(string tag) => tag.ToUpperInvariant() switch
    {
        "CN" => "Common Name",
        "OU" => "Organizational Unit",
        "O" => "Organization",
        "L" => "Locality",
        "ST" => "State / Province",
        "C" => "Country",
        "EMAIL" or "E" => "Email",
        "DC" => "Domain Component",
        "T" => "Title",
        "GN" => "Given Name",
        "SN" => "Surname",
        "STREET" => "Street",
        "POSTALCODE" => "Postal Code",
        "SERIALNUMBER" => "Serial Number",
        "UID" => "User ID",
        _ => tag
    };
}
