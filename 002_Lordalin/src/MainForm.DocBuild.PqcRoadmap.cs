/*
 * Builds a bilingual Markdown-style report that plans a move of the certificate authority estate
 * to post-quantum algorithms, returned as one string. Every section writes to a single
 * StringBuilder in fixed order, and each label comes from the local Tr selector. The content comes
 * from the form's CA list (_caList), its template catalogue (_allTemplates), user settings, and
 * one app key-value entry. Up to three separate certutil passes are run against every CA that has
 * a config string: section 1 counts live certificates per template, 5.5 counts them for
 * manual-issuance templates, and 6.1 lists subject CNs for expiry-notification templates. Each
 * pass maps raw template strings from certutil back to catalogue names through its own lookup
 * dictionary and fallback chain. Sections 2, 3, 4 and 7 are static text, and none of the form's
 * fields are modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>
    /// Returns the full report text; org and date are only written into the header line, and fr
    /// switches every Tr call to its French argument. Each certutil call blocks for up to 120000 ms
    /// per CA with no cancellation token, so the run time grows with the number of CAs and passes.
    /// A failing or throwing CA query is skipped, so the report is still produced when some CAs
    /// cannot be reached.
    /// </summary>
    private string DocBuild_PqcRoadmap(string org, string date, bool fr)
    {
        // Pick the English or French text for all downstream rows
        string Tr(string en, string frText) => fr ? frText : en;

        var sb = new StringBuilder();
        // Placeholder used in the section 5.5 cells and as the trigger fallback, in place of the
        // "—" used elsewhere.
        string nc = Tr("(not collected)", "(non collecté)");

        sb.AppendLine(Tr("# Post-Quantum Cryptography Migration Roadmap", "# Feuille de route de migration vers la cryptographie post-quantique"));
        sb.AppendLine($"{Tr("Organization", "Organisation")}: {org}   |   {Tr("Generated", "Généré le")}: {date}");
        sb.AppendLine();
        sb.AppendLine(Tr(
            "⚠ This roadmap is generated from your current environment's cryptographic profile as assessed by Lordalin. "
          + "Quantum computers capable of breaking RSA-2048 and ECC-256 are not yet available, but NIST finalized its first "
          + "post-quantum cryptography (PQC) standards in 2024. Organizations should begin migration planning now to meet "
          + "anticipated regulatory mandates and protect long-lived certificates.",
            "⚠ Cette feuille de route est générée à partir du profil cryptographique de votre environnement actuel évalué par Lordalin. "
          + "Les ordinateurs quantiques capables de casser RSA-2048 et ECC-256 ne sont pas encore disponibles, mais le NIST a finalisé ses premiers "
          + "standards de cryptographie post-quantique (PQC) en 2024. Les organisations doivent commencer la planification maintenant pour répondre "
          + "aux mandats réglementaires anticipés et protéger les certificats à longue durée de vie."));
        sb.AppendLine();

        // ── 1. Current Cryptographic Inventory ───────────────────────────
        sb.AppendLine(Tr("## 1 — Current Cryptographic Inventory", "## 1 — Inventaire cryptographique actuel"));
        sb.AppendLine(Tr("### Certificate Authorities", "### Autorités de certification"));

        // Each CA is listed as name plus config string; an empty list yields a single hint line
        // instead.
        if (_caList.Count > 0)
            foreach (var ca in _caList)
                sb.AppendLine($"  • {ca.CAName}  ({ca.CAConfig})");
        else
            sb.AppendLine(Tr("  ℹ Run CA scan to populate.", "  ℹ Lancez l'analyse des AC."));

        sb.AppendLine();
        sb.AppendLine(Tr("### Certificate Templates — Algorithm Profile", "### Modèles de certificats — Profil algorithmique"));

        // Templates already carry HashAlgorithm and MinimumKeySize — no CA query needed.
        var al = _allTemplates
            .Where(t => !string.IsNullOrEmpty(t.HashAlgorithm) || t.MinimumKeySize > 0)
            .OrderByDescending(t => t.MinimumKeySize)
            .ToList();

        // al holds only templates with a hash algorithm or a positive minimum key size, ordered by
        // descending key size. Templates with neither are left out of this table but still take
        // part in the section 5 checks. When al is empty, no CA is queried here and only the hint
        // line is written.
        if (al.Count > 0)
        {
            // ── Active-cert counts (live query across all CAs) ──
            // Build a name → DisplayName map so transit CSV values (which may use
            // the LDAP cn or the PKI template-name attr, rather than the
            // friendly msPKI-Template-Name that DisplayName sometimes equals)
            // can resolve back to the catalogued template.
            var nameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Four keys per template all resolve to its DisplayName: the name itself, the name
            // with spaces removed, ShortName and OID. For example, "Web Server" also registers
            // "WebServer". Lookups ignore case, and when two templates produce the same key, the
            // one iterated later wins.
            foreach (var t in al)
            {
                nameMap[t.DisplayName] = t.DisplayName;
                nameMap[t.DisplayName.Replace(" ", "")] = t.DisplayName;
                if (!string.IsNullOrEmpty(t.ShortName)) nameMap[t.ShortName] = t.DisplayName;
                if (!string.IsNullOrEmpty(t.OID)) nameMap[t.OID] = t.DisplayName;
            }

            // Counts are keyed by catalogue DisplayName, case-insensitively, so the row lookup
            // below finds them by the same name.
            var activeCounts1 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Stays false until at least one CA answers with exit code 0. It lets the table show
            // "—" for "never queried" and "0" for "queried, none found".
            bool inv1Queried = false;
            // Only CAs with a non-blank config string are queried, because certutil needs it for
            // -config.
            var cas = _caList.Where(c => !string.IsNullOrWhiteSpace(c.CAConfig)).ToList();
            foreach (var ca in cas)
            {
                try
                {
                    // Asks certutil for CSV output of only the certificate-template column,
                    // filtered with the -restrict Disposition=20 argument; the result gives the
                    // exit code and the output lines.
                    var (ec, ln) = ProcessHelper.RunProcess(
                        "certutil", new[] { "-config", ca.CAConfig!, "-view",
                                            "-restrict", "Disposition=20",
                                            "-out", "CertificateTemplate", "csv" },
                        120000, CancellationToken.None);
                    // A non-zero exit skips this CA without setting the queried flag.
                    if (ec != 0) continue;
                    inv1Queried = true;
                    // Only lines that IsDataLine accepts are kept; the first of them is treated as
                    // the CSV header, so one or fewer lines means there are no rows.
                    var dataLines = ln.Where(CertSearchService.IsDataLine).ToArray();
                    if (dataLines.Length <= 1) continue;

                    var headers = CertSearchService.ParseCsvLine(dataLines[0]);
                    // The template column is found by any of three header spellings, with quotes
                    // trimmed and case ignored; if none matches, the CA contributes no counts.
                    int col1 = Array.FindIndex(headers, h =>
                        h.Trim('"').Equals("Certificate Template", StringComparison.OrdinalIgnoreCase) ||
                        h.Trim('"').Equals("CertificateTemplate", StringComparison.OrdinalIgnoreCase) ||
                        h.Trim('"').Equals("Cert Template", StringComparison.OrdinalIgnoreCase));
                    if (col1 < 0) continue;

                    foreach (var line in dataLines.Skip(1))
                    {
                        var cols = CertSearchService.ParseCsvLine(line);
                        // A row shorter than the header yields an empty string rather than an
                        // index error.
                        string transit = col1 < cols.Length ? cols[col1].Trim('"').Trim() : "";
                        // Resolve the transit value to a catalogued DisplayName:
                        //   1. exact match — handles when transit IS the friendly name
                        //   2. whitespace-collapsed match
                        //   3. first-token match — handles transits that emit
                        //      "<LDAP cn> <Friendly Name>", where the friendly
                        //      name lands behind the internal cn.
                        //   4. last-space-segment match (mirror of #3 for inverse ordering).
                        string mapped = null;
                        // Example: transit "1.2.3 Web Server" misses the exact and space-stripped
                        // lookups, so the text before the first space ("1.2.3") is tried as an
                        // OID. Only if that also misses is the remainder ("Web Server") tried. A
                        // failed TryGetValue leaves mapped null, so mapped is null only when every
                        // step missed.
                        if (!nameMap.TryGetValue(transit, out mapped) &&
                            !nameMap.TryGetValue(transit.Replace(" ", ""), out mapped))
                        {
                            int firstSpace = transit.IndexOf(' ');
                            if (firstSpace > 0
                                && !nameMap.TryGetValue(transit.Substring(0, firstSpace), out mapped))
                            {
                                nameMap.TryGetValue(transit[(firstSpace + 1)..].Trim(), out mapped);
                            }
                        }
                        // Rows whose template resolves to nothing in the catalogue are dropped, so
                        // counts cover catalogued templates only.
                        if (mapped != null)
                        {
                            activeCounts1.TryGetValue(mapped, out int cur);
                            activeCounts1[mapped] = cur + 1;
                        }
                    }
                }
                catch { }
            }

            // One tuple per template in al, keeping the key-size order. Key size reads like "2048+
            // bits", and a template with no EKUs shows "(any)". Active is the resolved count, 0
            // when no row matched, or "—" when no CA was queried.
            var rows1 = al.Select(t => (
                Name:     t.DisplayName,
                KeySize:  t.MinimumKeySize > 0 ? $"{t.MinimumKeySize}+ bits" : "—",
                Hash:     string.IsNullOrEmpty(t.HashAlgorithm) ? "—" : t.HashAlgorithm,
                EKUs:     t.ExtendedKeyUsages.Count == 0 ? Tr("(any)", "(tout)") : TemplateEkuSummary(t),
                Active:   inv1Queried
                            ? (activeCounts1.TryGetValue(t.DisplayName, out int n1) ? n1 : 0).ToString()
                            : "—"
            )).ToList();

            string activeCol = Tr("Active Certs", "Certs actifs");
            // Each width is the longer of the header text and the widest cell. Max cannot throw
            // here because al, and so rows1, is non-empty in this branch.
            int wN = Math.Max(Tr("Template", "Modèle").Length, rows1.Max(r => r.Name.Length));
            int wK = Math.Max(Tr("Key Size", "Taille clé").Length, rows1.Max(r => r.KeySize.Length));
            int wH = Math.Max(Tr("Hash Algorithm", "Algorithme de hachage").Length, rows1.Max(r => r.Hash.Length));
            int wE = Math.Max(Tr("EKUs", "EKUs").Length, rows1.Max(r => r.EKUs.Length));
            int wA = Math.Max(activeCol.Length, rows1.Max(r => r.Active.Length));

            // Pads every cell to its column width so the pipe-delimited table lines up in plain
            // text.
            string Row1(string n, string k, string h, string e, string a) =>
                $"| {n.PadRight(wN)} | {k.PadRight(wK)} | {h.PadRight(wH)} | {e.PadRight(wE)} | {a.PadRight(wA)} |";

            sb.AppendLine(Row1(Tr("Template", "Modèle"), Tr("Key Size", "Taille clé"), Tr("Hash Algorithm", "Algorithme de hachage"), Tr("EKUs", "EKUs"), activeCol));
            foreach (var r in rows1)
                sb.AppendLine(Row1(r.Name, r.KeySize, r.Hash, r.EKUs, r.Active));
            // Explains the "—" cells when no CA query succeeded.
            if (!inv1Queried)
                sb.AppendLine(Tr("  ℹ Active Certs column requires a CA scan — run assessment first.", "  ℹ La colonne Certs actifs nécessite une analyse des AC — lancez d'abord l'évaluation."));
        }
        else
            sb.AppendLine(Tr("  ℹ Run full CA scan with template enumeration to populate.", "  ℹ Lancez une analyse complète des AC avec énumération des modèles."));

        sb.AppendLine();

        // ── 2. Quantum Risk Assessment ────────────────────────────────────
        sb.AppendLine(Tr("## 2 — Quantum Risk Assessment", "## 2 — Évaluation du risque quantique"));
        sb.AppendLine(Tr("### Algorithms at risk from quantum computers (Shor's algorithm)", "### Algorithmes exposés aux ordinateurs quantiques (algorithme de Shor)"));

        // Algorithm-risk table — runtime column widths for bilingual support
        const int qa = 15, qu = 32, qr = 18, qx = 47;
        // The widths are fixed constants rather than measured. PadRight never truncates, so a cell
        // longer than its width is written whole and pushes the rest of that row to the right.
        string QRow(string lh, string rb, string r, string sw) =>
            $"| {lh.PadRight(qa)} | {rb.PadRight(qu)} | {r.PadRight(qr)} | {sw.PadRight(qx)} |";
        // These rows are fixed text for both languages; they do not depend on the scanned
        // inventory.
        sb.AppendLine(QRow(Tr("Algorithm","Algorithme"), Tr("Current Use","Usage actuel"),
                           Tr("Quantum Risk","Risque quantique"), Tr("Recommended Replacement","Remplacement recommandé")));
        sb.AppendLine(QRow("RSA-2048", Tr("Most CA and end-entity certs","Plupart des certs AC/entité"),
                                    Tr("HIGH ⚠","ÉLEVÉ ⚠"),
                                    Tr("ML-KEM (CRYSTALS-Kyber) for encryption","ML-KEM (CRYSTALS-Kyber) pour chiffrement")));
        sb.AppendLine(QRow("RSA-4096", Tr("Some CA root certs","Certains certs racine AC"),
                                    Tr("HIGH ⚠","ÉLEVÉ ⚠"),
                                    Tr("ML-DSA (CRYSTALS-Dilithium) for signatures","ML-DSA (CRYSTALS-Dilithium) pour signatures")));
        sb.AppendLine(QRow("ECDSA P-256", Tr("Modern TLS, code signing","TLS moderne, signature code"),
                                    Tr("HIGH ⚠","ÉLEVÉ ⚠"),
                                    Tr("SLH-DSA (SPHINCS+) for hash-based sigs","SLH-DSA (SPHINCS+) pour signatures hash")));
        sb.AppendLine(QRow("SHA-256/384", Tr("All hashing","Tous les hachages"),
                                    Tr("LOW (Grover)","FAIBLE (Grover)"),
                                    Tr("SHA-384/512 (double key length rule)","SHA-384/512 (règle double longueur clé)")));

        sb.AppendLine();

        // ── 3. NIST PQC Standards ─────────────────────────────────────────
        sb.AppendLine(Tr("## 3 — NIST Post-Quantum Standards (2024)", "## 3 — Standards post-quantiques NIST (2024)"));
        // The bullet lines and reference lines that follow are written in English whatever fr is.
        sb.AppendLine(Tr("NIST published FIPS 203, 204, and 205 in August 2024 — the first finalized PQC standards.", "Le NIST a publié FIPS 203, 204 et 205 en août 2024 — les premiers standards PQC finalisés."));
        sb.AppendLine("  • FIPS 203 — ML-KEM (Module-Lattice Key Encapsulation)  — replaces RSA/ECC for key exchange");
        sb.AppendLine("  • FIPS 204 — ML-DSA (Module-Lattice Digital Signature) — replaces RSA/ECDSA for signatures");
        sb.AppendLine("  • FIPS 205 — SLH-DSA (Stateless Hash-Based Signature)   — alternative hash-based signature scheme");
        sb.AppendLine("References: https://csrc.nist.gov/projects/post-quantum-cryptography");
        sb.AppendLine("            https://nvlpubs.nist.gov/nistpubs/FIPS/NIST.FIPS.203.pdf  (ML-KEM / CRYSTALS-Kyber)");
        sb.AppendLine("            https://nvlpubs.nist.gov/nistpubs/FIPS/NIST.FIPS.204.pdf  (ML-DSA / CRYSTALS-Dilithium)");
        sb.AppendLine("            https://nvlpubs.nist.gov/nistpubs/FIPS/NIST.FIPS.205.pdf  (SLH-DSA / SPHINCS+)");

        sb.AppendLine();

        // ── 4. Migration Roadmap Stages ───────────────────────────────────
        sb.AppendLine(Tr("## 4 — Migration Roadmap", "## 4 — Feuille de route de migration"));

        sb.AppendLine();
        // Phases 1 to 4 are fixed checklists; only the language changes.
        sb.AppendLine(Tr("### Phase 1 — Inventory and Assessment (Now — 6 months)", "### Phase 1 — Inventaire et évaluation (Maintenant — 6 mois)"));
        sb.AppendLine($"  ☐ {Tr("Complete cryptographic inventory (this document — keep updated with each Lordalin scan)", "Complétez l'inventaire cryptographique (ce document — maintenez-le à jour à chaque analyse Lordalin)")}");
        sb.AppendLine($"  ☐ {Tr("Identify certificates with validity > 2030 (highest PQC migration priority)", "Identifiez les certificats avec validité > 2030 (priorité de migration PQC la plus élevée)")}");
        sb.AppendLine($"  ☐ {Tr("Identify all applications and services that rely on PKI certificates", "Identifiez toutes les applications et services qui s'appuient sur des certificats PKI")}");
        sb.AppendLine($"  ☐ {Tr("Assess HSM support for PQC algorithms (firmware updates may be required)", "Évaluez la prise en charge PQC des HSM (mises à jour de firmware peuvent être requises)")}");
        sb.AppendLine($"  ☐ {Tr("Review Windows Server version requirements for PQC support (Windows Server 2025+)", "Révisez les exigences de version Windows Server pour la prise en charge PQC (Windows Server 2025+)")}");

        sb.AppendLine();
        sb.AppendLine(Tr("### Phase 2 — Pilot (6 — 18 months)", "### Phase 2 — Pilote (6 — 18 mois)"));
        sb.AppendLine($"  ☐ {Tr("Deploy a PQC-capable test CA in an isolated environment", "Déployez une AC test compatible PQC dans un environnement isolé")}");
        sb.AppendLine($"  ☐ {Tr("Test hybrid certificates (classical + PQC) for backward compatibility", "Testez les certificats hybrides (classique + PQC) pour la compatibilité ascendante")}");
        sb.AppendLine($"  ☐ {Tr("Identify non-PQC-ready applications and plan remediation or replacement", "Identifiez les applications non compatibles PQC et planifiez leur remédiation ou remplacement")}");
        sb.AppendLine($"  ☐ {Tr("Engage CA software vendor (Microsoft) for PQC roadmap updates", "Contactez le fournisseur de logiciel CA (Microsoft) pour les mises à jour de feuille de route PQC")}");

        sb.AppendLine();
        sb.AppendLine(Tr("### Phase 3 — Production Migration (18 — 36 months)", "### Phase 3 — Migration en production (18 — 36 mois)"));
        sb.AppendLine($"  ☐ {Tr("Deploy new Root CA with PQC algorithm (ML-DSA/SLH-DSA)", "Déployez une nouvelle Root CA avec algorithme PQC (ML-DSA/SLH-DSA)")}");
        sb.AppendLine($"  ☐ {Tr("Issue PQC Issuing CA certificates signed by the new Root CA", "Émettez des certificats AC émettrice PQC signés par la nouvelle Root CA")}");
        sb.AppendLine($"  ☐ {Tr("Migrate highest-risk certificates first (CA certs, code signing, long-validity)", "Migrez en priorité les certificats à risque le plus élevé (certs AC, signature code, longue durée)")}");
        sb.AppendLine($"  ☐ {Tr("Update certificate templates to use PQC algorithms", "Mettez à jour les modèles de certificats pour utiliser les algorithmes PQC")}");
        sb.AppendLine($"  ☐ {Tr("Maintain parallel classical PKI during transition period (dual enrollment)", "Maintenez une PKI classique parallèle pendant la période de transition (double inscription)")}");

        sb.AppendLine();
        sb.AppendLine(Tr("### Phase 4 — Decommission Classical Algorithms (36+ months)", "### Phase 4 — Décommissionnement des algorithmes classiques (36+ mois)"));
        sb.AppendLine($"  ☐ {Tr("Revoke and replace all remaining RSA/ECC certificates", "Révoquez et remplacez tous les certificats RSA/ECC restants")}");
        sb.AppendLine($"  ☐ {Tr("Decommission classical CA hierarchy after all relying parties are migrated", "Décommissionnez la hiérarchie AC classique après migration de toutes les parties dépendantes")}");
        sb.AppendLine($"  ☐ {Tr("Archive classical CA certificates for audit purposes (do not delete)", "Archivez les certificats AC classiques à des fins d'audit (ne pas supprimer)")}");

        sb.AppendLine();

        // ── 5. Specific to current environment ───────────────────────────
        sb.AppendLine(Tr("## 5 — Environment-Specific Recommendations", "## 5 — Recommandations spécifiques à l'environnement"));

        // Find any templates with very long validity or small key sizes
        var longValidity = _allTemplates.Where(t => t.ValidityPeriod.Contains("year", StringComparison.OrdinalIgnoreCase)
            && !t.ValidityPeriod.StartsWith("1 ")).ToList();
        // longValidity keeps templates whose ValidityPeriod contains "year" (case ignored) and
        // does not begin with "1 ". So "2 years" is listed, while "1 year" and "6 weeks" are not.
        if (longValidity.Count > 0)
        {
            sb.AppendLine(Tr("⚠ The following templates have validity periods > 1 year — prioritize for PQC migration:", "⚠ Les modèles suivants ont des périodes de validité > 1 an — priorisez pour la migration PQC :"));
            foreach (var t in longValidity)
                sb.AppendLine($"  • {t.DisplayName}  ({t.ValidityPeriod})");
        }

        // A key size of 0 means no minimum is set, so only sizes from 1 to 2047 count as small.
        var smallKey = _allTemplates.Where(t => t.MinimumKeySize > 0 && t.MinimumKeySize < 2048).ToList();
        if (smallKey.Count > 0)
        {
            sb.AppendLine(Tr("⚠ The following templates have key sizes < 2048 bits — upgrade immediately (classical hardening before PQC migration):", "⚠ Les modèles suivants ont des tailles de clé < 2048 bits — mettez à niveau immédiatement (durcissement classique avant migration PQC) :"));
            foreach (var t in smallKey)
                sb.AppendLine($"  • {t.DisplayName}  ({t.MinimumKeySize} bits)");
        }

        // The all-clear line appears only when both lists are empty; otherwise each non-empty list
        // prints its own warning block.
        if (longValidity.Count == 0 && smallKey.Count == 0)
            sb.AppendLine(Tr("✅ No immediate critical issues found in current template inventory. Proceed with Phase 1.", "✅ Aucun problème critique immédiat trouvé dans l'inventaire des modèles. Procédez avec la Phase 1."));

        sb.AppendLine();

        // ── 5.5 — Manual-Issuance Templates ──────────────────────────────
        // CT_FLAG_PEND_ALL_REQUESTS (0x00000002) in msPKI-Enrollment-Flag means a
        // manager approval step is required before the CA issues. RA signature
        // count (msPKI-RA-Signature) > 0 means one or more agent counter-signatures
        // are needed. Templates with either trigger cannot auto-renew and therefore
        // require explicit coordination across the entire migration window.
        var manualIssuance = _allTemplates
            .Where(t => (t.EnrollmentFlags & 0x00000002) != 0 || t.RASignatureCount > 0)
            .OrderBy(t => t.DisplayName)
            .ToList();

        // The 5.5 heading and explanation are written even when no template qualifies; the branch
        // below then prints either the all-clear or the table.
        sb.AppendLine(Tr(
            "## 5.5 — Manual-Issuance Templates (AD-Flag Driven)",
            "## 5.5 — Modèles à émission manuelle (selon les attributs AD)"
        ));
        sb.AppendLine(Tr(
            "The following templates require manager approval (CT_FLAG_PEND_ALL_REQUESTS in msPKI-Enrollment-Flag) "
          + "or an RA counter-signature (msPKI-RA-Signature > 0) before issuance. Certificates from these templates "
          + "CANNOT auto-renew — each renewal during the PQC migration will require explicit operator action. "
          + "Prioritise them in the migration plan: a manual-issuance template that issues long-lived certificates "
          + "compounds the operational cost of every algorithm rotation.",
            "Les modèles suivants nécessitent l'approbation d'un responsable (CT_FLAG_PEND_ALL_REQUESTS dans msPKI-Enrollment-Flag) "
          + "ou une contre-signature AE (msPKI-RA-Signature > 0) avant émission. Les certificats issus de ces modèles "
          + "NE PEUVENT PAS se renouveler automatiquement — chaque renouvellement lors de la migration PQC nécessitera "
          + "une action explicite de l'opérateur. Priorisez-les dans le plan de migration."
        ));
        sb.AppendLine();

        // With no manual-issuance templates, no CA is queried for this section.
        if (manualIssuance.Count == 0)
        {
            sb.AppendLine(Tr(
                "✅ No templates currently require manager approval or RA counter-signature. Every published "
              + "certificate template supports automatic enrolment / renewal, which minimises the per-cert touch "
              + "cost of the PQ migration.",
                "✅ Aucun modèle ne nécessite actuellement l'approbation d'un responsable ou une contre-signature AE. "
              + "Chaque modèle publié prend en charge l'inscription / renouvellement automatique, ce qui minimise "
              + "le coût par certificat lors de la migration PQ."));
            sb.AppendLine();
        }
        else
        {
            // ── 5.5.1 Master summary table ──
            // Combines template name + config/features + manual-issuance trigger(s)
            // in one view, so the operator can see the complete input surface for
            // the migration without cross-referencing across the rest of the
            // report.
            static string ManualIssuanceTrigger(Lordalin.Models.CertificateTemplate t, string nc)
            {
                // The two triggers mirror the filter that built manualIssuance. For example,
                // EnrollmentFlags 0x3 with RASignatureCount 1 gives "Approval + RA-sig (1)". These
                // labels are English in both languages.
                bool needsApproval = (t.EnrollmentFlags & 0x00000002) != 0;
                bool needsRaSig    = t.RASignatureCount > 0;
                if (needsApproval && needsRaSig)
                    return $"Approval + RA-sig ({t.RASignatureCount})";
                if (needsApproval) return "Approval";
                if (needsRaSig)    return $"RA-sig ({t.RASignatureCount})";
                return nc;
            }

            // Second, independent pass over the same CAs with the same certutil command. Its
            // counts and flag are separate from section 1's, so this table does not depend on
            // whether section 1 ran.
            var activeCounts3 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            bool inv3Queried  = false;
            // The map holds only manual-issuance templates, so rows for any other template resolve
            // to null and are not counted.
            var nameMap3 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in manualIssuance)
            {
                nameMap3[t.DisplayName] = t.DisplayName;
                nameMap3[t.DisplayName.Replace(" ", "")] = t.DisplayName;
                if (!string.IsNullOrEmpty(t.ShortName)) nameMap3[t.ShortName] = t.DisplayName;
                if (!string.IsNullOrEmpty(t.OID)) nameMap3[t.OID] = t.DisplayName;
            }
            foreach (var ca in _caList.Where(c => !string.IsNullOrWhiteSpace(c.CAConfig)))
            {
                try
                {
                    var (ec, ln) = ProcessHelper.RunProcess(
                        "certutil", new[] { "-config", ca.CAConfig!, "-view",
                                            "-restrict", "Disposition=20",
                                            "-out", "CertificateTemplate", "csv" },
                        120000, CancellationToken.None);
                    if (ec != 0) continue;
                    // Set as soon as one CA exits with 0, even if that CA returns no usable rows.
                    inv3Queried = true;
                    var dataLines = ln.Where(CertSearchService.IsDataLine).ToArray();
                    if (dataLines.Length <= 1) continue;
                    var headers = CertSearchService.ParseCsvLine(dataLines[0]);
                    int col1 = Array.FindIndex(headers, h =>
                        h.Trim('"').Equals("Certificate Template", StringComparison.OrdinalIgnoreCase) ||
                        h.Trim('"').Equals("CertificateTemplate", StringComparison.OrdinalIgnoreCase) ||
                        h.Trim('"').Equals("Cert Template", StringComparison.OrdinalIgnoreCase));
                    if (col1 < 0) continue;
                    foreach (var line in dataLines.Skip(1))
                    {
                        var cols = CertSearchService.ParseCsvLine(line);
                        string transit = col1 < cols.Length ? cols[col1].Trim('"').Trim() : "";
                        // Same fallback chain as the section 1 algorithm-profile
                        // table — see the comment there for the rationale behind
                        // each resolution step.
                        string mapped = null;
                        // A hit at any step stops the chain; a complete miss leaves mapped null,
                        // and the row is skipped.
                        if (!nameMap3.TryGetValue(transit, out mapped) &&
                            !nameMap3.TryGetValue(transit.Replace(" ", ""), out mapped))
                        {
                            int firstSpace3 = transit.IndexOf(' ');
                            if (firstSpace3 > 0
                                && !nameMap3.TryGetValue(transit.Substring(0, firstSpace3), out mapped))
                            {
                                nameMap3.TryGetValue(transit[(firstSpace3 + 1)..].Trim(), out mapped);
                            }
                        }
                        if (mapped != null)
                        {
                            activeCounts3.TryGetValue(mapped, out int cur);
                            activeCounts3[mapped] = cur + 1;
                        }
                    }
                }
                catch { }
            }

            // Missing validity, key size or counts fall back to nc here rather than "—".
            var rows3 = manualIssuance.Select(t => (
                Name:     t.DisplayName,
                Trigger:  ManualIssuanceTrigger(t, nc),
                Validity: string.IsNullOrEmpty(t.ValidityPeriod) ? nc : t.ValidityPeriod,
                KeySize:  t.MinimumKeySize > 0 ? $"{t.MinimumKeySize}+ bits" : nc,
                Active:   inv3Queried
                            ? (activeCounts3.TryGetValue(t.DisplayName, out int n3) ? n3 : 0).ToString()
                            : nc
            )).ToList();
            string activeCol3 = Tr("Active Certs", "Certs actifs");
            // rows3 is non-empty in this branch, so Max is safe. The French trigger header is
            // shorter than the English one, which changes the column width.
            int wN3 = Math.Max(Tr("Template", "Modèle").Length,                         rows3.Max(r => r.Name.Length));
            int wT3 = Math.Max(Tr("Manual-Issuance Trigger", "Déclencheur").Length,     rows3.Max(r => r.Trigger.Length));
            int wV3 = Math.Max(Tr("Validity", "Validité").Length,                       rows3.Max(r => r.Validity.Length));
            int wK3 = Math.Max(Tr("Key Size", "Taille clé").Length,                     rows3.Max(r => r.KeySize.Length));
            int wA3 = Math.Max(activeCol3.Length,                                        rows3.Max(r => r.Active.Length));

            string Row3(string n, string t, string v, string k, string a) =>
                $"| {n.PadRight(wN3)} | {t.PadRight(wT3)} | {v.PadRight(wV3)} | {k.PadRight(wK3)} | {a.PadRight(wA3)} |";

            sb.AppendLine(Row3(
                Tr("Template", "Modèle"),
                Tr("Manual-Issuance Trigger", "Déclencheur"),
                Tr("Validity", "Validité"),
                Tr("Key Size", "Taille clé"),
                activeCol3));
            foreach (var r in rows3)
                sb.AppendLine(Row3(r.Name, r.Trigger, r.Validity, r.KeySize, r.Active));
            // Shown when every CA query failed or no CA had a config string.
            if (!inv3Queried)
                sb.AppendLine(Tr("  ℹ Active Certs column requires a CA scan — run assessment first.", "  ℹ La colonne Certs actifs nécessite une analyse des AC — lancez d'abord l'évaluation."));
            sb.AppendLine();
        }

        // ── 6. Certificates with expiry notifications (manual renewal required) ──
        var expiryTmpls = AuditService.GetAppKv("CertExpiryTemplates", "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray()
            .ToList();
        // expiryTmpls comes from the "CertExpiryTemplates" app value split on ';', trimmed, with
        // blanks dropped. For example, "Web Server; ;VPN" gives ["Web Server", "VPN"]. A name
        // listed twice produces two rows and two subsections. When the list is empty, the whole of
        // section 6, heading included, is omitted.
        if (expiryTmpls.Count > 0)
        {
            sb.AppendLine(Tr("## 6 — Certificates Requiring Manual Renewal (Expiry Notification Templates)", "## 6 — Certificats nécessitant un renouvellement manuel (modèles avec notifications d'expiration)"));
            sb.AppendLine(Tr(
                "The following certificate templates are configured for expiry notifications (Operations → EoL Certs). "
              + "Templates with expiry notifications typically indicate that certificates issued on these templates require "
              + "MANUAL intervention for renewal — automated enrollment is either not configured or not available for "
              + "these certificate types. These should be prioritized in the PQC migration plan as they represent "
              + "manual touch-points that will require coordinated action across teams.",
            "Les modèles suivants sont configurés pour les notifications d'expiration (Opérations → Certs EoL). "
          + "Ces modèles indiquent généralement que les certificats nécessitent une intervention MANUELLE pour le renouvellement. "
          + "Ils doivent être priorisés dans le plan de migration PQC car ils représentent des points de contact manuels nécessitant une action coordonnée entre les équipes."));
            sb.AppendLine();

            // Build table of expiry-notification templates — one row per configured name
            var rows = expiryTmpls.Select(n =>
                {
                    // A configured name matches a catalogue template by DisplayName or ShortName,
                    // case ignored, and the first match wins. An unknown name still gets a row,
                    // with its configured text and dashes in every other cell.
                    var t = _allTemplates.FirstOrDefault(x =>
                        string.Equals(x.DisplayName, n, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.ShortName,   n, StringComparison.OrdinalIgnoreCase));
                    if (t == null)
                        return (Name: n, Key: "—", Hash: "—", Validity: "—", EKUs: "—");
                    // Key size here reads like "2048 bits", without the "+" used in sections 1 and
                    // 5.5.
                    return (
                        Name:     t.DisplayName,
                        Key:      t.MinimumKeySize > 0 ? $"{t.MinimumKeySize} bits" : "—",
                        Hash:     string.IsNullOrEmpty(t.HashAlgorithm) ? "—" : t.HashAlgorithm,
                        Validity: string.IsNullOrEmpty(t.ValidityPeriod) ? "—" : t.ValidityPeriod,
                        EKUs:     t.ExtendedKeyUsages.Count == 0 ? Tr("(any)", "(tout)") : TemplateEkuSummary(t)
                    );
                }).ToList();

            // rows has one entry per configured name and is non-empty inside this branch, so Max
            // does not throw.
            int wN3 = Math.Max(Tr("Template", "Modèle").Length,     rows.Max(r => r.Name.Length));
            int wV3 = Math.Max(Tr("Validity", "Validité").Length,   rows.Max(r => r.Validity.Length));
            int wK3 = Math.Max(Tr("Key Size", "Taille clé").Length, rows.Max(r => r.Key.Length));
            int wH3 = Math.Max(Tr("Hash", "Hachage").Length,        rows.Max(r => r.Hash.Length));
            int wE3 = Math.Max(Tr("EKUs", "EKUs").Length,           rows.Max(r => r.EKUs.Length));

            sb.AppendLine($"| {Tr("Template","Modèle").PadRight(wN3)} | {Tr("Validity","Validité").PadRight(wV3)} | {Tr("Key Size","Taille clé").PadRight(wK3)} | {Tr("Hash","Hachage").PadRight(wH3)} | {Tr("EKUs","EKUs").PadRight(wE3)} |");
            foreach (var r in rows)
                sb.AppendLine($"| {r.Name.PadRight(wN3)} | {r.Validity.PadRight(wV3)} | {r.Key.PadRight(wK3)} | {r.Hash.PadRight(wH3)} | {r.EKUs.PadRight(wE3)} |");

            sb.AppendLine();

            // ── 6.1 Active Certificate Inventory (issued certs on these templates) ──
            //
            // PQ migration needs an inventory of every certificate that's about to
            // require manual touch (renewal token transfer, key wrapping, etc.),
            // not just the templates. For each expiry-notification template,
            // enumerate the issued certificates on every CA and emit their
            // Subject CN — operators can then plan touch-points against the
            // actual named certs rather than the abstract template.
            //
            // Strategy:
            //   1. certutil -view -restrict Disposition=20 with Common Name +
            //      Issued Distinguished Name + Certificate Template columns.
            //   2. ExtractDnField pulls the RITM/INC value from the Issued DN
            //      using the per-environment ITSM field name from Settings
            //      (RitmSubjectField) and prefix (PendingOuPattern up to '*').
            //   3. Filter rows where Certificate Template matches one of the
            //      expiry-notification template names. Dedup on
            //      (Template, CN).
            //   4. Print one sub-table per template: Subject CN | RITM.
            sb.AppendLine(Tr(
                "### 6.1 — Active Certificate Inventory (Manual Migration Touch-Points)",
                "### 6.1 — Inventaire des certificats actifs (points de contact de migration manuelle)"));
            // ritmField is compared in upper case. ritmPrefix is PendingOuPattern with trailing
            // '*' and spaces removed, so "ABC*" becomes "ABC". The column header prefers the
            // prefix and falls back to the field name, so field "ou" with pattern "ABC*" gives
            // header "ABC".
            var ritmField = _userSettings.RitmSubjectField.ToUpperInvariant();
            string ritmPrefix = _userSettings.PendingOuPattern.TrimEnd('*', ' ');
            // An empty subject field turns off the DN column request, the extraction, and the
            // second table column all together.
            bool includeRitm  = !string.IsNullOrEmpty(ritmField);
            string ritmHeader = includeRitm
                ? (string.IsNullOrEmpty(ritmPrefix) ? ritmField : ritmPrefix)
                : "";

            // The note names the configured Subject field so a reader can
            // reproduce the RITM extraction against the same data.
            string ritmTraceNote = includeRitm
                ? (fr
                    ? $" La valeur {ritmHeader} est extraite du champ {ritmField} du sujet tel que configuré dans les paramètres de l'application."
                    : $" The {ritmHeader} value is extracted from the Subject {ritmField} field as configured in Application Settings.")
                : "";

            // The trace note is appended to both language variants; it is an empty string when no
            // field is configured.
            sb.AppendLine(Tr(
                $"The following tables list every distinct Subject CN currently active on each monitored template. "
              + $"Each entry represents a certificate that will require MANUAL action during the PQC migration." + ritmTraceNote,
                $"Les tableaux suivants listent chaque CN de sujet distinct actuellement actif sur chaque modèle surveillé. "
              + $"Chaque entrée représente un certificat qui nécessitera une action MANUELLE lors de la migration PQC." + ritmTraceNote));
            sb.AppendLine();

            // Map raw template strings from `certutil -view` back to the friendly
            // DisplayName used by the catalog. NDES templates in particular emit
            // their LDAP cn rather than the friendly name from
            // msPKI-Template-Name — without this mapping the per-template
            // filter would miss every NDES issuance.
            var displayNameBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Unlike the section 1 maps, every key here resolves to the configured name, not the
            // catalogue DisplayName, so inventory entries can be grouped by comparing with
            // expiryTmpls directly. The combined "OID DisplayName" and "OID ShortName" keys let a
            // whole two-part certutil value match exactly, before the split fallbacks are needed.
            foreach (var dispName in expiryTmpls)
            {
                displayNameBy[dispName] = dispName;
                displayNameBy[dispName.Replace(" ", "")] = dispName;

                // Uses the same DisplayName-or-ShortName match as the table rows above; with no
                // catalogue hit, only the name and its space-stripped form are registered.
                var prevTmpl = _allTemplates.FirstOrDefault(t =>
                    string.Equals(t.DisplayName, dispName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.ShortName, dispName, StringComparison.OrdinalIgnoreCase));
                if (prevTmpl != null)
                {
                    if (!string.IsNullOrEmpty(prevTmpl.OID))
                        displayNameBy[prevTmpl.OID] = dispName;
                    if (!string.IsNullOrEmpty(prevTmpl.ShortName))
                        displayNameBy[prevTmpl.ShortName] = dispName;
                    if (!string.IsNullOrEmpty(prevTmpl.DisplayName))
                        displayNameBy[prevTmpl.DisplayName] = dispName;
                    if (!string.IsNullOrEmpty(prevTmpl.OID) && !string.IsNullOrEmpty(prevTmpl.DisplayName))
                        displayNameBy[prevTmpl.OID + " " + prevTmpl.DisplayName] = dispName;
                    if (!string.IsNullOrEmpty(prevTmpl.OID) && !string.IsNullOrEmpty(prevTmpl.ShortName))
                        displayNameBy[prevTmpl.OID + " " + prevTmpl.ShortName] = dispName;
                }
            }

            // Collects matches from every CA before grouping, so a subject issued by several CAs
            // is merged into one row later.
            var inventoryCerts = new List<(string TemplateKey, string CN, string RITM)>();
            bool inv6Queried = false;
            // Kept as a list so the per-template messages can tell "no CA configured" apart from
            // "every query failed".
            var casWithConfig = _caList
                .Where(ca => !string.IsNullOrWhiteSpace(ca.CAConfig))
                .ToList();
            foreach (var ca in casWithConfig)
            {
                try
                {
                    // The distinguished-name column is requested only when a subject field is
                    // configured.
                    string viewCols = includeRitm
                        ? "CommonName,DistinguishedName,CertificateTemplate"
                        : "CommonName,CertificateTemplate";
                    // Third certutil pass; it uses the same filter and timeout as sections 1 and
                    // 5.5 but asks for more columns.
                    var (ec, ln) = Lordalin.Helpers.ProcessHelper.RunProcess(
                        "certutil", new[] { "-config", ca.CAConfig!, "-view",
                                            "-restrict", "Disposition=20",
                                            "-out", viewCols, "csv" },
                        120000, CancellationToken.None);
                    // As in sections 1 and 5.5, the flag records that at least one CA answered, so
                    // failed queries are not shown as an absence of certificates.
                    if (ec != 0) continue;
                    inv6Queried = true;

                    var dataLines = ln.Where(Lordalin.Services.CertSearchService.IsDataLine).ToArray();
                    if (dataLines.Length <= 1) continue;
                    var headers = Lordalin.Services.CertSearchService.ParseCsvLine(dataLines[0]);

                    // Each column is located by any of several header spellings. dnIdx is -1 when
                    // extraction is off, and Get turns any out-of-range index, including -1, into
                    // an empty string.
                    int cnIdx      = FindHeader(new[] { "Common Name", "CommonName", "Issued Common Name", "SubjectCommonName" }, headers);
                    int dnIdx      = includeRitm ? FindHeader(new[] { "Issued Distinguished Name", "DistinguishedName", "Distinguished Name", "Subject" }, headers) : -1;
                    int templateIdx= FindHeader(new[] { "Certificate Template", "CertificateTemplate", "Cert Template" }, headers);

                    foreach (var line in dataLines.Skip(1))
                    {
                        var cols = Lordalin.Services.CertSearchService.ParseCsvLine(line);
                        // Reads a cell from the current row, trimmed of quotes and whitespace, or
                        // "" if the row is too short.
                        string Get(int i) { if (i < 0 || i >= cols.Length) return ""; return cols[i].Trim('"').Trim(); }
                        string rawTmpl     = Get(templateIdx);
                        string matchedKey = null;
                        // The resolution chain also acts as the filter: certificates on templates
                        // outside the expiry list resolve to null and are skipped.
                        if (!displayNameBy.TryGetValue(rawTmpl, out matchedKey)
                            && !displayNameBy.TryGetValue(rawTmpl.Replace(" ", ""), out matchedKey))
                        {
                            int firstSpace6 = rawTmpl.IndexOf(' ');
                            if (firstSpace6 > 0
                                && !displayNameBy.TryGetValue(rawTmpl.Substring(0, firstSpace6), out matchedKey))
                            {
                                displayNameBy.TryGetValue(rawTmpl[(firstSpace6 + 1)..].Trim(), out matchedKey);
                            }
                        }
                        if (matchedKey == null) continue;
                        string cn   = Get(cnIdx);
                        // Certificates with an empty CN all share the "(no CN)" label, so
                        // per-template deduplication collapses them into one row.
                        if (string.IsNullOrEmpty(cn)) cn = Tr("(no CN)", "(sans CN)");
                        string ritm = "";
                        if (includeRitm)
                        {
                            // Values that ExtractDnField returns for the configured field are kept
                            // when non-empty and, if a prefix is set, when they start with it
                            // (case ignored). Several survivors are joined with ", ", for example
                            // "ABC1, ABC2"; none gives an empty cell.
                            var rs = ExtractDnField(Get(dnIdx), ritmField)
                                .Where(r => !string.IsNullOrEmpty(r)
                                         && (string.IsNullOrEmpty(ritmPrefix) || r.StartsWith(ritmPrefix, StringComparison.OrdinalIgnoreCase)))
                                .ToList();
                            ritm = rs.Count > 0 ? string.Join(", ", rs) : "";
                        }
                        // Entries are appended in CA order and then row order, which decides which
                        // RITM is "first" during deduplication.
                        inventoryCerts.Add((matchedKey, cn, ritm));
                    }
                }
                catch { }
            }

            // One subsection per configured name, in configuration order; entries are matched by
            // the configured name itself, which the displayNameBy values guarantee.
            foreach (var tmplName in expiryTmpls)
            {
                // Deduplication is case-insensitive on CN and also spans CAs, because
                // inventoryCerts already merges them.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var rowsForTmpl = new List<(string CN, string RITM)>();
                foreach (var c in inventoryCerts.Where(cc =>
                    cc.TemplateKey.Equals(tmplName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Dedup by CN — the first RITM seen for a subject is kept.
                    if (seen.Add(c.CN)) rowsForTmpl.Add((c.CN, c.RITM));
                }

                // The heading prints the name exactly as configured, not the catalogue
                // DisplayName.
                sb.AppendLine($"{Tr("#### Template", "#### Modèle")}: {tmplName}");
                // This message only covers the case where no CA has a config string. CAs that are
                // configured but whose queries all failed get the "not collected" message below.
                if (casWithConfig.Count == 0)
                {
                    sb.AppendLine(Tr("  ℹ No CAs configured — run a CA scan first.", "  ℹ Aucune AC configurée — lancez d'abord une analyse des AC."));
                }
                else if (!inv6Queried)
                {
                    sb.AppendLine(Tr("  ℹ Active certificates not collected — no CA query succeeded.", "  ℹ Certificats actifs non collectés — aucune requête AC n'a abouti."));
                }
                else if (rowsForTmpl.Count == 0)
                {
                    // Reached only when at least one CA answered but none of its rows resolved to
                    // this template.
                    sb.AppendLine(Tr("  ✅ No active certificates found for this template.", "  ✅ Aucun certificat actif trouvé pour ce modèle."));
                }
                else
                {
                    // rowsForTmpl is non-empty in this branch, so Max is safe.
                    int wCn  = Math.Max(Tr("Subject CN", "Sujet CN").Length,
                                        rowsForTmpl.Max(r => r.CN.Length));
                    if (includeRitm)
                    {
                        // When every RITM cell is empty, the column stays as wide as its header.
                        int wRitm = Math.Max(ritmHeader.Length,
                                              rowsForTmpl.Any(r => r.RITM.Length > 0)
                                                ? rowsForTmpl.Max(r => r.RITM.Length)
                                                : ritmHeader.Length);
                        sb.AppendLine($"| {Tr("Subject CN", "Sujet CN").PadRight(wCn)} | {ritmHeader.PadRight(wRitm)} |");
                        foreach (var r in rowsForTmpl)
                            sb.AppendLine($"| {r.CN.PadRight(wCn)} | {r.RITM.PadRight(wRitm)} |");
                    }
                    else
                    {
                        // No subject field configured — collapse to a CN-only
                        // single-column table.
                        sb.AppendLine($"| {Tr("Subject CN", "Sujet CN").PadRight(wCn)} |");
                        foreach (var r in rowsForTmpl)
                            sb.AppendLine($"| {r.CN.PadRight(wCn)} |");
                    }
                    // The count is of distinct CNs after deduplication, not of certificates
                    // issued.
                    sb.AppendLine(Tr($"  {rowsForTmpl.Count} distinct subject(s)", $"  {rowsForTmpl.Count} sujet(s) distinct(s)"));
                }
                sb.AppendLine();
            }

            // ── PQ migration action plan ──
            sb.AppendLine(Tr(
                "Action items for each template above:\n" +
                "  ☐ Identify all certificate holders and application owners\n" +
                "  ☐ Document the manual renewal process (who requests, who approves, how is it distributed)\n" +
                "  ☐ Assess whether the renewal process can be automated before PQC migration\n" +
                "  ☐ Include these templates in the PQC pilot (Phase 2) to validate hybrid cert compatibility\n" +
                "  ☐ Plan coordinated cutover — manual renewal means there is no auto-rollback if PQC fails",
                "Actions requises pour chaque modèle ci-dessus :\n" +
                "  ☐ Identifier tous les détenteurs de certificats et propriétaires d'applications\n" +
                "  ☐ Documenter le processus de renouvellement manuel (qui demande, qui approuve, comment distribuer)\n" +
                "  ☐ Évaluer si le processus de renouvellement peut être automatisé avant la migration PQC\n" +
                "  ☐ Inclure ces modèles dans le pilote PQC (Phase 2) pour valider la compatibilité des certs hybrides\n" +
                "  ☐ Planifier une bascule coordonnée — le renouvellement manuel signifie qu'il n'y a pas de rollback auto si PQC échoue"
            ));
            sb.AppendLine();
        }

        // The references section is written unconditionally; apart from its heading, its lines are
        // the same in both languages.
        sb.AppendLine(Tr("## 7 — References", "## 7 — Références"));
        sb.AppendLine("    https://csrc.nist.gov/projects/post-quantum-cryptography              NIST PQC Project");
        sb.AppendLine("    https://nvlpubs.nist.gov/nistpubs/FIPS/NIST.FIPS.203.pdf             FIPS 203 (ML-KEM)");
        sb.AppendLine("    https://nvlpubs.nist.gov/nistpubs/FIPS/NIST.FIPS.204.pdf             FIPS 204 (ML-DSA)");
        sb.AppendLine("    https://nvlpubs.nist.gov/nistpubs/FIPS/NIST.FIPS.205.pdf             FIPS 205 (SLH-DSA)");
        sb.AppendLine("    https://www.nsa.gov/Cybersecurity/Quantum-Computing-and-Post-Quantum-Cryptography/  NSA CNSA 2.0");
        sb.AppendLine("    https://www.cisa.gov/quantum                                         CISA PQC Resources");
        sb.AppendLine("    https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/     Microsoft ADCS");
        sb.AppendLine("    https://www.enisa.europa.eu/topics/cryptography/post-quantum-cryptography  ENISA PQC");
        sb.AppendLine();

        // Only the certutil queries reach outside the method; the assembled text is returned
        // without being stored or shown here.
        return sb.ToString();
    }
}
