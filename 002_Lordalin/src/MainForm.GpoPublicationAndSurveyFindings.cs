/*
 * Turns two inputs into lists of PkiRiskFinding records for the assessment report. The GPO check
 * walks prefetched Group Policy PKI settings and skips the Default Domain Policy. It parses each
 * remaining certificate or CRL blob and sorts it by whether its issuer or subject text contains
 * one of the assessed CA names, adding one finding per non-empty group per GPO. The survey check
 * reads stored answers and accepted risks from AppSettings and walks the SurveyQuestions table in
 * order, adding exactly one finding per question. Neither method changes form state, and all
 * report text passes through Lang.T.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The outer try has an empty catch, so an unexpected exception returns whatever findings
        /// were gathered so far. Each GPO also has its own try, so a failure inside one GPO drops
        /// only that GPO's findings.
        /// </summary>
        private static List<PkiRiskFinding> GatherGpoCrlCertPublicationFindings(
            IReadOnlyDictionary<GpoService.GpoInfo, List<GpoService.GpoPkiSetting>> prefetchedSettings,
            IReadOnlyList<string> assessedCaNames)
        {
            var findings = new List<PkiRiskFinding>();
            try
            {
                // An empty dictionary is read as "GPO data not available" rather than "no GPOs".
                // It yields a single Informational finding and returns early, so the Good result
                // is never added in that case.
                var evaluated = prefetchedSettings.Count > 0;
                // Set whenever a GPO adds a finding; if it is still false after the loop, one Good
                // finding is added.
                bool foundOutside = false;

                if (!evaluated)
                {
                    findings.Add(new PkiRiskFinding("Security", "Informational", "Active Directory", "GPO",
                        Lang.T("GPO CRL and Certificate Publication Outside Default Domain Policy"),
                        Lang.T("GPO data was not available — this control could not be evaluated. Run the assessment after a successful GPO scan to obtain a result."),
                        "", "Group Policy"));
                    return findings;
                }

                foreach (var (gpo, settings) in prefetchedSettings)
                {
                    try
                    {
                        // The Default Domain Policy is recognised by its GUID inside gpo.Guid or
                        // by its trimmed name. The substring test also skips any GPO whose name
                        // merely contains the phrase, for example "Default Domain Policy - Copy".
                        if (gpo.Guid.IndexOf("31B2F340-016D-11D2-945F-00C04FB984F9", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            gpo.Name.Trim().Equals("Default Domain Policy", StringComparison.OrdinalIgnoreCase) ||
                            gpo.Name.Trim().IndexOf("Default Domain Policy", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;

                        // Only settings that carry raw bytes are examined, so a GPO whose settings
                        // all have null or empty RawData adds nothing.
                        var pkiByoObjects = settings.Where(s => s.RawData != null && s.RawData.Length > 0).ToList();
                        if (pkiByoObjects.Count == 0) continue;

                        // The split is by key path alone: anything under a "\crls\" segment is a
                        // CRL, and every other setting with data is treated as a certificate.
                        var crlSettings  = pkiByoObjects.Where(s =>  s.KeyPath.Contains("\\crls\\", StringComparison.OrdinalIgnoreCase)).ToList();
                        var certSettings = pkiByoObjects.Where(s => !s.KeyPath.Contains("\\crls\\", StringComparison.OrdinalIgnoreCase)).ToList();

                        var assessedTrustObjects = new List<string>();
                        var partnerIssuerTrustObjects = new List<string>();
                        foreach (var s in certSettings)
                        {
                            try
                            {
                                // When ExtractCertDerStatic returns null, the raw bytes go to
                                // X509Certificate2 directly. If neither parse works, the setting
                                // name is recorded as a partner object, so an unreadable blob
                                // still shows up in the Security finding.
                                byte[]? der = ExtractCertDerStatic(s.RawData!);
                                X509Certificate2 cert;
                                try { cert = der != null ? new X509Certificate2(der) : new X509Certificate2(s.RawData!); }
                                catch { partnerIssuerTrustObjects.Add(s.Setting); continue; }
                                using (cert)
                                {
                                    // Expired certificates are dropped from both lists, judged
                                    // against local time.
                                    if (cert.NotAfter < DateTime.Now) continue;
                                    var cn   = cert.GetNameInfo(X509NameType.SimpleName, false);
                                    var item = $"{cn}  (issuer: {cert.Issuer})  [{s.Category}]";
                                    // The match is a case-insensitive substring test against
                                    // issuer or subject. A name "RootCA" therefore also matches
                                    // "CN=RootCA2". With no assessed names, every certificate goes
                                    // to the partner list.
                                    bool isOurCa = assessedCaNames.Count > 0 && assessedCaNames.Any(n =>
                                        cert.Issuer.Contains(n, StringComparison.OrdinalIgnoreCase) ||
                                        cert.Subject.Contains(n, StringComparison.OrdinalIgnoreCase));
                                    (isOurCa ? assessedTrustObjects : partnerIssuerTrustObjects).Add(item);
                                }
                            }
                            catch { partnerIssuerTrustObjects.Add(s.Setting); }
                        }

                        var assessedCrls = new List<string>();
                        var partnerCrls  = new List<string>();
                        foreach (var s in crlSettings)
                        {
                            try
                            {
                                // When the issuer cannot be read, the item falls back to the
                                // setting name so the entry stays identifiable.
                                string? issuerDn = ExtractCrlIssuerStatic(s.RawData!);
                                string item = issuerDn != null
                                    ? $"CRL (issuer: {issuerDn})  [{s.Category}]"
                                    : $"CRL  [{s.Category}]  {s.Setting}";
                                // A CRL counts as assessed only when its issuer DN was read and
                                // contains an assessed CA name. A CRL with an unreadable issuer
                                // always lands in the partner list.
                                bool isOurCrl = assessedCaNames.Count > 0 && issuerDn != null &&
                                    assessedCaNames.Any(n => issuerDn.Contains(n, StringComparison.OrdinalIgnoreCase));
                                bool isCaDn = issuerDn == null;
                                (isOurCrl && !isCaDn ? assessedCrls : partnerCrls).Add(item);
                            }
                            catch { partnerCrls.Add($"CRL  [{s.Category}]  {s.Setting}"); }
                        }

                        // A GPO with an empty Domain is labelled with the generic "Active
                        // Directory" scope.
                        string domLabel = gpo.Domain.Length > 0 ? gpo.Domain : "Active Directory";

                        // Assessed PKI hierarchy CRL+certs → Moderate / Health
                        var assessedObjects = assessedTrustObjects.Concat(assessedCrls).ToList();
                        // The bullet list is cut to 15 entries, but {1} reports the full count.
                        // With 20 objects the text says 20 and shows 15.
                        if (assessedObjects.Count > 0)
                        {
                            string joined = string.Join("\r\n", assessedObjects.Select(i => "  • " + i).Take(15));
                            findings.Add(new PkiRiskFinding("Health", "Moderate", domLabel, "GPO",
                                Lang.T("GPO CRL and Certificate Publication Outside Default Domain Policy"),
                                Lang.T("GPO \"{0}\" distributes {1} certificate(s) and/or CRL(s) issued by the assessed PKI hierarchy outside the Default Domain Policy ({{31B2F340-016D-11D2-945F-00C04FB984F9}}):\r\n{2}\r\n\r\nThese trust objects belong to the managed PKI environment and should be distributed exclusively through the Default Domain Policy to ensure every domain member receives them consistently. Distributing via additional GPOs creates redundant, scope-filtered distribution paths — if the non-DDP GPO is later removed or its scope changes, machines that relied on it may lose trust anchors or receive stale CRL data while others do not.",
                                    gpo.Name, assessedObjects.Count, joined),
                                Lang.T("Move all PKI trust objects (certificates and CRLs) for the assessed CA hierarchy to the Default Domain Policy under Computer Configuration → Policies → Windows Settings → Security Settings → Public Key Policies. Remove the duplicate distribution from \"{0}\".", gpo.Name),
                                "Group Policy"));
                            foundOutside = true;
                        }

                        // Partner/external CRL+certs → Moderate / Security
                        var partnerObjects = partnerIssuerTrustObjects.Concat(partnerCrls).ToList();
                        // Same layout as the assessed finding, but under the Security category. A
                        // single GPO can add both findings.
                        if (partnerObjects.Count > 0)
                        {
                            string joined = string.Join("\r\n", partnerObjects.Select(i => "  • " + i).Take(15));
                            findings.Add(new PkiRiskFinding("Security", "Moderate", domLabel, "GPO",
                                Lang.T("GPO CRL and Certificate Publication Outside Default Domain Policy"),
                                Lang.T("GPO \"{0}\" distributes {1} certificate(s) and/or CRL(s) from issuers NOT in the assessed PKI hierarchy outside the Default Domain Policy ({{31B2F340-016D-11D2-945F-00C04FB984F9}}):\r\n{2}\r\n\r\nPublishing trust objects from unrecognised or external CAs via a scoped (non-DDP) GPO quietly extends trust to those issuers on machines in scope of that GPO, while other machines in the domain remain unaffected. This inconsistency is difficult to audit and can mask unauthorised trust anchors. If the issuer is a legitimate partner CA or public root, it should be documented, approved, and distributed consistently through the Default Domain Policy.",
                                    gpo.Name, partnerObjects.Count, joined),
                                Lang.T("Verify the business justification for each listed certificate and CRL. If the issuer is approved, move distribution to the Default Domain Policy and remove the entry from \"{0}\". If the issuer is unknown or no longer required, remove it immediately and investigate how it was added.", gpo.Name),
                                "Group Policy"));
                            foundOutside = true;
                        }
                    }
                    catch { }
                }

                // The Good finding appears only when no GPO produced an assessed or partner
                // finding.
                if (!foundOutside)
                    findings.Add(new PkiRiskFinding("Security", "Good", "Active Directory", "GPO",
                        Lang.T("GPO CRL and Certificate Publication Outside Default Domain Policy"),
                        Lang.T("No certificates or CRLs were found distributed by GPOs other than the Default Domain Policy. All PKI trust objects are distributed exclusively through the Default Domain Policy, ensuring consistent trust state across all domain-joined machines."),
                        "", "Group Policy"));
            }
            catch { }
            return findings;
        }

        /// <summary>
        /// Each question passes through a fixed order of checks: prerequisite, multi-option,
        /// unanswered, at risk, unknown, then good. Each branch adds one finding and moves to the
        /// next question.
        /// </summary>
        private List<PkiRiskFinding> GatherSurveyFindings()
        {
            var findings = new List<PkiRiskFinding>();

            // Answers are keyed by question id, with option ticks under "<id>_<option>" and free
            // text under "<id>_custom_text". Accepted risks are keyed by question id and supply
            // Approver, DateIso and Reason.
            var answers = AppSettings.LoadAllSurveyAnswers();
            var risks = AppSettings.LoadAcceptedRisks();

            // The question table's elements under the names this method reads: naWhen is the
            // prerequisite question, showNA marks a question whose "Yes" is the risky answer.
            var surveyQuestions = SurveyQuestions.Select(s => (Id: s.col, Question: s.q, RiskLevel: s.pri, RiskTitle: s.title,
                RiskDescription: s.finding, Remediation: s.recommend, ShowOnNo: s.Item8.showNA,
                DependsOn: s.Item8.naWhen, Options: s.Item8.naOptions)).ToList();

            foreach (var q in surveyQuestions)
            {
                var category = "Survey — " + q.RiskTitle;

                // Skip this finding if its chained-from prerequisite was not positively answered.
                if (q.DependsOn is not null)
                {
                    // This assumes DependsOn names an existing question. If no question matches,
                    // dep is the empty entry (ShowOnNo false, blank title).
                    var dep = surveyQuestions.FirstOrDefault(d => d.Id == q.DependsOn);
                    // The prerequisite counts as positive only when it holds its own good answer:
                    // "No" for a ShowOnNo question, otherwise "Yes". A missing answer reads as "",
                    // never matches, and marks the dependent question NA.
                    var depAnswer = answers.GetValueOrDefault(q.DependsOn, "");
                    var depExpected = dep.ShowOnNo ? "No" : "Yes";
                    if (depAnswer != depExpected)
                    {
                        findings.Add(new PkiRiskFinding("Security", "NA", "Operational", "Survey", category,
                            Lang.T("Not applicable — prerequisite check '{0}' has not achieved a positive result.", dep.RiskTitle),
                            "", "Survey"));
                        continue;
                    }
                }

                if (q.Options is not null)
                {
                    // Option keys are lowercased with spaces turned into underscores. Question
                    // "q7" with option "Offline Root" reads "q7_offline_root", and only the exact
                    // value "true" counts as ticked.
                    var chosen = q.Options.Where(o => answers.TryGetValue(q.Id + "_" + o.ToLowerInvariant().Replace(' ', '_'), out var v) && v == "true").ToList();

                    if (chosen.Count > 0)
                    {
                        // Only N/A ticked alone, on a question listed in _naCriticalQuestions, is
                        // escalated to Critical unless the risk was accepted. N/A together with
                        // other options, or on other questions, falls through to the Good
                        // "Confirmed" text.
                        if (chosen.Count == 1 && chosen[0].Equals("N/A", StringComparison.OrdinalIgnoreCase) && _naCriticalQuestions.Contains(q.Id))
                        {
                            var accepted = risks.TryGetValue(q.Id, out var ar);
                            var naLevel = accepted ? "Risk Accepted" : "Critical";
                            var naDesc = accepted
                                ? Lang.T("Risk accepted by {0} on {1}. {2}N/A selected — no Root CA in this environment.", ar.Approver, ar.DateIso, string.IsNullOrWhiteSpace(ar.Reason) ? "" : Lang.T("Mitigation: {0} — ", ar.Reason))
                                : Lang.T("N/A selected — if no Root CA exists this must be formally accepted. {0}", Lang.T(q.RiskDescription));
                            findings.Add(new PkiRiskFinding("Security", naLevel, "Operational", "Survey", category,
                                naDesc,
                                accepted ? "" : Lang.T("Accept this risk explicitly if there is truly no Root CA, or back up the Root CA key/database immediately."),
                                "Survey"));
                        }
                        else
                        {
                            var choiceText = string.Join(", ", chosen);
                            // Ticking "Custom" with non-blank text appends it, for example "HSM,
                            // Custom (vault)".
                            bool otherChosen = chosen.Any(c => c.Equals("Custom", StringComparison.OrdinalIgnoreCase));
                            var otherText = answers.GetValueOrDefault(q.Id + "_custom_text", "").Trim();
                            if (otherChosen && !string.IsNullOrWhiteSpace(otherText))
                                choiceText += $" ({otherText})";
                            findings.Add(new PkiRiskFinding("Security", "Good", "Operational", "Survey", category,
                                Lang.T("Confirmed: {0}.", choiceText), "", "Survey"));
                        }
                    }
                    else
                    {
                        // With nothing ticked, the question's own level and remediation apply, and
                        // accepted risks are not consulted.
                        findings.Add(new PkiRiskFinding("Security", q.RiskLevel, "Operational", "Survey", category,
                            Lang.T(q.RiskDescription), Lang.T(q.Remediation), "Survey"));
                    }
                    continue;
                }

                // An unanswered question is reported before the acceptance lookup, so an accepted
                // risk does not hide a missing answer.
                if (!answers.TryGetValue(q.Id, out var answer) || string.IsNullOrEmpty(answer))
                {
                    findings.Add(new PkiRiskFinding("Security", "Informational", "Operational", "Survey", category,
                        Lang.T("Survey question not yet answered."),
                        Lang.T(q.Remediation), "Survey"));
                    continue;
                }

                // ShowOnNo flips which answer is risky: "Yes" when set, "No" otherwise.
                bool isAtRisk = q.ShowOnNo ? answer == "Yes" : answer == "No";
                if (isAtRisk)
                {
                    var accepted = risks.TryGetValue(q.Id, out var riskEntry);
                    // Acceptance replaces the level with "Risk Accepted" and prefixes approver,
                    // date and any mitigation to the description. The remediation text is kept.
                    var level = accepted ? "Risk Accepted" : q.RiskLevel;
                    var description = accepted
                        ? Lang.T("Risk accepted by {0} on {1}. {2}{3}", riskEntry.Approver, riskEntry.DateIso, string.IsNullOrWhiteSpace(riskEntry.Reason) ? "" : Lang.T("Mitigation: {0} — ", riskEntry.Reason), Lang.T(q.RiskDescription))
                        : Lang.T(q.RiskDescription);
                    findings.Add(new PkiRiskFinding("Security", level, "Operational", "Survey", category,
                        description, Lang.T(q.Remediation), "Survey"));
                    continue;
                }

                // Only when not accepted is the remediation prefixed with "Investigate and
                // confirm".
                if (answer == "Unknown")
                {
                    bool accepted = risks.TryGetValue(q.Id, out var riskEntry);
                    var level = accepted ? "Risk Accepted" : "Informational";
                    var unknownDesc = accepted
                        ? Lang.T("Risk accepted by {0} on {1}. {2}{3}", riskEntry.Approver, riskEntry.DateIso, string.IsNullOrWhiteSpace(riskEntry.Reason) ? "" : Lang.T("Mitigation: {0} — ", riskEntry.Reason), Lang.T("Status unknown — {0}", Lang.T(q.RiskDescription)))
                        : Lang.T("Status unknown — {0}", Lang.T(q.RiskDescription));
                    findings.Add(new PkiRiskFinding("Security", level, "Operational", "Survey", category,
                        unknownDesc,
                        accepted ? Lang.T(q.Remediation) : Lang.T("Investigate and confirm: {0}", Lang.T(q.Remediation)),
                        "Survey"));
                    continue;
                }

                // Any other non-empty answer reaches here and is reported as Good with the
                // expected answer. The trailing '?' is trimmed, so "Is the key backed up?" becomes
                // "Confirmed: Is the key backed up — Yes."
                var goodAnswer = q.ShowOnNo ? "No" : "Yes";
                findings.Add(new PkiRiskFinding("Security", "Good", "Operational", "Survey", category,
                    Lang.T("Confirmed: {0} — {1}.", q.Question.TrimEnd('?'), goodAnswer), "", "Survey"));
            }

            return findings;
        }

    }
}
