/*
 * Turns one finding tuple into a series of Word paragraphs appended, in reading order, to the end
 * of a body. A grey band with a severity-coloured left bar holds the title, a severity badge and,
 * when the scope's prevFindingsSeverity map has a rank for the same finding, an improved or
 * declined marker. A source line follows. Findings whose severity text is neither Good nor N/A
 * also get detail lines and a recommendation. An optional executive statement block, with its
 * reference link, ends the output early; otherwise a bare reference may follow, and then a closing
 * spacer. Hyperlink targets are registered on the scope's mainPart.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using System;
using System.IO.Compression;
using System.Linq;
using Lordalin.Helpers;
using Lordalin.Models;
using static Lordalin.Helpers.Lang;

namespace Lordalin.Services
{
    public static partial class ExportService
    {
        private sealed partial class DocxReportScope
        {
            /// <summary>
            /// Only appends paragraphs: nothing is returned, and nothing already in body changes.
            /// The tuple is read by position: Item1 is the severity text passed to the Sev*
            /// helpers, Item3 the server, Item6 the title with Item7 as an optional prefix, and
            /// Rest.Item1 to Rest.Item5 the source, details, recommendation, reference URL and
            /// executive statement.
            /// </summary>
            internal void AppendFindingBlock(DocumentFormat.OpenXml.Wordprocessing.Body body, System.ValueTuple<string, string, string, string, string, string, string, System.ValueTuple<string, string, string, string, string>> finding)
            {
                // Both tests are case-sensitive substring matches, so any severity text containing
                // "Good" or "N/A" counts. Either one suppresses the detail and recommendation
                // paragraphs below.
                bool isGood = finding.Item1.Contains("Good");
                bool isNotApplicable = finding.Item1.Contains("N/A");
                // One accent colour drives the left bar of every grey-band paragraph and the badge
                // background, so all paragraphs of a finding line up as one continuous coloured
                // strip.
                string accentColor = ExportService.SevHex(finding.Item1);

                // Every finding starts with this header. All later paragraphs for the finding are
                // appended after it, in the order they are built here.
                var headerParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                // Border Size is in eighths of a point, so 16 is 2 pt. Spacing is in twentieths of
                // a point, so 60 is 3 pt before. Only the header gets space before, which lets the
                // following zero-spaced paragraphs join it into one shaded box.
                headerParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = accentColor } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "F5F5F5" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "60", After = "0" } }));
                // With Item7 "1.2" and Item6 "Password length" the title becomes "1.2 — Password
                // length". A null or empty Item7 leaves just Item6.
                string title = ((!string.IsNullOrEmpty(finding.Item7)) ? (finding.Item7 + " — " + finding.Item6) : finding.Item6);
                var titleRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                titleRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Bold(), new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "20" } }));
                // FontSize is in half-points, so "20" is 10 pt. The two trailing spaces separate
                // the title from the badge and survive only because Space is Preserve.
                titleRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(title + "  ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                headerParagraph.AppendChild(titleRun);
                var badgeRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                // The badge reverses the band's colours: its text colour comes from SevTextHex and
                // sits on a run-level fill of the accent colour, at 8 pt.
                badgeRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Bold(), new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "16" }, new DocumentFormat.OpenXml.Wordprocessing.Color { Val = ExportService.SevTextHex(finding.Item1) }, new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = accentColor } }));
                badgeRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text("[" + ExportService.SevLabel(finding.Item1) + "]") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                headerParagraph.AppendChild(badgeRun);
                // The lookup key lowercases the server and title but keeps Item4 as given, so
                // "SRV01", "A", "Audit" becomes "srv01|A|audit"; a change in the case of Item4
                // alone misses the match. A null map or a missing key adds no trend marker.
                if (prevFindingsSeverity != null && prevFindingsSeverity.TryGetValue(finding.Item3.ToLowerInvariant() + "|" + finding.Item4 + "|" + finding.Item6.ToLowerInvariant(), out int previousRank))
                {
                    int currentRank = ExportService.SevOrder(finding.Item1);
                    if (currentRank != previousRank)
                    {
                        // A higher SevOrder value counts as better. A previous rank of 1 and a
                        // current rank of 3 gives "▲ Improved", and the reverse gives "▼
                        // Declined", each in its own colour. Equal ranks skip the marker.
                        bool improved = (currentRank > previousRank);
                        string trendText = ((!improved) ? T("  ▼ Declined") : T("  ▲ Improved"));
                        string trendColor = ((!improved) ? "B52020" : "1A7A3C");
                        var trendRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                        trendRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Bold(), new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "16" }, new DocumentFormat.OpenXml.Wordprocessing.Color { Val = trendColor } }));
                        trendRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(trendText) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                        headerParagraph.AppendChild(trendRun);
                    }
                }
                body.AppendChild(headerParagraph);

                // Zero spacing plus the same bar and fill make the source line read as the second
                // line of the header box.
                var sourceParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                sourceParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = accentColor } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "F5F5F5" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = "0" } }));
                var sourceRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                sourceRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "666666" }, new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "16" } }));
                // The server and Rest.Item1 are passed to T for the {0} and {1} slots of the
                // template.
                sourceRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(T("Server: {0}  |  Source: {1}", finding.Item3, finding.Rest.Item1)) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                sourceParagraph.AppendChild(sourceRun);
                body.AppendChild(sourceParagraph);

                // Details and recommendation appear only for findings that are neither Good nor
                // N/A, even when those fields hold text.
                if (!isGood && !isNotApplicable)
                {
                    if (!string.IsNullOrEmpty(finding.Rest.Item2))
                    {
                        // Splitting on '\n' and trimming '\r' from each line handles both LF and
                        // CRLF text. "a\r\n\r\nb" yields three paragraphs with an empty one in the
                        // middle, so blank lines stay visible inside the box.
                        string[] detailLines = finding.Rest.Item2.Split('\n');
                        for (int index = 0; index < detailLines.Length; index++)
                        {
                            string detailLine = detailLines[index];
                            var detailParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                            detailParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = accentColor } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "F5F5F5" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = "0" } }));
                            var detailRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            detailRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "18" } }));
                            detailRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(detailLine.TrimEnd('\r')) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                            detailParagraph.AppendChild(detailRun);
                            body.AppendChild(detailParagraph);
                        }
                    }
                    if (!string.IsNullOrEmpty(finding.Rest.Item3))
                    {
                        // The recommendation stays inside the grey band but is set in italic at 9
                        // pt, after the localised label.
                        var recommendationParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                        recommendationParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = accentColor } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "F5F5F5" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = "0" } }));
                        var recommendationRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                        recommendationRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Italic(), new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "3C5082" }, new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "18" } }));
                        recommendationRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(T("Recommendation: ") + finding.Rest.Item3) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                        recommendationParagraph.AppendChild(recommendationRun);
                        body.AppendChild(recommendationParagraph);
                    }
                }
                else
                {
                    // Good and N/A findings get an empty paragraph with no border or shading
                    // instead. This closes the grey box right after the source line.
                    var spacerParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                    spacerParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = "0" } }));
                    body.AppendChild(spacerParagraph);
                }

                // A statement made only of whitespace counts as absent, and control falls through
                // to the plain reference branch below.
                if (!string.IsNullOrWhiteSpace(finding.Rest.Item5))
                {
                    var statementHeaderParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                    // The statement block uses its own bar colour and fill, so it reads as a
                    // separate box under the grey finding box.
                    statementHeaderParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = "4466AA" } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "EEF2FB" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "60", After = "0" } }));
                    var statementHeaderRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                    statementHeaderRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Bold(), new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "1E3A6A" }, new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "16" } }));
                    statementHeaderRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(T("Executive Statement")) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                    statementHeaderParagraph.AppendChild(statementHeaderRun);
                    body.AppendChild(statementHeaderParagraph);
                    string[] statementLines = finding.Rest.Item5.Split('\n');
                    for (int index = 0; index < statementLines.Length; index++)
                    {
                        string statementLine = statementLines[index];
                        var statementParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                        statementParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = "4466AA" } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "EEF2FB" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = string.IsNullOrWhiteSpace(statementLine) ? "0" : "0" } }));
                        // Whitespace-only lines keep their shaded paragraph but get no run, so
                        // gaps in the statement show as blank shaded lines. Other lines lose their
                        // trailing whitespace.
                        if (!string.IsNullOrWhiteSpace(statementLine))
                        {
                            var statementRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            statementRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "222244" }, new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "18" } }));
                            statementRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(statementLine.TrimEnd()) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                            statementParagraph.AppendChild(statementRun);
                        }
                        body.AppendChild(statementParagraph);
                    }
                    // Here the reference sits inside the statement block. The else-if branch
                    // further down handles a reference when there is no statement.
                    if (!string.IsNullOrEmpty(finding.Rest.Item4))
                    {
                        var referenceParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                        referenceParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = "4466AA" } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "EEF2FB" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "40", After = "0" } }));
                        // The URL is added to mainPart as an external relationship, and the
                        // hyperlink points at it by Id; without that relationship the link has no
                        // target. A string that is not an absolute URI makes the Uri constructor
                        // throw, and the paragraphs already appended stay in the body.
                        string relationshipId = mainPart.AddHyperlinkRelationship(new System.Uri(finding.Rest.Item4, System.UriKind.Absolute), true).Id;
                        var hyperlink = new DocumentFormat.OpenXml.Wordprocessing.Hyperlink();
                        hyperlink.Id = relationshipId;
                        var referenceRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                        referenceRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "1155CC" }, new DocumentFormat.OpenXml.Wordprocessing.Underline { Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.Single }, new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "16" } }));
                        // The link text repeats the full URL after the label. The colour and
                        // single underline are set directly on the run, since no character style
                        // is applied here.
                        referenceRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(T("Reference: ") + finding.Rest.Item4) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                        hyperlink.AppendChild(referenceRun);
                        referenceParagraph.AppendChild(hyperlink);
                        body.AppendChild(referenceParagraph);
                        // This is a plain substring test, so a URL with the tested domain text
                        // anywhere in it, in any case, skips the note. Every other URL gets the
                        // third-party caveat in italic at 7 pt.
                        if (!finding.Rest.Item4.Contains("microsoft.com", StringComparison.OrdinalIgnoreCase))
                        {
                            var noteParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                            noteParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = "4466AA" } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "EEF2FB" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = "0" } }));
                            var noteRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            noteRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Italic(), new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "666688" }, new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "14" } }));
                            noteRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(T("Note: Third-party reference. Reader should validate applicability and content accuracy.")) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                            noteParagraph.AppendChild(noteRun);
                            body.AppendChild(noteParagraph);
                        }
                    }
                    // The statement block closes with 4 pt after and returns. As a result, the
                    // generic 3 pt closing paragraph at the end is not added for this finding.
                    var statementClosingParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                    statementClosingParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = "80" } }));
                    body.AppendChild(statementClosingParagraph);
                    return;
                }
                else if (!string.IsNullOrEmpty(finding.Rest.Item4))
                {
                    // Reached only when there is no usable statement. The reference and optional
                    // note are built the same way, and styled the same, as inside the statement
                    // block.
                    var referenceParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                    referenceParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = "4466AA" } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "EEF2FB" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "40", After = "0" } }));
                    // Same external relationship as in the statement branch, so the same
                    // absolute-URI requirement applies.
                    string relationshipId = mainPart.AddHyperlinkRelationship(new System.Uri(finding.Rest.Item4, System.UriKind.Absolute), true).Id;
                    var hyperlink = new DocumentFormat.OpenXml.Wordprocessing.Hyperlink();
                    hyperlink.Id = relationshipId;
                    var referenceRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                    referenceRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "1155CC" }, new DocumentFormat.OpenXml.Wordprocessing.Underline { Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.Single }, new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "16" } }));
                    referenceRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(T("Reference: ") + finding.Rest.Item4) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                    hyperlink.AppendChild(referenceRun);
                    referenceParagraph.AppendChild(hyperlink);
                    body.AppendChild(referenceParagraph);
                    // Same domain substring test as in the statement branch, so a reference shows
                    // the same caveat whichever branch renders it.
                    if (!finding.Rest.Item4.Contains("microsoft.com", StringComparison.OrdinalIgnoreCase))
                    {
                        var noteParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                        noteParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 16U, Color = "4466AA" } }), new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "EEF2FB" }, new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = "0" } }));
                        var noteRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                        noteRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.Italic(), new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "666688" }, new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "14" } }));
                        noteRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(T("Note: Third-party reference. Reader should validate applicability and content accuracy.")) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                        noteParagraph.AppendChild(noteRun);
                        body.AppendChild(noteParagraph);
                    }
                }
                // Every path that does not return early ends with this empty paragraph with 3 pt
                // after, which spaces this finding from the next one appended to the body.
                var closingParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                closingParagraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[] { new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "0", After = "60" } }));
                body.AppendChild(closingParagraph);
            }
        }
    }
}
