/*
 * Draws permission-matrix rows onto a PDF page and builds Word body content: headings, styled
 * paragraphs and boxed code blocks. The two PDF methods share a _Ctx passed by ref. Each passes
 * the 13-point row height to _check before drawing, then advances state.y by 13, so successive
 * calls stack rows downward. Both start columns at x = 66 and take column widths from BarValues.
 * The Word methods append straight to the given Body, so content appears in call order, and
 * AddWordHeading hands deep levels to AddWordParagraph.
 */
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharpFont = PdfSharp.Drawing.XFont;
using PdfSharpBrush = PdfSharp.Drawing.XSolidBrush;
using PdfSharpPen = PdfSharp.Drawing.XPen;
using PdfSharpColor = PdfSharp.Drawing.XColor;
using PdfSharpHAlign = PdfSharp.Drawing.Layout.XParagraphAlignment;
using PdfSharpFontStyleBit = PdfSharp.Drawing.XFontStyleEx;
using PdfSharpStringFormat = PdfSharp.Drawing.XStringFormats;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using WinFormsForm = System.Windows.Forms.Form;
using Microsoft.Win32;

namespace Lordalin.Services
{
    public static partial class ExportService
    {
        /// <summary>
        /// Draws the column captions, pairing each BarLabels entry with the width at the same
        /// position in BarValues.
        /// </summary>
        private static void DrawPermissionHeaderRow(ref _Ctx state)
        {
            _check(13, ref state);
            var headerFont = new PdfSharpFont("Arial", 7, PdfSharpFontStyleBit.Bold);
            var x = 66.0;
            // Zip stops at the shorter sequence, so surplus labels or widths are dropped. Widths
            // accumulate into x: with widths 20 and 30, the labels start at 66 and 86.
            foreach (var (label, width) in BarLabels().Zip(BarValues(), (label, width) => (label, width)))
            {
                state.gfx.DrawString(label, headerFont, new PdfSharpBrush(state.clrLabel), new PdfSharp.Drawing.XRect(x, state.y, width, 13), PdfSharpStringFormat.TopLeft);
                x += width;
            }
            // Moves the cursor below the header so the first permission row does not overlap it.
            state.y += 13;
        }

        private static void DrawPermissionRow(string principal, bool fc, bool rd, bool wr, bool en, bool ae, ref _Ctx state)
        {
            _check(13, ref state);
            var flags = new[] { fc, rd, wr, en, ae };
            var colors = BarColors();
            var widths = BarValues();
            var x = 66.0;
            // Exactly five columns are drawn. The flags order fc, rd, wr, en, ae must match the
            // order of BarColors and BarValues, and both must hold
            // at least five entries.
            for (var i = 0; i < 5; i++)
            {
                // A set flag is coloured with the BarColors entry at the same index, and an unset
                // flag is drawn in light gray (200, 200, 200).
                var brush = flags[i] ? new PdfSharpBrush(colors[i]) : new PdfSharpBrush(PdfSharp.Drawing.XColor.FromArgb(200, 200, 200));
                // Set flags show "?" and unset flags show " - ", both in the monospaced font so
                // the columns line up.
                state.gfx.DrawString(flags[i] ? "?" : " - ", state.monoFont, brush, new PdfSharp.Drawing.XRect(x, state.y, widths[i], 13), PdfSharpStringFormat.TopLeft);
                x += widths[i];
            }
            // The principal name fills the rest of the row, and its right edge always falls at 545
            // (50 + 495). If the five widths sum to 100, x is 166 and the width is 495 - 116 =
            // 379.
            state.gfx.DrawString(principal, state.bodyFont, new PdfSharpBrush(state.clrBody), new PdfSharp.Drawing.XRect(x, state.y, 495 - (x - 50), 13), PdfSharpStringFormat.TopLeft);
            state.y += 13;
        }

        /// <summary>
        /// Levels 1 and 2 map to Heading1 and Heading2. Level 3, and any value below 4 including
        /// zero or negatives, maps to Heading3. Level 4 and above becomes a bold 11-point paragraph
        /// in 1A2E5A instead of a styled one.
        /// </summary>
        internal static void AddWordHeading(Body body, string text, int level)
        {
            if (level >= 4)
            {
                AddWordParagraph(body, text, bold: true, italic: false, fontSizeHalfPt: 22, colorHex: "1A2E5A");
                return;
            }
            string styleId;
            switch (level)
            {
                case 1: styleId = "Heading1"; break;
                case 2: styleId = "Heading2"; break;
                default: styleId = "Heading3"; break;
            }
            var paragraph = new Paragraph();
            var properties = new ParagraphProperties(new ParagraphStyleId { Val = styleId });
            paragraph.AppendChild(properties);
            // Preserve keeps leading and trailing spaces that Word would otherwise collapse.
            var run = new Run(new DocumentFormat.OpenXml.Wordprocessing.Text(text) { Space = SpaceProcessingModeValues.Preserve });
            paragraph.AppendChild(run);
            body.AppendChild(paragraph);
        }

