/*
 * Scans one server for an assessment run. ProcessServerForOverviewAsync waits on the shared
 * semaphore and, when the server's source is the offline collector, picks collected or imported
 * data for it. It then merges the configured role with roles detected from that data or live, and
 * runs GatherServerRiskFindings under foreign-forest credentials when one is configured.
 * GatherServerRiskFindings sets up local helpers that read registry values from the collected data
 * or the remote HKLM, query the Application event log, read IIS pool accounts and enumerate
 * accounts over WinNT. Probe findings are placed before the gathered ones. A finally block clears
 * the server's progress entries and frees the semaphore slot.
 */
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // The per-server scan of an assessment run; it reads the run's state (AssessmentRunScope), so it lives there.
        private sealed partial class AssessmentRunScope
        {
        /// <summary>
        /// kv.Value is the role configured for srv and is the starting point for role merging; the
        /// three callbacks are passed unchanged to GatherServerRiskFindings. The result lists
        /// foreign-forest probe findings first, followed by the gathered findings.
        /// </summary>
        internal async Task<List<PkiRiskFinding>> ProcessServerForOverviewAsync(
            string srv, KeyValuePair<string, string> kv,
            Action<string> onCheckProgress, Action<string> onPhase,
            Action<IReadOnlyList<AppliedGpoEntry>> onAppliedGpos)
        {
            // Bounded concurrency: limit simultaneous server scans.
            await serverScanSem.WaitAsync().ConfigureAwait(false);
            // The try begins only after WaitAsync has returned, so the finally releases a slot
            // this call actually holds.
            try
            {
            // Stays null until it is set from kv.Value below, and may later be replaced by the
            // merged role.
            string? effectiveRole = null;
            // Stays null unless the server's source is the offline collector and a match is found.
            // A null value makes role detection and every registry helper go to the live server
            // instead.
            ServerCollectionData? offlineData = null;

        // ── Offline Collector source: load pre-collected data ────────────────
        if (AppSettings.LoadPkiServerSource(srv) == "OfflineCollector")
        {
            // Primary lookup: match by server name.
            if (!offlineScanData.TryGetValue(srv, out offlineData))
            {
                // Fallback: older data may be keyed by machine name only.
                // Match by first-label prefix so those scans still load.
                var srvShort = srv.Contains('.') ? srv[..srv.IndexOf('.')] : srv;
                // Takes the first key whose first DNS label matches, ignoring case. For example,
                // srv "ca01.corp.local" gives "ca01", which matches a key "CA01" or
                // "ca01.other.local". When several keys share that label, dictionary enumeration
                // order decides which one wins.
                foreach (var (key, val) in offlineScanData)
                {
                    // A key with no dot is compared whole.
                    var keyShort = key.Contains('.') ? key[..key.IndexOf('.')] : key;
                    if (keyShort.Equals(srvShort, StringComparison.OrdinalIgnoreCase))
                    { offlineData = val; break; }
                }
            }

            // Imported collections are looked up the same way; they replace the
            // offline data when they carry more applied GPOs.
            {
                // The surrounding braces scope this lookup, so srvShort can be declared again
                // without clashing with the one above.
                ServerCollectionData? importedGpo = null;
                if (!_ui._importedCollections.TryGetValue(srv, out importedGpo))
                {
                    var srvShort = srv.Contains('.') ? srv[..srv.IndexOf('.')] : srv;
                    foreach (var (key, val) in _ui._importedCollections)
                    {
                        var keyShort = key.Contains('.') ? key[..key.IndexOf('.')] : key;
                        if (keyShort.Equals(srvShort, StringComparison.OrdinalIgnoreCase))
                        { importedGpo = val; break; }
                    }
                }
                if (importedGpo is not null)
                {
                    // Imported data wins only when offline data is missing or has strictly more
                    // applied GPOs. With 3 offline and 5 imported, the imported set is used; with
                    // 4 and 4, the offline set is kept.
                    if (offlineData is null || importedGpo.AppliedGpos.Count > offlineData.AppliedGpos.Count)
                        offlineData = importedGpo;
                }
            }
        }

            // The configured role is the baseline that detected roles are merged into.
            effectiveRole = kv.Value;
            IReadOnlyList<string> adAllRoles; bool adIsEnroll;
            // Role detection follows the data source: collected data when a match was found,
            // otherwise a live check against srv. Item1 holds the detected roles and Item2 the
            // enrollment flag.
            if (offlineData is not null)
            { var adDet = LdapService.DetectAllRolesFromCollection(offlineData); adAllRoles = adDet.Item1; adIsEnroll = adDet.Item2; }
            else
            { var adDet = LdapService.DetectAllRolesLive(srv); adAllRoles = adDet.Item1; adIsEnroll = adDet.Item2; }
            // The merged role is persisted and flagged only when it differs from the configured
            // one, ignoring case.
            var merged = LdapService.MergeRoles(effectiveRole, adAllRoles, adIsEnroll);
            if (!merged.Equals(effectiveRole, StringComparison.OrdinalIgnoreCase))
            {
                effectiveRole = merged;
                // A failed save is only logged; the scan still continues with the merged role.
                try { AppSettings.SavePkiServer(srv, merged); }
                catch (Exception saveEx) { AppLogger.Error($"SavePkiServer [{srv}] merged-source update failed: {saveEx.Message}"); }
                // Scans run concurrently under the semaphore, so the shared flag is set atomically
                // rather than by plain assignment.
                Interlocked.Exchange(ref _rolesUpdatedFlag, 1);
            }

            // ── Foreign-forest credential substitution ───────────────────
            // When the server belongs to a forest that has its own credentials
            // configured, the server-level reads run under that account —
            // otherwise remote registry access fails for hosts the current
            // credentials can't reach. Only when "Scan Foreign Forests" is ticked.
            var foreignForestDns = _ui._chkScanForeignForests.Checked ? AppSettings.LoadPkiServerForest(srv) : "";
            // Kept apart from the gathered findings so they can be placed in front of them at the
            // end.
            var remoteAccessFindings = new List<PkiRiskFinding>();
            // When a foreign forest is configured, record whether its remote
            // registry is reachable under that forest's credentials.
            if (!string.IsNullOrEmpty(foreignForestDns))
            {
                // The probe runs inside the forest-credential wrapper and returns success plus an
                // error text.
                var (fhOk, fhErr) = RunUnderForeignForestCredentials(foreignForestDns,
                    () => ProbeRemoteRegistryUnderCurrentCredentials(srv));
                // Reachable gives a Health finding of severity Good; unreachable gives High with a
                // recommendation.
                if (fhOk)
                {
                    remoteAccessFindings.Add(new PkiRiskFinding(
                        "Health",
                        "Good",
                        srv,
                        effectiveRole,
                        Lang.T("Foreign Forest Server Scan Privilege"),
                        Lang.T("Remote registry on foreign-forest host '{0}' is reachable under the credentials saved for forest '{1}'. Standard server-level controls (NDS-*, OS-*, IIS-*, …) will execute against this host in this run.",
                            srv, foreignForestDns),
                        "", "Registry"));
                }
                else
                {
                    // An empty probe error is reported as "no detail captured" so the message
                    // never shows a blank.
                    remoteAccessFindings.Add(new PkiRiskFinding(
                        "Health",
                        "High",
                        srv,
                        effectiveRole,
                        Lang.T("Foreign Forest Server Scan Privilege"),
                        Lang.T("Remote registry on foreign-forest host '{0}' could not be opened under the credentials configured for forest '{1}'. Probe error: {2}. Server-level controls (NDS-*, OS-*, IIS-*, …) cannot evaluate this host in this run; only the LDAP-driven controls and CA-cert health probes have meaningful results for it.",
                            srv, foreignForestDns,
                            string.IsNullOrEmpty(fhErr) ? "no detail captured" : fhErr),
                        Lang.T("Verify the credentials saved for foreign forest '{0}' (Settings → App Settings → Configs → Foreign Forests) belong to a member of the local Administrators group on '{1}', or grant that account the Read access required by the Lordalin assessment (Remote Registry service running, RPC firewall open, optional 'Remote Enable' on WMI namespaces). If credentials were left blank to use the trust, save explicit credentials with appropriate privilege on the target host.",
                            foreignForestDns, srv),
                        "Registry"));
                }
            }

            // The whole gather step runs inside the wrapper, so its registry, event-log and WinNT
            // reads use that forest's account when one is set.
            var filtered = RunUnderForeignForestCredentials(foreignForestDns, () =>
                GatherServerRiskFindings(srv, effectiveRole, markedGroupsForReg,
                    offlineData,
                    onCheckProgress, onPhase, onAppliedGpos, _ui._healthData));
            // Collection runs outside the credential wrapper, under the current account.
            try
            {
                // A non-null result is stored under srv, replacing any earlier entry; a null
                // result leaves the dictionary unchanged.
                var collectedCoords = ServerScanService.CollectFromServer(srv, effectiveRole);
                if (collectedCoords is not null)
                    scanCollectionDict[srv] = collectedCoords;
            }
            catch { }

            // Concat keeps probe findings first while leaving the gathered list's order intact.
            if (remoteAccessFindings.Count > 0)
                filtered = remoteAccessFindings.Concat(filtered).ToList();
            // Returning here still runs the finally below.
            return filtered;
            }
            finally
            {
                // Clear progress for this server.
                serverLastSeen.TryRemove(srv, out _);
                // Together with the removal above, this stops progress displays from showing a
                // server whose scan has ended.
                serverLastPhase.TryRemove(srv, out _);

                // Released in finally so a scan that throws still frees its slot for the next
                // server.
                serverScanSem.Release();
            }
        }
        }

        /// <summary>
        /// Static, so it captures nothing from the run. Every helper closes over server, role,
        /// collection and the single hklm handle. The handle is opened once and disposed in the
        /// finally.
        /// </summary>
        private static List<PkiRiskFinding> GatherServerRiskFindings(
            string server, string role, IReadOnlyList<string> markedGroups, ServerCollectionData? collection,
            Action<string>? onCheckProgress = null, Action<string>? onPhase = null,
            Action<IReadOnlyList<AppliedGpoEntry>>? onAppliedGpos = null, List<CaHealthData>? healthData = null)
        {
            // Progress is reported with the check name just before each finding is recorded.
            Action<string>? reportProgress = onCheckProgress;
            // The list that Add and AddArgs append to and that the method returns.
            List<PkiRiskFinding> findings = new();
            // Assigned once the role label is computed, and stamped into every finding.
            string _sectionRole;
            // Stamped into every finding as its source label.
            string _sourceLabel;
            // Filled lazily by GetIisAppPoolAccounts and reused for the rest of this call.
            HashSet<string>? _iisPoolAccountsCache = null;
            // Records a finding whose text is already final, stamped with the current section role
            // and source label.
            void Add(string cat, string sev, string chk, string find, string rec)
            {
                reportProgress?.Invoke(chk);
                findings.Add(new PkiRiskFinding(cat, sev, server, _sectionRole, chk, find, rec, _sourceLabel));
            }

            // Stores the templates unformatted and keeps their arguments as strings; a null
            // argument becomes "", so formatting can happen later.
            void AddArgs(string cat, string sev, string chk, string findTmpl, object?[]? findArgs, string recTmpl, object?[]? recArgs)
            {
                reportProgress?.Invoke(chk);
                findings.Add(new PkiRiskFinding(cat, sev, server, _sectionRole, chk, findTmpl, recTmpl, _sourceLabel)
                {
                    FindingArgs = findArgs?.Select(a => a?.ToString() ?? "").ToArray(),
                    RecommendationArgs = recArgs?.Select(a => a?.ToString() ?? "").ToArray()
                });
            }
            // Stays null when the remote open fails.
            Microsoft.Win32.RegistryKey? hklm = null;

            try
            {
                // Attempted even when collected data exists, although the registry helpers then
                // ignore it.
                hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
            }
            catch (Exception ex)
            { AppLogger.Warn($"OpenRemoteBaseKey failed for {server}: {ex.Message}"); }

            // The finally below disposes hklm however the helpers exit.
            try
            {

                // Role checks go through AppSettings against the role string this method was
                // given.
                bool HasRole(string r) =>
                    AppSettings.HasRole(role, r);
                bool HasAny(params string[] rs) =>
                    AppSettings.HasAnyRole(role, rs);

                // The first matching role in this order wins. A role holding both Issuing CA and
                // Enrollment Service gives "Enrollment Service", and no match gives "General CA".
                var componentRoles = HasRole("Enrollment Service") ? "Enrollment Service" :
                                     HasRole("Network Device Enrollment Service (NDES)") ? "Network Device Enrollment Service (NDES)" :
                                     HasRole("OCSP Responder") ? "OCSP Responder" :
                                     HasRole("CRL Distribution Point") ? "CRL Distribution Point" :
                                     HasRole("Issuing CA") ? "Issuing Enterprise Subordinate CA" :
                                     HasRole("Root CA") ? "Offline Root CA" : "General CA";

                // The chain always yields a non-empty label, so the form is always "role (label)".
                // For example, "Root CA" becomes "Root CA (Offline Root CA)".
                _sectionRole = string.IsNullOrEmpty(componentRoles) ? role : $"{role} ({componentRoles})";

                // Uniform registry wrappers — dispatch to the collected data when present,
                // otherwise to the remote registry. Registry errors yield an empty result.
                bool Has(string path)
                {
                    // Collected data takes precedence over the live registry whenever it is
                    // present.
                    if (collection is not null) return collection.KeyExists(path);
                    try { using var k = hklm!.OpenSubKey(path); return k is not null; }
                    catch { return false; }
                }
                int? RegDword(string p, string v)
                {
                    if (collection is not null) return collection.RegDword(p, v);
                    // Only a value boxed as int counts; other registry types return null.
                    try { using var k = hklm!.OpenSubKey(p); return k?.GetValue(v) is int i ? i : (int?)null; }
                    catch { return null; }
                }
                string? RegStr(string p, string v)
                {
                    if (collection is not null) return collection.RegStr(p, v);
                    // Any value type is turned into text with ToString.
                    try { using var k = hklm!.OpenSubKey(p); return k?.GetValue(v)?.ToString(); }
                    catch { return null; }
                }
                IReadOnlyList<string> RegMultiStr(string p, string v)
                {
                    if (collection is not null) return collection.RegMultiStr(p, v);
                    // Only a REG_MULTI_SZ value comes back as string[]; anything else yields an
                    // empty list.
                    try { using var k = hklm!.OpenSubKey(p); return (k?.GetValue(v) as string[]) ?? Array.Empty<string>(); }
                    catch { return Array.Empty<string>(); }
                }
                byte[]? RegBinary(string p, string v)
                {
                    // Collected binary values are held as Base64 text and decoded here.
                    if (collection is not null)
                        return collection.RegBinary(p, v) is { } b64 ? Convert.FromBase64String(b64) : null;
                    try { using var k = hklm!.OpenSubKey(p); return k?.GetValue(v) as byte[]; }
                    catch { return null; }
                }
                IReadOnlyList<string> RegSubKeyNames(string p)
                {
                    if (collection is not null) return collection.RegSubKeyNames(p);
                    // A missing key yields an empty list rather than null.
                    try { using var k = hklm!.OpenSubKey(p); return k?.GetSubKeyNames() ?? Array.Empty<string>(); }
                    catch { return Array.Empty<string>(); }
                }

                (DateTime? ts, bool wasShutdown, int level) GetTamperState()
                {
                    bool isLocal = server.Equals(System.Environment.MachineName, StringComparison.OrdinalIgnoreCase) || server == "." || server == "localhost" || server == "127.0.0.1";
                    // The global session is shared and must not be disposed, which is why only
                    // remote sessions are disposed in the finally.
                    var session = isLocal ? EventLogSession.GlobalSession : new EventLogSession(server);


                    try
                    {
                        // Reads ESENT events with these IDs newest first, so the first match found
                        // is the most recent one.
                        var query = new EventLogQuery("Application", PathType.LogName,
                            "*[System[(Provider[@Name='ESENT']) and (EventID=213 or EventID=210 or EventID=2001 or EventID=2003 or EventID=2005 or EventID=2006)]]")
                        { Session = session, ReverseDirection = true };

                        using var reader = new EventLogReader(query);
                        EventRecord? rec;
                        while ((rec = reader.ReadEvent()) != null)
                        {
                            using (rec)
                            {
                                string desc = "";
                                // A description that cannot be formatted stays empty, and an empty
                                // description counts as contextual below.
                                try { desc = rec.FormatDescription() ?? ""; } catch { }

                                bool relevant = desc.Contains("certsrv", StringComparison.OrdinalIgnoreCase)
                                             || desc.Contains("CertDB", StringComparison.OrdinalIgnoreCase)
                                             || desc.Contains("cert", StringComparison.OrdinalIgnoreCase)
                                             || desc.Contains("backup", StringComparison.OrdinalIgnoreCase);

                                // A description with no text still counts as a match.
                                bool contextual = string.IsNullOrWhiteSpace(desc)
                                               || desc.Contains("cannot be found", StringComparison.OrdinalIgnoreCase)
                                               || desc.Contains("is not registered", StringComparison.OrdinalIgnoreCase);

                                // The scan stops at the first event that is either relevant or
                                // contextual.
                                if (relevant || contextual)
                                {
                                    int eid = rec.Id;
                                    // IDs 2001 through 2006 are reported as backup events; 213 and
                                    // 210 are not.
                                    bool isBackupEvent = eid >= 2001 && eid <= 2006;

                                    // Level 2 means a matching event was found; for example, a
                                    // newest match of ID 213 returns its time, false and 2.
                                    return (rec.TimeCreated, isBackupEvent, 2);
                                }
                            }
                        }
                        // Level 1 means the log was read and nothing matched.
                        return ((DateTime?)null, false, 1); // Clean
                    }
                    catch
                    {
                        // Level 0 means the query itself failed, for example when a remote log
                        // cannot be opened.
                        return ((DateTime?)null, false, 0); // Unknown
                    }
                    finally
                    {
                        if (!isLocal) session.Dispose();
                    }
                }

                // isMarked and isIgnored return true when p matches none of the marked groups;
                // with an empty group list they are always true.
                bool isMarked(string p) => !markedGroups.Any(g => PrincipalMatchesGroup(p, g));
                // isMonitored and isListed return true when p matches at least one marked group;
                // with an empty group list they are always false.
                bool isMonitored(string p) => markedGroups.Any(g => PrincipalMatchesGroup(p, g));
                bool isIgnored(string p) => !markedGroups.Any(g => PrincipalMatchesGroup(p, g));
                bool isListed(string p) => markedGroups.Any(g => PrincipalMatchesGroup(p, g));

                (int errCnt, int warnCnt, List<string> lastEvents) GetCaAppEventsExcel()
                {
                    // Counts errors and warnings, and keeps the text of at most five errors.
                    int errors = 0, warnings = 0;
                    var events = new List<string>();
                    bool isLocal = server.Equals(System.Environment.MachineName, StringComparison.OrdinalIgnoreCase) || server == "." || server == "localhost" || server == "127.0.0.1";

                    // Events are limited to the last 90 days, with the cutoff written as UTC in
                    // the XPath timestamp format.
                    var startDate = DateTime.UtcNow.AddDays(-90).ToString("yyyy-MM-ddTHH:mm:ssZ");
                    var xpath = $"*[System[(Level=1 or Level=2 or Level=3)" +
                                $" and TimeCreated[@SystemTime>='{startDate}']" +
                                $" and (Provider[@Name='Active Directory Certificate Services'] or Provider[@Name='CertSvc'])]]";
                    var session = isLocal ? EventLogSession.GlobalSession : new EventLogSession(server);


                    try
                    {
                        // Events are read newest first, so the five kept error texts are the most
                        // recent ones.
                        var query = new EventLogQuery("Application", PathType.LogName, xpath) { Session = session, ReverseDirection = true };
                        using (var reader = new EventLogReader(query))
                        {
                            EventRecord? rec;
                            while ((rec = reader.ReadEvent()) != null)
                            {
                                using (rec)
                                {
                                    // A null level becomes 0, which the check below counts as an
                                    // error.
                                    int lvl = rec.Level ?? 0;
                                    // Only the low 16 bits of the ID are shown.
                                    int evtId = rec.Id & 0xFFFF;
                                    string time = rec.TimeCreated?.ToString("yyyy-MM-dd") ?? "";

                                    // Levels 1 (critical) and 2 (error) both count as errors.
                                    if (lvl <= 2) // Error
                                    {
                                        errors++;
                                        if (events.Count < 5)
                                        {
                                            string msg = "";
                                            try { msg = rec.FormatDescription() ?? ""; } catch { }
                                            // For example, a 300-character message is cut to its
                                            // first 120 characters followed by "…".
                                            if (msg.Length > 120) msg = msg.Substring(0, 120) + "…";
                                            events.Add($"ID:{evtId} ({time}) — {msg}");
                                        }
                                    }
                                    else if (lvl == 3) // Warning
                                    {
                                        warnings++;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // There is no catch here, so query failures reach the caller, but remote
                        // sessions are still disposed.
                        if (!isLocal) session.Dispose();
                    }

                    return (errors, warnings, events);
                }

                // A service counts as installed when its key exists under Services, whether it is
                // enabled or not.
                bool SvcInstalled(string svcName) => Has("SYSTEM\\CurrentControlSet\\Services\\" + svcName);

                /// <summary>
                /// Enumerates installed products from the registry Uninstall hive.
                /// Collection-first: OfflineCollector or live-scan path (uses hklm).
                /// </summary>
                IEnumerable<string> GetInstalledProducts()
                {
                    // Collected data supplies the product list as it is.
                    if (collection is not null) return collection.InstalledProducts;

                    var installed = new List<string>();
                    // Static, so it uses only its parameters. A missing hive or key, a subkey
                    // without DisplayName, or a failing subkey is skipped.
                    static void ReadUninstallHive(Microsoft.Win32.RegistryKey? hive, string uninstallPath, List<string> list)
                    {
                        if (hive is null) return;
                        try
                        {
                            using var uk = hive.OpenSubKey(uninstallPath);
                            if (uk is null) return;
                            foreach (string sub in uk.GetSubKeyNames())
                            {
                                try
                                {
                                    using var sk = uk.OpenSubKey(sub);
                                    var name = sk?.GetValue("DisplayName")?.ToString();
                                    if (!string.IsNullOrEmpty(name)) list.Add(name);
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                    // Both the native and the WOW6432Node Uninstall keys are read, so a name found
                    // in both appears twice.
                    ReadUninstallHive(hklm, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", installed);
                    ReadUninstallHive(hklm, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", installed);
                    return installed;
                }

                // Returns true only when the service key exists and its Start value is present and
                // not 4, the Windows start type for disabled.
                bool SvcInstalledAndEnabled(string svcName)
                {
                    if (!SvcInstalled(svcName)) return false;
                    var startVal = RegDword("SYSTEM\\CurrentControlSet\\Services\\" + svcName, "Start");
                    return startVal.HasValue && startVal.Value != 4;
                }

                // ScanTelemetry is a struct, so it is passed by ref so that the caller sees the
                // additions. Its list must already exist before this is called.
                void AddRole(string regPath, string name, string risk, ref ScanTelemetry a)
                {
                    if (Has(regPath))
                        a.detectedNonCaRoles.Add((name, risk));
                }


                // The first call fills the cache; later calls in the same gather return it
                // unchanged.
                HashSet<string> GetIisAppPoolAccounts()
                {
                    // Because the cache is shared, collected and file-based accounts are never
                    // mixed within one call.
                    if (_iisPoolAccountsCache is not null) return _iisPoolAccountsCache;

                    _iisPoolAccountsCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // When collected data is present, its IIS app pool accounts are used;
                    // otherwise applicationHost.config is read directly. Read failures
                    // are ignored.
                    if (collection is not null)
                    {
                        foreach (var raw in collection.IisAppPoolAccounts.Values)
                            AddIisPoolAccount(raw);
                        return _iisPoolAccountsCache;
                    }

                    try
                    {
                        // Only the exact machine name uses the local path; every other name,
                        // localhost included, goes through the c$ admin share.
                        string cfgPath = server.Equals(System.Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                            ? @"C:\Windows\System32\inetsrv\config\applicationHost.config"
                            : $"\\\\{server}\\c$\\Windows\\System32\\inetsrv\\config\\applicationHost.config";
                        var cfg = XDocument.Load(cfgPath);
                        // Every processModel element counts; a missing userName becomes "", which
                        // AddIisPoolAccount skips.
                        foreach (var pool in cfg.Descendants("processModel"))
                            AddIisPoolAccount(pool.Attribute("userName")?.Value ?? "");
                    }
                    catch { }
                    return _iisPoolAccountsCache;
                }

                void AddIisPoolAccount(string raw)
                {
                    // For example, "CORP\svcPool$" adds "svcPool", "svcPool$" and "CORP\svcPool".
                    // The set ignores case, so repeats collapse.
                    if (string.IsNullOrWhiteSpace(raw)) return;
                    // Store the name after the last backslash (with and without a
                    // trailing '$') plus the raw value.
                    int bs = raw.LastIndexOf('\\');
                    string shortName = (bs < 0 ? raw : raw[(bs + 1)..]).TrimEnd('$');
                    if (!string.IsNullOrEmpty(shortName))
                    {
                        _iisPoolAccountsCache!.Add(shortName);
                        _iisPoolAccountsCache.Add(shortName + "$");   // gMSA name as WinNT:// SamAccountName
                    }
                    _iisPoolAccountsCache!.Add(raw.TrimEnd('$'));
                }


                (string builtInAdmin, string builtInGuest) GetBuiltinSids()
                {
                    // These defaults are kept when no account with RID 500 or 501 is found.
                    string builtInAdmin = "Administrator";
                    string builtInGuest = "Guest";
                    // Walks the local user accounts of the target server through the WinNT
                    // provider.
                    using (var root = new DirectoryEntry($"WinNT://{server}"))
                    {
                        root.Children.SchemaFilter.Add("user");
                        foreach (DirectoryEntry child in root.Children)
                        {
                            using (child)
                            {
                                // An account whose SID is missing or shorter than 8 bytes is
                                // skipped.
                                if (child.Properties["objectSid"].Value is not byte[] sidBytes || sidBytes.Length < 8) continue;
                                // The RID is the last four bytes of the SID, read as a
                                // little-endian integer.
                                int rid = BitConverter.ToInt32(sidBytes, sidBytes.Length - 4);
                                if (rid == 500) builtInAdmin = child.Name;
                                else if (rid == 501) builtInGuest = child.Name;
                                // Stops early only after both accounts have been found under names
                                // other than the defaults.
                                if (builtInAdmin != "Administrator" && builtInGuest != "Guest") break;
                            }
                        }
                    }
                    return (builtInAdmin, builtInGuest);
                }

                // Expands each marked group into member names, in both the short form and the
                // DOMAIN\name form.
                HashSet<string> ExpandGroupMembers()
                {
                    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string group in markedGroups)
                    {
                        if (string.IsNullOrWhiteSpace(group)) continue;
                        // "CORP\PKI Admins" gives domain CORP and group "PKI Admins". A bare group
                        // name uses the current user's domain.
                        string[] parts = group.Trim().Split('\\');
                        string domain = parts.Length == 2 ? parts[0] : (Environment.UserDomainName ?? "");
                        string groupName = parts.Length == 2 ? parts[1] : parts[0];
                        try
                        {
                            using var de = new DirectoryEntry(string.IsNullOrEmpty(domain)
                                ? $"WinNT://{groupName},group"
                                : $"WinNT://{domain}/{groupName},group");
                            // A group that does not return an enumerable member list is skipped.
                            if (de.Invoke("Members") is not System.Collections.IEnumerable members) continue;
                            foreach (var memberObj in members)
                            {
                                using var mem = new DirectoryEntry(memberObj);
                                var parts2 = mem.Path.Replace("WinNT://", "").Split('/');
                                string sam = parts2[parts2.Length - 1];
                                set.Add(sam);
                                if (parts2.Length >= 2) set.Add(parts2[0] + "\\" + sam);
                            }
                        }
                        catch { }
                    }
                    // Groups that fail to resolve contribute nothing, so the set can be empty.
                    return set;
                }
            }
            finally
            {
                // Disposed on every exit path, including when the open failed and hklm is still
                // null.
                if (hklm is not null) hklm.Dispose();
            }

            // Contains only the findings that were added through Add or AddArgs during this call.
            return findings;
        }
    }
    public partial class MainForm
    {
        /// <summary>Roles other than CA found on a scanned server (name, risk), collected by ref.</summary>
        private partial struct ScanTelemetry
        {
            /// <summary>
            /// Entries are (Name, Risk) pairs added by AddRole when the role's registry key exists.
            /// </summary>
            internal List<(string Name, string Risk)> detectedNonCaRoles;
        }
    }
}
