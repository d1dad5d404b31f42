using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lordalin.Helpers;
using Lordalin.Models;
using SecRow = (string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId);

namespace Lordalin.Services;

// The assessment report (Word): the method that puts together the report parts of ExportService
// .3/.4/.6/.7/.9/.10 (styles, charts, role sections, finding blocks, template details, diagram,
// footer, sample watermark).
public static partial class ExportService
{
    private static readonly string[] SupportRoles = { "OCSP", "CDP", "CEWS", "CEPS", "NDES", "CAWE" };

    /// <summary>
    /// Writes the assessment report. A row is (result, category, server, role, section, check,
    /// control id, source, finding, recommendation, reference URL, executive statement).
    /// <paramref name="includedSections"/> / <paramref name="includedSeverities"/> null means all
    /// (names as in the report-contents dialog). Without a licence (demo mode or any state but
    /// Licensed) the document carries the sample watermark and each finding list shows only its
    /// most severe finding.
    /// </summary>
    public static void ExportAssessmentOverviewToDocx(
        string path,
        List<SecRow> rows,
        List<(string CaName, Dictionary<string, int> Active, int Revoked, int Denied, int Failed)>? caStats,
        string? logoPath, string? orgName,
        List<CertificateTemplate>? templates, List<CaHealthData>? healthData,
        Dictionary<string, int>? prevFindingsSeverity,
        string? currentAssessmentTime, string? previousAssessmentTime,
        Dictionary<string, ServerCollectionData>? serverCollections,
        bool isDemoMode, HashSet<string>? includedSections, HashSet<string>? includedSeverities,
        string? orgCity, string? orgProvince, string? orgCountry)
    {
        bool isActivated = !isDemoMode && !AppSettings.IsEvaluationInstall();
        bool Want(string section) => includedSections == null || includedSections.Contains(section);
        bool SevWanted(string sev) => includedSeverities == null || includedSeverities.Any(s =>
            sev.Contains(s) || (s == "NA" && sev.Contains("N/A")) || (s == "Informational" && sev.Contains("Info")));
        static IEnumerable<string> RolesOf(string role) =>
            (role ?? "").Split(',').Select(r => r.Trim()).Where(r => r.Length > 0);

        var findings = rows.Where(r => SevWanted(r.Item1 ?? "")).ToList();

        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        var body = new Body();
        mainPart.Document = new Document(body);
        mainPart.AddNewPart<StyleDefinitionsPart>().Styles = BuildWordStyles();
        var scope = new DocxReportScope
        {
            mainPart = mainPart, body = body, prevFindingsSeverity = prevFindingsSeverity,
            findings = findings, supportRoles = SupportRoles, isActivated = isActivated,
        };
        uint drawingId = 1;

        // ── Title ──
        AddWordParagraph(body, Lang.T("PKI Assessment Report"), true, false, 48, "163C78", true);
        if (!string.IsNullOrWhiteSpace(orgName)) AddWordParagraph(body, orgName!, true, false, 28, null, true);
        string place = string.Join(", ", new[] { orgCity, orgProvince, orgCountry }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (place.Length > 0) AddWordParagraph(body, place, false, false, 22, "555555", true);
        if (!string.IsNullOrEmpty(currentAssessmentTime))
            AddWordParagraph(body, Lang.T("Assessment: {0}", FmtScanDate(currentAssessmentTime!)), false, true, 20, "555555", true);
        if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
        {
            try
            {
                var imgPart = mainPart.AddImagePart(Path.GetExtension(logoPath).ToLowerInvariant() is ".jpg" or ".jpeg" ? ImagePartType.Jpeg : ImagePartType.Png);
                long cx, cy;
                using (var img = System.Drawing.Image.FromFile(logoPath))
                {
                    // 2 inches wide at most, height in proportion (914400 EMU per inch).
                    cx = Math.Min(img.Width * 9525L, 1_828_800L);
                    cy = img.Width > 0 ? cx * img.Height / img.Width : cx;
                }
                using (var fs = File.OpenRead(logoPath)) imgPart.FeedData(fs);
                var para = new Paragraph(new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                    new Run(BuildInlineImageDrawing(mainPart.GetIdOfPart(imgPart), cx, cy, 9100U, "Organisation Logo")));
                body.AppendChild(para);
            }
            catch { /* the logo is cosmetic */ }
        }
        Pb(body);

        // ── Executive summary ──
        if (Want("Executive Summary"))
        {
            AddWordHeading(body, Lang.T("Executive Summary"), 1);
            int servers = findings.Select(f => f.Item3).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            AddWordParagraph(body, Lang.T("{0} finding(s) on {1} server(s).", findings.Count, servers));
            var bySev = findings.GroupBy(f => SevLabel(f.Item1)).OrderBy(g => SevOrder(g.First().Item1)).ToList();
            if (bySev.Count > 0)
            {
                WordTable(body, new[] { Lang.T("Result"), Lang.T("Findings") },
                    bySev.Select(g => new[] { g.Key, g.Count().ToString() }).ToArray());
                AddPieChart(body, mainPart, Lang.T("Findings by result"), bySev.Select(g => g.Key).ToArray(),
                    bySev.Select(g => g.Count()).ToArray(), bySev.Select(g => SevHex(g.First().Item1)).ToArray(), drawingId++);
            }
        }

        // ── Comparison with the previous assessment ──
        if (Want("Previous Assessment Comparison") && prevFindingsSeverity != null)
        {
            AddWordHeading(body, Lang.T("Previous Assessment Comparison"), 1);
            if (!string.IsNullOrEmpty(previousAssessmentTime))
                AddWordParagraph(body, Lang.T("Previous assessment: {0}", FmtScanDate(previousAssessmentTime!)));
            int improved = 0, declined = 0, same = 0, fresh = 0;
            foreach (var f in findings)
            {
                // Same key as the finding blocks' trend marker: lower-cased server and title.
                if (!prevFindingsSeverity.TryGetValue(f.Item3.ToLowerInvariant() + "|" + f.Item4 + "|" + f.Item6.ToLowerInvariant(), out int prev)) fresh++;
                else if (SevOrder(f.Item1) > prev) improved++;
                else if (SevOrder(f.Item1) < prev) declined++;
                else same++;
            }
            WordTable(body, new[] { Lang.T("Change"), Lang.T("Findings") }, new[]
            {
                new[] { Lang.T("Improved"), improved.ToString() }, new[] { Lang.T("Declined"), declined.ToString() },
                new[] { Lang.T("Unchanged"), same.ToString() }, new[] { Lang.T("New"), fresh.ToString() },
            });
        }

        // ── Findings by role ──
        if (Want("Findings"))
        {
            AddWordHeading(body, Lang.T("Findings"), 1);
            var secScope = new SecurityRowsScope { allSecRows = findings };
            foreach (var role in findings.SelectMany(f => RolesOf(f.Item4)).Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(RoleRank).ThenBy(r => r, StringComparer.OrdinalIgnoreCase).ToList())
                scope.AddRoleSection(role, RoleLong(role), Lang.T("Results of the checks on the {0} servers.", RoleLong(role)), null, ref secScope);
        }

        // ── Certificate statistics ──
        if (Want("Certificate Statistics") && caStats is { Count: > 0 })
        {
            AddWordHeading(body, Lang.T("Certificate Statistics"), 1);
            WordTable(body, new[] { Lang.T("CA"), Lang.T("Active"), Lang.T("Revoked"), Lang.T("Denied"), Lang.T("Failed") },
                caStats.Select(s => new[] { s.CaName, s.Active.Values.Sum().ToString(), s.Revoked.ToString(), s.Denied.ToString(), s.Failed.ToString() }).ToArray());
            AddBarChart(body, mainPart, Lang.T("Certificates by CA"), caStats.Select(s => s.CaName).ToArray(),
                new[] { Lang.T("Active"), Lang.T("Revoked"), Lang.T("Denied"), Lang.T("Failed") },
                new[]
                {
                    caStats.Select(s => s.Active.Values.Sum()).ToArray(), caStats.Select(s => s.Revoked).ToArray(),
                    caStats.Select(s => s.Denied).ToArray(), caStats.Select(s => s.Failed).ToArray(),
                },
                new[] { "2E7D32", "C62828", "EF6C00", "757575" }, drawingId++);
            foreach (var s in caStats.Where(s => s.Active.Count > 0))
            {
                AddWordHeading(body, s.CaName, 3);
                WordTable(body, new[] { Lang.T("Template"), Lang.T("Active") },
                    s.Active.OrderByDescending(kv => kv.Value).Select(kv => new[] { kv.Key, kv.Value.ToString() }).ToArray());
            }
        }

        // ── PKI infrastructure ──
        if (Want("PKI Infrastructure") && healthData is { Count: > 0 })
        {
            AddWordHeading(body, Lang.T("PKI Infrastructure"), 1);
            var caServers = new HashSet<string>(healthData.Select(h => h.ServerName), StringComparer.OrdinalIgnoreCase);
            var satellites = findings
                .Where(f => !caServers.Contains(f.Item3) && RolesOf(f.Item4).Any(r => SupportRoles.Contains(r, StringComparer.OrdinalIgnoreCase)))
                .GroupBy(f => f.Item3, StringComparer.OrdinalIgnoreCase)
                .Select(g => (server: g.Key, label: string.Join(", ", g.SelectMany(f => RolesOf(f.Item4))
                    .Where(r => SupportRoles.Contains(r, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))))
                .ToList();
            AddPkiInfrastructureDiagram(body, mainPart, healthData, satellites);
            WordTable(body, new[] { Lang.T("CA"), Lang.T("Server"), Lang.T("Service"), Lang.T("CA certificate expires"), Lang.T("CRL expires"), Lang.T("Error") },
                healthData.Select(h => new[]
                {
                    h.CAName, h.ServerName, h.ServiceStatus, h.CACertNotAfter?.ToString("yyyy-MM-dd") ?? "",
                    h.CRLExpiry?.ToString("yyyy-MM-dd") ?? "", h.Error,
                }).ToArray());
        }

        // ── Certificate templates ──
        if (Want("Certificate Templates") && templates is { Count: > 0 })
        {
            AddWordHeading(body, Lang.T("Certificate Templates"), 1);
            foreach (var t in templates.OrderBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase))
                scope.AddTemplateDetails(body, t);
        }

        // ── Offline server collections ──
        if (Want("Server Collections") && serverCollections is { Count: > 0 })
        {
            AddWordHeading(body, Lang.T("Server Collections"), 1);
            WordTable(body, new[] { Lang.T("Server"), Lang.T("Role"), Lang.T("Collected"), Lang.T("Domain joined"), Lang.T("IIS") },
                serverCollections.Values.OrderBy(c => c.Hostname, StringComparer.OrdinalIgnoreCase).Select(c => new[]
                {
                    c.Hostname, c.Role, c.CollectedAt, c.IsDomainJoined ? Lang.T("Yes") : Lang.T("No"), c.IisInstalled ? Lang.T("Yes") : Lang.T("No"),
                }).ToArray());
        }

        AddLordalinLogoFooter(mainPart);
        if (!isActivated) AddSampleWatermark(mainPart);
        mainPart.Document.Save();
    }
}