        /// <summary>
        /// Writes one paragraph with a single run. Font size is in half-points, so the default 20
        /// gives 10 pt. A null colorHex adds no colour element, so the colour is inherited from the
        /// style.
        /// </summary>
        internal static void AddWordParagraph(Body body, string text, bool bold = false, bool italic = false,
                             int fontSizeHalfPt = 20, string colorHex = null, bool centered = false)
        {
            var para = new Paragraph();
            if (centered)
            {
                para.AppendChild(new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center }));
            }

            var rp = new RunProperties();
            if (bold) rp.AppendChild(new Bold());
            if (italic) rp.AppendChild(new Italic());
            rp.AppendChild(new FontSize { Val = fontSizeHalfPt.ToString() });
            if (colorHex != null)
                rp.AppendChild(new Color { Val = colorHex });

            var pRun = new Run();
            pRun.AppendChild(rp);
            pRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(text) { Space = SpaceProcessingModeValues.Preserve });
            para.AppendChild(pRun);
            body.AppendChild(para);
        }

        /// <summary>
        /// Emits an optional bold 9-point label paragraph, then a one-cell, full-width bordered
        /// table. The table holds one monospaced paragraph per line of content, and a blank
        /// paragraph follows it.
        /// </summary>
        internal static void AddWordCodeBlock(Body body, string content, string label = "")
        {
            if (!string.IsNullOrEmpty(label))
            {
                var labelPara = new Paragraph();
                var labelRP = new RunProperties();
                labelRP.AppendChild(new Bold());
                labelRP.AppendChild(new FontSize { Val = "18" });
                labelRP.AppendChild(new Color { Val = "333333" });
                var labelRun = new Run();
                labelRun.AppendChild(labelRP);
                labelRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(label) { Space = SpaceProcessingModeValues.Preserve });
                labelPara.AppendChild(labelRun);
                body.AppendChild(labelPara);
            }

            var codeTable = new Table();
            // Pct width 5000 means 100%, since the unit is fiftieths of a percent. Border size 4
            // is in eighths of a point, giving half-point borders.
            codeTable.AppendChild(new TableProperties(
                new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" },
                    new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" },
                    new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" },
                    new RightBorder { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" }
                )));

            var codeRow = new TableRow();
            var codeCell = new TableCell();
            // Cell margins are in dxa (twentieths of a point): 60 is 3 pt top and bottom, and 120
            // is 6 pt left and right.
            codeCell.AppendChild(new TableCellProperties(
                new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F5F5F5" },
                new TableCellMargin(
                    new TopMargin { Width = "60", Type = TableWidthUnitValues.Dxa },
                    new BottomMargin { Width = "60", Type = TableWidthUnitValues.Dxa },
                    new LeftMargin { Width = "120", Type = TableWidthUnitValues.Dxa },
                    new RightMargin { Width = "120", Type = TableWidthUnitValues.Dxa }
                )));

            var anyLines = false;
            // Splitting on '\n' and trimming '\r' handles both LF and CRLF text: "a\r\nb" yields
            // "a" and "b". Null content throws here.
            var cLines = content.Split('\n');
            foreach (var cLine in cLines)
            {
                var cText = StripXmlInvalid(cLine.TrimEnd('\r'));
                var cPara = new Paragraph();
                // Zero spacing after and a 240 auto line give single spacing, so code lines sit
                // flush like a listing.
                cPara.AppendChild(new ParagraphProperties(
                    new SpacingBetweenLines
                    {
                        After = "0",
                        Line = "240",
                        LineRule = LineSpacingRuleValues.Auto
                    }));

                var cRP = new RunProperties();
                cRP.AppendChild(new RunFonts { Ascii = "Courier New", HighAnsi = "Courier New" });
                cRP.AppendChild(new FontSize { Val = "16" });
                cRP.AppendChild(new Color { Val = "222222" });
                var cRun = new Run();
                cRun.AppendChild(cRP);
                cRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(cText) { Space = SpaceProcessingModeValues.Preserve });
                cPara.AppendChild(cRun);
                codeCell.AppendChild(cPara);
                anyLines = true;
            }

            // Ensures the cell ends with a paragraph, which Word requires of every table cell.
            if (!anyLines)
                codeCell.AppendChild(new Paragraph());

            codeRow.AppendChild(codeCell);
            codeTable.AppendChild(codeRow);
            body.AppendChild(codeTable);
            // The trailing empty paragraph separates the table from whatever is appended next.
            body.AppendChild(new Paragraph());
        }
    }
}
