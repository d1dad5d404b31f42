/*
 * Builds a bilingual, Markdown-style text document about certificate templates from the form's
 * cached scan data (_allTemplates and _caList), with two outputs chosen by the optional template
 * name. With a name, it finds one template and writes eleven numbered sections, from identity and
 * publication through flags, security, the enrollment ACL and LDIFDE export and restore commands.
 * With an empty name, it writes an index of custom templates, the published template names and
 * certutil commands per CA. Every label passes through a local translator keyed on fr. The only
 * live outward call is an LDAP ACL read; if it fails, that section becomes a notice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;
using Lordalin.Models;

namespace Lordalin;

public partial class MainForm
{
    // ══════════════════════════════════════════════════════════════════
    // TEMPLATE DEPLOYMENT & DISASTER RECOVERY DOCUMENTATION
    // Generates exhaustive per-template + index documentation covering:
    //   • Certificate templates (built-in and custom, with full attr dump)
    //   • Publication status on each CA
    //   • Security tab (enrollment / autoenroll ACLs)
    //   • LDIFDE export/restore commands
    //   • certutil republication steps
    //   • OID, validity, versions, flags, name flags, crypto settings
    //   • DR rebuild procedure and per-template snapshot
    // Parameter: tmplName = display or short name of the template to document;
    //            empty string means "generate index of all templates."
    // ══════════════════════════════════════════════════════════════════
    private string DocBuild_TemplateDeploy(string org, string date, bool fr, string tmplName = "")
    {
        // Local helper that captures fr, so every bilingual string in the method is written once
        // as an English and French pair and picked here, e.g. Tr("None", "Aucun") yields "Aucun"
        // when fr is true.
        string Tr(string en, string fr2) => fr ? fr2 : en;
        var sb = new StringBuilder();

        // ── MODE A: Per-template deep documentation ──────────────────
        if (!string.IsNullOrEmpty(tmplName))
        {
            // The lookup is case-insensitive and accepts either the display name or the short (cn)
            // name, so the left-panel selection can pass either one; if several templates match,
            // the first in _allTemplates wins.
            var tmpl = _allTemplates.FirstOrDefault(t =>
                t.DisplayName.Equals(tmplName, StringComparison.OrdinalIgnoreCase) ||
                t.ShortName.Equals(tmplName, StringComparison.OrdinalIgnoreCase));

            // A name that matches no cached template still produces a short document with a
            // heading and a hint to rescan, rather than an empty string, so the caller always gets
            // something to show.
            if (tmpl == null)
            {
                sb.AppendLine($"# {Tr("Certificate Template", "Modèle de certificat")}: {tmplName}");
                sb.AppendLine(Tr("ℹ Template data not found. Run a full CA scan to refresh template information.",
                                   "ℹ Données de modèle introuvables. Lancez une analyse complète des AC."));
                return sb.ToString();
            }

            // Shared placeholder for values the scan did not fill in; numeric fields use it when
            // the value is 0 or less, and string fields when the value is null or empty.
            string none = Tr("(not collected)", "(non collecté)");

            sb.AppendLine($"# {Tr("Certificate Template", "Modèle de certificat")}: {tmpl.DisplayName}");
            sb.AppendLine($"{Tr("Organization", "Organisation")}: {org}   |   {Tr("Generated", "Généré le")}: {date}");
            sb.AppendLine();
            sb.AppendLine(Tr(
                "⚠ This document captures the live configuration of this certificate template as read from Active Directory. Use it verbatim to recreate the template after a disaster or migration.",
                "⚠ Ce document capture la configuration en direct de ce modèle lue depuis Active Directory. Utilisez-le pour recréer le modèle après un sinistre ou une migration."));
            sb.AppendLine();

            // ── Section 1: Identity ───────────────────────────────────
            sb.AppendLine(Tr("## 1 — Template Identity", "## 1 — Identité du modèle"));
            // Each field label is left-aligned in a 30-character column ({x,-30}), so the values
            // line up in a monospaced view, e.g. "Display Name" is padded with 18 spaces before
            // the colon.
            sb.AppendLine($"  {"Display Name",  -30}: {tmpl.DisplayName}");
            sb.AppendLine($"  {"Short Name (cn)",-30}: {(string.IsNullOrEmpty(tmpl.ShortName) ? none : tmpl.ShortName)}");
            sb.AppendLine($"  {"OID",            -30}: {(string.IsNullOrEmpty(tmpl.OID) ? none : tmpl.OID)}");
            sb.AppendLine($"  {"Schema Version",  -30}: {(tmpl.SchemaVersion > 0 ? tmpl.SchemaVersion.ToString() : none)}");
            sb.AppendLine($"  {"Revision",        -30}: {(tmpl.Revision > 0 ? tmpl.Revision.ToString() : none)}");
            sb.AppendLine($"  {"Created",         -30}: {(string.IsNullOrEmpty(tmpl.WhenCreated) ? none : tmpl.WhenCreated)}");
            sb.AppendLine($"  {"Last Modified",   -30}: {(string.IsNullOrEmpty(tmpl.WhenChanged) ? none : tmpl.WhenChanged)}");
            sb.AppendLine();

            // ── Section 2: Publication status per CA ─────────────────
            sb.AppendLine(Tr("## 2 — Published on Certificate Authorities", "## 2 — Publié sur les autorités de certification"));
            // PublishedOn is a comma-separated list; entries are trimmed and blanks dropped, so
            // "CA1, CA2,," becomes ["CA1", "CA2"] and an empty string gives an empty list that
            // takes the not-published branch.
            var publishedCAs = tmpl.PublishedOn.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (publishedCAs.Count > 0)
            {
                foreach (var ca in publishedCAs)
                    sb.AppendLine($"  • {ca}");
            }
            else
            {
                sb.AppendLine($"  {Tr("ℹ Not currently published on any CA.", "ℹ Non publié sur aucune AC actuellement.")}");
            }
            sb.AppendLine();
            sb.AppendLine(Tr("### To republish after a disaster", "### Pour republier après un sinistre"));
            if (publishedCAs.Count > 0)
            {
                foreach (var ca in publishedCAs)
                {
                    // Each published CA name is matched case-insensitively against the scanned CA
                    // list to get its full config string for certutil -config.
                    var caEntry = _caList.FirstOrDefault(c => c.CAName.Equals(ca, StringComparison.OrdinalIgnoreCase));
                    // When the CA named in PublishedOn is not in _caList, a "<Server>\CAName"
                    // placeholder is written so the operator knows to fill in the host.
                    string caCfg = caEntry?.CAConfig ?? $"<Server>\\{ca}";
                    sb.AppendLine($"    certutil -config \"{caCfg}\" -SetCATemplates +{tmpl.ShortName ?? tmpl.DisplayName}");
                }
            }
            else
            {
                // A template that is not published anywhere gets a publish command for every known
                // CA, leaving the operator to delete the ones that should not issue it; with no
                // known CAs a single placeholder command is written instead.
                foreach (var ca in _caList)
                    sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -SetCATemplates +{tmpl.ShortName ?? tmpl.DisplayName}");
                if (_caList.Count == 0)
                    sb.AppendLine($"    certutil -config \"<Server\\CAName>\" -SetCATemplates +{tmpl.ShortName ?? tmpl.DisplayName}");
            }
            sb.AppendLine();

            // ── Section 3: Validity & Renewal ─────────────────────────
            sb.AppendLine(Tr("## 3 — Validity and Renewal", "## 3 — Validité et renouvellement"));
            sb.AppendLine($"  {"Validity Period",  -30}: {(string.IsNullOrEmpty(tmpl.ValidityPeriod) ? none : tmpl.ValidityPeriod)}");
            sb.AppendLine($"  {"Renewal Overlap",  -30}: {(string.IsNullOrEmpty(tmpl.RenewalOverlap) ? none : tmpl.RenewalOverlap)}");
            sb.AppendLine();

            // ── Section 4: Cryptography ───────────────────────────────
            sb.AppendLine(Tr("## 4 — Cryptography", "## 4 — Chiffrement"));
            // Key size is printed with its unit, e.g. 2048 becomes "2048 bits"; 0 counts as not
            // collected.
            sb.AppendLine($"  {"Minimum Key Size",  -30}: {(tmpl.MinimumKeySize > 0 ? $"{tmpl.MinimumKeySize} bits" : none)}");
            // Unlike the other fields, an empty hash algorithm is shown as the SHA256 default
            // rather than the "(not collected)" placeholder.
            sb.AppendLine($"  {"Hash Algorithm",    -30}: {(string.IsNullOrEmpty(tmpl.HashAlgorithm) ? Tr("Default (SHA256)","Défaut (SHA256)") : tmpl.HashAlgorithm)}");
            sb.AppendLine($"  {"Key Usage",         -30}: {(string.IsNullOrEmpty(tmpl.KeyUsage) ? none : tmpl.KeyUsage)}");
            if (tmpl.DefaultCSPs.Count > 0)
            {
                sb.AppendLine($"  {Tr("Default CSPs", "CSP par défaut")}:");
                foreach (var csp in tmpl.DefaultCSPs)
                    sb.AppendLine($"    • {csp}");
            }
            sb.AppendLine();

            // ── Section 5: Extended Key Usage (EKU) ──────────────────
            sb.AppendLine(Tr("## 5 — Extended Key Usages (EKU)", "## 5 — Utilisations étendues de la clé (EKU)"));
            // An empty EKU list is reported as "any purpose" rather than as missing data.
            if (tmpl.ExtendedKeyUsages.Count > 0)
            {
                foreach (var eku in tmpl.ExtendedKeyUsages)
                    sb.AppendLine($"  • {eku}");
            }
            else
            {
                sb.AppendLine($"  {Tr("None (any purpose)", "Aucune (usage quelconque)")}");
            }
            sb.AppendLine();

            // ── Section 6: Superseded Templates ──────────────────────
            sb.AppendLine(Tr("## 6 — Superseded Templates", "## 6 — Modèles remplacés"));
            if (tmpl.SupersededTemplates.Count > 0)
            {
                foreach (var st in tmpl.SupersededTemplates)
                    sb.AppendLine($"  • {st}");
            }
            else
            {
                sb.AppendLine($"  {Tr("None", "Aucun")}");
            }
            sb.AppendLine();

            // ── Section 7: Enrollment Flags & General Configuration ───
            sb.AppendLine(Tr("## 7 — Enrollment and Configuration Flags", "## 7 — Indicateurs d'inscription et de configuration"));
            // Raw flag words are printed as at least four uppercase hex digits, e.g. an
            // EnrollmentFlags value of 32 prints as 0x0020; larger values simply print more
            // digits.
            sb.AppendLine($"  {"Enrollment Flags",       -30}: 0x{tmpl.EnrollmentFlags:X4}");
            sb.AppendLine($"  {"Private Key Flags",      -30}: 0x{tmpl.PrivateKeyFlags:X4}");
            sb.AppendLine($"  {"Certificate Name Flags", -30}: 0x{tmpl.CertificateNameFlags:X4}");
            sb.AppendLine($"  {"General Flags",          -30}: 0x{tmpl.GeneralFlags:X4}");
            sb.AppendLine($"  {"RA Signature Count",     -30}: {tmpl.RASignatureCount}");

            // Decode key enrollment flags
            bool autoEnroll  = (tmpl.EnrollmentFlags & 0x20) != 0;
            // Three single bits are decoded: bit 0x20 of the enrollment flags is reported as
            // auto-enrollment, bit 0x2 of the enrollment flags as CA manager approval, and bit 0x1
            // of the name flags as an enrollee-supplied subject. For example, EnrollmentFlags
            // 0x0022 reads as auto-enrollment enabled and approval required.
            bool approveByCA = (tmpl.EnrollmentFlags & 0x2) != 0;
            bool subjectInReq= (tmpl.CertificateNameFlags & 0x1) != 0;
            sb.AppendLine();
            sb.AppendLine(Tr("  Decoded:", "  Décodé :"));
            sb.AppendLine($"  • {Tr("Auto-Enrollment",        "Inscription automatique")}: {(autoEnroll  ? Tr("Enabled","Activée")     : Tr("Disabled","Désactivée"))}");
            sb.AppendLine($"  • {Tr("CA Manager Approval",   "Approbation gestionnaire AC")}: {(approveByCA ? Tr("Required","Requise")  : Tr("Not required","Non requise"))}");
            // Only the enrollee-supplied-subject line carries a warning marker when set, since it
            // is the one decoded flag shown as a risk.
            sb.AppendLine($"  • {Tr("Enrollee-Supplied Subject","Sujet fourni par le demandeur")}: {(subjectInReq? Tr("Allowed ⚠","Autorisé ⚠")  : Tr("Not allowed","Non autorisé"))}");
            sb.AppendLine();

            // ── Section 8: Security Assessment ───────────────────────
            sb.AppendLine(Tr("## 8 — Security Assessment", "## 8 — Évaluation de la sécurité"));
            // Maps the scanned security level to an icon label; any value outside OK, Warning and
            // Critical falls to "Unknown". These labels are not passed through Tr, so they stay in
            // English in both languages.
            string secStatus = tmpl.SecurityStatus switch
            {
                Models.SecurityLevel.OK       => "✅ OK",
                Models.SecurityLevel.Warning  => "⚠ Warning",
                Models.SecurityLevel.Critical => "🔴 Critical",
                _                             => "❓ Unknown"
            };
            sb.AppendLine($"  {Tr("Status","Statut")}: {secStatus}");
            if (tmpl.SecurityIssues.Count > 0)
            {
                sb.AppendLine($"  {Tr("Issues", "Problèmes")}:");
                foreach (var issue in tmpl.SecurityIssues)
                    sb.AppendLine($"    ⚠ {issue}");
            }
            else
            {
                sb.AppendLine($"  {Tr("No security issues detected.", "Aucun problème de sécurité détecté.")}");
            }
            sb.AppendLine();

            // ── Section 9: Re-creation steps (manual / DR) ────────────
            sb.AppendLine(Tr("## 9 — Disaster Recovery Rebuild Procedure", "## 9 — Procédure de reconstruction après sinistre"));
            sb.AppendLine(Tr(
                "Use the following procedure to recreate this template after CA environment rebuild or forest migration.",
                "Utilisez la procédure suivante pour recréer ce modèle après reconstruction de l'AC ou migration de forêt."));
            sb.AppendLine();
            sb.AppendLine(Tr("### Option A — Duplicate from built-in template (recommended)", "### Option A — Dupliquer un modèle intégré (recommandé)"));
            sb.AppendLine($"  1. {Tr("Open certtmpl.msc (Certificate Templates Console)", "Ouvrez certtmpl.msc")}");
            sb.AppendLine($"  2. {Tr("Locate the closest built-in template and right-click > Duplicate Template", "Localisez le modèle intégré le plus proche, clic droit > Dupliquer")}");
            sb.AppendLine($"  3. {Tr("Set Display Name to: " + tmpl.DisplayName, "Nom d'affichage : " + tmpl.DisplayName)}");
            // The short-name instruction is added only when a short name exists and differs from
            // the display name; otherwise step 3 alone covers naming.
            if (!string.IsNullOrEmpty(tmpl.ShortName) && tmpl.ShortName != tmpl.DisplayName)
                sb.AppendLine($"     {Tr("Set Short Name (cn) to: " + tmpl.ShortName, "Nom court (cn) : " + tmpl.ShortName)}");
            sb.AppendLine($"  4. {Tr("Configure all fields per Sections 3-7 above", "Configurez tous les champs selon les sections 3-7 ci-dessus")}");
            sb.AppendLine($"  5. {Tr("Set Security tab permissions: grant Enroll/Autoenroll to appropriate AD groups","Onglet Sécurité : accorder Inscrire/Inscription automatique aux groupes AD")}");
            sb.AppendLine($"  6. {Tr("Publish to CAs listed in Section 2", "Publiez sur les AC listées à la section 2")}");
            sb.AppendLine();
            sb.AppendLine(Tr("### Option B — Export/Import via LDIFDE (requires access to source AD)", "### Option B — Export/Import via LDIFDE (accès à l'AD source requis)"));
            // The template's base name is used for the .ldf file names, the DN placeholders and
            // the publish commands in Sections 9 to 11.
            var templateBase = tmpl.ShortName ?? tmpl.DisplayName;
            sb.AppendLine($"    # Export from source:");
            sb.AppendLine($"    ldifde -f {templateBase}.ldf -s <SourceDC> -d \"CN={templateBase},CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,DC=<domain>,DC=<tld>\" -p Base");
            sb.AppendLine($"    # Import into target:");
            sb.AppendLine($"    ldifde -i -f {templateBase}.ldf -s <TargetDC>");
            sb.AppendLine();

            // ── Section 10: ACL / Security tab ───────────────────────
            sb.AppendLine(Tr("## 10 — Enrollment Permissions (Security Tab)", "## 10 — Permissions d'inscription (onglet Sécurité)"));

            // Read actual ACL from AD if LdapPath is available, otherwise note it
            var aclsForDoc = new List<(string, bool, bool, bool, bool, bool)>();
            // The ACL is read only when the scan recorded an LDAP path. Any exception from the
            // LDAP read is swallowed, leaving the list empty, and the empty list is what triggers
            // the notice below.
            if (!string.IsNullOrEmpty(tmpl.LdapPath))
            {
                try { aclsForDoc = Services.LdapService.GetTemplateEnrollmentAcl(tmpl.LdapPath); } catch { }
            }

            if (aclsForDoc.Count == 0)
            {
                sb.AppendLine(Tr("  ℹ ACL could not be read — LDAP connection required. Run a full CA scan while connected to the domain to populate this section.",
                                  "  ℹ ACL non disponible — connexion LDAP requise. Lancez une analyse complète des AC connecté au domaine pour renseigner cette section."));
            }
            else
            {
                // Rows are split into two groups: principals with Enroll or AutoEnroll, and
                // principals with only read, write or full control. Principals with none of these
                // five rights are dropped from the table.
                var withEnroll     = aclsForDoc.Where(e => e.Item5 || e.Item6).ToList();
                var withReadWrite  = aclsForDoc.Where(e => !e.Item5 && !e.Item6 && (e.Item2 || e.Item3 || e.Item4)).ToList();
                // Enrollment holders are listed first, then read/write-only holders, each group in
                // the order returned by the LDAP read.
                var allAcl         = withEnroll.Concat(withReadWrite).ToList();
                // The principal column is as wide as the longest principal name, but never
                // narrower than the header or 28 characters. For example, a longest name of 21
                // characters gives a column of 28, while a 35-character name widens it to 35.
                var princCol       = Math.Max(Tr("Principal","Principal").Length, allAcl.Count > 0 ? allAcl.Max(e=>e.Item1.Length) : 0);
                princCol = Math.Max(princCol, 28);
                // The header is built with string.Format because the column width is only known at
                // runtime; the fixed widths of 5, 6, 6, 20 and 20 match the padding used in each
                // data row below.
                sb.AppendLine(string.Format("  {0,-" + princCol + "} {1,5} {2,6} {3,6} {4,-20} {5,-20}",
                                  "Principal", "Read", "Write", "Full", "CA: Enroll", "CA: Autoenroll"));
                // Each right is rendered as a check mark or a dash, right-aligned under the
                // Read/Write/Full headers and left-aligned under the two CA columns.
                foreach (var entry in allAcl)
                    sb.AppendLine($"  {entry.Item1.PadRight(princCol)} {(entry.Item2?"✓":"-"),5} {(entry.Item3?"✓":"-"),6} {(entry.Item4?"✓":"-"),6} {(entry.Item5?"✓":"-"),-20} {(entry.Item6?"✓":"-"),-20}");
                sb.AppendLine();
                // Separate lists of Enroll and AutoEnroll holders drive both the GUI instructions
                // and the dsacls commands; a principal holding both rights appears in both lists.
                var enrollGroups = withEnroll.Where(e => e.Item5).Select(e => e.Item1).ToList();
                var autoEnrollGroups = withEnroll.Where(e => e.Item6).Select(e => e.Item1).ToList();
                // The reapply block is written only when at least one principal holds an
                // enrollment right; read/write-only holders get no reapply commands.
                if (enrollGroups.Count > 0 || autoEnrollGroups.Count > 0)
                {
                    sb.AppendLine(Tr("### To reapply after disaster rebuild:", "### Pour réappliquer après reconstruction :"));
                    sb.AppendLine(Tr("  Open certtmpl.msc > right-click template > Properties > Security tab:", "  Ouvrez certtmpl.msc > clic droit sur le modèle > Propriétés > onglet Sécurité :"));
                    foreach (var grp in enrollGroups)
                        sb.AppendLine($"    Grant Enroll      → {grp}");
                    foreach (var grp in autoEnrollGroups)
                        sb.AppendLine($"    Grant AutoEnroll  → {grp}");
                    sb.AppendLine();
                    sb.AppendLine(Tr("  Or via PowerShell (dsacls or Set-Acl):", "  Ou via PowerShell (dsacls ou Set-Acl) :"));
                    var dn = tmpl.LdapPath.Length > 0
                        ? (tmpl.LdapPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? tmpl.LdapPath.Substring(7) : tmpl.LdapPath)
                        : $"\"CN={templateBase},CN=Certificate Templates,...\"";
                    foreach (var grp in enrollGroups)
                        sb.AppendLine($"    dsacls \"{dn}\" /G \"{grp}:CA;Enroll\"");
                    foreach (var grp in autoEnrollGroups)
                        sb.AppendLine($"    dsacls \"{dn}\" /G \"{grp}:CA;AutoEnroll\"");
                }
            }
            sb.AppendLine();

            // ── Section 11: LDIFDE Export & Restore ──────────────────
            sb.AppendLine(Tr("## 11 — LDIFDE — Export & Restore", "## 11 — LDIFDE — Export et restauration"));
            sb.AppendLine(Tr("LDIFDE exports the full AD object for this certificate template, including all\nattributes (msPKI-*, pKIDefault*, flags, EKU OIDs, validity periods, enrollment\npermissions, and publication status). The exported .ldf file is the authoritative\nsource for an identical recreate after a disaster.",
                              "LDIFDE exporte l'objet AD complet du modèle de certificat, y compris tous les\nattributs (msPKI-*, pKIDefault*, flags, OID EKU, périodes de validité, permissions\nd'inscription et statut de publication). Le fichier .ldf exporté est la source\nde référence pour une recréation identique après sinistre."));
            sb.AppendLine();

            // Derive domain root and template base DN from LdapPath if available
            var tmplBaseDn = "";
            var domainDn   = "";
            if (!string.IsNullOrEmpty(tmpl.LdapPath))
            {
                // LdapPath format: LDAP://CN=TemplateName,CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,DC=domain,DC=com
                var rawPath = tmpl.LdapPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)
                    ? tmpl.LdapPath.Substring(7) : tmpl.LdapPath;

                // Keep everything from CN=Configuration onwards
                int cfgIdx2 = rawPath.IndexOf("CN=Configuration", StringComparison.OrdinalIgnoreCase);
                // Everything from "CN=Configuration" onward is kept as the forest's configuration
                // root. For example, "CN=Web,CN=Certificate Templates,CN=Public Key
                // Services,CN=Services,CN=Configuration,DC=corp,DC=example" yields
                // "CN=Configuration,DC=corp,DC=example".
                if (cfgIdx2 >= 0)
                    tmplBaseDn = rawPath[cfgIdx2..];

                // Derive domain name from the DC= components
                var segments = rawPath.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p[3..]);
                // The DC= parts are joined with dots into a DNS-style name, so
                // "DC=corp,DC=example" becomes "corp.example", which is then used as the ldifde -s
                // server argument.
                domainDn = string.Join(".", segments);
                // A path with no DC= components gets a visible placeholder rather than an empty
                // server name.
                if (string.IsNullOrEmpty(domainDn)) domainDn = "<DC-FQDN>";
            }

            // The container that holds all certificate templates is rebuilt on top of the derived
            // configuration root; this DN is the target for the export-all command and the
            // PowerShell search base.
            var baseDn = !string.IsNullOrEmpty(tmplBaseDn)
                ? $"CN=Certificate Templates,CN=Public Key Services,CN=Services,{tmplBaseDn}"
                : $"CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,<DC=domain,DC=com>";

            // The single-template DN is the recorded LDAP path without its prefix when one exists;
            // otherwise it is built from the base name and the container DN.
            var distName = string.IsNullOrEmpty(tmpl.LdapPath)
                ? $"CN={templateBase},{baseDn}"
                : (tmpl.LdapPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)
                    ? tmpl.LdapPath.Substring(7)
                    : tmpl.LdapPath);

            sb.AppendLine(Tr("### Export this template (single)", "### Exporter ce modèle (un seul)"));
            sb.AppendLine(Tr("Run on a domain controller or any machine with RSAT ADCS tools:", "Exécuter sur un DC ou toute machine avec les outils RSAT ADCS :"));
            sb.AppendLine();
            // Each ldifde command is split across lines with trailing backslashes for readability,
            // and every path argument is quoted so names with spaces survive.
            sb.AppendLine($"    ldifde -f \"{templateBase}.ldf\" \\");
            sb.AppendLine($"           -s \"{domainDn}\" \\");
            sb.AppendLine($"           -d \"{distName}\" \\");
            sb.AppendLine("           -p subtree");
            sb.AppendLine();
            sb.AppendLine(Tr("### Export ALL custom certificate templates at once", "### Exporter TOUS les modèles personnalisés en une seule commande"));
            sb.AppendLine($"    ldifde -f \"all_cert_templates.ldf\" \\");
            sb.AppendLine($"           -s \"{domainDn}\" \\");
            sb.AppendLine($"           -d \"{baseDn}\" \\");
            sb.AppendLine("           -p subtree");
            sb.AppendLine();
            sb.AppendLine(Tr("### PowerShell — export each template to its own .ldf file", "### PowerShell — exporter chaque modèle dans son propre fichier .ldf"));
            sb.AppendLine(Tr("Run on a machine connected to the domain:", "Exécuter sur une machine connectée au domaine :"));
            sb.AppendLine();
            // The emitted PowerShell discovers a domain controller itself rather than using the
            // derived domain name. Only the search base is filled in from this template's data;
            // the rest of the script is fixed text.
            sb.AppendLine("    $dc       = (Get-ADDomainController -Discover).HostName");
            sb.AppendLine($"    $basedn  = \"{baseDn}\"");
            sb.AppendLine("    $outDir  = \"C:\\Temp\\CertTemplateBackup\"");
            sb.AppendLine("    New-Item -ItemType Directory -Force -Path $outDir | Out-Null");
            sb.AppendLine();
            sb.AppendLine("    $templates = Get-ADObject -SearchBase $basedn `");
            sb.AppendLine("                    -SearchScope OneLevel `");
            sb.AppendLine("                    -Filter { objectClass -eq 'pKICertificateTemplate' } `");
            sb.AppendLine("                    -Properties DistinguishedName");
            sb.AppendLine();
            sb.AppendLine("    foreach ($tmpl in $templates) {");
            sb.AppendLine("        $name    = $tmpl.Name");
            sb.AppendLine("        $outFile = Join-Path $outDir \"$name.ldf\"");
            sb.AppendLine("        Write-Host \"  Exporting: $name\" -ForegroundColor Cyan");
            sb.AppendLine("        ldifde -f $outFile -s $dc -d $tmpl.DistinguishedName -p subtree");
            sb.AppendLine("    }");
            sb.AppendLine("    Write-Host \"Done — files in $outDir\" -ForegroundColor Green");
            sb.AppendLine();
            sb.AppendLine(Tr("### Restore a single template from an .ldf file", "### Restaurer un modèle à partir d'un fichier .ldf"));
            sb.AppendLine(Tr("Run on a domain controller:", "Exécuter sur un contrôleur de domaine :"));
            sb.AppendLine();
            // The restore commands reuse the same file name and server as the export above, so an
            // export and restore from one document refer to the same .ldf file.
            sb.AppendLine($"    ldifde -i -f \"{templateBase}.ldf\" -s \"{domainDn}\"");
            sb.AppendLine();
            sb.AppendLine(Tr("⚠ If the template object already exists, ldifde -i will fail with a constraint violation.\nDelete the existing template first (using dsrm or ADSI Edit) before restoring,\nor use the -j flag to log errors and the -e flag to exclude specific attributes.",
                              "⚠ Si l'objet modèle existe déjà, ldifde -i échouera avec une violation de contrainte.\nSupprimez d'abord le modèle existant (via dsrm ou ADSI Edit) avant de restaurer,\nou utilisez -j pour journaliser les erreurs et -e pour exclure des attributs."));
            sb.AppendLine();
            sb.AppendLine(Tr("### Restore ALL templates from a combined .ldf file", "### Restaurer TOUS les modèles depuis un fichier .ldf combiné"));
            sb.AppendLine($"    ldifde -i -f \"all_cert_templates.ldf\" -s \"{domainDn}\"");
            sb.AppendLine();
            sb.AppendLine(Tr("### Re-publish template on a CA after restore", "### Re-publier le modèle sur une AC après restauration"));
            sb.AppendLine(Tr("After restoring the AD object, publish the template on each CA that should issue it:", "Après restauration de l'objet AD, publiez le modèle sur chaque AC qui doit l'émettre :"));
            // Unlike Section 2, which targets only the CAs that currently publish the template,
            // this list covers every scanned CA. With no CAs scanned, no command lines are written
            // here.
            foreach (var ca in _caList)
                sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -SetCATemplates +{templateBase}");
            sb.AppendLine();

            return sb.ToString();
        }

        // ── MODE B: Index document for ALL templates ─────────────────
        var customTemplates = _allTemplates.Where(t => t.IsCustomTemplate).OrderBy(t => t.DisplayName).ToList();

        // Collect all template names published on any CA
        var allPublishedCAs = _caList.SelectMany(c => c.PublishedTemplates).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();

        // This notice is reused as the body of the custom-templates section when the scan found
        // none.
        string noTemplates = Tr("ℹ No custom templates discovered — run the CA scan.", "ℹ Aucun modèle personnalisé découvert — lancez l'analyse des AC.");

        // Index mode: a cached template counts as custom only by its IsCustomTemplate flag. Custom
        // templates are sorted by display name, and the published names from all CAs are merged
        // case-insensitively and then sorted.
        sb.AppendLine(Tr("# Certificate Template Deployment", "# Déploiement des modèles de certificats"));
        sb.AppendLine($"{Tr("Organization", "Organisation")}: {org}   |   {Tr("Generated", "Généré le")}: {date}");
        sb.AppendLine();
        sb.AppendLine(Tr("Select a template from the left panel to view its full deployment and disaster recovery documentation.", "Sélectionnez un modèle dans le panneau de gauche pour afficher sa documentation complète."));
        sb.AppendLine();
        sb.AppendLine(Tr("## Custom Templates (admin-created)", "## Modèles personnalisés (créés par l'administrateur)"));
        if (customTemplates.Count > 0)
        {
            foreach (var t in customTemplates)
            {
                // An empty PublishedOn string shows as "not published"; otherwise the raw
                // comma-separated text is printed as stored.
                var pubInfo = t.PublishedOn.Length > 0 ? t.PublishedOn : Tr("not published", "non publié");
                string status = t.SecurityStatus switch { Models.SecurityLevel.OK => "✅", Models.SecurityLevel.Warning => "⚠", Models.SecurityLevel.Critical => "🔴", _ => "❓" };
                // Display names are padded to 40 characters so the "Published on" text lines up;
                // longer names push it to the right.
                sb.AppendLine($"  {status}  {t.DisplayName,-40}  {Tr("Published on","Publié sur")}: {pubInfo}");
            }
        }
        else { sb.AppendLine(noTemplates); }
        sb.AppendLine();

        // The list of all published names, built-in templates included, is written only when at
        // least one CA reports a published template; otherwise the heading is skipped as well.
        if (allPublishedCAs.Count > 0)
        {
            sb.AppendLine(Tr("## All Published Templates (including built-in)", "## Tous les modèles publiés (y compris intégrés)"));
            foreach (var name in allPublishedCAs)
                sb.AppendLine($"  • {name}");
            sb.AppendLine();
        }

        sb.AppendLine(Tr("## Quick Reference — Template Administration", "## Référence rapide — Administration des modèles"));
        sb.AppendLine(Tr("### Publish a template on a CA", "### Publier un modèle sur une AC"));
        // Publish commands are repeated once per scanned CA with a "<TemplateName>" placeholder.
        // With no CAs, a single fully placeholder command is written so the section is never
        // empty.
        foreach (var ca in _caList)
            sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -SetCATemplates +<TemplateName>");
        if (_caList.Count == 0)
            sb.AppendLine("    certutil -config \"<Server\\CAName>\" -SetCATemplates +<TemplateName>");
        sb.AppendLine(Tr("### Remove a template", "### Retirer un modèle"));
        // The remove and list sections have no placeholder fallback, so with no scanned CAs they
        // contain only their headings.
        foreach (var ca in _caList)
            sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -SetCATemplates -<TemplateName>");
        sb.AppendLine(Tr("### List published templates", "### Lister les modèles publiés"));
        foreach (var ca in _caList)
            sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -CATemplates");
        sb.AppendLine();
        // The index ends with a fixed reminder line, still routed through Tr, before the text is
        // returned.
        sb.AppendLine(Tr("⚠ Review template ACLs during the annual PKI security assessment.", "⚠ Revoir les ACL des modèles lors de l'évaluation annuelle de sécurité PKI."));
        return sb.ToString();
    }
}
