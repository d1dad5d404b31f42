/*
 * Builds the text of PKI documentation pages, headings marked with '#', from data the application
 * has already gathered. GetDocContentFr picks a builder from a topic key and always asks for the
 * French text. Some topics also pass a _currentDoc* field that names one CA, server, template or
 * task. DocBuild_CaDeployment writes a rebuild guide for each CA by merging three sources: the CA
 * list, the health-check results and the registry collected from the CA's server.
 * GetDocServersForRole joins the servers whose configured roles include a role with the servers
 * whose collected web.config paths contain an application prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using ClosedXML.Excel;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── Documentation — generation de documents depuis les donnees collectees ──

        private string GetDocContentFr(string key)
        {
            // A blank or whitespace-only OrgName setting falls back to the French placeholder; the
            // setting is read a second time to return its value.
            string org   = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgName", ""))
                           ? AuditService.GetAppKv("OrgName", "") : "Votre organisation";
            // Local date in ISO form, for example "2024-03-05", stamped in each document's header.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Every builder gets fr = true. Topics scoped to one target also get the matching
            // _currentDoc* field, which must be set before this call. An unrecognised key returns
            // a short placeholder page and does not throw.
            return key switch
            {
                "ca_deployment"    => DocBuild_CaDeployment(org, today, true, _currentDocCaName),
                "cep_ces"          => DocBuild_CepCes(org, today, true),
                "cews_deploy"      => DocBuild_CewsDeploy(org, today, true, _currentDocCewsServer),
                "ceps_deploy"      => DocBuild_CepsDeploy(org, today, true, _currentDocCepsServer),
                "cdp_deploy"       => DocBuild_CdpDeploy(org, today, true, _currentDocCdpServer),
                "ndes_deploy"      => DocBuild_NdesDeploy(org, today, true, _currentDocNdesServer),
                "cawe_deploy"      => DocBuild_CaweDeploy(org, today, true),
                "template_deploy"  => DocBuild_TemplateDeploy(org, today, true, _currentDocTmplName),
                "ocsp_deploy"      => DocBuild_OcspDeploy(org, today, true, _currentDocOcspServer),
                "pki_maintenance"  => DocBuild_PkiMaintenance(org, today, true, _currentDocMaintTask),
                "pki_security"     => DocBuild_PkiSecurity(org, today, true),
                "pki_technical"    => DocBuild_PkiTechnical(org, today, true),
                "pki_usage"        => DocBuild_PkiUsage(org, today, true),
                "pki_pqc"          => DocBuild_PqcRoadmap(org, today, true),
                "pki_cert_request" => DocBuild_CertRequest(org, today, true),
                "offline_access"   => DocBuild_OfflineAccess(org, today, true),
                "cp_policy"        => DocBuild_CpPolicy(org, today, true),
                "cps_statement"    => DocBuild_CpsStatement(org, today, true),
                "dr_overview"      => DocBuild_DrOverview(org, today, true),
                "dr_checklist"     => DocBuild_DrChecklist(org, today, true),
                "dr_comms"         => DocBuild_DrComms(org, today, true),
                _                  => "# Documentation\nAucun contenu disponible pour ce sujet.",
            };
        }

        /// <summary>
        /// Retourne les serveurs où un rôle est confirmé, en cherchant d'abord dans la configuration des serveurs PKI (confirmation manuelle),
        /// puis en complétant avec la détection automatique par collecteur (appPrefix).
        /// </summary>
        private List<string> GetDocServersForRole(string appPrefix, string registeredRole,
            Dictionary<string, ServerCollectionData> colls)
        {
            // Manually configured PKI servers keyed by server name; the result set ignores case,
            // so "PKI01" and "pki01" count once.
            var pkiServers = AppSettings.LoadPkiServers();
            var set        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Confirmation manuelle : les rôles du serveur contiennent le rôle
            foreach (var kv in pkiServers)
                if (AppSettings.HasRole(kv.Value, registeredRole))
                    set.Add(kv.Key);

            // 2. Détection automatique : serveurs dont un segment de chemin de l'application contient appPrefix
            if (!string.IsNullOrEmpty(appPrefix))
                foreach (var (name, coll) in colls)
                    if (coll.WebConfigFiles?.Keys.Any(k =>
                            k.Replace('\\', '/').Split('/')
                             .Any(seg => seg.IndexOf(appPrefix, StringComparison.OrdinalIgnoreCase) >= 0)) == true)
                        set.Add(name);

            // Sorted with the default string comparer, so the two detection passes yield one
            // ordered list without duplicates.
            return [.. set.OrderBy(s => s)];
        }

        /// <summary>
        /// CA rebuild guide for one CA (caName; blank = every known CA): identity, CA certificate,
        /// the CertSvc configuration collected from its server, publication URLs, published
        /// templates and the restore steps with the collected values filled in.
        /// </summary>
        private string DocBuild_CaDeployment(string org, string date, bool fr, string caName = "")
        {
            // Local selector between the English and French text of each line; with fr true the
            // French argument is always used.
            string T(string en, string frText) => fr ? frText : en;
            var sb = new System.Text.StringBuilder();
            // A null result from BuildServerCollections becomes an empty case-insensitive map, so
            // every later lookup simply finds no data.
            var sc = BuildServerCollections() ?? new Dictionary<string, ServerCollectionData>(StringComparer.OrdinalIgnoreCase);
            // Marker for a missing value. Step 4 compares against it to skip settings that were
            // never collected.
            string na = T("(not collected)", "(non collecté)");

            sb.AppendLine(T("# Certificate Authority (CA) Disaster Recovery Rebuild Guide", "# Guide de reconstruction de l'autorité de certification (AC) après sinistre"));
            sb.AppendLine($"{T("Organization", "Organisation")}: {org}   |   {T("Generated", "Généré le")}: {date}");
            sb.AppendLine();
            // The warning tells readers that values shown as the marker must be checked before
            // use.
            sb.AppendLine(T("⚠ This document is generated from live environment data. Every value shown was read from the CA, its health check or its server's collected registry. Values marked \"(not collected)\" must be verified before use.",
                            "⚠ Ce document est généré à partir des données réelles lues sur l'AC, sa vérification de santé ou le registre collecté sur son serveur. Les valeurs marquées « (non collecté) » doivent être vérifiées avant utilisation."));
            sb.AppendLine();

            // CAs from the CA list and the health results, one entry per CA name.
            var names = _caList.Select(c => c.CAName).Concat(_healthData.Select(h => h.CAName))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Where(n => string.IsNullOrWhiteSpace(caName) || string.Equals(n, caName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            // With no matching CA, only the header and an explanatory notice are returned. This
            // also happens when caName matches no known CA.
            if (names.Count == 0)
            {
                sb.AppendLine(T("ℹ No CA data is available. Discover the CAs in the Health View, then generate this guide again.",
                                "ℹ Aucune donnée d'AC disponible. Découvrez les AC dans la vue Santé, puis générez à nouveau ce guide."));
                return sb.ToString();
            }

            // One section per distinct CA name, in case-insensitive alphabetical order.
            foreach (var name in names)
            {
                // Either lookup may be null when a CA appears in only one of the two sources;
                // every later access guards for that.
                var ca = _caList.FirstOrDefault(c => string.Equals(c.CAName, name, StringComparison.OrdinalIgnoreCase));
                var h  = _healthData.FirstOrDefault(x => string.Equals(x.CAName, name, StringComparison.OrdinalIgnoreCase));
                // A non-empty server name from the CA list wins over the health record; otherwise
                // the result is an empty string.
                string server = ca?.ServerName is { Length: > 0 } s1 ? s1 : h?.ServerName ?? "";
                // When neither source gives a configuration string, one is built as server\name.
                // For example, "SRV1" and "RootCA" give "SRV1\RootCA", which the certutil -config
                // commands then use.
                string config = ca?.CAConfig is { Length: > 0 } c1 ? c1 : h?.CAConfig ?? (server + "\\" + name);
                var data = TryGetCollectionData(sc, server);
                // Registry path of this CA's CertSvc configuration. Reg returns the marker when no
                // collection data exists or the value is absent.
                string cfgKey = @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration\" + name;
                string Reg(string val) => data?.RegStr(cfgKey, val) ?? na;

                sb.AppendLine($"## {name}");
                sb.AppendLine($"  {T("Configuration string", "Chaîne de configuration")} : {config}");
                sb.AppendLine($"  {T("Server", "Serveur")}               : {(server.Length > 0 ? server : na)}");
                // The OS line is written only when the collected data has a product name.
                if (data != null && !string.IsNullOrEmpty(data.OsProductName))
                    sb.AppendLine($"  {T("Operating system", "Système d'exploitation")}     : {data.OsProductName} {data.OsDisplayVersion} (build {data.OsBuildNumber})".TrimEnd());
                if (h != null)
                {
                    sb.AppendLine($"  {T("CA certificate subject", "Sujet du certificat AC")} : {(h.CACertSubject.Length > 0 ? h.CACertSubject : na)}");
                    sb.AppendLine($"  {T("Issued by", "Émis par")}            : {(h.CACertIssuer.Length > 0 ? h.CACertIssuer : na)}");
                    // A missing validity date is shown as "?" and not as the marker.
                    sb.AppendLine($"  {T("Valid", "Validité")}                : {h.CACertNotBefore?.ToString("yyyy-MM-dd") ?? "?"} → {h.CACertNotAfter?.ToString("yyyy-MM-dd") ?? "?"}");
                    sb.AppendLine($"  {T("Service status", "État du service")}       : {h.ServiceStatus}");
                }
                sb.AppendLine();

                // CAType: 0 Enterprise Root, 1 Enterprise Subordinate, 3 Standalone Root, 4 Standalone Subordinate.
                string caTypeRaw = Reg("CAType");
                // Registry values 0, 1, 3 and 4 map to the Install-AdcsCertificationAuthority
                // names. Anything else, including the marker, a value of 2 or a missing value,
                // falls back on the health flag: IsRootCA true gives EnterpriseRootCa, otherwise
                // EnterpriseSubordinateCa.
                string caType = caTypeRaw switch
                {
                    "0" => "EnterpriseRootCa", "1" => "EnterpriseSubordinateCa",
                    "3" => "StandaloneRootCa", "4" => "StandaloneSubordinateCa",
                    _   => h?.IsRootCA == true ? "EnterpriseRootCa" : "EnterpriseSubordinateCa",
                };
                // This one list drives both the collected-settings listing and the setreg commands
                // of step 4, so the two stay aligned.
                string[] settings = { "ValidityPeriod", "ValidityPeriodUnits", "CRLPeriod", "CRLPeriodUnits", "CRLDeltaPeriod",
                                      "CRLDeltaPeriodUnits", "CRLOverlapPeriod", "CRLOverlapUnits", "AuditFilter", "DSConfigDN" };
                sb.AppendLine(T("### Collected CA configuration", "### Configuration de l'AC collectée"));
                sb.AppendLine($"  CAType = {caTypeRaw}  ({caType})");
                foreach (var v in settings) sb.AppendLine($"  {v} = {Reg(v)}");
                // Multi-string registry values, one URL per entry; when no data was collected the
                // list is empty.
                var crlUrls = data?.RegMultiStr(cfgKey, "CRLPublicationURLs") ?? Array.Empty<string>();
                var aiaUrls = data?.RegMultiStr(cfgKey, "CACertPublicationURLs") ?? Array.Empty<string>();
                sb.AppendLine("  CRLPublicationURLs:");
                foreach (var u in crlUrls) sb.AppendLine("    " + u);
                // An empty URL list prints the marker in its place, so the heading never stands
                // alone.
                if (crlUrls.Count == 0) sb.AppendLine("    " + na);
                sb.AppendLine("  CACertPublicationURLs:");
                foreach (var u in aiaUrls) sb.AppendLine("    " + u);
                if (aiaUrls.Count == 0) sb.AppendLine("    " + na);
                // URLs read from issued certificates are shown only when the health check recorded
                // at least one CDP or AIA entry. They can be compared against the configured
                // publication URLs above.
                if (h != null && (h.CDPUrls.Count > 0 || h.AIAUrls.Count > 0))
                {
                    sb.AppendLine(T("  URLs stamped in issued certificates:", "  URL inscrites dans les certificats émis :"));
                    foreach (var u in h.CDPUrls) sb.AppendLine("    CDP  " + u.Url);
                    foreach (var u in h.AIAUrls) sb.AppendLine("    AIA  " + u.Url);
                }
                // Templates are sorted case-insensitively; a CA missing from the CA list gives an
                // empty list.
                var templates = ca?.PublishedTemplates.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
                sb.AppendLine(T("  Published templates:", "  Modèles publiés :") + " " + (templates.Count > 0 ? string.Join(", ", templates) : na));
                sb.AppendLine();

                sb.AppendLine(T("### Rebuild procedure", "### Procédure de reconstruction"));
                sb.AppendLine(T("1. Install the role on a server with the same name:", "1. Installer le rôle sur un serveur portant le même nom :"));
                sb.AppendLine("    Install-WindowsFeature ADCS-Cert-Authority -IncludeManagementTools");
                sb.AppendLine(T("2. Reinstall the CA with its backed-up key and certificate:", "2. Réinstaller l'AC avec la clé et le certificat sauvegardés :"));
                // The backup file path comes from the CA name, for example C:\CABackup\RootCA.p12.
                // The password is asked for at run time and is never written into the document.
                sb.AppendLine($"    Install-AdcsCertificationAuthority -CAType {caType} -CertFile \"C:\\CABackup\\{name}.p12\" -CertFilePassword (Read-Host -AsSecureString)");
                sb.AppendLine(T("3. Restore the CA database:", "3. Restaurer la base de l'AC :"));
                sb.AppendLine("    net stop certsvc");
                // The database is restored while the service is stopped; the service is started
                // again only after the configuration is re-applied.
                sb.AppendLine("    certutil -f -restoreDB C:\\CABackup");
                sb.AppendLine(T("4. Re-apply the collected configuration:", "4. Réappliquer la configuration collectée :"));
                // Only collected settings get a setreg line. Reg is evaluated again when the line
                // is formatted.
                foreach (var v in settings.Where(v => Reg(v) != na))
                    sb.AppendLine($"    certutil -setreg CA\\{v} \"{Reg(v)}\"");
                // The URLs are joined with the two characters backslash and n, producing a single
                // quoted argument.
                if (crlUrls.Count > 0) sb.AppendLine($"    certutil -setreg CA\\CRLPublicationURLs \"{string.Join("\\n", crlUrls)}\"");
                if (aiaUrls.Count > 0) sb.AppendLine($"    certutil -setreg CA\\CACertPublicationURLs \"{string.Join("\\n", aiaUrls)}\"");
                sb.AppendLine("    net start certsvc");
                sb.AppendLine("    certutil -CRL");
                // The template step is printed only when templates are known, so the printed step
                // numbers then go from 4 to 6.
                if (templates.Count > 0)
                {
                    sb.AppendLine(T("5. Publish the templates again:", "5. Republier les modèles :"));
                    // Each template gets a leading plus sign. For example, User and WebServer give
                    // "+User,+WebServer".
                    sb.AppendLine($"    certutil -config \"{config}\" -SetCATemplates {string.Join(",", templates.Select(t => "+" + t))}");
                }
                sb.AppendLine(T("6. Verify:", "6. Vérifier :"));
                // Both verification commands target the configuration string worked out above, so
                // they follow the same fallback.
                sb.AppendLine($"    certutil -config \"{config}\" -ping");
                sb.AppendLine($"    certutil -config \"{config}\" -CAInfo");
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
