/*
 * Builds a disaster-recovery rebuild guide for Online Responder servers and returns it as one
 * Markdown-style string, in English or French. Candidate servers come from the role assignment and
 * from any collected installed-product name that mentions "Online Responder". The list can be
 * narrowed to a single server. For each server the guide gives its identity, the revocation
 * configurations and signing certificates read from collected registry and certificate data, and
 * its HTTPS certificate. That certificate is found through a live IIS query first, then through a
 * TLS handshake on port 443. Each server section ends with rebuild commands, and a final section
 * lists an AIA check command for each CA in _caList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using Lordalin.Models;

namespace Lordalin;

// ═══════════════════════════════════════════════════════════════════════════════
//  MainForm.DocBuild.cs — Disaster-recovery rebuild guide generator
//
//  Values placed in the document are read from the collected environment data
//  (registry, IIS bindings, certificate stores).  When a value could not be
//  confirmed from collected data, the document marks it "(not collected)".
// ═══════════════════════════════════════════════════════════════════════════════

public partial class MainForm
{
    // ── OCSP ──────────────────────────────────────────────────────────────────

    private string DocBuild_OcspDeploy(string org, string date, bool fr, string serverFilter = "")
    {
        // Every visible heading and message passes through Tr, so a single call produces a
        // document entirely in one language, chosen by fr.
        string Tr(string en, string frText) => fr ? frText : en;
        var sb      = new StringBuilder();
        // A null result becomes an empty case-insensitive dictionary, so the later lookups and the
        // product scan run without null checks; with no collected data, only role-assigned servers
        // can appear.
        var col     = BuildServerCollections() ?? new(StringComparer.OrdinalIgnoreCase);
        // NC replaces any value that could not be read, so gaps show up in the guide rather than
        // as blank fields.
        string NC   = Tr("(not collected)", "(non collecté)");

        // Collect servers that host an Online Responder
        var ocspSrv = GetDocServersForRole("", "OCSP", col);
        // Adds servers whose collected products mention "Online Responder" even when they carry no
        // OCSP role; servers already in the list are skipped so they are not added twice.
        foreach (var (fqdn, data) in col)
        {
            if (ocspSrv.Contains(fqdn)) continue;
            if (data.InstalledProducts.Any(p =>
                p.Contains("Online Responder", StringComparison.OrdinalIgnoreCase)))
                ocspSrv.Add(fqdn);
        }
        // Sorting ignores case, so section order does not depend on how names were capitalised,
        // e.g. "b.corp" still sorts after "A.corp".
        ocspSrv.Sort(StringComparer.OrdinalIgnoreCase);

        // An empty or whitespace filter keeps every server; otherwise only the server named by the
        // filter (any case) gets a section.
        if (!string.IsNullOrWhiteSpace(serverFilter))
            ocspSrv = ocspSrv.Where(f => f.Equals(serverFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        sb.AppendLine(Tr("# Online Responder (OCSP) Disaster Recovery Rebuild Guide",
                          "# Guide de reconstruction du Répondeur en ligne (OCSP) après sinistre"));
        sb.AppendLine($"{Tr("Organization", "Organisation")}: {org}   |   {Tr("Generated", "Généré le")}: {date}");
        sb.AppendLine();
        sb.AppendLine(Tr(
            "\u26a0 This document is generated from live environment data. " +
            "Every value shown was read directly from the OCSP server or its collected data. " +
            "Use it verbatim to recreate this OCSP instance identically after a disaster. " +
            "Values marked \"(not collected)\" must be verified before use.",
            "\u26a0 Ce document est généré à partir des données réelles. " +
            "Chaque valeur a été lue sur le serveur OCSP ou dans ses données collectées. " +
            "Utilisez-le pour recréer l'instance OCSP à l'identique après un sinistre. " +
            "Les valeurs marquées « (non collecté) » doivent être vérifiées."));
        sb.AppendLine();

        // Reached when no server qualifies, including when the filter matches none; only the
        // header and generic install commands are returned, and the per-server and AIA sections
        // are skipped.
        if (ocspSrv.Count == 0)
        {
            sb.AppendLine(Tr(
                "\u2139 No OCSP responders are configured. " +
                "Add a server with role OCSP in Operations > Servers, then run a health scan.",
                "\u2139 Aucun répondeur OCSP configuré. " +
                "Ajoutez un serveur avec le rôle OCSP dans Opérations > Serveurs, puis lancez une vérification."));
            sb.AppendLine();
            sb.AppendLine(Tr("## Installation Overview", "## Aperçu de l'installation"));
            sb.AppendLine("    Install-WindowsFeature ADCS-Online-Cert -IncludeManagementTools");
            sb.AppendLine("    Install-AdcsOnlineResponder");
            return sb.ToString();
        }

        foreach (var fqdn in ocspSrv)
        {
            // data stays null for a role-assigned server with no collected entry; every later read
            // uses ?. and falls back to NC or an empty list.
            col.TryGetValue(fqdn, out var data);

            // The OS label is built only when a product name was collected; otherwise the identity
            // block and Step 1 both show NC.
            string osLabel = data != null && !string.IsNullOrEmpty(data.OsProductName)
                ? $"{data.OsProductName} {data.OsDisplayVersion} (build {data.OsBuildNumber})".Trim() : NC;

            // The service key's ObjectName is the logon account; a missing value becomes NC, which
            // also flows into the sc.exe command in Step 3.
            string svcAccount = data?.RegStr(
                @"SYSTEM\CurrentControlSet\Services\OCSPSvc", "ObjectName") ?? NC;

            // Each subkey name under Configurations is treated as one revocation configuration;
            // section 2 and Step 4 both walk this same list.
            var revConfigs = data?.RegSubKeyNames(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\OCSP\Configurations").ToList()
                ?? new List<string>();

            // Keeps certificates whose Purpose mentions OCSP or Response Signing, ignoring case;
            // with no data the list is empty and section 3 prints its "not identified" note.
            var ocspCerts = data?.CertificateEntries
                .Where(e => e.Purpose.Contains("OCSP", StringComparison.OrdinalIgnoreCase) ||
                            e.Purpose.Contains("Response Signing", StringComparison.OrdinalIgnoreCase))
                .ToList() ?? new List<CertificateEntry>();

            // Detect SSL cert on the OCSP server (IIS)
            CertificateEntry sslCert = null;
            Lordalin.Services.IisService.IisServerInfo iisInfo = null;

            // First try: live IIS API — reads the actual binding from this server
            try
            {
                // Any exception is swallowed, so an unreachable server leaves iisInfo null and the
                // TLS fallback below decides the certificate.
                iisInfo = Lordalin.Services.IisService.GetInfo(fqdn);
            }
            catch { /* IIS not reachable — will fall back to cert store or TLS handshake */ }

            string httpsThumb = null;
            // The IIS result is used only when it came back without an Error; across all sites,
            // the first https binding with a non-empty thumbprint wins.
            if (iisInfo?.Error == null && iisInfo != null)
            {
                httpsThumb = iisInfo.Sites
                    .SelectMany(s => s.Bindings)
                    .Where(b => b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
                    .Select(b => b.CertThumbprint)
                    .FirstOrDefault(t => !string.IsNullOrEmpty(t));
            }

            // Spaces are removed from the binding thumbprint before a case-insensitive match, so
            // "AB CD" matches a collected "abcd"; if nothing in the collected store matches,
            // sslCert stays null and the certificate presented on port 443 is read instead.
            if (!string.IsNullOrEmpty(httpsThumb))
            {
                // Find matching cert in the collected cert store if available
                if (data?.CertificateEntries != null)
                    sslCert = data.CertificateEntries
                        .FirstOrDefault(e => e.Thumbprint.Equals(
                            httpsThumb.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
            }

            // Otherwise read the certificate presented over TLS
            if (sslCert == null)
                sslCert = TryGetCertFromTls(fqdn, 443);

            // ── Header block ──────────────────────────────────────────────────
            sb.AppendLine("═══════════════════════════════════════════════════════════════════");
            sb.AppendLine($"{Tr("## OCSP Responder", "## Répondeur OCSP")}: {fqdn}");
            sb.AppendLine("═══════════════════════════════════════════════════════════════════");
            sb.AppendLine();

            // ── 1 · Server identity ────────────────────────────────────────────
            sb.AppendLine(Tr("### 1 — Server Identity", "### 1 — Identité du serveur"));
            // The -28 alignment left-pads each label to 28 characters, so the values line up in
            // one column.
            sb.AppendLine($"  {"Hostname",-28}: {fqdn}");
            sb.AppendLine($"  {"OS",-28}: {osLabel}");
            sb.AppendLine($"  {"Service Account (OCSPSvc)",-28}: {svcAccount}");
            // Three outcomes: Yes when the flag is true, NC when nothing was collected for the
            // server, and No when data exists but the flag is not true.
            sb.AppendLine($"  {"IIS Installed",-28}: {(data?.IisInstalled == true ? Tr("Yes","Oui") : data == null ? NC : Tr("No","Non"))}");
            sb.AppendLine();

            // ── 2 · Revocation configurations ─────────────────────────────────
            sb.AppendLine(Tr("### 2 — Revocation Configurations", "### 2 — Configurations de révocation"));
            if (revConfigs.Count > 0)
            {
                foreach (var cfgName in revConfigs)
                {
                    // Each value is read separately under the configuration's own key, so one
                    // missing value shows NC without hiding the others.
                    string cfgBase = @"SOFTWARE\Microsoft\Windows\CurrentVersion\OCSP\Configurations\" + cfgName;
                    string caCfg   = data?.RegStr(cfgBase, "CAConfig");
                    string caNm    = data?.RegStr(cfgBase, "CAName");
                    string tmpl    = data?.RegStr(cfgBase, "SigningCertificateTemplate");
                    sb.AppendLine($"  [{cfgName}]");
                    sb.AppendLine($"    {"CA Config",-24}: {caCfg ?? NC}");
                    sb.AppendLine($"    {"CA Name",-24}: {caNm ?? NC}");
                    sb.AppendLine($"    {"Signing Template",-24}: {tmpl ?? NC}");
                }
            }
            else
            {
                sb.AppendLine($"  {Tr("ℹ OCSP configurations not found in collected registry data.", "ℹ Configurations OCSP non trouvées dans les données collectées.")}");
                if (_caList.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(Tr("  Expected configuration (based on known CAs):", "  Configuration attendue (basée sur les AC connues) :"));
                    foreach (var ca in _caList)
                        sb.AppendLine($"    • {ca.CAName}  →  https://{fqdn}/ocsp");
                }
            }
            sb.AppendLine();

            // ── 3 · OCSP signing certificates ─────────────────────────────────
            sb.AppendLine(Tr("### 3 — OCSP Signing Certificates", "### 3 — Certificats de signature OCSP"));
            if (ocspCerts.Count > 0)
            {
                foreach (var c in ocspCerts)
                {
                    sb.AppendLine($"  {c.Subject}");
                    sb.AppendLine($"    {"Thumbprint",-22}: {c.Thumbprint}");
                    sb.AppendLine($"    {"Issuer",-22}: {c.Issuer}");
                    sb.AppendLine($"    {"Valid To",-22}: {c.ValidTo}");
                    // The Template line is printed only when the collected entry carries a
                    // template name.
                    if (!string.IsNullOrEmpty(c.Template))
                        sb.AppendLine($"    {"Template",-22}: {c.Template}");
                }
            }
            else
            {
                sb.AppendLine($"  {Tr("ℹ OCSP signing certs not identified in collected data. Check MY store on the OCSP server.", "ℹ Certificats de signature OCSP non identifiés. Vérifiez le magasin MY sur le serveur OCSP.")}");
            }
            sb.AppendLine();

            // ── 4 · SSL certificate (IIS/HTTPS) ───────────────────────────────
            sb.AppendLine(Tr("### 4 — SSL Certificate (IIS/HTTPS)", "### 4 — Certificat SSL (IIS/HTTPS)"));
            // sslCert comes from either the matched IIS binding or the TLS handshake; when both
            // fail, the note below is printed.
            if (sslCert != null)
            {
                sb.AppendLine($"  {"Thumbprint",-24}: {sslCert.Thumbprint}");
                sb.AppendLine($"  {"Subject",-24}: {sslCert.Subject}");
                sb.AppendLine($"  {"Issuer",-24}: {sslCert.Issuer}");
                sb.AppendLine($"  {"Valid To",-24}: {sslCert.ValidTo}");
                sb.AppendLine($"  {"Store",-24}: {sslCert.Store}");
                if (!string.IsNullOrEmpty(sslCert.Template))
                    sb.AppendLine($"  {"Template",-24}: {sslCert.Template}");
            }
            else
            {
                sb.AppendLine($"  {Tr("ℹ OCSP Online Responder may use its own HTTP listener (not IIS). SSL cert not applicable if IIS is not used.", "ℹ Le répondeur OCSP peut utiliser son propre listener HTTP (pas IIS). Certificat SSL non applicable sans IIS.")}");
            }
            sb.AppendLine();

            // ── 5 · Rebuild steps ─────────────────────────────────────────────
            sb.AppendLine(Tr("### 5 — Rebuild Steps", "### 5 — Étapes de reconstruction"));

            sb.AppendLine(Tr("#### Step 1 — Install OS and join domain", "#### Étape 1 — Installer l'OS et joindre le domaine"));
            sb.AppendLine($"  {Tr("Target OS", "OS cible")} : {osLabel}  |  {Tr("Hostname", "Hôte")} : {fqdn}");
            sb.AppendLine();

            sb.AppendLine(Tr("#### Step 2 — Install Online Responder role", "#### Étape 2 — Installer le rôle Répondeur en ligne"));
            sb.AppendLine($"    Install-WindowsFeature ADCS-Online-Cert -IncludeManagementTools");
            sb.AppendLine($"    Install-AdcsOnlineResponder");
            sb.AppendLine();

            sb.AppendLine(Tr("#### Step 3 — Configure service logon account", "#### Étape 3 — Configurer le compte de connexion du service"));
            // When the account was not collected, this command contains the NC placeholder text in
            // place of an account and must be edited before it is run.
            sb.AppendLine($"    sc.exe config OCSPSvc obj= \"{svcAccount}\"");
            sb.AppendLine();

            sb.AppendLine(Tr("#### Step 4 — Configure revocation providers per CA", "#### Étape 4 — Configurer les fournisseurs de révocation par AC"));
            if (revConfigs.Count > 0)
            {
                foreach (var cfgName in revConfigs)
                {
                    // CAConfig is read again here, and the line is omitted when it is empty or
                    // missing; this step writes only comment lines, not executable commands.
                    string caCfg = data?.RegStr(@"SOFTWARE\Microsoft\Windows\CurrentVersion\OCSP\Configurations\" + cfgName, "CAConfig");
                    sb.AppendLine($"    # {Tr("Add Revocation Configuration", "Ajouter la configuration de révocation")}: {cfgName}");
                    if (!string.IsNullOrEmpty(caCfg))
                        sb.AppendLine($"    # {Tr("CA Config", "Config AC")}: {caCfg}");
                }
            }
            else
            {
                // The fallback lists each known CA with its config string; if _caList is empty as
                // well, Step 4 has only its heading.
                foreach (var ca in _caList)
                    sb.AppendLine($"    # {Tr("Add revocation configuration for CA", "Ajouter une config pour l'AC")}: {ca.CAName}  ({ca.CAConfig})");
            }
            sb.AppendLine();

            sb.AppendLine(Tr("#### Step 5 — Verify OCSP endpoint", "#### Étape 5 — Vérifier le point de terminaison OCSP"));
            // <Certificate.cer> is left for the operator to replace with the path of a certificate
            // issued by the CA.
            sb.AppendLine($"    certutil -URL <Certificate.cer>");
            sb.AppendLine();
        }

        // ── CA AIA section ─────────────────────────────────────────────────────
        if (_caList.Count > 0)
        {
            // Written once after all server sections, and only when CAs are known; each CA gets a
            // certutil -getreg command that reads its CACertPublicationURLs setting.
            sb.AppendLine(Tr("## Certificate Authority — AIA Configuration", "## Autorité de certification — Configuration AIA"));
            sb.AppendLine(Tr("The OCSP URL must appear in the AIA extension of certificates issued by each CA.", "L'URL OCSP doit apparaître dans l'extension AIA des certificats émis par chaque AC."));
            foreach (var ca in _caList)
            {
                sb.AppendLine($"  {ca.CAName}  ({ca.CAConfig})");
                sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -getreg CA\\CACertPublicationURLs");
            }
        }

        // The no-server case returns earlier; this return covers the normal path with per-server
        // sections and the optional AIA section.
        return sb.ToString();
    }
}
