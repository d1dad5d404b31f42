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
            // A blank or whitespace-only organisation name falls back to the generic label. The
            // setting is read a second time to get the value when it is used.
            string org   = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgName", ""))
                           ? AuditService.GetAppKv("OrgName", "") : "Votre organisation";
            // The ISO form, e.g. 2024-03-15, keeps the date the same whatever the user's culture.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // An unknown key gives a placeholder page rather than an error.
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
            var pkiServers = AppSettings.LoadPkiServers();
            // Case-insensitive set, so a server confirmed by hand and also found by detection
            // under different casing appears once.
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

            // Sorted so the list comes out in the same order on every call. OrderBy here uses the
            // current culture's comparison, while duplicates were already merged
            // case-insensitively by the set.
            return [.. set.OrderBy(s => s)];
        }
    }
}
