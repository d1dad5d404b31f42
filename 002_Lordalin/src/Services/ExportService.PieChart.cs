/*
 * Builds pie charts for Word documents and draws rows of text onto PdfSharp PDF pages. A pie chart
 * is written into its own ChartPart, and an inline drawing that points to that part goes into a
 * centred paragraph. Every PDF helper takes the shared _Ctx by ref and moves its y cursor down by
 * each row it draws. Each helper calls _check before drawing, and _check calls _newPage when the
 * next row would pass the page bottom. The bar chart methods return fixed values, labels and
 * colours whose entries line up by index.
 */
using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DFOChart = DocumentFormat.OpenXml.Drawing.Charts;
using DFOXmlsDrawing = DocumentFormat.OpenXml.Drawing;
using DFOXmlsDrawingWP = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Lordalin.Services;

public static partial class ExportService
{
    // ── Word pie chart via ChartPart ─────────────────────────────────────────
    // Builds a DrawingML <c:pieChart> embedded in the .docx as a ChartPart,
    // and returns an inline <w:drawing> element to place in a paragraph.
    private static Drawing BuildPieChartDrawing(
        MainDocumentPart mainPart,
        string title, string[] labels, int[] values,
        string[] hexColors, uint drawingId,
        long cx = 2_743_200, long cy = 2_286_000) // ~3 in wide × 2.5 in tall
    {
        // The relationship id of the new part is the value the ChartReference in the inline
        // drawing uses later to find this chart.
        var chartPart = mainPart.AddNewPart<ChartPart>();
        string chartRelId = mainPart.GetIdOfPart(chartPart);

        var chartSpace = new DFOChart.ChartSpace();
        chartSpace.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
        chartSpace.AddNamespaceDeclaration("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
        chartSpace.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
        // The outline is turned off with NoFill so the chart space has no border; this element is
        // added to chartSpace only after the chart itself.
        var csShp = new DFOChart.ChartShapeProperties();
        var csOutline = new DFOXmlsDrawing.Outline();
        csOutline.AppendChild(new DFOXmlsDrawing.NoFill());
        csShp.AppendChild(csOutline);

        // Chart title
        var chart = new DFOChart.Chart();
        var chartTitle = new DFOChart.Title();
        chartTitle.AppendChild(new DFOChart.ChartText(
            new DFOChart.RichText(
                new DFOXmlsDrawing.BodyProperties(),
                new DFOXmlsDrawing.ListStyle(),
                new DFOXmlsDrawing.Paragraph(
                    new DFOXmlsDrawing.Run(
                        new DFOXmlsDrawing.RunProperties { Language = "en-US", Bold = true },
                        new DFOXmlsDrawing.Text(title))))));
        // Overlay false keeps the title above the plot instead of drawing it over the slices.
        chartTitle.AppendChild(new DFOChart.Overlay { Val = false });
        chart.AppendChild(chartTitle);
        chart.AppendChild(new DFOChart.AutoTitleDeleted { Val = false });

        // Plot area
        var plotArea = new DFOChart.PlotArea();
        var paShp = new DFOChart.ChartShapeProperties();
        var paOutline = new DFOXmlsDrawing.Outline();
        paOutline.AppendChild(new DFOXmlsDrawing.NoFill());
        paShp.AppendChild(paOutline);

        // Pie chart (the only type with real per-slice data-point colours)
        var pie = new DFOChart.PieChart();
        // VaryColors gives each slice its own colour, including slices that get no explicit
        // DataPoint fill below.
        pie.AppendChild(new DFOChart.VaryColors { Val = true });

        var ser = new DFOChart.PieChartSeries();
        ser.AppendChild(new DFOChart.Index { Val = 0 });
        ser.AppendChild(new DFOChart.Order { Val = 0 });

        // Category labels
        var catData = new DFOChart.StringLiteral();
        // Each label text is stored as the point's value in a literal string cache, so the chart
        // carries its data without an embedded workbook.
        catData.AppendChild(new DFOChart.PointCount { Val = (uint)labels.Length });
        for (int i = 0; i < labels.Length; i++)
            catData.AppendChild(new DFOChart.StringPoint
            {
                Index = (uint)i,
                NumericValue = new DFOChart.NumericValue(labels[i])
            });
        ser.AppendChild(new DFOChart.CategoryAxisData(catData));

        // Values + per-slice fill colours
        var numData = new DFOChart.NumberLiteral();
        numData.AppendChild(new DFOChart.FormatCode("General"));
        numData.AppendChild(new DFOChart.PointCount { Val = (uint)values.Length });
        for (int i = 0; i < values.Length; i++)
            numData.AppendChild(new DFOChart.NumericPoint
            {
                Index = (uint)i,
                NumericValue = new DFOChart.NumericValue(values[i].ToString())
            });
        ser.AppendChild(new DFOChart.Values(numData));

        // Fill colours are applied only up to the shorter of labels and hexColors: with 5 labels
        // and 3 colours, slices 0 to 2 get explicit fills and slices 3 and 4 fall back to the
        // VaryColors defaults.
        int pal = Math.Min(labels.Length, hexColors.Length);
        for (int i = 0; i < pal; i++)
        {
            // A zero value draws no slice, so no DataPoint is written for it.
            if (values[i] == 0) continue;
            var dp = new DFOChart.DataPoint();
            dp.AppendChild(new DFOChart.Index { Val = (uint)i });
            dp.AppendChild(new DFOChart.Bubble3D { Val = false });
            var dpShp = new DFOChart.ChartShapeProperties();
            dpShp.AppendChild(new DFOXmlsDrawing.SolidFill(
                new DFOXmlsDrawing.RgbColorModelHex { Val = hexColors[i] }));
            dp.AppendChild(dpShp);
            // Each DataPoint is inserted just before the category data, because the series schema
            // puts data points ahead of cat and val; successive inserts leave them in ascending
            // index order.
            ser.InsertBefore(dp, ser.GetFirstChild<DFOChart.CategoryAxisData>());
        }

        pie.AppendChild(ser);
        // A first slice angle of 0 starts the first slice at the top of the pie.
        pie.AppendChild(new DFOChart.FirstSliceAngle { Val = 0 });

        plotArea.AppendChild(pie);
        // The plot-area shape properties are appended after the pie so that they follow the
        // chart-type element.
        plotArea.AppendChild(paShp);
        chart.AppendChild(plotArea);
        chart.AppendChild(new DFOChart.PlotVisibleOnly { Val = true });

        chartSpace.AppendChild(chart);
        chartSpace.AppendChild(csShp);
        chartPart.ChartSpace = chartSpace;
        // Saving writes the chart XML into the part; without it the part would stay empty.
        chartPart.ChartSpace.Save();

        // Inline DrawingML <w:drawing> element wrapping the chart reference
        var inline = new DFOXmlsDrawingWP.Inline(
            new DFOXmlsDrawingWP.Extent { Cx = cx, Cy = cy },
            new DFOXmlsDrawingWP.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new DFOXmlsDrawingWP.DocProperties { Id = drawingId, Name = $"Chart{drawingId}" },
            new DFOXmlsDrawingWP.NonVisualGraphicFrameDrawingProperties(
                new DFOXmlsDrawing.GraphicFrameLocks { NoChangeAspect = true }),
            new DFOXmlsDrawing.Graphic(
                new DFOXmlsDrawing.GraphicData(
                    new DFOChart.ChartReference { Id = chartRelId })
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" }))
        {
            DistanceFromTop = 0,
            DistanceFromBottom = 0,
            DistanceFromLeft = 0,
            DistanceFromRight = 0
        };

        // The Drawing must be placed inside a Run; AddPieChart does that.
        return new Drawing(inline);
    }

    /// <summary>
    /// Because All is true for an empty array, an empty values array also adds nothing; drawingId
    /// goes into DocProperties, so each call needs a distinct id.
    /// </summary>
    private static void AddPieChart(
        Body body, MainDocumentPart mainPart,
        string title, string[] labels, int[] values,
        string[] hexColors, uint drawingId,
        long cx = 2_743_200, long cy = 2_286_000)
    {
        // Skip if all values are zero — avoids empty series issue
        if (values.All(v => v == 0)) return;
        Drawing chart = BuildPieChartDrawing(mainPart, title, labels, values, hexColors, drawingId, cx, cy);
        var para = new Paragraph();
        // After = "120" is in twentieths of a point, leaving 6 pt below the chart.
        para.AppendChild(new ParagraphProperties(
            new Justification { Val = JustificationValues.Center },
            new SpacingBetweenLines { Before = "0", After = "120" }));
        var run = new Run();
        run.AppendChild(chart);
        para.AppendChild(run);
        body.AppendChild(para);
    }
    /// <summary>
    /// Pages are A4 in points; ContentW is PW minus two 50-point margins.
    /// </summary>
    private const int    PW=595;
    private const int    PH=842;
    private const double Left=50;
    private const double ContentW=495;

    private static void _newPage(ref _Ctx ctx)
    {
        // The footer goes onto the page being left, before the new page is added, so its "Page N"
        // uses the current page count.
        _header(ref ctx);
        ctx.page     = ctx.doc.AddPage();
        ctx.page.Width  = XUnit.FromPoint(PW);
        ctx.page.Height = XUnit.FromPoint(PH);
        ctx.gfx      = XGraphics.FromPdfPage(ctx.page);
        // The cursor restarts at 50 pt from the top of the new page.
        ctx.y        = 50;
    }

    private static void _check(double need, ref _Ctx ctx)
    {
        // Rows stop at 737 pt, which keeps them above the footer drawn at 774 pt (PH - 68): with y
        // = 730 and need 13, 743 > 737 starts a new page.
        double pageBottom = 737;
        if (ctx.y + need > pageBottom) _newPage(ref ctx);
    }

    private static void _header(ref _Ctx ctx)
    {
        var fs   = new XFont("Arial", 7, XFontStyleEx.Italic);
        var fb   = new XSolidBrush(ctx.clrGray);
        // The timestamp fills the left half of the footer, and the page number sits in the
        // rightmost 60 pt.
        ctx.gfx.DrawString($"Lordalin  •  {DateTime.Now:yyyy-MM-dd HH:mm}",
            fs, fb, new XRect(Left, PH - 68, ContentW/2, 12), XStringFormats.TopLeft);
        ctx.gfx.DrawString($"Page {ctx.doc.PageCount}",
            fs, fb, new XRect(Left + ContentW - 60, PH - 68, 60, 12), XStringFormats.TopLeft);
    }

    private static void _line(string text, XFont font, XColor color,
        [Optional, DefaultParameterValue(0d)] double indent,
        ref _Ctx ctx)
    {
        // The indent moves the text right and narrows its box by the same amount, so the right
        // edge stays at the margin.
        _check(13, ref ctx);
        ctx.gfx.DrawString(text, font, new XSolidBrush(color),
            new XRect(Left + indent, ctx.y, ContentW - indent, 13), XStringFormats.TopLeft);
        ctx.y += 13;
    }

    private static void _kv(string label, string value, [Optional] XColor? vc, ref _Ctx ctx)
    {
        // A null or empty value draws nothing and uses no vertical space, so blank fields are left
        // out of the output.
        if (string.IsNullOrEmpty(value)) return;
        _check(13, ref ctx);
        // The label column starts 14 pt in and is 125 pt wide; the value column starts at 139 pt
        // and takes the remaining 356 pt.
        ctx.gfx.DrawString(label, ctx.labelFont,
            new XSolidBrush(ctx.clrLabel),
            new XRect(Left + 14, ctx.y, 125, 13), XStringFormats.TopLeft);
        // When vc is null, the value is drawn in the body colour.
        ctx.gfx.DrawString(value, ctx.bodyFont,
            new XSolidBrush(vc ?? ctx.clrBody),
            new XRect(Left + 139, ctx.y, ContentW - 139, 13), XStringFormats.TopLeft);
        ctx.y += 13;
    }

    private static void _bullet(string text, [Optional] XColor? color, ref _Ctx ctx)
    {
        _check(13, ref ctx);
        ctx.gfx.DrawString("•  " + text, ctx.bodyFont,
            new XSolidBrush(color ?? ctx.clrBody),
            new XRect(Left + 22, ctx.y, ContentW - 22, 13), XStringFormats.TopLeft);
        ctx.y += 13;
    }

    private static void _section(string text, ref _Ctx ctx)
    {
        // The 4 pt gap is lost if _check starts a new page, because _newPage resets y to 50.
        ctx.y += 4;
        _check(19, ref ctx);
        ctx.gfx.DrawRectangle(new XSolidBrush(ctx.clrSection),
            new XRect(Left, ctx.y, ContentW, 17));
        ctx.gfx.DrawString("  " + text, ctx.sectionFont, XBrushes.White,
            new XRect(Left, ctx.y + 1, ContentW, 17), XStringFormats.TopLeft);
        // Advancing 21 pt covers the 17 pt bar plus 4 pt of space below it.
        ctx.y += 21;
    }

    // ── Column bar chart ──────────────────────────────────────────────────────

    internal static double[] BarValues() => [30, 32, 36, 42, 52];
    /// <summary>
    /// The labels match BarValues and BarColors by position, five entries each.
    /// </summary>
    internal static string[] BarLabels() => ["FC", "Read", "Write", "Enroll", "AutoEnrl"];
    internal static XColor[] BarColors() =>
    [
        // Darker, consistent palette.
        XColor.FromArgb(140, 60, 0),   // FC      — dark amber
        XColor.FromArgb(0, 100, 160),   // Read    — dark sky blue
        XColor.FromArgb(100, 0, 140),   // Write   — dark purple
        XColor.FromArgb(20, 110, 20),   // Enroll  — dark green
        XColor.FromArgb(0, 130, 100),   // AutoEnrl — dark teal
    ];
}
