/*
 * Builds the Group Policy part of the PKI risk assessment as lists of PkiRiskFinding values. It
 * checks whether any GPO disables EFS, whether auto-enrollment settings sit outside the Default
 * Domain Policy, the age, issuer and placement of certificates carried in GPO settings, and which
 * domains the GPO scan could not reach. The gatherers take GPO data that the caller has already
 * fetched and each returns its own new list. When that data is empty, the GPO gatherers emit
 * Informational "could not be evaluated" findings instead of a verdict. Certificate blobs are
 * unwrapped by ExtractCertDerStatic before X509Certificate2 parses them, and the CRL helpers walk
 * DER tag-length bytes by hand to read a CRL's issuer name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── Control framework (static helpers) ───────────────────────────────

        // EFS not disabled by Group Policy
        private static List<PkiRiskFinding> GatherGpoEfsFindings(List<GpoService.GpoInfo> cachedGpos)
        {
            // The list is returned even when the try body throws, so a failure partway yields
            // whatever findings were already added, or an empty list, never an exception.
            var findings = new List<PkiRiskFinding>();
            try
            {
                // The caller's cached GPO list is preferred; a null or empty cache falls back to a
                // fresh ScanForPkiGposOnly call so the control can still be evaluated.
                var gpos = cachedGpos != null && cachedGpos.Count > 0
                    ? cachedGpos
                    : GpoService.ScanForPkiGposOnly(null);

                // With no GPOs at all the control is reported as Informational rather than as Good
                // or Moderate, because absence of data proves nothing about EFS.
                if (gpos.Count == 0)
                {
                    findings.Add(new PkiRiskFinding(
                        "Security", "Informational", "Group Policy", "GPO",
                        Lang.T("EFS Not Disabled by Group Policy"),
                        Lang.T("GPO data was not available — this control could not be evaluated. Run the assessment after a successful GPO scan to obtain a result."),
                        "", "Group Policy"));
                    return findings;
                }

                // A single disabling GPO anywhere in the list is enough for the Good result; no
                // per-GPO scope or link check is made here.
                if (GpoService.IsEfsDisabledByAnyGpo(gpos))
                {
                    // Good findings pass an empty remediation string; only the Moderate branch
                    // carries remediation text.
                    findings.Add(new PkiRiskFinding(
                        "Security", "Good", "Group Policy", "GPO",
                        Lang.T("EFS Not Disabled by Group Policy"),
                        Lang.T("A Group Policy Object explicitly disables the Encrypting File System (EFS) (EfsConfiguration = 1). EFS cannot be used to encrypt files on domain-joined machines in scope of that policy."),
                        "", "Group Policy"));
                }
                else
                {
                    // Moderate is the default outcome whenever GPO data exists but no GPO was
                    // found disabling EFS.
                    findings.Add(new PkiRiskFinding(
                        "Security", "Moderate", "Group Policy", "GPO",
                        Lang.T("EFS Not Disabled by Group Policy"),
                        Lang.T("No Group Policy Object was found that explicitly disables the Encrypting File System (EFS). EFS is enabled by default on all Windows machines joined to a domain. If EFS is not an officially supported and managed service in this environment, users may inadvertently encrypt files — resulting in permanent data loss if their certificate or private key becomes unavailable. An attacker with local access can also use EFS to encrypt files and lock administrators out of data on a compromised host."),
                        Lang.T("Determine whether EFS is an officially supported enterprise service:\r\n  • If EFS is NOT used: disable it via Group Policy. Navigate to Computer Configuration → Windows Settings → Security Settings → Public Key Policies → Encrypting File System, set the policy to 'Do not allow'. This sets HKLM\\Software\\Policies\\Microsoft\\Windows NT\\EFS → EfsConfiguration = 1 on all machines in scope.\r\n  • If EFS IS used: formally document EFS as a supported service, configure EFS Data Recovery Agents (DRAs) via Group Policy for all domains, ensure DRA certificates are archived and recoverable, and restrict EFS use to designated file shares and users."),
                        "Group Policy"));
                }
            }
            catch { }
            // Callers always get a non-null list: exactly one finding on normal paths, possibly
            // none if an exception was swallowed.
            return findings;
        }

        // Auto-Enrollment outside Default Domain Policy — Moderate
        private static bool IsAutoEnrollSetting(GpoService.GpoPkiSetting s) =>
            s.Category.Contains("Auto", StringComparison.OrdinalIgnoreCase) ||
            s.Setting.Contains("AutoEnroll", StringComparison.OrdinalIgnoreCase) ||
            s.Setting.Contains("Auto-Enroll", StringComparison.OrdinalIgnoreCase) ||
            s.Setting.Equals("AEPolicy", StringComparison.OrdinalIgnoreCase) ||
            s.KeyPath.Contains("AutoEnrollment", StringComparison.OrdinalIgnoreCase) ||
            s.KeyPath.Contains("CertSvcClient", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reports a Moderate finding for every non-DDP GPO that holds a setting matching
        /// IsAutoEnrollSetting; if none do, one summary finding is Good or Moderate depending on
        /// whether the DDP itself has such settings. A null dictionary throws at the first Count
        /// and is swallowed, giving an empty list.
        /// </summary>
        private static List<PkiRiskFinding> GatherGpoAutoEnrollFindings(
            IReadOnlyDictionary<GpoService.GpoInfo,
                List<GpoService.GpoPkiSetting>> prefetchedSettings)
        {
            // Findings are only ever appended, so the later Count == 0 test means no non-DDP GPO
            // was flagged.
            var findings = new List<PkiRiskFinding>();
            try
            {
                // An empty prefetch means the GPO scan produced nothing, so the control is marked
                // as not evaluable instead of falling through to the "nothing configured" Moderate
                // result.
                if (prefetchedSettings.Count == 0)
                {
                    findings.Add(new PkiRiskFinding(
                        "Security", "Informational", "Active Directory", "GPO",
                        Lang.T("Auto-Enrollment outside Default Domain Policy"),
                        Lang.T("GPO data was not available — this control could not be evaluated. Run the assessment after a successful GPO scan to obtain a result."),
                        "", "Group Policy"));
                    return findings;
                }

                // Only read after the loop, and only when no non-DDP GPO was flagged; otherwise
                // DDP content does not affect the output.
                bool ddpHasAutoEnroll = false;

                // Dictionary entries are deconstructed into GPO and its settings; ordering of
                // findings follows the dictionary's enumeration order.
                foreach (var (gpo, settings) in prefetchedSettings)
                {
                    // A GPO counts as the Default Domain Policy if its Guid contains the
                    // well-known DDP GUID or its trimmed name contains "Default Domain Policy";
                    // the Contains test also matches names such as "Default Domain Policy - Copy".
                    bool isDdp = gpo.Guid.IndexOf("31B2F340-016D-11D2-945F-00C04FB984F9",
                                     StringComparison.OrdinalIgnoreCase) >= 0
                              || gpo.Name.Trim().Equals("Default Domain Policy",
                                     StringComparison.OrdinalIgnoreCase)
                              || gpo.Name.Trim().Contains("Default Domain Policy",
                                     StringComparison.OrdinalIgnoreCase);

                    // DDP settings are never reported as misplaced; they only feed the final
                    // Good/Moderate choice, and continue skips the per-GPO reporting.
                    if (isDdp)
                    {
                        if (settings.Any(IsAutoEnrollSetting))
                            ddpHasAutoEnroll = true;
                        continue;
                    }

                    // Per-GPO try so one malformed settings list loses only that GPO's finding,
                    // not the whole control.
                    try
                    {
                        var autoEnrollSettings = settings.Where(IsAutoEnrollSetting).ToList();
                        // GPOs without any matching setting produce nothing and do not affect
                        // ddpHasAutoEnroll.
                        if (autoEnrollSettings.Count == 0) continue;

                        // Builds the "{1}" text; Distinct collapses repeats, e.g. AEPolicy in
                        // Computer scope listed twice gives a single "AEPolicy (Computer)".
                        string details = string.Join(", ",
                            autoEnrollSettings.Select(s => $"{s.Setting} ({s.Scope})").Distinct());

                        // The scope column uses the GPO's domain when known and "Active Directory"
                        // when the domain string is empty.
                        findings.Add(new PkiRiskFinding(
                            "Security", "Moderate",
                            gpo.Domain.Length > 0 ? gpo.Domain : "Active Directory",
                            "GPO",
                            Lang.T("Auto-Enrollment outside Default Domain Policy"),
                            Lang.T("GPO \"{0}\" contains auto-enrollment settings ({1}) outside the Default Domain Policy ({{31B2F340-016D-11D2-945F-00C04FB984F9}}). Certificate issuance should be governed by template permissions (Enroll / AutoEnroll ACEs), not by configuring auto-enrollment in multiple arbitrary locations across the GPO hierarchy. Scattered settings significantly complicate migrations, break troubleshooting, and can cause unexpected certificate issuance or failures when GPOs are moved, filtered, or renamed.", gpo.Name, details),
                            Lang.T("Remove auto-enrollment settings from all GPOs except the Default Domain Policy. Control per-population auto-enrollment through AutoEnroll ACEs on certificate templates (grant AutoEnroll permission to the appropriate security groups). Registry path: HKLM\\Software\\Policies\\Microsoft\\Cryptography\\AutoEnrollment → AEPolicy"),
                            "Group Policy"));
                    }
                    catch { }
                }

                // Reached only when no non-DDP GPO was flagged, including the case where flagged
                // GPOs all threw inside their own try and were skipped.
                if (findings.Count == 0)
                {
                    if (ddpHasAutoEnroll)
                        findings.Add(new PkiRiskFinding(
                            "Security", "Good", "Active Directory", "GPO",
                            Lang.T("Auto-Enrollment outside Default Domain Policy"),
                            Lang.T("Auto-enrollment is correctly configured in the Default Domain Policy ({31B2F340-016D-11D2-945F-00C04FB984F9}) and no other GPOs contain auto-enrollment settings. Certificate issuance is governed by template permissions as expected."),
                            "", "Group Policy"));
                    else
                        findings.Add(new PkiRiskFinding(
                            "Security", "Moderate", "Active Directory", "GPO",
                            Lang.T("Auto-Enrollment outside Default Domain Policy"),
                            Lang.T("No auto-enrollment settings were found in the Default Domain Policy ({31B2F340-016D-11D2-945F-00C04FB984F9}) or any other GPO. Without auto-enrollment configured in the Default Domain Policy, certificate auto-enrollment will not function for domain members. This may be intentional if auto-enrollment is disabled by design, but is unusual in a PKI environment."),
                            Lang.T("Configure auto-enrollment in the Default Domain Policy: Computer Configuration → Policies → Windows Settings → Security Settings → Public Key Policies → Certificate Services Client – Auto-Enrollment. Set the configuration model to 'Enabled' and configure the desired options."),
                            "Group Policy"));
                }
            }
            catch { }
            // Returns either the per-GPO Moderate findings or exactly one summary finding, or an
            // empty list after a swallowed exception.
            return findings;
        }

        // Expired certs (Low) + unknown-origin certs (Low)
        // Certs outside DDP (Moderate) + non-assessed-CA certs (High)
        private static List<PkiRiskFinding> GatherGpoCertQualityFindings(
            IReadOnlyDictionary<GpoService.GpoInfo,
                List<GpoService.GpoPkiSetting>> prefetchedSettings,
            IReadOnlyList<string> assessedCaNames)
        {
            // Covers four controls; each can yield one finding per GPO, and any control that found
            // nothing gets one Good (or Informational) finding at the end, so all four always
            // appear on a normal run.
            var findings = new List<PkiRiskFinding>();
            try
            {
                if (prefetchedSettings.Count == 0)
                {
                    // Emits one Informational finding per control title so the report still lists
                    // all four controls when GPO data is missing.
                    foreach (var t in new[] {
                        "GPO Expired Certificate in Trust Distribution",
                        "GPO Unknown-Origin Certificate in Trust Distribution",
                        "GPO Certificate Distribution Outside Default Domain Policy",
                        "GPO Non-Assessed-CA Certificate in Trust Distribution" })
                    {
                        findings.Add(new PkiRiskFinding(
                            "Health", "Informational", "Active Directory", "GPO",
                            Lang.T(t),
                            Lang.T("GPO data was not available — this control could not be evaluated. Run the assessment after a successful GPO scan to obtain a result."),
                            "", "Group Policy"));
                    }
                    return findings;
                }

                // Each flag flips to true the first time any GPO produces a finding in its
                // category; the Good confirmations below are emitted only for flags still false.
                bool expiredHandled = false, unknownorHandled = false, outsideDdpHandled = false, nonAssessedHandled = false;

                // Each GPO is processed independently; its own try/catch keeps one bad GPO from
                // suppressing findings for the others.
                foreach (var (gpo, settings) in prefetchedSettings)
                {
                    try
                    {
                        // Only examine settings that carry raw certificate data
                        var certSettings = settings
                            .Where(s => s.RawData != null)
                            .ToList();
                        // GPOs whose settings carry no RawData are skipped entirely, so they can
                        // never be reported as distributing certificates outside the DDP.
                        if (certSettings.Count == 0) continue;

                        // Per-GPO accumulators, so each GPO gets at most one expired and one
                        // unknown-origin finding listing all of its offending certificates.
                        var expiredFound  = new List<string>();
                        var unknownOrgFound = new List<string>();

                        // baseDomain is the second-to-last label of the domain name. For
                        // "corp.example.com" it is "example", so any issuer containing "example"
                        // counts as recognized.
                        string baseDomain = gpo.Domain.Contains('.')
                            ? gpo.Domain.Split('.')[^2]
                            : gpo.Domain;

                        // First pass: classifies each certificate as expired or, if still valid,
                        // checks its issuer against the domain and the public CA list.
                        foreach (var cs in certSettings)
                        {
                            try
                            {
                                // Extract DER bytes (unwrap GP registry envelope if present)
                                byte[] derBytes = ExtractCertDerStatic(cs.RawData!);
                                // Declared outside the try so the parsed certificate can be used
                                // after the catch that skips unparseable blobs.
                                System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
                                try
                                {
                                    // When no wrapped entry is found, the raw setting bytes are
                                    // tried directly as a certificate; if both forms fail to
                                    // parse, continue drops the certificate without any finding.
                                    cert = derBytes != null
                                        ? new System.Security.Cryptography.X509Certificates.X509Certificate2(derBytes)
                                        : new System.Security.Cryptography.X509Certificates.X509Certificate2(cs.RawData!);
                                }
                                catch { continue; }

                                // using var ties disposal to the end of this loop iteration, so
                                // the certificate is released on every continue and exit path
                                // below.
                                using var _cert = cert;

                                // Expired
                                if (cert.NotAfter < DateTime.Now)
                                {
                                    // SimpleName gives a readable label, usually the certificate's
                                    // common name, for the finding text.
                                    string cn = cert.GetNameInfo(
                                        System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                                    // Each entry reads "name (expired yyyy-MM-dd) [setting]" and
                                    // becomes one bullet line in the finding.
                                    expiredFound.Add($"{cn} (expired {cert.NotAfter:yyyy-MM-dd}) [{cs.Setting}]");
                                    continue; // don't double-report expired certs for unknown-org check
                                }

                                // Issuer doesn't match domain or recognized CA patterns
                                bool recognizedIssuer =
                                    (gpo.Domain.Length > 0 && (
                                    cert.Issuer.Contains(gpo.Domain, StringComparison.OrdinalIgnoreCase) ||
                                    cert.Subject.Contains(gpo.Domain, StringComparison.OrdinalIgnoreCase) ||
                                    (baseDomain.Length > 0 && cert.Issuer.Contains(baseDomain, StringComparison.OrdinalIgnoreCase)))) ||
                                    cert.Issuer.Contains("DigiCert",    StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("GlobalSign",  StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("Comodo",      StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("Sectigo",     StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("Entrust",     StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("VeriSign",    StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("Thawte",      StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("GeoTrust",    StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("Baltimore",   StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("Symantec",    StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("Let's Encrypt", StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("ISRG",        StringComparison.OrdinalIgnoreCase) ||
                                    cert.Issuer.Contains("Microsoft",   StringComparison.OrdinalIgnoreCase);

                                // A certificate is recognized when the GPO domain appears in its
                                // issuer or subject, the domain's base label appears in its
                                // issuer, or the issuer contains one of the fixed public CA
                                // fragments; e.g. domain "corp.example.com" and issuer "CN=Example
                                // Issuing CA" match through "example". An empty domain skips the
                                // domain checks and leaves only the fixed list.
                                if (!recognizedIssuer)
                                {
                                    string cn = cert.GetNameInfo(
                                        System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                                    unknownOrgFound.Add($"{cn} (issuer: {cert.Issuer}) [{cs.Setting}]");
                                }
                            }
                            catch { }
                        }

                        // Report expired findings for this GPO
                        if (expiredFound.Count > 0)
                        {
                            // One Low finding per GPO, with the count and a bulleted list of every
                            // expired certificate found in it.
                            findings.Add(new PkiRiskFinding(
                                "Health", "Low",
                                gpo.Domain.Length > 0 ? gpo.Domain : "Active Directory",
                                "GPO",
                                Lang.T("GPO Expired Certificate in Trust Distribution"),
                                Lang.T("GPO \"{0}\" is distributing {1} expired certificate(s):\r\n{2}\r\n\r\nExpired certificates are no longer trusted and create noise in certificate stores. This indicates stale GPO configuration that has not been maintained.", gpo.Name, expiredFound.Count, string.Join("\r\n", expiredFound.Select(e => "  • " + e))),
                                Lang.T("Remove the expired certificate(s) from the GPO. Audit all GPO-distributed trust anchors and remove those that are expired or no longer needed. Perform regular GPO hygiene as part of certificate lifecycle management."),
                                "Group Policy"));
                            // Marks the expired category as reported so no Good confirmation is
                            // added for it after the loop.
                            expiredHandled = true;
                        }

                        // Report unknown-origin findings for this GPO
                        if (unknownOrgFound.Count > 0)
                        {
                            // One Low finding per GPO for valid certificates whose issuer matched
                            // nothing in the recognition test.
                            findings.Add(new PkiRiskFinding(
                                "Health", "Low",
                                gpo.Domain.Length > 0 ? gpo.Domain : "Active Directory",
                                "GPO",
                                Lang.T("GPO Unknown-Origin Certificate in Trust Distribution"),
                                Lang.T("GPO \"{0}\" distributes {1} certificate(s) from organizations not matching the domain or known public CAs:\r\n{2}\r\n\r\nUnknown trust anchors increase the attack surface and may indicate stale partner trust configurations or certificates added without review.", gpo.Name, unknownOrgFound.Count, string.Join("\r\n", unknownOrgFound.Select(u => "  • " + u))),
                                Lang.T("Verify that each listed certificate is intentionally trusted. Remove any that are no longer needed. Document the business justification for each third-party trust anchor and review as part of regular GPO hygiene."),
                                "Group Policy"));
                            // Suppresses the Good confirmation for the unknown-origin category.
                            unknownorHandled = true;
                        }

                        // Certificate distribution outside DDP
                        bool isDdpGpo = gpo.Guid.IndexOf("31B2F340-016D-11D2-945F-00C04FB984F9",
                                           StringComparison.OrdinalIgnoreCase) >= 0
                                     || gpo.Name.Trim().Equals("Default Domain Policy",
                                           StringComparison.OrdinalIgnoreCase)
                                     || gpo.Name.Trim().Contains("Default Domain Policy",
                                           StringComparison.OrdinalIgnoreCase);

                        // Any non-DDP GPO holding certificate data is flagged, whether or not its
                        // certificates parsed or are expired, using the same DDP test as the
                        // auto-enrollment control.
                        if (!isDdpGpo)
                        {
                            // Lists at most 15 distinct "setting [category]" lines while the
                            // message count is certSettings.Count, e.g. 20 blobs under 3 setting
                            // names give "20" with 3 bullet lines.
                            string sample = string.Join("\r\n",
                                certSettings.Select(s => $"  • {s.Setting}  [{s.Category}]").Distinct().Take(15));
                            findings.Add(new PkiRiskFinding(
                                "Security", "Moderate",
                                gpo.Domain.Length > 0 ? gpo.Domain : "Active Directory",
                                "GPO",
                                Lang.T("GPO Certificate Distribution Outside Default Domain Policy"),
                                Lang.T("GPO \"{0}\" distributes {1} certificate trust object(s) outside the Default Domain Policy ({{31B2F340-016D-11D2-945F-00C04FB984F9}}):\r\n{2}\r\n\r\nCentralising certificate distribution in the Default Domain Policy ensures that every domain member receives the same trust anchors. Certificate distribution from other GPOs is scope-filtered — machines outside that GPO's scope will not receive those trust anchors, creating inconsistent trust states: some clients may trust a CA while others do not, depending solely on which GPOs apply.", gpo.Name, certSettings.Count, sample),
                                Lang.T("Move all certificate trust object distribution (Trusted Root CAs, Intermediate CAs, NTAuth, Trusted People) to the Default Domain Policy under Computer Configuration → Policies → Windows Settings → Security Settings → Public Key Policies. Remove certificate objects from non-DDP GPOs unless there is a specific, documented requirement for scoped trust anchor deployment."),
                                "Group Policy"));
                            // Suppresses the Good confirmation for the outside-DDP category.
                            outsideDdpHandled = true;
                        }

                        // Certs from CAs not in assessed hierarchy
                        if (assessedCaNames.Count > 0)
                        {
                            // Second pass, run only when assessed CA names exist: each blob is
                            // extracted and parsed again, with unparseable ones skipped the same
                            // way as in the first pass.
                            var nonAssessedFound = new List<string>();
                            foreach (var cs in certSettings)
                            {
                                try
                                {
                                    byte[] derBytes = ExtractCertDerStatic(cs.RawData!);
                                    System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
                                    try
                                    {
                                        cert = derBytes != null
                                            ? new System.Security.Cryptography.X509Certificates.X509Certificate2(derBytes)
                                            : new System.Security.Cryptography.X509Certificates.X509Certificate2(cs.RawData!);
                                    }
                                    catch { continue; }
                                    // Disposed at the end of each iteration, as in the first pass.
                                    using var _cert = cert;

                                    if (cert.NotAfter < DateTime.Now) continue; // skip expired (reported above)

                                    // A certificate belongs to the assessed hierarchy when any
                                    // assessed CA name appears as a case-insensitive substring of
                                    // its issuer or subject; the subject check lets a CA's own
                                    // certificate match, e.g. name "Corp Root CA" against subject
                                    // "CN=Corp Root CA".
                                    bool inAssessed = assessedCaNames.Any(n =>
                                        cert.Issuer.Contains(n, StringComparison.OrdinalIgnoreCase) ||
                                        cert.Subject.Contains(n, StringComparison.OrdinalIgnoreCase));

                                    if (!inAssessed)
                                    {
                                        string cn = cert.GetNameInfo(
                                            System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                                        nonAssessedFound.Add($"{cn}  (issuer: {cert.Issuer})  [{cs.Setting}]");
                                    }
                                }
                                catch { }
                            }

                            // Only certificates that are valid, parseable and matched by no
                            // assessed name reach this list; the High finding lists all of them
                            // without a cap.
                            if (nonAssessedFound.Count > 0)
                            {
                                string sample = string.Join("\r\n",
                                    nonAssessedFound.Select(c => $"  • {c}"));
                                findings.Add(new PkiRiskFinding(
                                    "Security", "High",
                                    gpo.Domain.Length > 0 ? gpo.Domain : "Active Directory",
                                    "GPO",
                                    Lang.T("GPO Non-Assessed-CA Certificate in Trust Distribution"),
                                    Lang.T("GPO \"{0}\" distributes {1} certificate(s) issued by CAs that are NOT part of the assessed PKI hierarchy:\r\n{2}\r\n\r\nPublishing certificates from external or unknown CAs via Group Policy extends implicit trust to issuers that are outside the assessed and managed PKI scope. If those CAs are compromised or issue unauthorised certificates, clients that receive this GPO will silently trust them. This is a significant trust-boundary violation.", gpo.Name, nonAssessedFound.Count, sample),
                                    Lang.T("Identify the business justification for each listed certificate. If the CA is a legitimate partner or public trust anchor, document it and include it in the PKI scope. If it is unknown or no longer required, remove it from the GPO immediately. All CAs trusted via GPO distribution should be explicitly approved and documented in the PKI governance framework."),
                                    "Group Policy"));
                                // Suppresses the Good confirmation for the non-assessed-CA
                                // category.
                                nonAssessedHandled = true;
                            }
                        }
                    }
                    catch { }
                }

                // Emit Good-finding confirmations for any category where nothing was found
                if (!expiredHandled)
                    findings.Add(new PkiRiskFinding(
                        "Health", "Good", "Active Directory", "GPO",
                        Lang.T("GPO Expired Certificate in Trust Distribution"),
                        Lang.T("No expired certificates were found in any GPO trust distribution policy. All GPO-distributed trust anchors are within their validity period."),
                        "", "Group Policy"));

                // Good confirmation for unknown-origin certificates, added only when no GPO
                // produced that finding, including when no GPO carried certificate data.
                if (!unknownorHandled)
                    findings.Add(new PkiRiskFinding(
                        "Health", "Good", "Active Directory", "GPO",
                        Lang.T("GPO Unknown-Origin Certificate in Trust Distribution"),
                        Lang.T("No certificates from unrecognized organizations were found in GPO trust distribution policies. All distributed trust anchors match the domain or known public certificate authorities."),
                        "", "Group Policy"));

                // Good confirmation for DDP-only distribution; also emitted when no GPO carried
                // any certificate data.
                if (!outsideDdpHandled)
                    findings.Add(new PkiRiskFinding(
                        "Security", "Good", "Active Directory", "GPO",
                        Lang.T("GPO Certificate Distribution Outside Default Domain Policy"),
                        Lang.T("All certificate trust objects are distributed exclusively through the Default Domain Policy. No certificate distribution was detected in non-DDP GPOs."),
                        "", "Group Policy"));

                // With no assessed CA names the second pass never ran, so the result is
                // Informational instead of Good.
                if (!nonAssessedHandled)
                    findings.Add(new PkiRiskFinding(
                        "Security",
                        assessedCaNames.Count == 0 ? "Informational" : "Good",
                        "Active Directory", "GPO",
                        Lang.T("GPO Non-Assessed-CA Certificate in Trust Distribution"),
                        assessedCaNames.Count == 0
                            ? Lang.T("No assessed CA data was available — GPO-007 could not be evaluated. Run the assessment with CA connectivity data to enable this control.")
                            : Lang.T("All GPO-distributed certificates were issued by CAs within the assessed PKI hierarchy. No external or unrecognized CA certificates were found in GPO trust distribution."),
                        "", "Group Policy"));
            }
            catch { }
            // Returns per-GPO findings plus the Good confirmations, or a partial list if an outer
            // exception was swallowed.
            return findings;
        }

        // Cross-Domain GPO Evaluation Incomplete — Informational
        private static List<PkiRiskFinding> GatherGpoCrossDomainFindings(List<string> unreachableDomains)
        {
            // Produces one Informational finding per unreachable domain; unlike the other
            // gatherers it has no "not evaluable" placeholder.
            var findings = new List<PkiRiskFinding>();
            // Null or empty input means every domain was reached, so an empty list is returned.
            if (unreachableDomains == null || unreachableDomains.Count == 0) return findings;
            // Duplicate names in the input produce duplicate findings; no de-duplication is done
            // here.
            foreach (string dom in unreachableDomains)
            {
                // The scope column is the domain name itself, and the fourth argument is "Group
                // Policy" rather than the "GPO" used by the other gatherers.
                findings.Add(new PkiRiskFinding(
                    "Health", "Informational", dom, "Group Policy",
                    Lang.T("Cross-Domain GPO Evaluation Incomplete"),
                    Lang.T("The domain \"{0}\" is part of the forest trust topology but could not be reached during the GPO scan (LDAP TCP/389 timed out or was refused). PKI policy controls (auto-enrollment, EFS, certificate distribution) for this domain have not been evaluated and will not appear in this assessment.", dom),
                    Lang.T("Run LordalinCollector.exe from a machine joined to or with network access to \"{0}\" and import the resulting data file into Lordalin to complete the cross-domain GPO assessment.", dom),
                    "Group Policy"));
            }
            // One finding per input domain, in input order.
            return findings;
        }

        // ── DER / CRL extraction helpers (static) ────────────────────────────

        private static byte[]? ExtractCertDerStatic(byte[] data)
        {
            // Returns the payload of the first entry typed 0x20 from a blob of entries, each a
            // 12-byte header (type uint32 at offset 0, length uint32 at offset 8) followed by the
            // payload; returns null when no such entry exists, so the caller falls back to the raw
            // bytes.
            try
            {
                // off always points at the start of an entry header while the loop runs.
                int off = 0;
                // At least 12 bytes must remain for a full header; a shorter tail ends the walk.
                while (off + 12 <= data.Length)
                {
                    // BitConverter reads in machine byte order; header bytes 4 to 7 are not read.
                    uint etype = BitConverter.ToUInt32(data, off);
                    // Lengths above int.MaxValue turn negative after the cast and stop the walk at
                    // the length check below.
                    int  elen  = (int)BitConverter.ToUInt32(data, off + 8);
                    off += 12;
                    // Only a type 0x20 entry whose payload fits is returned, as a copied array;
                    // e.g. a header at offset 0 with length 900 returns bytes 12 to 911.
                    if (etype == 0x20 && off + elen <= data.Length)
                        return data.Skip(off).Take(elen).ToArray();
                    // A zero, negative or overrunning length stops the walk, so a corrupt header
                    // cannot loop forever or read past the buffer.
                    if (elen <= 0 || off + elen > data.Length) break;
                    // Skips this entry's payload to land on the next header.
                    off += elen;
                }
            }
            catch { }
            // Null covers both "no matching entry" and any exception while walking.
            return null;
        }

        /// <summary>
        /// Decodes a DER length at off and advances off past it: short form returns the byte
        /// itself, long form uses the low seven bits as a count of big-endian length bytes; e.g.
        /// 0x82 0x01 0xF4 gives 500 and moves off by 3.
        /// </summary>
        private static int ReadDerLength(byte[] der, ref int off)
        {
            // Returns 0 when off is already at the end, so callers see an empty length instead of
            // an index error.
            if (off >= der.Length) return 0;
            byte first = der[off++];
            if (first < 0x80) return first;
            int n = first & 0x7F, len = 0;
            // Stops early if the array ends, returning whatever length bytes were read.
            for (int i = 0; i < n && off < der.Length; i++)
                len = (len << 8) | der[off++];
            return len;
        }

        /// <summary>
        /// Advances off past a DER length without decoding it, for when only the position after the
        /// length matters.
        /// </summary>
        private static void SkipDerLength(byte[] der, ref int off)
        {
            if (off >= der.Length) return;
            byte first = der[off++];
            // For long form skips the count of following length bytes, e.g. 0x82 moves off by 3 in
            // total.
            if (first >= 0x80) off += first & 0x7F;
        }

        /// <summary>
        /// Finds DER CRL bytes in a blob, either the blob itself when it already starts with a DER
        /// SEQUENCE tag or the payload of a wrapped entry; returns null otherwise.
        /// </summary>
        private static byte[]? ExtractCrlDerStatic(byte[] blob)
        {
            // Blobs under 4 bytes are rejected before any tag or header is read.
            if (blob.Length < 4) return null;
            // Returns the same array, not a copy, when the blob is already DER.
            if (blob[0] == 0x30) return blob; // raw DER CertificateList

            try
            {
                // Same 12-byte header walk as ExtractCertDerStatic, but accepting entry type 0x05
                // or 0x20 and only when the payload starts with a SEQUENCE tag.
                int off = 0;
                while (off + 12 <= blob.Length)
                {
                    uint etype = BitConverter.ToUInt32(blob, off);
                    int  elen  = (int)BitConverter.ToUInt32(blob, off + 8);
                    off += 12;
                    // The length check runs before blob[off] is read, so a malformed entry stops
                    // the walk instead of indexing past the array.
                    if (elen <= 0 || off + elen > blob.Length) break;
                    if ((etype == 0x05 || etype == 0x20) && blob[off] == 0x30)
                        return blob.Skip(off).Take(elen).ToArray();
                    off += elen;
                }
            }
            catch { }
            // Null when no entry qualifies or the walk threw.
            return null;
        }

        /// <summary>
        /// Reads the issuer Name from a CRL by walking CertificateList, then the tbsCertList
        /// SEQUENCE, skipping the optional version and the signature AlgorithmIdentifier, and
        /// returns the issuer as an X.500 name string, or null at the first unexpected tag.
        /// </summary>
        private static string? ExtractCrlIssuerStatic(byte[] blob)
        {
            var der = ExtractCrlDerStatic(blob);
            // Fewer than 8 DER bytes cannot hold the nested structure walked below.
            if (der == null || der.Length < 8) return null;
            try
            {
                int off = 0;
                // The outer CertificateList must be a SEQUENCE; its length is skipped because only
                // the inner structure is needed.
                if (der[off++] != 0x30) return null;
                SkipDerLength(der, ref off);
                // tbsCertList must also be a SEQUENCE; its length bounds the following fields.
                if (off >= der.Length || der[off++] != 0x30) return null;
                int tbsLen = ReadDerLength(der, ref off);
                // tbsEnd guards the following tag checks against running past tbsCertList.
                int tbsEnd = off + tbsLen;
                // Skips one leading element tagged 0xA0 or 0x02 (INTEGER), which is where an
                // optional version field sits, by jumping over its length and content.
                if (off < tbsEnd && (der[off] == 0xA0 || der[off] == 0x02)) { off++; int l = ReadDerLength(der, ref off); off += l; }
                if (off >= tbsEnd || der[off++] != 0x30) return null;
                // Skips the content of the signature AlgorithmIdentifier SEQUENCE whose tag was
                // consumed by the check above.
                int sigOIDLen = ReadDerLength(der, ref off); off += sigOIDLen;
                // The issuer Name must start with a SEQUENCE tag; the tag is checked but not
                // consumed so its offset can be recorded.
                if (off >= tbsEnd || der[off] != 0x30) return null;
                // issuerStart keeps the tag's position so the slice holds tag, length and content,
                // e.g. tag at 20 with length byte 0x45 gives a 71-byte slice from offset 20.
                int issuerStart = off++;
                int issuerLen   = ReadDerLength(der, ref off);
                off += issuerLen;
                // Wraps the complete Name encoding in X500DistinguishedName and returns its string
                // form; a malformed slice throws and becomes null.
                return new System.Security.Cryptography.X509Certificates.X500DistinguishedName(
                    der.Skip(issuerStart).Take(off - issuerStart).ToArray()).Name;
            }
            catch { return null; }
        }
    }
}
