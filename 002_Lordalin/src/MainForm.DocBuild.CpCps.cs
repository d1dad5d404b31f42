/*
 * Produces the text of a certificate policy (CP) and a certification practice statement (CPS) in
 * English or French, and writes document text out as Word files. The DocBuild methods return plain
 * strings whose lines start with prefixes such as "# ", "## ", "• ", "ℹ " and "⚠ ". They fill in
 * the organization, a date, location values read through AuditService.GetAppKv and one entry per
 * CA in _caList. DocGenerateDocx hands text from GetDocContent or GetDocContentFr to
 * ExportService, while DocExportWord turns those prefixes into Word paragraphs and tables itself.
 * Both methods open the saved file afterwards.
 */
using System.Diagnostics;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Returns the CP as prefixed text lines. The org and date values are inserted as given, fr
    /// picks the French or English wording, and the CA list reflects _caList at the moment of the
    /// call. The two language branches are separate hand-written line lists, so a change to a
    /// section in one branch has to be made in the other to keep them matching.
    /// </summary>
    string DocBuild_CpPolicy(string org, string date, bool fr)
    {
        var sb = new System.Text.StringBuilder();
        // Each location part falls back to a bracketed placeholder when the stored value is null,
        // empty or whitespace, so the header never shows a blank slot; with nothing stored it
        // reads "[City], [Province/State], [Country]".
        string _country   = string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgCountry",   "")) ? "[Country]"         : AuditService.GetAppKv("OrgCountry",   "");
        string _province  = string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgProvince",  "")) ? "[Province/State]"  : AuditService.GetAppKv("OrgProvince",  "");
        string _city      = string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgCity",      "")) ? "[City]"            : AuditService.GetAppKv("OrgCity",      "");
        // Everything below branches on fr; both branches emit the same nine numbered RFC 3647
        // sections in the same order.
        if (fr)
        {
            sb.AppendLine("# Politique de certification (PC)");
            sb.AppendLine($"Organisation\u00A0: {org}   |   {_city}, {_province}, {_country}   |   Généré le\u00A0: {date}");
            sb.AppendLine();
            // Lines beginning with "ℹ " are informational notes; DocExportWord gives them their
            // own colour and formatting, separate from bullets.
            sb.AppendLine("ℹ Cette PC suit la structure de la RFC 3647 (Internet X.509 PKI CP et CPS Framework).");
            sb.AppendLine();
            sb.AppendLine("## 1. Introduction");
            sb.AppendLine("### 1.1 Présentation");
            sb.AppendLine($"La présente Politique de certification de {org} établit les règles et exigences régissant la création, la gestion, la distribution, l’utilisation et la révocation des certificats numériques.");
            sb.AppendLine("### 1.2 Identifiant du document (OID)");
            sb.AppendLine("ℹ Enregistrer un OID auprès d’une autorité reconnue pour identifier officiellement cette PC.");
            sb.AppendLine("### 1.3 Entités ICP");
            // One bullet per discovered CA, with the name followed by the server in parentheses,
            // for example "• CorpCA  (srv01)".
            foreach (var ca in _caList) sb.AppendLine($"• {ca.CAName}  ({ca.ServerName})");
            // With an empty _caList the loop writes nothing, so this note takes the place of the
            // entity list.
            if (_caList.Count == 0) sb.AppendLine("ℹ Aucune AC découverte.");
            sb.AppendLine();
            sb.AppendLine("## 2. Publication et référentiel");
            sb.AppendLine("• La PC est publiée à une URL stable et accessible au public");
            sb.AppendLine("• Les LRC sont publiées selon la planification de chaque AC");
            sb.AppendLine();
            sb.AppendLine("## 3. Identification et authentification");
            sb.AppendLine("• Vérification d’identité requise avant toute émission");
            sb.AppendLine("• Ordinateurs joints au domaine : authentification via Kerberos/AD");
            sb.AppendLine("• Certificats élevés : approbation manuelle requise");
            sb.AppendLine();
            sb.AppendLine("## 4. Exigences opérationnelles sur le cycle de vie des certificats");
            sb.AppendLine("• Inscription via auto-inscription GPO ou manuellement");
            // "[X]" is literal placeholder text left for the reader to fill in; nothing
            // substitutes it.
            sb.AppendLine("• Révocation dans un délai de [X] heures après détection");
            sb.AppendLine();
            sb.AppendLine("## 5. Contrôles physiques, procéduraux et du personnel");
            sb.AppendLine("• L’AC racine est hors ligne dans un emplacement physiquement sécurisé");
            sb.AppendLine("• Accès réservé au personnel autorisé (membres de PKI-Admins)");
            sb.AppendLine();
            sb.AppendLine("## 6. Contrôles techniques de sécurité");
            // Key sizes and algorithms are fixed text and are not read from the discovered CAs.
            sb.AppendLine("• Génération de clés\u00A0: RSA 4096 (AC racine), RSA 2048 (AC émettrices)");
            sb.AppendLine("• Algorithme de hachage\u00A0: SHA-256 minimum");
            sb.AppendLine();
            sb.AppendLine("## 7. Profils de certificats et de LRC");
            sb.AppendLine("• Format\u00A0: X.509 v3 (RFC 5280) • Signature\u00A0: SHA256WithRSAEncryption");
            sb.AppendLine();
            sb.AppendLine("## 8. Vérification de conformité");
            sb.AppendLine("• Audit interne annuel • Revue des journaux d’audit trimestrielle");
            sb.AppendLine();
            sb.AppendLine("## 9. Autres aspects commerciaux et juridiques");
            sb.AppendLine($"• Certificats réservés à l’usage interne de {org}");
            sb.AppendLine("• Toute utilisation externe nécessite une approbation de la direction");
        }
        else
        {
            // English branch: same section layout as the French one, with a few extra bullets in
            // several sections.
            sb.AppendLine("# Certificate Policy (CP)");
            sb.AppendLine($"Organization: {org}   |   {_city}, {_province}, {_country}   |   Generated: {date}");
            sb.AppendLine();
            sb.AppendLine("ℹ This CP follows the structure defined by RFC 3647 (Internet X.509 PKI Certificate Policy and Certification Practices Framework).");
            sb.AppendLine();
            sb.AppendLine("## 1. Introduction");
            sb.AppendLine("### 1.1 Overview");
            sb.AppendLine($"This Certificate Policy (CP) of {org} establishes the rules and requirements governing the creation, management, distribution, use, and revocation of digital certificates.");
            sb.AppendLine("### 1.2 Document Identifier (OID)");
            sb.AppendLine("ℹ Register an OID with a recognized authority to officially identify this CP.");
            sb.AppendLine("### 1.3 PKI Entities");
            // Same per-CA bullet format as the French branch.
            foreach (var ca in _caList) sb.AppendLine($"• {ca.CAName}  ({ca.ServerName})");
            // The empty-list note here also tells the user to run the CA scan, since the list only
            // fills from _caList.
            if (_caList.Count == 0) sb.AppendLine("ℹ No CAs discovered — run the CA scan.");
            sb.AppendLine();
            sb.AppendLine("## 2. Publication and Repository Responsibilities");
            sb.AppendLine("• This CP is published at a stable, publicly accessible URL");
            sb.AppendLine("• CRLs are published on the schedule configured on each CA");
            sb.AppendLine("• OCSP responses available in real time (if OCSP responder deployed)");
            sb.AppendLine();
            sb.AppendLine("## 3. Identification and Authentication");
            sb.AppendLine("• Identity verification required before issuing any certificate");
            sb.AppendLine("• Domain-joined computers: authenticated via Kerberos / Active Directory");
            sb.AppendLine("• Elevated-trust certificates require manual CA Manager approval");
            sb.AppendLine();
            sb.AppendLine("## 4. Certificate Life-Cycle Operational Requirements");
            sb.AppendLine("• Certificate requests submitted via GPO auto-enrollment or manual enrollment");
            sb.AppendLine("• Revocation performed within [X] hours of detecting a compromise");
            sb.AppendLine("• Certificates may be renewed up to 30 days before expiration");
            sb.AppendLine();
            sb.AppendLine("## 5. Facility, Management, and Operational Controls");
            sb.AppendLine("• Root CA is offline and stored in a physically secured location");
            sb.AppendLine("• PKI operations restricted to authorized personnel (PKI-Admins group)");
            sb.AppendLine("• Access logged and reviewed quarterly");
            sb.AppendLine();
            sb.AppendLine("## 6. Technical Security Controls");
            sb.AppendLine("• Key generation: RSA 4096 for Root CA; RSA 2048 for Issuing CAs");
            sb.AppendLine("• Hash algorithm: SHA-256 minimum");
            sb.AppendLine("• CA private key stored in HSM (recommended) or DPAPI-protected");
            sb.AppendLine();
            sb.AppendLine("## 7. Certificate, CRL, and OCSP Profiles");
            sb.AppendLine("• Certificate format: X.509 v3 (RFC 5280)");
            sb.AppendLine("• Signature algorithm: SHA256WithRSAEncryption");
            sb.AppendLine("• Required subject fields: CN, O, C; SAN as applicable");
            sb.AppendLine();
            sb.AppendLine("## 8. Compliance Audit and Other Assessments");
            sb.AppendLine("• Internal PKI audit at least once per year");
            sb.AppendLine("• CA audit log review quarterly");
            sb.AppendLine();
            sb.AppendLine("## 9. Other Business and Legal Matters");
            // The organization name is interpolated into the closing usage statement, for example
            // "Certificates issued by Acme PKI are for internal use only".
            sb.AppendLine($"• Certificates issued by {org} PKI are for internal use only");
            sb.AppendLine("• External use requires prior approval from management");
        }
        // The string ends with the line terminator from the last AppendLine, so a caller that
        // splits on newlines gets one trailing empty line.
        return sb.ToString();
    }

    /// <summary>
    /// Returns the CPS in the same prefixed-text form as the CP. It adds a review advisory, a
    /// heading with server and config per CA, and certutil revocation commands built from each CA's
    /// CAConfig. Location placeholders work exactly as in DocBuild_CpPolicy.
    /// </summary>
    string DocBuild_CpsStatement(string org, string date, bool fr)
    {
        var sb = new System.Text.StringBuilder();
        // Same fallback rule as the CP: a whitespace or missing value becomes the bracketed
        // placeholder.
        string _country  = string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgCountry",  "")) ? "[Country]"        : AuditService.GetAppKv("OrgCountry",  "");
        string _province = string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgProvince", "")) ? "[Province/State]" : AuditService.GetAppKv("OrgProvince", "");
        string _city     = string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgCity",     "")) ? "[City]"           : AuditService.GetAppKv("OrgCity",     "");
        if (fr)
        {
            sb.AppendLine("# Déclaration des pratiques de certification (DPC)");
            sb.AppendLine($"Organisation\u00A0: {org}   |   {_city}, {_province}, {_country}   |   Généré le\u00A0: {date}");
            sb.AppendLine();
            // The "⚠ " prefix marks a warning line, which DocExportWord renders with its own
            // colour, separate from the "ℹ " notes.
            sb.AppendLine("⚠ AVIS : Ce document a été généré automatiquement par Lordalin et nécessite une révision et une ratification manuelles. Il ne constitue pas une Déclaration des pratiques de certification officielle tant qu'il n'a pas été formellement examiné, complété et accepté par écrit par l'autorité compétente de l'organisation.");
            sb.AppendLine();
            sb.AppendLine("ℹ Cette DPC suit la structure de la RFC 3647. Elle décrit COMMENT les pratiques PKI sont mises en œuvre.");
            sb.AppendLine();
            sb.AppendLine("## 1. Introduction");
            sb.AppendLine($"La présente DPC de {org} décrit les pratiques utilisées pour mettre en œuvre la Politique de certification.");
            // Each CA gets its own "###" heading plus one bullet with its server and config
            // string, so the introduction grows by two lines per CA.
            foreach (var ca in _caList)
            {
                sb.AppendLine($"### AC couverte\u00A0: {ca.CAName}");
                sb.AppendLine($"• Serveur\u00A0: {ca.ServerName}   •  Config\u00A0: {ca.CAConfig}");
            }
            sb.AppendLine();
            sb.AppendLine("## 2. Publication et référentiel");
            sb.AppendLine("• La DPC est publiée à une URL stable référencée dans l’extension CPS (OID 1.3.6.1.5.5.7.2.1)");
            sb.AppendLine();
            sb.AppendLine("## 3. Identification et authentification");
            sb.AppendLine("• Inscription auto\u00A0: vérification via l’appartenance au domaine AD");
            sb.AppendLine("• Inscription manuelle\u00A0: vérification par un administrateur PKI avant approbation");
            sb.AppendLine();
            sb.AppendLine("## 4. Exigences opérationnelles");
            sb.AppendLine("### Inscription");
            // Command lines are indented by four spaces. In DocExportWord any line starting with a
            // space falls to the indented-command branch, which trims the spaces and applies its
            // own style.
            sb.AppendLine("    certreq -new request.inf csr.txt");
            sb.AppendLine("### Révocation");
            // CAConfig is wrapped in escaped quotes so that a config string containing spaces
            // stays a single -config argument; <Série> and <Code> are left for the reader to
            // replace.
            foreach (var ca in _caList) sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -revoke <Série> <Code>");
            // With no CAs, a generic placeholder command is written so the revocation section is
            // never empty.
            if (_caList.Count == 0) sb.AppendLine("    certutil -config \"<AC>\" -revoke <Série> <Code>");
            sb.AppendLine();
            sb.AppendLine("## 5. Contrôles physiques et procéduraux");
            sb.AppendLine("• AC racine hors ligne dans un coffre-fort verrouillé");
            sb.AppendLine("• Accès à l’AC racine\u00A0: minimum deux personnes avec journal d’accès signé");
            sb.AppendLine();
            sb.AppendLine("## 6. Contrôles techniques");
            sb.AppendLine("• AC racine\u00A0: RSA 4096, valid 20 ans, SHA-256");
            sb.AppendLine("• AC émettrice\u00A0: RSA 2048, valid 10 ans, SHA-256");
            sb.AppendLine("• Certificats\u00A0: RSA 2048 minimum, validité selon le modèle");
            sb.AppendLine();
            sb.AppendLine("## 7. Profils");
            sb.AppendLine("• Format\u00A0: X.509 v3 (RFC 5280)");
            sb.AppendLine("• Extensions requises\u00A0: CDP, AIA, Key Usage, Extended Key Usage, Basic Constraints");
            sb.AppendLine();
            sb.AppendLine("## 8. Vérification de conformité");
            sb.AppendLine("• Audit interne annuel par l’équipe de sécurité de l’information");
            sb.AppendLine("• Examen des journaux d’audit CA chaque trimestre");
            sb.AppendLine();
            sb.AppendLine("## 9. Autres aspects");
            sb.AppendLine("• Certificats à usage interne uniquement, sauf indication contraire");
            sb.AppendLine("• Toute utilisation externe nécessite l’approbation du RSSI");
            sb.AppendLine("• Cette DPC est révisée annuellement et après tout changement opérationnel significatif");
        }
        else
        {
            sb.AppendLine("# Certification Practice Statement (CPS)");
            sb.AppendLine($"Organization: {org}   |   {_city}, {_province}, {_country}   |   Generated: {date}");
            sb.AppendLine();
            sb.AppendLine("⚠ ADVISORY: This document has been auto-generated by Lordalin and requires manual review and ratification. It is not an official Certification Practice Statement until formally reviewed, completed, and accepted in writing by the appropriate business authority.");
            sb.AppendLine();
            sb.AppendLine("ℹ This CPS follows the structure defined by RFC 3647. It describes HOW PKI practices are implemented.");
            sb.AppendLine();
            sb.AppendLine("## 1. Introduction");
            sb.AppendLine($"This Certification Practice Statement of {org} describes the practices used to implement the Certificate Policy.");
            foreach (var ca in _caList)
            {
                sb.AppendLine($"### CA Covered: {ca.CAName}");
                sb.AppendLine($"• Server: {ca.ServerName}   •  Config: {ca.CAConfig}");
            }
            // Unlike the French branch, the English branch adds this note when no CA was found,
            // asking for the details to be completed manually.
            if (_caList.Count == 0) sb.AppendLine("ℹ No CAs discovered — complete CA details manually.");
            sb.AppendLine();
            sb.AppendLine("## 2. Publication and Repository Responsibilities");
            sb.AppendLine("• This CPS is published at a stable URL referenced in the CP CPS extension (OID 1.3.6.1.5.5.7.2.1)");
            sb.AppendLine("• CRLs published automatically per each CA's configured schedule");
            sb.AppendLine();
            sb.AppendLine("## 3. Identification and Authentication");
            sb.AppendLine("• Auto-enrollment: identity verified via Active Directory domain membership");
            sb.AppendLine("• Manual enrollment: requester verified by PKI administrator before approval");
            sb.AppendLine("• CA Manager approval required for templates with the approval flag enabled");
            sb.AppendLine();
            sb.AppendLine("## 4. Operational Requirements");
            sb.AppendLine("### Enrollment");
            // The trailing "# Generate..." sits mid-line, so it is not read as a heading; the line
            // starts with spaces and is treated as a command line.
            sb.AppendLine("    certreq -new request.inf csr.txt  # Generate a manual certificate request");
            sb.AppendLine("### Revocation");
            // One revocation command per CA, quoted the same way as in the French branch.
            foreach (var ca in _caList) sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -revoke <SerialNumber> <ReasonCode>");
            // "\\" in the literal yields a single backslash, so the placeholder reads
            // <Server\CAName>.
            if (_caList.Count == 0) sb.AppendLine("    certutil -config \"<Server\\CAName>\" -revoke <SerialNumber> <ReasonCode>");
            sb.AppendLine("### Renewal");
            sb.AppendLine("• Automatic via GPO auto-enrollment; manual: same steps as initial enrollment");
            sb.AppendLine();
            sb.AppendLine("## 5. Physical, Procedural, and Personnel Controls");
            sb.AppendLine("• Root CA stored offline in a locked vault or physically secured enclosure");
            sb.AppendLine("• Root CA access: minimum two authorized persons, signed access log required");
            sb.AppendLine("• PKI administrators complete PKI security training before being granted admin rights");
            sb.AppendLine();
            sb.AppendLine("## 6. Technical Security Controls");
            sb.AppendLine("• Root CA: RSA 4096, 20-year validity, SHA-256");
            sb.AppendLine("• Issuing CA: RSA 2048, 10-year validity, SHA-256");
            sb.AppendLine("• Issued certificates: RSA 2048 minimum, validity per template (1–3 years)");
            sb.AppendLine();
            sb.AppendLine("## 7. Certificate, CRL, and OCSP Profiles");
            sb.AppendLine("• Format: X.509 v3 (RFC 5280)");
            sb.AppendLine("• Required extensions: CDP, AIA, Key Usage, Extended Key Usage, Basic Constraints");
            sb.AppendLine();
            sb.AppendLine("## 8. Compliance Audit and Other Assessments");
            sb.AppendLine("• Annual internal PKI audit by the information security team");
            sb.AppendLine("• CA audit log review quarterly");
            sb.AppendLine("• Audit report available upon request from the Lordalin");
            sb.AppendLine();
            sb.AppendLine("## 9. Other Business and Legal Matters");
            sb.AppendLine($"• Certificates issued by {org} are for internal use only unless otherwise specified");
            sb.AppendLine("• External use requires CISO approval");
            sb.AppendLine("• This CPS is reviewed annually and after any significant operational change");
        }
        // Returns the assembled CPS text; nothing here writes to disk.
        return sb.ToString();
    }

    /// <summary>
    /// Exports the document for key to a .docx file that the user picks. It builds the display
    /// title from GetDocTitle and the current CA name. The file name comes from those values or,
    /// for "template_deploy", from the current template name. The CPS uses its own ExportService
    /// call with location values, and every other key uses the generic one.
    /// </summary>
    void DocGenerateDocx(string key)
    {
        // Falls back to "Your Organization" when no OrgName value is stored or it is blank.
        string orgName = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgName", "")) ? AuditService.GetAppKv("OrgName", "") : "Your Organization";
        string rawDocTitle = GetDocTitle(key);
        // _currentDocCaName is trimmed so that a name of only spaces counts as no CA and adds no
        // suffix.
        string caName  = _currentDocCaName.Trim();
        // With title "CPS" and CA "CorpCA" the title becomes "CPS — CorpCA" (em dash); with no CA
        // it stays "CPS".
        string docTitle = string.IsNullOrEmpty(caName) ? rawDocTitle : rawDocTitle + " — " + caName;
        // The template name is used only for the "template_deploy" key and only when it is
        // non-empty; every other case leaves it empty.
        string tmplName = key == "template_deploy" && !string.IsNullOrEmpty(_currentDocTmplName) ? _currentDocTmplName : "";
        // A template name takes precedence and gives "Template-WebServer"; otherwise the title is
        // joined to the CA name with a plain hyphen, "CPS - CorpCA", or used alone.
        string fileSafe = string.IsNullOrEmpty(tmplName) ? (string.IsNullOrEmpty(caName) ? rawDocTitle : rawDocTitle + " - " + caName) : "Template-" + tmplName;
        // Splitting on the platform's invalid file-name characters and concatenating the pieces
        // removes them; for example "Root: CA" becomes "Root CA" before ".docx" is appended.
        var safeName = string.Concat(fileSafe.Split(System.IO.Path.GetInvalidFileNameChars())) + ".docx";
        using var sfd = new System.Windows.Forms.SaveFileDialog
        {
            Title    = "Save Document",
            Filter   = "Word Document (*.docx)|*.docx",
            FileName = safeName
        };
        // Cancelling returns before any content is generated, so nothing is built or written.
        if (sfd.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

        // Lang.IsFrench picks the French or English content source for the same key.
        var content = Lang.IsFrench ? GetDocContentFr(key) : GetDocContent(key);

        try
        {
            // The CPS export receives the organization, a yyyy-MM-dd date and the location values
            // with bracketed placeholders; it does not receive docTitle or the logo.
            if (key == "cps_statement")
            {
                string _cpsCountry  = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgCountry",  "")) ? AuditService.GetAppKv("OrgCountry",  "") : "[Country]";
                string _cpsProvince = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgProvince", "")) ? AuditService.GetAppKv("OrgProvince", "") : "[Province/State]";
                string _cpsCity     = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgCity",     "")) ? AuditService.GetAppKv("OrgCity",     "") : "[City]";
                ExportService.ExportCpsToDocx(sfd.FileName, orgName, System.DateTime.Now.ToString("yyyy-MM-dd"),
                    _cpsCity, _cpsProvince, _cpsCountry, content);
            }
            else
            {
                // The generic export gets the title, logo path and raw location values with no
                // placeholders; the ?? "" turns null into an empty string.
                ExportService.ExportDocumentationToDocx(sfd.FileName, docTitle, content, orgName, GetOrgLogoTempPath() ?? "",
                    AuditService.GetAppKv("OrgCity",     "") ?? "",
                    AuditService.GetAppKv("OrgProvince", "") ?? "",
                    AuditService.GetAppKv("OrgCountry",  "") ?? "");
            }
            // UseShellExecute = true lets the OS open the saved .docx with its associated
            // application instead of trying to run the path as an executable.
            Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any exception from the export or from opening the file ends here, and its message is
            // shown in a dialog that follows the dark-mode setting.
            AppDialog.Show(this, "Failed to save document:\n" + ex.Message, "Export Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, _userSettings.DarkMode);
        }
    }

    /// <summary>
    /// If the current document has a linked URL or existing file, opens that instead of generating
    /// anything. Otherwise, or after the user accepts generation for a missing path, it writes the
    /// content to a new .docx with the OpenXML SDK. Each content line becomes a styled paragraph,
    /// and runs of "|" lines become a table.
    /// </summary>
    void DocExportWord(string key)
    {
        // ── Check if an existing file/URL link is set ─────────────────────────
        string linkTxt = _currentDocRepoUrl.Trim();
        // An empty or whitespace-only link skips the link handling and goes straight to
        // generation.
        if (!string.IsNullOrEmpty(linkTxt))
        {
            if (linkTxt.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                linkTxt.StartsWith("ftp",  StringComparison.OrdinalIgnoreCase))
            {
                try { Process.Start(new ProcessStartInfo(linkTxt) { UseShellExecute = true }); }
                catch (Exception zEx) { AppDialog.Show(this, "Cannot open URL:\n" + zEx.Message, "Open Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, _userSettings.DarkMode); }
                return;
            }
            // A link that is not URL-like but names an existing file is opened directly, and
            // generation is skipped.
            if (System.IO.File.Exists(linkTxt))
            {
                try { Process.Start(new ProcessStartInfo(linkTxt) { UseShellExecute = true }); }
                catch (Exception zEx) { AppDialog.Show(this, "Cannot open file:\n" + zEx.Message, "Open Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, _userSettings.DarkMode); }
                return;
            }
            // For a path that no longer exists, only a Yes answer falls through to generation; any
            // other answer returns without doing anything.
            if (AppDialog.Show(this, "The linked path does not exist:\n" + linkTxt + "\n\nGenerate a new document instead?",
                "File Not Found", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, _userSettings.DarkMode) != System.Windows.Forms.DialogResult.Yes) return;
        }

        // ── Generate content on-the-fly ───────────────────────────────────────
        string orgNameW = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgName", "")) ? AuditService.GetAppKv("OrgName", "") : "Your Organization";
        // The content is fetched before the save dialog, using the same language switch as
        // DocGenerateDocx.
        string content  = Lang.IsFrench ? GetDocContentFr(key) : GetDocContent(key);
        string title    = GetDocTitle(key);

        // The default name is the organization, a hyphen and the title, for example "Acme -
        // CPS.docx".
        using var sfdW = new System.Windows.Forms.SaveFileDialog
        {
            Title    = "Save as Word Document",
            Filter   = "Word Document (*.docx)|*.docx",
            FileName = orgNameW + " - " + title + ".docx"
        };
        // Cancelling the dialog returns without creating a file.
        if (sfdW.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

        try
        {
            // The using block disposes the package and completes the file on disk before the file
            // is opened after the block.
            using (var wDoc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(sfdW.FileName, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                // The smallest valid package: a main document part holding a Document with one
                // Body, to which every paragraph and table is appended.
                var mainPart = wDoc.AddMainDocumentPart();
                mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
                var body = mainPart.Document.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Body());

                // Splitting on '\n' and trimming '\r' lets LF and CRLF content give the same
                // lines, with no stray carriage returns in the text.
                string[] lines = content.Split('\n').Select(x => x.TrimEnd('\r')).ToArray();
                // The index moves forward in both branches: the table branch consumes a whole run
                // of lines, and the paragraph branch moves one line.
                int i = 0;
                while (i < lines.Length)
                {
                    string line = lines[i];
                    // A table is any run of consecutive lines starting with "|"; the inner loop
                    // stops at the first line that does not.
                    if (line.StartsWith("|"))
                    {
                        int ts = i;
                        while (i < lines.Length && lines[i].StartsWith("|")) i++;
                        // Separator rows made only of '|', '-', ':' and spaces, such as
                        // "|---|:--:|", are dropped so that they don't become data rows.
                        var tblLines = lines.Skip(ts).Take(i - ts)
                            .Where(tl => !tl.All(c => c == '|' || c == '-' || c == ':' || c == ' '))
                            .ToArray();
                        // If every line in the run was a separator, no table is appended and the
                        // run is simply skipped.
                        if (tblLines.Length > 0)
                        {
                            // Splits a row into trimmed cells while dropping the empty pieces from
                            // a leading or trailing pipe; "| A | B |" splits into "", " A ", " B
                            // ", "", then s=1 and e=3 keep just "A" and "B".
                            string[] DtCells(string tl)
                            {
                                var pts = tl.Split('|');
                                int s   = tl.StartsWith("|") ? 1 : 0;
                                int e   = tl.EndsWith("|") ? pts.Length - 1 : pts.Length;
                                return pts.Skip(s).Take(e - s).Select(c => c.Trim()).ToArray();
                            }
                            // The first kept line is the header and the rest are rows; rows are
                            // passed with whatever cell counts they have.
                            string[] headers = DtCells(tblLines[0]);
                            string[][] rows  = tblLines.Skip(1).Select(DtCells).ToArray();
                            body.AppendChild(MakeWordTablePara(headers, rows));
                        }
                    }
                    else
                    {
                        // The order of the tests matters: "  • " has to come before the generic
                        // leading-space test, or nested bullets would be styled as commands. "## "
                        // cannot match a "### " line because its third character is '#', not a
                        // space.
                        DocumentFormat.OpenXml.Wordprocessing.Paragraph p;
                        // Heading prefixes are stripped before styling, while bullet, warning and
                        // note lines keep their symbol in the text. A line such as "1. Step"
                        // matches the digit-dot regex and gets the bullet indent.
                        if      (line.StartsWith("# "))  p = MakeWordPara(line[2..],  true,  false, 32, "1E3C8C", false, 0);
                        else if (line.StartsWith("## ")) p = MakeWordPara(line[3..],  true,  false, 26, "2D5FAF", false, 0);
                        else if (line.StartsWith("### "))p = MakeWordPara(line[4..],  true,  false, 22, "3C508C", false, 0);
                        else if (line.StartsWith("  • "))p = MakeWordPara("  • " + line[4..], false, false, 20, null,     false, 720);
                        else if (line.StartsWith("• "))  p = MakeWordPara(line,               false, false, 20, null,     false, 360);
                        else if (line.StartsWith("⚠ "))  p = MakeWordPara(line,               false, true,  20, "A05A00", false, 0);
                        else if (line.StartsWith("ℹ "))  p = MakeWordPara(line,               false, true,  20, "3C64A0", false, 0);
                        else if (line.Length > 0 && line[0] == ' ') p = MakeWordPara(line.TrimStart(), false, false, 20, "1E6432", true, 720);
                        else if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d+\. "))
                                  p = MakeWordPara(line,               false, false, 20, null,     false, 360);
                        else     p = MakeWordPara(line.Length > 0 ? line : "", false, false, 20, null, false, 0);
                        // Each non-table line, including blank ones, becomes its own paragraph, so
                        // blank lines in the content keep their spacing in Word.
                        body.AppendChild(p);
                        // Only this branch increments i by one, because the table branch already
                        // moved i past its rows; without it the loop would never end on a plain
                        // line.
                        i++;
                    }
                }
                // Saves the document part into the package before the using block closes it.
                mainPart.Document.Save();
            }
            // Opens the finished file through the shell once the package is closed; an error here
            // is reported by the same dialog as a failed save.
            Process.Start(new ProcessStartInfo(sfdW.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { AppDialog.Show(this, "Failed to save Word document:\n" + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, _userSettings.DarkMode); }
    }
}
