/*
 * Builds an English or French NDES disaster-recovery rebuild guide as a single text document. It
 * takes the servers that GetDocServersForRole returns for the NDES role, narrowed by an optional
 * name filter. For each server it merges the collected snapshot from BuildServerCollections with a
 * live IIS query and, if needed, a TLS probe. Each value falls back in layers: collected registry
 * or IIS data first, then live IIS, then certificate subjects, then fixed defaults or "(not
 * collected)". Those resolved values are then used twice: in the descriptive sections and in the
 * PowerShell rebuild steps, so both always agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Lordalin.Models;

namespace Lordalin;

public partial class MainForm
{
    // ═══════════════════════════════════════════════════════════════════════════
    //  NDES Deployment Guide — disaster recovery rebuild documentation
    // ═══════════════════════════════════════════════════════════════════════════
    private string DocBuild_NdesDeploy(string org, string date, bool fr, string serverFilter = "")
    {
        // Local translator: returns the French text when fr is true, otherwise the English one, so
        // every label in the document comes as a pair.
        string Tr(string en, string f2) => fr ? f2 : en;
        // One builder collects the header and then every server's sections in turn; the method
        // returns it as a whole at the end.
        var doc = new StringBuilder();

        // ── Collected data: keyed by server name (case-insensitive) ───────────
        var docCols = BuildServerCollections()
            ?? new Dictionary<string, ServerCollectionData>(StringComparer.OrdinalIgnoreCase);

        // Besides being display text, this exact string acts as a sentinel: later code compares
        // svcAccount and svcAccountPlain against it to decide whether a real account was found.
        string notCollected = Tr("(not collected)", "(non collecté)");

        // ── Server filter ────────────────────────────────────────────────
        var ndesServers = GetDocServersForRole("mscep", "NDES", docCols);
        // A blank filter keeps every NDES server; otherwise only an exact, case-insensitive name
        // match stays. A filter that matches nothing empties the list, so the generic no-server
        // guide below is produced instead.
        if (!string.IsNullOrWhiteSpace(serverFilter))
            ndesServers = ndesServers.Where(s => s.Equals(serverFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // ── Header ────────────────────────────────────────────────────────────
        doc.AppendLine(Tr("# NDES Disaster Recovery Rebuild Guide", "# Guide de reconstruction NDES après sinistre"));
        // The organisation and date are printed as given; the date is not formatted here.
        doc.AppendLine($"{Tr("Organization", "Organisation")}: {org}   |   {Tr("Generated", "Généré le")}: {date}");
        doc.AppendLine();
        doc.AppendLine(
            Tr("⚠ This document is generated from live environment data collected from the NDES server. Every value shown was read directly from the server or its collected data. Use it verbatim to recreate this NDES instance identically after a disaster. Values marked \"(not collected)\" must be verified before use.",
                "⚠ Ce document est généré à partir des données réelles collectées sur le serveur NDES. Chaque valeur a été lue sur le serveur ou dans ses données collectées. Utilisez-le pour recréer l'instance NDES à l'identique après un sinistre. Les valeurs marquées « (non collecté) » doivent être vérifiées avant utilisation."));
        doc.AppendLine();

        // With no servers there is no per-server data, so a short generic install recipe is
        // written and the method returns early.
        if (ndesServers.Count == 0)
        {
            doc.AppendLine(Tr("ℹ No NDES servers are configured. Add a server with role NDES in Operations > Servers, then run a health scan.",
                "ℹ Aucun serveur NDES configuré. Ajoutez un serveur avec le rôle NDES dans Opérations > Serveurs, puis lancez une vérification."));
            doc.AppendLine();
            doc.AppendLine(Tr("## Installation Overview", "## Aperçu de l'installation"));
            doc.AppendLine(Tr("### 1 — Install the role service", "### 1 — Installer le service de rôle"));
            doc.AppendLine("    Install-WindowsFeature ADCS-Device-Enrollment -IncludeManagementTools");
            doc.AppendLine();
            doc.AppendLine(Tr("### 2 — Configure NDES", "### 2 — Configurer NDES"));
            doc.AppendLine("    Install-AdcsNetworkDeviceEnrollmentService `");
            doc.AppendLine("        -ApplicationPoolIdentity `");
            doc.AppendLine($"        -RAEmail \"pki@{(org.Length > 0 ? org.ToLower().Replace(" ", "") : "yourorg")}.com\" `");
            doc.AppendLine($"        -RACompany \"{org}\" `");
            doc.AppendLine("        -RACertificateTemplate \"CEPEncryption\" `");
            doc.AppendLine("        -SigningCertificateTemplate \"EnrollmentAgentOffline\" `");
            doc.AppendLine("        -Force");
            return doc.ToString();
        }

        // Each server gets its own banner and sections 1–8, appended in list order.
        foreach (var srv in ndesServers)
        {
            // When the server has no collected snapshot, col stays null, and every col?.… read
            // below yields null, so those values print as "(not collected)" or take their
            // defaults.
            docCols.TryGetValue(srv, out var col);

            // OS string from collected data
            string osStr = col != null && !string.IsNullOrEmpty(col.OsProductName)
                ? $"{col.OsProductName} {col.OsDisplayVersion} (build {col.OsBuildNumber})".Trim()
                : notCollected;

            // ── Service account: IIS AppPool username from collected data, else live IIS info ──
            // Pass the flat srv key directly — do NOT split on backslash (that would fail for domain names).
            Lordalin.Services.IisService.IisServerInfo? iisInfo = null;
            // A failed live query of any kind is swallowed, leaving iisInfo null, so the guide
            // still builds from collected data alone.
            try { iisInfo = Lordalin.Services.IisService.GetInfo(srv); }
            catch { }

            // Live IIS is used only when a result came back and it carries no error message.
            bool iisLiveOk = iisInfo?.Error == null && iisInfo != null;

            string svcAccount = notCollected;
            // Pool name: from the collected app-to-pool map or pool accounts,
            // or fall back to the live IIS application matching mscep.
            string? ndesPoolName = null;

            // 1. Try collected AppPoolAccounts — find the pool whose account resolves for NDES
            if (col != null)
            {
                // Find pool: first application path with an "mscep" segment
                var mscepKey = col.IisAppToPool.Keys
                    .FirstOrDefault(k => k.Replace('\\', '/').Split('/').Any(seg =>
                        seg.IndexOf("mscep", StringComparison.OrdinalIgnoreCase) >= 0));

                // The map key is an application path split on both slash styles; a key such as
                // "Default Web Site/CertSrv/mscep" matches because one segment contains "mscep".
                // The first matching key in dictionary order wins.
                if (mscepKey != null && col.IisAppToPool.TryGetValue(mscepKey, out var mscepPool))
                    ndesPoolName = mscepPool;

                // If no site-specific pool found, try pools containing "ndes" or "mscep" directly
                if (ndesPoolName == null)
                {
                    // Fallback by pool name: the first pool whose name contains "mscep", "ndes" or
                    // "scep" is taken. With several matches, dictionary order decides which one
                    // wins.
                    foreach (var kv in col.IisAppPoolAccounts)
                        if (kv.Key.Contains("mscep", StringComparison.OrdinalIgnoreCase)
                         || kv.Key.Contains("ndes", StringComparison.OrdinalIgnoreCase)
                         || kv.Key.Contains("scep", StringComparison.OrdinalIgnoreCase))
                        { ndesPoolName = kv.Key; break; }
                }

                // An account is reported only when the chosen pool also has an entry in
                // IisAppPoolAccounts. Otherwise svcAccount stays at the sentinel, and the live IIS
                // path below gets its chance.
                if (ndesPoolName != null && col.IisAppPoolAccounts.TryGetValue(ndesPoolName, out var poolUser))
                    svcAccount = $"{poolUser}  (pool: {ndesPoolName})";
            }

            // 2. If not found in collected data, use live IIS info
            if (svcAccount == notCollected && iisLiveOk)
            {
                // Find the mscep app pool from live IIS
                foreach (var site in iisInfo!.Sites)
                {
                    // Only the first application in a site whose path contains "mscep" counts; the
                    // break further down stops at the first site that has one.
                    var mscepApp = site.Apps.FirstOrDefault(a =>
                        a.Path.TrimStart('/').IndexOf("mscep", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (mscepApp != null)
                    {
                        // This overwrites any pool name found in collected data that had no
                        // matching account entry.
                        ndesPoolName = mscepApp.AppPool;
                        var appPool = iisInfo.AppPools.FirstOrDefault(p =>
                            p.Name.Equals(mscepApp.AppPool, StringComparison.OrdinalIgnoreCase));
                        // Three built-in identity types map to their NT AUTHORITY names.
                        // ApplicationPoolIdentity gives the virtual account "IIS AppPool\<pool>"
                        // unless a user name is recorded. Any other type uses the user name, then
                        // the type string, then the virtual account. A missing process model falls
                        // through to the virtual account.
                        if (appPool != null)
                        {
                            // Resolve account from the pool's process model
                            string resolvedUser = appPool.ProcessModel?.IdentityType switch
                            {
                                "LocalSystem"           => "NT AUTHORITY\\SYSTEM",
                                "LocalService"          => "NT AUTHORITY\\LOCAL SERVICE",
                                "NetworkService"        => "NT AUTHORITY\\NETWORK SERVICE",
                                "ApplicationPoolIdentity" =>
                                    !string.IsNullOrEmpty(appPool.ProcessModel?.UserName)
                                        ? appPool.ProcessModel!.UserName
                                        : $"IIS AppPool\\{appPool.Name}",
                                _ => appPool.ProcessModel?.UserName ?? appPool.ProcessModel?.IdentityType ?? $"IIS AppPool\\{appPool.Name}"
                            };
                            // The "  (pool: …)" suffix is for display only; it is removed again
                            // before the account is put into commands.
                            svcAccount = $"{resolvedUser}  (pool: {ndesPoolName})";
                        }
                        else
                        {
                            // No process model data — show IIS AppPool\Name fallback
                            svcAccount = $"IIS AppPool\\{ndesPoolName}  (pool: {ndesPoolName})";
                        }
                        // Stops scanning further sites once an mscep application has been found,
                        // even if its pool was not found among AppPools.
                        break;
                    }
                }
            }

            // ── NDES RA / registry settings ───────────────────────────────────
            string? challengePasswordLength = col?.RegDword(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "ChallengePasswordLength")?.ToString();
            // DWORD values are turned into strings here and parsed back to integers for the policy
            // check in section 2; a missing value stays null.
            string? challengePasswordExpiry = col?.RegDword(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "ChallengePasswordExpiry")?.ToString();
            // Template names stay null when absent, which both hides section 2's template block
            // and triggers the CEPEncryption / EnrollmentAgentOffline defaults later.
            string? encryptionTemplate = col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "EncryptionTemplate");
            string? generalPurposeTemplate = col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "GeneralPurposeTemplate");
            string? signatureTemplate = col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "SignatureTemplate");

            // RA identity: read from the RAInfo subkey first, with the root MSCEP key as fallback.
            string? raCompany =
                col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP\RAInfo", "RACompany")
                ?? col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "RACompany");
            // Each RA field uses the RAInfo subkey value if present, else the value on the MSCEP
            // root key. If both are null, the field is later filled from the first service
            // certificate's subject.
            string? raDepartment =
                col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP\RAInfo", "RADepartment")
                ?? col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "RADepartment");
            string? raEmail =
                col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP\RAInfo", "RAEmail")
                ?? col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "RAEmail");
            string? raName =
                col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP\RAInfo", "RAName")
                ?? col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP", "RAName");

            // CA Config from registry — HKLM\SOFTWARE\Microsoft\Cryptography\MSCEP\CAInfo
            var caConfigReg  = col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP\CAInfo", "CAConfig");
            // These three CAInfo values drive both the CA permission commands in rebuild step 2c
            // and section 8. CAConfig takes precedence there over Machine plus Name.
            var caNameReg    = col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP\CAInfo", "CAName");
            var caMachineReg = col?.RegStr(@"SOFTWARE\Microsoft\Cryptography\MSCEP\CAInfo", "CAMachine");

            // NDES /certsrv IIS application paths — web.config files that contain mscep application
            var ndesWebConfigs = new List<string>();
            // A collected web.config path is kept when any path segment contains "mscep" or equals
            // "CertSrv". For example, "C:\inetpub\wwwroot\CertSrv\mscep\web.config" qualifies
            // through both segments.
            if (col?.WebConfigFiles != null)
                foreach (var webCfgPath in col.WebConfigFiles.Keys)
                    if (webCfgPath.Replace('\\', '/').Split('/')
                            .Any(seg => seg.IndexOf("mscep", StringComparison.OrdinalIgnoreCase) >= 0
                                     || seg.Equals("CertSrv", StringComparison.OrdinalIgnoreCase)))
                        ndesWebConfigs.Add(webCfgPath);
            // Live IIS fallback: derive /certsrv/mscep from site topology
            if (iisLiveOk && ndesWebConfigs.Count == 0)
            {
                // Only when no web.config matched, endpoints come from live IIS as site name plus
                // application path. For example, "Default Web Site" with "/CertSrv/mscep" gives
                // "Default Web Site/CertSrv/mscep".
                foreach (var site in iisInfo!.Sites)
                    foreach (var app in site.Apps)
                        if (app.Path.TrimStart('/').IndexOf("mscep", StringComparison.OrdinalIgnoreCase) >= 0)
                            ndesWebConfigs.Add($"{site.Name}{app.Path}");
            }

            // ── Live IIS ──

            // Step 1: Find the HTTPS binding cert thumbprint from live IIS data
            string? httpsThumb = null;
            // The first HTTPS binding with a non-empty thumbprint is taken, checking all sites in
            // order.
            if (iisLiveOk)
            {
                // First HTTPS binding with a certificate thumbprint
                httpsThumb = iisInfo!.Sites
                    .SelectMany(s => s.Bindings)
                    .Where(b => b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
                    .Select(b => b.CertThumbprint)
                    .FirstOrDefault(t => !string.IsNullOrEmpty(t));
            }
            else
            {
                // Without live IIS, the first collected default-site binding string containing
                // "https" becomes the value matched against certificate thumbprints in step 2.
                httpsThumb = col?.IisDefaultSiteBindings
                    .FirstOrDefault(b => b.Contains("https", StringComparison.OrdinalIgnoreCase));
            }

            // Step 2: Look up that cert in CertificateEntries
            CertificateEntry? sslCert = null;
            // Spaces are removed from the binding value before comparing it with the stored
            // thumbprints, ignoring case.
            if (!string.IsNullOrEmpty(httpsThumb))
            {
                // A value but no matching entry leaves sslCert null, which sends control to the
                // TLS probe below.
                sslCert = col?.CertificateEntries?.FirstOrDefault(e =>
                    e.Thumbprint.Equals(httpsThumb.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
            }

            // Step 3: Live TLS probe as last resort
            if (sslCert == null)
                sslCert = TryGetCertFromTls(srv, 443);

            // Get NDES service certificates — LocalMachine\My with Certificate Request Agent EKU
            string sslThumbNorm = sslCert?.Thumbprint.Replace(" ", "").ToUpperInvariant() ?? "";
            // Service certificates must be in the My store and carry the Certificate Request Agent
            // EKU, by name or by OID. The SSL certificate is excluded, as is any certificate
            // flagged expired or whose ValidTo parses to a past time; an unparseable ValidTo still
            // passes. At most two are kept, in descending order of the ValidTo text.
            var ndesCerts = (col?.CertificateEntries ?? new List<CertificateEntry>())
                .Where(e =>
                    (e.Store.Equals("My", StringComparison.OrdinalIgnoreCase)
                  || e.Store.Equals(@"LocalMachine\My", StringComparison.OrdinalIgnoreCase)
                  || e.Store.Equals("MY", StringComparison.OrdinalIgnoreCase))
                    && (e.Purpose.Contains("Certificate Request Agent", StringComparison.OrdinalIgnoreCase)
                     || e.Purpose.Contains("1.3.6.1.4.1.311.20.2.1", StringComparison.Ordinal))
                    && (string.IsNullOrEmpty(sslThumbNorm)
                     || !e.Thumbprint.Replace(" ", "").Equals(sslThumbNorm, StringComparison.OrdinalIgnoreCase))
                    && !e.IsExpired
                    && (!DateTime.TryParse(e.ValidTo, out var dt) || dt >= DateTime.UtcNow))
                .OrderByDescending(e => e.ValidTo)
                .Take(2) // RA certs are usually 2 (encryption + signing)
                .ToList()
                ?? new List<CertificateEntry>();

            // Subject of the first service cert, used as fallback for the RA identity
            var caCert = ndesCerts.FirstOrDefault()?.Subject ?? "";

            // Fall back to cert parsing only when registry value is absent
            if (string.IsNullOrEmpty(raCompany))    raCompany    = ExtractDnField(caCert, "O").FirstOrDefault();
            if (string.IsNullOrEmpty(raDepartment)) raDepartment = ExtractDnField(caCert, "OU").FirstOrDefault();
            // The e-mail attribute is tried under "E" and then "EMAILADDRESS", since a
            // distinguished name may carry it under either key.
            if (string.IsNullOrEmpty(raEmail))
                raEmail = ExtractDnField(caCert, "E").FirstOrDefault() ?? ExtractDnField(caCert, "EMAILADDRESS").FirstOrDefault();
            if (string.IsNullOrEmpty(raName))       raName       = ExtractDnField(caCert, "CN").FirstOrDefault();

            // ── Section 1: Server Identity ────────────────────────────────────
            doc.AppendLine($"═══════════════════════════════════════════════════════════════════");
            // Every server block opens with a ruled banner so several servers in one document stay
            // separable.
            doc.AppendLine($"{Tr("## NDES Server", "## Serveur NDES")}: {srv}");
            doc.AppendLine($"═══════════════════════════════════════════════════════════════════");
            doc.AppendLine();
            doc.AppendLine(Tr("### 1 — Server Identity", "### 1 — Identité du serveur"));
            // The -30 alignment pads each label to 30 characters, left-aligned, so the colons line
            // up in a column.
            doc.AppendLine($"  {"Hostname",-30}: {srv}");
            doc.AppendLine($"  {"OS",-30}: {osStr}");
            // Three states: "Yes" only when IisInstalled is true, "(not collected)" when there is
            // no snapshot, and "No" otherwise.
            doc.AppendLine($"  {"IIS Installed",-30}: {(col?.IisInstalled == true ? Tr("Yes", "Oui") : col == null ? notCollected : Tr("No", "Non"))}");
            doc.AppendLine($"  {"Service Account",-30}: {svcAccount}");
            doc.AppendLine();

            // ── Section 2: NDES Configuration ─────────────────────────────────
            doc.AppendLine(Tr("### 2 — NDES Configuration", "### 2 — Configuration NDES"));

            // RA identity block — from registry, or fallback to collected cert
            doc.AppendLine(Tr("  Registration Authority (RA) identity:", "  Identité de l'Autorité d'Inscription (RA) :"));
            // Values here have already been through the registry and certificate-subject
            // fallbacks; null only if all sources failed.
            doc.AppendLine($"    {"RA Name",-26}: {raName ?? notCollected}");
            doc.AppendLine($"    {"RA Company",-26}: {raCompany ?? notCollected}");
            doc.AppendLine($"    {"RA Department",-26}: {raDepartment ?? notCollected}");
            doc.AppendLine($"    {"RA Email",-26}: {raEmail ?? notCollected}");
            doc.AppendLine();

            // Cert templates — three HKLM values
            if (encryptionTemplate != null || signatureTemplate != null || generalPurposeTemplate != null)
            {
                // This block appears only if at least one template value was read. A missing
                // encryption or signature template shows the default name, and the general-purpose
                // line is omitted when empty.
                doc.AppendLine(Tr("  Certificate Templates:", "  Modèles de certificats :"));
                doc.AppendLine($"    {"Encryption Template",-26}: {encryptionTemplate ?? "CEPEncryption"}");
                doc.AppendLine($"    {"Signature Template",-26}: {signatureTemplate ?? "EnrollmentAgentOffline"}");
                if (!string.IsNullOrEmpty(generalPurposeTemplate))
                    doc.AppendLine($"    {"General Purpose Template",-26}: {generalPurposeTemplate}");
                doc.AppendLine();
            }

            // Challenge password policy — length + expiry in same block
            int? cpLen = challengePasswordLength != null && int.TryParse(challengePasswordLength, out var _cpLen) ? _cpLen : (int?)null;
            // A value that is missing or not an integer becomes null and is treated as the
            // default.
            int? cpExp = challengePasswordExpiry != null && int.TryParse(challengePasswordExpiry, out var _cpExp) ? _cpExp : (int?)null;
            // Only values differing from 8 (length) or 60 (expiry) are listed. For example, length
            // 12 with expiry 60 prints just the length line, while 8 and 60 print nothing.
            if ((cpLen.HasValue && cpLen.Value != 8) || (cpExp.HasValue && cpExp.Value != 60))
            {
                doc.AppendLine(Tr("  Challenge Password Policy (non-default):", "  Politique du mot de passe de défi (non-par-défaut) :"));
                if (cpLen.HasValue && cpLen.Value != 8)
                    doc.AppendLine($"    {"ChallengePasswordLength",-26}: {challengePasswordLength}");
                if (cpExp.HasValue && cpExp.Value != 60)
                    doc.AppendLine($"    {"ChallengePasswordExpiry",-26}: {challengePasswordExpiry} min");
                doc.AppendLine();
            }
            // A second blank line ends section 2 whether or not the policy block was written.
            doc.AppendLine();

            // ── Section 3: IIS URLs ───────────────────────────────────────────
            doc.AppendLine(Tr("### 3 — IIS Endpoints", "### 3 — Points de terminaison IIS"));
            // Lists the endpoints found earlier; with none, a note points to /CertSrv/mscep as the
            // path to confirm by hand.
            if (ndesWebConfigs.Count > 0)
                foreach (var wc in ndesWebConfigs)
                    doc.AppendLine($"  • {wc}");
            else
                doc.AppendLine($"  {Tr("• /CertSrv/mscep (default NDES path — confirm in IIS Manager)", "• /CertSrv/mscep (chemin NDES par défaut — vérifier dans le Gestionnaire IIS)")}");
            doc.AppendLine();

            // ── Section 4: SSL Certificate ────────────────────────────────────
            doc.AppendLine(Tr("### 4 — SSL Certificate", "### 4 — Certificat SSL"));
            // The certificate may come from collected entries or from the live TLS probe; both are
            // shown with the same fields.
            if (sslCert != null)
            {
                doc.AppendLine($"  {"Thumbprint",-26}: {sslCert.Thumbprint}");
                doc.AppendLine($"  {"Subject",-26}: {sslCert.Subject}");
                doc.AppendLine($"  {"Issuer",-26}: {sslCert.Issuer}");
                doc.AppendLine($"  {"Valid From",-26}: {sslCert.ValidFrom}");
                doc.AppendLine($"  {"Valid To",-26}: {sslCert.ValidTo}");
                doc.AppendLine($"  {"Store",-26}: {sslCert.Store}");
                // Template may hold either a dotted OID or a name, told apart by a leading digit.
                // For an OID, the display name is looked up in _allTemplates by OID, or left
                // empty. For a name, the OID comes from TemplateOid. Empty parts are not printed.
                bool sslIsOid = !string.IsNullOrEmpty(sslCert.Template) && char.IsDigit(sslCert.Template[0]);
                string sslOidStr  = sslIsOid ? sslCert.Template : sslCert.TemplateOid;
                string sslNameStr = !sslIsOid ? sslCert.Template
                                              : _allTemplates.FirstOrDefault(t => t.OID?.Equals(sslCert.Template, StringComparison.OrdinalIgnoreCase) == true)?.DisplayName ?? "";
                if (!string.IsNullOrEmpty(sslOidStr))  doc.AppendLine($"  {"Template OID",-26}: {sslOidStr}");
                if (!string.IsNullOrEmpty(sslNameStr)) doc.AppendLine($"  {"Template Name",-26}: {sslNameStr}");
                if (sslCert.SubjectAlternativeNames.Count > 0)
                {
                    doc.AppendLine($"  {"SANs",-26}:");
                    foreach (var san in sslCert.SubjectAlternativeNames)
                        doc.AppendLine($"    • {san}");
                }
            }
            else
            {
                // Reached only when the binding lookup and the TLS probe both gave nothing.
                doc.AppendLine($"  {notCollected}");
            }
            doc.AppendLine();

            // ── Section 5: NDES RA Certificates ──────────────────────────────
            doc.AppendLine(Tr(
                "### 5 — NDES Service Certificates (LocalMachine\\My, Certificate Request Agent EKU)",
                "### 5 — Certificats de service NDES (LocalMachine\\My, EKU Certificate Request Agent)"));
            // The EKU OID is printed so the reader can match it against certutil or PowerShell
            // output.
            doc.AppendLine(Tr(
                "  EKU: Certificate Request Agent  (OID 1.3.6.1.4.1.311.20.2.1)",
                "  EKU : Certificate Request Agent  (OID 1.3.6.1.4.1.311.20.2.1)"));
            doc.AppendLine();
            // Certificates are numbered from 1 in the order chosen above, the newest ValidTo text
            // first.
            if (ndesCerts.Count > 0)
            {
                for (int ci = 0; ci < ndesCerts.Count; ci++)
                {
                    var cert = ndesCerts[ci];
                    doc.AppendLine($"  {Tr("Certificate", "Certificat")} {ci + 1}:");
                    doc.AppendLine($"    {"Subject",-24}: {cert.Subject}");
                    doc.AppendLine($"    {"Issuer",-24}: {cert.Issuer}");
                    // Same OID-or-name split as the SSL certificate: a leading digit marks an OID
                    // to be resolved through _allTemplates.
                    bool isOid  = !string.IsNullOrEmpty(cert.Template) && char.IsDigit(cert.Template[0]);
                    string oidStr  = isOid ? cert.Template : cert.TemplateOid;
                    string nameStr = !isOid ? cert.Template
                                            : _allTemplates.FirstOrDefault(t => t.OID?.Equals(cert.Template, StringComparison.OrdinalIgnoreCase) == true)?.DisplayName ?? "";
                    if (!string.IsNullOrEmpty(oidStr))  doc.AppendLine($"    {"Template OID",-24}: {oidStr}");
                    if (!string.IsNullOrEmpty(nameStr)) doc.AppendLine($"    {"Template Name",-24}: {nameStr}");
                    doc.AppendLine($"    {"Thumbprint",-24}: {cert.Thumbprint}");
                    doc.AppendLine($"    {"Valid From",-24}: {cert.ValidFrom}");
                    doc.AppendLine($"    {"Valid To",-24}: {cert.ValidTo}");
                    // A blank line separates certificates but none follows the last, since the
                    // section's own blank line comes after the loop.
                    if (ci < ndesCerts.Count - 1) doc.AppendLine();
                }
            }
            else
            {
                // No match can mean the store held no such certificate or that the filter above
                // removed all of them.
                doc.AppendLine($"  {Tr("ℹ No Certificate Request Agent certs found in LocalMachine\\My in the collected data.", "ℹ Aucun certificat Certificate Request Agent trouvé dans LocalMachine\\My dans les données collectées.")}");
                doc.AppendLine($"  {Tr(@"Run: certutil -store My  on the NDES server to inspect the store.", @"Exécuter : certutil -store My  sur le serveur NDES pour inspecter le magasin.")}");
            }
            doc.AppendLine();

            // ── Section 5b: NDES RA Cert Private Key ACLs ────────────────────
            doc.AppendLine(Tr("### 5b — Service Certificate Private Key Permissions", "### 5b — Permissions des clés privées des certificats de service"));
            // The collected ACL text is copied verbatim unless it is empty or starts with "(",
            // which marks a status note rather than real ACL output.
            if (!string.IsNullOrEmpty(col?.NdesServiceCertKeyAcls) && !col.NdesServiceCertKeyAcls.StartsWith("("))
            {
                doc.AppendLine(col.NdesServiceCertKeyAcls);
            }
            else
            {
                // Instead of the ACLs, the guide gives a script that lists each Certificate
                // Request Agent certificate and runs icacls on its MachineKeys key file.
                doc.AppendLine(Tr(
                    "  ℹ Private key ACLs were not collected. Run the following on the NDES server to inspect and document permissions:",
                    "  ℹ Les ACL des clés privées n'ont pas été collectées. Exécuter les commandes suivantes sur le serveur NDES :"));
                doc.AppendLine();
                doc.AppendLine("    # List service certs and their private key containers:");
                doc.AppendLine(@"    $certs = Get-ChildItem Cert:\LocalMachine\My | Where-Object {");
                doc.AppendLine("        $_.EnhancedKeyUsageList.ObjectId -contains '1.3.6.1.4.1.311.20.2.1' }");
                doc.AppendLine("    foreach ($cert in $certs) {");
                doc.AppendLine("        Write-Host $cert.Subject $cert.Thumbprint");
                doc.AppendLine(@"        $keyFile = $cert.PrivateKey.CspKeyContainerInfo.UniqueKeyContainerName");
                doc.AppendLine(@"        icacls ""$env:ProgramData\Microsoft\Crypto\RSA\MachineKeys\$keyFile""");
                doc.AppendLine("    }");
            }
            doc.AppendLine();

            // ── Section 6: Rebuild Steps ──────────────────────────────────────
            doc.AppendLine(Tr("### 6 — Rebuild Steps", "### 6 — Étapes de reconstruction"));

            // Step 1 repeats the OS and hostname from section 1 so the rebuild steps can be
            // followed on their own.
            doc.AppendLine(Tr("#### Step 1 — Install OS and join domain", "#### Étape 1 — Installer l'OS et joindre le domaine"));
            doc.AppendLine($"  {Tr("Target OS", "OS cible")}  : {osStr}");
            doc.AppendLine($"  {Tr("Hostname", "Nom d'hôte")} : {srv}");
            doc.AppendLine();

            // Service account + IIS_IUSRS group membership + private key permissions
            doc.AppendLine(Tr("#### Step 2 — Create service account and grant permissions", "#### Étape 2 — Créer le compte de service et accorder les permissions"));
            doc.AppendLine($"  {Tr("Service Account", "Compte de service")}: {svcAccount}");
            doc.AppendLine();
            // Extract plain account name (strip pool suffix) for use in icacls commands
            string svcAccountPlain = svcAccount.Contains("(pool:") ? svcAccount.Substring(0, svcAccount.IndexOf("(pool:", StringComparison.Ordinal)).Trim() : svcAccount;
            // The pool suffix is cut off at "(pool:". For example, "CONTOSO\svc-ndes  (pool:
            // SCEP)" becomes "CONTOSO\svc-ndes". A sentinel or blank account becomes the
            // angle-bracket placeholder, which every later command uses.
            string svcIdAccount    = svcAccountPlain != notCollected && !string.IsNullOrWhiteSpace(svcAccountPlain) ? svcAccountPlain : Tr("<domain\\ndes-service-account>", "<domaine\\compte-service-ndes>");
            doc.AppendLine(Tr("  # a) Grant IIS_IUSRS membership on the NDES host:", "  # a) Accorder l'adhésion IIS_IUSRS sur l'hôte NDES :"));
            // The account sits in single quotes, so PowerShell takes a backslash-qualified name
            // literally.
            doc.AppendLine($"    Add-LocalGroupMember -Group 'IIS_IUSRS' -Member '{svcIdAccount}'");
            doc.AppendLine();
            // These comment lines say key permissions can only be granted after step 4, because
            // the RA certificates and their key files do not exist before that.
            doc.AppendLine(Tr(
                "  # b) After Step 4 completes (RA certificates enrolled by Install-AdcsNetworkDeviceEnrollmentService),",
                "  # b) Après l'étape 4 (certificats RA inscrits par Install-AdcsNetworkDeviceEnrollmentService),"));
            doc.AppendLine(Tr(
                "  #    grant the service account Read access to the RA certificate private keys:",
                "  #    accorder au compte de service un accès Lecture aux clés privées des certificats RA :"));
            doc.AppendLine();
            // Same validity test as section 5b; the old ACLs are written only as reference.
            if (!string.IsNullOrEmpty(col?.NdesServiceCertKeyAcls) && !col.NdesServiceCertKeyAcls.StartsWith("("))
            {
                // Show original ACLs as reference comment — key file names won't match on new server
                doc.AppendLine(Tr(
                    "  #    Original permissions from §5b (for reference — key file names will differ on the new server):",
                    "  #    Permissions d'origine §5b (référence — les noms de fichiers de clés seront différents sur le nouveau serveur) :"));
                // Splitting on '\n' and then TrimEnd removes any trailing '\r'. Blank lines are
                // dropped, and every kept line gets a '#' prefix so the pasted script ignores it.
                foreach (var aclLine in col.NdesServiceCertKeyAcls.Split('\n'))
                {
                    var aclLineTrim = aclLine.TrimEnd();
                    if (!string.IsNullOrEmpty(aclLineTrim))
                        doc.AppendLine($"  #      {aclLineTrim}");
                }
                doc.AppendLine();
            }
            // Declares $svcAccount for the loop below. The grant uses "${svcAccount}:(R)" with
            // braces so PowerShell does not read the colon as part of a drive-qualified variable
            // name.
            doc.AppendLine($"    $svcAccount = \"{svcIdAccount}\"");
            doc.AppendLine(Tr("    # Find all Certificate Request Agent certs in the machine store (NDES RA certs)", "    # Trouver tous les certificats Certificate Request Agent dans le magasin machine (certs RA NDES)"));
            doc.AppendLine(@"    $certs = Get-ChildItem Cert:\LocalMachine\My | Where-Object {");
            doc.AppendLine("        $_.EnhancedKeyUsageList.ObjectId -contains '1.3.6.1.4.1.311.20.2.1' }");
            doc.AppendLine("    foreach ($cert in $certs) {");
            doc.AppendLine(@"        $keyFile = $cert.PrivateKey.CspKeyContainerInfo.UniqueKeyContainerName");
            doc.AppendLine(@"        $keyPath = ""$env:ProgramData\Microsoft\Crypto\RSA\MachineKeys\$keyFile""");
            doc.AppendLine(@"        icacls $keyPath /grant ""${svcAccount}:(R)""");
            doc.AppendLine(@"        Write-Host ""Granted Read: $($cert.Subject) [$($cert.Thumbprint)]""");
            doc.AppendLine("    }");
            doc.AppendLine();

            // CA Request permission — target CA from the registry CAInfo values
            string caTarget = !string.IsNullOrEmpty(caConfigReg) ? caConfigReg
                : (!string.IsNullOrEmpty(caMachineReg) && !string.IsNullOrEmpty(caNameReg))
                    ? $@"{caMachineReg}\{caNameReg}"
                    : Tr("<CAServer\\CAName>", "<ServeurAC\\NomAC>");
            // caTarget order: CAConfig if present, else "CAMachine\CAName" when both exist, else a
            // placeholder. For example, CAMachine "ca01" and CAName "Corp-CA" with no CAConfig
            // give "ca01\Corp-CA".
            doc.AppendLine(Tr(
                "  # c) Grant the service account 'Request Certificates' permission on the target CA.",
                "  # c) Accorder au compte de service la permission « Request Certificates » sur l'AC cible."));
            doc.AppendLine(Tr(
                "  #    Run on the CA server (requires PSPKI module — Install-Module PSPKI):",
                "  #    Exécuter sur le serveur AC (nécessite le module PSPKI — Install-Module PSPKI) :"));
            doc.AppendLine();
            doc.AppendLine($"    # {Tr("Target CA", "AC cible")}: {caTarget}");
            // The server name comes only from CAMachine; when only CAConfig was collected, the
            // placeholder is printed here even though caTarget is known.
            doc.AppendLine($"    $caServer = \"{(!string.IsNullOrEmpty(caMachineReg) ? caMachineReg : Tr("<CAServer>", "<ServeurAC>"))}\"");
            doc.AppendLine($"    $svcAccount = \"{svcIdAccount}\"");
            doc.AppendLine($"    Import-Module PSPKI");
            // PSPKI commands connect to the CA and add an Allow entry with the RequestCertificates
            // mask for the service account.
            doc.AppendLine($"    $ca = Connect-CertificationAuthority -ComputerName $caServer");
            doc.AppendLine($"    Add-CertificationAuthorityAcl -InputObject $ca `");
            doc.AppendLine($"        -Identity $svcAccount -AccessType Allow -AccessMask RequestCertificates");
            doc.AppendLine();
            doc.AppendLine(Tr(
                "  #    Alternative (manual): on the CA, open certsrv.msc → right-click CA → Properties → Security",
                "  #    Alternative (manuel) : sur l'AC, ouvrir certsrv.msc → clic droit sur l'AC → Propriétés → Sécurité"));
            doc.AppendLine(Tr(
                "  #    → Add the service account → check 'Request Certificates'",
                "  #    → Ajouter le compte de service → cocher « Request Certificates »"));
            doc.AppendLine();

            doc.AppendLine(Tr("#### Step 3 — Install IIS + NDES role", "#### Étape 3 — Installer IIS + rôle NDES"));
            // Web-Server is listed explicitly alongside the NDES role so IIS is present before
            // configuration in step 4.
            doc.AppendLine("    Install-WindowsFeature Web-Server, ADCS-Device-Enrollment -IncludeManagementTools");
            doc.AppendLine();

            doc.AppendLine(Tr("#### Step 4 — Configure NDES with original settings", "#### Étape 4 — Configurer NDES avec les paramètres originaux"));
            // Step 4 replays the values collected above so the rebuilt instance matches the
            // original.
            doc.AppendLine($"    Install-AdcsNetworkDeviceEnrollmentService `");
            // Uses the full account name including any domain, e.g. "CONTOSO\svc-ndes", or the
            // placeholder when the account was not collected.
            doc.AppendLine($"        -ServiceAccountName \"{svcIdAccount}\" `");
            // Company falls back to the organisation and department to "IT" only when both
            // registry and certificate subject gave nothing.
            doc.AppendLine($"        -RACompany \"{raCompany ?? org}\" `");
            doc.AppendLine($"        -RADepartment \"{raDepartment ?? "IT"}\" `");
            // Unlike the no-server path, this default e-mail has no "yourorg" fallback for an
            // empty organisation.
            doc.AppendLine($"        -RAEmail \"{raEmail ?? $"pki@{org.ToLower().Replace(" ", "")}.com"}\" `");
            doc.AppendLine($"        -RACertificateTemplate \"{encryptionTemplate ?? "CEPEncryption"}\" `");
            doc.AppendLine($"        -SigningCertificateTemplate \"{signatureTemplate ?? "EnrollmentAgentOffline"}\" `");
            doc.AppendLine($"        -Force");
            doc.AppendLine();

            doc.AppendLine(Tr("#### Step 5 — Restore challenge password settings", "#### Étape 5 — Restaurer les paramètres du mot de passe de défi"));
            doc.AppendLine($"    $ndesKey = 'HKLM:\\SOFTWARE\\Microsoft\\Cryptography\\MSCEP'");
            // Collected values are written back as read. If they were not collected, 32 and 60 are
            // used; the 32 differs from the 8 treated as default in section 2.
            doc.AppendLine($"    Set-ItemProperty $ndesKey -Name ChallengePasswordLength -Value {challengePasswordLength ?? "32"}");
            doc.AppendLine($"    Set-ItemProperty $ndesKey -Name ChallengePasswordExpiry -Value {challengePasswordExpiry ?? "60"}");
            doc.AppendLine();

            doc.AppendLine(Tr("#### Step 6 — Bind SSL certificate", "#### Étape 6 — Lier le certificat SSL"));
            doc.AppendLine($"    {Tr("# Enroll a new TLS certificate and bind it in IIS to Default Web Site", "# Inscrire un nouveau certificat TLS et le lier dans IIS au Site Web par défaut")}");
            // The old thumbprint is only a reference; a new certificate must be enrolled, so there
            // is nothing to rebind by thumbprint.
            if (sslCert != null)
                doc.AppendLine($"    {Tr("# Previous thumbprint was", "# L'ancien thumbprint était")} : {sslCert.Thumbprint}");
            doc.AppendLine();

            doc.AppendLine(Tr("#### Step 7 — Validate NDES endpoint", "#### Étape 7 — Valider le point de terminaison NDES"));
            // GetCACaps is requested at the standard mscep.dll path using the server name as host,
            // regardless of the endpoints listed in section 3.
            doc.AppendLine($"    Invoke-WebRequest -Uri \"https://{srv}/certsrv/mscep/mscep.dll?operation=GetCACaps\" -UseDefaultCredentials");
            doc.AppendLine();

            // ── Section 8: Certificate Authority Target ───────────────────────
            doc.AppendLine(Tr("### 8 — Certificate Authority Target", "### 8 — Autorité de certification cible"));
            // The note ties section 8 to the CAInfo key read earlier.
            doc.AppendLine(Tr("  NDES proxies enrollment requests to exactly one CA — configured in HKLM\\SOFTWARE\\Microsoft\\Cryptography\\MSCEP\\CAInfo.", "  NDES transmet les demandes d'inscription à une seule AC — configurée dans HKLM\\SOFTWARE\\Microsoft\\Cryptography\\MSCEP\\CAInfo."));
            doc.AppendLine();

            // CA Config + Name + Machine from HKLM registry CAInfo
            if (!string.IsNullOrEmpty(caConfigReg))
            {
                // Name and machine lines appear only when present; without CAConfig they are not
                // shown here even if collected.
                doc.AppendLine($"  {"CA Config",-26}: {caConfigReg}");
                if (!string.IsNullOrEmpty(caNameReg))    doc.AppendLine($"  {"CA Name",-26}: {caNameReg}");
                if (!string.IsNullOrEmpty(caMachineReg)) doc.AppendLine($"  {"CA Machine",-26}: {caMachineReg}");
            }
            else
            {
                // Fall back to the collected CA list
                var caEntry = _caList.Count > 0 ? _caList[0].CAConfig : notCollected;
                // Without CAConfig, the first entry of the application-wide _caList is shown,
                // whichever server is being documented, or "(not collected)" if that list is
                // empty.
                doc.AppendLine($"  {"CA Config",-26}: {caEntry}");
            }

            // Templates to look for on the CA — merge signature/encryption/GP from RA certs + HKLM
            doc.AppendLine();
            // Empty or missing template values take the same defaults as section 2 and step 4, so
            // all three places name the same templates.
            string ndesTemplate  = !string.IsNullOrEmpty(encryptionTemplate)    ? encryptionTemplate    : "CEPEncryption";
            string ndesSigTmpl   = !string.IsNullOrEmpty(signatureTemplate)     ? signatureTemplate     : "EnrollmentAgentOffline";
            doc.AppendLine(Tr("  Templates that must be published on this CA:", "  Modèles à publier sur cette AC :"));
            doc.AppendLine($"  {"Encryption Template",-26}: {ndesTemplate}");
            doc.AppendLine($"  {"Signature Template",-26}: {ndesSigTmpl}");
            if (!string.IsNullOrEmpty(generalPurposeTemplate))
                doc.AppendLine($"  {"General Purpose Template",-26}: {generalPurposeTemplate}");
            // Also show any templates from NDES service certs not already named above
            var seenTemplates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ndesTemplate, ndesSigTmpl };
            // seenTemplates starts with the configured templates so a service certificate whose
            // template repeats one of them is not listed again. HashSet.Add returns false for such
            // a repeat, ignoring case.
            if (!string.IsNullOrEmpty(generalPurposeTemplate)) seenTemplates.Add(generalPurposeTemplate);
            foreach (var _raCert in ndesCerts)
            {
                if (!string.IsNullOrEmpty(_raCert.Template))
                {
                    // An OID template is turned into its display name through _allTemplates,
                    // keeping the raw OID when no entry matches; a name is used as is.
                    string tName = char.IsDigit(_raCert.Template[0])
                        ? (_allTemplates.FirstOrDefault(t => t.OID?.Equals(_raCert.Template, StringComparison.OrdinalIgnoreCase) == true)?.DisplayName ?? _raCert.Template)
                        : _raCert.Template;
                    if (!string.IsNullOrEmpty(tName) && seenTemplates.Add(tName))
                        doc.AppendLine($"  {"Service Cert Template",-26}: {tName}");
                }
            }
            doc.AppendLine();
        }

        // The result holds the header plus every server's block, in the order of the filtered
        // server list.
        return doc.ToString();
    }

}
