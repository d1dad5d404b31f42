/*
 * Exports certificate templates, each paired with its access-control entries, to a PDF report or
 * an Excel workbook. Both public entry points check the evaluation gate first and then walk the
 * list in order. The PDF path gives each template at least one A4 page. The Excel path writes one
 * summary sheet followed by one detail sheet per template. Both formats use the same section
 * order, the same skip-empty-value rule and the same split of ACEs into enroll and non-enroll
 * groups, so a layout change in one format usually has to be repeated in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin.Services
{
    public static partial class ExportService
    {
        /// <summary>
        /// Hard stop only in evaluation, where Lordalin isn't licensed -- blocks the export path directly.
        /// </summary>
        private static void EnsureExportAllowed()
        {
            // The check runs before any document object is built, so an evaluation install throws
            // without creating or overwriting the target file.
            if (AppSettings.IsEvaluationInstall())
                throw new InvalidOperationException(Lang.T("Export is disabled in evaluation mode. Activate a license to transfer data out of Lordalin."));
        }

        // -- PDF EXPORT ------------------------------------------------------------

        public static void ExportToPdf(string path,
            List<(CertificateTemplate T, List<(string Principal, bool FullControl, bool Read,
                                               bool Write, bool Enroll, bool AutoEnroll)> ACL)> data)
        {
            // This must stay first: the throw from an evaluation install has to happen before
            // doc.Save can write anything to path.
            EnsureExportAllowed();
            var doc = new PdfDocument();
            doc.Info.Title   = Lang.T("Certificate Templates Report");
            doc.Info.Author  = "Lordalin";
            // The subject is stamped with local time, minute precision, in a fixed yyyy-MM-dd
            // HH:mm pattern regardless of culture.
            doc.Info.Subject = $"Generated {DateTime.Now:yyyy-MM-dd HH:mm}";

            // Templates are rendered in list order, each starting on a fresh page; an empty list
            // still saves a document, just with no pages added.
            foreach (var (t, acl) in data)
                RenderTemplateToPdf(doc, t, acl);

            doc.Save(path);
        }

        private static void RenderTemplateToPdf(PdfDocument doc, CertificateTemplate t,
            List<(string Principal, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll)> acl)
        {
            // A4 in points with 50-point margins on every side, giving a content width of 595 -
            // 2*50 = 495.
            const double PW = 595, PH = 842, MX = 50, MY = 50, CW = PW - MX * 2;

            // page, gfx and y are captured and mutated by the local functions below; PdfNewPage
            // reassigns all three, so later drawing lands on the new page.
            var page    = doc.AddPage(); page.Width = XUnit.FromPoint(PW); page.Height = XUnit.FromPoint(PH);
            var gfx     = XGraphics.FromPdfPage(page);
            // Vertical cursor in points from the top; every draw helper paints at y and then
            // advances it, so the call order is the visual order.
            double y    = MY;

            var titleFont   = new XFont("Arial", 14, XFontStyleEx.Bold);
            var sectionFont = new XFont("Arial", 9,  XFontStyleEx.Bold);
            var labelFont   = new XFont("Arial", 8,  XFontStyleEx.Bold);
            var bodyFont    = new XFont("Arial", 8,  XFontStyleEx.Regular);
            var smallFont   = new XFont("Arial", 8,  XFontStyleEx.Bold);
            var monoFont    = new XFont("Courier New", 7, XFontStyleEx.Regular);

            var clrSection  = XColor.FromArgb(44,  100, 170);
            var clrLabel    = XColor.FromArgb(80,  80,  110);
            var clrBody     = XColor.FromArgb(20,  20,  20);
            var clrDanger   = XColor.FromArgb(180, 0,   0);
            var clrWarn     = XColor.FromArgb(150, 90,  0);
            var clrGood     = XColor.FromArgb(20,  110, 20);
            var clrGray     = XColor.FromArgb(120, 120, 120);

            // Title
            gfx.DrawString(t.DisplayName, titleFont, new XSolidBrush(XColor.FromArgb(30,60,120)),
                new XRect(MX, y, CW, titleFont.Height + 4), XStringFormats.TopLeft);
            // The cursor moves by the title font height plus 4, matching the rectangle height used
            // for the title.
            y += titleFont.Height + 4;

            string typeStr = t.ShortName + "   |   " + Lang.T(t.IsCustomTemplate ? "Custom Template" : "Default (Built-in)");
            gfx.DrawString(typeStr, bodyFont, new XSolidBrush(clrGray),
                new XRect(MX, y, CW, 13), XStringFormats.TopLeft);
            // The advance of 17 is larger than the 13-point box, leaving a 4-point gap before the
            // rule line.
            y += 17;

            gfx.DrawLine(new XPen(clrSection, 0.75), MX, y, PW - MX, y);
            y += 8;

            // Section heading in the section colour; it advances 15 points and never starts a new
            // page.
            void PdfHeader(string text)
            {
                gfx.DrawString(text, sectionFont, new XSolidBrush(clrSection),
                    new XRect(MX, y, CW, 13), XStringFormats.TopLeft);
                y += 15;
            }
            // Label in a 150-point column, value starting 2 points to its right; an empty or null
            // value draws nothing and does not move y, so optional fields simply vanish.
            void PdfRow(string label, string value, XColor? clr = null)
            {
                if (string.IsNullOrEmpty(value)) return;
                gfx.DrawString(label, labelFont, new XSolidBrush(clrLabel),
                    new XRect(MX, y, 150, 12), XStringFormats.TopLeft);
                gfx.DrawString(value, bodyFont, new XSolidBrush(clr ?? clrBody),
                    new XRect(MX + 152, y, CW - 152, 12), XStringFormats.TopLeft);
                y += 14;
            }
            // Unlike PdfRow, the caller chooses the advance, so an 8-point font can be packed
            // tighter than the fixed 12-point box.
            void PdfText(string text, XFont font, XColor clr, double advance)
            {
                gfx.DrawString(text, font, new XSolidBrush(clr),
                    new XRect(MX, y, CW, 12), XStringFormats.TopLeft);
                y += advance;
            }
            // Bullets are indented 14 points and advance 13 points per item.
            void PdfBullet(string item, XColor? clr = null)
            {
                gfx.DrawString("• " + item, bodyFont, new XSolidBrush(clr ?? clrBody),
                    new XRect(MX + 14, y, CW - 14, 11), XStringFormats.TopLeft);
                y += 13;
            }
            // Starts a fresh A4 page and resets the cursor to the top margin; only PdfAclRow calls
            // it.
            void PdfNewPage()
            {
                page = doc.AddPage(); page.Width = XUnit.FromPoint(PW); page.Height = XUnit.FromPoint(PH);
                gfx  = XGraphics.FromPdfPage(page);
                y    = MY;
            }
            // Disposes the graphics context that is current at this point, which is the one on the
            // last page in use.
            void PdfFinish()
            {
                gfx.Dispose();
            }

            // Security
            if (t.SecurityIssues.Count > 0)
            {
                PdfHeader(Lang.T("Security Alerts"));
                foreach (var issue in t.SecurityIssues)
                    PdfText(issue, smallFont, issue.StartsWith("??") ? clrDanger : clrWarn, 8);
            }

            PdfHeader(Lang.T("Identity"));
            PdfRow(Lang.T("Display Name:"),   t.DisplayName);
            PdfRow(Lang.T("Short Name:"),     t.ShortName);
            PdfRow(Lang.T("Type:"),           Lang.T(t.IsCustomTemplate ? "Custom" : "Default (built-in Microsoft template)"));
            PdfRow(Lang.T("OID:"),            t.OID);
            // A zero schema version or revision becomes an empty string, which makes PdfRow skip
            // that row entirely.
            PdfRow(Lang.T("Schema Version:"), t.SchemaVersion > 0 ? $"V{t.SchemaVersion}" : "");
            PdfRow(Lang.T("Revision:"),       t.Revision > 0 ? t.Revision.ToString() : "");
            PdfRow(Lang.T("Created:"),        t.WhenCreated);
            PdfRow(Lang.T("Modified:"),       t.WhenChanged);

            PdfHeader(Lang.T("Publication"));
            // PublishedOn is a comma-separated list; for example " CA1, ,CA2" yields bullets for
            // CA1 and CA2, because blank pieces are trimmed and dropped.
            if (!string.IsNullOrEmpty(t.PublishedOn))
                foreach (var ca in t.PublishedOn.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray())
                { PdfBullet(ca, clrGood); }
            else
                PdfBullet(Lang.T("(Not published on any CA)"), clrGray);

            PdfHeader(Lang.T("Validity & Renewal"));
            PdfRow(Lang.T("Validity Period:"),  t.ValidityPeriod);
            PdfRow(Lang.T("Renewal Overlap:"),   t.RenewalOverlap);

            PdfHeader(Lang.T("Cryptography"));
            PdfRow(Lang.T("Minimum Key Size:"), t.MinimumKeySize > 0 ? $"{t.MinimumKeySize} bits" : "");
            PdfRow(Lang.T("Key Usage:"),         t.KeyUsage);

            if (t.ExtendedKeyUsages.Count > 0)
            {
                PdfText(Lang.T("Extended Key Usages:"), labelFont, clrLabel, 14);
                foreach (var oid in t.ExtendedKeyUsages)
                {
                    // When the name lookup returns the OID itself, only the OID is printed;
                    // otherwise the bullet reads as the name followed by the OID in parentheses.
                    string name = LdapService.EkuOidName(oid);
                    PdfBullet(name.Equals(oid) ? oid : name + "  (" + oid + ")");
                }
            }
            if (t.DefaultCSPs.Count > 0)
            {
                PdfText(Lang.T("Default CSPs:"), labelFont, clrLabel, 14);
                foreach (var csp in t.DefaultCSPs)
                    PdfBullet(csp);
            }

            PdfHeader(Lang.T("Flags"));
            // The placeholder "(none)" is passed for zero flags because an empty value would make
            // PdfRow hide the row altogether.
            PdfRow(Lang.T("Enrollment Flags:"),   t.EnrollmentFlags  != 0 ? DecodeEnrollmentFlags(t.EnrollmentFlags) : Lang.T("(none)"));
            PdfRow(Lang.T("Name Flags:"),          t.CertificateNameFlags != 0 ? DecodeCertNameFlags(t.CertificateNameFlags) : Lang.T("(none)"));
            // Raw flag values are printed as 8-digit uppercase hex, so a value of 16 prints as
            // 0x00000010.
            PdfRow(Lang.T("Private Key Flags:"),   t.PrivateKeyFlags != 0 ? $"0x{t.PrivateKeyFlags:X8}" : Lang.T("(none)"));
            PdfRow(Lang.T("General Flags:"),       t.GeneralFlags    != 0 ? $"0x{t.GeneralFlags:X8}"    : Lang.T("(none)"));

            if (t.SupersededTemplates.Count > 0)
            {
                PdfHeader(Lang.T("Supersedes"));
                foreach (var sup in t.SupersededTemplates)
                    PdfBullet(sup);
            }

            PdfHeader(Lang.T("Enrollment Permissions"));
            // An ACE with Enroll or AutoEnroll lands here whatever its other rights are.
            var enrollRows     = acl.Where(e => e.Enroll || e.AutoEnroll).ToList();

            if (enrollRows.Count == 0)
            {
                // This bullet is shown for an empty ACL as well as for one that has no enroll
                // rights.
                PdfBullet(Lang.T("(No enroll ACEs found or insufficient rights to read ACL)"), clrGray);
            }
            else
            {
                PdfAclHeader();
                foreach (var ace in enrollRows)
                    PdfAclRow(ace.Principal, ace.FullControl, ace.Read, ace.Write, ace.Enroll, ace.AutoEnroll);
            }

            // This holds ACEs with neither enroll right but with at least one of FullControl, Read
            // or Write; ACEs with none of the five flags appear in neither table.
            var otherACEs      = acl.Where(e => !e.Enroll && !e.AutoEnroll && (e.FullControl || e.Read || e.Write)).ToList();
            if (otherACEs.Count > 0)
            {
                PdfHeader(Lang.T("Additional Permissions"));
                PdfAclHeader();
                foreach (var ace in otherACEs)
                    PdfAclRow(ace.Principal, ace.FullControl, ace.Read, ace.Write, ace.Enroll, ace.AutoEnroll);
            }

            // The local functions declared after this call are still in scope for the code above,
            // since C# local functions can be used before their declaration.
            PdfFinish();

            void PdfAclHeader()
            {
                string[] cols = ["Full Control", "Read", "Write", "Enroll", "AutoEnroll", "Principal"];
                // Column x offsets must stay identical to the cx array in PdfAclRow, or the marks
                // will drift from their headers.
                double[] cx   = [MX, MX+80, MX+165, MX+230, MX+300, MX+370];
                for (int i = 0; i < cols.Length; i++)
                    gfx.DrawString(cols[i], labelFont, new XSolidBrush(clrLabel),
                        new XRect(cx[i], y, i < 5 ? 80 : CW - 370, 12), XStringFormats.TopLeft);
                y += 14;
            }
            void PdfAclRow(string principal, bool fc, bool r, bool w, bool e, bool ae)
            {
                // A page break happens only between ACL rows, once y passes 842 - 50 - 20 = 772;
                // the header row is not repeated on the new page.
                if (y > PH - MY - 20) PdfNewPage();
                // A set flag shows the "?" mark and an unset one shows an empty string, each drawn
                // centred in a 75-point box.
                var vals  = new[] { fc ? "?" : "", r ? "?" : "", w ? "?" : "", e ? "?" : "", ae ? "?" : "" };
                // Colours follow the column order FullControl, Read, Write, Enroll, AutoEnroll;
                // set FullControl and Enroll use the danger colour and unset cells are gray.
                var clrs  = new[] {
                    fc  ? clrDanger : clrGray,
                    r   ? clrGood   : clrGray,
                    w   ? clrWarn   : clrGray,
                    e   ? clrDanger : clrGray,
                    ae  ? clrWarn   : clrGray
                };
                double[] cx = [MX, MX+80, MX+165, MX+230, MX+300, MX+370];
                for (int i = 0; i < vals.Length; i++)
                    gfx.DrawString(vals[i], bodyFont, new XSolidBrush(clrs[i]),
                        new XRect(cx[i], y, 75, 11), XStringFormats.TopCenter);
                gfx.DrawString(principal, bodyFont, new XSolidBrush(clrBody),
                    new XRect(MX + 370, y, CW - 370, 11), XStringFormats.TopLeft);
                y += 13;
            }
        }

        // -- EXCEL EXPORT ----------------------------------------------------------

        public static void ExportToExcel(string path,
            List<(CertificateTemplate T, List<(string Principal, bool FullControl, bool Read,
                                               bool Write, bool Enroll, bool AutoEnroll)> ACL)> data)
        {
            EnsureExportAllowed();
            // The using declaration disposes the workbook when the method exits, which comes after
            // SaveAs has run.
            using var wb = new XLWorkbook();

            // Summary sheet
            BuildSummarySheet(wb, data);

            // One sheet per template
            foreach (var (t, acl) in data)
                BuildTemplateSheet(wb, t, acl);

            // Nothing is written to disk until every sheet has been built, so an exception while
            // building leaves no partial file behind.
            wb.SaveAs(path);
        }

        private static void BuildSummarySheet(IXLWorkbook wb,
            List<(CertificateTemplate T, List<(string Principal, bool FullControl, bool Read,
                                               bool Write, bool Enroll, bool AutoEnroll)> ACL)> data)
        {
            // The summary is added before any template sheet, so it becomes the first tab; this
            // also claims the name "Summary" before the uniqueness loop in BuildTemplateSheet
            // runs.
            var ws = wb.Worksheets.Add("Summary");
            var headers = new[] { "Display Name", "Short Name", "Type", "OID", "Schema",
                                  "Published On", "Validity", "Min Key Size", "Key Usage",
                                  "Security Status", "Security Issues" };
            for (int c = 0; c < headers.Length; c++)
            {
                // ClosedXML cells are 1-based, hence c + 1; the header row is row 1.
                var cell = ws.Cell(1, c + 1);
                cell.Value = headers[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(44, 100, 170);
                cell.Style.Font.FontColor = XLColor.White;
            }

            for (int r = 0; r < data.Count; r++)
            {
                var (t, _) = data[r];
                // Data starts on row 2, so template index 0 is written to row 2.
                int row = r + 2;
                ws.Cell(row, 1).Value = t.DisplayName;
                ws.Cell(row, 2).Value = t.ShortName;
                ws.Cell(row, 3).Value = t.IsCustomTemplate ? "Custom" : "Default";
                ws.Cell(row, 4).Value = t.OID;
                ws.Cell(row, 5).Value = t.SchemaVersion > 0 ? $"V{t.SchemaVersion}" : "";
                ws.Cell(row, 6).Value = t.PublishedOn;
                ws.Cell(row, 7).Value = t.ValidityPeriod;
                ws.Cell(row, 8).Value = t.MinimumKeySize > 0 ? $"{t.MinimumKeySize} bits" : "";
                ws.Cell(row, 9).Value = t.KeyUsage;
                ws.Cell(row, 10).Value = t.SecurityStatus.ToString();
                // Leading whitespace, then leading '?' characters, then whitespace again are
                // stripped from each issue before joining with "; ". For example, "?? Weak key"
                // becomes "Weak key".
                ws.Cell(row, 11).Value = string.Join("; ", t.SecurityIssues.Select(s => s.TrimStart().TrimStart('?').TrimStart()));

                // Critical rows get a light red fill and Warning rows a light yellow fill; any
                // other status leaves the row unfilled.
                if (t.SecurityStatus == SecurityLevel.Critical)
                    ws.Row(row).Style.Fill.BackgroundColor = XLColor.FromArgb(255, 220, 220);
                else if (t.SecurityStatus == SecurityLevel.Warning)
                    ws.Row(row).Style.Fill.BackgroundColor = XLColor.FromArgb(255, 245, 200);
            }

            // Every used column is auto-fitted, but its width is kept between 8 and 80.
            ws.Columns().AdjustToContents(8, 80);
        }

        private static void BuildTemplateSheet(IXLWorkbook wb,
            CertificateTemplate t,
            List<(string Principal, bool FullControl, bool Read,
                  bool Write, bool Enroll, bool AutoEnroll)> acl)
        {
            // Excel caps sheet names at 31 characters; the base name is cut to 28 characters so
            // that a numeric suffix can be added later.
            string sheetName = t.ShortName.Length > 28 ? t.ShortName[..28] : t.ShortName;
            // ensure unique
            int suffix = 2;
            // On a name clash the name is cut to 26 characters and "_2", "_3" and so on are added
            // until it is unused. Two 30-character names sharing their first 26 characters
            // therefore give the first 28-character cut and then the 26-character cut plus "_2".
            while (wb.Worksheets.Contains(sheetName))
                sheetName = (t.ShortName.Length > 26 ? t.ShortName[..26] : t.ShortName) + $"_{suffix++}";

            var ws  = wb.Worksheets.Add(sheetName);
            // Row cursor shared by the local helpers below and passed by ref to WriteAclHeader and
            // WriteAclRow; every writer advances it past what it wrote.
            int row = 1;

            // Skips one row to leave a blank spacer, writes a merged A-to-E heading bar, then
            // moves to the next row.
            void SheetHeader(string text)
            {
                row++;
                ws.Range(row, 1, row, 5).Merge();
                var c = ws.Cell(row, 1);
                c.Value = text;
                c.Style.Font.Bold = true;
                c.Style.Font.FontSize = 10;
                c.Style.Fill.BackgroundColor = XLColor.FromArgb(44, 100, 170);
                c.Style.Font.FontColor = XLColor.White;
                row++;
            }
            // As in the PDF, an empty value writes nothing and leaves row unchanged; the value is
            // merged across columns B to E.
            void SheetRow(string label, string value)
            {
                if (string.IsNullOrEmpty(value)) return;
                ws.Cell(row, 1).Value = label;
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromArgb(80, 80, 110);
                ws.Cell(row, 2).Value = value;
                ws.Range(row, 2, row, 5).Merge();
                row++;
            }

            // The items are materialised once; an empty sequence writes neither the label nor any
            // rows, which is why DefaultCSPs is passed below without a count check.
            void SheetBullets(string label, IEnumerable<string> items)
            {
                var list = items.ToList();
                if (list.Count == 0) return;
                ws.Cell(row, 1).Value = label;
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromArgb(80, 80, 110);
                row++;
                foreach (var item in list)
                {
                    ws.Cell(row, 2).Value = "• " + item;
                    ws.Range(row, 2, row, 5).Merge();
                    row++;
                }
            }

            // Title
            ws.Range(row, 1, row, 5).Merge();
            // The title row is merged across columns A to E before the value is set on its
            // top-left cell.
            var titleCell = ws.Cell(row, 1);
            titleCell.Value = t.DisplayName;
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.FontSize = 14;
            titleCell.Style.Font.FontColor = XLColor.FromArgb(30, 60, 120);
            row++;

            ws.Range(row, 1, row, 5).Merge();
            var typeCell = ws.Cell(row, 1);
            typeCell.Value = t.ShortName + "   |   " + Lang.T(t.IsCustomTemplate ? "Custom Template" : "Default (Built-in)");
            typeCell.Style.Font.Italic = true;
            typeCell.Style.Font.FontColor = XLColor.Gray;
            row++;

            // Security alerts
            if (t.SecurityIssues.Count > 0)
            {
                SheetHeader(Lang.T("Security Alerts"));
                foreach (var issue in t.SecurityIssues)
                {
                    ws.Range(row, 1, row, 5).Merge();
                    var c = ws.Cell(row, 1);
                    c.Value = issue;
                    c.Style.Font.Bold = true;
                    // This uses the same "??" prefix rule and the same red and amber values as the
                    // PDF alerts.
                    c.Style.Font.FontColor = issue.StartsWith("??")
                        ? XLColor.FromArgb(180, 0, 0)
                        : XLColor.FromArgb(150, 90, 0);
                    row++;
                }
            }

            SheetHeader(Lang.T("Identity"));
            SheetRow(Lang.T("Display Name:"),   t.DisplayName);
            SheetRow(Lang.T("Short Name:"),     t.ShortName);
            SheetRow(Lang.T("Type:"),           Lang.T(t.IsCustomTemplate ? "Custom" : "Default (built-in Microsoft template)"));
            SheetRow(Lang.T("OID:"),            t.OID);
            SheetRow(Lang.T("Schema Version:"), t.SchemaVersion > 0 ? $"V{t.SchemaVersion}" : "");
            SheetRow(Lang.T("Revision:"),       t.Revision > 0 ? t.Revision.ToString() : "");
            SheetRow(Lang.T("Created:"),        t.WhenCreated);
            SheetRow(Lang.T("Modified:"),       t.WhenChanged);

            SheetHeader(Lang.T("Publication"));
            // CAs are split and trimmed exactly as in the PDF, and each one goes on its own merged
            // row in green.
            if (!string.IsNullOrEmpty(t.PublishedOn))
                foreach (var ca in t.PublishedOn.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray())
                {
                    ws.Range(row, 1, row, 5).Merge();
                    // Each CA name is given the fixed "? " prefix.
                    var c = ws.Cell(row, 1); c.Value = "? " + ca;
                    c.Style.Font.FontColor = XLColor.FromArgb(20, 110, 20);
                    row++;
                }
            else
            {
                ws.Range(row, 1, row, 5).Merge();
                ws.Cell(row, 1).Value = Lang.T("(Not published on any CA)");
                ws.Cell(row, 1).Style.Font.Italic = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.Gray;
                row++;
            }

            SheetHeader(Lang.T("Validity & Renewal"));
            SheetRow(Lang.T("Validity Period:"),  t.ValidityPeriod);
            SheetRow(Lang.T("Renewal Overlap:"),   t.RenewalOverlap);

            SheetHeader(Lang.T("Cryptography"));
            SheetRow(Lang.T("Minimum Key Size:"), t.MinimumKeySize > 0 ? $"{t.MinimumKeySize} bits" : "");
            SheetRow(Lang.T("Key Usage:"),         t.KeyUsage);

            if (t.ExtendedKeyUsages.Count > 0)
                SheetBullets(Lang.T("Extended Key Usages:"),
                    t.ExtendedKeyUsages.Select(oid =>
                    {
                        string name = LdapService.EkuOidName(oid);
                        return name.Equals(oid) ? oid : name + "  (" + oid + ")";
                    }));

            SheetBullets(Lang.T("Default CSPs:"), t.DefaultCSPs);

            SheetHeader(Lang.T("Flags"));
            SheetRow(Lang.T("Enrollment Flags:"),  t.EnrollmentFlags  != 0 ? DecodeEnrollmentFlags(t.EnrollmentFlags) : Lang.T("(none)"));
            SheetRow(Lang.T("Name Flags:"),         t.CertificateNameFlags != 0 ? DecodeCertNameFlags(t.CertificateNameFlags) : Lang.T("(none)"));
            SheetRow(Lang.T("Private Key Flags:"),  t.PrivateKeyFlags != 0 ? $"0x{t.PrivateKeyFlags:X8}" : Lang.T("(none)"));
            SheetRow(Lang.T("General Flags:"),      t.GeneralFlags    != 0 ? $"0x{t.GeneralFlags:X8}"    : Lang.T("(none)"));

            if (t.SupersededTemplates.Count > 0)
            {
                SheetHeader(Lang.T("Supersedes"));
                // SheetBullets writes its own label row under the section heading.
                SheetBullets(Lang.T("Superseded Templates:"), t.SupersededTemplates);
            }

            SheetHeader(Lang.T("Enrollment Permissions"));
            // This is the same ACE split as in the PDF: enroll rows here, and rights without
            // enroll in the additional table below.
            var enrollRows = acl.Where(e => e.Enroll || e.AutoEnroll).ToList();

            if (enrollRows.Count == 0)
            {
                ws.Range(row, 1, row, 5).Merge();
                ws.Cell(row, 1).Value = Lang.T("(No enroll ACEs found or insufficient rights to read ACL)");
                ws.Cell(row, 1).Style.Font.Italic = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.Gray;
                row++;
            }
            else
            {
                // row is passed by ref so the shared cursor advances past the header and each ACE
                // row.
                WriteAclHeader(ws, ref row);
                foreach (var ace in enrollRows)
                    WriteAclRow(ws, ref row, ace.Principal, ace.FullControl, ace.Read, ace.Write, ace.Enroll, ace.AutoEnroll);
            }

            var otherACEs  = acl.Where(e => !e.Enroll && !e.AutoEnroll && (e.FullControl || e.Read || e.Write)).ToList();
            if (otherACEs.Count > 0)
            {
                SheetHeader(Lang.T("Additional Permissions"));
                WriteAclHeader(ws, ref row);
                foreach (var ace in otherACEs)
                    WriteAclRow(ws, ref row, ace.Principal, ace.FullControl, ace.Read, ace.Write, ace.Enroll, ace.AutoEnroll);
            }

            // Fixed widths are applied after all rows exist; column F, which holds the principal,
            // keeps its default width.
            ws.Column(1).Width = 22; ws.Column(2).Width = 45;
            ws.Columns(3, 5).Width = 15;
        }

        /// <summary>
        /// Writes the six bold headers in columns A to F with a thin bottom border, then advances
        /// one row.
        /// </summary>
        private static void WriteAclHeader(IXLWorksheet ws, ref int row)
        {
            var cols = new[] { "Full Control", "Read", "Write", "Enroll", "AutoEnroll", "Principal" };
            for (int i = 0; i < cols.Length; i++)
            {
                var c = ws.Cell(row, i + 1);
                c.Value = cols[i];
                c.Style.Font.Bold = true;
                c.Style.Font.FontColor = XLColor.FromArgb(80, 80, 110);
                c.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            }
            row++;
        }
        /// <summary>
        /// The five flags fill columns A to E in the same order as the headers, and the principal
        /// goes in F.
        /// </summary>
        private static void WriteAclRow(IXLWorksheet ws, ref int row,
            string principal, bool fc, bool read, bool write, bool enroll, bool ae)
        {
            var flags  = new[] { fc, read, write, enroll, ae };
            for (int i = 0; i < 5; i++)
            {
                // A set flag writes the "?" mark and an unset one writes an empty string, both
                // centred.
                ws.Cell(row, i + 1).Value = flags[i] ? "?" : "";
                ws.Cell(row, i + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            ws.Cell(row, 6).Value = principal;
            row++;
        }
    }
}
