/*
 * Helpers for exporting certificate-template and policy data to Word documents, built on the Open
 * XML SDK. Two decoders turn integer flag fields into comma-separated labels. A parser splits a
 * control description text file into per-control status and paragraphs. Other helpers strip
 * characters XML 1.0 forbids, build heading and table-of-contents styles, locate template files,
 * and load an embedded logo. ExportCpsToDocx copies the CPS template, fills its markers in the
 * body, headers and footers, and prepends an advisory banner; if no template is found, it hands
 * the fallback content to ExportDocumentationToDocx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using w = DocumentFormat.OpenXml.Wordprocessing;

namespace Lordalin.Services
{
    public static partial class ExportService
    {
        // ── Enrollment Flags decoder ─────────────────────────────────────────
        internal static string DecodeEnrollmentFlags(int flags)
        {
            // Each known bit is tested on its own, so labels come out in ascending bit order, and
            // unlisted bits are ignored. For example, 0x21 gives "Include Symmetric Algorithms,
            // Auto Enrollment".
            var parts = new List<string>();
            if ((flags & 0x00000001) != 0) parts.Add("Include Symmetric Algorithms");
            if ((flags & 0x00000002) != 0) parts.Add("Pend All Requests");
            if ((flags & 0x00000004) != 0) parts.Add("Publish To KRA Container");
            if ((flags & 0x00000008) != 0) parts.Add("Publish To DS");
            if ((flags & 0x00000010) != 0) parts.Add("Auto Enrollment Check User DS Cert");
            if ((flags & 0x00000020) != 0) parts.Add("Auto Enrollment");
            if ((flags & 0x00000040) != 0) parts.Add("Domain Authentication Client");
            if ((flags & 0x00000080) != 0) parts.Add("Require User Interaction");
            if ((flags & 0x00000200) != 0) parts.Add("Remove Invalid Cert From KIS");
            if ((flags & 0x00000400) != 0) parts.Add("Allow Enroll On Behalf Of");
            if ((flags & 0x00000800) != 0) parts.Add("Add Template Name To SAN");
            if ((flags & 0x00001000) != 0) parts.Add("Add Directory Path To Subject");
            if ((flags & 0x00010000) != 0) parts.Add("Is Default");
            if ((flags & 0x00020000) != 0) parts.Add("Is Modified");
            // If no listed bit is set, the raw value is shown as eight hex digits instead of an
            // empty string. Both 0 and 0x100 end up here, as "0x00000000" and "0x00000100".
            return parts.Count > 0 ? string.Join(", ", parts) : $"0x{flags:X8}";
        }

        // ── Certificate Name Flags decoder ───────────────────────────────────
        internal static string DecodeCertNameFlags(int flags)
        {
            // Same scheme as DecodeEnrollmentFlags with a different bit table. For example,
            // 0x00010001 gives "Enrollee Supplies Subject, Enrollee Supplies Subject Alt Name".
            var parts = new List<string>();
            if ((flags & 0x00000001)   != 0) parts.Add("Enrollee Supplies Subject");
            if ((flags & 0x00000002)   != 0) parts.Add("Add Email To Subject DN");
            if ((flags & 0x00000004)   != 0) parts.Add("Add OBJ GUID To Subject DN");
            if ((flags & 0x00000008)   != 0) parts.Add("Old Cert Supplies Subject");
            if ((flags & 0x00000010)   != 0) parts.Add("Add Directory Path To Subject");
            if ((flags & 0x00000100)   != 0) parts.Add("SMTP Alt Subject Name");
            if ((flags & 0x00000200)   != 0) parts.Add("UPN Alt Subject Name");
            if ((flags & 0x00000400)   != 0) parts.Add("DNS Alt Subject Name");
            if ((flags & 0x00000800)   != 0) parts.Add("Directory GUID Alt Subject Name");
            if ((flags & 0x00010000)   != 0) parts.Add("Enrollee Supplies Subject Alt Name");
            if ((flags & 0x00400000)   != 0) parts.Add("Subject Alt Require Domain DNS");
            if ((flags & 0x00800000)   != 0) parts.Add("Subject Alt Require SPN");
            if ((flags & 0x01000000)   != 0) parts.Add("Subject Alt Require Directory GUID");
            if ((flags & 0x02000000)   != 0) parts.Add("Subject Alt Require UPN");
            if ((flags & 0x04000000)   != 0) parts.Add("Subject Alt Require Email");
            if ((flags & 0x08000000)   != 0) parts.Add("Subject Alt Require DNS");
            if ((flags & 0x10000000)   != 0) parts.Add("Subject Require DNS As CN");
            if ((flags & 0x20000000)   != 0) parts.Add("Subject Require Email");
            if ((flags & 0x40000000)   != 0) parts.Add("Subject Require Common Name");
            // int.MinValue has only the sign bit (0x80000000) set, so this tests the top bit
            // without an unchecked cast.
            if ((flags & int.MinValue) != 0) parts.Add("Subject Require Directory Path");
            return parts.Count > 0 ? string.Join(", ", parts) : $"0x{flags:X8}";
        }

        // ── Control description file parser ───────────────────────────────────────
        private static Dictionary<string, (string Status, string[] Paragraphs)> ParseControlDescriptionFile(string[]? lines)
        {
            // Keys are control IDs compared case-insensitively. A repeated ID overwrites the
            // earlier entry, so the last block with that ID wins.
            var dict = new Dictionary<string, (string, string[])>(StringComparer.OrdinalIgnoreCase);
            // A null input yields an empty dictionary rather than an exception.
            if (lines == null) return dict;

            // Convert paragraph accumulator (blank-line-separated) into string[]
            string[] ToParagraphs(List<string> raw)
            {
                var paras = new List<string>();
                var buf   = new List<string>();
                foreach (var l in raw)
                {
                    var tl = l.Trim();
                    // Lines that are blank or start with "---" end the current paragraph and are
                    // themselves dropped. Other lines are trimmed and joined with single spaces,
                    // so "a\n b\n\nc" becomes ["a b", "c"].
                    if (string.IsNullOrEmpty(tl) || tl.StartsWith("---"))
                    {
                        // Blank line (or DDL section header) — flush paragraph
                        if (buf.Count > 0) { paras.Add(string.Join(" ", buf)); buf.Clear(); }
                    }
                    else buf.Add(tl);
                }
                // Flushes the trailing paragraph when the text does not end with a blank line.
                if (buf.Count > 0) paras.Add(string.Join(" ", buf));
                return paras.ToArray();
            }

            // Matches a control header at the start of the trimmed line. It needs 2–4 uppercase
            // letters, a hyphen, three digits, then a hyphen or em dash, as in "ABC-123 — Title".
            // Only the ID is captured; the title text is discarded.
            var controlPattern = new System.Text.RegularExpressions.Regex(
                @"^([A-Z]{2,4}-\d{3})\s*[-—]",
                System.Text.RegularExpressions.RegexOptions.Compiled);
            // Captures the value of "[STATUS: x]" or "[SEVERITY: x]" anywhere in a line.
            var statusPattern = new System.Text.RegularExpressions.Regex(
                @"\[(SEVERITY|STATUS):\s*([^\]]+)\]",
                System.Text.RegularExpressions.RegexOptions.Compiled);

            // State of the control currently being read. curId stays null until the first header,
            // so any lines before it are ignored.
            string?               curId    = null;
            string                curStatus = "";
            var                   curRaw    = new List<string>();  // paragraph accumulator

            foreach (var rawLine in lines)
            {
                var tline = rawLine.Trim();
                var m = controlPattern.Match(tline);
                if (m.Success)
                {
                    // A new header closes the previous control before the state is reset for the
                    // new ID.
                    if (curId != null) dict[curId] = (curStatus, ToParagraphs(curRaw));
                    curId = m.Groups[1].Value; curStatus = ""; curRaw.Clear();
                }
                else if (curId != null)
                {
                    // The status is looked for on the untrimmed line. A matching line is consumed
                    // whole, including any other text on it, and a later status line replaces an
                    // earlier one.
                    var sm = statusPattern.Match(rawLine);
                    if (sm.Success) { curStatus = sm.Groups[2].Value.Trim(); continue; }
                    // Raw lines are kept, blank ones included, because ToParagraphs uses the blank
                    // lines to split paragraphs.
                    curRaw.Add(rawLine);  // keep empty lines as paragraph breaks
                }
            }
            // Stores the last control, which no following header would close.
            if (curId != null) dict[curId] = (curStatus, ToParagraphs(curRaw));
            return dict;
        }

        // ── XML 1.0 invalid character sanitizer ──────────────────────────────────
        // Removes control chars below #x20 (except Tab U+0009, LF U+000A,
        // CR U+000D), DEL U+007F, U+FFFE, and U+FFFF
        private static string StripXmlInvalid(string s)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            bool hasInvalid = false;
            foreach (char c in s)
            {
                if ((c < 0x20 && c != 0x09 && c != 0x0A && c != 0x0D) ||
                     c == 0x7F || c == (char)0xFFFE || c == (char)0xFFFF)
                { hasInvalid = true; break; }
            }
            // The first pass only detects bad characters. Clean input is returned as the same
            // string instance without allocating.
            if (!hasInvalid) return s;   // fast path — nothing to strip
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= 0x20 || c == 0x09 || c == 0x0A || c == 0x0D) // keep only valid XML chars
                {
                    if (c != 0x7F && c != (char)0xFFFE && c != (char)0xFFFF)
                        sb.Append(c);
                }
            }
            return sb.ToString();
        }

        // ── Word style sheet ──────────────────────────────────────────────────────
        private static w.Styles BuildWordStyles()
        {
            // Builds three heading styles and three TOC styles with fixed IDs that paragraphs can
            // reference by StyleId.
            var styles = new w.Styles();
            // Heading styles
            var hDefs = new[] {
                ("Heading1","heading 1", 28, "163C78"),
                ("Heading2","heading 2", 22, "2264AA"),
                ("Heading3","heading 3", 20, "3366BB"),
            };
            // The size is given in points, and FontSize takes half-points, so 28 becomes "56".
            // Spacing is in twentieths of a point, so Before "240" is 12pt.
            foreach (var (id, name, sz, color) in hDefs)
            {
                var s = new w.Style { Type = w.StyleValues.Paragraph, StyleId = id };
                s.AppendChild(new w.StyleName { Val = name });
                var rPr = new w.StyleRunProperties();
                rPr.AppendChild(new w.Bold());
                rPr.AppendChild(new w.Color { Val = color });
                rPr.AppendChild(new w.FontSize { Val = (sz * 2).ToString() });
                s.AppendChild(rPr);
                s.AppendChild(new w.StyleParagraphProperties(
                    new w.SpacingBetweenLines { Before = "240", After = "60" }));
                styles.AppendChild(s);
            }
            // TOC styles (required for Word field on open)
            var tocDefs = new[] {
                ("TOC1","toc 1", 0),
                ("TOC2","toc 2", 220),
                ("TOC3","toc 3", 440),
            };
            // TOC levels differ only by left indent, in twentieths of a point: TOC2 at 220 and
            // TOC3 at 440. TOC1 gets no Indentation element at all.
            foreach (var (id, name, indent) in tocDefs)
            {
                var s = new w.Style { Type = w.StyleValues.Paragraph, StyleId = id };
                s.AppendChild(new w.StyleName { Val = name });
                var rPr = new w.StyleRunProperties();
                // "20" half-points is 10pt, applied to both normal and complex-script text.
                rPr.AppendChild(new w.FontSize { Val = "20" });
                rPr.AppendChild(new w.FontSizeComplexScript { Val = "20" });
                s.AppendChild(rPr);
                var pPr = new w.StyleParagraphProperties(
                    new w.SpacingBetweenLines { Before = "0", After = "60" });
                if (indent > 0)
                    pPr.AppendChild(new w.Indentation { Left = indent.ToString() });
                s.AppendChild(pPr);
                styles.AppendChild(s);
            }
            return styles;
        }

        // ── Template path helpers ─────────────────────────────────────────────────
        private static string? FindDocxTemplatePath()
        {
            // Preferred: template stored as an app blob, written to a temp file
            try
            {
                // Each successful call writes the stored template to a new uniquely named temp
                // file and returns that path. The extension is taken from the stored file name,
                // with ".docx" as the default.
                var (data, fileName) = Services.AuditService.GetAppBlob("DocTemplate");
                if (data != null && data.Length > 0)
                {
                    var tmpExt  = System.IO.Path.GetExtension(fileName); if (string.IsNullOrEmpty(tmpExt)) tmpExt = ".docx";
                    var tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                      $"Lordalin_DocTemplate_{Guid.NewGuid():N}{tmpExt}");
                    System.IO.File.WriteAllBytes(tmpPath, data);
                    return tmpPath;
                }
            }
            catch { }
            // Fallback: loose file next to exe
            var local = ProtectedFileService.FindBest(Path.Combine(AppContext.BaseDirectory, "docs", "PKI_Report_Template.docx"));
            // A non-null result from FindBest is returned as the template path.
            if (local != null)
                return local;
            // Fallback: mydebug source tree (design-time)
            var debugPath = Path.Combine(Directory.GetCurrentDirectory(), "mydebug", "PKI_Report_Template.docx");
            // Returns null when none of the three sources yields a template.
            return File.Exists(debugPath) ? debugPath : null;
        }

        /// <summary>
        /// Returns the path of CPS_Template.docx, or null if it is not found.
        /// </summary>
        private static string? FindCpsTemplatePath()
        {
            // Look next to the exe first, then search upward from the current
            // directory for mydebug\docs\CPS_Template.docx
            var local = Path.Combine(AppContext.BaseDirectory, "docs", "CPS_Template.docx");
            if (File.Exists(local)) return local;
            // Walks from the current directory up to the filesystem root and takes the first
            // ancestor that holds mydebug\docs\CPS_Template.docx.
            for (var dir = new System.IO.DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "mydebug", "docs", "CPS_Template.docx");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        // Copies CPS_Template.docx to path, replaces the [Country/Province],
        // [Province/State], [Document Date], [Company Name], [Date] and [ORG]
        // markers, then inserts an advisory banner at the top of the document body.
        public static void ExportCpsToDocx(string path,
            string org, string date, string city, string province, string country,
            string fallbackContent)
        {
            // Runs before any template lookup or file write.
            EnsureExportAllowed();
            var tplPath = FindCpsTemplatePath();
            if (tplPath == null)
            {
                // Without a template, the generic exporter produces the document from
                // fallbackContent, and the city, province, country and date arguments are not
                // used.
                ExportDocumentationToDocx(path, "Certification Practice Statement (CPS)", fallbackContent,
                    org, "", "", "", "");
                return;
            }
            // An existing file at path is overwritten, then edited in place.
            File.Copy(tplPath, path, overwrite: true);

            using var doc = WordprocessingDocument.Open(path, isEditable: true);
            var mainPart = doc.MainDocumentPart!;

            // Marker/value pairs applied to every part. "[Country/Province]" is filled with the
            // combined location, for example "Ottawa, Ontario, Canada".
            var replacements = new[]
            {
                ("[Country/Province]", $"{city}, {province}, {country}"),
                ("[Province/State]",   province),
                ("[Document Date]",    date),
                ("[Company Name]",     org),
                ("[Date]",             date),
                ("[ORG]",              org),
            };

            // Body
            ReplaceOoxmlPart(mainPart.Document!, replacements);

            // All headers (default, first-page, even-page)
            foreach (var hp in mainPart.HeaderParts)
                ReplaceOoxmlPart(hp.Header!, replacements);

            // All footers
            foreach (var fp in mainPart.FooterParts)
                ReplaceOoxmlPart(fp.Footer!, replacements);

            // Advisory banner — inserted once at the very top of the body
            var banner = new w.Paragraph(
                new w.ParagraphProperties(
                    new w.Shading { Val = w.ShadingPatternValues.Clear, Fill = "FFF3CD" },
                    new w.SpacingBetweenLines { After = "160" },
                    new w.Indentation { Left = "180", Right = "180" }),
                new w.Run(
                    new w.RunProperties(new w.Bold(), new w.Color { Val = "7B5200" },
                        new w.FontSize { Val = "18" }),
                    new w.Text("⚠ ADVISORY: This document has been auto-generated by Lordalin and requires manual review and ratification. It is not an official Certification Practice Statement until formally reviewed, completed, and accepted in writing by the appropriate business authority.")
                    { Space = SpaceProcessingModeValues.Preserve })
            );
            {
                // The banner is inserted after the replacements, as element 0 of the body, so it
                // comes before every template paragraph. Its FontSize "18" is 9pt, and its indent
                // of 180 is 9pt on each side.
                mainPart.Document!.Body!.InsertAt(banner, 0);
            }

            // Writes the edits back to path before the using declaration disposes the document.
            doc.Save();
        }

        // ── Embedded logo ─────────────────────────────────────────────────────────
        private static byte[]? LoadEmbeddedLordalinLogo()
        {
            // Reads the PNG embedded under a fixed manifest resource name and returns its bytes.
            try
            {
                using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Lordalin.Resources.Lordalin_logo.png");
                // A missing resource, or any exception while reading it, returns null, so callers
                // must handle the case where there is no logo.
                if (stream == null) return null;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }
    }
}
