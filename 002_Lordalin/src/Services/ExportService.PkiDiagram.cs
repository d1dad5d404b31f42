/*
 * Builds a PKI topology picture for a Word export: CA health entries are split into a root tier
 * and an issuing tier, and optional satellite servers are attached to one CA in the lowest tier.
 * Before anything is drawn, the host names are looked up concurrently to fill shared IP, OS, IIS
 * path and CA configuration maps. Those maps later feed parent matching and box captions. The
 * boxes are drawn with GDI+ on a bitmap sized from the tier and satellite counts. The PNG is then
 * embedded as an image part, scaled to fit the page, and appended to the body after a heading.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Lordalin.Services;

/// <summary>
/// Document export using the official Microsoft Open XML SDK for Word (.docx).
/// </summary>
public static partial class ExportService
{
    /// <summary>
    /// Appends an "Infrastructure Overview" heading and a diagram paragraph to the end of body.
    /// Nothing is appended when there is no health data or when any step throws. Satellite tuples
    /// pair a server name with a role label, and caConfigHints maps a server name to a known CA
    /// configuration string.
    /// </summary>
    private static void AddPkiInfrastructureDiagram(
        DocumentFormat.OpenXml.Wordprocessing.Body body,
        DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart,
        List<Models.CaHealthData> healthData,
        List<(string server, string label)>? satellites = null,
        Dictionary<string, string>? caConfigHints = null)
    {
        // With no CAs there is nothing to anchor a diagram, so no heading is written either.
        if (healthData == null || healthData.Count == 0) return;
        try
        {
            // Server-side rendered PNG embedded in the .docx body: one Heading 2 followed by the image.

            // ----- Tier classification -----
            // Root CAs = standalone roots (no discoveredViaChain, OR self-signed). Issuing = non-self-signed.
            var rootTier = healthData.Where(h => !h.DiscoveredViaChain ||
                new X509Certificate2(h.CACertRaw).Subject == new X509Certificate2(h.CACertRaw).Issuer).ToList();
            // This predicate is the exact negation of the root predicate, so every entry lands in
            // exactly one tier.
            var issuTier = healthData.Where(h => h.DiscoveredViaChain &&
                new X509Certificate2(h.CACertRaw).Subject != new X509Certificate2(h.CACertRaw).Issuer).ToList();
            // If every entry was chain-discovered and none is self-signed, no root would exist and
            // nothing could be drawn. In that case all entries are drawn as roots and the issuing
            // tier is dropped, which keeps rootTier non-empty from here on.
            if (rootTier.Count == 0) { rootTier = healthData.ToList(); issuTier.Clear(); }

            var satellitesSafe = satellites ?? new List<(string server, string label)>();
            // Satellites with a blank server name are discarded before any lookup, matching or
            // drawing.
            var satellitesList = satellitesSafe.Where(s => !string.IsNullOrWhiteSpace(s.server)).ToList();

            // Satellites hang under the issuing tier, or under the roots when there is no issuing tier.
            var satParents = issuTier.Count > 0 ? issuTier : rootTier;
            // Satellites are drawn only when there is at least one of them and at least one CA to
            // hang them from.
            bool hasSats   = satellitesList.Count > 0 && satParents.Count > 0;

            // This map is filled by the IIS path collection below, keyed case-insensitively by
            // host. It is passed to the parent resolver alongside the config map.
            var cesIisPathsMap = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Only satellites whose label contains "CAWE", in any casing, get an IIS path lookup.
            // Each host is looked up once.
            var cesHosts = satellitesList
                .Where(s => s.label.ToUpperInvariant().Contains("CAWE"))
                .Select(s => s.server)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Non-empty caller hints are copied in first, so those hosts skip the network lookup
            // for a config hint.
            var caConfigMap = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (caConfigHints != null)
            {
                foreach (var hint in caConfigHints)
                {
                    if (!string.IsNullOrEmpty(hint.Value))
                        caConfigMap[hint.Key] = hint.Value;
                }
            }

            // Hosts already covered by a caller hint are excluded here. For example, with hints
            // for hostA only, satellites hostA and hostB queue a lookup for hostB alone.
            var unhintedHosts = satellitesList
                .Where(s => !caConfigMap.ContainsKey(s.server))
                .Select(s => s.server)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // This is the union of CA and satellite host names, deduplicated case-insensitively,
            // and each one gets a single IP/OS lookup.
            var allHosts = rootTier.Select(h => h.ServerName)
                .Concat(issuTier.Select(h => h.ServerName))
                .Concat(satellitesList.Select(s => s.server))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Enrichment lookups (IP + OS platform), resolved concurrently before the drawing,
            // capped at 10 s overall. A host that can't be resolved just stays blank.
            var ipMap = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var osMap = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Task.WaitAll with a timeout returns false after 10000 ms without cancelling
            // anything. Drawing then proceeds with whatever the maps hold. If a task faults within
            // the window, WaitAll throws and the outer catch skips the diagram.
            Task.WaitAll(allHosts.Select(host => ResolveHostIpAndOsAsync(host, ipMap, osMap))
                .Concat(cesHosts.Select(host => CollectCesIisPathsAsync(host, cesIisPathsMap)))
                .Concat(unhintedHosts.Select(host => ResolveCaConfigHintAsync(host, caConfigMap)))
                .ToArray(), 10000);

            // Unresolved hosts yield an empty string, which the captions below treat as "use the
            // host name instead" or "leave blank".
            string OsOf(string host) => osMap.TryGetValue(host, out var os) ? os : "";
            string IpOf(string host) => ipMap.TryGetValue(host, out var ip) ? ip : "";

            // One satellite bucket per parent CA.
            var satParentMap = Enumerable.Range(0, satParents.Count)
                .Select(_ => new List<(string server, string label)>())
                .ToList();
            foreach (var (server, label) in satellitesList)
            {
                // An index outside satParents leaves the satellite out of every bucket. It is
                // still logged, with "<no-parent>".
                int idx = ResolveSatelliteParentIndex(server, label, satParents, caConfigMap, cesIisPathsMap);
                string parentName = idx >= 0 && idx < satParents.Count
                    ? satParents[idx].CAName + "@" + satParents[idx].ServerName
                    : "<no-parent>";
                // The config hint is shown in the log only for labels containing NDES or CAWE. It
                // does not affect the bucketing.
                var cfgHint  = (label.ToUpperInvariant().Contains("NDES") || label.ToUpperInvariant().Contains("CAWE"))
                    && caConfigMap.TryGetValue(server, out var h) ? h : "(no CAConfig hint)";
                AppLogger.Verbose(
                    $"InfrastructureDiagram: satellite {AppLogger.AnonServer(server)} ({label}) " +
                    $"caConfig={cfgHint} → parent[{idx}]={parentName}");
                if (idx >= 0 && idx < satParentMap.Count)
                    satParentMap[idx].Add((server, label));
            }

            // The tallest satellite stack decides how much vertical space to reserve.
            int maxSatPerParent = hasSats && satParentMap.Count > 0 ? satParentMap.Max(v => v.Count) : 0;
            // Each satellite takes 90 px plus an 8 px gap. For 3 satellites that gives 3·90 + 2·8
            // = 286, which equals the 98 px step used when stacking.
            int satColW         = maxSatPerParent > 0 ? maxSatPerParent * 90 + (maxSatPerParent - 1) * 8 : 0;
            int nTiers          = 1 + (issuTier.Count > 0 ? 1 : 0);
            int boxH            = 90;
            // Margins (48 + 10) plus tiers and 45 px gaps. For two tiers and 3 satellites: 48 +
            // 180 + 45 + (45 + 286) + 10 = 614 px.
            int totalH          = 48 + nTiers * boxH + (nTiers - 1) * 45 + (hasSats ? 45 + satColW : 0) + 10;
            // satParents is the issuing tier whenever that tier exists, so this covers the widest
            // drawn row.
            int maxWidthTiers   = Math.Max(rootTier.Count, satParents.Count);
            // Boxes are 210 wide with 14 px gaps, and the width is never under 720. For 4 roots:
            // 840 + 42 + 48 = 930.
            int totalW          = Math.Max(720, maxWidthTiers * 210 + (maxWidthTiers - 1) * 14 + 48);

            using var bmp = new Bitmap(totalW, totalH, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode     = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Color.White);

            var rootBg = Color.FromArgb(55, 95, 155);
            var issuBg = Color.FromArgb(35, 125, 95);
            using var boldFont = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            using var midFont  = new Font("Segoe UI", 6.5f);
            using var subFont  = new Font("Segoe UI", 6f);
            using var linePen  = new Pen(Color.FromArgb(130, 150, 180), 1.5f) { DashStyle = DashStyle.Dot };
            // Shared centred layout; text that does not fit a box is cut with an ellipsis.
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };

            float rootY  = 24f;
            // This centres the row horizontally. The 224 px stride below is one 210 box plus a 14
            // gap.
            float rootX0 = (totalW - (rootTier.Count * 210 + (rootTier.Count - 1) * 14)) / 2f;
            var rootRects = Enumerable.Range(0, rootTier.Count)
                .Select(i => new RectangleF(rootX0 + i * 224, rootY, 210, boxH))
                .ToArray();
            for (int i = 0; i < rootTier.Count; i++)
            {
                var d = rootTier[i];
                // Chain-discovered roots are captioned as offline. The OS line falls back to the
                // short host name when no OS was resolved.
                DrawModelNode(g, rootRects[i], rootBg, d.CAName,
                    d.DiscoveredViaChain ? "Root CA  (offline)" : "Root CA",
                    string.IsNullOrEmpty(OsOf(d.ServerName)) ? ShortHostName(d.ServerName) : OsOf(d.ServerName), IpOf(d.ServerName),
                    boldFont, midFont, subFont, sf);
            }

            float issuY  = rootY + boxH + 45;
            float issuX0 = (totalW - (issuTier.Count * 210 + (issuTier.Count - 1) * 14)) / 2f;
            var issuRects = Enumerable.Range(0, issuTier.Count)
                .Select(i => new RectangleF(issuX0 + i * 224, issuY, 210, boxH))
                .ToArray();
            for (int i = 0; i < issuTier.Count; i++)
            {
                var iss = issuTier[i];
                // The parent root is the one whose certificate subject equals this CA's issuer.
                // With no match the first root is used, so a line is still drawn.
                int parentIdx = rootTier.FindIndex(r =>
                    new X509Certificate2(r.CACertRaw).Subject == new X509Certificate2(iss.CACertRaw).Issuer);
                if (parentIdx < 0) parentIdx = 0;
                DrawModelNode(g, issuRects[i], issuBg, iss.CAName, "Issuing CA",
                    string.IsNullOrEmpty(OsOf(iss.ServerName)) ? ShortHostName(iss.ServerName) : OsOf(iss.ServerName), IpOf(iss.ServerName),
                    boldFont, midFont, subFont, sf);
                if (parentIdx >= 0 && parentIdx < rootRects.Length)
                    DrawParentChildLine(g, linePen, rootRects[parentIdx], issuRects[i]);
            }

            // Satellites stack vertically under their parent CA box, each linked to the box above it.
            if (hasSats)
            {
                var parentRects = issuTier.Count > 0 ? issuRects : rootRects;
                // Satellites start 45 px below the lowest drawn tier, the same gap used between
                // tiers.
                float satY = (issuTier.Count > 0 ? issuY : rootY) + boxH + 45;
                for (int p = 0; p < satParentMap.Count; p++)
                {
                    var sats = satParentMap[p];
                    if (sats.Count == 0) continue;
                    // 105 is half a box width, so the stack is centred under bucket p's parent
                    // box. Bucket p and parentRects share the same indexing because both come from
                    // satParents.
                    float satX = parentRects[p].X + parentRects[p].Width / 2f - 105f;
                    for (int j = 0; j < sats.Count; j++)
                    {
                        var (server, label) = sats[j];
                        // Each step down is 98 px: one 90 px box plus the 8 px gap reserved in
                        // satColW.
                        var satRect = new RectangleF(satX, satY + j * 98, 210f, boxH);
                        DrawModelNode(g, satRect, SatelliteColor(label), ShortHostName(server), label,
                            string.IsNullOrEmpty(OsOf(server)) ? "" : OsOf(server), IpOf(server),
                            boldFont, midFont, subFont, sf);
                        // The first satellite links to its CA box, and each later one links to the
                        // satellite directly above, forming a chain.
                        var above = j == 0 ? parentRects[p] : new RectangleF(satX, satY + (j - 1) * 98, 210f, boxH);
                        DrawParentChildLine(g, linePen, above, satRect);
                    }
                }
            }

            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            var pngBytes  = ms.ToArray();
            // The PNG becomes a separate package part. Its relationship id is what the Blip below
            // embeds.
            var imagePart = mainPart.AddImagePart(ImagePartType.Png);
            imagePart.FeedData(new MemoryStream(pngBytes));
            var relId = mainPart.GetIdOfPart(imagePart);

            // Pixels to EMU, limited to the printable page area.
            long cx = totalW * 9144L;
            // Pixels are converted at 9144 EMU each. For example, 930 × 614 px gives 8,503,920 ×
            // 5,614,416 EMU.
            long cy = totalH * 9144L;
            // The width is capped at 5,760,000 EMU and the height scaled by the same factor to
            // keep the aspect ratio. In the example the factor is ≈0.677, so cy becomes
            // ≈3,802,700.
            if (cx > 5760000L)
            {
                double scale = 5760000.0 / cx;
                cx = 5760000L;
                cy = (long)(cy * scale);
            }
            // The height is capped at 7,315,200 EMU, 8 inches, and the width shrunk by the same
            // factor. Since scale is below 1 here, the Min keeps the scaled width.
            if (cy > 7315200L)
            {
                double scale = 7315200.0 / cy;
                cy = 7315200L;
                cx = Math.Min(cx, (long)(cx * scale));
            }

            // KeepNext holds the heading on the same page as the image paragraph that follows it.
            var heading = new W.Paragraph();
            heading.AppendChild(new W.ParagraphProperties(
                new W.ParagraphStyleId { Val = "Heading2" },
                new W.KeepNext(),
                new W.KeepLines()));
            heading.AppendChild(new W.Run(new W.Text("Infrastructure Overview") { Space = SpaceProcessingModeValues.Preserve }));
            body.AppendChild(heading);

            // The zero space before it keeps the picture tight under the heading, with 160 twips
            // after it.
            var imagePara = new W.Paragraph();
            imagePara.AppendChild(new W.ParagraphProperties(
                new W.KeepLines(),
                new W.SpacingBetweenLines { Before = "0", After = "160" }));
            var imageRun = new W.Run();
            // The same Extent size is repeated in the picture's transform so the image is
            // displayed at exactly the scaled EMU size.
            imageRun.AppendChild(new W.Drawing(
                new DW.Inline(
                    new DW.Extent { Cx = cx, Cy = cy },
                    new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                    new DW.DocProperties { Id = 9001U, Name = "PKI Infrastructure" },
                    new A.Graphic(
                        new A.GraphicData(
                            new PIC.Picture(
                                new PIC.NonVisualPictureProperties(
                                    new PIC.NonVisualDrawingProperties { Id = 9001U, Name = "pki_infra.png" },
                                    new PIC.NonVisualPictureDrawingProperties()),
                                new PIC.BlipFill(
                                    new A.Blip { Embed = relId },
                                    new A.Stretch(new A.FillRectangle())),
                                new PIC.ShapeProperties(
                                    new A.Transform2D(
                                        new A.Offset { X = 0L, Y = 0L },
                                        new A.Extents { Cx = cx, Cy = cy }),
                                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
                {
                    // Zero wrap distances around the inline picture.
                    DistanceFromTop    = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft   = 0U,
                    DistanceFromRight  = 0U
                }));
            imagePara.AppendChild(imageRun);
            // The heading and image are appended in order, after any content already in the body.
            body.AppendChild(imagePara);
        }
        catch { /* PKI infrastructure diagram is cosmetic — any failure must never abort the export. */ }
    }
}
