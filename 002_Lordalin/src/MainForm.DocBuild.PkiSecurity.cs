/*
 * Builds a two-section PKI security guide, in English or French, as one string.
 * DocBuild_PkiSecurity appends every heading, paragraph and command line to a StringBuilder in a
 * fixed order and returns the text. Besides its parameters, it reads three sources: the findings
 * in _overviewFindings, the CA entries in _caList, and the group names from
 * AppSettings.LoadMarkedPkiGroups. Findings fill Section 1's confirmed-control and open-issue
 * lists. Each CA entry turns a generic command template into one concrete command per CA. An empty
 * input switches its part of the guide to a placeholder or notice line. Prose goes through a local
 * English/French selector, while most command lines, GPO paths and references are written the same
 * in both languages.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Lordalin.Models;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// org and date are taken as ready-made strings and only placed into the header line, so any
    /// date formatting is up to the caller. fr selects the French wording for every translatable
    /// line. The environment-specific parts reflect whatever _overviewFindings and _caList hold at
    /// call time. If either is still empty, the affected subsections fall back to notices or
    /// placeholder commands instead of failing.
    /// </summary>
    private string DocBuild_PkiSecurity(string org, string date, bool fr)
    {
        // Returns fr2 when fr is true and en otherwise. Any line written without T comes out
        // identical in both languages, which is why commands and paths are appended directly.
        string T(string en, string fr2) => fr ? fr2 : en;
        // Single buffer for the whole guide. Sections are appended strictly top to bottom, so the
        // order of statements below is the order of the output.
        var sb = new StringBuilder();

        // Loaded once per call. Only its Count and its items are used, both in Section 1.3.
        var markedGroups = AppSettings.LoadMarkedPkiGroups();
        // Severity is compared to "Good" ignoring case, so "good" and "GOOD" also qualify. Sorting
        // by Role and then CheckName keeps all findings of one role next to each other. The
        // heading logic in Section 1.1 depends on that to write each role heading once.
        var goodFindings  = _overviewFindings
            .Where(f => string.Equals(f.Severity, "Good", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Role).ThenBy(f => f.CheckName).ToList();
        // This pattern match compares exact strings, so only Critical, High and Moderate in that
        // casing pass. The sort key maps them to 0, 1 and 2 so the most severe come first, with
        // CheckName breaking ties. For example, Moderate "Audit", Critical "NTAuth" and High "CRL"
        // come out as Critical NTAuth, High CRL, Moderate Audit.
        var issueFindings = _overviewFindings
            .Where(f => f.Severity is "Critical" or "High" or "Moderate")
            .OrderBy(f => f.Severity == "Critical" ? 0 : f.Severity == "High" ? 1 : 2)
            .ThenBy(f => f.CheckName).ToList();

        // Header block: the title, then one line with the organization and generation date, each
        // with a translated label.
        sb.AppendLine(T("# PKI Security Guide", "# Guide de sécurité PKI"));
        // The separator and spacing here are literal text, so only the two labels change with fr.
        sb.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
        sb.AppendLine();
        // The \n breaks inside the literal split the introduction into three lines within a single
        // AppendLine call.
        sb.AppendLine(T(
            "This document has two sections:\n" +
            "  Section 1 — Current security state of this environment and exact steps to recreate each security setting from scratch after a rebuild.\n" +
            "  Section 2 — Key Compromise and CA Incident Response Plan, with environment-specific revocation commands and step-by-step procedures.",
            "Ce document comporte deux sections :\n" +
            "  Section 1 — État de sécurité actuel de cet environnement et étapes exactes pour recréer chaque paramètre de sécurité depuis zéro après une reconstruction.\n" +
            "  Section 2 — Plan de réponse aux incidents de compromission de clé et d'AC, avec les commandes de révocation spécifiques à l'environnement."));
        sb.AppendLine();
        // The same untranslated rule line is written again between Section 1 and Section 2 to mark
        // the boundary.
        sb.AppendLine("─────────────────────────────────────────────────────────────────────────────");
        sb.AppendLine();

        // ════════════════════════════════════════════════════════
        // SECTION 1 — CURRENT STATE + REBUILD PROCEDURES
        // ════════════════════════════════════════════════════════
        sb.AppendLine(T("# Section 1 — Current Security State and Rebuild Procedures",
                         "# Section 1 — État de sécurité actuel et procédures de reconstruction"));
        // Introduces the CURRENT STATE / HOW TO RECREATE pair. Subsections 1.4 to 1.7 repeat that
        // pair as headings, while 1.1 to 1.3 present lists built from data instead.
        sb.AppendLine(T(
            "Every subsection below describes a security control. For each control:\n" +
            "  CURRENT STATE: what was found in the last Lordalin assessment for this environment.\n" +
            "  HOW TO RECREATE FROM SCRATCH: exact GPO path, registry key, or certutil command to restore this setting after a disaster or migration.",
            "Chaque sous-section décrit un contrôle de sécurité. Pour chaque contrôle :\n" +
            "  ÉTAT ACTUEL : ce qui a été trouvé lors de la dernière évaluation Lordalin.\n" +
            "  COMMENT RECRÉER DEPUIS ZÉRO : chemin GPO exact, clé de registre ou commande certutil pour restaurer ce paramètre après un sinistre ou une migration."));
        sb.AppendLine();

        // Subsection 1.1 lists only the findings selected as Good above.
        sb.AppendLine(T("## 1.1 — Confirmed Security Controls", "## 1.1 — Contrôles de sécurité confirmés"));
        sb.AppendLine(T("Source: last Lordalin assessment (Operations > Assessment > Run Assessment).",
                         "Source : dernière évaluation Lordalin (Opérations > Évaluation > Lancer l'évaluation)."));
        sb.AppendLine();
        // At least one Good finding shows the grouped list. With none, for example when no
        // assessment has filled _overviewFindings, a single notice replaces it.
        if (goodFindings.Count > 0)
        {
            // Holds the role of the previous finding, so a role heading is written only when the
            // role changes. For example, roles CA, CA, Web produce "### CA" once and then "###
            // Web". Because this starts as null, a first finding whose Role is null gets no
            // heading.
            string? lastGoodRole = null;
            foreach (var f in goodFindings)
            {
                // The leading \n inside the AppendLine argument puts a blank line before each role
                // heading.
                if (f.Role != lastGoodRole) { sb.AppendLine($"\n### {f.Role}"); lastGoodRole = f.Role; }
                // Each confirmed control shows its CheckName and the text that ResolveFindingText
                // returns for the finding's Finding and FindingArgs values.
                sb.AppendLine($"  ✅ {f.CheckName}: {ResolveFindingText(f.Finding, f.FindingArgs)}");
            }
        }
        else
            sb.AppendLine(T("ℹ No recent assessment data — run Lordalin > Assessment > Run Assessment first.",
                             "ℹ Aucune donnée d'évaluation récente — lancez Lordalin > Évaluation > Lancer l'évaluation."));
        sb.AppendLine();

        // Subsection 1.2 lists the issue findings in the severity order computed above.
        sb.AppendLine(T("## 1.2 — Open Security Issues Requiring Remediation",
                         "## 1.2 — Problèmes de sécurité ouverts nécessitant remédiation"));
        sb.AppendLine(T("These findings must be addressed as part of any post-rebuild security validation.",
                         "Ces résultats doivent être traités dans le cadre de toute validation de sécurité post-reconstruction."));
        sb.AppendLine();
        // An empty issue list writes a single all-clear line instead of the loop.
        if (issueFindings.Count > 0)
        {
            foreach (var f in issueFindings)
            {
                // Every finding here already passed the three-value filter, so the final branch
                // means Moderate. The labels keep the English severity names whichever language is
                // chosen.
                string sev = f.Severity == "Critical" ? "🔴 Critical" : f.Severity == "High" ? "🟠 High" : "🟡 Moderate";
                // Each issue takes two lines: the severity, role and check name, then the resolved
                // finding text indented under it.
                sb.AppendLine($"  {sev}  [{f.Role}] {f.CheckName}");
                sb.AppendLine($"        {ResolveFindingText(f.Finding, f.FindingArgs)}");
            }
        }
        else
            sb.AppendLine(T("✅ No Critical/High/Moderate findings in last assessment.", "✅ Aucun résultat Critique/Élevé/Modéré dans la dernière évaluation."));

        sb.AppendLine();
        // Subsection 1.3 combines the saved group list with fixed delegation steps.
        sb.AppendLine(T("## 1.3 — Delegated PKI Administration Groups",
                         "## 1.3 — Groupes d'administration PKI délégués"));
        sb.AppendLine(T("These groups control who can manage the PKI. After a rebuild, re-create these groups in Active Directory and re-apply delegation before the CA is brought back into production.",
                         "Ces groupes contrôlent qui peut gérer la PKI. Après une reconstruction, recréez ces groupes dans Active Directory et réappliquez la délégation avant de remettre l'AC en production."));
        sb.AppendLine();
        // Groups come only from the settings loaded at the start. An empty result prints a
        // configuration hint in place of the list.
        if (markedGroups.Count > 0)
        {
            sb.AppendLine(T("### Current delegated groups:", "### Groupes délégués actuels :"));
            // Each group name is written as a bullet exactly as loaded, with no sorting or removal
            // of duplicates here.
            foreach (var g in markedGroups) sb.AppendLine($"  • {g}");
        }
        else
            sb.AppendLine(T("ℹ No PKI groups marked — configure in Lordalin > Assessment > PKI Groups.",
                             "ℹ Aucun groupe PKI marqué — configurez dans Lordalin > Évaluation > Groupes PKI."));
        sb.AppendLine();
        sb.AppendLine(T("### How to recreate delegation from scratch:",
                         "### Comment recréer la délégation depuis zéro :"));
        // The delegation steps are static text. Step 1 refers back to the group list printed just
        // above, or to the hint when that list is empty.
        sb.AppendLine(T(
            "  1. Create the AD groups listed above (or equivalent) in Active Directory\n" +
            "  2. Open CA Management Console (certsrv.msc) on each CA server\n" +
            "  3. Right-click the CA > Properties > Security tab\n" +
            "  4. Grant 'Issue and Manage Certificates' to the Certificate Managers group\n" +
            "  5. Grant 'Manage CA' to the PKI Admins group\n" +
            "  6. Verify with: certutil -cainfo | findstr /i \"permission\"",
            "  1. Créez les groupes AD listés ci-dessus dans Active Directory\n" +
            "  2. Ouvrez la console de gestion AC (certsrv.msc) sur chaque serveur AC\n" +
            "  3. Clic droit sur l'AC > Propriétés > onglet Sécurité\n" +
            "  4. Accordez 'Émettre et gérer les certificats' au groupe Gestionnaires de certificats\n" +
            "  5. Accordez 'Gérer l'AC' au groupe Admins PKI\n" +
            "  6. Vérifiez avec : certutil -cainfo | findstr /i \"permission\""));
        // Written outside T and not filled from _caList, so the <CAConfig> and <SDDL_string>
        // placeholders appear verbatim in both languages.
        sb.AppendLine("    certutil -config \"<CAConfig>\" -setreg CA\\Security <SDDL_string>   # Advanced: apply saved SDDL");
        sb.AppendLine();

        // Subsection 1.4 is the first of four that follow the CURRENT STATE / HOW TO RECREATE
        // layout, mixing fixed text with per-CA commands.
        sb.AppendLine(T("## 1.4 — CA Audit Policy (AuditFilter)", "## 1.4 — Politique d'audit de l'AC (AuditFilter)"));
        sb.AppendLine();
        sb.AppendLine(T("### CURRENT STATE", "### ÉTAT ACTUEL"));
        sb.AppendLine(T("Check Lordalin: Assessment > Server Risk Findings > [CA Server] — 'CA Audit Filter' finding shows whether AuditFilter is set to 127 (all events) on each CA.",
                         "Vérifiez Lordalin : Évaluation > Résultats de risque du serveur > [Serveur AC] — le résultat 'CA Audit Filter' indique si AuditFilter est à 127 sur chaque AC."));
        sb.AppendLine();
        sb.AppendLine(T("### HOW TO RECREATE FROM SCRATCH", "### COMMENT RECRÉER DEPUIS ZÉRO"));
        sb.AppendLine(T("Set AuditFilter = 127 (all 7 audit categories enabled) on every CA immediately after rebuild:",
                         "Définissez AuditFilter = 127 (les 7 catégories d'audit activées) sur chaque AC immédiatement après la reconstruction :"));
        sb.AppendLine();
        sb.AppendLine(T("Option A — Via certutil (fastest, takes effect on next certsvc restart):",
                         "Option A — Via certutil (le plus rapide, prend effet au prochain redémarrage de certsvc) :"));
        // Option A writes one pair of lines per CA: the certutil setting, followed by a service
        // restart on that CA's server.
        foreach (var ca in _caList)
        {
            // CAConfig is quoted into the -config argument. For example, CAConfig "ca01\Corp-CA"
            // gives: certutil -config "ca01\Corp-CA" -setreg CA\AuditFilter 127.
            sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -setreg CA\\AuditFilter 127");
            // The restart line targets ServerName, while the certutil line above uses CAConfig, so
            // both fields must be set on each CA entry.
            sb.AppendLine($"    powershell -Command \"Get-Service certsvc -ComputerName {ca.ServerName} | Restart-Service\"");
        }
        // With no CAs known, one placeholder certutil line stands in. The restart command has no
        // placeholder form.
        if (_caList.Count == 0)
            sb.AppendLine("    certutil -config \"<CAConfig>\" -setreg CA\\AuditFilter 127");
        sb.AppendLine();
        sb.AppendLine(T("Option B — Via registry (same effect as certutil above):", "Option B — Via le registre (même effet que certutil ci-dessus) :"));
        // This option has no placeholder fallback: with an empty _caList the heading is followed
        // directly by a blank line. The doubled escapes yield a leading \\ before the server name,
        // and the key path ends with CAName. For example, ServerName ca01 and CAName Corp-CA give
        // reg add \\ca01\HKLM\...\Configuration\Corp-CA.
        foreach (var ca in _caList)
            sb.AppendLine($"    reg add \\\\{ca.ServerName}\\HKLM\\SYSTEM\\CurrentControlSet\\Services\\CertSvc\\Configuration\\{ca.CAName} /v AuditFilter /t REG_DWORD /d 127 /f");
        sb.AppendLine();
        sb.AppendLine(T("Option C — Via GPO (persistent across reboots and reinstalls, recommended for production):",
                         "Option C — Via GPO (persistant à travers les redémarrages et réinstallations, recommandé pour la production) :"));
        // The GPO option is fixed text, the same for every environment and both languages.
        sb.AppendLine("    GPO Name: PKI CA Security Baseline");
        sb.AppendLine("    Path: Computer Configuration > Policies > Windows Settings > Security Settings");
        sb.AppendLine("          > Advanced Audit Policy Configuration > Object Access");
        sb.AppendLine("          > Audit Certification Services: Success and Failure");
        sb.AppendLine("    Also: auditpol /set /subcategory:\"Certification Services\" /success:enable /failure:enable");
        // The event ID list is the same literal in both languages; only the label before it is
        // translated.
        sb.AppendLine(T("Key event IDs confirmed by this setting: 4882, 4886, 4888, 4890, 4891, 4892, 4896",
                         "IDs d'événements clés confirmés par ce paramètre : 4882, 4886, 4888, 4890, 4891, 4892, 4896"));
        sb.AppendLine();

        // Subsection 1.5 has the same layout as 1.4: fixed GPO text followed by per-CA registry
        // commands.
        sb.AppendLine(T("## 1.5 — PowerShell Script Block Logging on CA Servers",
                         "## 1.5 — Journalisation PowerShell sur les serveurs AC"));
        sb.AppendLine();
        sb.AppendLine(T("### CURRENT STATE", "### ÉTAT ACTUEL"));
        sb.AppendLine(T("Check Lordalin: Assessment > Server Risk Findings > [CA Server] — 'PowerShell Script Block Logging' finding.",
                         "Vérifiez Lordalin : Évaluation > Résultats de risque du serveur > [Serveur AC] — résultat 'Journalisation PowerShell'."));
        sb.AppendLine();
        sb.AppendLine(T("### HOW TO RECREATE FROM SCRATCH", "### COMMENT RECRÉER DEPUIS ZÉRO"));
        sb.AppendLine(T("Option A — Via GPO (recommended — survives reinstalls):", "Option A — Via GPO (recommandé — survit aux réinstallations) :"));
        // The GPO name matches the one printed in Section 1.4, so both subsections point the
        // reader to one baseline GPO.
        sb.AppendLine("    GPO Name: PKI CA Security Baseline");
        sb.AppendLine("    Path: Computer Configuration > Policies > Administrative Templates");
        sb.AppendLine("          > Windows Components > Windows PowerShell");
        sb.AppendLine("      > Turn on Module Logging: Enabled — Module Names: *");
        sb.AppendLine("      > Turn on PowerShell Script Block Logging: Enabled");
        sb.AppendLine("      > Turn on Script Execution: Enabled — Execution Policy: Allow only signed scripts");
        sb.AppendLine();
        sb.AppendLine(T("Option B — Via registry (apply remotely or via startup script):", "Option B — Via le registre (appliquer à distance ou via script de démarrage) :"));
        // Each CA contributes three reg add lines, all built from ServerName alone: module
        // logging, the module-name wildcard, and script block logging.
        foreach (var ca in _caList)
        {
            sb.AppendLine($"    reg add \\\\{ca.ServerName}\\HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell\\ModuleLogging /v EnableModuleLogging /t REG_DWORD /d 1 /f");
            sb.AppendLine($"    reg add \\\\{ca.ServerName}\\HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell\\ModuleLogging\\ModuleNames /v * /t REG_SZ /d * /f");
            sb.AppendLine($"    reg add \\\\{ca.ServerName}\\HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell\\ScriptBlockLogging /v EnableScriptBlockLogging /t REG_DWORD /d 1 /f");
        }
        // The placeholder form writes only the module-logging and script-block lines, with
        // <CAServer> in place of a server name.
        if (_caList.Count == 0)
        {
            sb.AppendLine("    reg add \\\\<CAServer>\\HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell\\ModuleLogging /v EnableModuleLogging /t REG_DWORD /d 1 /f");
            sb.AppendLine("    reg add \\\\<CAServer>\\HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell\\ScriptBlockLogging /v EnableScriptBlockLogging /t REG_DWORD /d 1 /f");
        }
        // The event log name and event IDs are part of the translated strings, so changing them
        // means editing both language variants.
        sb.AppendLine(T("Logged in: Microsoft-Windows-PowerShell/Operational — Event IDs 4103 (module), 4104 (script block)",
                         "Journalisé dans : Microsoft-Windows-PowerShell/Operational — IDs 4103 (module), 4104 (bloc de script)"));
        // The reference line is appended directly and is identical in both languages.
        sb.AppendLine("References: https://learn.microsoft.com/en-us/powershell/module/microsoft.powershell.core/about/about_logging_windows");
        sb.AppendLine();

        // Subsection 1.6 uses no data from _caList or the findings. Every address in it is a
        // placeholder such as <ManagementSubnet> or <EnrollmentSubnet> for the reader to replace.
        sb.AppendLine(T("## 1.6 — CA Server Firewall Restrictions", "## 1.6 — Restrictions pare-feu des serveurs AC"));
        sb.AppendLine();
        sb.AppendLine(T("### CURRENT STATE", "### ÉTAT ACTUEL"));
        sb.AppendLine(T("Check Lordalin: Assessment > Server Risk Findings > [CA Server] — 'Firewall' findings. Lordalin checks for GPO-pushed firewall rules restricting CA management ports.",
                         "Vérifiez Lordalin : Évaluation > Résultats de risque du serveur > [Serveur AC] — résultats 'Pare-feu'. Lordalin vérifie les règles de pare-feu poussées par GPO restreignant les ports de gestion AC."));
        sb.AppendLine();
        sb.AppendLine(T("### HOW TO RECREATE FROM SCRATCH", "### COMMENT RECRÉER DEPUIS ZÉRO"));
        sb.AppendLine(T("CA servers should only accept management connections from authorized hosts, not all workstations.",
                         "Les serveurs AC ne doivent accepter les connexions de gestion que des hôtes autorisés."));
        sb.AppendLine();
        sb.AppendLine(T("Option A — Via GPO (recommended):", "Option A — Via GPO (recommandé) :"));
        sb.AppendLine("    GPO Name: PKI Server Firewall Policy");
        sb.AppendLine("    Path: Computer Configuration > Policies > Windows Settings > Security Settings");
        sb.AppendLine("          > Windows Defender Firewall with Advanced Security > Inbound Rules");
        sb.AppendLine("    Rules to create:");
        // The GPO rule lines and the netsh lines below are untranslated literals and stay in
        // English whatever fr says.
        sb.AppendLine("      Allow TCP 135 (DCOM Endpoint Mapper) from <ManagementSubnet> — for certutil/certsrv.msc");
        sb.AppendLine("      Allow TCP 49152-65535 (RPC dynamic ports) from <ManagementSubnet>");
        sb.AppendLine("      Allow TCP 443 (HTTPS) from <EnrollmentSubnet> — for CEWS/CEPS");
        sb.AppendLine("      Block all other inbound on these ports");
        sb.AppendLine();
        sb.AppendLine(T("Option B — Via netsh (apply locally on each CA):", "Option B — Via netsh (appliquer localement sur chaque AC) :"));
        // The netsh rules are meant to run locally on each CA, so unlike the reg add lines they
        // carry no server prefix.
        sb.AppendLine("    netsh advfirewall firewall add rule name=\"CA-RPC-Mgmt\" dir=in action=allow protocol=TCP localport=135 remoteip=<ManagementSubnet>");
        sb.AppendLine("    netsh advfirewall firewall add rule name=\"CA-RPC-Dynamic\" dir=in action=allow protocol=TCP localport=49152-65535 remoteip=<ManagementSubnet>");
        sb.AppendLine();
        sb.AppendLine(T("Verify with Lordalin: Assessment > Server Risk Findings > Firewall — should show GPO-pushed rules present.",
                         "Vérifiez avec Lordalin : Évaluation > Résultats de risque du serveur > Pare-feu — les règles GPO doivent être présentes."));
        sb.AppendLine();

        // Subsection 1.7 is entirely static. Its registry commands have no \\server prefix because
        // they are meant to run on each domain controller.
        sb.AppendLine(T("## 1.7 — LDAP Channel Binding and Signing", "## 1.7 — Liaison de canal et signature LDAP"));
        sb.AppendLine();
        sb.AppendLine(T("### CURRENT STATE", "### ÉTAT ACTUEL"));
        sb.AppendLine(T("This setting applies to Domain Controllers, not CA servers directly. Check Lordalin: Assessment findings related to LDAP signing — Lordalin reads the DC policy registry values.",
                         "Ce paramètre s'applique aux contrôleurs de domaine, pas directement aux serveurs AC. Vérifiez Lordalin : résultats d'évaluation liés à la signature LDAP — Lordalin lit les valeurs de registre de stratégie DC."));
        sb.AppendLine();
        sb.AppendLine(T("### HOW TO RECREATE FROM SCRATCH", "### COMMENT RECRÉER DEPUIS ZÉRO"));
        sb.AppendLine(T("Option A — Via GPO (recommended — applies to all DCs):", "Option A — Via GPO (recommandé — s'applique à tous les DC) :"));
        sb.AppendLine("    GPO Name: Default Domain Controllers Policy (or dedicated DC Hardening GPO)");
        sb.AppendLine("    Path: Computer Configuration > Policies > Administrative Templates > LDAP Directory Services");
        sb.AppendLine("      > Domain controller: LDAP server channel binding token requirements: Always");
        sb.AppendLine("      > Domain controller: LDAP server signing requirements: Require Signing");
        sb.AppendLine();
        sb.AppendLine(T("Option B — Via registry on each DC:", "Option B — Via le registre sur chaque DC :"));
        sb.AppendLine("    reg add HKLM\\SYSTEM\\CurrentControlSet\\Services\\NTDS\\Parameters /v LDAPServerIntegrity /t REG_DWORD /d 2 /f");
        sb.AppendLine("    reg add HKLM\\SYSTEM\\CurrentControlSet\\Services\\NTDS\\Parameters /v \"LdapEnforceChannelBinding\" /t REG_DWORD /d 2 /f");
        // The reference line is appended directly, the same in both languages.
        sb.AppendLine("References: https://support.microsoft.com/en-us/topic/2020-ldap-channel-binding-and-ldap-signing-requirements-ef185fb8-00f7-167d-744c-f299a66fc00a");
        sb.AppendLine();

        // The checklist is one translated literal per language.
        sb.AppendLine(T("## 1.8 — Post-Rebuild Security Validation Checklist", "## 1.8 — Liste de vérification sécurité post-reconstruction"));
        sb.AppendLine(T("After rebuilding any CA, verify these controls in order before bringing the CA into production:",
                         "Après la reconstruction d'une AC, vérifiez ces contrôles dans l'ordre avant de la remettre en production :"));
        sb.AppendLine();
        // The checklist refers to Sections 1.3 to 1.7 by number. Renumbering any heading above
        // means updating these references, and the one in Section 2.6, in both languages.
        sb.AppendLine(T(
            "  ☐ 1. AuditFilter = 127 on the new CA (Section 1.4)\n" +
            "  ☐ 2. Delegated PKI group membership re-verified (Section 1.3)\n" +
            "  ☐ 3. PowerShell script block logging active (Section 1.5)\n" +
            "  ☐ 4. Firewall GPO applied and verified (Section 1.6)\n" +
            "  ☐ 5. LDAP signing enforced on DCs (Section 1.7)\n" +
            "  ☐ 6. Fresh CRL published and CDP URLs verified accessible (Lordalin > Health Monitor > AIA/CDP)\n" +
            "  ☐ 7. CA certificate published to NTAuth store (certutil -enterprise -addstore NTAuth <CACert>)\n" +
            "  ☐ 8. All certificate templates republished (Lordalin > Template Deployment > Republish commands)\n" +
            "  ☐ 9. Run full Lordalin assessment and confirm no Critical findings\n" +
            "  ☐ 10. Document rebuild completion with timestamp for post-incident report",
            "  ☐ 1. AuditFilter = 127 sur la nouvelle AC (Section 1.4)\n" +
            "  ☐ 2. Membres des groupes PKI délégués re-vérifiés (Section 1.3)\n" +
            "  ☐ 3. Journalisation PowerShell active (Section 1.5)\n" +
            "  ☐ 4. GPO pare-feu appliquée et vérifiée (Section 1.6)\n" +
            "  ☐ 5. Signature LDAP imposée sur les DC (Section 1.7)\n" +
            "  ☐ 6. LRC fraîche publiée et URL CDP vérifiées accessibles (Lordalin > Moniteur de santé > AIA/CDP)\n" +
            "  ☐ 7. Certificat AC publié dans le magasin NTAuth (certutil -enterprise -addstore NTAuth <CertAC>)\n" +
            "  ☐ 8. Tous les modèles de certificats republié (Lordalin > Déploiement des modèles > commandes Republier)\n" +
            "  ☐ 9. Évaluation complète Lordalin lancée — aucun résultat Critique confirmé\n" +
            "  ☐ 10. Documentation de la reconstruction avec horodatage pour le rapport post-incident"));
        sb.AppendLine();

        // Closes Section 1 with the same rule line used after the introduction.
        sb.AppendLine("─────────────────────────────────────────────────────────────────────────────");
        sb.AppendLine();

        // ════════════════════════════════════════════════════════
        // SECTION 2 — KEY COMPROMISE & CA INCIDENT RESPONSE PLAN
        // ════════════════════════════════════════════════════════
        sb.AppendLine(T("# Section 2 — Key Compromise and CA Incident Response Plan",
                         "# Section 2 — Plan de réponse aux incidents de compromission de clé et d'AC"));
        sb.AppendLine();
        // Section 2 opens with a warning paragraph. Everything through 2.2 is fixed text with no
        // environment data.
        sb.AppendLine(T(
            "⚠ This is the incident response plan for a confirmed or suspected compromise of a CA private key or a CA server. " +
            "Execute in sequence. Time is critical — every minute of delay increases the window in which an attacker " +
            "can use forged certificates to authenticate as any user.",
            "⚠ Ceci est le plan de réponse aux incidents pour une compromission confirmée ou suspectée d'une clé privée AC ou d'un serveur AC. " +
            "Exécutez dans l'ordre. Le temps est critique — chaque minute de délai augmente la fenêtre pendant laquelle un attaquant " +
            "peut utiliser des certificats falsifiés pour s'authentifier comme n'importe quel utilisateur."));
        sb.AppendLine();

        // The triage list is a single translated literal. Its closing line sends the reader on to
        // 2.2, so those headings must stay in step.
        sb.AppendLine(T("## 2.1 — Detection and Triage", "## 2.1 — Détection et triage"));
        sb.AppendLine(T(
            "Signs of CA key compromise or CA server compromise:\n" +
            "  • Certificates found in the wild issued by your CA that you did not issue\n" +
            "  • CA audit log shows certificate issuance events (4886) with unknown requesters\n" +
            "  • CA server shows unexpected logins (Event 4624) from unknown accounts\n" +
            "  • CA database shows gaps in Request IDs (deleted records, Event 4896)\n" +
            "  • AntiVirus / EDR alert on the CA server\n" +
            "  • CA private key file (in %SystemRoot%\\System32\\Microsoft\\Crypto) has an unexpected modified date\n" +
            "  \nIf ANY of these are present, treat it as a confirmed compromise and proceed to 2.2.",
            "Signes de compromission de clé AC ou du serveur AC :\n" +
            "  • Certificats trouvés émis par votre AC que vous n'avez pas émis\n" +
            "  • Journal d'audit AC : événements d'émission (4886) avec des demandeurs inconnus\n" +
            "  • Serveur AC : connexions inattendues (événement 4624) depuis des comptes inconnus\n" +
            "  • Base de données AC : lacunes dans les ID de demande (enregistrements supprimés, événement 4896)\n" +
            "  • Alerte Antivirus / EDR sur le serveur AC\n" +
            "  • Fichier de clé privée AC avec une date de modification inattendue\n" +
            "  \nSi L'UN de ces éléments est présent, traitez comme une compromission confirmée et passez à 2.2."));
        sb.AppendLine();

        // The Lordalin menu paths in these steps are plain text, and the French variant translates
        // them too.
        sb.AppendLine(T("### Detect with Lordalin", "### Détecter avec Lordalin"));
        sb.AppendLine(T(
            "  1. Open Lordalin > Operations > Health Monitor > Events\n" +
            "  2. Filter for Event 4886 (cert issued) — look for unexpected requesters\n" +
            "  3. Open Lordalin > Assessment > Run Assessment — look for new Critical findings\n" +
            "  4. Review Lordalin > Settings > Audit Logs for unexpected configuration changes",
            "  1. Ouvrez Lordalin > Opérations > Moniteur de santé > Événements\n" +
            "  2. Filtrez pour l'événement 4886 (cert émis) — cherchez des demandeurs inattendus\n" +
            "  3. Ouvrez Lordalin > Évaluation > Lancer l'évaluation — cherchez de nouveaux résultats Critiques\n" +
            "  4. Révisez Lordalin > Paramètres > Journaux d'audit pour des modifications de configuration inattendues"));
        sb.AppendLine();

        // Each phase heading carries its time target inside the translated string, in both
        // language variants.
        sb.AppendLine(T("## 2.2 — Phase 1: Immediate Containment (Target: within 15 minutes)",
                         "## 2.2 — Phase 1 : Confinement immédiat (Cible : dans les 15 premières minutes)"));
        sb.AppendLine();
        sb.AppendLine(T(
            "  1. Isolate the compromised CA server NOW:\n" +
            "       - Disable its NIC or instruct the network team to block it at the switch\n" +
            "       - Do NOT power it off — memory contents are needed for forensic analysis\n" +
            "       - Do NOT log on interactively to the server — use a separate management host\n" +
            "  2. Call the PKI administrator and security team lead\n" +
            "  3. Declare an incident — assign an incident number and open a war-room\n" +
            "  4. Screenshot or photograph any alerts or anomalies visible on screen\n" +
            "  5. Do NOT attempt to clean or repair the compromised CA — this destroys forensic evidence",
            "  1. Isolez le serveur AC compromis MAINTENANT :\n" +
            "       - Désactivez sa carte réseau ou demandez à l'équipe réseau de le bloquer au switch\n" +
            "       - NE PAS éteindre le serveur — le contenu mémoire est nécessaire pour l'analyse forensique\n" +
            "       - NE PAS se connecter interactivement au serveur — utilisez un hôte de gestion séparé\n" +
            "  2. Appelez l'administrateur PKI et le responsable de l'équipe de sécurité\n" +
            "  3. Déclarez un incident — attribuez un numéro d'incident et ouvrez une salle de crise\n" +
            "  4. Capturez des screenshots ou photos de toute alerte visible à l'écran\n" +
            "  5. NE PAS tenter de nettoyer ou réparer l'AC compromise — cela détruit les preuves forensiques"));
        sb.AppendLine();

        sb.AppendLine(T("## 2.3 — Phase 2: Revocation (Target: within 1 hour)",
                         "## 2.3 — Phase 2 : Révocation (Cible : dans l'heure)"));
        sb.AppendLine();

        // Scenario A writes revocation commands for every known CA, since the text cannot tell
        // which CA issued the compromised certificate.
        sb.AppendLine(T("### Scenario A — End-Entity Certificate Key Compromise",
                         "### Scénario A — Compromission de clé d'un certificat d'entité finale"));
        sb.AppendLine(T("Revoke the specific certificate with reason code 1 (KeyCompromise):",
                         "Révoquez le certificat spécifique avec le code raison 1 (KeyCompromise) :"));
        // With CAs known, each gets a comment naming it, a revoke line and a CRL publish line, all
        // using its CAConfig. The certificate serial stays as the <SerialNumber> placeholder.
        if (_caList.Count > 0)
        {
            foreach (var ca in _caList)
            {
                sb.AppendLine($"    # On {ca.CAName}:");
                sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -revoke <SerialNumber> 1");
                sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -crl   # Publish updated CRL immediately");
            }
        }
        else
        {
            // The fallback for an empty _caList is the same revoke and publish pair, with
            // <CAConfig> left as a placeholder.
            sb.AppendLine("    certutil -config \"<CAConfig>\" -revoke <SerialNumber> 1");
            sb.AppendLine("    certutil -config \"<CAConfig>\" -crl");
        }
        sb.AppendLine();

        // Scenario B's explanation and warning are printed whatever the CA list holds.
        sb.AppendLine(T("### Scenario B — CA Private Key Compromise (most severe)",
                         "### Scénario B — Compromission de la clé privée AC (le plus grave)"));
        sb.AppendLine(T(
            "When a CA private key is compromised, every certificate issued by that CA is potentially forged. " +
            "This requires revoking the CA certificate itself from its parent CA with reason code 6 (CaCompromise).",
            "Quand la clé privée d'une AC est compromise, chaque certificat émis par cette AC est potentiellement falsifié. " +
            "Cela nécessite de révoquer le certificat AC lui-même auprès de son AC parente avec le code raison 6 (CaCompromise)."));
        sb.AppendLine();
        sb.AppendLine(T("⚠ CRITICAL WARNING: Reason 6 (CaCompromise) invalidates ALL certificates in the compromised CA's chain. " +
                         "This will break ALL certificate-dependent services until new certificates are reissued. " +
                         "Coordinate with all application owners and business stakeholders before executing.",
                         "⚠ AVERTISSEMENT CRITIQUE : Le code raison 6 (CaCompromise) invalide TOUS les certificats de la chaîne de l'AC compromise. " +
                         "Cela cassera TOUS les services dépendant des certificats jusqu'à la rémission de nouveaux certificats. " +
                         "Coordonnez avec tous les propriétaires d'applications et parties prenantes métier avant d'exécuter."));
        sb.AppendLine();
        // The per-CA steps appear only when _caList has entries. With an empty list nothing is
        // written between the warning and the root-CA subsection except blank lines.
        if (_caList.Count > 0)
        {
            sb.AppendLine(T("Compromised CA(s) in this environment:", "AC(s) compromise(s) dans cet environnement :"));
            // Every CA in _caList gets a full four-step block, so a guide for several CAs repeats
            // the block once per CA.
            foreach (var ca in _caList)
            {
                sb.AppendLine($"    # Step 1: On PARENT CA — revoke {ca.CAName} certificate (reason 6 = CaCompromise):");
                // The parent CA stays a placeholder, and the serial placeholder is built from
                // CAName. For example, CAName "Corp-CA" produces <Corp-CACertSerialNumber>.
                sb.AppendLine($"    certutil -config \"<ParentCA>\" -revoke <{ca.CAName}CertSerialNumber> 6");
                sb.AppendLine($"    certutil -config \"<ParentCA>\" -crl   # Publish emergency CRL from parent");
                sb.AppendLine($"    # Step 2: Remove {ca.CAName} from NTAuth store:");
                // The thumbprint placeholder is also built from CAName, for example
                // <Corp-CAThumbprint>.
                sb.AppendLine($"    certutil -enterprise -delstore NTAuth <{ca.CAName}Thumbprint>");
                sb.AppendLine($"    # Step 3: Remove all AIA/CDP entries pointing to {ca.CAName}");
                sb.AppendLine($"    # Step 4: Notify all subscribers — ALL certificates from {ca.CAName} are now invalid");
            }
        }
        sb.AppendLine();

        // The root-CA case is static text, printed regardless of how many CAs are listed.
        sb.AppendLine(T("### If the Root CA key is compromised:", "### Si la clé de la Root CA est compromise :"));
        sb.AppendLine(T(
            "A Root CA compromise has no parent to revoke from — the only remediation is:\n" +
            "  1. Remove the Root CA certificate from all trust stores (AD, browsers, OS)\n" +
            "  2. Generate a new Root CA with a new key\n" +
            "  3. Rebuild the entire PKI hierarchy\n" +
            "  4. Reissue ALL certificates in the organization\n" +
            "This is a catastrophic event — engage external PKI consultants and your legal team immediately.",
            "Une compromission de Root CA n'a pas de parent pour révoquer — la seule remédiation est :\n" +
            "  1. Supprimer le certificat Root CA de tous les magasins de confiance (AD, navigateurs, OS)\n" +
            "  2. Générer une nouvelle Root CA avec une nouvelle clé\n" +
            "  3. Reconstruire toute la hiérarchie PKI\n" +
            "  4. Réémettre TOUS les certificats de l'organisation\n" +
            "C'est un événement catastrophique — engagez des consultants PKI externes et votre équipe juridique immédiatement."));
        sb.AppendLine();

        // The notification order and deadlines are fixed text in both language variants.
        sb.AppendLine(T("## 2.4 — Phase 3: Stakeholder Notification (Target: within 2 hours)",
                         "## 2.4 — Phase 3 : Notification des parties prenantes (Cible : dans les 2 heures)"));
        sb.AppendLine();
        sb.AppendLine(T(
            "Notify in this order:\n" +
            "  1. Internal: PKI team lead (if not already aware), IT Security Manager, CTO/CISO, Legal\n" +
            "  2. Certificate subscribers: all users/services that hold certificates from the compromised CA\n" +
            "  3. Application owners: any application that uses certificates for authentication or encryption\n" +
            "  4. If a public CA or trust service: regulatory body notification per applicable framework:\n" +
            "       - EU: eIDAS (ETSI TS 319 401) — notify supervisory body within 24 hours\n" +
            "       - GDPR: if personal data was accessible via compromised certs — 72-hour breach notification\n" +
            "  5. Document every notification: who was notified, when, by whom, via which channel",
            "Notifiez dans cet ordre :\n" +
            "  1. Interne : responsable équipe PKI, Directeur Sécurité IT, CTO/CISO, Juridique\n" +
            "  2. Abonnés de certificats : tous les utilisateurs/services détenant des certificats de l'AC compromise\n" +
            "  3. Propriétaires d'applications : toute application utilisant des certificats pour l'authentification\n" +
            "  4. Si AC publique ou service de confiance : notification réglementaire selon le cadre applicable :\n" +
            "       - UE : eIDAS (ETSI TS 319 401) — notifier l'organisme de supervision dans les 24 heures\n" +
            "       - RGPD : si des données personnelles étaient accessibles via les certificats — notification sous 72 heures\n" +
            "  5. Documentez chaque notification : qui a été notifié, quand, par qui, par quel canal"));
        sb.AppendLine();

        sb.AppendLine(T("## 2.5 — Phase 4: Forensic Investigation",
                         "## 2.5 — Phase 4 : Investigation forensique"));
        sb.AppendLine();
        sb.AppendLine(T(
            "Do not skip forensics — understanding HOW the compromise occurred is essential to prevent recurrence.",
            "Ne sautez pas la forensique — comprendre COMMENT la compromission s'est produite est essentiel pour prévenir la récurrence."));
        sb.AppendLine();
        // The forensic commands keep <CAServer>, <CAConfig> and <date> as placeholders. They are
        // not filled from _caList, unlike the commands in 2.3.
        sb.AppendLine(T(
            "  1. Preserve the compromised system:\n" +
            "       - Take a full memory dump (use WinPmem or equivalent)\n" +
            "       - Image the disk without booting from it (use forensic imaging tool)\n" +
            "  2. Export CA event logs BEFORE touching the system:\n" +
            "       wevtutil epl Security Security_CA_<date>.evtx /r:<CAServer>\n" +
            "       wevtutil epl Application Application_CA_<date>.evtx /r:<CAServer>\n" +
            "  3. Review the CA issuance log for unexpected certificates (use Lordalin after restoring from backup):\n" +
            "       certutil -config \"<CAConfig>\" -view -restrict \"Disposition=20\" -out \"RequestID,RequesterName,CommonName,NotBefore,NotAfter\"\n" +
            "  4. Review Windows Security log for logins, privilege use, and process creation:\n" +
            "       Event IDs: 4624 (logon), 4625 (failed logon), 4634 (logoff), 4648 (explicit creds), 4673 (privilege use)\n" +
            "  5. Engage external forensic firm if the attack vector is not immediately clear",
            "  1. Préservez le système compromis :\n" +
            "       - Effectuez une capture mémoire complète (WinPmem ou équivalent)\n" +
            "       - Imagez le disque sans le démarrer (outil d'imagerie forensique)\n" +
            "  2. Exportez les journaux d'événements AC AVANT de toucher au système :\n" +
            "       wevtutil epl Security Security_CA_<date>.evtx /r:<CAServer>\n" +
            "       wevtutil epl Application Application_CA_<date>.evtx /r:<CAServer>\n" +
            "  3. Révisez le journal d'émission AC pour des certificats inattendus :\n" +
            "       certutil -config \"<CAConfig>\" -view -restrict \"Disposition=20\" -out \"RequestID,RequesterName,CommonName,NotBefore,NotAfter\"\n" +
            "  4. Révisez le journal Sécurité Windows pour les connexions, usages de privilèges :\n" +
            "       IDs d'événements : 4624 (connexion), 4625 (échec), 4634 (déconnexion), 4648 (credentials explicites)\n" +
            "  5. Engagez une firme forensique externe si le vecteur d'attaque n'est pas immédiatement clair"));
        sb.AppendLine();

        sb.AppendLine(T("## 2.6 — Phase 5: CA Rebuild (follow Recovery Guide)",
                         "## 2.6 — Phase 5 : Reconstruction de l'AC (suivre le guide de récupération)"));
        sb.AppendLine();
        // This step points back to Section 1.8 by number, so it depends on that heading keeping
        // its number.
        sb.AppendLine(T(
            "Rebuild the CA using the CA Deployment Recovery Guide:\n" +
            "  Lordalin > Documentation > Recovery Guides > CA Deployment > [CA Name]\n\n" +
            "If rebuilding after a key compromise (not just a server failure):\n" +
            "  1. Generate a NEW key pair — do NOT reuse the compromised key\n" +
            "  2. If an HSM was used: wipe and re-initialize the HSM before generating the new key\n" +
            "  3. Submit a new certificate request to the parent CA\n" +
            "  4. Reissue all end-entity certificates — they were all potentially compromised\n" +
            "  5. After rebuild, run full Section 1 validation checklist (Section 1.8 above)",
            "Reconstruisez l'AC en utilisant le Guide de récupération du déploiement AC :\n" +
            "  Lordalin > Documentation > Guides de récupération > Déploiement AC > [Nom AC]\n\n" +
            "Si reconstruction après une compromission de clé (pas seulement une panne serveur) :\n" +
            "  1. Générez une NOUVELLE paire de clés — NE PAS réutiliser la clé compromise\n" +
            "  2. Si un HSM était utilisé : effacez et réinitialisez le HSM avant de générer la nouvelle clé\n" +
            "  3. Soumettez une nouvelle demande de certificat à l'AC parente\n" +
            "  4. Réémettre tous les certificats d'entité finale — ils étaient tous potentiellement compromis\n" +
            "  5. Après reconstruction, exécutez la liste de vérification complète Section 1 (Section 1.8 ci-dessus)"));
        sb.AppendLine();

        // The post-incident review is the last phase; only the reference list follows it.
        sb.AppendLine(T("## 2.7 — Phase 6: Post-Incident Review", "## 2.7 — Phase 6 : Revue post-incident"));
        sb.AppendLine();
        sb.AppendLine(T(
            "Within 5 business days of incident closure:\n" +
            "  1. Write a post-incident report including:\n" +
            "       - Timeline: when compromise began, when detected, when contained, when resolved\n" +
            "       - Attack vector: how the attacker gained access\n" +
            "       - Impact: which certificates, systems, and users were affected\n" +
            "       - Actions taken: every action with timestamp and responsible party\n" +
            "       - Lessons learned: what controls would have prevented or detected sooner\n" +
            "  2. Update this document and the DR plan with new procedures\n" +
            "  3. Implement identified preventive controls\n" +
            "  4. Run Lordalin full assessment and confirm clean baseline",
            "Dans les 5 jours ouvrables suivant la clôture de l'incident :\n" +
            "  1. Rédigez un rapport post-incident incluant :\n" +
            "       - Chronologie : quand la compromission a commencé, détectée, contenue, résolue\n" +
            "       - Vecteur d'attaque : comment l'attaquant a obtenu l'accès\n" +
            "       - Impact : quels certificats, systèmes et utilisateurs ont été affectés\n" +
            "       - Actions prises : chaque action avec horodatage et partie responsable\n" +
            "       - Leçons apprises : quels contrôles auraient prévenu ou détecté plus tôt\n" +
            "  2. Mettez à jour ce document et le plan DR avec les nouvelles procédures\n" +
            "  3. Implémentez les contrôles préventifs identifiés\n" +
            "  4. Lancez une évaluation complète Lordalin et confirmez une base de référence propre"));
        sb.AppendLine();

        // The reference entries are appended directly and are identical in both languages.
        sb.AppendLine(T("## 2.8 — References", "## 2.8 — Références"));
        sb.AppendLine("    https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/ca-compromise");
        sb.AppendLine("    https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority");
        sb.AppendLine("    NIST SP 800-57 Part 1 Rev. 5 — Recommendation for Key Management");
        sb.AppendLine("    NIST SP 800-61 Rev. 2 — Computer Security Incident Handling Guide");
        sb.AppendLine("    RFC 5280 — Internet X.509 PKI Certificate and CRL Profile");
        sb.AppendLine("    ETSI TS 319 401 — General Policy Requirements for Trust Service Providers");
        sb.AppendLine("    https://www.enisa.europa.eu/publications/guidelines-on-eidas-supervised-trust-services");
        sb.AppendLine();

        // Lines added by AppendLine end with Environment.NewLine, while line breaks inside the
        // multi-line literals are bare \n characters.
        return sb.ToString();
    }
}
