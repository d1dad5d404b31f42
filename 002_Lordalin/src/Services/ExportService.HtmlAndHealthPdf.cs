/*
 * Writes audit HTML to disk and renders a CA health topology image into a one-page PDF, asking for
 * a path with a save dialog whenever the caller passes none. For the PDF, entries are split into
 * root CAs and satellites. Each satellite is attached to a parent by certificate issuer match or
 * by ResolveSatelliteParentIndex, which uses two lookup tables built first: CA configs of OK
 * servers, and CES IIS paths fetched in parallel. A GDI+ bitmap is sized from the placement
 * result, encoded as PNG and drawn over the whole PDF page. DrawModelNode and DrawParentChildLine
 * draw a labelled rounded box and an arrow between two boxes.
 */
using System.IO;
using System.Runtime;
using System.Text;
using ClosedXML.Excel;
using System.Linq;
using Lordalin.Models;

namespace Lordalin.Services;

public static partial class ExportService
{
    /// <summary>
    /// Returns the path written, or an empty string when the user cancels the dialog, so callers
    /// can test for empty to detect a cancel.
    /// </summary>
    public static string ExportHtml(string content, string? filePath = null)
    {
        // A null or empty path opens the dialog, with a default name stamped to the second so
        // repeated exports don't clash.
        if (string.IsNullOrEmpty(filePath))
        {
            var dialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "HTML Files|*.html",
                FileName = $"CA_Audit_{DateTime.Now:yyyyMMdd_HHmmss}.html",
                Title = "Save CA Audit Results"
            };
            // On cancel nothing is written.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return "";
            filePath = dialog.FileName;
        }

