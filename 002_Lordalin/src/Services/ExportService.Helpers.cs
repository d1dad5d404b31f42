/*
 * Builds the shared pieces the export code uses to write Word reports with the Open XML SDK and to
 * label and sort findings. The table, heading, paragraph and page-break helpers each append new
 * elements to the end of a Body passed in by the caller, so the order of calls is the order
 * content appears in the document. The severity, role, scanner and category helpers map free-text
 * codes to fill colors, labels, long names and sort keys. When nothing matches, they fall back to
 * the input or to a catch-all value. No state is kept between calls: every method is static and
 * works only on its arguments.
 */
using System;
using Lordalin.Helpers;

namespace Lordalin.Services
{
    public static partial class ExportService
    {
        // ═══════════════════════════════════════════════════════════════════════
        // INTERNAL HELPERS
        // ═══════════════════════════════════════════════════════════════════════
        internal static void WordTable(DocumentFormat.OpenXml.Wordprocessing.Body b,
            string[] headers, string[][] rows, string headerShadeHex = "2264AA")
        {
            // A Pct width counts in fiftieths of a percent, so 5000 makes the table span the full
            // text width. Border Size is in eighths of a point, so 4 gives half-point lines around
            // the table and between every cell.
            var tbl = new DocumentFormat.OpenXml.Wordprocessing.Table();
            tbl.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableWidth
                { Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct, Width = "5000" },
                new DocumentFormat.OpenXml.Wordprocessing.TableBorders(
                    new DocumentFormat.OpenXml.Wordprocessing.TopBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.BottomBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.RightBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideHorizontalBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideVerticalBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4 }
                )
            ));

            // Header row
            var hr = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            // Each header becomes one bold cell filled with headerShadeHex, with a fixed text
            // color and 9-point text (FontSize counts half-points, 18 / 2 = 9). The hex is written
            // into Fill as given, with no leading '#'.
            foreach (var h in headers)
            {
                var cell = new DocumentFormat.OpenXml.Wordprocessing.TableCell();
                cell.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.Shading
                    { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = headerShadeHex }
                ));
                // Preserve keeps leading and trailing spaces in the header text, which Word would
                // otherwise drop.
                cell.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                    new DocumentFormat.OpenXml.Wordprocessing.Run(
                        new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                            new DocumentFormat.OpenXml.Wordprocessing.Bold(),
                            new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "FFFFFF" },
                            new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "18" }
                        ),
                        new DocumentFormat.OpenXml.Wordprocessing.Text(h) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }
                    )
                ));
                hr.AppendChild(cell);
            }
            tbl.AppendChild(hr);

            // Data rows with alternating shade
            bool alt = false;
            // Each data row gets as many cells as its own array holds. Nothing pads or trims rows
            // to the header count, so a short array yields a shorter table row.
            foreach (var row in rows)
            {
                var tr = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
                foreach (var cv in row)
                {
                    var cell = new DocumentFormat.OpenXml.Wordprocessing.TableCell();
                    // alt starts false and flips after every row. The first, third and fifth data
                    // rows stay unshaded, while the second and fourth get the fixed alternate
                    // fill.
                    if (alt) cell.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                        new DocumentFormat.OpenXml.Wordprocessing.Shading
                        { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Color = "auto", Fill = "EEF2F8" }
                    ));
                    cell.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                        new DocumentFormat.OpenXml.Wordprocessing.Run(
                            new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                                new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "18" }
                            ),
                            new DocumentFormat.OpenXml.Wordprocessing.Text(cv) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }
                        )
                    ));
                    tr.AppendChild(cell);
                }
                tbl.AppendChild(tr);
                alt = !alt;
            }

            b.AppendChild(tbl);
            // The empty paragraph separates this table from whatever is appended next. In Word,
            // two tables with nothing between them join into one.
            b.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
        }

        // Severity helpers
        internal static string SevHex(string sev) { var s = sev; if (s.Contains("Critical")) { return "FF3333"; } else if (s.Contains("High")) { return "FF8800"; } else if (s.Contains("Moderate")) { return "FFCC00"; } else if (s.Contains("Low")) { return "4466CC"; } else if (s.Contains("Good")) { return "22AA22"; } else if (s.Contains("Risk Accepted")) { return "8833CC"; } else if (s.Contains("Info")) { return "888888"; } else { return "999999"; } }
        /// <summary>
        /// Like the other severity helpers, this uses case-sensitive substring tests. A lower-case
        /// "moderate" therefore gets the default, and a null sev throws on Contains.
        /// </summary>
        internal static string SevTextHex(string sev) { var s = sev; if (s.Contains("Moderate")) { return "664400"; } else if (s.Contains("Low")) { return "FFFFFF"; } else if (s.Contains("Info")) { return "FFFFFF"; } else { return "FFFFFF"; } } // Moderate needs dark text on yellow; all others use white
        /// <summary>
        /// The tests run top to bottom and the first substring found wins, so "High - Risk
        /// Accepted" becomes "HIGH". Text that matches none of them is upper-cased with the current
        /// culture.
        /// </summary>
        internal static string SevLabel(string sev) { var s = sev; if (s.Contains("Critical")) { return "CRITICAL"; } else if (s.Contains("High")) { return "HIGH"; } else if (s.Contains("Moderate")) { return "MODERATE"; } else if (s.Contains("Low")) { return "LOW"; } else if (s.Contains("Good")) { return "GOOD"; } else if (s.Contains("Risk Accepted")) { return "RISK ACCEPTED"; } else if (s.Contains("Info")) { return "INFO"; } else { return sev.ToUpper(); } }
        /// <summary>
        /// Lower numbers sort first. Info ranks ahead of Good here, and N/A has its own rank of 6.
        /// Anything unmatched gets 8 and lands after Risk Accepted at 7.
        /// </summary>
        internal static int SevOrder(string sev) { var s = sev; if (s.Contains("Critical")) { return 0; } else if (s.Contains("High")) { return 1; } else if (s.Contains("Moderate")) { return 2; } else if (s.Contains("Low")) { return 3; } else if (s.Contains("Info")) { return 4; } else if (s.Contains("Good")) { return 5; } else if (s.Contains("N/A")) { return 6; } else if (s.Contains("Risk Accepted")) { return 7; } else { return 8; } }

        // Role bucket (used for sorting report rows: CAs, then OCSP/CDP/CEWS/CEPS/NDES, then CAWE, then management tier, then HV, then DB).
        internal static int RoleRank(string r)
        {
            // Matching is exact and case-sensitive, so "ca" or "Issuing CA " with a trailing space
            // falls through to 99 and sorts after every known role. All five CA spellings share 0,
            // so they stay grouped together.
            switch (r)
            {
                case "CA": case "Root CA": case "Issuing CA": case "Policy CA": case "Enterprise Root CA": return 0;
                case "OCSP": return 1;
                case "CDP": return 2;
                case "CEWS": return 3;
                case "CEPS": return 4;
                case "NDES": return 5;
                case "CAWE": return 6;
                case "MGMT": return 7;
                case "HV": return 8;
                case "DB": return 9;
                default: return 99;
            }
        }

        // Role long name mapping for report tables
        internal static string RoleLong(string r)
        {
            // "CA" and "Issuing CA" map to the same long name, and both template section names map
            // to one title. Unknown roles, including null, come back unchanged through default.
            switch (r)
            {
                case "CA": case "Issuing CA": return "Enterprise Issuing Certificate Authority";
                case "Root CA": return "Root Certificate Authority";
                case "Policy CA": return "Policy Certificate Authority";
                case "Enterprise Root CA": return "Enterprise Root Certificate Authority";
                case "NDES": return "Network Device Enrollment Service";
                case "CEWS": return "Certificate Enrollment Web Service";
                case "CEPS": return "Certificate Enrollment Policy Service";
                case "OCSP": return "Online Certificate Status Protocol Responder";
                case "CDP": return "CRL Distribution Point";
                case "MGMT": return "Management";
                case "DB": return "Database Server";
                case "HV": return "Hypervisor";
                case "CAWE": return "Certification Authority Web Enrollment";

                // Template hygiene report sections
                case "Default Template Hygiene": return "Default Template Hygiene";
                case "Template Hygiene": return "Default Template Hygiene";

                default: return r;
            }
        }

        // Format a scan timestamp as a long date (e.g. Monday, May 11, 2026  14:32).
        internal static string FmtScanDate(string raw)
        {
            // A null or empty value is returned unchanged rather than parsed.
            if (string.IsNullOrEmpty(raw)) return raw;
            // Strip a trailing " UTC" suffix, parse, format.
            string stripped = raw.EndsWith(" UTC", StringComparison.OrdinalIgnoreCase)
                ? raw.Substring(0, raw.Length - 4).Trim() : raw;
            DateTime dt;
            // With a null provider, TryParse uses the current culture, so the same text can parse
            // differently under other regional settings. Text that fails to parse returns the
            // original raw string with its suffix still attached. The parsed value carries no
            // zone, so no UTC-to-local shift happens.
            if (!DateTime.TryParse(stripped, null, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dt))
                return raw;
            // French output uses fr-CA day and month names and no comma. Otherwise the pattern
            // runs under the current culture, so names follow the machine's settings. Both
            // patterns put two spaces before the 24-hour time.
            return Lang.IsFrench ? dt.ToString("dddd d MMMM yyyy  HH:mm", new System.Globalization.CultureInfo("fr-CA")) : dt.ToString("dddd, MMMM d, yyyy  HH:mm");
        }

        // Strip the -NNN counter suffix to get the finding category, e.g. "ESC1-001" -> "ESC1".
        internal static string CategoryOf(string id)
        {
            // Null or empty gives "" instead of throwing.
            if (string.IsNullOrEmpty(id)) return "";
            int i = id.IndexOf('-');
            // Only the first dash counts, so "esc1-A-002" gives "ESC1". Requiring i > 0 means a
            // dash at index 0 does not split: "-7" returns "-7" whole, just as an id with no dash
            // is returned whole, upper-cased.
            return i > 0 ? id.Substring(0, i).ToUpperInvariant() : id.ToUpperInvariant();
        }

        // Friendly scanner label for the Summary "Scan mode" row.
        internal static string ScannerLabel(string p)
        {
            // Codes must match exactly. Anything else, such as a lower-case code, is returned raw.
            switch (p)
            {
                case "ESC": return "ESC — Escalation Paths (SpecterOps)";
                case "ESCS": return "ESCS — Active Directory Schema";
                case "GPO": return "GPO — Group Policy Trust Distribution";
                case "IIS": return "IIS — Web Server Hardening";
                case "OS": return "OS — Operating System Hardening";
                case "NDS": return "NDS — Network Device Enrollment Service";
                case "CA": return "CA — Certification Authority";
                case "CRL": return "CRL — Certificate Revocation";
                case "OCS": return "OCS — Online Responder";
                case "CDP": return "CDP — CRL Distribution Point";
                case "CEPS": return "CEPS — Certificate Enrollment Policy Service";
                case "CEWS": return "CEWS — Certificate Enrollment Web Service";
                case "CAWE": return "CAWE — CA Web Enrollment";
                case "TPL": return "TPL — Certificate Templates";
                case "CPS": return "CPS — Cryptographic Provider Strength";
                case "FRST": return "FRST — Foreign Forest Scanning";
                case "SRV": return "SRV — Server-Level";
                case "ADS": return "ADS — AD Object Auditing";
                case "DS": return "DS — Domain Services";
                case "DC": return "DC — Domain Controllers";
                case "MGT": return "MGT — Management Tooling";
                default: return p;
            }
        }
        // ═══════════════════════════════════════════════════════════════════════
        // WORD HELPERS
        // ═══════════════════════════════════════════════════════════════════════

        internal static string Ck(bool set, string label) { return set ? label : new string('-', label.Length); }

        internal static void Heading(DocumentFormat.OpenXml.Wordprocessing.Body b, string text, int level)
        {
            // Levels 1 and 2 map directly, and every other value, including 0 or 4, falls to
            // Heading3. The run carries no formatting of its own, so its look comes from the style
            // with that id in the document's styles.
            var styleId = level == 1 ? "Heading1" : level == 2 ? "Heading2" : "Heading3";
            var p = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            p.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId { Val = styleId }));
            p.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(
                new DocumentFormat.OpenXml.Wordprocessing.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
            b.AppendChild(p);
        }

        /// <summary>
        /// halfPt counts half-points, so the default 20 is 10 pt, and that value is not written so
        /// the inherited size applies. indentDxa counts twentieths of a point, so 720 indents half
        /// an inch. color is a hex string, and null keeps the inherited color.
        /// </summary>
        internal static void P(DocumentFormat.OpenXml.Wordprocessing.Body b, string text,
            bool bold = false, bool italic = false, bool mono = false, int halfPt = 20, string color = null,
            int indentDxa = 0, bool centered = false)
        {
            var p = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            var ppr = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties();
            // A zero or negative indent adds nothing.
            if (indentDxa > 0) ppr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Indentation { Left = indentDxa.ToString() });
            if (centered) ppr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Justification { Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center });
            // Property elements are attached only when something was added to them, so a call with
            // default arguments writes a bare paragraph and run with no empty property elements.
            if (ppr.HasChildren) p.AppendChild(ppr);

            var rpr = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
            if (bold) rpr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Bold());
            if (italic) rpr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Italic());
            if (mono) rpr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunFonts { Ascii = "Courier New", HighAnsi = "Courier New" });
            if (halfPt != 20) rpr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = halfPt.ToString() });
            if (color != null) rpr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color });

            var r = new DocumentFormat.OpenXml.Wordprocessing.Run();
            if (rpr.HasChildren) r.AppendChild(rpr);
            r.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
            p.AppendChild(r);
            b.AppendChild(p);
        }

        internal static void Pb(DocumentFormat.OpenXml.Wordprocessing.Body b)
        {
            // The page break sits in its own paragraph, so content appended afterwards starts on a
            // new page.
            b.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                new DocumentFormat.OpenXml.Wordprocessing.Run(
                    new DocumentFormat.OpenXml.Wordprocessing.Break { Type = DocumentFormat.OpenXml.Wordprocessing.BreakValues.Page })));
        }
    }
}
