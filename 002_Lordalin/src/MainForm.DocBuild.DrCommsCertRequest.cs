/*
 * Builds two bilingual procedure documents as Markdown-style text: a PKI disaster-recovery
 * communication plan and a certificate request and approval process. Each method takes an
 * organization name and a date string, which appear only in its header line. It also takes a flag
 * that picks French over English for every translated string through a local selector T. Text is
 * gathered in a StringBuilder and returned whole; neither method reads or writes form state.
 * Tables are pipe-delimited rows padded with PadRight. The communication plan uses hard-coded
 * column widths, while the request process measures each column from its longest cell.
 */
namespace Lordalin;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

public partial class MainForm : Form {

    // ── Documentation ──────────────────────────────────────────────────────────

    private string DocBuild_DrComms(string org, string date, bool fr)
    {
        // Returns fr2 when fr is true and en otherwise, so every bilingual string needs both texts
        // even when they are identical. The parameter is fr2 because fr already names the captured
        // flag.
        string T(string en, string fr2) => fr ? fr2 : en;

        // All output collects here and becomes one string only at the return. Each AppendLine call
        // ends its text with Environment.NewLine.
        var d = new System.Text.StringBuilder();

        // Headings use Markdown # levels: one top-level title, numbered ## sections and ###
        // subsections, with the same structure in both languages.
        d.AppendLine(T("# PKI Disaster Recovery — Communication Plan",
                        "# Reprise après sinistre PKI — Plan de communication"));
        // org and date are inserted exactly as passed, with no escaping, so a pipe or a leading #
        // inside them shows up as Markdown in the header line.
        d.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
        d.AppendLine();
        d.AppendLine(T("This document defines communication procedures during a PKI disaster or security incident. Effective communication is as critical as technical recovery — stakeholders who are not notified in time cannot mitigate cascading failures in their dependent systems.",
                        "Ce document définit les procédures de communication lors d'un sinistre PKI ou d'un incident de sécurité. Une communication efficace est aussi critique que la récupération technique — les parties prenantes non notifiées à temps ne peuvent pas atténuer les pannes en cascade dans leurs systèmes dépendants."));
        d.AppendLine();

        // Section numbers are part of the heading text itself, so inserting or removing a section
        // means renumbering the later headings by hand.
        d.AppendLine(T("## 1 — Incident Severity Classification",
                        "## 1 — Classification de la gravité de l'incident"));
        {
            // Column widths here are fixed numbers rather than measured. PadRight only pads and
            // never truncates, so a cell longer than its width is kept whole and pushes that row's
            // later pipes right. For example, "P1 — Critical" is 13 characters and gets one
            // trailing space in the 14-wide first column. The surrounding braces scope these
            // widths and Row1 to this table.
            int w1 = 14, w2 = 51, w3 = 16, w4 = 24;
            // Builds one row from four cells, using the widths from the enclosing block so the
            // header and all severity rows share them. The last parameter is d2 because d already
            // names the builder.
            string Row1(string a, string m, string n, string d2) =>
                $"| {a.PadRight(w1)} | {m.PadRight(w2)} | {n.PadRight(w3)} | {d2.PadRight(w4)} |";
            // The header row is written through the same Row1 as the data rows. No |---| separator
            // line follows, so the table is aligned plain text.
            d.AppendLine(Row1(
                T("Severity", "Gravité"), T("Definition", "Définition"),
                T("Response Time", "Temps réponse"), T("Escalation", "Escalade")));
            // Severity rows run from P1 down to P4 in this order. The notification headings below
            // refer to P1 and P2 by these labels, so renaming a level here means updating those
            // headings too.
            d.AppendLine(Row1(
                T("P1 — Critical", "P1 — Critique"),
                T("CA offline or key compromise", "AC hors ligne ou compromission de clé"),
                T("Immediate", "Immédiat"),
                T("All stakeholders", "Toutes parties prenantes")));
            d.AppendLine(Row1(
                T("P2 — High", "P2 — Élevé"),
                T("CRL expired or CDP unreachable", "LRC expirée ou CDP inaccessible"),
                T("< 1 hour", "< 1 heure"),
                T("PKI team + management", "Équipe PKI + direction")));
            d.AppendLine(Row1(
                T("P3 — Medium", "P3 — Moyen"),
                T("Enrollment service degraded or near-expiry CA cert", "Service d'inscription dégradé ou cert AC proche exp."),
                T("< 4 hours", "< 4 heures"),
                T("PKI team", "Équipe PKI")));
            d.AppendLine(Row1(
                T("P4 — Low", "P4 — Bas"),
                T("Single template issue or non-critical cert expiry", "Problème modèle unique ou expiration cert non-crit."),
                T("< 1 business day", "< 1 jour ouvr."),
                T("PKI team", "Équipe PKI")));
        }
        d.AppendLine();

        d.AppendLine(T("## 2 — Stakeholder Notification Matrix",
                        "## 2 — Matrice de notification des parties prenantes"));
        {
            // Widths for the contact matrix. The name, email and phone cells are underscore blanks
            // of exactly these lengths, so header labels padded to the same widths line up with
            // them.
            int wr = 40, wn = 22, we = 31, wp = 16;
            // Fill-in cell for the Name column: 22 underscores, matching wn. Because both the
            // header padding and the blank derive from wn, changing the width alone keeps the
            // column aligned.
            string blank_n = new string('_', wn);
            string blank_e = new string('_', we);
            string blank_p = new string('_', wp);

            // Defined as a function rather than a string so the same translated header can go
            // above both contact tables. It repeats the T lookups on each call.
            string Hdr2() =>
                $"| {T("Role", "Rôle").PadRight(wr)} | {T("Name", "Nom").PadRight(wn)} | {T("Email", "Courriel").PadRight(we)} | {T("Phone #", "Téléphone").PadRight(wp)} |";
            // Only the role text varies. The other three cells are the shared underscore blanks,
            // so every row differs only in its first column.
            string Row2(string role) =>
                $"| {role.PadRight(wr)} | {blank_n} | {blank_e} | {blank_p} |";

            // Two tables follow, one per notification window. Each has its own header line, and a
            // blank line separates them.
            d.AppendLine(T("### Immediate notification (P1)", "### Notification immédiate (P1)"));
            d.AppendLine(Hdr2());
            d.AppendLine(Row2(T("PKI Administrator / CA Owner", "Administrateur PKI / Propriétaire AC")));
            d.AppendLine(Row2(T("IT Security Team Lead", "Responsable, équipe sécurité IT")));
            d.AppendLine(Row2(T("IT Management / CISO", "Direction IT / CISO")));
            d.AppendLine(Row2(T("Legal / Compliance", "Juridique / Conformité")));
            d.AppendLine();

            d.AppendLine(T("### Within 2 hours (P1/P2)", "### Dans les 2 heures (P1/P2)"));
            d.AppendLine(Hdr2());
            // The second window's role list is independent of the first table's list, so a role
            // can be added to one window without affecting the other.
            d.AppendLine(Row2(T("Application Owner — VPN / Network", "Responsable application — VPN / Réseau")));
            d.AppendLine(Row2(T("Application Owner — Web / Email", "Responsable application — Web / Courriel")));
            d.AppendLine(Row2(T("Application Owner — Smart Card Logon", "Responsable application — Carte à puce")));
            d.AppendLine(Row2(T("Help Desk / Service Desk Lead", "Responsable, service d'assistance")));
            d.AppendLine(Row2(T("End User Representative", "Représentant des utilisateurs finaux")));
        }
        d.AppendLine();

        // The post-recovery group is a single bullet rather than a table, and it refers back to
        // every role listed in both tables above.
        d.AppendLine(T("### As soon as recovery is complete", "### Dès que la récupération est terminée"));
        d.AppendLine($"  • {T("All stakeholders above — recovery notification with timeline summary", "Toutes les parties prenantes ci-dessus — notification de récupération avec résumé chronologique")}");
        d.AppendLine();

        d.AppendLine(T("## 3 — Initial Incident Notification Template",
                        "## 3 — Modèle de notification initiale d'incident"));
        // This argument is not an interpolated string, so {date} and {time} are emitted literally
        // next to the bracketed fields. The method's date argument is not substituted here.
        d.AppendLine(T("Subject: [URGENT] PKI Infrastructure Incident — {date} {time}",
                        "Objet : [URGENT] Incident Infrastructure PKI — {date} {heure}"));
        d.AppendLine();
        // Each language variant is a single string with embedded \n breaks, so one AppendLine
        // writes six lines. The inner breaks are bare \n, while the last line ends with
        // Environment.NewLine.
        d.AppendLine(T(
            "We are currently experiencing a PKI infrastructure incident affecting [describe impact].\n" +
            "Affected systems: [list CAs/services affected]\n" +
            "User impact: [describe what users cannot do — e.g., VPN authentication, email encryption, smart card logon]\n" +
            "Current status: Investigation in progress / Recovery underway\n" +
            "Next update: [time]\n" +
            "Contact: [PKI admin name and phone/email]",
            "Nous faisons face à un incident d'infrastructure PKI affectant [décrire l'impact].\n" +
            "Systèmes affectés : [lister les AC/services affectés]\n" +
            "Impact utilisateurs : [décrire ce que les utilisateurs ne peuvent pas faire]\n" +
            "Statut actuel : Enquête en cours / Récupération en cours\n" +
            "Prochaine mise à jour : [heure]\n" +
            "Contact : [nom et téléphone/email administrateur PKI]"));
        d.AppendLine();

        d.AppendLine(T("## 4 — Recovery Completion Notification Template",
                        "## 4 — Modèle de notification de fin de récupération"));
        // Like the initial notice's subject, the braces stay literal here. Only the tag and
        // wording differ from the subject in section 3.
        d.AppendLine(T("Subject: [RESOLVED] PKI Infrastructure — Service Restored — {date} {time}",
                        "Objet : [RÉSOLU] Infrastructure PKI — Service rétabli — {date} {heure}"));
        d.AppendLine();
        d.AppendLine(T(
            "The PKI infrastructure incident reported at [start time] has been resolved.\n" +
            "Root cause: [brief description]\n" +
            "Recovery action: [what was done]\n" +
            "Services restored: [list]\n" +
            "Action required by users: [e.g., request new certificate, restart browser — or 'None']\n" +
            "Post-incident review scheduled: [date]",
            "L'incident d'infrastructure PKI signalé à [heure début] a été résolu.\n" +
            "Cause racine : [description brève]\n" +
            "Action de récupération : [ce qui a été fait]\n" +
            "Services rétablis : [liste]\n" +
            "Action requise des utilisateurs : [ex. demander un nouveau certificat, redémarrer navigateur — ou 'Aucune']\n" +
            "Revue post-incident prévue : [date]"));
        d.AppendLine();

        d.AppendLine(T("## 5 — Regulatory Notification Requirements",
                        "## 5 — Exigences de notification réglementaire"));
        // This condition is printed unconditionally; the method has no input describing how the
        // PKI is used, so all three bullets always appear.
        d.AppendLine(T("If the PKI is used as a qualified trust service or if the compromise involves personal data:",
                        "Si la PKI est utilisée comme service de confiance qualifié ou si la compromission implique des données personnelles :"));
        // The two-space indent and bullet sit outside T, so both languages share the same list
        // prefix and only the sentence is translated.
        d.AppendLine($"  • {T("GDPR: notify supervisory authority within 72 hours of discovering a personal data breach (Art. 33 GDPR)", "RGPD : notifiez l'autorité de contrôle dans les 72 heures suivant la découverte d'une violation de données personnelles (Art. 33 RGPD)")}");
        d.AppendLine($"  • {T("eIDAS: report CA incidents to the relevant supervisory body per ETSI EN 319 411-1 / 319 411-2", "eIDAS : signalez les incidents CA à l'organisme de surveillance concerné selon ETSI EN 319 411-1 / 319 411-2")}");
        d.AppendLine($"  • {T("Sector-specific: check for additional notification requirements (healthcare, finance, critical infrastructure)", "Sectoriel : vérifiez les exigences de notification supplémentaires (santé, finance, infrastructures critiques)")}");
        d.AppendLine();
        // These reference lines bypass T and are emitted identically in both languages. The
        // continuation lines are indented with spaces so they sit under the first entry.
        d.AppendLine("References: https://gdpr-info.eu/art-33-gdpr/");
        d.AppendLine("            https://www.etsi.org/deliver/etsi_en/319400_319499/31941101/01.03.01_60/en_31941101v010301p.pdf");
        d.AppendLine("            NIST SP 800-61 Rev. 2 — Computer Security Incident Handling Guide");
        d.AppendLine();

        // Returns the whole document. A new builder is created per call, so repeated calls never
        // accumulate text.
        return d.ToString();
    }

    /// <summary>
    /// Produces the request procedure in this order: header, roles table, template table, five
    /// process steps, decision table, per-role swimlane and document control footer. Unlike the
    /// communication plan, its tables size every column from the longest cell.
    /// </summary>
    private string DocBuild_CertRequest(string org, string date, bool fr)
    {
        // Same selector as in the communication plan, but the English parameter is named d. Inside
        // T that d is the English text, not the StringBuilder declared on the next line.
        string T(string d, string fr2) => fr ? fr2 : d;

        var d = new System.Text.StringBuilder();

        d.AppendLine(T("# Certificate Request & Approval Process",
                        "# Processus de demande et d'approbation de certificat"));
        // org and date appear only in this header line and are inserted without escaping.
        d.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
        // Version and classification are fixed text; no argument affects them.
        d.AppendLine($"{T("Version: 1.0   |   Classification: Internal Use Only", "Version : 1.0   |   Classification : Usage interne uniquement")}");
        d.AppendLine();
        d.AppendLine(T("This document defines the end-to-end process for requesting, reviewing, approving, and issuing digital certificates within the organization. It establishes clear responsibilities for each team involved and ensures that all issued certificates are properly authorized, correctly configured, and traceable to an approved service request.",
                        "Ce document définit le processus de bout en bout pour demander, examiner, approuver et émettre des certificats numériques au sein de l'organisation. Il établit des responsabilités claires pour chaque équipe impliquée et garantit que tous les certificats émis sont correctement autorisés, correctement configurés et traçables à une demande de service approuvée."));
        d.AppendLine();

        d.AppendLine(T("## 1 — Roles & Responsibilities", "## 1 — Rôles et responsabilités"));
        d.AppendLine();
        {
            // Header labels join the width calculation below, so a translated header longer than
            // every cell still fits its column.
            string hRole = T("Role", "Rôle");
            string hResp = T("Responsibility", "Responsabilité");
            // Each tuple is (role, responsibility). The braces around this table scope rows, the
            // widths and Row2, which is why the later tables can declare rows and wD again.
            var rows = new (string, string)[]
            {
                (T("Certificate Consumer",   "Demandeur de certificat"),
                 T("The application team, server owner, or system administrator who needs a certificate. Responsible for submitting a complete and accurate service request and creating the CSR in accordance with the documented procedure.",
                   "L'équipe applicative, le propriétaire du serveur ou l'administrateur système qui a besoin d'un certificat. Responsable de soumettre une demande de service complète et exacte et de créer la CSR conformément à la procédure documentée.")),
                (T("Security Team",          "Équipe sécurité"),
                 T("Reviews all certificate requests for legitimacy, validates that the system and DNS names are authorized, confirms appropriate template selection, and approves or declines the request. Escalates Private Key Exportable (PKE) requests for additional scrutiny.",
                   "Examine toutes les demandes de certificat pour leur légitimité, valide que les noms de système et DNS sont autorisés, confirme la sélection du modèle approprié, et approuve ou refuse la demande. Escalade les demandes de clé privée exportable (PKE) pour un examen supplémentaire.")),
                (T("PKI Certificate Manager","Gestionnaire de certificats PKI"),
                 T("Receives approved service requests, validates the CSR against the approved ticket, verifies DNS resolution via Lordalin, confirms the ticket number is present in the CSR, and issues or rejects the certificate. Sends outcome notification to the responsible group email.",
                   "Reçoit les demandes de service approuvées, valide la CSR par rapport au ticket approuvé, vérifie la résolution DNS via Lordalin, confirme la présence du numéro de ticket dans la CSR, et émet ou rejette le certificat. Envoie une notification au courriel de groupe responsable.")),
            };
            // Width is the larger of the header and the longest cell. In English "Role" is 4 and
            // "PKI Certificate Manager" is 23, so wR is 23. In French "Gestionnaire de certificats
            // PKI" gives 31. Max over rows throws InvalidOperationException if the array is ever
            // emptied.
            int wR = Math.Max(hRole.Length, rows.Max(r => r.Item1.Length));
            // The responsibility paragraphs set this width, so every row in this table is padded
            // out to the longest paragraph and each row is one long line.
            int wD = Math.Max(hResp.Length,  rows.Max(r => r.Item2.Length));

            string Row2(string a, string c) => $"| {a.PadRight(wR)} | {c.PadRight(wD)} |";
            d.AppendLine(Row2(hRole, hResp));
            // Header row first, then each (role, description) pair in array order, all padded to
            // the same two widths.
            foreach (var (role, desc) in rows)
                d.AppendLine(Row2(role, desc));
        }
        d.AppendLine();

        d.AppendLine(T("## 2 — Approved Certificate Templates", "## 2 — Modèles de certificats approuvés"));
        d.AppendLine();
        {
            // Header labels are translated once and reused for both the width measurement and the
            // header row.
            string hTemplate = T("Template", "Modèle");
            string hValidity = T("Validity", "Validité");
            string hNotes    = T("Notes",     "Notes");
            // Tuples are (template, validity, notes). Validity is display text only and is not
            // checked against anything else in the method.
            var rows = new (string, string, string)[]
            {
                (T("Web Server",               "Serveur Web"),          T("2 years", "2 ans"), T("Standard template for public-facing web servers. Private key is not exportable.", "Modèle standard pour serveurs web publics. Clé privée non exportable.")),
                (T("Web Server – 1 Year",      "Serveur Web – 1 an"),   T("1 year",  "1 an"),  T("Use when a shorter validity period is required by policy or a third party.", "À utiliser lorsqu'une validité plus courte est requise par la politique ou un tiers.")),
                (T("Web Server – PKE",         "Serveur Web – PKE"),    T("2 years", "2 ans"), T("Private Key Exportable. Requires explicit justification and additional Security Team review.", "Clé privée exportable. Nécessite une justification explicite et un examen supplémentaire.")),
                (T("Member Server",            "Serveur membre"),       T("2 years", "2 ans"), T("For internal servers and services not externally accessible.", "Pour serveurs et services internes non accessibles de l'extérieur.")),
            };
            // The longest English template name, "Web Server – 1 Year", is 19 characters with the
            // en dash counting as one, so wT is 19.
            int wT = Math.Max(hTemplate.Length, rows.Max(r => r.Item1.Length));
            // Example: the header "Validity" is 8 and the longest entry "2 years" is 7, so wV is
            // 8. In French, "Validité" is 8 against "2 ans" at 5, also giving 8.
            int wV = Math.Max(hValidity.Length, rows.Max(r => r.Item2.Length));
            int wN = Math.Max(hNotes.Length,    rows.Max(r => r.Item3.Length));

            string Row3(string a, string b, string c) =>
                $"| {a.PadRight(wT)} | {b.PadRight(wV)} | {c.PadRight(wN)} |";
            d.AppendLine(Row3(hTemplate, hValidity, hNotes));
            // Deconstruction follows the (template, validity, notes) order of the array above, so
            // reordering the tuple fields means changing this line too.
            foreach (var (t2, v, n) in rows) d.AppendLine(Row3(t2, v, n));
        }
        d.AppendLine();

        d.AppendLine(T("## 3 — Process Steps", "## 3 — Étapes du processus"));
        d.AppendLine();

        // Each step heading names the acting role after a pipe. These names match the roles table,
        // the decision table and the swimlane, so a rename has to be made in every one of them.
        d.AppendLine(T("### Step 1 — Submit a Service Request   |   Certificate Consumer",
                        "### Étape 1 — Soumettre une demande de service   |   Demandeur de certificat"));
        d.AppendLine(T("Submit a service request through the organization's ticketing system (e.g. ServiceNow or Remedy). The request must be complete before submission — incomplete requests will be declined.",
                        "Soumettre une demande de service via le système de tickets de l'organisation (ex. ServiceNow ou Remedy). La demande doit être complète avant soumission — les demandes incomplètes seront refusées."));
        d.AppendLine();
        d.AppendLine(T("Required information:", "Informations requises :"));
        // The four required items match the parenthesised list in the first swimlane step, so
        // adding or removing a field should be mirrored there.
        d.AppendLine($"  • {T("Certificate template — select one of the approved templates (see Section 2 above)", "Modèle de certificat — sélectionner un des modèles approuvés (voir Section 2 ci-dessus)")}");
        d.AppendLine($"  • {T("System name — fully qualified hostname or server name the certificate will be bound to", "Nom du système — nom d'hôte complet ou nom du serveur auquel le certificat sera lié")}");
        d.AppendLine($"  • {T("DNS Subject Alternative Names (SANs) — every DNS name that must be included (omissions cannot be corrected after issuance)", "Noms alternatifs DNS (SAN) — chaque nom DNS à inclure (les omissions ne peuvent pas être corrigées après émission)")}");
        d.AppendLine($"  • {T("Group email address — distribution list or shared mailbox for the team responsible for the target system", "Adresse de courriel de groupe — liste de distribution ou boîte partagée pour l'équipe responsable du système cible")}");
        d.AppendLine();
        d.AppendLine(T("⚠ Double-check all DNS SANs before submitting. Errors require the ticket to be declined and resubmitted from the beginning.",
                        "⚠ Vérifiez tous les SAN DNS avant de soumettre. Les erreurs nécessitent que le ticket soit refusé et resoumis depuis le début."));
        d.AppendLine();

        d.AppendLine(T("### Step 2 — Security Team Review & Approval   |   Security Team",
                        "### Étape 2 — Examen et approbation par l'équipe sécurité   |   Équipe sécurité"));
        d.AppendLine(T("All service requests are routed to the Security team for review before any certificate is issued.",
                        "Toutes les demandes de service sont acheminées à l'équipe sécurité pour examen avant toute émission de certificat."));
        d.AppendLine();
        d.AppendLine(T("Review checklist:", "Liste de vérification :"));
        // Checklist items start with an empty ballot box, while outcome lists use bullets. Both
        // are indented two spaces.
        d.AppendLine($"  ☐ {T("System verification — confirm the named system exists in the organization's infrastructure inventory", "Vérification du système — confirmer que le système nommé existe dans l'inventaire d'infrastructure")}");
        d.AppendLine($"  ☐ {T("DNS name authorization — verify every DNS SAN is a legitimate organizational hostname and the requester is authorized for it", "Autorisation des noms DNS — vérifier que chaque SAN DNS est un nom d'hôte légitime et que le demandeur est autorisé")}");
        d.AppendLine($"  ☐ {T("Template validation — confirm the selected template is appropriate for the system type and intended use", "Validation du modèle — confirmer que le modèle sélectionné est approprié pour le type de système et l'usage prévu")}");
        d.AppendLine($"  ☐ {T("PKE justification (if applicable) — conduct a separate conversation with the requester to confirm an exportable private key is genuinely required; attach documented justification", "Justification PKE (le cas échéant) — mener une conversation séparée pour confirmer qu'une clé privée exportable est vraiment nécessaire; joindre une justification documentée")}");
        d.AppendLine();
        d.AppendLine(T("Outcome:", "Résultat :"));
        // Approval both notifies the consumer and alerts the PKI team; Step 3 starts from that
        // notification.
        d.AppendLine($"  • {T("Approved — ticket moved to approved status; consumer notified; PKI Cert Managers team alerted for incoming CSR", "Approuvé — ticket déplacé en statut approuvé; demandeur notifié; équipe PKI alertée pour la CSR entrante")}");
        d.AppendLine($"  • {T("Declined — ticket declined with written explanation; consumer must open a new request (declined tickets cannot be reopened)", "Refusé — ticket refusé avec explication écrite; le demandeur doit ouvrir une nouvelle demande (les tickets refusés ne peuvent pas être rouverts)")}");
        d.AppendLine();

        d.AppendLine(T("### Step 3 — Create the Certificate Signing Request   |   Certificate Consumer",
                        "### Étape 3 — Créer la demande de signature de certificat (CSR)   |   Demandeur de certificat"));
        d.AppendLine(T("Once notified of approval, create the CSR in strict accordance with the organization's documented CSR creation procedure.",
                        "Une fois notifié de l'approbation, créer la CSR strictement conformément à la procédure documentée de l'organisation."));
        d.AppendLine();
        // The ticket-in-OU rule stated here is checked again in Step 5, the decision table and the
        // swimlane. All of them name the OU attribute, so changing the designated field means
        // editing each one.
        d.AppendLine(T("⚠ Critical: Embed the approved service request ticket number in the CSR Subject field using the OU (Organizational Unit) attribute, or whichever Subject field the organization has designated. This is the primary mechanism by which the PKI Cert Manager links the CSR to the approved ticket.",
                        "⚠ Critique : Intégrez le numéro de ticket de service approuvé dans le champ Sujet de la CSR via l'attribut OU (unité organisationnelle), ou tout autre champ Sujet désigné. C'est le mécanisme principal par lequel le gestionnaire PKI lie la CSR au ticket approuvé."));
        d.AppendLine();
        d.AppendLine(T("ℹ A CSR submitted without the approved ticket number will be rejected. A new CSR must be generated and resubmitted.",
                        "ℹ Une CSR soumise sans le numéro de ticket approuvé sera rejetée. Une nouvelle CSR doit être générée et resoumise."));
        d.AppendLine();

        d.AppendLine(T("### Step 4 — Submit CSR to the Certificate Authority   |   Certificate Consumer",
                        "### Étape 4 — Soumettre la CSR à l'autorité de certification   |   Demandeur de certificat"));
        d.AppendLine(T("Submit the CSR to the CA following the standard submission procedure. Once the CSR arrives on the CA, the PKI Cert Managers team will be notified via the service request. No further action is required from the consumer at this stage.",
                        "Soumettre la CSR à l'AC selon la procédure standard. Une fois la CSR arrivée sur l'AC, l'équipe PKI sera notifiée via la demande de service. Aucune action supplémentaire n'est requise du demandeur à ce stade."));
        d.AppendLine();

        d.AppendLine(T("### Step 5 — Certificate Validation & Issuance   |   PKI Certificate Manager",
                        "### Étape 5 — Validation et émission du certificat   |   Gestionnaire de certificats PKI"));
        d.AppendLine(T("When the CSR arrives on the CA, the PKI Cert Manager performs validation checks to ensure what was approved in the service request is exactly what is being requested.",
                        "Lorsque la CSR arrive sur l'AC, le gestionnaire PKI effectue des vérifications pour s'assurer que ce qui a été approuvé correspond exactement à ce qui est demandé."));
        d.AppendLine();
        d.AppendLine(T("Validation checklist:", "Liste de vérification :"));
        d.AppendLine($"  ☐ {T("Field alignment — confirm CN, SANs, and all Subject fields in the CSR match the values approved in the service request ticket", "Alignement des champs — confirmer que le CN, les SAN et tous les champs Sujet correspondent aux valeurs approuvées dans le ticket")}");
        // Lordalin here is the tool's own name inserted as plain text. The same name appears in the
        // roles table, the decision table and the swimlane.
        d.AppendLine($"  ☐ {T("DNS resolution via Lordalin — confirm each DNS name resolves to the correct system; names resolving to unexpected IPs or failing to resolve are grounds for rejection", "Résolution DNS via Lordalin — confirmer que chaque nom DNS se résout vers le bon système; les noms se résolvant vers des IP inattendues ou ne se résolvant pas sont motif de rejet")}");
        d.AppendLine($"  ☐ {T("Ticket number presence — verify the approved service request ticket number is present in the designated Subject field (OU or equivalent)", "Présence du numéro de ticket — vérifier que le numéro de ticket approuvé est présent dans le champ Sujet désigné (OU ou équivalent)")}");
        d.AppendLine();
        d.AppendLine(T("Outcome:", "Résultat :"));
        // Issuance requires all three checks above to pass; any single failure leads to the
        // rejection outcome that follows.
        d.AppendLine($"  • {T("Certificate issued — all checks pass; certificate issued; PKI Cert Manager sends email notification to the group email from the service request", "Certificat émis — toutes les vérifications réussissent; certificat émis; le gestionnaire PKI envoie une notification par courriel")}");
        d.AppendLine($"  • {T("Certificate rejected — one or more checks fail; request rejected; PKI Cert Manager notifies the group email with the reason; consumer corrects and resubmits the CSR", "Certificat rejeté — une ou plusieurs vérifications échouent; demande rejetée; le gestionnaire PKI notifie le groupe avec la raison; le demandeur corrige et resoumit la CSR")}");
        d.AppendLine();

        d.AppendLine(T("## 4 — Quick Reference: Decision Points", "## 4 — Référence rapide : Points de décision"));
        d.AppendLine();
        {
            string hPoint = T("Decision Point",  "Point de décision");
            string hOwner = T("Owner",            "Responsable");
            string hFail  = T("If Failed",        "Si échec");
            // Tuples are (decision point, owner, action on failure), listed in process order. The
            // first belongs to the consumer, the next two to the Security Team and the last three
            // to the PKI Cert Manager.
            var rows = new (string, string, string)[]
            {
                (T("Request complete & accurate?",          "Demande complète et exacte ?"),          T("Certificate Consumer",   "Demandeur"),
                 T("Correct errors and resubmit a new ticket.",
                   "Corriger les erreurs et soumettre un nouveau ticket.")),
                (T("System exists & DNS names authorized?", "Système existant et DNS autorisés ?"),   T("Security Team",         "Équipe sécurité"),
                 T("Decline ticket with explanation. Consumer opens a new request.",
                   "Refuser le ticket avec explication. Le demandeur ouvre une nouvelle demande.")),
                (T("PKE justified (if requested)?",         "PKE justifiée (si demandée) ?"),         T("Security Team",         "Équipe sécurité"),
                 T("Decline or request additional justification before proceeding.",
                   "Refuser ou demander une justification supplémentaire avant de continuer.")),
                (T("CSR fields match approved ticket?",     "Champs CSR correspondent au ticket ?"),  T("PKI Cert Manager",    "Gestionnaire PKI"),
                 T("Reject CSR. Consumer must correct and resubmit the CSR.",
                   "Rejeter la CSR. Le demandeur doit corriger et resoumit.")),
                (T("DNS names resolve correctly (Lordalin)?","DNS résolus correctement (Lordalin) ?"),  T("PKI Cert Manager",    "Gestionnaire PKI"),
                 T("Reject CSR. Consumer must investigate DNS configuration.",
                   "Rejeter la CSR. Le demandeur doit vérifier la configuration DNS.")),
                (T("Ticket number present in CSR?",         "Numéro de ticket présent dans la CSR ?"),T("PKI Cert Manager",    "Gestionnaire PKI"),
                 T("Reject CSR. Consumer must regenerate CSR with ticket number included.",
                   "Rejeter la CSR. Le demandeur doit régénérer la CSR avec le numéro de ticket.")),
            };
            // A new wD, separate from the roles table's because each table sits in its own block.
            // Here it is sized by the decision point text rather than by descriptions.
            int wD = Math.Max(hPoint.Length, rows.Max(r => r.Item1.Length));
            int wO = Math.Max(hOwner.Length, rows.Max(r => r.Item2.Length));
            int wF = Math.Max(hFail.Length,  rows.Max(r => r.Item3.Length));

            // Three-cell row for the decision table, using wD, wO and wF from this block.
            string Row4(string a, string b, string c) =>
                $"| {a.PadRight(wD)} | {b.PadRight(wO)} | {c.PadRight(wF)} |";
            d.AppendLine(Row4(hPoint, hOwner, hFail));
            foreach (var (dp, o, fa) in rows)
                d.AppendLine(Row4(dp, o, fa));
        }
        d.AppendLine();

        // The swimlane repeats the process as three numbered lists, one per role, each restarting
        // at 1. They restate the checks from sections 3 and 4 in shorter form.
        d.AppendLine(T("## 5 — Process Flow (Swimlane Summary)", "## 5 — Flux du processus (résumé swimlane)"));
        d.AppendLine();
        d.AppendLine(T("Certificate Consumer lane:", "Piste — Demandeur de certificat :"));
        d.AppendLine($"  1. {T("Need a certificate → Submit service request (template, system name, DNS SANs, group email)", "Besoin d'un certificat → Soumettre demande de service (modèle, nom système, SAN DNS, courriel groupe)")}");
        d.AppendLine($"  2. {T("If declined → Correct & resubmit a new ticket", "Si refusé → Corriger et soumettre un nouveau ticket")}");
        d.AppendLine($"  3. {T("On approval notification → Create CSR (follow documented process; add ticket # to OU field)", "Sur notification d'approbation → Créer la CSR (suivre le processus documenté; ajouter le # de ticket au champ OU)")}");
        d.AppendLine($"  4. {T("Submit CSR to CA → Await notification", "Soumettre la CSR à l'AC → Attendre la notification")}");
        d.AppendLine($"  5. {T("Receive outcome: certificate delivered or rejected (correct CSR and resubmit if rejected)", "Recevoir le résultat : certificat livré ou rejeté (corriger la CSR et resoumit si rejeté)")}");
        d.AppendLine();
        d.AppendLine(T("Security Team lane:", "Piste — Équipe sécurité :"));
        d.AppendLine($"  1. {T("Receive service request → Review: system exists? DNS authorized? Correct template? PKE justified?", "Recevoir la demande de service → Examiner : système existant? DNS autorisés? Modèle correct? PKE justifiée?")}");
        d.AppendLine($"  2. {T("Approve → Notify consumer; alert PKI team", "Approuver → Notifier le demandeur; alerter l'équipe PKI")}");
        d.AppendLine($"  3. {T("Decline → Send decline notice with explanation", "Refuser → Envoyer un avis de refus avec explication")}");
        d.AppendLine();
        d.AppendLine(T("PKI Certificate Manager lane:", "Piste — Gestionnaire de certificats PKI :"));
        d.AppendLine($"  1. {T("Receive approved request → Await CSR on CA", "Recevoir la demande approuvée → Attendre la CSR sur l'AC")}");
        d.AppendLine($"  2. {T("CSR arrives → Validate: fields match ticket? Lordalin DNS resolves? Ticket # in OU field?", "CSR arrive → Valider : champs correspondent au ticket? Lordalin DNS résolu? # ticket dans le champ OU?")}");
        d.AppendLine($"  3. {T("Issue or reject → Email group address with outcome", "Émettre ou rejeter → Envoyer le résultat au courriel de groupe")}");
        d.AppendLine();

        d.AppendLine(T("## 6 — Document Control", "## 6 — Contrôle du document"));
        // Fixed footer text, identical on every call. It uses neither the date nor the org
        // argument, so the header's generated date and this footer's date are independent.
        d.AppendLine($"  {T("Version: 1.0   |   Date: April 2026   |   Author: Security Operations / PKI Team   |   Status: Active",
            "Version : 1.0   |   Date : avril 2026   |   Auteur : Sécurité opérationnelle / Équipe PKI   |   Statut : Actif")}");
        d.AppendLine();

        // Returns the full text; as with the communication plan, a fresh builder per call means
        // nothing carries over between calls.
        return d.ToString();
    }
}