        // The content is written exactly as given; an existing file at the path is replaced.
        File.WriteAllText(filePath, content, System.Text.Encoding.UTF8);
        return filePath;
    }

    /// <summary>
    /// Returns the saved path, or an empty string if the dialog is cancelled, in which case no
    /// parent lookups or drawing happen.
    /// </summary>
    public static string ExportHealthReportPdf(List<CaHealthData> dataList, string? filePath = null)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            var dialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "PDF Files|*.pdf",
                FileName = $"CA_Health_Topology_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                Title = "Save CA Visual Report"
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return "";
            filePath = dialog.FileName;
        }

        // Pre-calculate reverse indexes for role matching
        var caConfigMap = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(
            dataList.Where(x => x.Status == CaStatus.OK)
                .GroupBy(x => x.ServerName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().CAConfig ?? "", StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        // Server name to CES IIS physical paths, case-insensitive. It is concurrent because the
        // parallel loop below writes to it from several threads.
        var cesIisPathsMap = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.List<string>>(StringComparer.OrdinalIgnoreCase);

        // The Any check skips starting a parallel loop when no entry has a CEWS or CEPS role.
        if (dataList.Any(h => AppSettings.HasAnyRole(h.Role, new[] { "CEWS", "CEPS" })))
        {
            // At most 10 servers are queried at once. Each task writes only its own server key, so
            // a repeated server name just overwrites the earlier result.
            Parallel.ForEach(dataList.Where(h => AppSettings.HasAnyRole(h.Role, new[] { "CEWS", "CEPS" })),
                new ParallelOptions { MaxDegreeOfParallelism = 10 }, h =>
            {
                // Any failure stores an empty list, so ResolveSatelliteParentIndex finds the key
                // but gets no IIS path to match and moves on to later rules.
                try
                {
                    // The paths come back joined by " | ". For example "a | b" splits into ["a",
                    // "b"], and empty pieces are dropped.
                    string cesPaths = ServerDiscoveryService.GetCesPhysicalPaths(h.ServerName);
                    if (!string.IsNullOrEmpty(cesPaths))
                    {
                        cesIisPathsMap[h.ServerName] = new System.Collections.Generic.List<string>(cesPaths.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    else
                    {
                        cesIisPathsMap[h.ServerName] = new System.Collections.Generic.List<string>();
                    }
                }
                catch { cesIisPathsMap[h.ServerName] = new System.Collections.Generic.List<string>(); }
            });
        }

        // The same width is used for bitmap pixels and PDF points, so one pixel maps to one point.
        int pageWidth = 1100;

        // A root has no certificate subject or is self-signed (subject equals issuer, ignoring
        // case), and its role names no service (NDES, CAWE, CEWS, CEPS, OCSP, CDP, AIA) and is not
        // exactly "Unknown".
        var roots = dataList.Where(h => (string.IsNullOrEmpty(h.CACertSubject) || h.CACertSubject.Equals(h.CACertIssuer, StringComparison.OrdinalIgnoreCase))
                                        && !h.Role.Contains("NDES", StringComparison.OrdinalIgnoreCase)
                                        && !h.Role.Contains("CAWE", StringComparison.OrdinalIgnoreCase)
                                        && !h.Role.Contains("CEWS", StringComparison.OrdinalIgnoreCase)
                                        && !h.Role.Contains("CEPS", StringComparison.OrdinalIgnoreCase)
                                        && !h.Role.Contains("OCSP", StringComparison.OrdinalIgnoreCase)
                                        && !h.Role.Contains("CDP", StringComparison.OrdinalIgnoreCase)
                                        && !h.Role.Contains("AIA", StringComparison.OrdinalIgnoreCase)
                                        && !h.Role.Equals("Unknown", StringComparison.OrdinalIgnoreCase)).ToList();
        
        // This predicate is the exact negation of the root test, so every entry lands in exactly
        // one of roots and satellites.
        var satellites = dataList.Where(h => !(string.IsNullOrEmpty(h.CACertSubject) || h.CACertSubject.Equals(h.CACertIssuer, StringComparison.OrdinalIgnoreCase))
                                            || h.Role.Contains("NDES", StringComparison.OrdinalIgnoreCase)
                                            || h.Role.Contains("CAWE", StringComparison.OrdinalIgnoreCase)
                                            || h.Role.Contains("CEWS", StringComparison.OrdinalIgnoreCase)
                                            || h.Role.Contains("CEPS", StringComparison.OrdinalIgnoreCase)
                                            || h.Role.Contains("OCSP", StringComparison.OrdinalIgnoreCase)
                                            || h.Role.Contains("CDP", StringComparison.OrdinalIgnoreCase)
                                            || h.Role.Contains("AIA", StringComparison.OrdinalIgnoreCase)
                                            || h.Role.Equals("Unknown", StringComparison.OrdinalIgnoreCase)).ToList();

        // Satellites with no service role: subordinate CAs, plus self-signed entries whose role is
        // exactly "Unknown". These are the candidate parents for service servers.
        var issuingNodes = satellites.Where(h => !(h.Role.Contains("NDES", StringComparison.OrdinalIgnoreCase)
                                                  || h.Role.Contains("CAWE", StringComparison.OrdinalIgnoreCase)
                                                  || h.Role.Contains("CEWS", StringComparison.OrdinalIgnoreCase)
                                                  || h.Role.Contains("CEPS", StringComparison.OrdinalIgnoreCase)
                                                  || h.Role.Contains("OCSP", StringComparison.OrdinalIgnoreCase)
                                                  || h.Role.Contains("CDP", StringComparison.OrdinalIgnoreCase)
                                                  || h.Role.Contains("AIA", StringComparison.OrdinalIgnoreCase))).ToList();

        // Parents are the OK issuing nodes, one per server, with the first entry winning.
        // ResolveSatelliteParentIndex returns indexes into this list.
        var satParents = issuingNodes.Where(x => x.Status == CaStatus.OK)
                                     .GroupBy(x => x.ServerName, StringComparer.OrdinalIgnoreCase)
                                     .Select(g => g.First())
                                     .ToList();

        // Maps each chosen parent entry to the satellites drawn under it. A parent can be a root
        // or an entry from satParents.
        var parentToSatellitesMap = new System.Collections.Concurrent.ConcurrentDictionary<CaHealthData, List<CaHealthData>>();
        // Satellites for which neither a root nor a resolved parent exists.
        var unplaced = new List<CaHealthData>();

        // Parent choice runs in order: a root whose subject or CA name equals the satellite's
        // issuer, then the resolver's index into satParents, then the first root.
        foreach (var h in satellites)
        {
            var bestParent = roots.FirstOrDefault(r => (!string.IsNullOrEmpty(r.CACertSubject) && r.CACertSubject.Equals(h.CACertIssuer, StringComparison.OrdinalIgnoreCase))
                                                       || r.CAName.Equals(h.CACertIssuer, StringComparison.OrdinalIgnoreCase));

            if (bestParent == null)
            {
                int parentIdx = ResolveSatelliteParentIndex(h.ServerName, h.Role, satParents, caConfigMap, cesIisPathsMap);
                // The range check discards the resolver's -1 result, which it returns when
                // satParents is empty.
                if (parentIdx >= 0 && parentIdx < satParents.Count)
                {
                    bestParent = satParents[parentIdx];
                }
            }

            // A satellite is unplaced only when no parent resolved and there are no roots at all.
            var targetRoot = bestParent ?? roots.FirstOrDefault();
            if (targetRoot != null)
            {
                var siblings = parentToSatellitesMap.GetOrAdd(targetRoot, _ => new List<CaHealthData>());
                siblings.Add(h);
            }
            else
            {
                unplaced.Add(h);
            }
        }

        // The base height is 680, plus 230 per row of four unplaced nodes, rounded up. For
        // example, 5 unplaced gives (5+3)/4 = 2 rows, so 680 + 460 = 1140; 0 unplaced gives 680.
        int pageHeight = 680 + ((unplaced.Count + 3) / 4) * 230;

        // The bitmap has the same size as the PDF page, so the image is later drawn at a scale of
        // one.
        using var bmp = new System.Drawing.Bitmap(pageWidth, pageHeight);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.White);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using var boldFont = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold);
        // The StringFormat centres each text row horizontally in its box and is passed through to
        // DrawModelNode.
        using var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center };
        using var midFont = new System.Drawing.Font("Segoe UI", 9.5f);
        using var subFont = new System.Drawing.Font("Segoe UI", 8.5f);
        // Parent-to-child arrows take their arrowhead from this pen's end cap.
        using var linePen = new System.Drawing.Pen(System.Drawing.Color.PaleVioletRed, 2.5f) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor };



        // Root/Intermediates Disjoint Topology (Side-by-Side)
        float rootX0, rootY, issuX0, issuY;

        // Root boxes are 210 by 90, stepped 224 apart, which leaves a 14-unit gap. For example, i
        // = 2 starts at rootX0 + 448. The function reads rootX0 and rootY when it is called, not
        // when it is declared.
        System.Drawing.RectangleF RootRect(int i) => new System.Drawing.RectangleF(rootX0 + i * 224, rootY, 210f, 90f);

        // Same layout as RootRect, for the issuing row at issuX0 and issuY.
        System.Drawing.RectangleF IssuingRect(int i) => new System.Drawing.RectangleF(issuX0 + i * 224, issuY, 210f, 90f);

        // The stream is rewound after encoding so XImage.FromStream reads the PNG from its first
        // byte.
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;

        // The page size is set in points to match the bitmap dimensions.
        using var doc = new PdfSharp.Pdf.PdfDocument();
        var page = doc.AddPage();
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(pageWidth);
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(pageHeight);
        // The graphics and image are disposed when this block ends, which is before doc.Save, so
        // the drawing is finished when the PDF is written.
        using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
        using (var img = PdfSharp.Drawing.XImage.FromStream(ms))
        {
            gfx.DrawImage(img, 0, 0, pageWidth, pageHeight);
        }
        // Writes the PDF to the chosen path, replacing any existing file.
        doc.Save(filePath);
        return filePath;
    }

    // In-Memory Membership Resolution using Pre-computed Maps (shared by the health PDF and the Word
    // infrastructure diagram): the index into satParents of the CA a satellite server hangs under.
    private static int ResolveSatelliteParentIndex(string server, string role, List<CaHealthData> satParents,
        System.Collections.Concurrent.ConcurrentDictionary<string, string> caConfigMap,
        System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.List<string>> cesIisPathsMap)
        {
            // Only the first comma-separated role decides the NDES/CAWE branch. For example,
            // "ndes, CEWS" gives "NDES"; the later CES, OCSP and CDP checks look at the whole role
            // string.
            var primaryRole = role.Split(',')[0].Trim().ToUpperInvariant();
            
            if (primaryRole == "NDES" || primaryRole == "CAWE")
            {
                // Only servers that had an OK entry are in caConfigMap, so other NDES/CAWE servers
                // skip straight to the later rules.
                if (caConfigMap.TryGetValue(server, out var cfg) && !string.IsNullOrEmpty(cfg))
                {
                    var cfgNorm = cfg.Replace(" ", "").ToUpperInvariant();
                    // Config is split into host and CA name around the first backslash. For
                    // example, "srv1.example\Issuing CA" gives hostPart "srv1.example", caNamePart
                    // "ISSUINGCA" and hostNorm "srv1". With no backslash the whole string is the
                    // host and the CA name is empty.
                    int bsIdx = cfg.IndexOf('\\');
                    string hostPart = bsIdx > 0 ? cfg.Substring(0, bsIdx) : cfg;
                    string casePart = (bsIdx >= 0 && bsIdx + 1 < cfg.Length) ? cfg.Substring(bsIdx + 1) : "";
                    string caNamePart = casePart.Replace(" ", "").ToUpperInvariant();
                    string hostNorm = hostPart.Contains('.') ? hostPart.Substring(0, hostPart.IndexOf('.')) : hostPart;

                    // First pass: the parent's whole config matches, with spaces removed and case
                    // ignored.
                    for (int j = 0; j < satParents.Count; j++)
                    {
                        if (!string.IsNullOrEmpty(satParents[j].CAConfig) && satParents[j].CAConfig.Replace(" ", "").ToUpperInvariant() == cfgNorm)
                            return j;
                    }
                    if (!string.IsNullOrEmpty(caNamePart))
                    {
                        // Second pass: the parent's CA name matches the part after the backslash,
                        // with spaces removed.
                        for (int j = 0; j < satParents.Count; j++)
                        {
                            if (!string.IsNullOrEmpty(satParents[j].CAName) && satParents[j].CAName.Replace(" ", "").ToUpperInvariant() == caNamePart)
                                return j;
                        }
                    }
                    int hostMatch = -1;
                    // Third pass: the first parent whose short host name (the part before the
                    // first dot) equals the config's short host.
                    for (int j = 0; j < satParents.Count; j++)
                    {
                        var p = satParents[j].ServerName ?? "";
                        var pServerShort = p.Contains('.') ? p.Substring(0, p.IndexOf('.')) : p;
                        if (pServerShort.Equals(hostNorm, StringComparison.OrdinalIgnoreCase))
                        {
                            hostMatch = j;
                            break;
                        }
                    }
                    // With no match, the search continues into the later rules instead of
                    // returning here.
                    if (hostMatch >= 0) return hostMatch;
                }
            }

            // A CES server belongs to the first parent whose stamped AIA URLs mention the server
            // name anywhere.
            if (AppSettings.HasAnyRole(role, new[] { "CEWS", "CEPS" }))
            {
                for (int j = 0; j < satParents.Count; j++)
                {
                    if (satParents[j].StampedAIAUrls.Any(u => u.Url.Contains(server, StringComparison.OrdinalIgnoreCase)))
                        return j;
                }
            }

            if (AppSettings.HasAnyRole(role, new[] { "CEWS", "CEPS" }) && cesIisPathsMap.TryGetValue(server, out var iisPaths))
            {
                foreach (var p in iisPaths)
                {
                    // The folder after "\CES\" (5 characters, hence +5) names the CA, and anything
                    // from "_CES_" on is cut. For example, "...\CES\Issuing CA_CES_Kerberos\x"
                    // gives "ISSUINGCA".
                    int cesIdx = p.IndexOf("\\CES\\", StringComparison.OrdinalIgnoreCase);
                    if (cesIdx >= 0)
                    {
                        string suffix = p.Substring(cesIdx + 5).Split(new[] { '\\', '/' })[0];
                        int cesSuffixIdx = suffix.IndexOf("_CES_", StringComparison.OrdinalIgnoreCase);
                        if (cesSuffixIdx > 0) suffix = suffix.Substring(0, cesSuffixIdx);
                        var pCaNorm = suffix.Replace(" ", "").ToUpperInvariant();

                        for (int j = 0; j < satParents.Count; j++)
                        {
                            if (!string.IsNullOrEmpty(satParents[j].CAName))
                            {
                                var pName = satParents[j].CAName.Replace(" ", "").ToUpperInvariant();
                                // The match is a substring test on the normalised folder name. A
                                // parent whose name is contained in the folder wins, so the order
                                // of satParents decides between overlapping names.
                                if (pCaNorm.Contains(pName)) return j;
                            }
                            if (!string.IsNullOrEmpty(satParents[j].CAConfig))
                            {
                                // Backslashes in the config become underscores to match how the
                                // config appears inside a folder name.
                                var pConfig = satParents[j].CAConfig.Replace("\\", "_").Replace(" ", "").ToUpperInvariant();
                                if (pCaNorm.Contains(pConfig)) return j;
                            }
                        }
                    }
                }
            }

            // OCSP servers are matched against AIA URLs; CDP servers are matched against CDP URLs
            // below. A server with several roles takes the first rule that matches.
            if (AppSettings.HasRole(role, "OCSP"))
            {
                for (int j = 0; j < satParents.Count; j++)
                {
                    if (satParents[j].StampedAIAUrls.Any(u => u.Url.Contains(server, StringComparison.OrdinalIgnoreCase)))
                        return j;
                }
            }
            if (AppSettings.HasRole(role, "CDP"))
            {
                for (int j = 0; j < satParents.Count; j++)
                {
                    if (satParents[j].StampedCDPUrls.Any(u => u.Url.Contains(server, StringComparison.OrdinalIgnoreCase)))
                        return j;
                }
            }
            // Fallback: a parent running on the same server.
            for (int j = 0; j < satParents.Count; j++)
            {
                if (satParents[j].ServerName.Equals(server, StringComparison.OrdinalIgnoreCase))
                    return j;
            }
            // Last resort is the first parent, so -1 comes back only when satParents is empty.
            return satParents.Count > 0 ? 0 : -1;
        }

    /// <summary>
    /// Fills and outlines a rounded rectangle, then writes four stacked, centred text rows: row 1
    /// in bold white, row 2 in white, and rows 3 and 4 in a smaller, slightly translucent white.
    /// </summary>
    private static void DrawModelNode(System.Drawing.Graphics g, System.Drawing.RectangleF r, System.Drawing.Color fill, string row1, string row2, string row3, string row4,
        System.Drawing.Font boldFont, System.Drawing.Font midFont, System.Drawing.Font subFont, System.Drawing.StringFormat sf)
        {
            var radius = 12f;
            using (var b = new System.Drawing.SolidBrush(fill))
            {
                var gp = new System.Drawing.Drawing2D.GraphicsPath();
                // AddArc takes the radius value as the arc's width and height, so each corner is a
                // quarter circle 12 units across. The arcs go clockwise from the top-left, and
                // CloseFigure joins the straight edges between them.
                gp.AddArc(r.X, r.Y, radius, radius, 180, 90);
                gp.AddArc(r.Right - radius, r.Y, radius, radius, 270, 90);
                gp.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
                gp.AddArc(r.X, r.Bottom - radius, radius, radius, 90, 90);
                gp.CloseFigure();
                g.FillPath(b, gp);
                using var p = new System.Drawing.Pen(System.Drawing.Color.FromArgb(30, 30, 30), 1.0f);
                g.DrawPath(p, gp);

                // The box is split into four equal bands. A 90-unit box gives rows 22.5 high, each
                // inset 4 units on the left and right.
                float rowH = r.Height / 4;
                var rr1 = new System.Drawing.RectangleF(r.X + 4, r.Y, r.Width - 8, rowH);
                var rr2 = new System.Drawing.RectangleF(r.X + 4, r.Y + rowH, r.Width - 8, rowH);
                var rr3 = new System.Drawing.RectangleF(r.X + 4, r.Y + rowH * 2, r.Width - 8, rowH);
                var rr4 = new System.Drawing.RectangleF(r.X + 4, r.Y + rowH * 3, r.Width - 8, rowH);

                g.DrawString(row1, boldFont, System.Drawing.Brushes.White, rr1, sf);
                g.DrawString(row2, midFont, System.Drawing.Brushes.White, rr2, sf);

                // Alpha 210 of 255 dims the two detail rows against the fill colour.
                using (var gb = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(210, 255, 255, 255)))
                {
                    g.DrawString(row3, subFont, gb, rr3, sf);
                    g.DrawString(row4, subFont, gb, rr4, sf);
                }
            }
        }

    /// <summary>
    /// Joins the bottom centre of the parent box to the top centre of the child box; the arrowhead
    /// comes from the pen passed in.
    /// </summary>
    private static void DrawParentChildLine(System.Drawing.Graphics g, System.Drawing.Pen linePen, System.Drawing.RectangleF from, System.Drawing.RectangleF to)
        {
            // Straight arrow from Parent (Bottom) to Child (Top)
            g.DrawLine(linePen, from.X + from.Width / 2, from.Y + from.Height, to.X + to.Width / 2, to.Y);
        }
}
