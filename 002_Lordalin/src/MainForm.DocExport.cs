/*
 * Builds documentation output for the main form: helpers that turn plain text into OpenXml Word
 * paragraphs and bordered, row-shaded tables, a PDF exporter, and a read-only .docx preview. The
 * exporter first checks the document's linked path and opens it through the shell if it is a URL
 * or an existing file. Otherwise it lays out the current document's text with PdfSharp, choosing
 * the font, colour, indent and line height from each line's prefix. A single y cursor, shared by
 * local helpers, moves down as lines are drawn and resets whenever a new page starts. The preview
 * works out each paragraph's heading level from the package's style definitions, falls back to
 * naming conventions, and appends styled text to a RichTextBox in document order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    // ═══════════════════════════════════════════════════════════════════════════
    // Documentation manager (client-side / offline)
    // ═══════════════════════════════════════════════════════════════════════════

    /// <summary>Word helper: build a Paragraph with text, optional bold/italic, font size, and monospace flag.</summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Paragraph MakeWordPara(
        string text, bool bold = false, bool italic = false,
        int halfPt = 20, string? colorHex = null, bool monoFont = false,
        int indentDxa = 0)
    {
        // The paragraph always holds exactly one run containing the whole text; styling applies to
        // that run as a unit.
        var p = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
        // Indent is in twentieths of a point, so 720 gives a half-inch left indent; zero or
        // negative adds no paragraph properties.
        if (indentDxa > 0)
            p.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.Indentation
                { Left = indentDxa.ToString() }));
        // Run properties start empty and are attached only if something was added (see the
        // HasChildren check), so a plain run carries no empty properties element.
        var rp = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
        if (bold)   rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Bold());
        if (italic) rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Italic());
        if (monoFont)
            rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunFonts
            { Ascii = "Courier New", HighAnsi = "Courier New" });
        // Font size is in half-points, so the default 20 (10 pt) is left to the document default;
        // 24 would give 12 pt.
        if (halfPt != 20) rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = halfPt.ToString() });
        if (colorHex is not null) rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = colorHex });
        var r = new DocumentFormat.OpenXml.Wordprocessing.Run();
        if (rp.HasChildren) r.AppendChild(rp);
        // Preserve stops Word from collapsing leading, trailing or repeated spaces, which matters
        // for monospace text.
        r.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(text)
        { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
        p.AppendChild(r);
        return p;
    }

    /// <summary>Word helper: build a Table with a styled header row and alternating data rows.</summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Table MakeWordTablePara(
        string[] headers, string[][] rows)
    {
        // Width 5000 in Pct units means 100% of the available width, and border size 4 is in
        // eighths of a point, giving half-point single lines.
        var tbl = new DocumentFormat.OpenXml.Wordprocessing.Table();
        tbl.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableProperties(
            new DocumentFormat.OpenXml.Wordprocessing.TableWidth
            { Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct, Width = "5000" },
            new DocumentFormat.OpenXml.Wordprocessing.TableBorders(
                new DocumentFormat.OpenXml.Wordprocessing.TopBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                new DocumentFormat.OpenXml.Wordprocessing.BottomBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                new DocumentFormat.OpenXml.Wordprocessing.LeftBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                new DocumentFormat.OpenXml.Wordprocessing.RightBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                new DocumentFormat.OpenXml.Wordprocessing.InsideHorizontalBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                new DocumentFormat.OpenXml.Wordprocessing.InsideVerticalBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 }
            )
        ));
        // Header cells come from XwpfCell with isHeader true. Rows are not padded, so a row with
        // fewer cells than headers stays short.
        var headerRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
        foreach (var h in headers) headerRow.AppendChild(XwpfCell(h, isHeader: true));
        tbl.AppendChild(headerRow);
        // Shading alternates by row, not by cell, and starts off: data rows 0 and 2 are plain,
        // while rows 1 and 3 get the light fill.
        bool zebra = false;
        foreach (var row in rows)
        {
            var dataRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            foreach (var cell in row)
            {
                var tc = XwpfCell(cell, isHeader: false);
                // Shading is added only when the cell came back without its own properties, so any
                // formatting set by XwpfCell is left alone. The new properties go in at
                // index 0 because a cell's properties element must come before its paragraphs.
                if (zebra && tc.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.TableCellProperties>() is null)
                    tc.InsertAt(new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                        new DocumentFormat.OpenXml.Wordprocessing.Shading
                        { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear,
                          Color = "auto", Fill = "EEF2FB" }), 0);
                dataRow.AppendChild(tc);
            }
            tbl.AppendChild(dataRow);
            // Toggled once per data row, after all of its cells have been added.
            zebra = !zebra;
        }
        return tbl;
    }

    /// <summary>Exports the selected document as a PDF using PdfSharp (no Word/OFFICE required).</summary>
    private void DocExportPdf(string key)
    {
        // If a linked path exists, open it instead of generating a new PDF.
        string linkedPath = _currentDocRepoUrl?.Trim() ?? "";
        // A non-empty linked path takes priority. URLs and existing files are opened and the
        // method returns; a missing path asks whether to generate instead.
        if (!string.IsNullOrEmpty(linkedPath))
        {
            // The case-insensitive prefix test also matches "https" and "ftps", since they begin
            // with "http" and "ftp".
            if (linkedPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                linkedPath.StartsWith("ftp",  StringComparison.OrdinalIgnoreCase))
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(linkedPath) { UseShellExecute = true }); }
                catch (Exception ex) { AppDialog.Show(this, $"Cannot open URL:\n{ex.Message}", "Open Error", MessageBoxButtons.OK, MessageBoxIcon.Error, darkMode: _userSettings.DarkMode); }
                return;
            }
            if (System.IO.File.Exists(linkedPath))
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(linkedPath) { UseShellExecute = true }); }
                catch (Exception ex) { AppDialog.Show(this, $"Cannot open file:\n{ex.Message}", "Open Error", MessageBoxButtons.OK, MessageBoxIcon.Error, darkMode: _userSettings.DarkMode); }
                return;
            }
            // Only Yes falls through to generation; No or closing the dialog ends the export.
            if (AppDialog.Show(this,
                $"The linked path does not exist:\n{linkedPath}\n\nGenerate a new PDF instead?",
                "File Not Found", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                darkMode: _userSettings.DarkMode) != DialogResult.Yes)
                return;
        }

        // Generate PDF from document content using PdfSharp.
        string org      = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgName", "")) ? AuditService.GetAppKv("OrgName", "") : "Your Organization";
        // The French content is chosen when Lang.IsFrench is set, but the title comes from the
        // same GetDocTitle call in both cases.
        string contentMd = Lang.IsFrench ? GetDocContentFr(key) : GetDocContent(key);
        string title     = GetDocTitle(key);
        // The suggested name joins the organization and the title, for example "Your Organization
        // - Setup.pdf" when no OrgName setting is stored.
        using var sfd = new SaveFileDialog
        {
            Title  = "Save as PDF",
            Filter = "PDF Document (*.pdf)|*.pdf",
            FileName = $"{org} - {title}.pdf"
        };
        // Cancelling returns before any PDF or font work is done.
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Off Windows PDFsharp finds no fonts of its own; the fallback resolver supplies them.
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver ??= new PdfFontResolver();
            var pdfDoc = new PdfSharp.Pdf.PdfDocument();
            pdfDoc.Info.Title  = title;
            pdfDoc.Info.Author = org;
            PdfSharp.Pdf.PdfPage? page     = null;
            PdfSharp.Drawing.XGraphics? gfx = null;
            // This starting value is never drawn at, because newPage is called before the first
            // line and sets y to 50.
            double y     = 790;   // current Y cursor (points, top-left origin)
            const double marginX  = 40;
            // With a 40 pt left margin on an A4 page about 595 pt wide, text ends at 535 pt,
            // leaving roughly 60 pt on the right.
            const double maxW     = 495; // usable text width
            // The previous page's XGraphics is disposed before a new one is created. Page and gfx
            // are only valid after the first call.
            void newPage()
            {
                gfx?.Dispose();
                page = pdfDoc.AddPage();
                // A4 is about 595 × 842 points, so the 50 pt bottom limit in wrap breaks pages
                // once a line would pass y = 792.
                page.Width  = PdfSharp.Drawing.XUnit.FromMillimeter(210);
                page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(297);
                gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                y = 50;
            }
            var ftTitle = new PdfSharp.Drawing.XFont("Arial", 16, PdfSharp.Drawing.XFontStyleEx.Bold);
            var ftH2   = new PdfSharp.Drawing.XFont("Arial", 13, PdfSharp.Drawing.XFontStyleEx.Bold);
            var ftH3   = new PdfSharp.Drawing.XFont("Arial", 11, PdfSharp.Drawing.XFontStyleEx.Bold);
            var ftN    = new PdfSharp.Drawing.XFont("Arial", 9,  PdfSharp.Drawing.XFontStyleEx.Regular);
            var ftNI   = new PdfSharp.Drawing.XFont("Arial", 9,  PdfSharp.Drawing.XFontStyleEx.Italic);
            var ftMono = new PdfSharp.Drawing.XFont("Courier New", 8, PdfSharp.Drawing.XFontStyleEx.Regular);
            var ftF = new PdfSharp.Drawing.XFont("Arial", 7, PdfSharp.Drawing.XFontStyleEx.Regular);
            var cTitle  = PdfSharp.Drawing.XColor.FromArgb(30,  60,  140);
            var cH2     = PdfSharp.Drawing.XColor.FromArgb(45,  95,  175);
            var cH3     = PdfSharp.Drawing.XColor.FromArgb(60,  80,  140);
            var cN      = PdfSharp.Drawing.XColor.FromArgb(20,  20,  20);
            var cWarn   = PdfSharp.Drawing.XColor.FromArgb(160, 90,  0);
            var cInfo   = PdfSharp.Drawing.XColor.FromArgb(60,  100, 160);
            var cMono   = PdfSharp.Drawing.XColor.FromArgb(30,  100, 60);
            var cFt  = PdfSharp.Drawing.XColor.FromArgb(150, 150, 150);
            // Greedy word wrap: words are added while the measured line fits within maxW minus the
            // indent. A single word wider than that still goes on its own line, unbroken.
            void wrap(string text, PdfSharp.Drawing.XFont f, PdfSharp.Drawing.XColor color,
                      double indent, double lh)
            {
                // Split into word-wrapped lines and draw each, starting a new page when needed.
                var tokens   = text.Split(' ');
                var curLine  = "";
                var lines    = new List<string>();
                foreach (var tok in tokens)
                {
                    var test = curLine.Length == 0 ? tok : curLine + " " + tok;
                    var sz   = gfx!.MeasureString(test, f);
                    // The curLine length test makes sure the first word of a line is always
                    // accepted, so the loop cannot emit an empty line.
                    if (sz.Width > maxW - indent && curLine.Length > 0) { lines.Add(curLine); curLine = tok; }
                    else curLine = test;
                }
                if (curLine.Length > 0) lines.Add(curLine);
                foreach (var ln in lines)
                {
                    // Page breaks are checked line by line. For example, at y = 780 with lh = 14,
                    // 794 is over 792, so a new page starts and y becomes 50.
                    if (y + lh > page!.Height.Point - 50) newPage();
                    gfx!.DrawString(ln, f, new PdfSharp.Drawing.XSolidBrush(color), marginX + indent, y);
                    y += lh;
                }
            }
            // Short paragraph: start a new page first if the line would not fit.
            void wrapSimple(string text, PdfSharp.Drawing.XFont f,
                      PdfSharp.Drawing.XColor color, double indent, double lh)
            {
                // The stricter 55 pt limit moves a code line to the next page a little earlier. At
                // y = 778 with lh = 12, 790 is over 787, although wrap alone would still fit it.
                if (y + lh > page!.Height.Point - 55) newPage();
                wrap(text, f, color, indent, lh);
            }
            // The first page must exist before any wrap call, since wrap dereferences page and
            // gfx.
            newPage();
            // Splitting on '\n' and trimming '\r' from each line handles both LF and CRLF content.
            var lines = contentMd.Split('\n');
            foreach (var rawLine in lines)
            {
                var ln = rawLine.TrimEnd('\r');
                // Prefix order matters: "  • " is tested before the leading-space rule, otherwise
                // indented bullets would be drawn as monospace code. Any other line starting with
                // a space becomes trimmed Courier text. "## Setup" draws "Setup" in 13 pt bold
                // after a 4 pt gap, then adds 2 pt. An empty line advances y by 14/3, about 4.7
                // pt.
                if (ln.StartsWith("# "))       { y += 5; wrap(ln[2..],  ftTitle,  cTitle,  0,  20); y += 3; }
                else if (ln.StartsWith("## "))  { y += 4; wrap(ln[3..],  ftH2,    cH2,     0,  17); y += 2; }
                else if (ln.StartsWith("### ")) { y += 2; wrap(ln[4..],  ftH3,    cH3,     0,  14); }
                else if (ln.StartsWith("  • ")) { wrap("• " + ln[4..], ftN, cN, 24, 14); }
                else if (ln.StartsWith("• "))   { wrap(ln,              ftN, cN, 12, 14); }
                else if (ln.StartsWith("⚠ "))   { wrap(ln,              ftNI, cWarn, 0, 14); }
                else if (ln.StartsWith("ℹ "))   { wrap(ln,              ftNI, cInfo, 0, 14); }
                else if (ln.Length > 0 && ln[0] == ' '){ wrapSimple(ln.TrimStart(), ftMono, cMono, 24, 12); }
                else if (System.Text.RegularExpressions.Regex.IsMatch(ln, @"^\d+\. "))
                    wrap(ln, ftN, cN, 12, 14);
                else if (string.IsNullOrEmpty(ln)) y += 14.0 / 3;
                else wrap(ln, ftN, cN, 0, 14);
            }
            // The saved file is opened through the shell; an error at this step is reported by the
            // same catch as a save failure.
            pdfDoc.Save(sfd.FileName);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, $"Failed to save PDF:\n{ex.Message}", "Export Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error, darkMode: _userSettings.DarkMode);
        }
    }

    /// <summary>
    /// Renders the structure of a .docx file (headings + paragraphs) as rich text
    /// in the Preview tab using the System.Windows.Forms RichTextBox.
    /// </summary>
    private static void PopulateDocxPreview(RichTextBox rtf, string filePath)
    {
        // Clearing first means a file that cannot be read shows only the message, not leftover
        // text from an earlier preview.
        rtf.Clear();
        try
        {
            // The package is opened read-only and disposed when the method exits.
            using var doc  = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(filePath, isEditable: false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null) { rtf.AppendText("(Cannot read document body)"); return; }

            // Build a style-id → heading-level lookup from the style definitions part.
            var styleLevel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only styles whose lowercased display name contains "heading 1", "heading 2" or
            // "heading 3", or equals "title", are recorded. Paragraphs using any other style id go
            // through the naming fallback below.
            var styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            if (styles is not null)
            {
                foreach (var s in styles.Descendants<DocumentFormat.OpenXml.Wordprocessing.Style>())
                {
                    var id   = s.StyleId?.Value;
                    var name = s.StyleName?.Val?.Value?.ToLowerInvariant();
                    // Styles lacking either an id or a name cannot be matched and are skipped.
                    if (id is null || name is null) continue;
                    if (name.Contains("heading 1") || name == "title")  styleLevel[id] = 1;
                    else if (name.Contains("heading 2"))                 styleLevel[id] = 2;
                    else if (name.Contains("heading 3"))                 styleLevel[id] = 3;
                }
            }

            // Descendants also reaches paragraphs nested inside tables, so each table cell
            // paragraph appears as its own line, in document order.
            foreach (var para in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                // InnerText joins the text of all runs without formatting; a paragraph with no
                // text gives a blank line.
                var text = para.InnerText;
                if (string.IsNullOrEmpty(text)) { rtf.AppendText("\n"); continue; }

                var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                int level = 0;
                if (styleId is not null)
                {
                    // On a miss, TryGetValue sets level to 0 before the fallback runs. A style id
                    // of "Heading2" becomes "heading2" and gives level 2, as does the bare id "2".
                    if (!styleLevel.TryGetValue(styleId, out level))
                    {
                        // Fallback: use naming conventions.
                        var id = styleId.ToLowerInvariant();
                        level  = id.Contains("heading1") || id == "1" || id == "title" ? 1
                               : id.Contains("heading2") || id == "2"                  ? 2
                               : id.Contains("heading3") || id == "3"                  ? 3 : 0;
                    }
                }

                // Each case sets the selection font and colour before appending, so the appended
                // text takes that styling.
                switch (level)
                {
                    case 1:
                        rtf.SelectionFont  = new Font("Segoe UI", 13f, FontStyle.Bold);
                        rtf.SelectionColor = Color.FromArgb(25, 70, 155);
                        rtf.AppendText(text + "\n");
                        // Level-1 headings are followed by a thin rule of 72 box-drawing
                        // characters in a 3 pt light-blue font.
                        rtf.SelectionFont  = new Font("Segoe UI", 3f);
                        rtf.SelectionColor = Color.FromArgb(180, 200, 230);
                        rtf.AppendText(new string('─', 72) + "\n");
                        break;
                    case 2:
                        rtf.SelectionFont  = new Font("Segoe UI", 10f, FontStyle.Bold);
                        rtf.SelectionColor = Color.FromArgb(45, 95, 175);
                        // The leading newline puts space above level-2 headings only.
                        rtf.AppendText("\n" + text + "\n");
                        break;
                    case 3:
                        rtf.SelectionFont  = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                        rtf.SelectionColor = Color.FromArgb(60, 80, 140);
                        rtf.AppendText(text + "\n");
                        break;
                    default:
                        rtf.SelectionFont  = new Font("Segoe UI", 9.5f, FontStyle.Regular);
                        rtf.SelectionColor = Color.FromArgb(40, 40, 60);
                        rtf.AppendText(text + "\n");
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // Clearing again drops any partly rendered content, so only the error message remains.
            rtf.Clear();
            rtf.SelectionFont  = new Font("Segoe UI", 9.5f, FontStyle.Italic);
            rtf.SelectionColor = Color.FromArgb(140, 40, 40);
            rtf.AppendText("Preview error: " + ex.Message);
        }
    }
}
