/*
 * Builds a native clustered bar or column chart from in-memory arrays and places it inline at the
 * end of a Word document body. AddBarChart first writes a ChartPart whose XML carries the title,
 * one series per non-zero row of seriesValues, literal category and value data, and a linked pair
 * of axes. It then appends a centred paragraph whose inline drawing points to that part through
 * its relationship id. The parallel arrays are all indexed by series position, so seriesValues and
 * seriesHexColors need at least as many entries as seriesNames.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Formula = DocumentFormat.OpenXml.Drawing.Charts.Formula;
using Index = DocumentFormat.OpenXml.Drawing.Charts.Index;
using NumberingFormat = DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat;
using Orientation = DocumentFormat.OpenXml.Drawing.Charts.Orientation;
using Outline = DocumentFormat.OpenXml.Drawing.Outline;
using ParagraphProperties = DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties;
using Run = DocumentFormat.OpenXml.Drawing.Run;
using RunProperties = DocumentFormat.OpenXml.Drawing.RunProperties;
using Text = DocumentFormat.OpenXml.Drawing.Text;

namespace Lordalin.Services
{
    public static partial class ExportService
    {
        // ---- Native chart builder for Word reports -----------------------
        // Produces a grouped bar ChartPart anchored inline in the document.

        /// <summary>Creates a grouped bar chart in a Word document body.</summary>
        /// <param name="seriesHexColors">Bar fill colour per series, as uppercase 6-digit hex (e.g. "2E7D32").</param>
        /// <param name="horizontal">When true, produces a horizontal bar chart (categories on the Y-axis).</param>
        /// <param name="axisMax">Explicit value-axis maximum. When 0 or less, a maximum is computed from the data range.</param>
        /// <param name="seriesCategoryColors">Per-point colour override, indexed [series][category]. When a series entry is non-null, each data point within that series receives the corresponding hex colour.</param>
        private static void AddBarChart(
            Body body,
            MainDocumentPart mainPart,
            string title,
            string[] categories,
            string[] seriesNames,
            int[][] seriesValues,
            string[] seriesHexColors,
            uint drawingId,
            long cx = 4_572_000L,   // EMU width  (≈ 5 in at 914400 EMU/in)
            long cy = 1_828_800L,   // EMU height (≈ 2 in)
            bool horizontal = false,
            int axisMax = 0,
            string[][] seriesCategoryColors = null)
        {
            // Skip if all values are zero
            if (seriesValues.All(vals => vals.All(v => v == 0))) return;

            // ---- Chart part ---------------------------------------------
            var chartPart = mainPart.AddNewPart<ChartPart>();
            // The relationship id is the only link between the body drawing and the chart part,
            // and the ChartReference near the end of the method uses it. The part is created only
            // after the all-zero check above, so an empty chart leaves no stray part behind.
            string chartRelId = mainPart.GetIdOfPart(chartPart);

            // Declaring the c, a and r prefixes on the root makes the saved chart XML use the
            // conventional DrawingML prefixes.
            var chartSpace = new ChartSpace();
            chartSpace.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
            chartSpace.AddNamespaceDeclaration("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
            chartSpace.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            // The outline with NoFill removes the border around the whole chart frame; the plot
            // area and each series get the same treatment below.
            var chartSpacePr = new ChartShapeProperties();
            chartSpacePr.AppendChild(new Outline(new NoFill()));
            chartSpace.AppendChild(chartSpacePr);

            var chart = new DocumentFormat.OpenXml.Drawing.Charts.Chart();
            // Setting AutoTitleDeleted to false together with the explicit Title keeps the bold
            // title text visible.
            chart.AppendChild(new AutoTitleDeleted { Val = false });

            var titlePara = new DocumentFormat.OpenXml.Drawing.Charts.Title(
                new ChartText(
                    new RichText(
                        new BodyProperties(),
                        new ListStyle(),
                        new DocumentFormat.OpenXml.Drawing.Paragraph(
                            new Run(
                                new RunProperties { Language = "en-US", Bold = true },
                                new Text(title))))));
            // With Overlay false the title takes its own space above the plot instead of being
            // drawn over the bars.
            titlePara.AppendChild(new Overlay { Val = false });
            chart.AppendChild(titlePara);

            var plotArea = new PlotArea();
            var plotAreaPr = new ChartShapeProperties();
            plotAreaPr.AppendChild(new Outline(new NoFill()));
            plotArea.AppendChild(plotAreaPr);

            var barChart = new BarChart();
            // Bar gives horizontal bars with categories down the side, and Column gives vertical
            // bars; the axis positions further down swap to match.
            barChart.AppendChild(new BarDirection { Val = horizontal ? BarDirectionValues.Bar : BarDirectionValues.Column });
            barChart.AppendChild(new BarGrouping { Val = BarGroupingValues.Clustered });
            // With VaryColors off, every bar in a series uses the series fill unless a DataPoint
            // below overrides it.
            barChart.AppendChild(new VaryColors { Val = false });

            // Series
            for (int sIdx = 0; sIdx < seriesNames.Length; sIdx++)
            {
                // An all-zero series is left out entirely, so it also disappears from the legend,
                // while the other series keep their original sIdx as Index and Order. For example,
                // with three series where the second is all zero, the output holds series 0 and 2.
                if (seriesValues[sIdx].All(v => v == 0)) continue;

                var barSeries = new BarChartSeries();
                // Index and Order both follow the caller's series position, which keeps the
                // drawing and legend order the same as the input arrays.
                barSeries.AppendChild(new Index { Val = (uint)sIdx });
                barSeries.AppendChild(new Order { Val = (uint)sIdx });

                var seriesText = new SeriesText(
                    new StringReference(
                        new Formula(""),
                        new StringCache(
                            new PointCount { Val = 1 },
                            new StringPoint
                            {
                                Index = 0,
                                NumericValue = new NumericValue(seriesNames[sIdx])
                            })));
                barSeries.AppendChild(seriesText);

                var seriesPr = new ChartShapeProperties();
                seriesPr.AppendChild(new SolidFill(
                    new RgbColorModelHex { Val = seriesHexColors[sIdx] }));
                seriesPr.AppendChild(new Outline(new NoFill()));
                barSeries.AppendChild(seriesPr);

                // Per-category data point fills: overrides individual bar colour for each category.
                if (seriesCategoryColors != null
                    && sIdx < seriesCategoryColors.Length
                    && seriesCategoryColors[sIdx] != null)
                {
                    // The per-point colours are matched to categories by position. A colour array
                    // shorter than categories, or a null or empty entry, leaves that bar in the
                    // series colour. For example, the array {"C62828", null} over three categories
                    // recolours only the first bar.
                    var catHexes = seriesCategoryColors[sIdx];
                    for (int catIdx = 0; catIdx < categories.Length; catIdx++)
                    {
                        if (catIdx >= catHexes.Length || string.IsNullOrEmpty(catHexes[catIdx])) continue;
                        var dPt = new DataPoint();
                        dPt.AppendChild(new Index { Val = (uint)catIdx });
                        // InvertIfNegative false keeps a negative bar in its assigned fill rather
                        // than an inverted one.
                        dPt.AppendChild(new InvertIfNegative { Val = false });
                        var dPtPr = new ChartShapeProperties();
                        dPtPr.AppendChild(new SolidFill(
                            new RgbColorModelHex { Val = catHexes[catIdx] }));
                        dPtPr.AppendChild(new Outline(new NoFill()));
                        dPt.AppendChild(dPtPr);
                        barSeries.AppendChild(dPt);
                    }
                }

                // Category axis data
                var catLiteral = new StringLiteral();
                // Categories are written as a literal inside each series instead of a reference to
                // an embedded workbook, so the chart's data lives only in this XML.
                catLiteral.AppendChild(new PointCount { Val = (uint)categories.Length });
                for (int catIdx = 0; catIdx < categories.Length; catIdx++)
                {
                    catLiteral.AppendChild(new StringPoint
                    {
                        Index = (uint)catIdx,
                        NumericValue = new NumericValue(categories[catIdx])
                    });
                }
                barSeries.AppendChild(new CategoryAxisData(catLiteral));

                // Value data
                var valLiteral = new NumberLiteral();
                valLiteral.AppendChild(new FormatCode("General"));
                // The point count comes from this series' own length, which may differ from
                // categories.Length. The chart then pairs values and labels by index.
                valLiteral.AppendChild(new PointCount { Val = (uint)seriesValues[sIdx].Length });
                for (int catIdx = 0; catIdx < seriesValues[sIdx].Length; catIdx++)
                {
                    valLiteral.AppendChild(new NumericPoint
                    {
                        Index = (uint)catIdx,
                        NumericValue = new NumericValue(seriesValues[sIdx][catIdx].ToString())
                    });
                }
                barSeries.AppendChild(new Values(valLiteral));

                barChart.AppendChild(barSeries);
            }

            // Axis ids 1 and 2 bind this bar chart to the category and value axes declared below.
            // Each axis names the other as its CrossingAxis, so all four ids must stay consistent.
            barChart.AppendChild(new AxisId { Val = 1u });
            barChart.AppendChild(new AxisId { Val = 2u });
            plotArea.AppendChild(barChart);

            // Category axis (AxisId 1)
            var catAxis = new CategoryAxis();
            catAxis.AppendChild(new AxisId { Val = 1u });
            catAxis.AppendChild(new Scaling(new Orientation { Val = OrientationValues.MinMax }));
            catAxis.AppendChild(new Delete { Val = false });
            // The category axis sits on the left for horizontal bars and at the bottom for
            // columns, the reverse of the value axis.
            catAxis.AppendChild(new AxisPosition { Val = horizontal ? AxisPositionValues.Left : AxisPositionValues.Bottom });
            catAxis.AppendChild(new CrossingAxis { Val = 2u });
            catAxis.AppendChild(new DocumentFormat.OpenXml.Drawing.Charts.Crosses { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossesValues.AutoZero });
            plotArea.AppendChild(catAxis);

            // Value axis (AxisId 2)
            var valAxis = new ValueAxis();
            valAxis.AppendChild(new AxisId { Val = 2u });
            var valScaling = new Scaling(new Orientation { Val = OrientationValues.MinMax });
            // Without an explicit maximum, derive one from the data with some headroom,
            // rounded up to the next multiple of 10.
            if (axisMax <= 0)
            {
                // DefaultIfEmpty(0) keeps Max from throwing when every series array is empty.
                int computedMax = seriesValues.SelectMany(vals => vals).DefaultIfEmpty(0).Max();
                // Dividing by 0.9 leaves about ten percent headroom before rounding up to a
                // multiple of 10. A peak of 45 gives 50, exactly 50, while a peak of 46 gives
                // 51.1, which rounds up to 60. A peak of zero or below, possible when only
                // negative values are present, falls back to 10.
                axisMax = computedMax <= 0 ? 10 : (int)(Math.Ceiling(computedMax / 0.9 / 10.0) * 10);
            }
            if (axisMax > 0) valScaling.AppendChild(new MaxAxisValue { Val = axisMax });
            valAxis.AppendChild(valScaling);
            valAxis.AppendChild(new Delete { Val = false });
            valAxis.AppendChild(new AxisPosition { Val = horizontal ? AxisPositionValues.Bottom : AxisPositionValues.Left });
            // SourceLinked asks the axis labels to follow the data's format code, which is
            // "General" for every series here.
            valAxis.AppendChild(new NumberingFormat { FormatCode = "General", SourceLinked = true });
            valAxis.AppendChild(new CrossingAxis { Val = 1u });
            valAxis.AppendChild(new DocumentFormat.OpenXml.Drawing.Charts.Crosses { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossesValues.AutoZero });
            plotArea.AppendChild(valAxis);

            chart.AppendChild(plotArea);

            // Legend
            var legend = new Legend();
            legend.AppendChild(new LegendPosition { Val = LegendPositionValues.Bottom });
            legend.AppendChild(new Overlay { Val = false });
            chart.AppendChild(legend);

            // PlotVisibleOnly limits plotting to visible data, which matters only if the chart is
            // later linked to sheet data.
            chart.AppendChild(new PlotVisibleOnly { Val = true });

            chartSpace.AppendChild(chart);
            chartPart.ChartSpace = chartSpace;
            // Saving writes the ChartSpace tree into the part stream; without it the part would
            // stay empty in the package.
            chartPart.ChartSpace.Save();

            // ---- Drawing XML in document body ----------------------------
            // Paragraph: centred, modest space before/after
            var para = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            // Spacing values are in twentieths of a point, so After = "120" adds 6 pt below the
            // chart and nothing above it.
            para.AppendChild(new ParagraphProperties(
                new Justification { Val = JustificationValues.Center },
                new SpacingBetweenLines { Before = "0", After = "120" }));

            var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
            // The inline extent uses the same EMU values as cx and cy, so the defaults give
            // roughly a 5 by 2 inch drawing that flows with the text.
            run.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Drawing(
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
                    { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties
                    {
                        Id = drawingId,
                        Name = $"Chart{drawingId}"
                    },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                        new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks
                        { NoChangeAspect = true }),
                    new DocumentFormat.OpenXml.Drawing.Graphic(
                        new DocumentFormat.OpenXml.Drawing.GraphicData(
                            new ChartReference { Id = chartRelId })
                        {
                            // This URI marks the graphic data as a chart, so the ChartReference
                            // inside is resolved against the chart part.
                            Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart"
                        }))
                {
                    // Zero wrap distances matter only for floating objects; for this inline
                    // drawing they just keep the markup explicit.
                    DistanceFromTop = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft = 0U,
                    DistanceFromRight = 0U
                }));

            // The paragraph is appended at the end of the body, so charts appear in the order the
            // method is called relative to other appended content.
            para.AppendChild(run);
            body.AppendChild(para);
        }
    }
}
