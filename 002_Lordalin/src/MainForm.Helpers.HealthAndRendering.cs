/*
 * Provides shared MainForm helpers: a CA health check that runs certutil to find CAs with
 * software-held keys that have issued OCSP signing or Enrollment Agent certificates, and turns
 * each hit into a risk finding. It also wraps certutil and sc.exe, renders rich text, grid
 * columns, Word table cells and paged PDF text, and parses subjects, CSV fields, markdown tables
 * and documentation file names. The PDF helpers share one PdfState whose vertical cursor they
 * advance, starting a new footer-stamped page when the cursor nears the bottom. BeginNewPdfPage
 * must run first, because PdfLine draws through the graphics object it creates. The RTF helpers
 * set the selection font and colour before each AppendText, so the order of those calls decides
 * the formatting.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Lordalin;

public partial class MainForm : Form
{
    // ── Data ──────────────────────────────────────────────────────────────────

    private sealed class PendingRowData
    {
        public string RequestId     { get; init; } = "";
        public string CAConfig      { get; init; } = "";
        public string CAName        { get; init; } = "";
        public string RequesterName { get; init; } = "";
        public string CommonName    { get; init; } = "";
        /// <summary>
        /// SAN is settable after construction, unlike the identity fields above it, which are fixed
        /// by their initializers.
        /// </summary>
        public string SAN           { get; set; }  = "";
        public string SubjectDN     { get; init; } = "";
        public string ChangeMgmtField { get; init; } = "";
        public string ChangeMgmtValue { get; init; } = "";
        /// <summary>
        /// Errors and the two result dictionaries can be replaced as a whole. NetworkTestsDone
        /// records whether the DNS and ping dictionaries have been filled yet.
        /// </summary>
        public List<string> Errors  { get; set; } = new();
        public Dictionary<string, bool> DnsResults  { get; set; } = new();
        public Dictionary<string, bool> PingResults { get; set; } = new();
        public bool NetworkTestsDone { get; set; }
    }

    /// <summary>certutil -view restrictions for issued certificates of the key-sensitive templates
    /// that the HSM checks look for.</summary>
    private static class CaHealthService
    {
        internal const string ParamOcsp            = "Disposition=20,CertificateTemplate=OCSPResponseSigning";
        internal const string ParamEnrollmentAgent = "Disposition=20,CertificateTemplate=EnrollmentAgent";
    }

    /// <summary>Runs certutil with a command line (double quotes group an argument) and returns its
    /// exit code and output lines.</summary>
    private static (int ExitCode, string[] Lines) RunCertutilLines(string commandLine)
    {
        // Splits on whitespace but keeps a double-quoted run as one argument and drops its quotes.
        // For example, -config "HOST\Issuing CA" -getreg X becomes four arguments: -config,
        // HOST\Issuing CA, -getreg and X. An embedded quote cannot be escaped.
        var args = Regex.Matches(commandLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        return ProcessHelper.RunCertutil(args);
    }

    private sealed partial record PkiRiskFinding(
        string Category, string Severity, string Server, string Role,
        string CheckName, string Finding, string Recommendation = "", string Source = "");

    /// <summary>
    /// Carries the organisation and document title that BeginNewPdfPage prints in every page
    /// footer.
    /// </summary>
    private sealed class PdfMeta
    {
        public string org   = "";
        public string title = "";
    }

    /// <summary>
    /// Mutable cursor for PDF output, shared by reference between the PDF helpers. y is the next
    /// drawing position in points from the top; ftF and cFt are the footer font and colour.
    /// </summary>
    private sealed class PdfState
    {
        public PdfSharp.Pdf.PdfDocument pdfDoc = null!;
        public PdfSharp.Pdf.PdfPage page = null!;
        public PdfSharp.Drawing.XGraphics? gfx;
        public double y;
        public PdfSharp.Drawing.XFont ftF = null!;
        public PdfSharp.Drawing.XColor cFt;
    }

    /// <summary>
    /// Returns an empty list when the CA has no config string, when the provider lookup throws, or
    /// when the CA is not judged software-backed. Otherwise it runs two independent certutil views,
    /// and each can add one Critical finding.
    /// </summary>
    private static async Task<List<PkiRiskFinding>> RunLocalCaHealthChecksAsync(CaInfo ca)
    {
        var local = new List<PkiRiskFinding>();
        if (string.IsNullOrEmpty(ca.CAConfig)) return local;

        bool isSoftwareCA;
        try
        {
            // -config is passed here, so certutil reads the CA registry of the CA named by
            // ca.CAConfig, local or remote.
            var policyOut = await Task.Run(() => RunCertutilLines($"-config \"{ca.CAConfig}\" -getreg CA\\CSP\\Provider"));
            // Takes the first output line of the form "Provider REG_SZ = value" and captures the
            // value after the equals sign. If no line matches, the result is an empty string.
            var policy = policyOut.Item2
                .Select(l => Regex.Match(l, @"Provider\s+REG_SZ\s*=\s*(.+)", RegexOptions.IgnoreCase))
                .Where(m => m.Success).Select(m => m.Groups[1].Value.Trim()).FirstOrDefault() ?? "";
            // An empty or unreadable provider name also counts as software. A CA whose provider
            // name cannot be read is still checked, and only providers outside these Microsoft
            // prefixes skip the checks.
            isSoftwareCA = string.IsNullOrEmpty(policy) ||
                policy.StartsWith("Microsoft Software", StringComparison.OrdinalIgnoreCase) ||
                policy.StartsWith("Microsoft Base",     StringComparison.OrdinalIgnoreCase) ||
                policy.StartsWith("Microsoft Strong",   StringComparison.OrdinalIgnoreCase) ||
                policy.StartsWith("Microsoft Enhanced", StringComparison.OrdinalIgnoreCase) ||
                policy.StartsWith("Microsoft RSA",      StringComparison.OrdinalIgnoreCase) ||
                policy.StartsWith("Microsoft Platform Crypto",  StringComparison.OrdinalIgnoreCase);
        }
        catch { return local; }

        if (!isSoftwareCA) return local;

        // OCSP Response Signing
        try
        {
            // The restriction string is quoted so that its commas stay inside one certutil
            // argument after RunCertutilLines tokenises the command line.
            var (exitCode, lines) = await Task.Run(() =>
                RunCertutilLines($"-config \"{ca.CAConfig}\" -view -restrict \"{CaHealthService.ParamOcsp}\" -out RequestID"));
            // A matching certificate is detected only by an "Issued Request ID:" line (the RequestID
            // column) in the view output. A non-zero exit code or an empty result adds no finding.
            if (exitCode == 0 && lines.Any(l => l.TrimStart().StartsWith("Issued Request ID:", StringComparison.OrdinalIgnoreCase)))
                AddFinding("Security", "Critical",
                    Lang.T("OCSP Cert — No HSM") + " — " + ca.CAName,
                    Lang.T("CA '{0}' has active OCSP Response Signing certificate(s) issued without HSM protection. OCSP signing operations rely on a CA key that is not hardware-protected.", ca.CAName),
                    Lang.T("Revoke existing OCSP certs, migrate the CA private key to a FIPS 140-2 Level 2+ HSM, then reissue OCSP Response Signing certificates."));
        }
        catch { }

        // Enrollment Agent
        try
        {
            // Runs the same detection as the OCSP block with the Enrollment Agent restriction. A
            // failure here is swallowed separately and does not undo an OCSP finding already
            // added.
            var (exitCode, lines) = await Task.Run(() =>
                RunCertutilLines($"-config \"{ca.CAConfig}\" -view -restrict \"{CaHealthService.ParamEnrollmentAgent}\" -out RequestID"));
            if (exitCode == 0 && lines.Any(l => l.TrimStart().StartsWith("Issued Request ID:", StringComparison.OrdinalIgnoreCase)))
                AddFinding("Security", "Critical",
                    Lang.T("Enrollment Agent — No HSM") + " — " + ca.CAName,
                    Lang.T("CA '{0}' has active Certificate Request Agent (Enrollment Agent) certificate(s) issued without HSM protection.", ca.CAName),
                    Lang.T("Certificate Request Agent certs carry elevated PKI enrollment privileges and must be hardware-protected. Require hardware key storage on the EnrollmentAgent template and reissue to hardware tokens or smart cards. Migrate the issuing CA to an HSM. (NIST SP 800-57 §5.3.3)"));
        }
        catch { }

        return local;

        // The server is the part of CAConfig before the first backslash. For example,
        // "pki01.lab\Issuing CA" gives "pki01.lab". The role is always "CA" and the source is "CA
        // Health".
        void AddFinding(string cat, string sev, string chk, string find, string rec) =>
            local.Add(new PkiRiskFinding(cat, sev, ca.CAConfig.Split('\\')[0], "CA", chk, find, rec, "CA Health"));
    }

    /// <summary>
    /// Same finding shape as the local AddFinding in the health check, but the caller supplies the
    /// target list, server and role.
    /// </summary>
    static void AddCaHealthFinding(string cat, string sev, string chk, string find, string rec,
        List<PkiRiskFinding> findings, string srv, string role) =>
        findings.Add(new PkiRiskFinding(cat, sev, srv, role, chk, find, rec, "CA Health"));

    /// <summary>
    /// Appends only paths not already present, so the list keeps first-seen order with no
    /// duplicates. LinkedList.Contains scans the whole list each time.
    /// </summary>
    static void AddCheck(string[] paths, LinkedList<string> pathSet)
    {
        foreach (var c in paths)
            if (!pathSet.Contains(c)) pathSet.AddLast(c);
    }

    /// <summary>
    /// Combines stdout followed by stderr into one trimmed string. Both streams are read to the end
    /// before the wait, so the call returns only after sc.exe has closed them.
    /// </summary>
    internal static (int ExitCode, string Output) RunScExe(string args)
    {
        using var proc = new System.Diagnostics.Process();
        proc.StartInfo = new System.Diagnostics.ProcessStartInfo("sc.exe", args)
        {
            UseShellExecute = false, RedirectStandardOutput = true,
            RedirectStandardError = true, CreateNoWindow = true,
        };
        proc.Start();
        string output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
        proc.WaitForExit(20_000); // guard against sc.exe hanging indefinitely
        return (proc.ExitCode, output.Trim());
    }

    // Sanitises a shell argument value: doubles any embedded " to prevent
    // the value from escaping the surrounding quotes (CWE-78).
    internal static string ScQuote(object? v)
        => "\"" + (v?.ToString() ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Passes the form's _caList and _oidMap to AdcsService, so both must be loaded before this is
    /// called.
    /// </summary>
    List<FailedRequest> GetPendingRequests()
        => AdcsService.GetPendingRequests(_caList, _oidMap);

    /// <summary>
    /// Writes a blank line, the header indented two spaces, and then a 60-character rule in the
    /// line font and colour.
    /// </summary>
    static void AppendTextColored(string text, RichTextBox rtf, Font headerFont, Font lineFont, Color hdrColor, Color lineColor)
    {
        rtf.AppendText("\n");
        rtf.SelectionFont = headerFont; rtf.SelectionColor = hdrColor;
        rtf.AppendText("  " + text + "\n");
        rtf.SelectionFont = lineFont;   rtf.SelectionColor = lineColor;
        rtf.AppendText("  " + new string('─', 60) + "\n");
    }

    static void AppendFieldRtf(string label, string value, RichTextBox rtf, Font boldFont, Font bodyFont, Color bodyColor, Color? valueColor = null)
    {
        // Writes nothing at all for a null or empty value, so empty fields leave no label behind.
        if (string.IsNullOrEmpty(value)) return;
        rtf.SelectionFont = boldFont; rtf.SelectionColor = Color.FromArgb(80, 80, 110);
        rtf.AppendText("    " + label + "  ");
        rtf.SelectionFont = bodyFont; rtf.SelectionColor = valueColor ?? bodyColor;
        rtf.AppendText(value + "\n");
    }

    /// <summary>
    /// Enumerates items once into a list so the empty check and the loop do not run the source
    /// twice. An empty sequence writes nothing.
    /// </summary>
    static void AppendListRtf(string label, IEnumerable<string> items, RichTextBox rtf, Font boldFont, Font bodyFont, Color bodyColor)
    {
        var list = items.ToList();
        if (list.Count == 0) return;
        rtf.SelectionFont = boldFont; rtf.SelectionColor = Color.FromArgb(80, 80, 110);
        rtf.AppendText("    " + label + "\n");
        rtf.SelectionFont = bodyFont; rtf.SelectionColor = bodyColor;
        foreach (var item in list) rtf.AppendText("        • " + item + "\n");
    }

    static void AppendAclEntry(string principal, bool fullControl, bool read, bool write,
        bool enroll, bool autoEnroll, RichTextBox rtf, Font monoFont, Font bodyFont, Color bodyColor)
    {
        var colFC   = Color.FromArgb(140,   60,   0);
        var colRead = Color.FromArgb(  0,  100, 160);
        var colWrt  = Color.FromArgb(100,   0, 140);
        var colEnr  = Color.FromArgb( 20,  110,  20);
        var colAE   = Color.FromArgb(  0,  130, 100);

        // Each badge prints either "[label]" or a blank of the same width, followed by two spaces.
        // With the mono font this keeps every permission in a fixed column across rows.
        rtf.AppendText("        ");
        void DrawBadge(bool on, string label, Color onColor)
        {
            rtf.SelectionFont  = monoFont;
            rtf.SelectionColor = on ? onColor : Color.FromArgb(200, 200, 200);
            // The blank form is one space, label-length spaces, then one space. For "Read" that is
            // 6 characters, matching "[Read]".
            rtf.AppendText(on ? "[" + label + "]" : " " + new string(' ', label.Length) + " ");
            rtf.AppendText("  ");
        }
        DrawBadge(fullControl, "Full Control", colFC);
        DrawBadge(read,        "Read",         colRead);
        DrawBadge(write,       "Write",        colWrt);
        DrawBadge(enroll,      "Enroll",       colEnr);
        DrawBadge(autoEnroll,  "AutoEnroll",   colAE);
        rtf.SelectionFont  = bodyFont;
        rtf.SelectionColor = bodyColor;
        rtf.AppendText(principal + "\n");
    }

    /// <summary>
    /// Drops every character that Path.GetInvalidFileNameChars lists, rather than replacing it, and
    /// then trims. On Windows, "CA: Root?" becomes "CA Root".
    /// </summary>
    internal static string SanitizeFilename(string s)
        => string.Concat(s.Split(Path.GetInvalidFileNameChars())).Trim();

    /// <summary>
    /// Matches the key exactly and case-sensitively against this fixed set. Any other key returns
    /// false.
    /// </summary>
    internal static bool IsPkiDeployDoc(string key) => key is
        "ca_deployment" or "cdp_deploy" or "cews_deploy" or
        "ceps_deploy"   or "ndes_deploy" or "ocsp_deploy" or
        "hv_deploy"     or "db_deploy"   or "pki_pqc";

    /// <summary>
    /// Returns the third argument when fr is true and the second otherwise.
    /// </summary>
    private static string Pick(bool fr, string en, string fr2) => fr ? fr2 : en;

    // Maps a doc-map key to keyword fragments matched against file stems (case-insensitive).
    internal static string? FindDocByKeywords(string key)
    {
        var kwMap = key switch
        {
            "ca_deployment"   => new[] { "Certificate Authority Deployment" },
            "cep_ces"         => new[] { "Certificate Enrollment Web Services", "CEP", "CES Deployment" },
            "cews_deploy"     => new[] { "Certificate Enrollment Web Services", "CEWS", "CES Deployment" },
            "ceps_deploy"     => new[] { "Certificate Enrollment Policy Service", "CEPS" },
            "cdp_deploy"      => new[] { "CRL Distribution", "CDP Deployment" },
            "ndes_deploy"     => new[] { "Network Device Enrollment", "NDES Deployment" },
            "cawe_deploy"     => new[] { "CA Web Enrollment", "CAWE" },
            "template_deploy" => new[] { "Certificate Template Deployment", "Template Deployment" },
            "ocsp_deploy"     => new[] { "Online Responder", "OCSP" },
            "hv_deploy"       => new[] { "Hyper-V Host", "HV Recovery" },
            "db_deploy"       => new[] { "Database Server", "DB Recovery" },
            "pki_maintenance" => new[] { "PKI Maintenance", "Maintenance Guide" },
            "pki_operations"  => new[] { "PKI Operations", "Operations Guide" },
            "pki_security"    => new[] { "PKI Security", "Security Guide" },
            "pki_technical"   => new[] { "PKI Technical", "Technical Reference" },
            "pki_usage"       => new[] { "PKI Usage", "Usage Guide" },
            "pki_pqc"         => new[] { "Post-Quantum", "PQC Roadmap" },
            "dr_overview"     => new[] { "DR Overview", "Disaster Recovery Overview" },
            "dr_checklist"    => new[] { "DR Checklist", "Disaster Recovery Checklist" },
            "dr_comms"        => new[] { "DR Communication", "Disaster Recovery Communication" },
            _                 => Array.Empty<string>()
        };

        // Keys absent from the map return null without touching the file system.
        if (kwMap.Length == 0) return null;

        var exeDir = Path.GetDirectoryName(Application.ExecutablePath);
        if (exeDir == null) return null;

        // The folder next to the executable is searched first, then the mydebug/docs folders three
        // and four levels up. The first match found in that order wins.
        string[] docDirs = {
            Path.Combine(exeDir, "docs"),
            Path.Combine(exeDir, "..", "..", "..", "mydebug", "docs"),
            Path.Combine(exeDir, "..", "..", "..", "..", "mydebug", "docs"),
        };

        foreach (var dir in docDirs)
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                // Within one folder, .docx files are tried before .pdf and then .md, so a .docx
                // with a matching name beats a PDF of the same guide.
                foreach (var path in Directory.GetFiles(dir, "*.docx")
                    .Concat(Directory.GetFiles(dir, "*.pdf"))
                    .Concat(Directory.GetFiles(dir, "*.md")))
                {
                    var stem = Path.GetFileNameWithoutExtension(path);
                    // A match needs the keyword as a substring of the file name without extension.
                    // For ocsp_deploy, a file named "Lab OCSP Setup.pdf" matches.
                    if (kwMap.Any(kw => stem.Contains(kw, StringComparison.OrdinalIgnoreCase)))
                        return Path.GetFullPath(path);
                }
            }
            catch { /* skip inaccessible dirs */ }
        }
        return null;
    }

    /// <summary>
    /// Splits on every comma and returns the first component whose name equals the prefix, ignoring
    /// case. "CN=web01, O=Lab" with prefix "CN" gives "web01". A value is taken only up to the next
    /// comma, and null means the prefix is absent.
    /// </summary>
    internal static string? ParseCertSubjectDn(string subject, string prefix)
    {
        foreach (var part in subject.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith(prefix + "=", StringComparison.OrdinalIgnoreCase))
                return trimmed[(prefix.Length + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Appends spaces on the right until the string is w long. Longer strings are returned
    /// unchanged.
    /// </summary>
    internal static string PadLeft(string s, int w) => s.Length < w ? s + new string(' ', w - s.Length) : s;
    /// <summary>
    /// Centres the check mark. With w=5, PadLeft(3) gives "  ✓" and PadRight(5) gives "  ✓  ". A
    /// false value gives w spaces.
    /// </summary>
    internal static string CenterCell(bool v, int w) { var s = v ? "✓" : ""; return s.PadLeft((w + s.Length) / 2).PadRight(w); }

    // Returns index of the first header matching any candidate (case-insensitive), or -1
    static int FindHeader(string[] candidates, string[] headers)
    {
        foreach (var c in candidates)
        {
            // Candidates are tried in their own order, so an earlier candidate wins even if a
            // later one appears in an earlier column. Surrounding quotes on CSV headers are
            // ignored.
            int idx = Array.FindIndex(headers, h => h.Trim('"').Equals(c, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) return idx;
        }
        return -1;
    }

    /// <summary>
    /// Builds a pipe-delimited table row. Values longer than their width are not cut, so they widen
    /// that row.
    /// </summary>
    static string PRow(string cn, string rit, int wCn, int wRitm) =>
        $"| {cn.PadRight(wCn)} | {rit.PadRight(wRitm)} |";

    static string PRowNoDns(string cn, int wCn) =>
        $"| {cn.PadRight(wCn)} |";

    internal static W.TableCell XwpfCell(string text, bool isHeader)
    {
        var cell = new W.TableCell();
        if (isHeader)
        {
            // Header cells get a solid blue fill; body cells get no cell properties.
            cell.AppendChild(new W.TableCellProperties(
                new W.Shading { Val = W.ShadingPatternValues.Clear, Color = "auto", Fill = "2264AA" }));
        }

        var runProps = new W.RunProperties();
        if (isHeader)
        {
            runProps.AppendChild(new W.Bold());
            runProps.AppendChild(new W.Color { Val = "FFFFFF" });
        }
        // Word measures FontSize in half-points, so the value 18 sets the 9pt size.
        runProps.AppendChild(new W.FontSize { Val = "18" });   // 9pt — readable in Word

        var run = new W.Run();
        run.AppendChild(runProps);
        run.AppendChild(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }); // preserve whitespace
        var para = new W.Paragraph();
        para.AppendChild(run);
        cell.AppendChild(para);
        return cell;
    }

    static void BeginNewPdfPage(PdfMeta meta, ref PdfState st)
    {
        // 595 by 842 points is A4 portrait. PageCount already includes the page just added, so the
        // footer shows that page's 1-based number.
        st.page = st.pdfDoc.AddPage();
        st.page.Width  = PdfSharp.Drawing.XUnit.FromPoint(595);
        st.page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
        st.gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(st.page);
        st.y   = 55;
        // Footer: org + doc title + date + page number
        st.gfx.DrawString(
            $"{meta.org}  ·  {meta.title}  ·  {DateTime.Now:yyyy-MM-dd}  ·  p.{st.pdfDoc.PageCount}",
            st.ftF, new PdfSharp.Drawing.XSolidBrush(st.cFt),
            new PdfSharp.Drawing.XRect(60, 825, 475, 12),
            PdfSharp.Drawing.XStringFormats.TopLeft);
    }

    static void PdfLine(string text, PdfSharp.Drawing.XFont font, PdfSharp.Drawing.XColor clr,
        double indent = 0, double lh = 14, PdfMeta? meta = null, PdfState? state = null)
    {
        // Although both parameters are optional, callers must pass meta and state; null is not
        // handled. Because PdfState is a class, a page break made here moves the caller's cursor
        // too.
        var m = meta!; var s = state!;
        // Breaks before drawing if the line would pass y=790, above the footer at 825. With y=780
        // and lh=14, 794 exceeds 790, so the text goes on a new page at y=55.
        if (s.y + lh > 790) BeginNewPdfPage(m, ref s);
        s.gfx!.DrawString(text, font, new PdfSharp.Drawing.XSolidBrush(clr),
            new PdfSharp.Drawing.XRect(60 + indent, s.y, 475 - indent, lh),
            PdfSharp.Drawing.XStringFormats.TopLeft);
        s.y += lh;
    }

    static void PdfWrapLine(string text, PdfSharp.Drawing.XFont font, PdfSharp.Drawing.XColor clr,
        double indent = 0, double lh = 14, PdfMeta? meta = null, PdfState? state = null)
    {
        var m = meta!; var s = state!;
        // Empty text draws nothing and only adds a third of the line height as spacing.
        if (string.IsNullOrEmpty(text)) { s.y += lh / 3; return; }
        var words = text.Split(' ');
        var line  = "";
        foreach (var word in words)
        {
            var candidate = string.IsNullOrEmpty(line) ? word : line + " " + word;
            // When no graphics object exists yet, every candidate is treated as 475 points wide,
            // the full text width.
            double w = s.gfx?.MeasureString(candidate, font).Width ?? 475;
            // A single word wider than the line is never split. It is emitted on its own line and
            // may overflow the text area.
            if (w > 475 - indent && !string.IsNullOrEmpty(line))
            {
                PdfLine(line, font, clr, indent, lh, m, s);
                line = word;
            }
            else
                line = candidate;
        }
        // Flushes the last partial line, which the loop only accumulates.
        if (!string.IsNullOrEmpty(line))
            PdfLine(line, font, clr, indent, lh, m, s);
    }

    internal static DataGridViewTextBoxColumn MakeGridColumn(string name, string header, int width, bool fill = false)
    {
        var col = new DataGridViewTextBoxColumn
        {
            Name = name, HeaderText = header,
            SortMode = DataGridViewColumnSortMode.Automatic,
            Resizable = DataGridViewTriState.True,
            DefaultCellStyle = { WrapMode = DataGridViewTriState.False },
        };
        // A fill column takes its width from the spare grid space, so the width argument is
        // ignored.
        if (fill) col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        else col.Width = width;
        return col;
    }

    internal static DataGridViewTextBoxColumn MakeCol(string name, string header, int width, bool wrap = false) => new()
    {
        Name          = name,
        HeaderText    = header,
        Width         = Math.Max(width, 5),   // Windows raises a width under the column's MinimumWidth (5) to it; Mono throws
        SortMode      = DataGridViewColumnSortMode.Automatic,
        Resizable     = DataGridViewTriState.True,
        DefaultCellStyle = { WrapMode = wrap ? DataGridViewTriState.True : DataGridViewTriState.False },
    };

    /// <summary>
    /// Always returns a quoted CSV field with inner quotes doubled. A null value becomes two quote
    /// characters.
    /// </summary>
    internal static string ParseCsvField(object? v) => $"\"{v?.ToString()?.Replace("\"", "\"\"") ?? ""}\"";

    internal static bool IsMarkdownTableSeparator(string s)
    {
        var t = s.Trim();
        // A separator row must be wrapped in pipes, contain only pipes, dashes, colons and spaces,
        // and have at least one dash. "| --- | :-: |" passes; "| | |" does not.
        if (!t.StartsWith('|') || !t.EndsWith('|')) return false;
        foreach (var c in t)
            if (c != '|' && c != '-' && c != ':' && c != ' ') return false;
        return t.Contains('-');
    }
}
