/*
 * Turns the collected CA health records into a list of rated risk findings for the assessment. It
 * loops over each CA health record and grades the CA certificate lifetime, CRL and delta CRL
 * freshness, chain validity, AIA/CDP reachability, and CDP server and OCSP coverage against the
 * servers configured in PKI Servers. After the loop it adds hierarchy-wide findings: a single-tier
 * PKI, a single Enterprise CA, and self-signed Enterprise CAs found through LDAP. The local Add
 * helper shares the current server and role through captured variables, so the loop must set them
 * before any finding for that CA.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns an empty list when no health data exists, so none of the checks below run
        /// without at least one health record, including the hierarchy-wide ones after the loop.
        /// </summary>
        private List<PkiRiskFinding> GatherHealthDataFindings()
        {
            var findings = new List<PkiRiskFinding>();
            if (_healthData.Count == 0) return findings;

            // The map is keyed by server name with a role string as value; it is read both for
            // role labels and for finding CDP and OCSP servers.
            var pkiServers = AppSettings.LoadPkiServers();
            // The whole role value must equal "OCSP", ignoring case, for this flag to be set; it
            // only changes the severity and wording of the OCSP Responder finding.
            bool hasOcspConfigured = pkiServers.Values.Any(r => r.Equals("OCSP", StringComparison.OrdinalIgnoreCase));

            // These are captured by Add below and overwritten for each CA, so every per-CA finding
            // picks up the server and role of the record currently being processed.
            string srv = "", role = "";

            void Add(string risk, string sev, string issue, string detail, string fix)
            {
                // Only the issue title is translated here; callers pass detail and fix text
                // already run through Lang.T. Every finding added through this helper is tagged
                // with the "CA Health" source.
                findings.Add(new PkiRiskFinding(risk, sev, srv, role, Lang.T(issue), detail, fix, "CA Health"));
            }

            foreach (var h in _healthData)
            {
                srv = h.ServerName;
                // The configured role is kept only when it is exactly "Policy CA", "Enterprise
                // Root CA" or "Root CA" (case-sensitive). Any other configured value, or a server
                // missing from the map, falls back to the record's IsRootCA flag, for example a
                // configured "OCSP" on a non-root CA becomes "Issuing CA".
                role = pkiServers.TryGetValue(srv, out var r) ? r switch {
                    "Policy CA" => "Policy CA", "Enterprise Root CA" => "Enterprise Root CA", "Root CA" => "Root CA",
                    _ => h.IsRootCA ? "Root CA" : "Issuing CA"
                } : h.IsRootCA ? "Root CA" : "Issuing CA";

                // An error on the record means the CA could not be polled. Only the connectivity
                // finding is raised, and the continue skips every other check, because the
                // remaining fields were not filled.
                if (!string.IsNullOrEmpty(h.Error))
                {
                    Add("Health", "Critical", "CA Connectivity",
                        Lang.T("CA '{0}' is unreachable: {1}", h.CAName, h.Error),
                        Lang.T("Verify CertSvc is running, network connectivity, and firewall rules."));
                    continue;
                }

                // CA certificate expiry
                double caDaysLeft = h.CACertNotAfter.HasValue
                    ? (h.CACertNotAfter.Value - DateTime.Now).TotalDays : h.CACertDaysLeft;
                // Both values prefer the live NotAfter date over the stored CACertDaysLeft
                // snapshot; without a NotAfter the message shows "unknown" while the stored day
                // count is still used.
                string expiryStr = h.CACertNotAfter.HasValue
                    ? h.CACertNotAfter.Value.ToString("yyyy-MM-dd HH:mm") : "unknown";
                // Percentage of the certificate lifetime already used. Example: a certificate
                // valid for 1,825 days that was issued 1,200 days ago gives 1200 / 1825 * 100 ≈
                // 65.8%. It falls back to the stored CACertLifePct when either date is missing.
                double lifePct = h.CACertNotBefore.HasValue && h.CACertNotAfter.HasValue
                    ? (DateTime.Now - h.CACertNotBefore.Value).TotalDays /
                      (h.CACertNotAfter.Value - h.CACertNotBefore.Value).TotalDays * 100
                    : h.CACertLifePct;

                // Find longest published template validity for this CA
                int caValidityDays = _allTemplates
                    .Where(t => !string.IsNullOrEmpty(t.PublishedOn) &&
                                t.PublishedOn.Split(',').Any(n => n.Trim().Equals(h.CAName, StringComparison.OrdinalIgnoreCase) ||
                                                                    h.CAName.StartsWith(n.Trim(), StringComparison.OrdinalIgnoreCase)))
                    .Select(t => {
                        // Only templates whose comma-separated PublishedOn contains a name equal
                        // to this CA's name, or a prefix of it, are counted. Validity text is
                        // parsed as "<number> <unit>" with 365-day years and 30-day months, so "2
                        // years" gives 730 and "6 months" gives 180. Unparseable or non-positive
                        // values give 0, and DefaultIfEmpty makes Max return 0 when no template
                        // matches.
                        var parts = (t.ValidityPeriod ?? "").Split(' ');
                        if (parts.Length < 2 || !int.TryParse(parts[0], out int n) || n <= 0) return 0;
                        string unit = parts[1].ToLowerInvariant();
                        return unit.StartsWith("year") ? n * 365 : unit.StartsWith("month") ? n * 30 : unit.StartsWith("week") ? n * 7 : unit.StartsWith("day") ? n : 0;
                    }).DefaultIfEmpty(0).Max();
                // The note is left empty when no matching template produced a positive validity,
                // so the messages then carry no template comparison.
                string validityNote = caValidityDays > 0 ? $" Longest published template validity: {caValidityDays} days." : "";

                // The branches are checked in order and the first match wins. Example: 200 days
                // left with a 730-day template gives High even though the certificate may be under
                // 50% used. With 1,000 days left, a 730-day template and 60% used, the result is
                // Moderate. The template comparison is skipped when caValidityDays is 0.
                if (caDaysLeft <= 0)
                    Add("Health", "Critical", "CA Cert",
                        Lang.T("CA cert for '{0}' has EXPIRED (expired {1}).", h.CAName, expiryStr),
                        Lang.T("CA cert is expired — CRL signing, certificate issuance, and service continuity are at risk. Renew immediately."));
                else if (caDaysLeft < 30)
                    Add("Health", "Critical", "CA Cert",
                        Lang.T("CA cert for '{0}' expires in {1:F1} day(s) ({2}).", h.CAName, caDaysLeft, expiryStr),
                        Lang.T("Renew the CA certificate immediately to avoid service interruption."));
                else if (caValidityDays > 0 && caDaysLeft < caValidityDays)
                    Add("Health", "High", "CA Cert",
                        Lang.T("CA cert for '{0}' has {1:F0} days remaining ({2}), which is less than the longest published template validity of {3} days. Auto-enrolled certificates are silently issued with a validity period truncated to the CA's remaining lifetime — shorter than the template specifies. Manual certificate requests that specify a term exceeding the CA's remaining validity will fail outright.", h.CAName, caDaysLeft, expiryStr, caValidityDays),
                        Lang.T("Renew the CA certificate to restore full template validity periods. Until renewed, review all issued certificates for unexpected early expiry and communicate the shortened validity to certificate consumers. Reference: NIST SP 800-57."));
                else if (lifePct >= 50)
                    Add("Health", "Moderate", "CA Cert",
                        Lang.T("CA cert for '{0}' is past 50% of its lifetime — {1:F0} days remaining (expires {2}).", h.CAName, caDaysLeft, expiryStr) + validityNote,
                        Lang.T("Plan CA certificate renewal. When remaining lifetime drops below the longest published template validity period, auto-enrollment will silently shorten issued certificates and manual requests for the full validity will begin to fail."));
                else
                    Add("Health", "Good", "CA Cert",
                        Lang.T("CA cert for '{0}' has {1:F0} days remaining ({2}% of lifetime left, expires {3}). Remaining CA lifetime exceeds the longest published template validity", h.CAName, caDaysLeft, (int)(100 - lifePct), expiryStr) + validityNote.TrimStart(),
                        "");

                // CRL expiry
                double crlDaysLeft2 = h.CRLExpiry.HasValue ? (h.CRLExpiry.Value - DateTime.Now).TotalDays : h.CRLDaysLeft;
                // No CRL finding is produced when there is neither an expiry date nor a non-zero
                // stored day count.
                if (h.CRLExpiry.HasValue || h.CRLDaysLeft != 0)
                {
                    // Root and issuing CAs use the same thresholds (expired, under 3 days, under 7
                    // days) but different severities.
                    if (h.IsRootCA)
                    {
                        // Example: 2.5 days left gives Critical for a root CA but only
                        // Informational in the issuing-CA branch below.
                        if (crlDaysLeft2 <= 0)
                            Add("Health", "Critical", "CRL Validity",
                                Lang.T("CRL for '{0}' has EXPIRED (was valid until {1:yyyy-MM-dd HH:mm}).", h.CAName, h.CRLExpiry),
                                Lang.T("Publish a new CRL immediately: certutil -crl. An expired CRL causes all certs to appear revoked."));
                        else if (crlDaysLeft2 < 3)
                            Add("Health", "Critical", "CRL Validity",
                                Lang.T("CRL expires in {0:F1} day(s) ({1:yyyy-MM-dd HH:mm}).", crlDaysLeft2, h.CRLExpiry),
                                Lang.T("Publish a new CRL now: certutil -crl."));
                        else if (crlDaysLeft2 < 7)
                            Add("Health", "High", "CRL Validity",
                                Lang.T("CRL expires in {0:F0} days ({1:yyyy-MM-dd}).", crlDaysLeft2, h.CRLExpiry),
                                Lang.T("Publish a fresh CRL soon to avoid service disruption."));
                        else
                            Add("Health", "Good", "CRL Validity",
                                Lang.T("CRL is valid for {0:F0} more days (expires {1:yyyy-MM-dd}).", crlDaysLeft2, h.CRLExpiry), "");
                    }
                    else
                    {
                        // Issuing CA: CRL renewal is automated, so findings are rated lower
                        if (crlDaysLeft2 <= 0)
                            Add("Health", "Moderate", "CRL Validity",
                                Lang.T("CRL for '{0}' has EXPIRED (was valid until {1:yyyy-MM-dd HH:mm}).", h.CAName, h.CRLExpiry),
                                Lang.T("Automated renewal should publish a new CRL shortly. Verify CertSvc is running: certutil -crl."));
                        else if (crlDaysLeft2 < 3)
                            Add("Health", "Informational", "CRL Validity",
                                Lang.T("CRL expires in {0:F1} day(s) ({1:yyyy-MM-dd HH:mm}).", crlDaysLeft2, h.CRLExpiry),
                                Lang.T("Automated renewal is expected. Verify CertSvc is healthy if this persists."));
                        else if (crlDaysLeft2 < 7)
                            Add("Health", "Informational", "CRL Validity",
                                Lang.T("CRL expires in {0:F0} days ({1:yyyy-MM-dd}).", crlDaysLeft2, h.CRLExpiry),
                                Lang.T("Within automated renewal window — no action needed unless CertSvc is stopped."));
                        else
                            Add("Health", "Good", "CRL Validity",
                                Lang.T("CRL is valid for {0:F0} more days (expires {1:yyyy-MM-dd}).", crlDaysLeft2, h.CRLExpiry), "");
                    }
                }

                // Delta CRL
                double deltaDaysLeft = h.DeltaCRLExpiry.HasValue ? (h.DeltaCRLExpiry.Value - DateTime.Now).TotalDays : h.DeltaCRLDaysLeft;
                // The delta check runs only when a delta expiry is known or the stored delta day
                // count is positive.
                if (h.DeltaCRLDaysLeft > 0 || h.DeltaCRLExpiry.HasValue)
                {
                    // Thresholds are 1 and 2 days. Example: 1.5 days left gives Moderate for a
                    // root CA and Informational for an issuing CA. Anything at or above 2 days is
                    // Good for both.
                    if (deltaDaysLeft < 1)
                        Add("Health", h.IsRootCA ? "High" : "Informational", "Delta CRL",
                            Lang.T("Delta CRL for '{0}' has expired ({1:yyyy-MM-dd HH:mm}).", h.CAName, h.DeltaCRLExpiry),
                            Lang.T("Publish a new delta CRL: certutil -crl."));
                    else if (deltaDaysLeft < 2)
                        Add("Health", h.IsRootCA ? "Moderate" : "Informational", "Delta CRL",
                            Lang.T("Delta CRL expires in under {0:F1} day(s) ({1:yyyy-MM-dd HH:mm}).", deltaDaysLeft, h.DeltaCRLExpiry),
                            Lang.T("Publish a new delta CRL soon."));
                    else
                        Add("Health", "Good", "Delta CRL",
                            Lang.T("Delta CRL is valid for {0:F0} days.", deltaDaysLeft), "");
                }

                // Chain validity
                if (!h.ChainValid)
                    Add("Health", "Critical", "Certificate Chain",
                        Lang.T("Chain is INVALID for '{0}': {1}", h.CAName, h.ChainError),
                        Lang.T("Resolve chain errors immediately. Clients will reject all certs issued by this CA."));
                else
                    Add("Health", "Good", "Certificate Chain",
                        Lang.T("Certificate chain is valid for '{0}'.", h.CAName), "");

                // AIA reachability
                var aiaFailures = h.AIAUrls.Where(u => !u.TCPReachable).ToList();
                // Both lists rely only on each URL's TCPReachable flag that was recorded during
                // collection. No network test is made here.
                var cdpFailures = h.CDPUrls.Where(u => !u.TCPReachable).ToList();
                // A CA with no AIA URLs gets no AIA finding at all, neither failure nor Good. The
                // same holds for CDP below.
                if (aiaFailures.Count > 0)
                    Add("Health", "High", "AIA Reachability",
                        Lang.T("{0} AIA URL(s) unreachable: {1}", aiaFailures.Count, string.Join(", ", aiaFailures.Select(u => u.Url))),
                        Lang.T("Ensure AIA distribution points are publicly accessible. Unreachable AIA breaks OCSP stapling and chain building."));
                else if (h.AIAUrls.Count > 0)
                    Add("Health", "Good", "AIA Reachability",
                        Lang.T("All {0} AIA URL(s) reachable.", h.AIAUrls.Count), "");

                // Evaluated independently of the AIA result, so one CA can get both a failed AIA
                // and a failed CDP finding.
                if (cdpFailures.Count > 0)
                    Add("Health", "High", "CDP Reachability",
                        Lang.T("{0} CDP URL(s) unreachable: {1}", cdpFailures.Count, string.Join(", ", cdpFailures.Select(u => u.Url))),
                        Lang.T("Ensure CRL Distribution Points are publicly accessible. Unreachable CDP prevents revocation checking."));
                else if (h.CDPUrls.Count > 0)
                    Add("Health", "Good", "CDP Reachability",
                        Lang.T("All {0} CDP URL(s) reachable.", h.CDPUrls.Count), "");

                // CDP server evaluation — checks whether the hosts of stamped HTTP CDP URLs
                // match a server configured with the CDP role, by name or by resolved address.
                var httpCdpUrls = h.StampedCDPUrls.Where(u =>
                    u.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    u.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToList();
                // The CDP server check applies only to CAs that stamp at least one http or https
                // CDP URL; LDAP or file CDP URLs are ignored.
                if (httpCdpUrls.Count > 0)
                {
                    // Names of configured servers whose role value AppSettings.HasRole reports as
                    // carrying the CDP role.
                    var knownCdpServers = pkiServers
                        .Where(kv => AppSettings.HasRole(kv.Value, "CDP"))
                        .Select(kv => kv.Key)
                        .ToList();
                    // Hosts are lowercased and de-duplicated. URLs that Uri cannot parse yield an
                    // empty host and are dropped.
                    var cdpHosts = httpCdpUrls
                        .Select(u => { try { return new Uri(u.Url).Host.ToLowerInvariant(); } catch { return ""; } })
                        .Where(x => !string.IsNullOrEmpty(x))
                        .Distinct()
                        .ToList();

                    // Stays false when no CDP server is configured or no host could be parsed,
                    // which leads to the Moderate finding below.
                    bool cdpServerAssessed = false;
                    // Without both a configured CDP server and a parsed host there is nothing to
                    // compare, so DNS lookups are skipped.
                    if (knownCdpServers.Count > 0 && cdpHosts.Count > 0)
                    {
                        // Build known-server name/IP sets for matching
                        var knownLower = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // knownLower holds resolved IP address strings; knownShort holds each
                        // server's full lowercase name plus its first label. For example
                        // "cdp01.corp.local" adds both "cdp01.corp.local" and "cdp01".
                        var knownShort = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var cdpServerName in knownCdpServers)
                        {
                            knownShort.Add(cdpServerName.ToLowerInvariant());
                            int dot = cdpServerName.IndexOf('.');
                            // A name without a dot, or one starting with a dot, adds only the full
                            // name.
                            if (dot > 0) knownShort.Add(cdpServerName.Substring(0, dot).ToLowerInvariant());
                            // Resolution failures are swallowed, so a configured server that does
                            // not resolve can still match by name but never by address.
                            try { foreach (var ip in System.Net.Dns.GetHostAddresses(cdpServerName)) knownLower.Add(ip.ToString()); }
                            catch { }
                        }
                        foreach (var cdpHost in cdpHosts)
                        {
                            // Name matching is tried before DNS. A host matches on its full name
                            // or on its first label, so "cdp01.other.net" matches a configured
                            // "cdp01.corp.local".
                            if (knownShort.Contains(cdpHost) || knownShort.Contains(cdpHost.Split('.')[0]))
                            { cdpServerAssessed = true; break; }
                            // Matching falls back to comparing the host's resolved addresses with
                            // the configured servers' addresses. Lookup errors count as no match
                            // for this host.
                            try { foreach (var ip in System.Net.Dns.GetHostAddresses(cdpHost))
                                if (knownLower.Contains(ip.ToString())) { cdpServerAssessed = true; break; } }
                            catch { }
                            // The break inside the address loop leaves only that loop. This second
                            // check stops the host loop once any host has matched.
                            if (cdpServerAssessed) break;
                        }
                    }

                    // A single matching host is enough to mark the CA assessed. The message lists
                    // every parsed host, not only the ones that failed to match.
                    if (!cdpServerAssessed)
                    {
                        string cdpHostsStr = string.Join(", ", cdpHosts);
                        Add("Security", "Moderate", "CDP Server Not Evaluated",
                            Lang.T("CA '{0}' stamps HTTP CDP URL(s) on issued certificates (host(s): {1}), but no matching server with the CDP role is configured in PKI Servers — or the hostname could not be resolved to a known CDP server. CDP-specific controls (CRL file presence, double escaping, IIS service state) have not been evaluated for this distribution point.", h.CAName, cdpHostsStr),
                            Lang.T("Add the CDP server to PKI Servers with the CDP role, or run the External Collector (LordalinCollection.exe) directly on the server that hosts {0} and import the resulting collection file. This will allow CDP-specific assessment controls to evaluate the CRL distribution point configuration.", cdpHostsStr));
                    }
                    else
                    {
                        // The positive outcome reuses the same issue title with a Good severity.
                        Add("Security", "Good", "CDP Server Not Evaluated",
                            Lang.T("HTTP CDP URL(s) stamped by CA '{0}' resolve to a server that is configured in PKI Servers with the CDP role. CDP controls will be evaluated for this distribution point.", h.CAName), "");
                    }
                }

                // OCSP in stamped AIA: flag if an OCSP server is configured but not referenced in the AIA,
                // or if not configured at all (informational — CDP is the primary revocation path).
                bool aiaHasOcsp = h.StampedAIAUrls.Any(u => u.Url.Contains("ocsp", StringComparison.OrdinalIgnoreCase) ||
                    (u.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                     !u.Url.EndsWith(".crt", StringComparison.OrdinalIgnoreCase) &&
                     !u.Url.EndsWith(".cer", StringComparison.OrdinalIgnoreCase)));
                if (!h.IsRootCA && h.StampedAIAUrls.Count > 0 && !aiaHasOcsp)
                {
                    Add("Security", hasOcspConfigured ? "Moderate" : "Informational", "OCSP Responder",
                        hasOcspConfigured
                            ? Lang.T("No OCSP responder URL found in stamped AIA for '{0}' — an OCSP server is configured in PKI Servers but not referenced in the CA's AIA extension.", h.CAName)
                            : Lang.T("OCSP-based revocation is not configured for CA '{0}'. Revocation checking relies on CRL Distribution Points (CDP).", h.CAName),
                        hasOcspConfigured
                            ? Lang.T("Add the OCSP URL to the CA AIA extension (certsrv.msc → CA Properties → Extensions → AIA) so that issued certificates reference the Online Responder.")
                            : Lang.T("OCSP is optional. If your organization's PKI design requires online revocation checking (e.g. for short-lived certificates or compliance mandates), deploy the Online Responder role and add an OCSP URL to the CA AIA extension. No action is needed if CDP-based CRL checking meets your requirements."));
                }
                else if (!h.IsRootCA && aiaHasOcsp)
                {
                    // Reached only for non-root CAs whose stamped AIA passed the OCSP test above.
                    Add("Security", "Good", "OCSP Responder",
                        Lang.T("OCSP responder URL is present in stamped AIA for '{0}'.", h.CAName), "");
                }

                // Root CA online
                if (h.IsRootCA && !h.DiscoveredViaChain)
                    Add("Security", "High", "Root CA Online",
                        Lang.T("Root CA '{0}' appears to be network-accessible (discovered via direct health poll, not solely via chain walking). An online root CA is a prime target for private key theft — compromise forces a complete PKI rebuild.", h.CAName),
                        Lang.T("Disconnect the Root CA from the network (air-gap) except during certificate or CRL signing operations. Store the root private key in a FIPS 140-2 Level 3+ HSM. Reference: Certified Pre-Owned — PKI Architecture Flaws (SpecterOps 2021); NIST SP 800-57 §5.3.3; Microsoft PKI Design Guide."));
            }

            // Single-tier check — only fires when health data was collected (CA was found by other options)
            bool hasRootCaInHealth = _healthData.Any(h => h.IsRootCA);
            // Both flags come from the full health list, so one issuing CA anywhere in the data
            // stops the single-tier finding.
            bool hasIssuingCaInHealth = _healthData.Any(h => !h.IsRootCA);
            // Built directly rather than through Add, because srv and role still hold the last
            // loop record's values; this finding uses fixed server and role labels instead.
            if (hasRootCaInHealth && !hasIssuingCaInHealth)
            {
                findings.Add(new PkiRiskFinding(
                    "Security", "High",
                    "Active Directory", "Root CA",
                    Lang.T("Single-Tier PKI Architecture"),
                    Lang.T("No dedicated issuing (subordinate) CA was detected — all certificates appear to be issued directly from the Root CA. This exposes the root signing key to online enrollment risk and eliminates the separation of concerns between the trust anchor and day-to-day issuance."),
                    Lang.T("Implement a two-tier PKI hierarchy: deploy an online Issuing CA subordinate to an offline Root CA. The Root CA should only sign Issuing CA certificates and CRLs, then be taken offline. Reference: Certified Pre-Owned — PKI Architecture Flaws (SpecterOps 2021); NIST SP 800-57 §5.3.3; Microsoft PKI Design Guide."),
                    "CA Health"));
            }

            // Redundancy / single point of failure — only when health data is collected (CA discovered via other options)
            if (_caList.Count == 1)
            {
                // Fires when exactly one CA is in _caList, which is separate from the health
                // records. The server and CA names come from that one entry.
                findings.Add(new PkiRiskFinding(
                    "Security", "Moderate",
                    _caList[0].ServerName, "Issuing CA",
                    Lang.T("Single Enterprise CA"),
                    Lang.T("Only one Enterprise CA ('{0}') is registered in Active Directory. A single CA provides no redundancy — if it becomes unavailable due to hardware failure, planned maintenance, or a security incident, all automated certificate enrolment will halt until the CA is restored.", _caList[0].CAName),
                    Lang.T("Deploy a second Enterprise CA joined to the same hierarchy and publish the same templates. Configure client auto-enrolment to target both CAs (multiple CAs with the same templates appear as a fault-tolerant pool to AUTOENROLL). Reference: Microsoft PKI Best Practices — Enterprise CA High Availability; NIST SP 800-57 §5.3.3."),
                    "LDAP / AD"));
            }

            // Enterprise Root CA detection — flag each Enterprise CA registered in AD whose
            // certificate is self-signed.
            try
            {
                // Each returned name produces its own High finding. If the LDAP call or the
                // enumeration throws, findings already added are kept and the rest are skipped
                // silently.
                var enterpriseRootCaNames = LdapService.GetEnterpriseRootCaNames();
                foreach (var caName in enterpriseRootCaNames)
                {
                    findings.Add(new PkiRiskFinding(
                        "Security", "High",
                        caName, "Root CA",
                        Lang.T("Enterprise Root CA Active") + " — " + caName,
                        Lang.T("'{0}' is registered as an Enterprise CA in Active Directory Enrolment Services and its certificate is self-signed, identifying it as a root CA. Root CAs should be offline (air-gapped) — an online root CA exposes its private signing key to network-based attacks. Compromise of the root key requires revoking all subordinate CAs and rebuilding the entire PKI hierarchy.", caName),
                        Lang.T("Decommission or demote this CA from the Enterprise role. Stand up a proper two-tier hierarchy: offline Root CA → online Issuing CA. If this CA must remain, immediately isolate it from the network except during scheduled CRL signing windows. Reference: Certified Pre-Owned — PKI Architecture Flaws (SpecterOps 2021); NIST SP 800-57 §5.3.3; Microsoft PKI Design Guide."),
                        "LDAP / AD"));
                }
            }
            catch { /* best-effort — LDAP may be unavailable; do not block the assessment */ }

            // Order of the list: per-CA findings in health-data order, then single-tier, single-CA
            // and Enterprise Root CA findings.
            return findings;
        }
    }
}
