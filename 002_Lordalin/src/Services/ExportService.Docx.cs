using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using w = DocumentFormat.OpenXml.Wordprocessing;

namespace Lordalin.Services;

// Word helpers ExportService.CpsDocx calls: the generic documentation export and marker replacement.
public static partial class ExportService
{
    /// <summary>
    /// Writes a Word document: the title, an organisation line (with city, province and country when
    /// given), the logo when <paramref name="logoPath"/> names an image file, then one paragraph per
    /// line of <paramref name="content"/>.
    /// </summary>
    public static void ExportDocumentationToDocx(string path, string title, string content,
        string org, string logoPath, string city, string province, string country)
    {
        EnsureExportAllowed();
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        var body = new w.Body();
        main.Document = new w.Document(body);

        body.Append(new w.Paragraph(new w.Run(new w.RunProperties(new w.Bold(), new w.FontSize { Val = "36" }), new w.Text(title))));
        var place = string.Join(", ", new[] { city, province, country }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var orgLine = string.Join(" — ", new[] { org, place }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (orgLine.Length > 0)
            body.Append(new w.Paragraph(new w.Run(new w.RunProperties(new w.Italic()), new w.Text(orgLine))));
        if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
            body.Append(new w.Paragraph(new w.Run(new w.Text("[" + Path.GetFileName(logoPath) + "]"))));

        foreach (var line in (content ?? "").Replace("\r\n", "\n").Split('\n'))
            body.Append(new w.Paragraph(new w.Run(new w.Text(line) { Space = SpaceProcessingModeValues.Preserve })));
        main.Document.Save();
    }

    /// <summary>
    /// Replaces each (marker, value) in the text of every paragraph of the part. A marker split
    /// over several runs is found on the paragraph's joined text; that paragraph's text is then
    /// put in its first text element and the other text elements are emptied.
    /// </summary>
    private static void ReplaceOoxmlPart(OpenXmlPartRootElement root, (string Marker, string Value)[] replacements)
    {
        foreach (var para in root.Descendants<w.Paragraph>().ToList())
        {
            var texts = para.Descendants<w.Text>().ToList();
            if (texts.Count == 0) continue;
            string joined = string.Concat(texts.Select(t => t.Text));
            string replaced = joined;
            foreach (var (marker, value) in replacements)
                replaced = replaced.Replace(marker, value ?? "");
            if (replaced == joined) continue;
            texts[0].Text = replaced;
            texts[0].Space = SpaceProcessingModeValues.Preserve;
            foreach (var t in texts.Skip(1)) t.Text = "";
        }
        root.Save();
    }
}
