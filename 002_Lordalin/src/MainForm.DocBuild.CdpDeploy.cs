/*
 * Produces a text guide, in English or French, for rebuilding CRL Distribution Point (CDP) web
 * servers, using collected server data, health-scan results and the CA list. It loads the server
 * collections, picks the servers with the CDP role, sorts them and optionally filters them. With
 * no server left, it writes only generic rebuild commands and returns. Otherwise it merges CDP
 * URLs per CA from health data and the CAs' collected registry values. It then writes identity,
 * IIS, URL, certificate and rebuild sections for each server, and ends with a CA CRL-configuration
 * section. `_caList` and `_healthData` are only read here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ---- Doc Build sub-methods ----

        private string DocBuild_CdpDeploy(string org, string date, bool fr, string? serverFilter = "")
        {
            // Picks the French text only when `fr` is set and a French string is given, so an
            // empty French argument falls back to English.
            var hqp = (string en, string frVal) => (fr && !string.IsNullOrEmpty(frVal)) ? frVal : en;
            var sb = new StringBuilder();
            // A null result becomes an empty case-insensitive dictionary, so the later
            // `TryGetValue` and `foreach` over `sc` need no null checks.
            var sc = BuildServerCollections() ?? new Dictionary<string, ServerCollectionData>(StringComparer.OrdinalIgnoreCase);
            string na = hqp("(not collected)", "(non collecté)");
            // The collected data `sc` is passed along with the role name "CDP"; the result is used
            // as a mutable list of host names.
            var cdpServers = GetDocServersForRole("", "CDP", sc);
            // Sorting makes the output order stable and makes `cdpServers[0]` in the CA section
            // the alphabetically first server.
            cdpServers.Sort(StringComparer.OrdinalIgnoreCase);
            // A null or blank filter keeps every server; otherwise it keeps case-insensitive
            // substring matches, e.g. filter "cdp" keeps "CDP01" and "web-cdp2" but drops "PKI01".
            if (!string.IsNullOrWhiteSpace(serverFilter))
                cdpServers = cdpServers.Where(s => s.Contains(serverFilter, StringComparison.OrdinalIgnoreCase)).ToList();

            sb.AppendLine(hqp("# CRL Distribution Point (CDP) Disaster Recovery Rebuild Guide", "# Guide de reconstruction du Point de distribution des LRC (CDP) après sinistre"));
            sb.AppendLine($"{hqp("Organization", "Organisation")}: {org}   |   {hqp("Generated", "Généré le")}: {date}");
            sb.AppendLine();
            sb.AppendLine(hqp("⚠ This document is generated from live environment data. Every value shown was read directly from the CDP server or collected CA data. Use it verbatim to recreate this CDP instance after a disaster. Values marked \"(not collected)\" must be verified before use.", "⚠ Ce document est généré à partir des données réelles collectées sur le serveur CDP ou les AC. Utilisez-le pour recréer l'instance CDP à l'identique après un sinistre. Les valeurs marquées « (non collecté) » doivent être vérifiées."));
            sb.AppendLine();

            // This branch also runs when the filter removed every server, and it returns early, so
            // the final CA CRL section is never written in that case.
            if (cdpServers.Count == 0)
            {
                sb.AppendLine(hqp("ℹ No CDP servers are configured. Add a server with role CDP in Operations > Servers.", "ℹ Aucun serveur CDP configuré. Ajoutez un serveur avec le rôle CDP dans Opérations > Serveurs."));
                sb.AppendLine();

                // Fall back to listing CDP URLs from CA data
                if (_caList.Count > 0 || _healthData.Count > 0)
                {
                    sb.AppendLine(hqp("## CDP URLs Configured on CAs", "## URL CDP configurées sur les AC"));
                    sb.AppendLine(hqp("The following CDP URLs are embedded in issued certificates:", "Les URL CDP suivantes sont intégrées dans les certificats émis :"));
                    foreach (var h in _healthData)
                    {
                        // The "http" prefix test keeps both http and https URLs and drops LDAP or
                        // file entries.
                        foreach (var u in h.CDPUrls.Where(u => u.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                            sb.AppendLine($"  • {h.CAName}: {u.Url}");
                    }
                    // `All` returns true on an empty `_healthData`, so the notice also appears
                    // when only `_caList` has entries.
                    if (_healthData.All(h => h.CDPUrls.Count == 0))
                        sb.AppendLine(hqp("  ℹ No CDP URLs found in health data. Run a health scan to populate.", "  ℹ Aucune URL CDP trouvée dans les données de santé. Lancez une vérification."));
                    sb.AppendLine();
                    sb.AppendLine(hqp("## Quick Rebuild Reference", "## Référence de reconstruction rapide"));
                    sb.AppendLine(hqp("### Install IIS (on a dedicated server)", "### Installer IIS (sur un serveur dédié)"));
                    sb.AppendLine("    Install-WindowsFeature Web-Server -IncludeManagementTools");
                    sb.AppendLine();
                    sb.AppendLine(hqp("### Create the CRL share folder", "### Créer le dossier de partage LRC"));
                    sb.AppendLine("    New-Item -Path C:\\CertEnroll -ItemType Directory -Force");
                    sb.AppendLine($"    # {hqp("Grant CA computer accounts Full Control on this folder", "Accorder le contrôle total aux comptes ordinateur des AC sur ce dossier")}");
                    sb.AppendLine();
                    sb.AppendLine(hqp("### Create IIS virtual directory", "### Créer le répertoire virtuel IIS"));
                    sb.AppendLine("    New-WebVirtualDirectory -Site 'Default Web Site' -Name 'CertEnroll' -PhysicalPath 'C:\\CertEnroll'");
                    sb.AppendLine("    Set-WebConfigurationProperty -Filter /system.webServer/directoryBrowse -Name enabled -Value True");
                    sb.AppendLine($"    # {hqp("Enable double escaping for delta CRL names", "Activer le double échappement pour les noms de LRC delta")}");
                    sb.AppendLine("    Set-WebConfigurationProperty -Filter 'system.webServer/security/requestFiltering' -Name allowDoubleEscaping -Value True");
                }
                return sb.ToString();
            }

            // Build per-CA CDP URL mapping from health data and CA config
            var cdpUrlsByServer = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Keys are CA names compared case-insensitively, while `List.Contains` compares URLs
            // case-sensitively, so URLs that differ only in case are both kept.
            foreach (var h in _healthData)
            {
                foreach (var u in h.CDPUrls.Where(u => u.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                {
                    if (!cdpUrlsByServer.ContainsKey(h.CAName)) cdpUrlsByServer[h.CAName] = new List<string>();
                    if (!cdpUrlsByServer[h.CAName].Contains(u.Url)) cdpUrlsByServer[h.CAName].Add(u.Url);
                }
            }
            // Supplement with server-side CA config
            foreach (var kv in sc)
            {
                var data = kv.Value;
                // Each subkey name under CertSvc\Configuration in a server's collected registry
                // data is treated as a CA name and used as the key in `cdpUrlsByServer`.
                foreach (var caName in data.RegSubKeyNames(@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration"))
                {
                    foreach (var cdpEntry in data.RegMultiStr(
                        $@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration\{caName}", "CRLPublicationURLs"))
                    {
                        var idx = cdpEntry.IndexOf(':');
                        var url = idx >= 0 ? cdpEntry[(idx + 1)..] : cdpEntry;
                        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            // Because the dictionary ignores case, registry URLs merge into the
                            // same list as health-data URLs for a CA whose name differs only in
                            // case.
                            if (!cdpUrlsByServer.ContainsKey(caName)) cdpUrlsByServer[caName] = new List<string>();
                            if (!cdpUrlsByServer[caName].Contains(url)) cdpUrlsByServer[caName].Add(url);
                        }
                    }
                }
            }

            foreach (var serverName in cdpServers)
            {
                // `data` stays null for a server missing from the collections; every later use
                // goes through `?.` or a null check, and missing values print as "(not
                // collected)".
                sc.TryGetValue(serverName, out var data);
                string os = data != null && !string.IsNullOrEmpty(data.OsProductName) ? $"{data.OsProductName} {data.OsDisplayVersion} (build {data.OsBuildNumber})".Trim() : na;

                // IIS virtual directories — scan web.config files for CDP-related paths
                var virtualDirs = new List<string>();
                if (data?.WebConfigFiles != null)
                {
                    foreach (var kvp in data.WebConfigFiles)
                    {
                        // A web.config key is kept as a CDP path if it contains "CertEnroll",
                        // "CDP" or "crl" in any case; keys are listed in dictionary order.
                        if (kvp.Key.Contains("CertEnroll", StringComparison.OrdinalIgnoreCase) ||
                            kvp.Key.Contains("CDP", StringComparison.OrdinalIgnoreCase) ||
                            kvp.Key.Contains("crl", StringComparison.OrdinalIgnoreCase))
                            virtualDirs.Add(kvp.Key);
                    }
                }

                // Get SSL binding certificate from IIS, falling back to a TLS probe
                CertificateEntry? sslCert = null;
                IisService.IisServerInfo? iisInfo = null;
                // Any failure of the IIS query is swallowed, leaving `iisInfo` null, so the server
                // still gets a section.
                try { iisInfo = IisService.GetInfo(serverName); } catch { }
                string? httpsThumb = null;
                // When `iisInfo` is null, `iisInfo?.Error` is also null and this test passes, but
                // the `?.` chain then leaves `httpsThumb` null. Otherwise the first non-empty
                // https thumbprint across all sites is taken.
                if (iisInfo?.Error == null)
                    httpsThumb = iisInfo?.Sites.SelectMany(s => s.Bindings).Where(b => b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase)).Select(b => b.CertThumbprint).FirstOrDefault(t => !string.IsNullOrEmpty(t));
                if (!string.IsNullOrEmpty(httpsThumb))
                {
                    // Spaces are stripped from the IIS thumbprint before the case-insensitive
                    // match against the collected certificate entries.
                    if (data?.CertificateEntries != null)
                        sslCert = data.CertificateEntries.FirstOrDefault(e => e.Thumbprint.Equals(httpsThumb.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
                }
                // When no https binding exists or no collected certificate matches it, the
                // certificate comes from a TLS probe on port 443.
                if (sslCert == null)
                    sslCert = TryGetCertFromTls(serverName, 443);

                // Bindings
                var bindings = new List<string>();
                if (iisInfo?.Error == null) { if (iisInfo is not null)
                        foreach (var site in iisInfo.Sites)
                            foreach (var b in site.Bindings)
                                if (b.Protocol.Equals("http", StringComparison.OrdinalIgnoreCase) || b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
                                {
                                    var parts = b.BindingInformation.Split(':');
                                    string host = parts.Length >= 3 && !string.IsNullOrEmpty(parts[2]) ? parts[2] : serverName;
                                    // When fewer than two parts exist, the default port for the
                                    // protocol is used. The "https" test here is case-sensitive,
                                    // unlike the filter above.
                                    string port = parts.Length >= 2 ? parts[1] : (b.Protocol == "https" ? "443" : "80");
                                    bindings.Add($"{b.Protocol}://{host}:{port}");
                                }
                }
                // Collected default-site bindings are used only when the live IIS query produced
                // no http or https binding.
                if (bindings.Count == 0 && data?.IisDefaultSiteBindings != null)
                    bindings.AddRange(data.IisDefaultSiteBindings);

                sb.AppendLine("═══════════════════════════════════════════════════════════════════");
                sb.AppendLine($"{hqp("## CDP Server", "## Serveur CDP")}: {serverName}");
                sb.AppendLine("═══════════════════════════════════════════════════════════════════");
                sb.AppendLine();

                sb.AppendLine(hqp("### 1 — Server Identity", "### 1 — Identité du serveur"));
                sb.AppendLine($"  {"Hostname",-28}: {serverName}");
                sb.AppendLine($"  {"OS",-28}: {os}");
                // Three outcomes: "Yes" when collected data says IIS is installed, "(not
                // collected)" when there is no data, and "No" otherwise.
                sb.AppendLine($"  {"IIS Installed",-28}: {(data?.IisInstalled == true ? hqp("Yes", "Oui") : (data == null ? na : hqp("No", "Non")))}");
                if (bindings.Count > 0)
                {
                    // The first binding goes on the labelled line; the rest follow on lines padded
                    // so they align under it.
                    sb.AppendLine($"  {"IIS Bindings",-28}: {bindings[0]}");
                    for (int bi = 1; bi < bindings.Count; bi++)
                        sb.AppendLine($"  {"",-28}  {bindings[bi]}");
                }
                sb.AppendLine();

                sb.AppendLine(hqp("### 2 — IIS Virtual Directories (CDP paths)", "### 2 — Répertoires virtuels IIS (chemins CDP)"));
                // With no matching web.config key, the default name is printed with a note to
                // verify it.
                if (virtualDirs.Count > 0)
                {
                    foreach (var vd in virtualDirs)
                        sb.AppendLine($"  • {vd}");
                }
                else
                {
                    sb.AppendLine($"  {hqp("• CertEnroll (default name — verify in IIS Manager)", "• CertEnroll (nom par défaut — vérifier dans le Gestionnaire IIS)")}");
                }
                sb.AppendLine();

                sb.AppendLine(hqp("### 3 — CDP URLs Configured on CAs", "### 3 — URL CDP configurées sur les AC"));
                bool cdpFound = false;
                // Lists only the URLs whose text contains this server's name, from any CA.
                foreach (var kvp in cdpUrlsByServer)
                {
                    string caName = kvp.Key;
                    foreach (var url in kvp.Value)
                    {
                        if (url.Contains(serverName, StringComparison.OrdinalIgnoreCase))
                        {
                            sb.AppendLine($"  {caName}: {url}");
                            cdpFound = true;
                        }
                    }
                }
                // When no URL names this server, every CA's URLs are listed instead, so the
                // section is empty only when no URL was found at all.
                if (!cdpFound)
                {
                    foreach (var kvp in cdpUrlsByServer)
                    {
                        string caName = kvp.Key;
                        foreach (var url in kvp.Value)
                            sb.AppendLine($"  {caName}: {url}");
                    }
                    if (cdpUrlsByServer.Count == 0)
                        sb.AppendLine($"  {hqp("ℹ No CDP URLs found in collected CA data. Run a health scan.", "ℹ Aucune URL CDP trouvée dans les données collectées. Lancez une vérification.")}");
                }
                sb.AppendLine();

                sb.AppendLine(hqp("### 4 — SSL Certificate", "### 4 — Certificat SSL"));
                sb.AppendLine(hqp("  ℹ Note: CDP servers typically use HTTP only (port 80), not HTTPS,", "  ℹ Note : les serveurs CDP utilisent généralement HTTP uniquement (port 80), pas HTTPS,"));
                sb.AppendLine(hqp("  because HTTPS requires certificate validation which creates a circular dependency.", "  car HTTPS nécessite une validation du certificat qui crée une dépendance circulaire."));
                // Certificate details are printed only when one was found; otherwise the section
                // holds only the HTTP note.
                if (sslCert != null)
                {
                    sb.AppendLine($"  {"Thumbprint",-24}: {sslCert.Thumbprint}");
                    sb.AppendLine($"  {"Subject",-24}: {sslCert.Subject}");
                    sb.AppendLine($"  {"Issuer",-24}: {sslCert.Issuer}");
                    sb.AppendLine($"  {"Valid To",-24}: {sslCert.ValidTo}");
                    if (!string.IsNullOrEmpty(sslCert.Template))
                        sb.AppendLine($"  {"Template",-24}: {sslCert.Template}");
                }
                sb.AppendLine();

                sb.AppendLine(hqp("### 5 — Rebuild Steps", "### 5 — Étapes de reconstruction"));

                sb.AppendLine(hqp("#### Step 1 — Install OS and join domain", "#### Étape 1 — Installer l'OS et joindre le domaine"));
                sb.AppendLine($"  {hqp("Target OS", "OS cible")} : {os}  |  {hqp("Hostname", "Hôte")} : {serverName}");
                sb.AppendLine();

                sb.AppendLine(hqp("#### Step 2 — Install IIS", "#### Étape 2 — Installer IIS"));
                sb.AppendLine("    Install-WindowsFeature Web-Server -IncludeManagementTools");
                sb.AppendLine();

                sb.AppendLine(hqp("#### Step 3 — Create CRL folder and set permissions", "#### Étape 3 — Créer le dossier LRC et définir les permissions"));
                sb.AppendLine("    New-Item -Path C:\\CertEnroll -ItemType Directory -Force");
                sb.AppendLine($"    # {hqp("Grant CA computer accounts Full Control so they can publish CRLs remotely", "Accorder le contrôle total aux comptes ordinateur des AC pour la publication distante des LRC")}");
                // One comment line per known CA server, naming the machine accounts that need Full
                // Control on the folder.
                foreach (var ca in _caList)
                    sb.AppendLine($"    # {hqp("CA server", "Serveur AC")}: {ca.ServerName}");
                sb.AppendLine();

                sb.AppendLine(hqp("#### Step 4 — Create IIS virtual directory", "#### Étape 4 — Créer le répertoire virtuel IIS"));
                // The virtual directory name is the last path segment of the first matching
                // web.config key (site name plus application path), for example
                // "Default Web Site/CertEnroll" gives "CertEnroll". With no match the default
                // "CertEnroll" is used.
                string vdirName = virtualDirs.Count > 0
                    ? virtualDirs[0].Replace('\\', '/').Split('/').LastOrDefault() ?? "CertEnroll"
                    : "CertEnroll";
                sb.AppendLine($"    New-WebVirtualDirectory -Site 'Default Web Site' -Name '{vdirName}' -PhysicalPath 'C:\\CertEnroll'");
                sb.AppendLine($"    # {hqp("Enable directory browsing (required for .crl file download)", "Activer la navigation dans les répertoires (requis pour le téléchargement des fichiers .crl)")}");
                sb.AppendLine("    Set-WebConfigurationProperty -Filter /system.webServer/directoryBrowse -Name enabled -Value True");
                sb.AppendLine($"    # {hqp("Allow double escaping (required for delta CRL file names with '+')", "Autoriser le double échappement (requis pour les noms de LRC delta avec '+')")}");
                sb.AppendLine("    Set-WebConfigurationProperty -Filter 'system.webServer/security/requestFiltering' -Name allowDoubleEscaping -Value True");
                sb.AppendLine();

                sb.AppendLine(hqp("#### Step 5 — Publish CRLs from each CA", "#### Étape 5 — Publier les LRC depuis chaque AC"));
                // One `certutil -crl` command per CA, each followed by a copy target on this CDP
                // server's CertEnroll share.
                foreach (var ca in _caList)
                {
                    sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -crl");
                    sb.AppendLine($"    # {hqp("Then copy the .crl files to", "Puis copier les fichiers .crl vers")} \\\\{serverName}\\CertEnroll\\");
                }
                // With no CAs known, a placeholder config string keeps the step usable.
                if (_caList.Count == 0)
                {
                    sb.AppendLine("    certutil -config \"<Server\\CAName>\" -crl");
                    sb.AppendLine($"    # {hqp("Then copy the .crl files to", "Puis copier les fichiers .crl vers")} \\\\{serverName}\\CertEnroll\\");
                }
                sb.AppendLine();

                sb.AppendLine(hqp("#### Step 6 — Verify CRL accessibility", "#### Étape 6 — Vérifier l'accessibilité des LRC"));
                // Lists every collected URL for every CA, not only those naming this server, one
                // verify command each.
                foreach (var kvp in cdpUrlsByServer)
                {
                    foreach (var url in kvp.Value)
                        sb.AppendLine($"    certutil -f -urlfetch -verify <cert.cer>  # {hqp("CDP URL", "URL CDP")}: {url}");
                }
                if (cdpUrlsByServer.Count == 0)
                    sb.AppendLine("    certutil -f -urlfetch -verify <cert.cer>");
                sb.AppendLine();
            }

            // CA CRL config section
            if (_caList.Count > 0)
            {
                // Written once after all per-server sections, and only when CAs are known. The
                // commands read the current publication URLs and then add one pointing at the
                // rebuilt CDP host.
                sb.AppendLine(hqp("## Certificate Authority — CRL Configuration", "## Autorité de certification — Configuration LRC"));
                sb.AppendLine(hqp("To reconfigure the CDP extension on each CA after the CDP server is rebuilt:", "Pour reconfigurer l'extension CDP sur chaque AC après la reconstruction du serveur CDP :"));
                foreach (var ca in _caList)
                {
                    sb.AppendLine($"  {ca.CAName}  ({ca.CAConfig})");
                    sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -getreg CA\\CRLPublicationURLs");
                    // The new publication URL always points at the first CDP server in sorted
                    // order, or a placeholder when the filter left none. The leading "+" appends
                    // the entry to the existing ones; flag 2 puts it in the CDP extension of
                    // issued certificates, and %3%8%9 are the CA's name variables.
                    sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -setreg CA\\CRLPublicationURLs \"+2:http://{(cdpServers.Count > 0 ? cdpServers[0] : "<CDP_Host>")}/CertEnroll/%3%8%9.crl\"");
                    // The CA service is restarted so it reads the changed registry value.
                    sb.AppendLine($"    net stop certsvc && net start certsvc");
                }
            }

            // The guide is always returned as one string; this method writes nothing to disk or
            // the UI.
            return sb.ToString();
        }
    }
}
