using System.Collections.Concurrent;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lordalin.Helpers;
using Lordalin.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using SecRow = (string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId);

namespace Lordalin.Services;

// Members that ExportService.WordFooterAndTitle, .PkiDiagram, .PieChart, .WordBlocks, .DocxFindings and .DocxRoleSections call and no file declares, written from their uses.
public static partial class ExportService
{
    /// <summary>Page state of the PDF section writers (_newPage, _check, _line, _kv, _bullet,
    /// _section, DrawPermissionRow): the document, its current page and graphics, the y
    /// position, and the colours and fonts they draw with.</summary>
    private struct _Ctx
    {
        public PdfDocument doc;
        public PdfPage page;
        public XGraphics gfx;
        public double y;
        public XColor clrGray, clrLabel, clrBody, clrSection;
        public XFont labelFont, bodyFont, sectionFont, monoFont;
    }

    /// <summary>Inline picture (w:drawing) of the image part <paramref name="imgId"/>, sized in EMU.</summary>
    private static Drawing BuildInlineImageDrawing(string imgId, long cx, long cy, uint id, string name) =>
        new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = id, Name = name },
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = id, Name = name },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(new A.Blip { Embed = imgId }, new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });

    // The diagram's lookups, run by the TopologyScope that holds the shared maps.
    private static Task ResolveHostIpAndOsAsync(string host, ConcurrentDictionary<string, string> ipMap, ConcurrentDictionary<string, string> osMap) =>
        new TopologyScope { ipMap = ipMap, osMap = osMap }.ResolveHostInfoAsync(host);

    private static Task CollectCesIisPathsAsync(string host, ConcurrentDictionary<string, List<string>> cesIisPathsMap) =>
        new TopologyScope { cesIisPathsMap = cesIisPathsMap }.CollectIisPathsAsync(host);

    private static Task ResolveCaConfigHintAsync(string host, ConcurrentDictionary<string, string> caConfigMap) =>
        new TopologyScope { caConfigMap = caConfigMap }.ReadNdesCaConfigAsync(host);

    /// <summary>First label of a host name: "ca1.lordalin.test" gives "ca1".</summary>
    private static string ShortHostName(string host)
    {
        if (string.IsNullOrEmpty(host)) return "";
        int dot = host.IndexOf('.');
        return dot > 0 ? host.Substring(0, dot) : host;
    }

    /// <summary>Box colour of a satellite server in the infrastructure diagram, by its role label.</summary>
    private static System.Drawing.Color SatelliteColor(string label)
    {
        if (AppSettings.HasRole(label, "NDES")) return System.Drawing.Color.FromArgb(140, 80, 30);
        if (AppSettings.HasAnyRole(label, new[] { "CEWS", "CEPS", "CAWE" })) return System.Drawing.Color.FromArgb(95, 70, 150);
        if (AppSettings.HasRole(label, "OCSP")) return System.Drawing.Color.FromArgb(30, 120, 140);
        if (AppSettings.HasAnyRole(label, new[] { "CDP", "AIA" })) return System.Drawing.Color.FromArgb(100, 110, 60);
        return System.Drawing.Color.FromArgb(100, 100, 110);
    }

    /// <summary>First IPv4 address of the host (else its first address); "" when it does not resolve.</summary>
    private static string ResolveIp(string host)
    {
        try
        {
            var addrs = System.Net.Dns.GetHostAddresses(host);
            var a = addrs.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? addrs.FirstOrDefault();
            return a?.ToString() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>operatingSystem of the host's computer object in the directory; "" when none is found.</summary>
    private static string GetOsName(string host)
    {
        try
        {
            static string Esc(string v) => v.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
            using var searcher = new System.DirectoryServices.DirectorySearcher(
                $"(&(objectClass=computer)(|(dNSHostName={Esc(host)})(cn={Esc(ShortHostName(host))})))", new[] { "operatingSystem" });
            var r = searcher.FindOne();
            return r != null && r.Properties["operatingSystem"].Count > 0 ? r.Properties["operatingSystem"][0]?.ToString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>The security rows of the assessment report (passed by ref to its role sections).</summary>
    private struct SecurityRowsScope
    {
        public List<SecRow> allSecRows;
    }

    private sealed partial class DocxReportScope
    {
        public MainDocumentPart mainPart;
        public Body body;
        /// <summary>Previous scan's rank per "server|key|title" (lower-cased server and title); null when there is none.</summary>
        public Dictionary<string, int> prevFindingsSeverity;
        public List<SecRow> findings;
        public string[] supportRoles;
        public bool isActivated;

        /// <summary>Title line, then one table row per finding, most severe first; without
        /// activation only the first (most severe) one, as in the template details.</summary>
        internal void AddSecurityResultsTable(List<SecRow> rows, string title)
        {
            ExportService.AddWordParagraph(body, title, true, false, 19, null, false);
            var tableRows = rows.OrderBy(f => ExportService.SevOrder(f.Item1)).ThenBy(f => f.Item6)
                .Take(isActivated ? int.MaxValue : 1)
                .Select(f => new[] { ExportService.SevLabel(f.Item1), f.Item7 ?? "", f.Item6 ?? "", f.Item3 ?? "" })
                .ToArray();
            ExportService.WordTable(body, new[] { Lang.T("Result"), Lang.T("Check"), Lang.T("Finding"), Lang.T("Server") }, tableRows, "2264AA");
        }

        /// <summary>One finding block per row, most severe first; without activation only the first
        /// (most severe) one, as in the template details.</summary>
        internal void AddFindingDetails(List<SecRow> rows, int level)
        {
            var ordered = rows.OrderBy(f => ExportService.SevOrder(f.Item1)).ThenBy(f => f.Item6).ToList();
            if (!isActivated)
                ordered = ordered.Take(1).ToList();
            if (ordered.Count == 0) return;
            ExportService.AddWordHeading(body, Lang.T("Finding Details"), level);
            foreach (var finding in ordered)
                AppendFindingBlock(body, finding);
        }

        internal void AddNoServersNote(string what)
        {
            ExportService.AddWordParagraph(body, Lang.T("No {0} found in the PKI server list.", what), false, true, 18, "888888", false);
        }
    }
}
