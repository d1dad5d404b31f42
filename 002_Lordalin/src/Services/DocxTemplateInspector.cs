/*
 * Reads the default body font and size, the fonts, sizes and colours of Heading 1 to 3, and the
 * page margins from a .docx by opening it as a ZIP archive. word/styles.xml supplies the fonts and
 * sizes, and word/document.xml supplies the margins, converted to inches. A missing part or
 * attribute leaves the matching Result property null. Any exception is stored in Result.Error and
 * is never thrown, and values read before the failure are kept.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Lordalin.Services;

/// <summary>
/// Reads the default body style, heading styles and page margins of a .docx without depending on Word or
/// OpenXML-SDK package helpers: OOXML templates are just ZIP packages.
/// </summary>
public static class DocxTemplateInspector
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static Result Inspect(string docxPath)
    {
        var result = new Result();
        // An empty path or missing file returns at once, with only Error set.
        if (string.IsNullOrEmpty(docxPath) || !System.IO.File.Exists(docxPath))
        {
            result.Error = "Template file not found.";
            return result;
        }

        try
        {
            using var zip = ZipFile.OpenRead(docxPath);
            var stylesEntry = zip.GetEntry("word/styles.xml");
            if (stylesEntry != null)
            {
                using var stream = stylesEntry.Open();
                var doc = XDocument.Load(stream);
                // Only the first rPrDefault is used; the ascii font is preferred and hAnsi is the
                // fallback.
                var docDefaultRun = doc.Descendants(W + "rPrDefault").FirstOrDefault();
                if (docDefaultRun != null)
                {
                    var rPr = docDefaultRun.Element(W + "rPr");
                    var fonts = rPr?.Element(W + "rFonts");
                    result.BodyFont = fonts?.Attribute(W + "ascii")?.Value ?? fonts?.Attribute(W + "hAnsi")?.Value;
                    var size = rPr?.Element(W + "sz")?.Attribute(W + "val")?.Value;
                    result.BodyPointSize = ParseHalfPoint(size);
                }

                foreach (var style in doc.Descendants(W + "style"))
                {
                    var styleId = style.Attribute(W + "styleId")?.Value ?? "";
                    // Styles whose ID does not begin with "Heading" are skipped, and so are
                    // heading styles without run properties.
                    if (!styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)) continue;
                    var rPr = style.Element(W + "rPr");
                    if (rPr == null) continue;
                    var fonts = rPr.Element(W + "rFonts");
                    var font = fonts?.Attribute(W + "ascii")?.Value ?? fonts?.Attribute(W + "hAnsi")?.Value;
                    var size = ParseHalfPoint(rPr.Element(W + "sz")?.Attribute(W + "val")?.Value);
                    var color = rPr.Element(W + "color")?.Attribute(W + "val")?.Value;
                    // Heading4 and higher pass the filter but match no case here, so they are
                    // ignored; if a style ID appears twice, the later one wins.
                    switch (styleId)
                    {
                        case "Heading1": result.Heading1Font = font; result.Heading1PointSize = size; result.Heading1ColorHex = color; break;
                        case "Heading2": result.Heading2Font = font; result.Heading2PointSize = size; result.Heading2ColorHex = color; break;
                        case "Heading3": result.Heading3Font = font; result.Heading3PointSize = size; result.Heading3ColorHex = color; break;
                    }
                }
            }

            var documentEntry = zip.GetEntry("word/document.xml");
            if (documentEntry != null)
            {
                using var stream = documentEntry.Open();
                var doc = XDocument.Load(stream);
                // Only the first pgMar in document order is read.
                var margins = doc.Descendants(W + "pgMar").FirstOrDefault();
                if (margins != null)
                {
                    result.PageMarginTopIn = ParseTwip(margins.Attribute(W + "top")?.Value);
                    result.PageMarginBottomIn = ParseTwip(margins.Attribute(W + "bottom")?.Value);
                    result.PageMarginLeftIn = ParseTwip(margins.Attribute(W + "left")?.Value);
                    result.PageMarginRightIn = ParseTwip(margins.Attribute(W + "right")?.Value);
                }
            }
        }
        catch (Exception ex)
        {
            // Properties filled in before the exception keep their values alongside the error
            // message.
            result.Error = ex.Message;
        }

        return result;
    }

    // OOXML stores font sizes in half-points and page margins in twentieths of a point.
    private static int? ParseHalfPoint(string? raw)
        => (!string.IsNullOrEmpty(raw) && int.TryParse(raw, out var value)) ? value / 2 : null;

    /// <summary>
    /// There are 1440 twips to the inch, and results are rounded to two decimals: 1440 gives 1.0
    /// and 1800 gives 1.25. Integer division in ParseHalfPoint truncates, so sz 22 gives 11 and 21
    /// gives 10.
    /// </summary>
    private static double? ParseTwip(string? raw)
        => (!string.IsNullOrEmpty(raw) && int.TryParse(raw, out var value)) ? Math.Round(value / 1440.0, 2) : null;

    /// <summary>
    /// Every property is nullable; null means the value was absent or could not be parsed, while
    /// Error is non-null only when the file was missing or reading threw.
    /// </summary>
    public sealed class Result
    {
        public string? BodyFont { get; set; }
        public int? BodyPointSize { get; set; }
        public string? Heading1Font { get; set; }
        public int? Heading1PointSize { get; set; }
        public string? Heading1ColorHex { get; set; }
        public string? Heading2Font { get; set; }
        public int? Heading2PointSize { get; set; }
        public string? Heading2ColorHex { get; set; }
        public string? Heading3Font { get; set; }
        public int? Heading3PointSize { get; set; }
        public string? Heading3ColorHex { get; set; }
        public double? PageMarginTopIn { get; set; }
        public double? PageMarginBottomIn { get; set; }
        public double? PageMarginLeftIn { get; set; }
        public double? PageMarginRightIn { get; set; }
        public string? Error { get; set; }
    }
}
