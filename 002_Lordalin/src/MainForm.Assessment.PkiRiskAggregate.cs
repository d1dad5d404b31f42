/*
 * Builds the certificate-template part of a PKI risk report as a list of PkiRiskFinding rows from
 * Active Directory data returned by LdapService. One pass over every template reads its flags,
 * EKUs and enrollment ACL, then adds per-template rows; it also collects ESC3 agent and target
 * candidates that only become a finding after the loop. Later blocks add environment-wide rows:
 * ESC5 writes on PKI containers, auditing on the template container, clusters of near-identical
 * templates, and published built-ins. The tail adds a "Good" row for each check key that produced
 * no row, which is why all these blocks append to the one shared list in this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// enterpriseCaCount feeds only the single-CA check (TPL-013); with the default 0 that check
    /// never fires. Any exception not caught by an inner block ends the scan early, and the method
    /// returns whatever rows exist at that point, without the trailing Good rows.
    /// </summary>
    private static List<PkiRiskFinding> GatherTemplateEscFindings(int enterpriseCaCount = 0)
    {
        // Shared accumulator: per-template checks, post-loop checks and the HasTplEsc lookups all
        // read or append this list, so rows added earlier decide which Good rows appear later.
        var findings = new List<PkiRiskFinding>();
        // Case-insensitive set of EKU OIDs that counts a template as authentication-capable;
        // 2.5.29.37.0 is the Any Extended Key Usage OID, as the ESC2 text states.
        var authEkuOids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "1.3.6.1.5.5.7.3.2",
            "1.3.6.1.5.2.3.4",
            "1.3.6.1.4.1.311.20.2.2",
            "2.5.29.37.0",
        };
        var lowPrivSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Domain Users", "Authenticated Users", "NT AUTHORITY\\Authenticated Users",
            "Domain Computers", "Everyone", "NT AUTHORITY\\IUSR", "BUILTIN\\Users",
        };

        // Covers the whole scan; an exception from GetTemplateList or any unguarded step falls to
        // the empty catch at the end.
        try
        {
            var templates = LdapService.GetTemplateList();
            // No templates means an empty result: none of the container, similarity or Good rows
            // are produced in that case.
            if (templates.Count == 0) return findings;

            // Builds the shared trailer that every remediation text appends. It shows the
            // template's AD path and a certutil command to inspect it.
            string AdRef(CertificateTemplate tmpl)
            {
                string adObjectPath = tmpl.LdapPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)
                    ? tmpl.LdapPath[7..] : tmpl.LdapPath;
                string certutilCmd = $"certutil -dstemplate \"{tmpl.ShortName}\"";
                // When the path is empty, only the Inspect line is emitted, so the report never
                // shows a blank "AD object:" label.
                return string.IsNullOrEmpty(adObjectPath)
                    ? $"\r\nInspect: {certutilCmd}"
                    : $"\r\nAD object: {adObjectPath}\r\nInspect:   {certutilCmd}";
            }

            // Converts a "count unit" text such as "2 years" into an approximate day count using
            // 365-day years, 30-day months and 7-day weeks. Anything it cannot read yields 0,
            // which stays below every validity threshold.
            static int ValidityToDays(string vp)
            {
                if (string.IsNullOrEmpty(vp)) return 0;
                var parts = vp.Split(' ');
                // Rejects null or empty text, a single word, a non-numeric count and any count of
                // zero or less. For example, "years" alone and "0 days" both return 0.
                if (parts.Length < 2 || !int.TryParse(parts[0], out int n) || n <= 0) return 0;
                string unit = parts[1].ToLowerInvariant();
                // The unit is matched by prefix after lower-casing, so "Year", "years" and "YEARS"
                // all match. "3 years" gives 3 * 365 = 1095 days.
                if (unit.StartsWith("year"))  return n * 365;
                if (unit.StartsWith("month")) return n * 30;
                if (unit.StartsWith("week"))  return n * 7;
                if (unit.StartsWith("day"))   return n;
                return 0;
            }

            // CRA-capable custom templates that low-privilege principals can enroll in without
            // approval. They become an ESC3 finding only if at least one target below also exists.
            var esc3Eligible = new List<CertificateTemplate>();
            // Authentication-capable custom templates enrollable without approval, each paired
            // with its enroll principals. A template can sit in both this list and the eligible
            // list.
            var esc3Targets  = new List<(CertificateTemplate t, List<string> approvedOn)>();

            foreach (var t in templates)
            {
                // "Published" means PublishedOn is non-empty; that field is treated as a
                // comma-separated list of CA names further down.
                bool isPublished    = !string.IsNullOrEmpty(t.PublishedOn);
                // Bit 0x2 of EnrollmentFlags is the pend-all-requests flag named in the
                // remediation texts. A clear bit means requests are issued without a manager
                // approving them.
                bool noManagerApproval = (t.EnrollmentFlags & 0x00000002) == 0;
                bool noRASignature  = t.RASignatureCount == 0;
                // Bit 0x1 of CertificateNameFlags is CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT, the ESC1
                // condition. The similarity check also uses this bit to keep templates apart.
                bool allowsEnrolleeSupplied = (t.CertificateNameFlags & 0x00000001) != 0;

                // An empty EKU list is treated as unrestricted, so it counts as both
                // authentication-capable and any-purpose in the next two flags.
                bool noEkuRestriction = t.ExtendedKeyUsages.Count == 0;
                bool hasAuthEku = noEkuRestriction || t.ExtendedKeyUsages.Any(eku => authEkuOids.Contains(eku));
                bool hasAnyPurpose = noEkuRestriction || t.ExtendedKeyUsages.Contains("2.5.29.37.0");
                // Certificate Request Agent EKU, as the ESC3 remediation text names it; only this
                // marks a template as an ESC3 enrollment-agent candidate.
                bool hasCraEku = t.ExtendedKeyUsages.Contains("1.3.6.1.4.1.311.20.2.1");

                // ESC4: enumerate custom templates where low-privilege principals hold write/full-control rights
                List<(string Principal, bool FullControl, bool CanRead, bool CanModify, bool Enroll, bool AutoEnroll)> acl;
                // A failed ACL read is treated as an empty ACL. The template then has no enroll or
                // write principals, so ESC1, ESC2, ESC3, ESC4 and the code-signing check all skip
                // it instead of ending the scan.
                try { acl = LdapService.GetTemplateEnrollmentAcl(t.LdapPath); }
                catch { acl = []; }

                // Full Control counts as enroll access as well as write access. A principal listed
                // by several entries appears once because of Distinct.
                var enrollPrincipals = acl
                    .Where(a => a.Enroll || a.FullControl)
                    .Select(a => a.Principal)
                    .Distinct()
                    .ToList();

                // Any principal returned with Full Control or modify rights; the ESC4 check below
                // relies only on this list being non-empty.
                var writePrincipals = acl
                    .Where(a => a.FullControl || a.CanModify)
                    .Select(a => a.Principal)
                    .Distinct()
                    .ToList();

                bool hasEnrollAccess  = enrollPrincipals.Count > 0;
                // Row count before this template's checks. The "No Issues Found" row compares
                // against it, so any row added for this template suppresses that row, including
                // Good rows such as the CNG one.
                int  findingsBefore   = findings.Count;

                // ── Weak key size ───────────────────────────────────────
                if (isPublished && t.MinimumKeySize is > 0 and <= 1024)
                {
                    findings.Add(new PkiRiskFinding(
                        "Security", "High",
                        t.DisplayName, "Template Design",
                        Lang.T("Weak Key Size") + " — " + t.DisplayName,
                        Lang.T("Template '{0}' (published on: {1}) specifies a minimum key size of {2} bits. RSA-1024 is considered cryptographically weak and can be factored with sufficient resources.", t.DisplayName, t.PublishedOn, t.MinimumKeySize),
                        Lang.T("Update the template to require a minimum key size of 2048 bits or greater. For RSA, 2048 bits is the current minimum; 4096 bits is recommended for long-lived certificates.") +
                        "\r\nAD attribute: msPKI-Minimal-Key-Size" + AdRef(t),
                        "LDAP / AD"));
                }

                // ── SHA-1 signature algorithm ────────────────────────────────────
                // Explicit SHA-1 or inferred from V1/V2 schema version (which inherently predates SHA-256 support)
                if (isPublished && (
                        (t.SchemaVersion is > 0 and <= 2) ||
                        t.HashAlgorithm.Equals("SHA1", StringComparison.OrdinalIgnoreCase)))
                {
                    // The note is added only when SHA-1 is inferred from schema version 1 or 2. A
                    // V3 template whose HashAlgorithm is "SHA1" gets no note.
                    string hashNote = t.SchemaVersion is > 0 and <= 2
                        ? $" (inferred: schema version {t.SchemaVersion} only supports SHA-1)" : "";
                    findings.Add(new PkiRiskFinding(
                        "Security", "High",
                        t.DisplayName, "Template Design",
                        Lang.T("SHA-1 Signature Algorithm") + " — " + t.DisplayName,
                        Lang.T("Template '{0}' (published on: {1}) uses SHA-1 as the signature hash algorithm{2}. SHA-1 is deprecated and considered cryptographically weak — collision attacks are known and practical.", t.DisplayName, t.PublishedOn, hashNote),
                        Lang.T("Upgrade the template to SHA-256 or stronger. For V1/V2 schema templates, duplicate the template to create a V3 or V4 schema version and configure SHA-256. Retire and unpublish the SHA-1 template.") +
                        "\r\nAD attributes: msPKI-Hash-Algorithm, msPKI-Template-Schema-Version" + AdRef(t),
                        "LDAP / AD"));
                }

                // ── Legacy CSP ───────────────────────────────────────────────────
                // CertificateTemplate.DefaultCSPs is a List<string>. Any entry that contains
                // a known pre-CNG CryptoAPI Cryptographic Service Provider name indicates a
                // weak-by-default generation path, regardless of template MinimumKeySize,
                // because CryptoAPI CSPs are limited to RSA-1024 and deprecated algorithms.
                string[] legacyCspPrefixes =
                [
                    "Microsoft Base Cryptographic Provider",
                    "Microsoft Base DSS",
                    "Microsoft DH SChannel Cryptographic Provider",
                    "Microsoft RSA SChannel Cryptographic Provider",
                    "Microsoft Enhanced DSS and Diffie-Hellman",
                    "Microsoft Strong Cryptographic Provider",
                ];
                // Case-insensitive substring match against the prefix list, so a CSP entry that
                // carries extra text around the provider name still matches.
                var legacyCsps = t.DefaultCSPs
                    .Where(csp => legacyCspPrefixes.Any(p => csp.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();
                // Legacy CSPs are flagged on any published template, built-in or custom. The else
                // branch writes a Good row only for published custom templates whose CSP list is
                // non-empty and free of the listed names.
                if (isPublished && legacyCsps.Count > 0)
                {
                    findings.Add(new PkiRiskFinding(
                        "Security", "High",
                        t.DisplayName, "Template Design",
                        Lang.T("Legacy CSP") + " — " + t.DisplayName,
                        Lang.T("Template '{0}' (published on: {1}) lists legacy CryptoAPI Cryptographic Service Provider(s): {2}. Legacy CSPs are limited to RSA-1024 and deprecated algorithms (DES, RC2, RC4). Even if the template's MinimumKeySize is set to 2048+, the CSP may silently generate a weaker 1024-bit key, rendering the MinimumKeySize setting ineffective.", t.DisplayName, t.PublishedOn, string.Join("; ", legacyCsps)),
                        Lang.T("Replace legacy CSP entries with CNG (Cryptography Next Generation) providers: use 'Microsoft Software Key Storage Provider' for software-protected keys, or the appropriate hardware KSP for TPM/HSM-backed keys. CNG supports RSA-2048+, ECC (P-256/P-384/P-521), and SHA-256/SHA-384/SHA-512.") +
                        "\r\nAD attribute: pKIDefaultCSPs (multi-valued: \"priority,ProviderName\")" + AdRef(t),
                        "LDAP / AD"));
                }
                else if (isPublished && t.IsCustomTemplate && t.DefaultCSPs.Count > 0)
                {
                    // This Good row carries the same "Legacy CSP —" title pattern that HasTplEsc
                    // searches for. It also raises the template's row count above findingsBefore.
                    findings.Add(new PkiRiskFinding(
                        "Security", "Good",
                        t.DisplayName, "Template Design",
                        Lang.T("Legacy CSP") + " — " + t.DisplayName,
                        Lang.T("Template '{0}' uses only CNG (Cryptography Next Generation) Key Storage Provider(s): {1}. CNG providers support RSA-2048+, ECC (P-256/P-384/P-521), and SHA-256/SHA-384/SHA-512, meeting NIST SP 800-131A Rev 2 algorithm requirements.", t.DisplayName, string.Join("; ", t.DefaultCSPs)) +
                        "\r\nAD attribute: pKIDefaultCSPs" + AdRef(t),
                        "", "LDAP / AD"));
                }

                // ── Default Template Hygiene: modified built-in ──────
                // Factory built-in templates have revision=100 (initial revision, v2-migration era).
                // A published built-in template with revision > 100 has been customised.
                if (!t.IsCustomTemplate && isPublished && t.Revision > 100)
                {
                    findings.Add(new PkiRiskFinding(
                        "Security", "Moderate",
                        t.DisplayName, "Default Template Hygiene",
                        Lang.T("Default Template Modified") + " — " + t.DisplayName,
                        Lang.T("Built-in template '{0}' (published on: {1}) has been modified from its factory configuration (current revision: {2}; factory revision: 100). Modifications to default templates can introduce insecure settings or break certificate compatibility across the domain.", t.DisplayName, t.PublishedOn, t.Revision),
                        Lang.T("Review all changes made to this built-in template against the factory defaults. If custom configuration is required, duplicate the template to create an organisation-specific custom version rather than modifying the built-in. Restore to factory defaults if no intentional changes are documented.") +
                        $"\r\nAD attribute: revision = {t.Revision}" + AdRef(t),
                        "LDAP / AD"));
                }

                // Everything from here to the end of the loop body runs only for custom templates.
                // Built-ins are handled by the weak-key, SHA-1, CSP and modified-revision checks
                // above and by the aggregate built-in block after the loop.
                if (t.IsCustomTemplate)
                {
                    // ── ESC1: Enrollee supplies subject + auth EKU + low-priv enroll + no approval ──
                    if (isPublished && allowsEnrolleeSupplied && noManagerApproval && noRASignature &&
                        hasAuthEku && hasEnrollAccess)
                    {
                        // Lists the template's EKUs by friendly name through
                        // LdapService.EkuOidName. An empty EKU list is reported as "Any" because
                        // noEkuRestriction also made hasAuthEku true.
                        string ekuNote = noEkuRestriction ? Lang.T("Any (no EKU restriction)") : string.Join(", ", t.ExtendedKeyUsages.Select(LdapService.EkuOidName));
                        findings.Add(new PkiRiskFinding(
                            "Security", "Critical",
                            t.DisplayName, "Template Design",
                            Lang.T("ESC1 — Arbitrary SAN Enables Low-Privilege Domain Impersonation") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' (published on: {1}) sets CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT, has no manager approval, no RA counter-signature, authentication EKU(s): {2}, and grants Enroll to: {3}. Any domain user can request a certificate specifying any UPN (e.g. Domain Admin) and authenticate as that account via PKINIT Kerberos — domain compromise without cracking any password.", t.DisplayName, t.PublishedOn, ekuNote, string.Join(", ", enrollPrincipals)),
                            Lang.T("Remove CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT from msPKI-Certificate-Name-Flag, OR enable manager approval (CT_FLAG_PEND_ALL_REQUESTS), OR require RA counter-signatures (msPKI-RA-Signature ≥ 1), OR restrict Enroll to specific privileged groups. Reference: Certified Pre-Owned ESC1 — Schroeder & Christensen, SpecterOps 2021.\r\nAD attributes: msPKI-Certificate-Name-Flag (bit 0x1), msPKI-Enrollment-Flag (bit 0x2), msPKI-RA-Signature") + AdRef(t),
                            "LDAP / AD"));
                    }

                    // ── ESC2: Any-purpose EKU / no EKU restriction + CA-side subject + low-priv + no approval ──
                    if (isPublished && noManagerApproval && noRASignature && hasAnyPurpose &&
                        hasEnrollAccess && !allowsEnrolleeSupplied)
                    {
                        // ESC2 requires the enrollee-supplied-subject bit to be clear, so a
                        // template that already raised ESC1 is not reported a second time as ESC2.
                        string ekuNote = noEkuRestriction ? Lang.T("no EKU restriction (equivalent to Any Purpose)") : Lang.T("the Any Extended Key Usage OID (2.5.29.37.0)");
                        findings.Add(new PkiRiskFinding(
                            "Security", "Critical",
                            t.PublishedOn, "Issuing CA",
                            Lang.T("ESC2 — Any-Purpose Certificate Enrollable by Low-Privilege Users") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' (published on: {1}) has {2}, no manager approval, no RA counter-signature, and grants Enroll to: {3}. Certificates from this template can be used for any purpose including client authentication and as Enrollment Agent certificates (ESC3 prerequisite).", t.DisplayName, t.PublishedOn, ekuNote, string.Join(", ", enrollPrincipals)),
                            Lang.T("Assign specific EKUs appropriate to the template purpose; remove Any Purpose OID. Enable manager approval or restrict Enroll to specific groups. Reference: Certified Pre-Owned ESC2 — Schroeder & Christensen, SpecterOps 2021.\r\nAD attributes: pKIExtendedKeyUsage, msPKI-Enrollment-Flag (bit 0x2)") + AdRef(t),
                            "LDAP / AD"));
                    }

                    // ESC3 candidates: CRA template (low-priv) ↔ target (low-priv, no approval)
                    if (isPublished && hasCraEku && noManagerApproval && noRASignature && hasEnrollAccess)
                    {
                        // Collected only here; the ESC3 finding itself is built after the loop,
                        // once every template has been classified.
                        esc3Eligible.Add(t);
                    }

                    // hasAuthEku and hasAnyPurpose are already true for an empty EKU list, so this
                    // also admits every published template without EKU restriction.
                    bool isAuthTarget = (hasAuthEku || hasAnyPurpose || noEkuRestriction);
                    if (isPublished && isAuthTarget && noManagerApproval && noRASignature && hasEnrollAccess)
                    {
                        esc3Targets.Add((t, enrollPrincipals));
                    }

                    // ── ESC4: Low-priv write access → enables silent ESC1 via ACL modification ──
                    if (writePrincipals.Count > 0)
                    {
                        // Unlike most per-template checks, ESC4 does not require publication: an
                        // unpublished template with write principals is still reported, with
                        // "Active Directory" as its location.
                        string publishNote = isPublished ? Lang.T("published on: {0}", t.PublishedOn) : Lang.T("not currently published");
                        findings.Add(new PkiRiskFinding(
                            "Security", "High",
                            isPublished ? t.PublishedOn : "Active Directory",
                            "Issuing CA",
                            Lang.T("ESC4 — Certificate Template Modifiable by Low-Privilege Users") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' ({1}) grants Write or Full Control to: {2}. A write-capable low-privilege user can silently modify template flags (e.g. set CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT, remove manager approval) to create an ESC1-exploitable condition without any administrator involvement.", t.DisplayName, publishNote, string.Join(", ", writePrincipals)),
                            Lang.T("Remove Write and Full Control ACEs from unprivileged principals on this template object in AD. Use ADSI Edit or Set-Acl to modify the template's security descriptor.\r\nAD attribute: nTSecurityDescriptor (template ACL)") + AdRef(t) + Lang.T("\r\nReference: Certified Pre-Owned ESC4 — Schroeder & Christensen, SpecterOps 2021."),
                            "LDAP / AD"));
                    }

                    // ── Unpublished custom template ──────────────────────
                    // Exists in AD but is not published on any CA — considered forgotten/orphaned.
                    if (!isPublished && t.IsCustomTemplate)
                    {
                        findings.Add(new PkiRiskFinding(
                            "Security", "Low",
                            t.DisplayName, "Default Template Hygiene",
                            Lang.T("Unpublished Custom Template") + " — " + t.DisplayName,
                            Lang.T("Custom template '{0}' exists in Active Directory but is not published on any CA. Unpublished templates are writable AD objects and can be published at any time.", t.DisplayName),
                            Lang.T("If this template is no longer needed, delete it from Active Directory to reduce the attack surface. If retained intentionally, ensure no unprivileged users hold write access to the template object.") +
                            "\r\nAD attribute: nTSecurityDescriptor (template ACL)" + AdRef(t),
                            "LDAP / AD"));
                    }

                    // ── TPL-013: Published template on single CA in multi-CA environment ────
                    if (isPublished && enterpriseCaCount >= 2)
                    {
                        // Counts non-blank CA names in PublishedOn. "CA-A, CA-B" gives 2 and no
                        // finding, while "CA-A" or "CA-A, " gives 1 and is reported when two or
                        // more enterprise CAs exist.
                        int publishedCount = t.PublishedOn
                            .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
                            .Count();
                        if (publishedCount < 2)
                        {
                            findings.Add(new PkiRiskFinding(
                                "Security", "Moderate",
                                t.DisplayName, "Default Template Hygiene",
                                Lang.T("Template Published on Single CA (TPL-013)") + " — " + t.DisplayName,
                                Lang.T("Template '{0}' is published on only one Enterprise CA ({1}) but {2} Enterprise CAs are registered in this environment. If that CA becomes unavailable, certificate issuance via this template will fail entirely, creating a single point of failure for any service or user relying on it.", t.DisplayName, t.PublishedOn, enterpriseCaCount),
                                Lang.T("Publish the template on all eligible Enterprise CAs that should issue certificates of this type. Use the CA snap-in (certsrv.msc) or run:") +
                                $" certutil -config \"<CA config>\" -setcatemplates +\"{t.ShortName}\"" +
                                "\r\nReference: Microsoft PKI Best Practices — Enterprise CA High Availability." + AdRef(t),
                                "LDAP / AD"));
                        }
                    }

                    // ── Enrollee-supplied SAN: CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME (0x10000) ──
                    if ((t.CertificateNameFlags & 0x00010000) != 0)
                    {
                        // Severity is High only for a published template with authentication EKUs,
                        // no approval and no RA signature. Other published templates get Moderate
                        // and unpublished ones Low, and the same condition chooses the extra
                        // sentence in the text.
                        string esc9Sev = isPublished && hasAuthEku && noManagerApproval && noRASignature ? "High"
                            : isPublished ? "Moderate" : "Low";
                        findings.Add(new PkiRiskFinding(
                            "Security", esc9Sev,
                            isPublished ? t.PublishedOn : "Active Directory",
                            "Issuing CA",
                            Lang.T("Enrollee-Supplied SAN") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' sets CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME (msPKI-Certificate-Name-Flag 0x10000). The enrollee can include an arbitrary Subject Alternative Name in the certificate request while the subject DN is built from Active Directory.", t.DisplayName) +
                            " " + (isPublished && hasAuthEku && noManagerApproval && noRASignature
                                ? Lang.T("With authentication EKU(s) and no manager approval, an enrollee can supply any UPN SAN, enabling Kerberos PKINIT authentication as an arbitrary domain account — a privilege escalation similar to ESC1.")
                                : Lang.T("If combined with authentication EKUs and no manager approval, this enables privilege escalation similar to ESC1.")),
                            Lang.T("Remove CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME from msPKI-Certificate-Name-Flag unless SAN flexibility is a documented operational requirement. If SAN supply is needed, enable manager approval (CT_FLAG_PEND_ALL_REQUESTS) to require admin review of every request.") +
                            "\r\nAD attributes: msPKI-Certificate-Name-Flag (bit 0x10000), msPKI-Enrollment-Flag (bit 0x2)" + AdRef(t),
                            "LDAP / AD"));
                    }

                    // ── Key Archival (Escrow) ────────────────────────────
                    if ((t.PrivateKeyFlags & 0x1) != 0) // CT_FLAG_KEY_ARCHIVAL
                    {
                        // Bit 0x1 of PrivateKeyFlags, per the inline comment. Severity is Moderate
                        // when the template is published and Low otherwise.
                        string keyArchivSev = isPublished ? "Moderate" : "Low";
                        findings.Add(new PkiRiskFinding(
                            "Security", keyArchivSev,
                            isPublished ? t.PublishedOn : "Active Directory",
                            "Issuing CA",
                            Lang.T("Private Key Archival Enabled") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' requires private key archival (msPKI-Private-Key-Flag 0x01). The CA keeps an escrowed copy of each enrollee's private key via the Key Recovery Agent mechanism. A compromise of the CA's key recovery database exposes all archived private keys, enabling decryption of past encrypted traffic and signature forgery.", t.DisplayName),
                            Lang.T("Confirm that private key archival is intentional and documented for this template (typically only encryption templates such as EFS benefit from key recovery). Signing and authentication templates should not archive keys. Protect Key Recovery Agent certificates and private keys with an HSM.") +
                            "\r\nAD attribute: msPKI-Private-Key-Flag (bit 0x1 = CT_FLAG_KEY_ARCHIVAL)" + AdRef(t),
                            "LDAP / AD"));
                    }

                    // ── Exportable Private Key ────────────────────────────
                    if ((t.PrivateKeyFlags & 0x2) != 0) // CT_FLAG_EXPORTABLE_KEY
                    {
                        // Bit 0x2 of PrivateKeyFlags, per the inline comment, with the same
                        // published-means-Moderate severity rule as key archival.
                        string exportableSev = isPublished ? "Moderate" : "Low";
                        findings.Add(new PkiRiskFinding(
                            "Security", exportableSev,
                            isPublished ? t.PublishedOn : "Active Directory",
                            "Issuing CA",
                            Lang.T("Exportable Private Key") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' marks the private key as exportable (msPKI-Private-Key-Flag 0x02). Enrollees can export the certificate and private key as a PFX/PKCS#12 file. If an attacker gains access to the certificate store (via malware, stolen credentials, or insider threat), they can exfiltrate the key. Revoking the certificate on the original machine does not invalidate the exported copy.", t.DisplayName),
                            Lang.T("Remove the exportable key flag unless there is a documented operational requirement (e.g. migrating certificates between devices). Authentication and signing templates should use non-exportable keys. Consider TPM key attestation (V4 schema) to bind keys to hardware and make export impossible.") +
                            "\r\nAD attribute: msPKI-Private-Key-Flag (bit 0x2 = CT_FLAG_EXPORTABLE_KEY)" + AdRef(t),
                            "LDAP / AD"));
                    }

                    // ── Code Signing — Low-Priv Enrollment ────────────────
                    if (t.ExtendedKeyUsages.Contains("1.3.6.1.5.5.7.3.3") &&
                        isPublished && hasEnrollAccess && noManagerApproval && noRASignature)
                    {
                        findings.Add(new PkiRiskFinding(
                            "Security", "High",
                            t.PublishedOn, "Issuing CA",
                            Lang.T("Code Signing — Unapproved Low-Privilege Enrolment") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' (published on: {1}) includes the Code Signing EKU (1.3.6.1.5.5.7.3.3), has no manager approval, no RA counter-signature requirement, and grants Enrol to: {2}. Any enrollee can obtain a CA-trusted code signing certificate and use it to sign malicious executables, bypassing application-control policies (AppLocker, WDAC) on all systems that trust this CA.", t.DisplayName, t.PublishedOn, string.Join(", ", enrollPrincipals)),
                            Lang.T("Enable manager approval (CT_FLAG_PEND_ALL_REQUESTS) for all code signing templates. Restrict Enrol rights to approved developer accounts or a dedicated security group. Consider requiring an RA counter-signature for additional oversight.") +
                            "\r\nAD attributes: pKIExtendedKeyUsage (EKU 1.3.6.1.5.5.7.3.3), msPKI-Enrollment-Flag (bit 0x2), msPKI-RA-Signature" + AdRef(t),
                            "LDAP / AD"));
                    }

                    // ── EFS (Encrypting File System) template published ────────
                    if ((t.ExtendedKeyUsages.Contains("1.3.6.1.4.1.311.10.3.4") ||
                         t.ExtendedKeyUsages.Contains("1.3.6.1.4.1.311.10.3.4.1")) && isPublished)
                    {
                        // When both EFS OIDs are present, the text shows the longer "...10.3.4.1"
                        // OID.
                        findings.Add(new PkiRiskFinding(
                            "Security", "High",
                            t.PublishedOn, "Issuing CA",
                            Lang.T("EFS Template Published") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' (published on: {1}) carries the Encrypting File System EKU ({2}). Publishing an EFS template enables certificate-based file encryption across the domain. If EFS is not an intentionally managed service, this creates a data-availability risk (files become permanently inaccessible if the certificate or private key is lost or revoked) and an adversarial attack surface — an enrollee with sufficient rights can encrypt files to lock administrators out, mirroring a ransomware-style impact.", t.DisplayName, t.PublishedOn, t.ExtendedKeyUsages.Contains("1.3.6.1.4.1.311.10.3.4.1") ? "1.3.6.1.4.1.311.10.3.4.1" : "1.3.6.1.4.1.311.10.3.4"),
                            Lang.T("If EFS is not used in your environment: unpublish this template from all CAs immediately. If EFS is required: configure EFS Data Recovery Agents (DRAs) via Group Policy, restrict Enroll rights to accounts that genuinely require file encryption, and disable EFS on all endpoints where it is not needed (Computer Configuration → Windows Settings → Security Settings → Public Key Policies → Encrypting File System → Do not allow, or via registry: HKLM\\Software\\Policies\\Microsoft\\Windows NT\\EFS → EfsConfiguration = 1).") + $"\r\nAD attribute: pKIExtendedKeyUsage (EKU 1.3.6.1.4.1.311.10.3.4 / 1.3.6.1.4.1.311.10.3.4.1){AdRef(t)}",
                            "LDAP / AD"));
                    }

                    // ── Long Certificate Validity Period ──────────────────
                    int validityDays = ValidityToDays(t.ValidityPeriod);
                    // The threshold is 1825 days. "6 years" gives 2190 days and is flagged, while
                    // "60 months" gives 1800 days and is not.
                    if (validityDays > 365 * 5) // more than 5 years
                    {
                        // Over 3650 days counts as exceeding the maximum. "11 years" gives 4015
                        // days: High if published, Low if not. "6 years" stays Moderate if
                        // published and Low if not.
                        bool exceedsMax = validityDays > 365 * 10; // > 10 years
                        string validitySev = exceedsMax
                            ? (isPublished ? "High" : "Low")
                            : (isPublished ? "Moderate" : "Low");
                        findings.Add(new PkiRiskFinding(
                            "Security", validitySev,
                            isPublished ? t.PublishedOn : "Active Directory",
                            "Issuing CA",
                            Lang.T("Long Validity Period") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' configures a certificate validity of {1} ({2:F1} years). Long-lived certificates extend the window in which a compromised private key remains exploitable without requiring revocation.", t.DisplayName, t.ValidityPeriod, validityDays / 365.0) + " " +
                            (exceedsMax
                                ? Lang.T("Validity exceeding 10 years is rarely justified for end-entity certificates.")
                                : Lang.T("Current best practice (NIST SP 800-57 Part 3) caps end-entity certificate validity at 1–3 years.")),
                            Lang.T("Reduce the template validity period: 1 year for user and computer certificates, 2–3 years for server or service certificates. Implement auto-enrolment or ACME/SCEP to replace short-lived certificates automatically. For offline or constrained devices, document the exception and add compensating controls such as OCSP monitoring and periodic forced re-enrolment.") +
                            "\r\nAD attribute: pKIExpirationPeriod (binary FILETIME interval, negative value)" + AdRef(t),
                            "LDAP / AD"));
                    }

                    // ── Good: published custom template with no issues ────────────────────────
                    if (findings.Count == findingsBefore && !esc3Eligible.Contains(t) &&
                        !esc3Targets.Any(x => x.t == t))
                    {
                        // Added only when this template added no row of its own and is not in
                        // either ESC3 list. The ESC3 lists are checked separately because their
                        // finding is produced only after the loop.
                        findings.Add(new PkiRiskFinding(
                            "Security", "Good",
                            t.DisplayName, "Default Template Hygiene",
                            Lang.T("Custom Template — No Issues Found") + " — " + t.DisplayName,
                            Lang.T("Template '{0}' passed all security checks. No issues were identified.", t.DisplayName),
                            Lang.T("No remediation needed at this time. Review template settings periodically as your PKI requirements evolve.") +
                            "\r\nInspect: certutil -dstemplate \"" + t.ShortName + "\"",
                            "LDAP / AD"));
                    }
                }
            }

            // ── ESC3: Enrollment Agent chain ─────────────────────────────
            if (esc3Eligible.Count > 0 && esc3Targets.Count > 0)
            {
                // All agent and target template names are joined into one aggregate finding rather
                // than one row per pair.
                string agentNames  = string.Join(", ", esc3Eligible.Select(t => "'" + t.DisplayName + "'"));
                string targetNames = string.Join(", ", esc3Targets.Select(x => "'" + x.t.DisplayName + "'"));
                // Case-insensitive sorted set, so CA names shared by agents and targets appear
                // once and in a stable order in the location column.
                var agentPublishedOn = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in esc3Eligible)
                    if (!string.IsNullOrEmpty(t.PublishedOn))
                        foreach (var ca in t.PublishedOn.Split(','))
                            agentPublishedOn.Add(ca.Trim());
                // Target CAs are merged into the same set, so the location covers CAs that publish
                // either side of the chain.
                foreach (var x in esc3Targets)
                    if (!string.IsNullOrEmpty(x.t.PublishedOn))
                        foreach (var ca in x.t.PublishedOn.Split(','))
                            agentPublishedOn.Add(ca.Trim());
                // Emitted at most once, and only when both lists are non-empty. A CRA template
                // with no matching auth target, or the reverse, produces no ESC3 row.
                findings.Add(new PkiRiskFinding(
                    "Security", "High",
                    string.Join(", ", agentPublishedOn), "Issuing CA",
                    Lang.T("ESC3 — Enrollment Agent Chain Attack"),
                    Lang.T("Certificate Request Agent template(s) {0} are enrollable by unprivileged users. Authentication template(s) {1} are also enrollable without approval or RA counter-signature requirement. An attacker can obtain an Enrollment Agent certificate from the CRA template, then use it to enroll in the auth template on behalf of any domain user — including Domain Admins.", agentNames, targetNames),
                    Lang.T("Restrict Certificate Request Agent templates to privileged service accounts only. Configure CA Restricted Enrollment Agent policy to limit which templates an agent can enroll for and on whose behalf. Reference: Certified Pre-Owned ESC3 — Schroeder & Christensen, SpecterOps 2021.\r\nAD attribute: pKIExtendedKeyUsage (OID 1.3.6.1.4.1.311.20.2.1 = Certificate Request Agent)") + Lang.T("\r\nInspect agent template(s): ") + string.Join(", ", esc3Eligible.Select(ct => $"certutil -dstemplate \"{ct.ShortName}\"")) + Lang.T("\r\nInspect auth target template(s): ") + string.Join(", ", esc3Targets.Select(x => $"certutil -dstemplate \"{x.t.ShortName}\"")),
                    "LDAP / AD"));
            }

            // ── ESC5: Low-privilege write access on high-value PKI AD objects ────
            try
            {
                // The configuration naming context is appended to each high-value container path
                // below.
                string configNC = LdapService.GetConfigNC();

                // Tuples of path, label and detail text. The last one is the parent container, so
                // a write right there is reported separately from the three child objects.
                var highValueObjects = new[]
                {
                    ($"LDAP://CN=NTAuthCertificates,CN=Public Key Services,CN=Services,{configNC}", "NTAuthCertificates", Lang.T("Write access allows injecting a rogue CA certificate trusted for domain logon by all domain computers.")),
                    ($"LDAP://CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNC}", "Enrollment Services", Lang.T("Write access allows adding or modifying CA enrollment service objects to redirect certificate requests.")),
                    ($"LDAP://CN=Certificate Templates,CN=Public Key Services,CN=Services,{configNC}", "Certificate Templates container", Lang.T("Write access allows creating or modifying templates to introduce ESC1/ESC2 conditions.")),
                    ($"LDAP://CN=Public Key Services,CN=Services,{configNC}", "Public Key Services container", Lang.T("Write access at this container level propagates to all PKI child objects, enabling any of the above attacks.")),
                };

                // Each object with write principals produces its own High row. An exception on any
                // object abandons the rest of the loop through the catch below, but keeps rows
                // already added.
                foreach (var (ldapPath, label, detail) in highValueObjects)
                {
                    // The selection of which principals count as dangerous is made inside
                    // LdapService; this code reports every name it returns.
                    var writePrincipals = LdapService.GetObjectDangerousWritePrincipals(ldapPath);
                    if (writePrincipals.Count > 0)
                    {
                        findings.Add(new PkiRiskFinding(
                            "Security", "High",
                            "Active Directory", "Issuing CA",
                            Lang.T("ESC5 — PKI AD Object Writable by Low-Privilege Users") + " — " + label,
                            Lang.T("Unexpected principal(s) hold write-class rights on '{0}': {1}. ", label, string.Join(", ", writePrincipals)) +
                            detail,
                            Lang.T("Remove write permissions from non-admin principals on this object in Active Directory. Review ACLs using ADSI Edit on: {0}. Reference: Certified Pre-Owned ESC5 — Schroeder & Christensen, SpecterOps 2021.", ldapPath.Replace("LDAP://", "")),
                            "LDAP / AD"));
                    }
                }
            }
            catch
            {
                // AD ACL enumeration failure should not block the ESC1/ESC2 report
            }

            // ── Template Container Audit Coverage ────────────────────────────────
            // Distinguish "container SACL present but no Everyone write entry"
            // from "no SACL audit entries at all" — these are different diagnostic states.
            try
            {
                // Read again on its own, so a failure in the ESC5 block does not stop this audit
                // check.
                string configNC3 = LdapService.GetConfigNC();
                string certTemplatesPath = $"LDAP://CN=Certificate Templates,CN=Public Key Services,CN=Services,{configNC3}";
                // Returns two flags: whether any SACL audit entry exists on the container, and
                // whether one audits Everyone. The three branches below map these to Good,
                // Moderate and Informational rows.
                var (templateContainerHasSacl, templateContainerHasEveryoneAudit) = LdapService.GetObjectSaclAuditDetail(certTemplatesPath);
                // Takes the value of the first DC= component. "CN=Configuration,DC=alpha,DC=local"
                // yields "alpha", and a context with no DC= part falls back to "Active Directory".
                string domainName = configNC3.Split(',')
                    .Where(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                    .Select(p => { var t = p.TrimStart(); return t[3..]; })
                    .FirstOrDefault() ?? "Active Directory";
                // The Everyone entry is checked first, so it wins even when other SACL entries
                // also exist.
                if (templateContainerHasEveryoneAudit)
                {
                    findings.Add(new PkiRiskFinding(
                        "Health", "Good",
                        domainName, "PKI Configuration",
                        Lang.T("Template Container Auditing"),
                        Lang.T("The Certificate Templates AD container has an explicit SACL entry auditing Everyone for write/change activities (WriteProperty, Create/Delete child objects). Template modifications will generate detectable audit events."),
                        "",
                        "LDAP / AD"));
                }
                else if (templateContainerHasSacl)
                {
                    findings.Add(new PkiRiskFinding(
                        "Health", "Moderate",
                        domainName, "PKI Configuration",
                        Lang.T("Template Container Auditing"),
                        Lang.T("The Certificate Templates AD container has SACL audit entries, but none explicitly audit Everyone for write/change activities. Partial audit coverage may miss attacker-driven template modifications (ESC4 attack path)."),
                        Lang.T("Ensure an explicit audit entry for 'Everyone' covers 'Write all properties' and 'Create/Delete child objects' (Success and Failure) on the container itself — not just inherited entries. Use ADSI Edit → Certificate Templates → Properties → Security → Advanced → Auditing. Reference: NIST SP 800-53 AU-2, AU-12."),
                        "LDAP / AD"));
                }
                else
                {
                    findings.Add(new PkiRiskFinding(
                        "Health", "Informational",
                        domainName, "PKI Configuration",
                        Lang.T("Template Container Auditing"),
                        Lang.T("The Certificate Templates container (CN=Certificate Templates,CN=Public Key Services,CN=Services,...) has no explicit SACL audit entries configured on the container itself. Without auditing, an attacker who modifies a template (ESC4) will not generate audit events."),
                        Lang.T("Configure an explicit SACL entry on the Certificate Templates container auditing Everyone for 'Write all properties' and 'Create/Delete child objects' (Success and Failure). Use ADSI Edit → right-click Certificate Templates → Properties → Security → Advanced → Auditing. Do not rely on inherited entries — configure the entry directly on the container. Reference: NIST SP 800-53 AU-2, AU-12."),
                        "LDAP / AD"));
                }
            }
            catch { }

            // ── TPL-009: Template Similarity / Redundancy ──────────────────────
            // Groups published templates whose security-relevant attributes overlap ≥ 90%.
            // Near-identical templates are suspected duplicates that are candidates for
            // consolidation.
            try
            {
                // All published templates, built-in and custom, take part in the similarity
                // grouping.
                var published = templates.Where(t => !string.IsNullOrEmpty(t.PublishedOn)).ToList();

                // Scores ten attributes at one point each and returns score/10. Templates that
                // differ in the enrollee-supplies-subject bit score 0 outright, so they never join
                // the same group.
                static double TemplateSim(CertificateTemplate a, CertificateTemplate b)
                {
                    // subjectSource partition: never compare enrollee-supplies-subject templates
                    // against CA-supplies-subject templates in a similarity group.
                    if (((a.CertificateNameFlags ^ b.CertificateNameFlags) & 0x00000001) != 0)
                        return 0.0;
                    // Two templates that differ only in ValidityPeriod score 9, which is 0.9 and
                    // meets the 0.90 threshold. Two differences give 0.8 and do not.
                    int score = 0;
                    var ekuA = a.ExtendedKeyUsages.OrderBy(x => x).ToList();
                    var ekuB = b.ExtendedKeyUsages.OrderBy(x => x).ToList();
                    if (ekuA.SequenceEqual(ekuB)) score++;
                    if (a.EnrollmentFlags == b.EnrollmentFlags) score++;
                    if (a.PrivateKeyFlags == b.PrivateKeyFlags) score++;
                    if (a.CertificateNameFlags == b.CertificateNameFlags) score++;
                    if (a.ValidityPeriod == b.ValidityPeriod) score++;
                    if (a.RenewalOverlap == b.RenewalOverlap) score++;
                    if (a.MinimumKeySize == b.MinimumKeySize) score++;
                    if (a.KeyUsage == b.KeyUsage) score++;
                    if (a.RASignatureCount == b.RASignatureCount) score++;
                    if (a.GeneralFlags == b.GeneralFlags) score++;
                    // Division by 10.0 after the double cast yields 0.0, 0.1 and so on up to 1.0;
                    // there is no partial credit within an attribute.
                    return (double)score / 10;
                }

                // Fewer than two published templates means no pair exists, and therefore no
                // similarity row.
                if (published.Count >= 2)
                {
                    // Union-find for connected-component grouping
                    var parent = Enumerable.Range(0, published.Count).ToArray();
                    // Joins the two roots by pointing one root at the other. Grouping is
                    // transitive: if A matches B and B matches C, then A and C share a group even
                    // if they differ in two attributes.
                    void Union(int i, int j) { int ri = Find(i), rj = Find(j); if (ri != rj) parent[ri] = rj; }
                    // Compresses the path while it recurses, so later lookups of the same index
                    // reach the root directly.
                    int Find(int i) => parent[i] == i ? i : (parent[i] = Find(parent[i]));

                    // Compares each unordered pair once, which means n*(n-1)/2 TemplateSim calls;
                    // 40 published templates take 780 comparisons.
                    for (int i = 0; i < published.Count - 1; i++)
                        for (int j = i + 1; j < published.Count; j++)
                            if (TemplateSim(published[i], published[j]) >= 0.90)
                                Union(i, j);

                    // Emit one finding per connected group with ≥ 2 members
                    var groups = published
                        .Select((t, idx) => (t, root: Find(idx)))
                        .GroupBy(x => x.root)
                        .Where(g => g.Count() >= 2)
                        .OrderByDescending(g => g.Count()); // most redundant first

                    // Groups arrive largest first, and each group becomes one row listing its
                    // members with display and short names.
                    foreach (var grp in groups)
                    {
                        var members = grp.Select(x => x.t).ToList();
                        int count = members.Count;
                        // Four or more near-identical templates raise severity to High; groups of
                        // two or three are Moderate.
                        var sev = count >= 4 ? "High" : "Moderate";

                        string memberList = string.Join("\r\n", members.Select(t => $"  • {t.DisplayName}  ({t.ShortName})"));
                        string displayNames = string.Join(", ", members.Select(m => m.DisplayName));

                        findings.Add(new PkiRiskFinding(
                            "Security", sev,
                            "Certificate Templates", "Template Design",
                            Lang.T("Template Similarity (TPL-009) — {0} near-identical templates", count),
                            Lang.T("{0} certificate templates share ≥90% of their security-relevant attributes (EKU set, key usage, validity period, enrollment flags, private key flags).\r\nNear-identical templates identified:\r\n{1}\r\nRedundant templates broaden the attack surface and complicate ACL management.", count, memberList),
                            Lang.T("Review the following templates for functional equivalence: {0}.\r\nConsolidate by superseding redundant templates with the canonical version (set msPKI-Supersede-Templates), then unpublish and delete the superseded copies. Fewer templates reduce ESC exposure and simplify governance.", displayNames) +
                            $"\r\nAD attribute: msPKI-Supersede-Templates\r\nInspect: {string.Join(", ", members.Select(m => $"certutil -dstemplate \"{m.ShortName}\""))}",
                            "LDAP / AD"));
                    }
                }
            }
            catch { }

            // ── Default (Built-In) Template Hygiene ────────────────────
            // Factory built-in Microsoft templates (e.g. User, Machine, WebServer,
            // DomainController) should not be published without deliberate review,
            // and should never be modified from their defaults.
            try
            {
                // Only built-in templates that are published count here; custom templates are
                // excluded by IsCustomTemplate.
                var published = templates
                    .Where(t => !t.IsCustomTemplate && !string.IsNullOrEmpty(t.PublishedOn))
                    .ToList();

                if (published.Count > 0)
                {
                    string names = string.Join(", ", published.Select(t => $"'{t.DisplayName}'"));
                    // Splits each template's CA list, drops blanks and de-duplicates
                    // case-insensitively. Two built-ins on "CA-A" and "ca-a, CA-B" give "CA-A,
                    // CA-B".
                    string publishedOn = string.Join(", ",
                        published.SelectMany(t => t.PublishedOn.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
                             .Distinct(StringComparer.OrdinalIgnoreCase));

                    // One aggregate row for all published built-ins, rather than one row per
                    // template.
                    findings.Add(new PkiRiskFinding(
                        "Security", "Moderate",
                        publishedOn, "Default Template Hygiene",
                        Lang.T("Default Template — {0} built-in template(s) published", published.Count),
                        Lang.T("{0} built-in Microsoft default certificate template(s) are published on one or more Enterprise CAs: {1}. Default templates have well-known configurations that are frequently referenced in public PKI attack research (Certified Pre-Owned, SpecterOps 2021). Publishing default templates without deliberate review of their permissions and settings may introduce known ESC vulnerabilities — particularly ESC1 (enrollee supplies SAN), ESC2 (any-purpose EKU), and ESC4 (template write privileges).", published.Count, names),
                        Lang.T("Review each published default template against your organisation's certificate issuance requirements. Unpublish templates that are not operationally required. For templates that must remain published, create a custom duplicate with reviewed settings rather than publishing the Microsoft default directly. Verify that no default template grants Write or Enroll rights to low-privilege principals (Domain Users, Authenticated Users). Disable automatic loading of default templates on new CAs: certutil -setreg CA\\LoadDefaultTemplates 0. Reference: Certified Pre-Owned — Default Templates (SpecterOps 2021); Microsoft ADCS Hardening Guide."),
                        "LDAP / AD"));
                }
                else
                {
                    // Uses the "Default Template — No built-in..." title, which contains no
                    // "Default Template Modified —", so it does not affect the modified-template
                    // Good row below.
                    findings.Add(new PkiRiskFinding(
                        "Security", "Good",
                        "Active Directory", "Default Template Hygiene",
                        Lang.T("Default Template — No built-in templates published"),
                        Lang.T("No built-in Microsoft default certificate templates are currently published on any Enterprise CA. The default template attack surface is not present in this environment."),
                        "",
                        "LDAP / AD"));
                }
            }
            catch { }

            // ── Good: individual check was not triggered for any template ─────────────
            // When a template escalation type is absent from the findings, emit an explicit
            // Good row so the report shows all checked domains with their outcome.

            if (!HasTplEsc("ESC1"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    "ESC1 — Arbitrary SAN Enables Low-Privilege Domain Impersonation — Not Detected",
                    "No published custom templates combine CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT, authentication EKU, low-privilege Enroll rights, and no manager approval. The ESC1 privilege escalation path is not present in this environment.",
                    "", "LDAP / AD"));

            // The Good rows for the remaining keys follow the same pattern. HasTplEsc is a local
            // function declared after the catch: it looks for an "LDAP / AD" row whose CheckName
            // contains the key followed by " —", which matches the "key — name" titles built
            // above. Each Good title contains only its own key, so adding one does not hide
            // another.
            if (!HasTplEsc("ESC2"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    "ESC2 — Any-Purpose Certificate Enrollable by Low-Privilege Users — Not Detected",
                    "No published custom templates have the Any Extended Key Usage OID (or no EKU restriction) combined with low-privilege Enroll rights and no manager approval. The ESC2 attack path is not present in this environment.",
                    "", "LDAP / AD"));

            // Matched against the single aggregate ESC3 title built after the loop, since no
            // per-template ESC3 row exists.
            if (!HasTplEsc("ESC3"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("ESC3 — Enrollment Agent Chain Attack — Not Detected"),
                    Lang.T("No exploitable Enrollment Agent chain was found. Either no Certificate Request Agent template is enrollable by low-privilege users, or no matching authentication target template exists without manager approval. The ESC3 attack path is not present in this environment."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("ESC4"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("ESC4 — Certificate Template Modifiable by Low-Privilege Users — Not Detected"),
                    Lang.T("No custom templates grant Write or Full Control to low-privilege principals (Domain Users, Authenticated Users, Everyone). Templates cannot be silently modified by unprivileged users to introduce ESC1 conditions."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("ESC5"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Active Directory", "PKI Configuration",
                    Lang.T("ESC5 — PKI AD Object Writable by Low-Privilege Users — Not Detected"),
                    Lang.T("No unexpected principals hold write-class rights on high-value PKI AD objects (NTAuthCertificates, Enrollment Services, Certificate Templates container, Public Key Services container). The ESC5 attack path is not present in this environment."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("Weak Key Size"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("Weak Key Size — Not Detected"),
                    Lang.T("No published templates specify a minimum key size of 1024 bits or less. All evaluated templates meet the 2048-bit minimum key size requirement."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("SHA-1 Signature Algorithm"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("SHA-1 Signature Algorithm — Not Detected"),
                    Lang.T("No published templates use SHA-1 as the signature hash algorithm. All evaluated templates use SHA-256 or a stronger algorithm."),
                    "", "LDAP / AD"));

            // The per-template CNG Good row also contains "Legacy CSP —", so it alone is enough to
            // make this check find a match.
            if (!HasTplEsc("Legacy CSP"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("Legacy CSP — Not Detected"),
                    Lang.T("No published templates list legacy CryptoAPI Cryptographic Service Providers. CNG (Cryptography Next Generation) providers are in use across all evaluated templates."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("Private Key Archival Enabled"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("Private Key Archival Enabled — Not Detected"),
                    Lang.T("No templates require CA-side private key archival (CT_FLAG_KEY_ARCHIVAL). Key Recovery Agent exposure risk is not introduced by template configuration."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("Exportable Private Key"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("Exportable Private Key — Not Detected"),
                    Lang.T("No templates mark the private key as exportable (CT_FLAG_EXPORTABLE_KEY). Certificate private keys cannot be exported as PFX files via these templates."),
                    "", "LDAP / AD"));

            // The key "Code Signing" matches the "Code Signing — Unapproved..." title, because the
            // match only needs the key followed by " —".
            if (!HasTplEsc("Code Signing"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("Code Signing — Unapproved Low-Privilege Enrolment — Not Detected"),
                    Lang.T("No published code signing templates allow enrollment by low-privilege users without manager approval. The code signing bypass attack surface is not present."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("EFS Template Published"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("EFS Template Published — Not Detected"),
                    Lang.T("No EFS certificate templates are currently published on any Enterprise CA. The EFS template attack surface is not present in this environment."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("Long Validity Period"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("Long Validity Period — Not Detected"),
                    Lang.T("No templates configure certificate validity periods exceeding 5 years. All evaluated templates comply with recommended maximum validity limits."),
                    "", "LDAP / AD"));

            // The TPL-009 title includes a member count after the dash. The match still works
            // because only the prefix "Template Similarity (TPL-009) —" is searched for.
            if (!HasTplEsc("Template Similarity (TPL-009)"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("Template Similarity (TPL-009) — No Near-Identical Templates Detected"),
                    Lang.T("No clusters of near-identical published templates (≥90% attribute similarity) were detected. The template inventory is well-differentiated with no suspected duplicates."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("Unpublished Custom Template"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Default Template Hygiene",
                    Lang.T("Unpublished Custom Template — None Detected"),
                    Lang.T("All custom certificate templates are published on at least one Enterprise CA, or no unpublished custom templates exist in Active Directory."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("Enrollee-Supplied SAN"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Template Design",
                    Lang.T("Enrollee-Supplied SAN — Not Detected"),
                    Lang.T("No templates set CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME (msPKI-Certificate-Name-Flag 0x10000). Enrollees cannot supply arbitrary Subject Alternative Names in certificate requests."),
                    "", "LDAP / AD"));

            if (!HasTplEsc("Template Published on Single CA (TPL-013)"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Default Template Hygiene",
                    Lang.T("Template Published on Single CA (TPL-013) — Not Detected"),
                    Lang.T("All published custom templates are available on multiple Enterprise CAs, or only one Enterprise CA exists in this environment. No single-point-of-failure for template issuance."),
                    "", "LDAP / AD"));

            // Runs last; each Good row is appended after every detection block has finished, so
            // none of them can mask a later real finding.
            if (!HasTplEsc("Default Template Modified"))
                findings.Add(new PkiRiskFinding("Security", "Good",
                    "Certificate Templates", "Default Template Hygiene",
                    Lang.T("Default Template Modified — None Detected"),
                    Lang.T("No built-in Microsoft certificate templates have been modified from their factory defaults (all published built-in templates retain revision ≤ 100)."),
                    "", "LDAP / AD"));
        }
        catch
        {
        }

        // Checks whether a finding for the given check key was added during this invocation.
        bool HasTplEsc(string escKey) =>
            findings.Any(f => f.Source == "LDAP / AD" &&
                              f.CheckName.Contains(escKey + " —", StringComparison.Ordinal));

        // Rows keep the order they were added: per-template rows, then ESC3, ESC5, auditing,
        // similarity, built-in hygiene and the Good rows. After an exception in the outer try, the
        // list holds only the rows added up to that point.
        return findings;
    }
}
