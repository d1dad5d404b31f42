/*
 * Builds one section of a bilingual PKI maintenance guide and returns it as a single string; it
 * only writes text and never runs any of the commands it prints. The maintTask argument picks the
 * section. Null or empty gives the category overview, the three exact labels "Daily Tasks",
 * "Weekly Tasks" and "Monthly Tasks" give their guides, and any other value gives the periodic
 * guide. Every heading and paragraph goes through the local T helper, which returns the English or
 * French text depending on fr. Two scheduled-task names are read from application settings before
 * branching, and the form's _caList field is walked to print per-CA command lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    /// <summary>
    /// Documentation generator for PKI maintenance guides.
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// Returns plain text whose headings are marked with leading '#' characters. The org and
        /// date values are inserted verbatim into each section's header line and are not checked or
        /// formatted here, so an empty date prints "Generated: " with nothing after it. Branches
        /// are chosen by ordinal, case-sensitive string equality. As a result, "daily tasks" or
        /// "Daily Tasks " with a trailing space does not match the daily branch and falls through
        /// to the periodic guide. Only null and "" reach the overview, because string.IsNullOrEmpty
        /// does not treat a whitespace-only value as empty.
        /// </summary>
        private string DocBuild_PkiMaintenance(string org, string date, bool fr, string maintTask = "")
        {
            // Local function that captures fr and returns its second argument when fr is true,
            // otherwise its first. Every call site must therefore pass English first and French
            // second. Swapping the order at one call would put the wrong language in both modes
            // for that line, which is easy to miss when testing only one language.
            string T(string en, string fr2) => fr ? fr2 : en;
            // All branches share this one builder, and each branch ends with its own return of
            // b.ToString(), so text from one section never reaches another in the same call.
            // AppendLine ends lines with Environment.NewLine, while the multi-line literals below
            // contain bare '\n' breaks.
            var b = new StringBuilder();

            // Reads the TaskNameBackupCa setting twice, once for the test and once for the value,
            // each time with an empty-string default. A null, empty or all-whitespace result is
            // replaced by the localized "(not configured)" label, so the printed value is never
            // blank. Resolving it before branching means the overview, weekly and monthly sections
            // all print the same value within one call.
            string backupTask = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("TaskNameBackupCa", "")) ? AuditService.GetAppKv("TaskNameBackupCa", "") : T("(not configured)", "(non configurée)");
            // Same pattern for the TaskNameCertExpiryAlert setting; only the overview and the
            // weekly near-expiry task print it. Example: a stored value of three spaces fails the
            // IsNullOrWhiteSpace test, so with fr false expiryTask becomes "(not configured)" and
            // with fr true "(non configurée)".
            string expiryTask = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("TaskNameCertExpiryAlert", "")) ? AuditService.GetAppKv("TaskNameCertExpiryAlert", "") : T("(not configured)", "(non configurée)");


            // ---- Full guide overview ----
            if (string.IsNullOrEmpty(maintTask))
            {
                // Overview branch, entered only when maintTask is null or empty; it returns before
                // any category label is compared. Its header line uses the same "Organization |
                // Generated" layout as the four other section headers, so a change to that layout
                // has to be repeated in each branch.
                b.AppendLine(T("# PKI Maintenance Guide", "# Guide de maintenance PKI"));
                // Example: with fr false, org "Corp" and a date value d, this prints
                // "Organization: Corp   |   Generated: d". With fr true the labels become
                // "Organisation" and "Généré le", and org and date themselves are left untouched.
                b.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
                b.AppendLine();
                // The prose is built by concatenating literals at compile time, so T still
                // receives exactly two strings. The English and French paragraphs are maintained
                // separately; they carry the same meaning but are not matched sentence for
                // sentence, and some French paragraphs in this method are shorter than their
                // English counterparts.
                b.AppendLine(T(
                    "This guide documents all PKI maintenance and operational tasks for this environment. " +
                    "Every task is written for a junior team member with no prior PKI knowledge. " +
                    "Lordalin is the primary tool for every task — command-line alternatives are included for " +
                    "situations where Lordalin is unavailable. Select a category from the left panel.",
                    "Ce guide documente toutes les tâches de maintenance et d'opérations PKI pour cet environnement. " +
                    "Chaque tâche est rédigée pour un membre junior de l'équipe sans connaissance préalable de la PKI. " +
                    "Lordalin est l'outil principal pour chaque tâche — les alternatives en ligne de commande sont incluses pour " +
                    "les situations où Lordalin n'est pas disponible. Sélectionnez une catégorie dans le panneau de gauche."
                ));
                b.AppendLine();
                // The category list is fixed text with emoji markers and does not depend on
                // _caList or on any setting. Three of the four labels match the branch keys
                // compared below. The fourth, "Periodic / Other Tasks", is never compared and
                // reaches its guide only through the fall-through at the end of the method.
                b.AppendLine(T("## Maintenance Categories", "## Catégories de maintenance"));
                b.AppendLine($"  📋  {T("Daily Tasks", "Tâches quotidiennes")}   — {T("Service health, CRL freshness, event log, pending requests", "Service, fraîcheur LRC, journal, demandes en attente")}");
                b.AppendLine($"  📅  {T("Weekly Tasks", "Tâches hebdomadaires")}  — {T("Backup verification, near-expiry certs, failed request patterns", "Sauvegardes, certificats proches d'expiration, patterns de refus")}");
                b.AppendLine($"  🗓  {T("Monthly Tasks", "Tâches mensuelles")}  — {T("PKI group audit, template security, DR readiness, full assessment", "Groupes PKI, sécurité des modèles, préparation sinistre, évaluation")}");
                b.AppendLine($"  🔄  {T("Periodic / Other Tasks", "Tâches périodiques / autres")} — {T("Annual root CA, DR test, NTAuth review, expired cert cleanup", "Root CA annuel, test DR, révision NTAuth, nettoyage certificats")}");
                b.AppendLine();
                // This section reports the two task names resolved at the top, followed by the CA
                // list. The task names therefore already hold the localized "not configured" label
                // when the corresponding setting is blank.
                b.AppendLine(T("## Configured Environment", "## Environnement configuré"));
                b.AppendLine($"  {T("CA Backup Scheduled Task", "Tâche planifiée de sauvegarde AC")}: {backupTask}");
                b.AppendLine($"  {T("Cert Expiry Alert Task", "Tâche d'alerte expiration")}: {expiryTask}");
                // The "Certificate Authorities" sub-list is written only when _caList has entries.
                // With an empty list the section ends after the two task lines, with no heading
                // and no placeholder text.
                if (_caList.Count > 0)
                {
                    b.AppendLine($"  {T("Certificate Authorities", "Autorités de certification")}:");
                    // One bullet per CA in list order, showing CAName followed by CAConfig in
                    // parentheses. Example: a CA named "Issuing CA 1" whose CAConfig is
                    // "srv01\Issuing CA 1" prints "    • Issuing CA 1  (srv01\Issuing CA 1)".
                    foreach (var ca in _caList) b.AppendLine($"    • {ca.CAName}  ({ca.CAConfig})");
                }
                b.AppendLine();
                // The heading names listed in this text are the same strings the category branches
                // write after "###". Renaming a heading in the task sections therefore means
                // updating this list in both languages to keep them aligned.
                b.AppendLine(T("## How to Use This Guide", "## Comment utiliser ce guide"));
                b.AppendLine(T(
                    "Each task section follows the same structure:\n" +
                    "  WHY — explains what breaks if you skip this task\n" +
                    "  EXPECTED STATE — what you should see if everything is healthy\n" +
                    "  using Lordalin — step-by-step navigation inside the app\n" +
                    "  WHAT TO LOOK FOR — what is normal vs. what requires action\n" +
                    "  IF SOMETHING IS WRONG — what to do when the check fails\n" +
                    "  COMMAND-LINE ALTERNATIVE — for use when Lordalin is not available",
                    "Chaque section de tâche suit la même structure :\n" +
                    "  POURQUOI — explique ce qui se casse si vous sautez cette tâche\n" +
                    "  ÉTAT ATTENDU — ce que vous devez voir si tout est sain\n" +
                    "  AVEC Lordalin — navigation étape par étape dans l'application\n" +
                    "  QUOI CHERCHER — ce qui est normal vs. ce qui nécessite une action\n" +
                    "  SI QUELQUE CHOSE VA MAL — que faire quand la vérification échoue\n" +
                    "  ALTERNATIVE EN LIGNE DE COMMANDE — pour quand Lordalin n'est pas disponible"
                ));
                // Early return for the overview. Without it control would reach the label
                // comparisons, none of which match an empty maintTask, and the periodic guide
                // would be appended after the overview text.
                return b.ToString();
            }

            // ================================================================
            // DAILY
            // ================================================================
            if (maintTask == "Daily Tasks")
            {
                // Daily branch, selected by exact equality with "Daily Tasks". It writes five
                // tasks in a fixed order, each under a "## Task n" heading, and returns at the end
                // without reaching the weekly, monthly or periodic code.
                b.AppendLine(T("# PKI Daily Operations Guide", "# Guide d'opérations quotidiennes PKI"));
                // Same header layout as the overview, repeated here so each section can be shown
                // on its own with the organization and generation date.
                b.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
                b.AppendLine();
                // Fixed introduction paragraph; it does not depend on _caList, the settings or
                // org.
                b.AppendLine(T(
                    "Perform these checks every business day, preferably first thing in the morning. " +
                    "These checks detect PKI failures before they affect users and applications. " +
                    "A failed daily check left unaddressed for 24 hours can become a major outage. " +
                    "You do not need deep PKI knowledge to perform these checks — follow each step exactly " +
                    "and escalate anything that does not match the expected state.",
                    "Effectuez ces vérifications chaque jour ouvrable, de préférence en début de matinée. " +
                    "Ces vérifications détectent les pannes PKI avant qu'elles n'affectent les utilisateurs et les applications. " +
                    "Une vérification quotidienne échouée laissée sans action 24 h peut devenir une panne majeure. " +
                    "Vous n'avez pas besoin de connaissances PKI approfondies pour effectuer ces vérifications — " +
                    "suivez chaque étape exactement et escaladez tout ce qui ne correspond pas à l'état attendu."
                ));
                b.AppendLine();

                // ---- Task 1: CA Service Health ----
                b.AppendLine(T("## Task 1 — CA Service Health", "## Tâche 1 — Santé du service AC"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "If the Certificate Authority (CA) service (certsvc) is stopped, the CA cannot issue new " +
                    "certificates or respond to revocation checks. Users will be unable to request certificates, " +
                    "VPN connections requiring certificate authentication will fail, and auto-enrollment will not work.",
                    "Si le service d'autorité de certification (certsvc) est arrêté, l'AC ne peut pas émettre de nouveaux " +
                    "certificats ni répondre aux vérifications de révocation. Les utilisateurs ne pourront pas demander " +
                    "de certificats, les connexions VPN nécessitant une authentification par certificat échoueront."
                ));
                b.AppendLine();
                b.AppendLine(T("### EXPECTED STATE", "### ÉTAT ATTENDU"));
                b.AppendLine(T(
                    "All CA servers show a green status indicator. The service state is 'Running'.",
                    "Tous les serveurs AC affichent un indicateur vert. L'état du service est 'En cours d'exécution'."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                // The navigation steps are one literal per language, with embedded '\n' breaks and
                // two-space indents. A single AppendLine writes the whole numbered list and adds
                // one final line break after it.
                b.AppendLine(T(
                    "  1. Open Lordalin\n" +
                    "  2. Click 'Operations' in the left navigation panel\n" +
                    "  3. Click 'Health Monitor'\n" +
                    "  4. Look at the CA Service column — each CA should show a green checkmark\n" +
                    "  5. If the dashboard data is older than 30 minutes, click the 'Refresh' button",
                    "  1. Ouvrez Lordalin\n" +
                    "  2. Cliquez sur 'Opérations' dans le panneau de navigation gauche\n" +
                    "  3. Cliquez sur 'Moniteur de santé'\n" +
                    "  4. Regardez la colonne Service AC — chaque AC doit afficher une coche verte\n" +
                    "  5. Si les données du tableau de bord ont plus de 30 minutes, cliquez sur 'Actualiser'"
                ));
                b.AppendLine();
                b.AppendLine(T("### WHAT TO LOOK FOR", "### QUOI CHERCHER"));
                // The colour meanings and the two-hour window are fixed text. Nothing here reads
                // the current health state, so the generated guide is the same whatever state the
                // CAs are in when it is produced.
                b.AppendLine(T(
                    "  GREEN = service is running normally — no action required\n" +
                    "  YELLOW = service is responding but reports a warning — investigate within 2 hours\n" +
                    "  RED = service is stopped or unreachable — escalate immediately",
                    "  VERT = service en cours d'exécution — aucune action requise\n" +
                    "  JAUNE = service répond mais signale un avertissement — enquêtez dans les 2 heures\n" +
                    "  ROUGE = service arrêté ou inaccessible — escaladez immédiatement"
                ));
                b.AppendLine();
                b.AppendLine(T("### IF SOMETHING IS WRONG", "### SI QUELQUE CHOSE VA MAL"));
                // Each escalation step is appended separately, with the step number outside the T
                // call. Only the step text is translated, and the numbering is identical in both
                // languages.
                b.AppendLine(T("If a CA shows red:", "Si une AC affiche rouge :"));
                b.AppendLine($"  1. {T("Confirm the CA server is powered on and reachable on the network", "Confirmez que le serveur AC est allumé et accessible sur le réseau")}");
                b.AppendLine($"  2. {T("Attempt a remote service restart (see command-line below)", "Tentez un redémarrage du service à distance (voir commande ci-dessous)")}");
                b.AppendLine($"  3. {T("If restart fails, escalate to senior PKI administrator immediately", "Si le redémarrage échoue, escaladez immédiatement à l'administrateur PKI senior")}");
                b.AppendLine($"  4. {T("Document the incident: time noticed, CA affected, actions taken", "Documentez l'incident : heure de détection, AC affectée, actions prises")}");
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                // One four-line block per CA, in list order. It uses ServerName rather than CAName
                // or CAConfig because sc addresses a machine. Example: ServerName "ca01" prints
                // "sc \\ca01 query certsvc". Each "\\\\" in the C# interpolated literal becomes
                // two backslashes in the output, which is the prefix sc expects before a remote
                // computer name.
                foreach (var ca in _caList)
                {
                    // CAName appears only in the comment line of each block; the commands
                    // themselves use ServerName.
                    b.AppendLine($"    # Check service on {ca.CAName}:");
                    b.AppendLine($"    sc \\\\{ca.ServerName} query certsvc");
                    b.AppendLine($"    # Restart if stopped:");
                    b.AppendLine($"    sc \\\\{ca.ServerName} start certsvc");
                }
                // Fallback for an empty _caList. The loop above wrote nothing in that case, so
                // these placeholder commands keep the section from ending under a bare heading.
                // With at least one CA only the loop's output appears; the loop and this fallback
                // never both write.
                if (_caList.Count == 0)
                {
                    // This is a plain, non-interpolated literal, so "<CAServer>" is printed as
                    // written for the reader to replace. The doubled backslash escapes still yield
                    // "\\" in the output.
                    b.AppendLine("    sc \\\\<CAServer> query certsvc");
                    b.AppendLine("    sc \\\\<CAServer> start certsvc");
                }
                b.AppendLine();

                // ---- Task 2: CRL Freshness ----
                b.AppendLine(T("## Task 2 — CRL Freshness Check", "## Tâche 2 — Vérification de la fraîcheur des LRC"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "A CRL (Certificate Revocation List) tells applications which certificates have been revoked. " +
                    "Every CRL has an expiry time (NextUpdate). When a CRL expires, ALL applications that rely on " +
                    "certificate validation will begin failing — including logins, VPN, email signing, and HTTPS. " +
                    "This is one of the most common causes of major PKI outages. The CA must publish a fresh CRL " +
                    "before the current one expires.",
                    "Une LRC (liste de révocation de certificats) indique aux applications quels certificats ont été " +
                    "révoqués. Chaque LRC a une date d'expiration (NextUpdate). Quand une LRC expire, " +
                    "TOUTES les applications qui s'appuient sur la validation de certificats commenceront à échouer " +
                    "— y compris les connexions, VPN, signature email, et HTTPS. " +
                    "C'est l'une des causes les plus courantes de pannes PKI majeures."
                ));
                b.AppendLine();
                b.AppendLine(T("### EXPECTED STATE", "### ÉTAT ATTENDU"));
                // The 25% base-CRL and 50% delta-CRL thresholds exist only in this text and are
                // not computed or checked by this method.
                b.AppendLine(T(
                    "All Base CRLs have more than 25% of their validity period remaining. " +
                    "All Delta CRLs have more than 50% remaining. " +
                    "If a CRL is below 25%, publish a new one today.",
                    "Toutes les LRC de base ont plus de 25 % de leur période de validité restante. " +
                    "Toutes les LRC delta ont plus de 50 % restante. " +
                    "Si une LRC est sous 25 %, publiez-en une nouvelle aujourd'hui."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                // The example value "72% / 5d 4h" appears only in the English literal; the French
                // step 3 describes the same value without the example.
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor\n" +
                    "  2. Look at the 'CRL Validity' column for each CA\n" +
                    "  3. The value shows remaining time as a percentage and as a time value (e.g. '72% / 5d 4h')\n" +
                    "  4. Green = healthy, Yellow = low (publish soon), Red = expired or critically low (publish immediately)\n" +
                    "  5. To force a new CRL: right-click the CA row > 'Publish CRL'",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé\n" +
                    "  2. Regardez la colonne 'Validité LRC' pour chaque AC\n" +
                    "  3. La valeur affiche le temps restant en pourcentage et en valeur temporelle\n" +
                    "  4. Vert = sain, Jaune = faible (publiez bientôt), Rouge = expiré (publiez immédiatement)\n" +
                    "  5. Pour forcer une nouvelle LRC : clic droit sur la ligne AC > 'Publier LRC'"
                ));
                b.AppendLine();
                b.AppendLine(T("### IF SOMETHING IS WRONG", "### SI QUELQUE CHOSE VA MAL"));
                b.AppendLine(T(
                    "If a CRL is expired, publish a new one IMMEDIATELY then verify it is accessible at all CDP URLs. " +
                    "Applications that have cached the expired CRL may need a service restart to pick up the new one.",
                    "Si une LRC est expirée, publiez-en une nouvelle IMMÉDIATEMENT puis vérifiez qu'elle est accessible " +
                    "sur toutes les URL CDP. Les applications qui ont mis en cache la LRC expirée peuvent nécessiter " +
                    "un redémarrage du service pour récupérer la nouvelle."
                ));
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                // Prints one CRL publication command per CA. CAConfig is wrapped in escaped double
                // quotes so a configuration string containing spaces stays a single certutil
                // argument. Example: CAConfig "srv01\Corp Issuing CA" prints certutil -config
                // "srv01\Corp Issuing CA" -crl.
                foreach (var ca in _caList)
                {
                    b.AppendLine($"    # Force new CRL on {ca.CAName}:");
                    b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -crl");
                }
                // This is a braceless if, so only the placeholder certutil line depends on the
                // empty-list test. The CDP test command and the reference line after it are
                // written whatever _caList holds.
                if (_caList.Count == 0)
                    b.AppendLine("    certutil -config \"<CAConfig>\" -crl");
                // The CDP test command is the same for every environment; its "<cdpserver>" and
                // "<caname>" placeholders are not filled from _caList. The $ prefix has no effect
                // here because the string contains no braces.
                b.AppendLine($"    # Test a CDP URL (replace with actual URL from CA properties):");
                b.AppendLine($"    certutil -url http://<cdpserver>/<caname>.crl");
                // The reference line is not passed through T, so French output carries the English
                // "References:" label as well. The same is true of every reference line in this
                // method.
                b.AppendLine($"References: https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/crl-management");
                b.AppendLine();

                // ---- Task 3: AIA / CDP URL Reachability ----
                b.AppendLine(T("## Task 3 — AIA and CDP URL Reachability", "## Tâche 3 — Accessibilité des URL AIA et CDP"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "Client computers need to download the CRL from the CDP (CRL Distribution Point) URL and the CA " +
                    "certificate from the AIA (Authority Information Access) URL to validate certificate chains. " +
                    "If these URLs are unreachable from client machines, certificate validation fails silently — " +
                    "or applications time out waiting for a response. This affects logins, email, code signing, and HTTPS.",
                    "Les ordinateurs clients doivent télécharger la LRC depuis l'URL CDP et le certificat AC depuis " +
                    "l'URL AIA pour valider les chaînes de certificats. Si ces URL sont inaccessibles, la validation " +
                    "des certificats échoue silencieusement ou les applications expirent en attendant une réponse. " +
                    "Cela affecte les connexions, les emails, la signature de code et HTTPS."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                // Step 4 is a single sentence split across two concatenated literals; the break
                // falls inside the literal concatenation, not at a '\n', so it prints as one line.
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor\n" +
                    "  2. Click the 'AIA / CDP' tab\n" +
                    "  3. Each URL is listed with a status: reachable (green) or failed (red)\n" +
                    "  4. Lordalin tests these from the management workstation — confirm that client machines can also " +
                    "reach these URLs if they are on a different network segment",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé\n" +
                    "  2. Cliquez sur l'onglet 'AIA / CDP'\n" +
                    "  3. Chaque URL est listée avec un statut : accessible (vert) ou en échec (rouge)\n" +
                    "  4. Lordalin teste depuis le poste de gestion — confirmez que les machines clientes peuvent " +
                    "également atteindre ces URL si elles sont sur un segment réseau différent"
                ));
                b.AppendLine();
                b.AppendLine(T("### IF SOMETHING IS WRONG", "### SI QUELQUE CHOSE VA MAL"));
                // The troubleshooting questions are one literal per language, with "\n" separators
                // and a closing escalation line appended in the same call.
                b.AppendLine(T(
                    "A failed CDP or AIA URL requires immediate investigation:\n" +
                    "  - Is the web server (IIS) hosting the URL running?\n" +
                    "  - Is the CRL file present in the web directory?\n" +
                    "  - Is the DNS name resolving correctly?\n" +
                    "  - Is a firewall or proxy blocking the request?\n" +
                    "Escalate to the PKI administrator if you cannot determine the cause.",
                    "Une URL CDP ou AIA en échec nécessite une investigation immédiate :\n" +
                    "  - Le serveur web (IIS) hébergeant l'URL fonctionne-t-il ?\n" +
                    "  - Le fichier LRC est-il présent dans le répertoire web ?\n" +
                    "  - Le nom DNS se résout-il correctement ?\n" +
                    "  - Un pare-feu ou proxy bloque-t-il la requête ?\n" +
                    "Escaladez à l'administrateur PKI si vous ne pouvez pas déterminer la cause."
                ));
                b.AppendLine();
                // No per-CA loop here: the commands are generic placeholders whatever _caList
                // holds, so this part reads the same for an empty list and a full one.
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                b.AppendLine($"    # Test a specific URL (CRL or CA cert):");
                b.AppendLine($"    certutil -url http://<cdpserver>/<file>   # Tests download and content validity");
                b.AppendLine($"    # Or use PowerShell from a client machine:");
                // In this non-verbatim interpolated string each "\\" yields one backslash, so the
                // output shows C:\Temp\test.crl with single backslashes. Compare the sc lines,
                // where four source backslashes yield two.
                b.AppendLine($"    Invoke-WebRequest -Uri 'http://<cdpserver>/<file>' -OutFile C:\\Temp\\test.crl");
                b.AppendLine();

                // ---- Task 4: Review Pending Requests ----
                b.AppendLine(T("## Task 4 — Review Pending Certificate Requests", "## Tâche 4 — Révision des demandes de certificats en attente"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "Some certificate templates require manual CA Manager approval before the certificate is issued. " +
                    "If approved requests are left pending, users and services cannot get the certificates they need. " +
                    "Pending requests also represent a security risk — an attacker who submitted a malicious request " +
                    "is waiting for approval. Review and act on all pending requests every business day.",
                    "Certains modèles de certificats nécessitent une approbation manuelle du gestionnaire AC avant " +
                    "l'émission du certificat. Si les demandes approuvées sont laissées en attente, les utilisateurs " +
                    "et les services ne peuvent pas obtenir les certificats dont ils ont besoin. " +
                    "Les demandes en attente représentent également un risque de sécurité — un attaquant attend l'approbation."
                ));
                b.AppendLine();
                b.AppendLine(T("### EXPECTED STATE", "### ÉTAT ATTENDU"));
                b.AppendLine(T(
                    "No pending requests are more than 1 business day old without a review note.",
                    "Aucune demande en attente n'a plus d'un jour ouvrable sans note de révision."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Pending Requests\n" +
                    "  2. The list shows all requests waiting for approval across all CAs\n" +
                    "  3. For each request, verify:\n" +
                    "       - Is the requester name a known user or service account?\n" +
                    "       - Does the requested Common Name (CN) match what they should be requesting?\n" +
                    "       - Is the template appropriate for this requester?\n" +
                    "  4. To approve a request: select it and click 'Approve'\n" +
                    "  5. To deny a request: select it and click 'Deny' — always add a reason\n" +
                    "  6. If you are unsure whether to approve, do NOT approve — escalate to the PKI administrator",
                    "  1. Ouvrez Lordalin > Opérations > Demandes en attente\n" +
                    "  2. La liste affiche toutes les demandes en attente d'approbation sur toutes les AC\n" +
                    "  3. Pour chaque demande, vérifiez :\n" +
                    "       - Le nom du demandeur est-il un utilisateur ou compte de service connu ?\n" +
                    "       - Le nom commun (CN) demandé correspond-il à ce qu'il devrait demander ?\n" +
                    "       - Le modèle est-il approprié pour ce demandeur ?\n" +
                    "  4. Pour approuver : sélectionnez et cliquez 'Approuver'\n" +
                    "  5. Pour refuser : sélectionnez et cliquez 'Refuser' — ajoutez toujours une raison\n" +
                    "  6. En cas de doute, N'APPROUVEZ PAS — escaladez à l'administrateur PKI"
                ));
                b.AppendLine();
                b.AppendLine(T("### WHAT TO LOOK FOR (red flags)", "### QUOI CHERCHER (signaux d'alerte)"));
                // Fixed red-flag checklist. It does not inspect any request data; the method only
                // writes the checklist for the reader to apply.
                b.AppendLine(T(
                    "  - Request from an unknown user or service account\n" +
                    "  - CN that contains a domain admin name, CA server name, or Domain Controller name\n" +
                    "  - Request on a template that has 'Enrollee Supplies Subject' enabled (high ESC1 risk)\n" +
                    "  - Multiple requests from the same account in a short time window\n" +
                    "  If any of these are present, deny the request and notify the security team immediately.",
                    "  - Demande d'un utilisateur ou compte de service inconnu\n" +
                    "  - CN contenant un nom d'administrateur de domaine, serveur AC ou contrôleur de domaine\n" +
                    "  - Demande sur un modèle avec 'Sujet fourni par le demandeur' activé (risque ESC1 élevé)\n" +
                    "  - Plusieurs demandes du même compte dans une courte fenêtre de temps\n" +
                    "  Si l'un de ces éléments est présent, refusez la demande et notifiez l'équipe de sécurité immédiatement."
                ));
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                // For each CA this prints a listing command and two example commands. The approve
                // and deny examples use request ID 42, written into the text; the empty-list
                // fallback below uses "<RequestID>" instead.
                foreach (var ca in _caList)
                {
                    b.AppendLine($"    # List pending requests on {ca.CAName}:");
                    // The -restrict filter and -out column list are literal text. Only CAConfig is
                    // interpolated, so every CA gets the same filter and columns, each wrapped in
                    // escaped double quotes.
                    b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -view -restrict \"RequestType==4\" -out \"RequestID,RequesterName,CommonName,NotBefore\"");
                    b.AppendLine($"    # Approve request ID 42:");
                    b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -resubmit 42");
                    b.AppendLine($"    # Deny request ID 42:");
                    b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -deny 42");
                }
                // Empty-list fallback. This block and the loop above never both write, because the
                // loop writes nothing exactly when Count is zero.
                if (_caList.Count == 0)
                {
                    b.AppendLine("    certutil -config \"<CAConfig>\" -view -restrict \"RequestType==4\" -out \"RequestID,RequesterName,CommonName,NotBefore\"");
                    b.AppendLine("    certutil -config \"<CAConfig>\" -resubmit <RequestID>");
                    b.AppendLine("    certutil -config \"<CAConfig>\" -deny <RequestID>");
                }
                b.AppendLine();

                // ---- Task 5: CA Event Log Review ----
                b.AppendLine(T("## Task 5 — CA Event Log Review", "## Tâche 5 — Révision du journal d'événements AC"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "The CA logs all significant operations to the Windows Security and Application event logs. " +
                    "Reviewing these logs daily catches attempted attacks, configuration errors, and failed operations " +
                    "before they become serious problems. Key CA security events include certificate issuance (4886), " +
                    "certificate denial (4888), configuration changes (4890), and database deletions (4896).",
                    "L'AC enregistre toutes les opérations significatives dans les journaux d'événements Windows " +
                    "Sécurité et Application. La révision quotidienne de ces journaux détecte les tentatives d'attaque, " +
                    "les erreurs de configuration et les opérations échouées avant qu'elles ne deviennent de vrais problèmes. " +
                    "Les événements clés incluent : émission (4886), refus (4888), modifications de configuration (4890)."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor\n" +
                    "  2. Look at the 'Events' section or panel — it shows a summary of CA events from the last collection\n" +
                    "  3. The panel displays error count, warning count, and the top recent error descriptions\n" +
                    "  4. Green = no errors in the last 24 hours\n" +
                    "  5. Any errors or warnings: click the event entry to see the full description\n" +
                    "  6. Event IDs to escalate immediately: 4882 (CA permissions changed), 4896 (database rows deleted)",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé\n" +
                    "  2. Regardez la section 'Événements' — elle affiche un résumé des événements AC\n" +
                    "  3. Le panneau affiche le nombre d'erreurs, d'avertissements et les descriptions récentes\n" +
                    "  4. Vert = aucune erreur dans les dernières 24 heures\n" +
                    "  5. Pour toute erreur ou avertissement : cliquez sur l'entrée pour voir la description complète\n" +
                    "  6. IDs d'événements à escalader immédiatement : 4882 (permissions AC modifiées), 4896 (lignes supprimées)"
                ));
                b.AppendLine();
                // The heading adds a note about where to run the commands, so it differs from the
                // plain "COMMAND-LINE ALTERNATIVE" heading used elsewhere.
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE (run from management workstation)", "### ALTERNATIVE EN LIGNE DE COMMANDE (depuis le poste de gestion)"));
                b.AppendLine("    # CA security events from last 24 hours:");
                // Plain literal, not interpolated, so the PowerShell hashtable braces "@{...}" can
                // be written directly. Inside a $-string they would have to be doubled as "{{" and
                // "}}", or the compiler would read them as placeholders.
                b.AppendLine("    Get-WinEvent -ComputerName <CAServer> -FilterHashtable @{LogName='Security';Id=4882,4886,4888,4890,4896;StartTime=(Get-Date).AddHours(-24)} | Select TimeCreated,Id,Message | Format-List");
                b.AppendLine("    # Application log CA errors:");
                // Also a plain literal; the wildcard provider name and Level=2 are passed through
                // to the printed command without change.
                b.AppendLine("    Get-WinEvent -ComputerName <CAServer> -FilterHashtable @{LogName='Application';ProviderName='*certsrv*';Level=2;StartTime=(Get-Date).AddHours(-24)} | Select TimeCreated,Message | Format-List");
                b.AppendLine();

                // End of the daily guide. This return keeps the weekly, monthly and periodic text
                // out of the daily output.
                return b.ToString();
            }

            // ================================================================
            // WEEKLY
            // ================================================================
            if (maintTask == "Weekly Tasks")
            {
                // Weekly branch, selected by exact equality with "Weekly Tasks". It writes five
                // tasks and returns before the monthly and periodic code.
                b.AppendLine(T("# PKI Weekly Maintenance Guide", "# Guide de maintenance hebdomadaire PKI"));
                b.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
                b.AppendLine();
                b.AppendLine(T(
                    "Perform these checks once per week, ideally on Monday morning. " +
                    "Weekly tasks catch slower-building problems that daily checks miss — near-expiry certificates, " +
                    "backup failures, and unusual certificate issuance patterns. " +
                    "Each task below tells you exactly what to do in Lordalin and what to look for.",
                    "Effectuez ces vérifications une fois par semaine, idéalement le lundi matin. " +
                    "Les tâches hebdomadaires détectent les problèmes à progression lente que les vérifications quotidiennes " +
                    "manquent — certificats proches d'expiration, échecs de sauvegarde, patterns d'émission inhabituels. " +
                    "Chaque tâche indique exactement quoi faire dans Lordalin."
                ));
                b.AppendLine();

                // ---- Task 1: Near-Expiry Certs ----
                b.AppendLine(T("## Task 1 — Near-Expiry Certificate Review", "## Tâche 1 — Révision des certificats proches d'expiration"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "Certificates expire automatically. When they do, the service or user they belong to stops working — " +
                    "websites show certificate errors, logins fail, email signing breaks. Renewals must be initiated " +
                    "before expiry, not after. Giving owners 30 days notice is the minimum acceptable lead time for manual renewals.",
                    "Les certificats expirent automatiquement. Quand c'est le cas, le service ou l'utilisateur auquel " +
                    "ils appartiennent cesse de fonctionner — les sites web affichent des erreurs, les connexions échouent, " +
                    "la signature email ne fonctionne plus. Les renouvellements doivent être initiés avant l'expiration, pas après. " +
                    "Un préavis de 30 jours est le minimum acceptable."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > EoL Certificates\n" +
                    "  2. The list shows all certificates expiring within the configured alert window\n" +
                    "  3. For each certificate:\n" +
                    "       - Identify the owner (Subject / Requester Name)\n" +
                    "       - Note the template — if auto-enrollment is enabled, renewal may be automatic\n" +
                    "       - For manual templates: contact the owner and initiate renewal\n" +
                    "  4. Certificates expiring in < 14 days: treat as urgent — contact owner immediately\n" +
                    "  5. Click 'Export' to generate a list for distribution to certificate owners",
                    "  1. Ouvrez Lordalin > Opérations > Certificats EoL\n" +
                    "  2. La liste affiche tous les certificats expirant dans la fenêtre d'alerte configurée\n" +
                    "  3. Pour chaque certificat :\n" +
                    "       - Identifiez le propriétaire (Sujet / Nom du demandeur)\n" +
                    "       - Notez le modèle — si l'inscription automatique est activée, le renouvellement peut être automatique\n" +
                    "       - Pour les modèles manuels : contactez le propriétaire et initiez le renouvellement\n" +
                    "  4. Certificats expirant dans < 14 jours : traitez comme urgent — contactez le propriétaire immédiatement\n" +
                    "  5. Cliquez 'Exporter' pour générer une liste à distribuer aux propriétaires"
                ));
                // Prints the expiry task name resolved at the top of the method, so a blank
                // setting shows the localized "(not configured)" label here as well.
                b.AppendLine($"  {T("Configured expiry alert task", "Tâche d'alerte expiration configurée")}: {expiryTask}");
                // Reads the CertExpiryTemplates setting twice with an empty default and tests
                // Length > 0 instead of IsNullOrWhiteSpace. A value made only of spaces therefore
                // counts as configured and is printed as is, while an empty value shows "Not
                // configured" or "Non configurés". The stored text is printed raw, without being
                // split into a list.
                b.AppendLine($"  {T("Monitored templates", "Modèles surveillés")}: {(AuditService.GetAppKv("CertExpiryTemplates", "").Length > 0 ? AuditService.GetAppKv("CertExpiryTemplates", "") : T("Not configured", "Non configurés"))}");
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                // Unlike the daily section, this loop has no empty-list fallback. With no CAs the
                // command-line part contains only its heading followed by a blank line.
                foreach (var ca in _caList)
                {
                    b.AppendLine($"    # Certificates expiring within 30 days on {ca.CAName}:");
                    // The printed text is a PowerShell assignment. "$exp" and the single-quoted
                    // date format are literal characters, because only braces are interpolated in
                    // a C# $-string. The certutil line after it refers to $exp, so the two lines
                    // must stay together and in this order for the copied commands to run. Each CA
                    // block repeats the assignment.
                    b.AppendLine($"    $exp = (Get-Date).AddDays(30).ToString('dd/MM/yyyy')");
                    // The -restrict filter and column list are the same for every CA; only
                    // CAConfig is interpolated. The filter contains $exp unchanged for PowerShell
                    // to expand when the reader runs it.
                    b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -view -restrict \"NotAfter<=$exp,Disposition=20\" -out \"RequesterName,CommonName,NotAfter,CertificateTemplate\"");
                }
                b.AppendLine();

                // ---- Task 2: Backup Review ----
                b.AppendLine(T("## Task 2 — Backup Job Verification", "## Tâche 2 — Vérification des sauvegardes"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "A CA backup that has not been verified may be corrupt or incomplete. In a disaster, you will only " +
                    "discover this when you need the backup most. Verify that backup jobs ran successfully every week — " +
                    "not just that they 'completed', but that the ESENT backup events confirm the database was actually backed up.",
                    "Une sauvegarde AC non vérifiée peut être corrompue ou incomplète. En cas de sinistre, vous le " +
                    "découvrirez seulement quand vous en avez le plus besoin. Vérifiez que les sauvegardes se sont " +
                    "exécutées avec succès chaque semaine — pas seulement qu'elles se sont 'terminées', mais que " +
                    "les événements ESENT confirment la sauvegarde réelle."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor\n" +
                    "  2. Look for the Backup status indicator for each CA\n" +
                    "  3. Lordalin reports the last confirmed backup date based on ESENT event log entries\n" +
                    "  4. Expected: last backup within the last 7 days\n" +
                    "  5. If the last backup date is older than 7 days: check the scheduled task (see below)",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé\n" +
                    "  2. Regardez l'indicateur de statut de sauvegarde pour chaque AC\n" +
                    "  3. Lordalin rapporte la dernière date de sauvegarde confirmée basée sur les événements ESENT\n" +
                    "  4. Attendu : dernière sauvegarde dans les 7 derniers jours\n" +
                    "  5. Si la dernière date de sauvegarde est plus ancienne que 7 jours : vérifiez la tâche planifiée"
                ));
                // Same backupTask value as in the overview and monthly sections, including the
                // localized placeholder when the setting is blank.
                b.AppendLine($"  {T("Configured backup scheduled task", "Tâche planifiée de sauvegarde configurée")}: {backupTask}");
                b.AppendLine();
                b.AppendLine(T("### IF SOMETHING IS WRONG", "### SI QUELQUE CHOSE VA MAL"));
                // Fixed troubleshooting steps; the "0x0" success code and the ".bak" extension are
                // printed only as guidance text.
                b.AppendLine(T(
                    "  1. Open Task Scheduler on the CA server and find the backup task\n" +
                    "  2. Check the Last Run Result — 0x0 = success, any other code = failure\n" +
                    "  3. Check the backup destination folder — is there a recent .bak file?\n" +
                    "  4. If the backup is failing: escalate to the PKI administrator immediately\n" +
                    "  5. Document: date discovered, CA affected, last successful backup date",
                    "  1. Ouvrez le Planificateur de tâches sur le serveur AC et trouvez la tâche de sauvegarde\n" +
                    "  2. Vérifiez le Résultat de dernière exécution — 0x0 = succès, tout autre code = échec\n" +
                    "  3. Vérifiez le dossier de destination de sauvegarde — y a-t-il un fichier .bak récent ?\n" +
                    "  4. Si la sauvegarde échoue : escaladez immédiatement à l'administrateur PKI\n" +
                    "  5. Documentez : date de détection, AC affectée, date de dernière sauvegarde réussie"
                ));
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                b.AppendLine("    # Confirm ESENT backup events in Application log (last 7 days):");
                // Plain literal with a "<CAServer>" placeholder and a fixed seven-day window. The
                // ESENT event IDs it filters on are the three described on the next printed line.
                b.AppendLine("    Get-WinEvent -ComputerName <CAServer> -FilterHashtable @{LogName='Application';ProviderName='ESENT';Id=213,216,412;StartTime=(Get-Date).AddDays(-7)} | Select TimeCreated,Message | Format-List");
                b.AppendLine("    # Event 213 = backup started, Event 216 = backup completed, Event 412 = backup verified");
                b.AppendLine();

                // ---- Task 3: Failed/Denied Requests ----
                b.AppendLine(T("## Task 3 — Review Failed and Denied Requests", "## Tâche 3 — Révision des demandes échouées et refusées"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "A sudden increase in failed or denied certificate requests may indicate a misconfigured application, " +
                    "a compromised account attempting unauthorized enrollment, or a legitimate service that stopped working. " +
                    "Weekly review of failure patterns lets you catch these situations before they escalate.",
                    "Une augmentation soudaine des demandes de certificats échouées ou refusées peut indiquer une " +
                    "application mal configurée, un compte compromis tentant une inscription non autorisée, " +
                    "ou un service légitime qui a cessé de fonctionner. La révision hebdomadaire des patterns " +
                    "d'échec permet de détecter ces situations avant qu'elles ne s'aggravent."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor > Events\n" +
                    "  2. Filter for Event ID 4888 (certificate denied) from the past 7 days\n" +
                    "  3. Look for patterns: same requester, same template, or same error code appearing repeatedly\n" +
                    "  4. More than 5 denials from the same account in one week warrants investigation",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé > Événements\n" +
                    "  2. Filtrez pour l'ID d'événement 4888 (certificat refusé) des 7 derniers jours\n" +
                    "  3. Cherchez des patterns : même demandeur, même modèle ou même code d'erreur apparaissant à répétition\n" +
                    "  4. Plus de 5 refus du même compte en une semaine justifie une investigation"
                ));
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                // One listing command per CA and, as in the other weekly loops, nothing printed
                // when _caList is empty.
                foreach (var ca in _caList)
                {
                    b.AppendLine($"    # Failed/denied requests last 7 days on {ca.CAName}:");
                    // The filter and column names are literal. Only CAConfig varies between CAs,
                    // and the printed command carries no date filter of its own.
                    b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -view -restrict \"Disposition=30\" -out \"RequestID,RequesterName,CommonName,StatusCode,NotBefore\"");
                }
                b.AppendLine();

                // ---- Task 4: CRL Publication Review ----
                b.AppendLine(T("## Task 4 — Deep CRL Publication Review", "## Tâche 4 — Révision approfondie de la publication des LRC"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "While the daily check confirms the CRL is currently valid, the weekly check confirms it is being " +
                    "published on schedule and that the schedule is appropriate. A CRL published hourly for a Root CA " +
                    "that only revokes once a year wastes bandwidth. A Root CA CRL with a 6-month validity must be " +
                    "re-published at least 3 months before expiry.",
                    "Alors que la vérification quotidienne confirme que la LRC est actuellement valide, la vérification " +
                    "hebdomadaire confirme qu'elle est publiée selon le calendrier prévu. Une LRC de Root CA avec une " +
                    "validité de 6 mois doit être republié au moins 3 mois avant l'expiration."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor\n" +
                    "  2. Note the CRL validity percentage — if below 50% on any CA, schedule a manual publication\n" +
                    "  3. Confirm the 'Next CRL' date shown is within the expected publication schedule\n" +
                    "  4. For offline Root CAs: verify the Root CRL has at least 3 months remaining — if not, plan the Root CA power-on maintenance window now",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé\n" +
                    "  2. Notez le pourcentage de validité LRC — si sous 50 % sur une AC, planifiez une publication manuelle\n" +
                    "  3. Confirmez que la date 'Prochaine LRC' affichée est dans le calendrier de publication prévu\n" +
                    "  4. Pour les Root CA hors ligne : vérifiez que la LRC Root a au moins 3 mois restants — sinon, " +
                    "planifiez maintenant la fenêtre de maintenance de mise sous tension de la Root CA"
                ));
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                foreach (var ca in _caList)
                {
                    b.AppendLine($"    # Check CRL next update on {ca.CAName}:");
                    // Prints a certutil call piped through findstr with a case-insensitive match,
                    // one per CA and none for an empty list.
                    b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -getCRL | findstr /i \"NextUpdate\"");
                }
                b.AppendLine();

                // ---- Task 5: Full Health Monitor Refresh ----
                b.AppendLine(T("## Task 5 — Health Monitor Full Refresh", "## Tâche 5 — Actualisation complète du moniteur de santé"));
                b.AppendLine();
                b.AppendLine(T(
                    "Once per week, perform a full refresh of the Lordalin Health Monitor to ensure all indicators reflect " +
                    "current state. Investigate any yellow or red indicators before end of the business day.",
                    "Une fois par semaine, effectuez une actualisation complète du Moniteur de santé Lordalin pour vous assurer " +
                    "que tous les indicateurs reflètent l'état actuel. Enquêtez sur tout indicateur jaune ou rouge avant " +
                    "la fin de la journée ouvrable."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor\n" +
                    "  2. Click 'Refresh All' (or press F5)\n" +
                    "  3. Wait for all checks to complete — this may take 1-2 minutes\n" +
                    "  4. Review every indicator systematically, top to bottom\n" +
                    "  5. For each yellow or red: open the detail view and note the specific message\n" +
                    "  6. Add a note in your weekly maintenance log for any item requiring follow-up",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé\n" +
                    "  2. Cliquez 'Actualiser tout' (ou appuyez sur F5)\n" +
                    "  3. Attendez que toutes les vérifications se terminent — cela peut prendre 1-2 minutes\n" +
                    "  4. Révisez chaque indicateur systématiquement, de haut en bas\n" +
                    "  5. Pour chaque jaune ou rouge : ouvrez la vue détaillée et notez le message spécifique\n" +
                    "  6. Ajoutez une note dans votre journal de maintenance hebdomadaire pour tout élément nécessitant un suivi"
                ));
                b.AppendLine();

                // End of the weekly guide; returning here keeps the monthly and periodic text out
                // of the weekly output.
                return b.ToString();
            }

            // ================================================================
            // MONTHLY
            // ================================================================
            if (maintTask == "Monthly Tasks")
            {
                // Monthly branch, selected by exact equality with "Monthly Tasks". It writes six
                // tasks; only the CA certificate expiry task iterates _caList.
                b.AppendLine(T("# PKI Monthly Maintenance Guide", "# Guide de maintenance mensuelle PKI"));
                b.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
                b.AppendLine();
                b.AppendLine(T(
                    "Perform these tasks once per month, ideally on the first business day of each month. " +
                    "Monthly tasks address security posture, compliance, and disaster-readiness. " +
                    "Several of these tasks require PKI administrator privileges — if you do not have access, " +
                    "schedule these with someone who does and document that they were completed.",
                    "Effectuez ces tâches une fois par mois, idéalement le premier jour ouvrable de chaque mois. " +
                    "Les tâches mensuelles concernent la posture de sécurité, la conformité et la préparation au sinistre. " +
                    "Plusieurs de ces tâches nécessitent des privilèges d'administrateur PKI — si vous n'y avez pas accès, " +
                    "planifiez-les avec quelqu'un qui les a et documentez qu'elles ont été effectuées."
                ));
                b.AppendLine();

                // ---- Task 1: PKI Group Audit ----
                b.AppendLine(T("## Task 1 — PKI Group Membership Audit", "## Tâche 1 — Audit des membres des groupes PKI"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "PKI administrative groups (Certificate Managers, PKI Admins, etc.) are high-value targets. " +
                    "A former employee or contractor who remains in these groups can approve rogue certificate requests, " +
                    "modify templates, or revoke legitimate certificates. Monthly audits ensure only currently " +
                    "authorized personnel retain access.",
                    "Les groupes d'administration PKI (Gestionnaires de certificats, Admins PKI, etc.) sont des cibles " +
                    "de grande valeur. Un ancien employé ou prestataire qui reste dans ces groupes peut approuver des " +
                    "demandes de certificats frauduleuses, modifier des modèles ou révoquer des certificats légitimes. " +
                    "Les audits mensuels garantissent que seul le personnel actuellement autorisé conserve l'accès."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Assessment > PKI Groups\n" +
                    "  2. Lordalin displays all marked PKI groups with their current members\n" +
                    "  3. For each group member:\n" +
                    "       - Is this person still employed / contracted?\n" +
                    "       - Does their current role justify membership in this group?\n" +
                    "       - Was their addition to this group formally approved?\n" +
                    "  4. Remove any unauthorized members immediately (use Active Directory Users and Computers)\n" +
                    "  5. Document the review: date, groups reviewed, members verified, any removals made",
                    "  1. Ouvrez Lordalin > Évaluation > Groupes PKI\n" +
                    "  2. Lordalin affiche tous les groupes PKI marqués avec leurs membres actuels\n" +
                    "  3. Pour chaque membre du groupe :\n" +
                    "       - Cette personne est-elle encore employée / sous contrat ?\n" +
                    "       - Son rôle actuel justifie-t-il l'appartenance à ce groupe ?\n" +
                    "       - Son ajout à ce groupe a-t-il été formellement approuvé ?\n" +
                    "  4. Supprimez immédiatement tout membre non autorisé (utilisez Utilisateurs et ordinateurs AD)\n" +
                    "  5. Documentez la révision : date, groupes révisés, membres vérifiés, suppressions effectuées"
                ));
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                // The group name placeholder is wrapped in escaped double quotes so a group name
                // with spaces stays one argument when the reader substitutes it.
                b.AppendLine("    Get-ADGroupMember -Identity \"<PKIGroupName>\" -Recursive | Select Name,SamAccountName,Enabled | Format-Table -AutoSize");
                b.AppendLine("References: https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/certificate-services-administration");
                b.AppendLine();

                // ---- Task 2: Template Security Review ----
                b.AppendLine(T("## Task 2 — Certificate Template Security Review", "## Tâche 2 — Révision de la sécurité des modèles de certificats"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "Misconfigured certificate templates are the most common vector for Active Directory privilege " +
                    "escalation attacks (ESC1 through ESC8). An attacker with Enroll permissions on a misconfigured " +
                    "template can obtain a certificate that allows them to authenticate as any user, including Domain Admins. " +
                    "Monthly review catches new misconfigurations introduced by template changes or new templates.",
                    "Les modèles de certificats mal configurés sont le vecteur le plus courant pour les attaques " +
                    "d'élévation de privilèges Active Directory (ESC1 à ESC8). Un attaquant avec des permissions " +
                    "d'inscription sur un modèle mal configuré peut obtenir un certificat lui permettant de s'authentifier " +
                    "comme n'importe quel utilisateur, y compris les administrateurs de domaine."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Assessment > Run Assessment (if not run this month)\n" +
                    "  2. Open Lordalin > Assessment > Certificate Templates\n" +
                    "  3. Sort by 'Security Status' column — Critical (red) and Warning (orange) items first\n" +
                    "  4. For each Critical template:\n" +
                    "       - Click the template to see the specific issue\n" +
                    "       - The finding will describe the exact ESC vulnerability (e.g. ESC1: Enrollee-supplied subject)\n" +
                    "       - Escalate to PKI administrator to remediate before end of month\n" +
                    "  5. For detailed remediation steps: Documentation > Template Deployment > <Template Name>",
                    "  1. Ouvrez Lordalin > Évaluation > Lancer l'évaluation (si pas lancée ce mois)\n" +
                    "  2. Ouvrez Lordalin > Évaluation > Modèles de certificats\n" +
                    "  3. Triez par colonne 'Statut de sécurité' — Critique (rouge) et Avertissement (orange) en premier\n" +
                    "  4. Pour chaque modèle Critique :\n" +
                    "       - Cliquez sur le modèle pour voir le problème spécifique\n" +
                    "       - Le résultat décrira la vulnérabilité ESC exacte\n" +
                    "       - Escaladez à l'administrateur PKI pour remédiation avant fin de mois\n" +
                    "  5. Pour les étapes de remédiation détaillées : Documentation > Déploiement des modèles > <Nom du modèle>"
                ));
                // The second reference line is indented with spaces to line up under the first;
                // both are printed unchanged whatever fr is.
                b.AppendLine($"References: https://specterops.io/assets/resources/Certified_Pre-Owned.pdf");
                b.AppendLine($"            https://github.com/ly4k/Certipy");
                b.AppendLine();

                // ---- Task 3: Run Full Assessment ----
                b.AppendLine(T("## Task 3 — Run Full Lordalin Assessment and Archive", "## Tâche 3 — Lancer une évaluation complète Lordalin et archiver"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "A monthly assessment snapshot is the PKI's audit trail. It proves compliance state at a specific " +
                    "point in time, detects drift from the previous month, and provides the baseline for disaster " +
                    "recovery verification after a rebuild.",
                    "Un instantané d'évaluation mensuel est la piste d'audit de la PKI. Il prouve l'état de conformité " +
                    "à un moment précis, détecte la dérive par rapport au mois précédent, et fournit la base de " +
                    "référence pour la vérification de reprise après sinistre après une reconstruction."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Assessment > Run Assessment\n" +
                    "  2. Wait for the assessment to complete (may take several minutes)\n" +
                    "  3. Review the summary dashboard — note any new findings vs. last month\n" +
                    "  4. Open Lordalin > Assessment > Generate Report\n" +
                    "  5. Select PDF format and click Generate\n" +
                    "  6. Save the report with filename format: YYYY-MM_PKI_Assessment_<Org>.pdf\n" +
                    "  7. Store in the PKI documentation folder / SharePoint / network share\n" +
                    "  8. Compare to last month's report — document any new Critical or High findings",
                    "  1. Ouvrez Lordalin > Évaluation > Lancer l'évaluation\n" +
                    "  2. Attendez que l'évaluation se termine (peut prendre plusieurs minutes)\n" +
                    "  3. Révisez le tableau de bord récapitulatif — notez les nouveaux résultats vs le mois dernier\n" +
                    "  4. Ouvrez Lordalin > Évaluation > Générer un rapport\n" +
                    "  5. Sélectionnez le format PDF et cliquez Générer\n" +
                    "  6. Enregistrez le rapport avec le format : AAAA-MM_Évaluation_PKI_<Org>.pdf\n" +
                    "  7. Stockez dans le dossier de documentation PKI / SharePoint / partage réseau\n" +
                    "  8. Comparez au rapport du mois dernier — documentez les nouveaux résultats Critique ou Élevé"
                ));
                b.AppendLine();

                // ---- Task 4: CA Certificate Expiry ----
                b.AppendLine(T("## Task 4 — CA Certificate Expiry Review", "## Tâche 4 — Révision des dates d'expiration des certificats AC"));
                b.AppendLine();
                b.AppendLine(T("### WHY", "### POURQUOI"));
                b.AppendLine(T(
                    "A CA's own certificate has an expiry date. When it expires, ALL certificates issued by that CA " +
                    "become untrusted simultaneously — no warning to end users, no grace period. CA certificate renewal " +
                    "requires planning months in advance, coordination with parent CAs, and distribution of the new CA " +
                    "certificate to all clients. Monthly monitoring ensures you never discover this problem too late.",
                    "Le propre certificat d'une AC a une date d'expiration. Quand il expire, TOUS les certificats émis " +
                    "par cette AC deviennent simultanément non fiables — sans avertissement aux utilisateurs finaux. " +
                    "Le renouvellement du certificat AC nécessite une planification plusieurs mois à l'avance, " +
                    "une coordination avec les AC parentes et la distribution du nouveau certificat à tous les clients."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor\n" +
                    "  2. Look for the 'CA Certificate Expiry' column\n" +
                    "  3. Each CA shows its certificate expiry date and days remaining\n" +
                    "  4. Action thresholds:\n" +
                    "       > 12 months remaining: no action required\n" +
                    "       6-12 months remaining: begin renewal planning\n" +
                    "       < 6 months remaining: initiate renewal immediately\n" +
                    "       < 3 months remaining: CRITICAL — escalate to PKI administrator today",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé\n" +
                    "  2. Regardez la colonne 'Expiration du certificat AC'\n" +
                    "  3. Chaque AC affiche sa date d'expiration et les jours restants\n" +
                    "  4. Seuils d'action :\n" +
                    "       > 12 mois restants : aucune action requise\n" +
                    "       6-12 mois restants : commencez la planification du renouvellement\n" +
                    "       < 6 mois restants : initiez le renouvellement immédiatement\n" +
                    "       < 3 mois restants : CRITIQUE — escaladez à l'administrateur PKI aujourd'hui"
                ));
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                // Braceless loop, one line per CA and nothing for an empty list. The reference
                // line that follows is written once, outside the loop.
                foreach (var ca in _caList)
                    b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -getkey 0 | findstr /i \"NotAfter\"");
                b.AppendLine("References: https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/renew-a-ca-certificate");
                b.AppendLine();

                // ---- Task 5: Backup Integrity Check ----
                b.AppendLine(T("## Task 5 — Backup Integrity Verification", "## Tâche 5 — Vérification de l'intégrité des sauvegardes"));
                b.AppendLine();
                b.AppendLine(T(
                    "Once per month, confirm not just that backups ran, but that a backup could be restored. " +
                    "At minimum, verify that the backup files are present at the destination, the file sizes are " +
                    "reasonable, and the ESENT event log confirms successful database backup.",
                    "Une fois par mois, confirmez non seulement que les sauvegardes se sont exécutées, mais qu'une " +
                    "sauvegarde pourrait être restaurée. Vérifiez au minimum que les fichiers de sauvegarde sont " +
                    "présents à la destination, que leurs tailles sont raisonnables et que le journal ESENT confirme " +
                    "la sauvegarde réussie de la base de données."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                // The file names in step 2 use "<CAName>" and "<NomAC>" placeholders; they are not
                // filled from _caList.
                b.AppendLine(T(
                    "  1. Open Lordalin > Operations > Health Monitor — check last confirmed backup date\n" +
                    "  2. Navigate to the backup destination folder and confirm:\n" +
                    "       - Files present: <CAName>.p12 or .pfx (private key) + Database folder\n" +
                    "       - File date is within the last 7 days\n" +
                    "       - File sizes are not zero\n" +
                    "  3. Review Lordalin Assessment > Server Risk Findings for any backup-related warnings",
                    "  1. Ouvrez Lordalin > Opérations > Moniteur de santé — vérifiez la date de dernière sauvegarde confirmée\n" +
                    "  2. Naviguez vers le dossier de destination de sauvegarde et confirmez :\n" +
                    "       - Fichiers présents : <NomAC>.p12 ou .pfx (clé privée) + dossier Database\n" +
                    "       - La date de fichier est dans les 7 derniers jours\n" +
                    "       - Les tailles de fichiers ne sont pas nulles\n" +
                    "  3. Révisez Lordalin Évaluation > Résultats de risque du serveur pour tout avertissement lié aux sauvegardes"
                ));
                b.AppendLine($"  {T("Configured backup task", "Tâche de sauvegarde configurée")}: {backupTask}");
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                // Plain literal with no computer name and no start time, so as printed it reads
                // the Application log of the machine where the reader runs it, across all retained
                // entries.
                b.AppendLine("    Get-WinEvent -FilterHashtable @{LogName='Application';ProviderName='ESENT';Id=213,216,412} | Select TimeCreated,Message | Format-List");
                b.AppendLine($"References: https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority");
                b.AppendLine();

                // ---- Task 6: Audit Log Review ----
                b.AppendLine(T("## Task 6 — Audit Log Review for Security Anomalies", "## Tâche 6 — Révision du journal d'audit pour anomalies de sécurité"));
                b.AppendLine();
                b.AppendLine(T(
                    "Review Lordalin's audit log and the CA Security event log for the past month looking for: " +
                    "off-hours configuration changes, unusual issuance volumes, key archival events, and attempts " +
                    "to modify CA security settings.",
                    "Révisez le journal d'audit Lordalin et le journal Sécurité AC du mois écoulé en recherchant : " +
                    "modifications de configuration en dehors des heures ouvrables, volumes d'émission inhabituels, " +
                    "événements d'archivage de clés et tentatives de modification des paramètres de sécurité AC."
                ));
                b.AppendLine();
                b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
                b.AppendLine(T(
                    "  1. Open Lordalin > Settings > Audit Logs\n" +
                    "  2. Set the date range to the last 30 days\n" +
                    "  3. Look for: any action performed outside business hours (before 7am or after 7pm)\n" +
                    "  4. Look for: configuration changes (template modifications, CA setting changes)\n" +
                    "  5. Look for: unusually high issuance volumes on any single day\n" +
                    "  6. Any anomaly: document and escalate to PKI administrator and security team",
                    "  1. Ouvrez Lordalin > Paramètres > Journaux d'audit\n" +
                    "  2. Définissez la plage de dates sur les 30 derniers jours\n" +
                    "  3. Cherchez : toute action effectuée en dehors des heures ouvrables\n" +
                    "  4. Cherchez : modifications de configuration (modèles, paramètres AC)\n" +
                    "  5. Cherchez : volumes d'émission inhabituellement élevés un même jour\n" +
                    "  6. Toute anomalie : documentez et escaladez à l'administrateur PKI et à l'équipe de sécurité"
                ));
                b.AppendLine();
                b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
                b.AppendLine("    # CA configuration change events (4890 = CA settings changed, 4891 = CA property changed):");
                // Plain literal, so the hashtable braces are written directly. The 30-day window
                // matches the date range given in the navigation steps.
                b.AppendLine("    Get-WinEvent -ComputerName <CAServer> -FilterHashtable @{LogName='Security';Id=4890,4891,4892,4893,4894;StartTime=(Get-Date).AddDays(-30)} | Select TimeCreated,Id,Message | Format-List");
                b.AppendLine();

                // End of the monthly guide; the periodic guide below is reached only when none of
                // the three labels matched.
                return b.ToString();
            }

            // ---- Periodic / Other ----
            b.AppendLine(T("# PKI Periodic Maintenance Guide", "# Guide de maintenance périodique PKI"));
            b.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
            b.AppendLine();
            b.AppendLine(T(
                "These tasks are performed annually, semi-annually, or on specific events (not daily/weekly/monthly). " +
                "Each one is critical to long-term PKI health and disaster recovery capability. " +
                "Schedule these tasks in advance, assign a responsible owner, and document completion. " +
                "Skipping or delaying these tasks directly reduces your ability to recover from a PKI disaster.",
                "Ces tâches sont effectuées annuellement, semestriellement ou sur des événements spécifiques. " +
                "Chacune est critique pour la santé à long terme de la PKI et la capacité de reprise après sinistre. " +
                "Planifiez ces tâches à l'avance, attribuez un responsable et documentez leur achèvement. " +
                "Sauter ou retarder ces tâches réduit directement votre capacité à récupérer d'un sinistre PKI."
            ));
            b.AppendLine();

            // ---- Annual: Root CA ----
            b.AppendLine(T("## Task 1 — Annual: Offline Root CA Health Check", "## Tâche 1 — Annuel : Bilan de santé de la Root CA hors ligne"));
            b.AppendLine();
            b.AppendLine(T("### WHY", "### POURQUOI"));
            b.AppendLine(T(
                "An offline Root CA is powered down except during maintenance. Its CRL must be published before " +
                "expiry. Missing a Root CA CRL publication causes all certificates in the entire PKI hierarchy to " +
                "be considered untrusted — a complete, organization-wide outage. The annual maintenance window " +
                "is also used to verify the backup and update the CA.",
                "Une Root CA hors ligne est éteinte sauf pendant la maintenance. Sa LRC doit être publiée avant " +
                "expiration. Manquer une publication de LRC Root CA fait que tous les certificats de toute la " +
                "hiérarchie PKI sont considérés non fiables — une panne complète à l'échelle de l'organisation."
            ));
            b.AppendLine();
            b.AppendLine(T("### PROCEDURE — using Lordalin", "### PROCÉDURE — AVEC Lordalin"));
            // The procedure literal contains "\n\n" to leave a blank line between the
            // before-power-on and during-maintenance groups of steps.
            b.AppendLine(T(
                "  Before powering on:\n" +
                "  1. Review Lordalin > Operations > Health Monitor — confirm Root CA CRL remaining validity\n" +
                "  2. If Root CRL has < 3 months remaining: schedule the maintenance window now\n\n" +
                "  During maintenance window:\n" +
                "  3. Power on the offline Root CA server (follow documented physical access procedure)\n" +
                "  4. Run Lordalin — confirm it detects the Root CA and shows a green service status\n" +
                "  5. In Lordalin > Operations > Health Monitor — click 'Publish CRL' for the Root CA\n" +
                "  6. Verify the new CRL is published to all CDP locations (Lordalin > Health Monitor > AIA/CDP tab)\n" +
                "  7. Back up the Root CA: Lordalin > Operations > Backup CA\n" +
                "  8. After backup completes and is verified, power the server down",
                "  Avant la mise sous tension :\n" +
                "  1. Révisez Lordalin > Opérations > Moniteur de santé — confirmez la validité restante de la LRC Root CA\n" +
                "  2. Si la LRC Root a < 3 mois restants : planifiez maintenant la fenêtre de maintenance\n\n" +
                "  Pendant la fenêtre de maintenance :\n" +
                "  3. Mettez sous tension le serveur Root CA hors ligne (procédure d'accès physique documentée)\n" +
                "  4. Lancez Lordalin — confirmez qu'il détecte la Root CA et affiche un état de service vert\n" +
                "  5. Dans Lordalin > Opérations > Moniteur de santé — cliquez 'Publier LRC' pour la Root CA\n" +
                "  6. Vérifiez que la nouvelle LRC est publiée sur tous les emplacements CDP\n" +
                "  7. Sauvegardez la Root CA : Lordalin > Opérations > Sauvegarder AC\n" +
                "  8. Après vérification de la sauvegarde, éteignez le serveur"
            ));
            b.AppendLine();
            b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
            // Keeps only the CAs whose CAName contains "Root" in any letter case, in list order.
            // Example: "Corp ROOT CA" and "Rootstock Issuing" both match, while "Corp Policy CA"
            // does not. The match uses CAName only, not CAConfig or ServerName.
            foreach (var ca in _caList.Where(c => c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase)))
            {
                b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -crl   # Publish new CRL");
                // Builds the backup folder by replacing spaces in CAName with underscores and
                // leaving every other character as it is. Example: "Corp Root CA" gives
                // C:\CABackup\Corp_Root_CA. Each "\\" in the C# literal yields one backslash in
                // the output.
                b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -backup C:\\CABackup\\{ca.CAName.Replace(" ", "_")}   # Back up");
            }
            // Uses the same case-insensitive Contains test as the loop above, so the placeholder
            // appears exactly when the loop printed nothing. The two predicates have to be changed
            // together, or a list could end up with both outputs or with neither.
            if (!_caList.Any(c => c.CAName.Contains("Root", StringComparison.OrdinalIgnoreCase)))
                b.AppendLine($"    certutil -config \"<RootCAConfig>\" -crl && certutil -config \"<RootCAConfig>\" -backup C:\\CABackup\\<CAName>");
            b.AppendLine($"References: https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/offline-ca-maintenance");
            b.AppendLine();

            // ---- Annual: DR Test ----
            b.AppendLine(T("## Task 2 — Annual: Disaster Recovery Test", "## Tâche 2 — Annuel : Test de reprise après sinistre"));
            b.AppendLine();
            b.AppendLine(T("### WHY", "### POURQUOI"));
            b.AppendLine(T(
                "A backup that has never been tested is not a backup — it is a hope. Restoring a CA from backup " +
                "involves multiple steps (OS install, CA role, key import, DB restore). The annual DR test proves " +
                "these steps work with your actual backup files and measures your real Recovery Time Objective (RTO). " +
                "Do this on an isolated test VM — never production.",
                "Une sauvegarde qui n'a jamais été testée n'est pas une sauvegarde — c'est un espoir. La restauration " +
                "d'une AC depuis une sauvegarde implique plusieurs étapes. Le test DR annuel prouve que ces étapes " +
                "fonctionnent avec vos fichiers de sauvegarde réels et mesure votre objectif de temps de récupération (RTO) réel."
            ));
            b.AppendLine();
            b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
            b.AppendLine(T(
                "  1. Identify the most recent CA backup set\n" +
                "     Lordalin > Operations > Health Monitor — note 'Last Backup' date and location\n" +
                "  2. Provision an isolated test VM (not connected to production AD)\n" +
                "  3. Install Windows Server + AD CS role\n" +
                "  4. Restore the CA database from the backup\n" +
                "  5. Install Lordalin on the test VM, connect to the restored CA\n" +
                "  6. Lordalin > Assessment > Run Assessment — confirm the CA is functional\n" +
                "  7. Document: RTO achieved, any issues encountered, backup set used\n" +
                "  8. Destroy the test VM when complete",
                "  1. Identifiez le jeu de sauvegarde AC le plus récent\n" +
                "     Lordalin > Opérations > Moniteur de santé — notez la date et l'emplacement de 'Dernière sauvegarde'\n" +
                "  2. Provisionnez une VM de test isolée (non connectée à l'AD de production)\n" +
                "  3. Installez Windows Server + rôle AD CS\n" +
                "  4. Restaurez la base de données AC depuis la sauvegarde\n" +
                "  5. Installez Lordalin sur la VM de test, connectez-vous à l'AC restaurée\n" +
                "  6. Lordalin > Évaluation > Lancer l'évaluation — confirmez que l'AC est fonctionnelle\n" +
                "  7. Documentez : RTO atteint, problèmes rencontrés, jeu de sauvegarde utilisé\n" +
                "  8. Détruisez la VM de test une fois terminé"
            ));
            b.AppendLine();
            b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
            // The restore commands are plain literals with trailing "#" notes aligned by spaces.
            // The order printed, restore database, import key, start service, ping, is the order
            // the reader is meant to follow.
            b.AppendLine("    certutil -restore C:\\CABackup\\<CAName>   # Restore database");
            b.AppendLine("    certutil -importKFX <key.pfx>             # Restore private key");
            b.AppendLine("    net start certsvc                         # Start CA service");
            b.AppendLine("    certutil -ping -config \"<RestoredCAConfig>\"  # Verify CA is responding");
            b.AppendLine($"References: https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority");
            b.AppendLine();

            // ---- Semi-Annual: Template Deployment Review ----
            b.AppendLine(T("## Task 3 — Semi-Annual: Certificate Template Review", "## Tâche 3 — Semestriel : Révision des modèles de certificats"));
            b.AppendLine();
            b.AppendLine(T(
                "Every six months, review all published templates against current organizational needs. " +
                "Templates that are no longer needed should be unpublished from all CAs (not deleted — they are " +
                "still needed to verify already-issued certificates).",
                "Tous les six mois, révisez tous les modèles publiés par rapport aux besoins organisationnels " +
                "actuels. Les modèles qui ne sont plus nécessaires doivent être dépubliés de toutes les AC " +
                "(pas supprimés — ils sont encore nécessaires pour vérifier les certificats déjà émis)."
            ));
            b.AppendLine();
            b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
            b.AppendLine(T(
                "  1. Open Lordalin > Documentation > PKI Guides > Template Deployment\n" +
                "  2. Review each custom template: is it still actively used?\n" +
                "  3. For templates with no recent issuances: verify with the application owner\n" +
                "  4. To unpublish a template from a CA (removes from enrollment, preserves data):\n" +
                "     Lordalin > Operations > Template Administration > Unpublish from CA",
                "  1. Ouvrez Lordalin > Documentation > Guides PKI > Déploiement des modèles\n" +
                "  2. Révisez chaque modèle personnalisé : est-il encore activement utilisé ?\n" +
                "  3. Pour les modèles sans émissions récentes : vérifiez avec le propriétaire de l'application\n" +
                "  4. Pour dépublier un modèle d'une AC (supprime de l'inscription, préserve les données) :\n" +
                "     Lordalin > Opérations > Administration des modèles > Dépublier de l'AC"
            ));
            b.AppendLine();
            b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
            // One unpublish line per CA with "<TemplateName>" left for the reader. Nothing is
            // printed when _caList is empty, and the section still ends with a blank line.
            foreach (var ca in _caList)
                b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -SetCATemplates -<TemplateName>   # Unpublish");
            b.AppendLine();

            // ---- On-Demand: NTAuth Store Review ----
            b.AppendLine(T("## Task 4 — On-Demand: NTAuth Store Review", "## Tâche 4 — Sur événement : Révision du magasin NTAuth"));
            b.AppendLine();
            b.AppendLine(T("### WHY", "### POURQUOI"));
            b.AppendLine(T(
                "The NTAuth store in Active Directory contains the CA certificates that Windows trusts for " +
                "smartcard logon and other certificate-based authentication. An unauthorized certificate in NTAuth " +
                "allows domain authentication impersonation. Review this store after any PKI change, after any " +
                "incident, and at least annually.",
                "Le magasin NTAuth dans Active Directory contient les certificats AC que Windows approuve pour " +
                "l'ouverture de session par carte à puce et autres authentifications par certificat. Un certificat " +
                "non autorisé dans NTAuth permet l'usurpation d'identité d'authentification de domaine."
            ));
            b.AppendLine();
            b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
            b.AppendLine(T(
                "  1. Open Lordalin > Assessment > Run Assessment\n" +
                "  2. Review findings in the 'Enterprise Trust' category\n" +
                "  3. Lordalin flags any certificate in NTAuth that is not from a known CA in your environment\n" +
                "  4. Any unexpected certificate: escalate to PKI administrator and security team immediately",
                "  1. Ouvrez Lordalin > Évaluation > Lancer l'évaluation\n" +
                "  2. Révisez les résultats dans la catégorie 'Confiance d'entreprise'\n" +
                "  3. Lordalin signale tout certificat dans NTAuth qui ne provient pas d'une AC connue\n" +
                "  4. Tout certificat inattendu : escaladez immédiatement à l'administrateur PKI et à l'équipe de sécurité"
            ));
            b.AppendLine();
            b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
            // The delete command is printed after a warning line and carries a "<Thumbprint>"
            // placeholder. As everywhere in this method, the command is only written into the text
            // and never executed.
            b.AppendLine("    certutil -store -enterprise NTAuth   # List all certificates in NTAuth store");
            b.AppendLine("    # To remove an unauthorized certificate (DANGEROUS — verify before executing):");
            b.AppendLine("    certutil -delstore -enterprise NTAuth <Thumbprint>");
            b.AppendLine($"References: https://learn.microsoft.com/en-us/windows/security/threat-protection/auditing/event-4895");
            b.AppendLine();

            // ---- On-Demand: Certificate Revocation ----
            b.AppendLine(T("## Task 5 — On-Demand: Certificate Revocation", "## Tâche 5 — Sur événement : Révocation de certificats"));
            b.AppendLine();
            b.AppendLine(T("### WHY", "### POURQUOI"));
            b.AppendLine(T(
                "If a user leaves the organization, a server is decommissioned, or a private key is suspected to " +
                "be compromised, the associated certificate must be revoked immediately. Revocation stops the " +
                "certificate from being usable by the unauthorized party. After revocation, ALWAYS publish a new " +
                "CRL so relying parties see the revocation.",
                "Si un utilisateur quitte l'organisation, un serveur est désaffecté ou une clé privée est soupçonnée " +
                "d'être compromise, le certificat associé doit être révoqué immédiatement. La révocation empêche " +
                "l'utilisation du certificat par la partie non autorisée. Après révocation, publiez TOUJOURS une nouvelle LRC."
            ));
            b.AppendLine();
            b.AppendLine(T("### using Lordalin", "### AVEC Lordalin"));
            b.AppendLine(T(
                "  1. Open Lordalin > Operations > Issued Certificates\n" +
                "  2. Search for the certificate by: Common Name, Requester Name, or Serial Number\n" +
                "  3. Select the certificate and click 'Revoke'\n" +
                "  4. Select the revocation reason:\n" +
                "       1 = Key Compromise (private key was stolen or exposed)\n" +
                "       3 = Affiliation Changed (person left the organization)\n" +
                "       5 = Cessation of Operation (device or service decommissioned)\n" +
                "  5. Click Confirm — the certificate is now revoked\n" +
                "  6. IMMEDIATELY click 'Publish CRL' to propagate the revocation to all relying parties",
                "  1. Ouvrez Lordalin > Opérations > Certificats émis\n" +
                "  2. Recherchez le certificat par : Nom commun, Nom du demandeur ou Numéro de série\n" +
                "  3. Sélectionnez le certificat et cliquez 'Révoquer'\n" +
                "  4. Sélectionnez la raison de révocation :\n" +
                "       1 = Compromission de clé (clé privée volée ou exposée)\n" +
                "       3 = Changement d'affiliation (personne a quitté l'organisation)\n" +
                "       5 = Cessation d'opération (appareil ou service désaffecté)\n" +
                "  5. Cliquez Confirmer — le certificat est maintenant révoqué\n" +
                "  6. IMMÉDIATEMENT cliquez 'Publier LRC' pour propager la révocation"
            ));
            b.AppendLine();
            b.AppendLine(T("### COMMAND-LINE ALTERNATIVE", "### ALTERNATIVE EN LIGNE DE COMMANDE"));
            // Each CA gets a revoke line followed by a CRL publication line, in that order,
            // matching the guide's instruction to publish right after revoking. Serial number and
            // reason code stay as placeholders.
            foreach (var ca in _caList)
            {
                b.AppendLine($"    # Revoke on {ca.CAName} (reason 1=KeyCompromise, 3=AffiliationChanged, 5=CessationOfOperation):");
                b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -revoke <SerialNumber> <ReasonCode>");
                b.AppendLine($"    certutil -config \"{ca.CAConfig}\" -crl   # Publish updated CRL immediately");
            }
            // Empty-list fallback with the same two commands in the same order; it and the loop
            // above never both write.
            if (_caList.Count == 0)
            {
                b.AppendLine("    certutil -config \"<CAConfig>\" -revoke <SerialNumber> <ReasonCode>");
                b.AppendLine("    certutil -config \"<CAConfig>\" -crl");
            }
            b.AppendLine();

            // Final return for the periodic guide, which also covers every unrecognized maintTask
            // value.
            return b.ToString();
        }
    }
}
