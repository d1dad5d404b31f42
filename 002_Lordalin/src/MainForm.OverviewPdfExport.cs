/*
 * Builds the case-insensitive placeholder map for control texts, and exports the assessment
 * overview to a Word document. The map draws on configured server roles, CA health data, the CA
 * list, accepted risks and the text of overview findings. The export runs in a fixed order: it
 * checks that findings exist, shows the section picker and save dialog, loads templates if needed,
 * queries certificate counts for all CAs at once, builds the previous-run severity map, then hands
 * everything to the export service. Server collection data is merged from imported and stored
 * scans, with roles refreshed from current configuration; offline collector lookups try imported,
 * stored, then live data, by exact or short host name.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Helpers;
using Lordalin.Views;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Keys from the role and name sections are always set, possibly to "", but keys taken from
        /// findings, health expiry dates or accepted risks are only added when their source is
        /// present, so readers of the map must allow for absent keys.
        /// </summary>
        private Dictionary<string, string> BuildControlTextVarMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Named servers per configured role
            var pkiServers = AppSettings.LoadPkiServers();
            // Returns the name of the idx-th server whose configured role matches, in the
            // dictionary's enumeration order. A missing match yields a default pair with a null
            // Key, which becomes "". For example, with two "HV" servers, index 1 gives the second
            // one.
            string F(string role, int idx) => pkiServers.Where(kv => kv.Value.Equals(role, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(idx).Key ?? "";

            map["CA_SERVER_NAME"]  = F("Issuing CA", 0);
            map["CA_SERVER_NAME_2"] = F("Issuing CA", 1);
            map["CEPS_SERVER_NAME"] = F("CEPS", 0);
            map["CEWS_SERVER_NAME"] = F("CEWS", 0);
            map["NDES_SERVER_NAME"] = F("NDES", 0);
            map["DB_SERVER_NAME"]   = F("DB", 0);
            map["HYP_SERVER_NAME_1"] = F("HV", 0);
            map["HYP_SERVER_NAME_2"] = F("HV", 1);
            map["MGMT_SERVER_NAME"] = F("MGMT", 0);

            // Derived PKI values
            string firstCa = map["CA_SERVER_NAME"];
            // The domain is everything after the first dot of the first issuing CA server's name:
            // "ca1.corp.local" gives "corp.local", and a name without a dot gives "".
            int dot = firstCa.IndexOf('.');
            map["DOMAIN_NAME"] = dot >= 0 ? firstCa[(dot + 1)..] : "";

            var rootHealth = _healthData.FirstOrDefault(h => h.IsRootCA);
            // Issuing CAs exclude the root and any CA only found by walking a chain. They are
            // sorted by name so that slots 1 and 2 come out in a steady order between runs.
            var subHealths = _healthData.Where(h => !h.IsRootCA && !h.DiscoveredViaChain).OrderBy(h => h.CAName).ToList();

            if (rootHealth is null)
            {
                // No root in _healthData — fall back to _caList
                var rootCaInfo = _caList.FirstOrDefault(c => c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase));
                // When no root is in the health data, the first CA whose name contains "Root" is
                // used, then the server configured with the "Root CA" role. F never returns null,
                // so ROOT_CA_NAME is always a string.
                map["ROOT_CA_NAME"] = rootCaInfo?.CAName ?? F("Root CA", 0);
            }
            else
            {
                map["ROOT_CA_NAME"] = rootHealth.CAName;
            }

            string rootCaName = map["ROOT_CA_NAME"];
            // A trailing " Root CA" is swapped for " PKI", so "Acme Root CA" becomes "Acme PKI".
            // Any other non-empty name is used unchanged, and an empty one gives "PKI
            // Environment".
            if (rootCaName.EndsWith(" Root CA", StringComparison.OrdinalIgnoreCase))
                map["PKI_ENVIRONMENT_NAME"] = rootCaName[..^" Root CA".Length] + " PKI";
            else if (!string.IsNullOrEmpty(rootCaName))
                map["PKI_ENVIRONMENT_NAME"] = rootCaName;
            else
                map["PKI_ENVIRONMENT_NAME"] = "PKI Environment";

            // Each slot falls back on its own: if the health data holds a single issuing CA, slot
            // 2 is taken from the second non-root entry of the name-sorted CA list, and "" is used
            // when neither source has one.
            map["ISSUING_CA_NAME_1"] = subHealths.ElementAtOrDefault(0)?.CAName
                ?? _caList.Where(c => !c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase))
                          .OrderBy(c => c.CAName).ElementAtOrDefault(0)?.CAName
                ?? "";
            map["ISSUING_CA_NAME_2"] = subHealths.ElementAtOrDefault(1)?.CAName
                ?? _caList.Where(c => !c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase))
                          .OrderBy(c => c.CAName).ElementAtOrDefault(1)?.CAName
                ?? "";

            if (rootHealth is not null)
            {
                if (rootHealth.CACertNotAfter.HasValue)
                {
                    map["ROOT_CA_CERT_EXPIRY"] = rootHealth.CACertNotAfter.Value.ToString("yyyy-MM-dd HH:mm");
                    // Expired roots show 0 days rather than a negative count.
                    map["ROOT_CA_DAYS_REMAINING"] = ((int)Math.Max(0, rootHealth.CACertDaysLeft)).ToString();
                }
            }

            // The CRL expiry comes from the first issuing CA in name order that reports one. The "
            // UTC" suffix is appended to the value as it is formatted.
            var crlHealth = subHealths.FirstOrDefault(h => h.CRLExpiry.HasValue);
            if (crlHealth?.CRLExpiry.HasValue == true)
                map["CRL_EXPIRY_TIME"] = crlHealth.CRLExpiry.Value.ToString("yyyy-MM-dd HH:mm") + " UTC";

            // Assessment date
            map["ASSESSMENT_DATE"] = DateTime.Now.ToString("yyyy-MM-dd");

            // PKI groups — first two from config
            var pkiGroups = AppSettings.LoadPkiGroups();
            // The first two group names are taken in the order the dictionary enumerates its keys;
            // a missing group gives "".
            var groupNames = pkiGroups.Keys.ToList();
            map["PKI_ADMIN_GROUP"]    = groupNames.ElementAtOrDefault(0) ?? "";
            map["PKI_CERTMGR_GROUP"]  = groupNames.ElementAtOrDefault(1) ?? "";

            // SRV001 — HSM Key Protection risk acceptor
            if (_acceptedRisks.TryGetValue("Survey — HSM Key Protection", out var srv001Acc))
            {
                // The acceptance is found only under this exact survey label, and its values are
                // copied as stored.
                map["SRV001_RISK_ACCEPTOR"]    = srv001Acc.AcceptedBy;
                map["SRV001_RISK_ACCEPT_DATE"] = srv001Acc.AcceptedAt;
                map["SRV001_MITIGATION_NOTE"]  = srv001Acc.Reason;
            }

            // IIS AppPool Identity — extract domain\account from finding text
            var gmsaFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("IIS App Pool Identity", StringComparison.OrdinalIgnoreCase));
            if (gmsaFinding is not null)
            {
                // The account is the first single-quoted substring, e.g. "runs as 'DOM\svc$'"
                // gives DOM\svc$. Without quotes, the key is not set.
                var gmsaMatch = System.Text.RegularExpressions.Regex.Match(gmsaFinding.Finding, @"'([^']+)'");
                if (gmsaMatch.Success)
                    map["IIS_APP_POOL_GMSA"] = gmsaMatch.Groups[1].Value;
            }

            // OS version — extract from finding
            var osFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("Operating System", StringComparison.OrdinalIgnoreCase));
            if (osFinding is not null)
            {
                var osRaw = osFinding.Finding;
                var osDash = osRaw.IndexOf(" — ");
                // The version is the text before the first spaced em dash, e.g. "Windows Server
                // 2022 — supported" gives "Windows Server 2022". With no dash, the whole finding
                // is used.
                map["OS_VERSION"] = osDash >= 0 ? osRaw[..osDash] : osRaw;
            }

            // NDES enrollment agent thumbprint
            var ndesAgentFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("NDES Enrollment Agent", StringComparison.OrdinalIgnoreCase));
            if (ndesAgentFinding is not null)
            {
                // Captures the contents of the first parenthesised group that begins with eight
                // hex digits, up to the closing bracket.
                var thumbMatch = System.Text.RegularExpressions.Regex.Match(ndesAgentFinding.Finding, @"\(([0-9A-Fa-f]{8}[^)]*)\)");
                if (thumbMatch.Success)
                    map["NDES_ENROLL_AGENT_THUMBPRINT"] = thumbMatch.Groups[1].Value;
            }

            // OCSP CA name
            var ocspFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("OCSP Responder", StringComparison.OrdinalIgnoreCase));
            // The OCSP CA defaults to the first issuing CA and is replaced only when the finding
            // holds a single-quoted name.
            map["OCSP_CA_NAME"] = map["ISSUING_CA_NAME_1"]; // default
            if (ocspFinding is not null)
            {
                var caMatch = System.Text.RegularExpressions.Regex.Match(ocspFinding.Finding, @"'([^']+)'");
                if (caMatch.Success)
                    map["OCSP_CA_NAME"] = caMatch.Groups[1].Value;
            }

            // Legacy CSP template
            var lcspFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("Legacy CSP", StringComparison.OrdinalIgnoreCase));
            if (lcspFinding is not null)
            {
                var tmplMatch = System.Text.RegularExpressions.Regex.Match(lcspFinding.Finding, @"'([^']+)'");
                if (tmplMatch.Success)
                    map["CERT_TEMPLATE_LEGACY_CSP"] = tmplMatch.Groups[1].Value;
            }

            // Template similarity — extract individually listed pairs.
            // Prefer parsing the "Near-identical templates identified:" bullet block so display-name
            // parenthesises are skipped; fall back to "over time: " pairs list.
            var similarityFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("Template Similarity", StringComparison.OrdinalIgnoreCase));
            if (similarityFinding is not null)
            {
                var similarPairs = new List<string>();
                // A null finding is treated as empty, so both parsers below simply find nothing.
                var simText = similarityFinding.Finding ?? "";

                // Primary: bullet-list format "Near-identical templates identified:\n  • A & B"
                int bulletSectionIdx = simText.IndexOf("Near-identical templates identified:", StringComparison.OrdinalIgnoreCase);
                // Every bullet line after the header is collected, including bullets further down
                // the text.
                if (bulletSectionIdx >= 0)
                {
                    string afterHeader = simText[(bulletSectionIdx + "Near-identical templates identified:".Length)..];
                    foreach (string line in afterHeader.Split('\n'))
                    {
                        var trimmed = line.Trim(new[] { '\r', ' ', '\t' });
                        if (trimmed.StartsWith("•"))
                        {
                            string pair = trimmed.TrimStart('•').Trim();
                            // A display name follows the pair after two spaces and a bracket. For
                            // example, "• Web A & Web B  (Web Server)" keeps "Web A & Web B", and
                            // a pair without that suffix is kept whole.
                            int parenIdx = pair.IndexOf("  (", StringComparison.Ordinal);
                            string ids = parenIdx >= 0 ? pair[..parenIdx].Trim() : pair;
                            if (!string.IsNullOrEmpty(ids)) similarPairs.Add(ids);
                        }
                    }
                }

                // Fallback: comma-separated "over time: A & B, C & D, ..." format
                if (similarPairs.Count == 0)
                {
                    // The fallback is used only when no bullets were found. It takes the text from
                    // "over time: " up to the next full stop, or the end of the text, and splits
                    // it on commas: "over time: A & B, C & D." gives "A & B" and "C & D".
                    int simIdx = simText.IndexOf("over time: ", StringComparison.OrdinalIgnoreCase);
                    if (simIdx >= 0)
                    {
                        int startIdx = simIdx + "over time: ".Length;
                        int endIdx = simText.IndexOf('.', startIdx);
                        if (endIdx < 0) endIdx = simText.Length;
                        foreach (string pair in simText[startIdx..endIdx].Split(','))
                        {
                            var trimmed = pair.Trim();
                            if (!string.IsNullOrEmpty(trimmed))
                                similarPairs.Add(trimmed);
                        }
                    }
                }

                // When the finding exists, all four keys are set, with "" filling any slot beyond
                // the number of pairs found.
                map["CERT_TEMPLATE_SIMILAR_1"] = similarPairs.Count > 0 ? similarPairs[0] : "";
                map["CERT_TEMPLATE_SIMILAR_2"] = similarPairs.Count > 1 ? similarPairs[1] : "";
                map["CERT_TEMPLATE_SIMILAR_3"] = similarPairs.Count > 2 ? similarPairs[2] : "";
                map["CERT_TEMPLATE_SIMILAR_LIST"] = similarPairs.Count > 0 ? string.Join(", ", similarPairs) : "";
            }

            // Default template name — extract from finding
            var dtFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("Default Template", StringComparison.OrdinalIgnoreCase));
            if (dtFinding is not null)
            {
                var namesMatch = System.Text.RegularExpressions.Regex.Match(dtFinding.Finding, @"'([^']+)'");
                if (namesMatch.Success)
                    map["DEFAULT_TEMPLATE_NAME"] = namesMatch.Groups[1].Value;
            }

            // Auto-Enrollment GPO name
            var aeFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("Auto-Enrollment outside Default Domain Policy", StringComparison.OrdinalIgnoreCase));
            if (aeFinding is not null)
            {
                // Takes the first double-quoted name that follows the word GPO.
                var gpoMatch = System.Text.RegularExpressions.Regex.Match(aeFinding.Finding, @"GPO ""([^""]+)""");
                if (gpoMatch.Success)
                    map["GPO_AUTOENROLL_NAME"] = gpoMatch.Groups[1].Value;
            }

            // Expired cert in trust GPO
            var ectFinding = _overviewFindings.FirstOrDefault(f =>
                f.CheckName.StartsWith("GPO Expired Certificate in Trust Distribution", StringComparison.OrdinalIgnoreCase));
            if (ectFinding is not null)
            {
                var gpoEctMatch = System.Text.RegularExpressions.Regex.Match(ectFinding.Finding, @"GPO ""([^""]+)""");
                if (gpoEctMatch.Success)
                    map["GPO_EXPIRED_CERT_NAME"] = gpoEctMatch.Groups[1].Value;
                // Matches only the first bullet of the form "• name (expired yyyy-MM-dd)". Group 1
                // is the name, trimmed of the space before the bracket, and group 2 is the date as
                // written.
                var certEctMatch = System.Text.RegularExpressions.Regex.Match(ectFinding.Finding, @"• ([^(]+) \(expired (\d{4}-\d{2}-\d{2})\)");
                if (certEctMatch.Success)
                {
                    map["EXPIRED_CERT_NAME"] = certEctMatch.Groups[1].Value.Trim();
                    map["EXPIRED_CERT_DATE"] = certEctMatch.Groups[2].Value;
                }
            }

            return map;
        }

        /// <summary>
        /// Returns early, with no file written, when there are no findings or either dialog is
        /// cancelled. Every later failure is reported in a message box instead of being thrown.
        /// </summary>
        private async Task ExportOverviewToPdfAsync()
        {
            if (_overviewFindings.Count == 0)
            {
                MessageBox.Show(
                    "Run the assessment first before exporting.",
                    "No Data", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var secPicker = new ReportSectionPickerDialog();
            if (secPicker.ShowDialog(this) != DialogResult.OK) return;
            // A full selection is passed on as null rather than as a set, for both sections and
            // severities.
            HashSet<string>? includedSections  = secPicker.SelectedSections.Count  == ReportSectionPickerDialog.Sections.Length  ? null : secPicker.SelectedSections;
            HashSet<string>? includedSeverities = secPicker.SelectedSeverities.Count == ReportSectionPickerDialog.Severities.Length ? null : secPicker.SelectedSeverities;

            // The default file name carries the current time to the minute, and the dialog offers
            // only .docx.
            using var dlg = new SaveFileDialog
            {
                Title = "Export Assessment Overview",
                Filter = "Word documents (*.docx)|*.docx",
                FileName = $"PKI_Assessment_{DateTime.Now:yyyyMMdd_HHmm}.docx",
                DefaultExt = "docx"
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            // Fetch full template list if it wasn't loaded in this session
            if (_allTemplates.Count == 0)
            {
                // The template list is fetched on a worker thread. A failure is swallowed and
                // leaves the list empty, so the export receives null templates.
                try { _allTemplates = await Task.Run(LdapService.GetTemplateList); }
                catch { }
            }

            // Compute cert stats per CA just before export (one LDAP call per CA)
            List<(string, Dictionary<string, int>, int, int, int)>? caStats = null;
            if (_caList.Count > 0)
            {
                try
                {
                    // Fan out all CA queries concurrently — each runs on the CA's own AD host
                    var tasks = _caList.Select(ca => Task.Run(() =>
                    {
                        var active = AdcsService.GetCertCountsByTemplate(ca, "Active", _oidMap);
                        int rev = AdcsService.GetCertCountsByTemplate(ca, "Revoked", _oidMap).Values.Sum();
                        int den = AdcsService.GetCertCountsByTemplate(ca, "Denied", _oidMap).Values.Sum();
                        int fld = AdcsService.GetCertCountsByTemplate(ca, "Failed", _oidMap).Values.Sum();
                        return (ca.CAName, active, rev, den, fld);
                    }));
                    var results = await Task.WhenAll(tasks);
                    caStats = results.ToList();
                }
                catch { }
            }

            // Build dedup set: previous run findings keyed by server+role+checkname (lowercase),
            // storing SeverityOrder so recurring findings that changed severity can be shown with the old severity.
            try
            {
                // The key is the lower-cased server, the role as stored and the lower-cased check
                // name. TryAdd keeps the severity of the first finding seen for each key.
                var prevMap = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var f in _previousRunFindings)
                {
                    var key = $"{f.Server.ToLowerInvariant()}|{f.Role}|{f.CheckName.ToLowerInvariant()}";
                    prevMap.TryAdd(key, f.SeverityOrder);
                }

                string path = dlg.FileName;
                var rows = _overviewFindings.Select(f =>
                {
                    // Accepted risks are looked up under a separate "OV|server|check" key. A match
                    // replaces the severity label with the risk-accepted label.
                    string prevKey = $"OV|{f.Server.ToLowerInvariant()}|{f.CheckName.ToLowerInvariant()}";
                    string severity = _acceptedRisks.ContainsKey(prevKey) ? "🛡 Risk Accepted" : f.SeverityLabel;
                    // Good and NA findings have static control text — resolve with faMode=true so they
                    // never get the ({0} fail-reason) suffix that fail mode uses.
                    var isGood = f.Severity is "Good" or "NA";
                    // A finding without a control ID gets empty control text.
                    var ctrlText = !string.IsNullOrEmpty(f.ControlId)
                        ? ControlTextService.GetText(f.ControlId, isGood, _ctrlTextVarMap) : "";
                    // The field order of this tuple is what the export service receives for each
                    // row. Finding and recommendation texts are resolved with their arguments
                    // before being stored.
                    return (severity,
                            f.Category, f.Server, f.Role, f.Section, f.CheckName,
                            f.ControlId,  
                            f.Source, ResolveFindingText(f.Finding, f.FindingArgs), ResolveFindingText(f.Recommendation, f.RecommendationArgs), f.ReferenceUrl, ctrlText);
                }).ToList();

                // These locals hold the same references as the fields rather than copies. Empty
                // collections are passed as null.
                var capturedStats = caStats;
                string tmpLogo   = GetOrgLogoTempPath();
                string? orgName  = AuditService.GetAppKv("OrgName", "");
                var allTplCopy   = _allTemplates.Count  > 0 ? _allTemplates  : null;
                var healthCopy   = _healthData.Count    > 0 ? _healthData    : null;
                var prevMapCopy  = prevMap.Count > 0 ? prevMap : null;
                string currCopy  = _currentAssessmentTime;
                string prevCopy  = _previousAssessmentTime;
                var servCopy     = BuildServerCollections();
                // Both the unactivated trial and trial-key licences count as demo mode for the export.
                bool isDemoMode  = _licenseStatus is AppSettings.LicenseStatus.Trial or AppSettings.LicenseStatus.TrialActivated;
                string orgCity     = AuditService.GetAppKv("OrgCity",     "") ?? "";
                string orgProvince = AuditService.GetAppKv("OrgProvince", "") ?? "";
                string orgCountry  = AuditService.GetAppKv("OrgCountry",  "") ?? "";
                // The export runs on the UI thread once the awaits have resumed. Any exception
                // from the row building above or from the export lands in the catch below.
                ExportService.ExportAssessmentOverviewToDocx(path, rows, capturedStats, tmpLogo, orgName, allTplCopy, healthCopy, prevMapCopy, currCopy, prevCopy, servCopy, isDemoMode, includedSections, includedSeverities, orgCity, orgProvince, orgCountry);
                MessageBox.Show(
                    Lang.T("Saved to:\n{0}", dlg.FileName),
                    Lang.T("Export Complete"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the save path is not reported.
                MessageBox.Show($"Export failed:\n{ex.Message}", "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns a dict of server collections from multiple sources:
        /// 1. Manually imported via Tools → Import Collector JSONs
        /// 2. Automatically saved to audit.db from live audit runs
        /// Manual imports take precedence over DB-sourced data.
        ///
        /// The Role is re-read from the current PkiRoles.json so that collector vs PKI
        /// server classification always reflects the latest scan configuration.
        /// </summary>
        private Dictionary<string, ServerCollectionData>? BuildServerCollections()
        {
            // Starts with the imported entries under a case-insensitive comparer, so TryAdd from
            // the stored scans never replaces them.
            var merged = new Dictionary<string, ServerCollectionData>(_importedCollections, StringComparer.OrdinalIgnoreCase);
            try
            {
                var dbData = AuditService.LoadLatestServerScanDataAll();
                foreach (var kv in dbData)
                    merged.TryAdd(kv.Key, kv.Value);   // don't overwrite manually imported
            }
            catch { }

            // Always apply the CURRENT role assignment from PkiRoles.json.
            // This ensures that if an operator promotes a collector server to a PKI role (or vice versa)
            // after the last audit run, the export reflects the change without requiring a new audit.
            try
            {
                // Role is assigned on the existing objects. Entries that came from the imported
                // dictionary therefore have their role changed there too. Servers absent from the
                // configuration, or mapped to a blank role, keep the role they had.
                var currentRoles = AppSettings.LoadPkiServers();
                foreach (var kv in merged)
                {
                    if (currentRoles.TryGetValue(kv.Key, out var currentRole)
                        && !string.IsNullOrWhiteSpace(currentRole))
                        kv.Value.Role = currentRole;
                }
            }
            catch { }

            // Returns null rather than an empty dictionary when neither source yielded any server.
            return merged.Count > 0 ? merged : null;
        }

        // A server's collection from one source: under its exact name, else under a key whose
        // short host name (before the first dot) is the same.
        private static ServerCollectionData? TryGetCollectionData(Dictionary<string, ServerCollectionData>? source, string server)
        {
            if (source is null || string.IsNullOrEmpty(server)) return null;
            if (source.TryGetValue(server, out var exact)) return exact;
            // The short name is the text before the first dot. "ca1" thus matches a key
            // "CA1.corp.local", and the first key in enumeration order with the same short name
            // wins.
            string Short(string s) => s.Contains('.') ? s[..s.IndexOf('.')] : s;
            var srvShort = Short(server);
            foreach (var kv in source)
                if (Short(kv.Key).Equals(srvShort, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        private ServerCollectionData? GetOfflineCollectionData(string server)
        {
            // Only servers flagged as offline collectors are looked up; every other server gets
            // null.
            if (!AppSettings.IsOfflineCollectorServer(server)) return null;
            var imported = TryGetCollectionData(_importedCollections, server);
            if (imported is not null) return imported;
            try
            {
                // Stored scans are reloaded on each call. A load failure falls through to the live
                // collections.
                var fromDb = TryGetCollectionData(AuditService.LoadLatestServerScanDataAll(), server);
                if (fromDb is not null) return fromDb;
            }
            catch { }
            return TryGetCollectionData(_liveServerCollections, server);
        }
    }
}
