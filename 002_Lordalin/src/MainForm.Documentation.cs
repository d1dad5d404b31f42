/*
 * Renders a line-based, markdown-like topic text either as styled text in a RichTextBox or as a
 * standalone HTML page, and supplies topic titles, topic bodies and a lock-and-dots spinner panel.
 * PopulateDocTopic gets the body from GetDocContentFr or GetDocContent according to Lang.IsFrench
 * and can put an advisory banner first. It then walks the lines and classifies each by prefix.
 * Each run of lines that start with '|' is measured, then drawn as a box-drawing table.
 * DocContentToHtml uses much the same classification but emits HTML, and it tracks open list and
 * pre blocks that each other element closes first. GetDocContent passes the organization name,
 * today's date and per-topic selection fields to a builder chosen by key.
 */
using System.Text;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin;

/// <summary>
/// Documentation generator.
/// content is a plain-text/markdown-ish string rendered into the rich text panel.
/// </summary>
public partial class MainForm
{
    // ── Document viewer — RTF rendering ───────────────────────────────────────

    /// <summary>Render structured doc content into a RichTextBox.</summary>
    private void PopulateDocTopic(RichTextBox rtf, string key,
                                  string? docAdvisory = null)
    {
        string docText = Lang.IsFrench ? GetDocContentFr(key) : GetDocContent(key);
        // Clearing first means every later AppendText starts from an empty box, and each
        // SelectionFont/SelectionColor set just before an append styles only the text appended
        // after it.
        rtf.Clear();

        // Advisory banner — shown when repo doc cannot be loaded
        if (docAdvisory != null)
        {
            // The banner is skipped only when docAdvisory is null, so an empty string still draws
            // the header, an empty detail line and the explanation.
            bool fr = Lang.IsFrench;

            // "Document du référentiel non accessible" header
            rtf.SelectionFont  = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold);
            rtf.SelectionColor = System.Drawing.Color.FromArgb(140, 90, 0);
            rtf.AppendText(fr ? "ℹ Document du référentiel non accessible\n"
                               : "ℹ Repository document not accessible\n");

            // Detail line (SMB error or file-not-found message)
            rtf.SelectionFont  = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Regular);
            rtf.SelectionColor = System.Drawing.Color.FromArgb(110, 70, 0);
            rtf.AppendText(docAdvisory + "\n");

            // Explanation: we fall back to generated content
            rtf.SelectionFont  = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Italic);
            rtf.SelectionColor = System.Drawing.Color.FromArgb(100, 100, 100);
            rtf.AppendText(fr
                ? "Le contenu généré par l'application est affiché ci-dessous.\n"
                : "App-generated content is shown below.\n");

            // Full-width separator
            rtf.SelectionFont  = new System.Drawing.Font("Segoe UI", 3f);
            // Drawing 72 box characters at a 3 pt font makes a thin horizontal rule rather than a
            // visible line of text; the blank line after it separates the banner from the topic.
            rtf.SelectionColor = System.Drawing.Color.FromArgb(210, 185, 120);
            rtf.AppendText(new string('─', 72) + "\n\n");
        }

        // ── Pre-split so table lines can be accessed by index ─────────────────
        // A consecutive run of '|'-starting lines forms a doc (pipe) table.
        string[] allContentLines = docText.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        // Renders one pre-sized box-drawing table.
        // colW: column inner widths; bStart/bCount: slice of allContentLines.
        void RenderBoxTable(int bStart, int bCount, int[] colW)
        {
            // Builds one horizontal border. Each column gets cw[c] + 2 dashes to match the single
            // space of padding on each side of a cell. The mid character goes between columns and
            // rgt after the last. For widths [3,5] with ┌┬┐ this gives ┌ + 5 dashes + ┬ + 7 dashes
            // + ┐.
            static string MkBorder(char lft, char mid, char rgt, int[] cw)
            {
                var bg = new StringBuilder();
                bg.Append(lft);
                for (int c = 0; c < cw.Length; c++)
                {
                    bg.Append(new string('─', cw[c] + 2));
                    bg.Append(c < cw.Length - 1 ? mid : rgt);
                }
                return bg.ToString();
            }
            // Splitting on '|' yields an empty field before a leading pipe and after a trailing
            // pipe, so those are skipped and the rest trimmed. With widths [3,2], "| a | bb |"
            // splits into ["", " a ", " bb ", ""], giving cells a and bb and the row "│ a   │ bb
            // │". Missing cells are padded as empty strings.
            static string MkDataRow(string tl, int[] cw)
            {
                var cf = tl.Split('|');
                int cn = tl.StartsWith("|") ? 1 : 0;
                int cs = tl.EndsWith("|") ? cf.Length - 1 : cf.Length;
                var ct = cf.Skip(cn).Take(cs - cn).Select(c => c.Trim()).ToArray();
                var cw2 = new StringBuilder();
                cw2.Append('│');
                for (int c = 0; c < cw.Length; c++)
                {
                    string cv = c < ct.Length ? ct[c] : "";
                    cw2.Append(' ').Append(cv.PadRight(cw[c])).Append(" │");
                }
                return cw2.ToString();
            }
            // colW is empty only when every line in the run is a separator row, because the
            // measuring pass skips those; such a run draws nothing at all.
            if (colW.Length == 0) return;
            var BC = System.Drawing.Color.FromArgb( 65,  85, 145);
            var HC = System.Drawing.Color.FromArgb( 25,  70, 155);
            var DC = System.Drawing.Color.FromArgb( 30,  30,  50);
            rtf.SelectionFont = new System.Drawing.Font("Courier New", 9f); rtf.SelectionColor = BC;
            rtf.AppendText(MkBorder('┌', '┬', '┐', colW) + "\n");
            for (int bi = 0; bi < bCount; bi++)
            {
                string tl      = allContentLines[bStart + bi];
                // A separator row holds only '|', '-', ':' and spaces. A row counts as the header
                // when the row after it is a separator. For "| A | B |", "|---|---|", "| 1 | 2 |",
                // row 1 is bold in the header colour, row 2 becomes ├┼┤, and row 3 is followed
                // directly by the bottom border.
                bool   isSep   = tl.All(c => c == '|' || c == '-' || c == ':' || c == ' ');
                bool   isLast  = bi == bCount - 1;
                bool   nxtSep  = bi + 1 < bCount && allContentLines[bStart + bi + 1].All(c => c == '|' || c == '-' || c == ':' || c == ' ');
                bool   isHdr   = !isSep && nxtSep;

                if (isSep)
                {
                    rtf.SelectionFont = new System.Drawing.Font("Courier New", 9f); rtf.SelectionColor = BC;
                    // The markdown separator row itself becomes the inner border, so no extra
                    // border is drawn before it.
                    rtf.AppendText(MkBorder('├', '┼', '┤', colW) + "\n");
                    continue;
                }
                rtf.SelectionFont = isHdr
                    ? new System.Drawing.Font("Courier New", 9f, System.Drawing.FontStyle.Bold)
                    : new System.Drawing.Font("Courier New", 9f);
                rtf.SelectionColor = isHdr ? HC : DC;
                rtf.AppendText(MkDataRow(tl, colW) + "\n");
                // Inner separator after header or between body rows (skip after last row)
                if (!isLast && !nxtSep)
                {
                    // A border goes between consecutive body rows, but not before a separator row,
                    // which draws its own, and not after the last row, where the └┴┘ border
                    // follows.
                    rtf.SelectionFont = new System.Drawing.Font("Courier New", 9f); rtf.SelectionColor = BC;
                    rtf.AppendText(MkBorder('├', '┼', '┤', colW) + "\n");
                }
            }
            rtf.SelectionFont = new System.Drawing.Font("Courier New", 9f); rtf.SelectionColor = BC;
            rtf.AppendText(MkBorder('└', '┴', '┘', colW) + "\n");
        }

        // _li advances in two ways: the inner while loop moves it past a whole table run, and the
        // non-table branch increments it once per line. The table branch therefore must not add
        // its own increment.
        int _li = 0;
        while (_li < allContentLines.Length)
        {
            var line = allContentLines[_li];
            if (line.StartsWith("|"))
            {
                // ── Box-drawing table ─────────────────────────────────────────
                int bStart = _li;
                while (_li < allContentLines.Length && allContentLines[_li].StartsWith("|")) _li++;
                int bCount = _li - bStart;
                // Pass 1: measure max column widths (skip separator rows)
                int[] colW = Array.Empty<int>();
                // Pass 1 sets each column width to the longest trimmed cell in any non-separator
                // row. Pass 2 pads every cell to that width, so no row is wider than the borders.
                for (int pi = 0; pi < bCount; pi++)
                {
                    string pl = allContentLines[bStart + pi];
                    if (pl.All(c => c == '|' || c == '-' || c == ':' || c == ' ')) continue;
                    var pf = pl.Split('|');
                    int pn = pl.StartsWith("|") ? 1 : 0;
                    int ps = pl.EndsWith("|") ? pf.Length - 1 : pf.Length;
                    var pc = pf.Skip(pn).Take(ps - pn).Select(c => c.Trim()).ToArray();
                    // Array.Resize keeps the widths already measured and adds zeros for new
                    // columns. A row with more cells than the ones before it therefore widens the
                    // table without losing earlier widths.
                    if (pc.Length > colW.Length) Array.Resize(ref colW, pc.Length);
                    for (int cc = 0; cc < pc.Length; cc++)
                        if (pc[cc].Length > colW[cc]) colW[cc] = pc[cc].Length;
                }
                RenderBoxTable(bStart, bCount, colW);
            }
            else
            {
                string content = line;
                // The "# ", "## " and "### " checks do not overlap, because each needs a space
                // right after its last '#'. Indented bullets ("  • ", "  - ") are tested before
                // the generic leading-space case further down; otherwise they would be drawn as
                // monospaced code.
                if (content.StartsWith("# "))
                {
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 13f, System.Drawing.FontStyle.Bold);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(25, 70, 155);
                    // content[2..] drops the "# " marker. The 3 pt rule appended next underlines
                    // only level-one headings.
                    rtf.AppendText(content[2..] + "\n");
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 3f);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(180, 200, 230);
                    rtf.AppendText(new string('─', 72) + "\n");
                }
                else if (content.StartsWith("## "))
                {
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(45, 95, 175);
                    rtf.AppendText("\n" + content[3..] + "\n");
                }
                else if (content.StartsWith("### "))
                {
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(60, 80, 140);
                    rtf.AppendText("\n" + content[4..] + "\n");
                }
                else if (content.StartsWith("  • "))
                {
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(50, 50, 50);
                    // Wrapped bullet continuations are indented at the text position
                    rtf.SelectionIndent = 20;
                    rtf.SelectionHangingIndent = 16;
                    // The leading spaces are trimmed, so the 20-unit SelectionIndent alone places
                    // the bullet, and the hanging indent aligns wrapped lines with the text after
                    // the marker.
                    rtf.AppendText(content.TrimStart() + "\n");
                    // Indents are reset at once so the next appended line does not inherit this
                    // list formatting.
                    rtf.SelectionIndent = 0; rtf.SelectionHangingIndent = 0;
                }
                else if (content.StartsWith("  - "))
                {
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(50, 50, 50);
                    rtf.SelectionIndent = 20;
                    rtf.SelectionHangingIndent = 16;
                    rtf.AppendText(content.TrimStart() + "\n");
                    rtf.SelectionIndent = 0; rtf.SelectionHangingIndent = 0;
                }
                else if (content.StartsWith("• "))
                {
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(50, 50, 50);
                    // Top-level "• " bullets start at the left margin. The hanging indent of 18
                    // only moves wrapped continuation lines in under the text.
                    rtf.SelectionIndent = 0;
                    rtf.SelectionHangingIndent = 18;
                    rtf.AppendText(content + "\n");
                    rtf.SelectionIndent = 0; rtf.SelectionHangingIndent = 0;
                }
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, @"^\d+\. "))
                {
                    // Numbered list — indent wrap lines to text position (~24 px)
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(50, 50, 50);
                    rtf.SelectionIndent = 0;
                    // The hanging indent is wider than for bullets so that a wrapped line clears a
                    // number and dot such as "12. ".
                    rtf.SelectionHangingIndent = 24;
                    rtf.AppendText(content + "\n");
                    rtf.SelectionIndent = 0; rtf.SelectionHangingIndent = 0;
                }
                else if (content.StartsWith("⚠ "))
                {
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Italic);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(160, 90, 0);
                    rtf.AppendText(content + "\n");
                }
                else if (content.StartsWith("ℹ "))
                {
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Italic);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(60, 100, 160);
                    rtf.AppendText(content + "\n");
                }
                else if (content.Length > 0 && (content[0] == ' ') && content.TrimStart().Length > 0)
                {
                    // This branch takes lines that start with a space and are not blank. Lines
                    // made only of spaces fail the TrimStart check and fall through to plain text.
                    rtf.SelectionFont = new System.Drawing.Font("Courier New", 9f);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(30, 100, 60);
                    rtf.SelectionIndent = 0;
                    rtf.AppendText(content + "\n");
                }
                else
                {
                    // Anything unmatched is plain body text, including empty lines and lines
                    // starting with "#### ", which matches none of the heading prefixes above.
                    rtf.SelectionFont = new System.Drawing.Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = System.Drawing.Color.FromArgb(40, 40, 40);
                    rtf.AppendText(content + "\n");
                }
                _li++;
            }
        }

        // After the appends the caret sits at the end. Moving it to 0 and scrolling makes the
        // topic open at its top.
        rtf.SelectionStart = 0;

        rtf.ScrollToCaret();
    }

    /// <summary>Convert structured doc text to a basic HTML string for browser display.</summary>
    private static string DocContentToHtml(string content, string? advisory = null)
    {
        // SecurityElement.Escape turns <, >, &, quotes and apostrophes into XML entities so cell
        // and line text cannot add markup. The ?? keeps the input when Escape returns null, which
        // it does for null input.
        static string E(string s) => System.Security.SecurityElement.Escape(s) ?? s;

        var sb = new System.Text.StringBuilder();
        // All styling is inlined in a <style> block, so the returned string renders on its own
        // without external files.
        sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'/><style>");
        sb.Append("body{font-family:'Segoe UI',Tahoma,sans-serif;font-size:10pt;color:#1e1e2e;background:#f8f9fc;margin:0;padding:12px 20px;}");
        sb.Append("h1{font-size:15pt;color:#163C78;border-bottom:2px solid #c8d4f0;padding-bottom:3px;margin-top:6px;}");
        sb.Append("h2{font-size:12.5pt;color:#2D5FAF;border-bottom:1px solid #d8e0f4;padding-bottom:1px;margin-top:10px;}");
        sb.Append("h3{font-size:10.5pt;color:#3C508C;margin-top:8px;}");
        sb.Append("pre{background:#f0f4fb;border-left:3px solid #5577cc;padding:6px 10px;font-family:'Courier New',monospace;font-size:8.5pt;color:#1e4820;margin:3px 0 3px 10px;white-space:pre-wrap;word-break:break-all;}");
        sb.Append(".warn{color:#a05a00;font-style:italic;margin:2px 0;}");
        sb.Append(".info{color:#3c64a0;font-style:italic;margin:2px 0;}");
        sb.Append(".advisory{background:#fff8e7;border-left:4px solid #e0a030;padding:8px 12px;margin-bottom:12px;font-size:9.5pt;}");
        sb.Append("ul{margin:3px 0 3px 10px;padding-left:16px;}");
        sb.Append("li{margin:1px 0;}");
        sb.Append("table{border-collapse:collapse;width:100%;margin:8px 0;font-size:9pt;}");
        sb.Append("th{background:#2D5FAF;color:#fff;padding:5px 9px;text-align:left;border:1px solid #4a6bb8;font-size:8.5pt;}");
        sb.Append("td{padding:4px 9px;border:1px solid #c8d4f0;vertical-align:top;}");
        sb.Append("tr:nth-child(even) td{background:#eef2fb;}");
        sb.Append("p{margin:2px 0;}");
        sb.Append("</style></head><body>");

        // Unlike the RichTextBox path, an empty advisory is skipped here as well as a null one.
        if (!string.IsNullOrEmpty(advisory))
        {
            sb.Append("<div class='advisory'>");
            bool fr = Lordalin.Helpers.Lang.IsFrench;
            sb.Append($"<b>{E(fr ? "ℹ Document du référentiel non accessible" : "ℹ Repository document not accessible")}</b><br/>");
            sb.Append(E(advisory));
            sb.Append($"<br/><i>{E(fr ? "Le contenu généré par l'application est affiché ci-dessous." : "App-generated content is shown below.")}</i>");
            sb.Append("</div>");
        }

        // Lines are split on '\n' and any trailing '\r' is removed, so CRLF and LF text parse the
        // same way.
        var rawLines = content.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        // Convert a pipe-table line to array of cell strings
        string[] ParseCells(string tl)
        {
            // Trims the same way as MkDataRow: the field before a leading pipe and the field after
            // a trailing pipe are dropped. Rows are not padded to a common cell count here, so
            // short rows emit fewer cells.
            var f = tl.Split('|');
            int cs = tl.StartsWith("|") ? 1 : 0;
            int ce = tl.EndsWith("|") ? f.Length - 1 : f.Length;
            return f.Skip(cs).Take(ce - cs).Select(c => c.Trim()).ToArray();
        }

        int li = 0;
        // inPre and inUl record whether a <pre> or <ul> is open. Every branch except the matching
        // one closes them first, so the emitted tags never interleave.
        bool inPre = false;
        bool inUl = false;

        // Both helpers do nothing when their block is not open, so calling them on every branch
        // costs nothing.
        void CloseUl() { if (inUl) { sb.Append("</ul>"); inUl = false; } }
        void ClosePre() { if (inPre) { sb.Append("</pre>"); inPre = false; } }

        while (li < rawLines.Length)
        {
            var line = rawLines[li];

            // ── Pipe-table ────────────────────────────────────────────────
            if (line.StartsWith("|"))
            {
                // A table ends any open list or code block before <table> is written.
                CloseUl(); ClosePre();
                int ts = li;
                while (li < rawLines.Length && rawLines[li].StartsWith("|")) li++;
                var tblLines = rawLines.Skip(ts).Take(li - ts).ToArray();
                // The first row that is not a separator becomes the <thead>, wherever the
                // separator row sits. A run made only of separator rows yields an empty
                // <table></table>, and </tbody> is written only if a header opened one.
                bool firstDataRow = true;

                sb.Append("<table>");
                foreach (var tl in tblLines)
                {
                    if (tl.All(c => c == '|' || c == '-' || c == ':' || c == ' ')) continue;
                    var cells = ParseCells(tl);
                    if (firstDataRow)
                    {
                        sb.Append("<thead><tr>");
                        foreach (var h in cells) sb.Append($"<th>{E(h)}</th>");
                        sb.Append("</tr></thead><tbody>");
                        firstDataRow = false;
                    }
                    else
                    {
                        sb.Append("<tr>");
                        foreach (var c in cells) sb.Append($"<td>{E(c)}</td>");
                        sb.Append("</tr>");
                    }
                }
                if (!firstDataRow) sb.Append("</tbody>");
                sb.Append("</table>");
                // The inner while already moved li past the table, so this continue skips the li++
                // used by the other branches.
                continue;
            }

            // ── Headings ─────────────────────────────────────────────────
            if (line.StartsWith("# "))
            { CloseUl(); ClosePre(); sb.Append($"<h1>{E(line[2..])}</h1>"); li++; continue; }
            if (line.StartsWith("## "))
            { CloseUl(); ClosePre(); sb.Append($"<h2>{E(line[3..])}</h2>"); li++; continue; }
            if (line.StartsWith("### "))
            { CloseUl(); ClosePre(); sb.Append($"<h3>{E(line[4..])}</h3>"); li++; continue; }
            // Fourth-level headings have no own tag; they reuse h3 with italic text.
            if (line.StartsWith("#### "))
            { CloseUl(); ClosePre(); sb.Append($"<h3><i>{E(line[5..])}</i></h3>"); li++; continue; }

            // ── Bullet items (• or •) ─────────────────────────────────────
            if ((line.TrimStart().StartsWith("• ") || line.TrimStart().StartsWith("• ")))
            {
                ClosePre();
                if (!inUl) { sb.Append("<ul>"); inUl = true; }
                // Bullets are matched after TrimStart, so indented bullets become list items
                // before the code-block check can take them. The TrimStart call strips the leading
                // bullet characters and spaces before escaping. Indented "  - " lines are not
                // matched here and fall to the code-block branch.
                var item = line.TrimStart().TrimStart('•', '•', ' ').Trim();
                sb.Append($"<li>{E(item)}</li>");
                li++; continue;
            }

            // ── Warning ──────────────────────────────────────────────────
            if (line.StartsWith("⚠") || line.StartsWith("⚠"))
            { CloseUl(); ClosePre(); sb.Append($"<p class='warn'>{E(line)}</p>"); li++; continue; }

            // ── Info ─────────────────────────────────────────────────────
            if (line.StartsWith("ℹ") || line.StartsWith("ℹ"))
            { CloseUl(); ClosePre(); sb.Append($"<p class='info'>{E(line)}</p>"); li++; continue; }

            // ── Code block (indented) ─────────────────────────────────────
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
            {
                // Consecutive indented lines share one <pre>, joined by "\n". The pre-wrap style
                // keeps those line breaks. Tabs count as indentation here, while the RichTextBox
                // path checks only spaces.
                CloseUl();
                if (!inPre) { sb.Append("<pre>"); inPre = true; }
                else sb.Append("\n");
                sb.Append(E(line));
                li++; continue;
            }

            // ── Empty line — close open blocks ────────────────────────────
            if (string.IsNullOrWhiteSpace(line))
            { CloseUl(); ClosePre(); li++; continue; }

            // ── Normal paragraph ──────────────────────────────────────────
            CloseUl(); ClosePre();
            sb.Append($"<p>{E(line)}</p>");
            li++;
        }

        // Closes a list or code block still open when the text ends.
        CloseUl(); ClosePre();
        sb.Append("</body></html>"); return sb.ToString();
    }

    /// <summary>
    /// Creates the standard lock 🔒 + animated-dots spinner panel.
    /// Returns (panel, timer) tuple.
    /// </summary>
    private static (Panel, System.Windows.Forms.Timer) MakeLockSpinner(string labelText = "Scanning…")
    {
        // spinIdx is captured by the Tick lambda and keeps its value between ticks, stepping
        // through _spinFrames.
        int spinIdx = 0;
        var spinTimer = new System.Windows.Forms.Timer { Interval = 150 };
        // The panel starts hidden and the timer is returned unstarted. Hiding the panel stops the
        // timer, but showing it does not start it, so the caller must call Start.
        var pnlSpin = new Panel { Visible = false };
        var lockLbl = new Label
        {
            Text = "🔒",
            Font = new System.Drawing.Font("Segoe UI Emoji", 36f),
            AutoSize = true,
            ForeColor = System.Drawing.Color.FromArgb(44, 80, 140),
            BackColor = System.Drawing.Color.Transparent
        };
        // The label begins with the first frame so its text has a frame from the start, before any
        // tick.
        var spinLabel = new Label
        {
            Text = labelText + _spinFrames[0],
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Italic),
            ForeColor = System.Drawing.Color.FromArgb(80, 110, 170),
            BackColor = System.Drawing.Color.Transparent
        };
        pnlSpin.Controls.Add(lockLbl);
        pnlSpin.Controls.Add(spinLabel);

        // Centre the lock icon with the animated label beneath it
        void LayoutSpinner()
        {
            // Centres the pair as one block. For a 300×200 panel with a 60-high lock and a 20-high
            // label, top = (200 − 60 − 20) / 2 = 60; the lock is placed at y 60 and the label at y
            // 120, each centred on x 150.
            int cx  = pnlSpin.ClientSize.Width / 2;
            int top = (pnlSpin.ClientSize.Height - lockLbl.Height - spinLabel.Height) / 2;
            lockLbl.Location   = new System.Drawing.Point(cx - lockLbl.Width / 2, top);
            spinLabel.Location = new System.Drawing.Point(cx - spinLabel.Width / 2, top + lockLbl.Height);
        }

        // Layout is recomputed on resize and when the panel becomes visible, not on each tick. A
        // label whose width changes with the frame text keeps the left edge it was last given.
        pnlSpin.Resize += (_, _) => LayoutSpinner();
        pnlSpin.VisibleChanged += (_, _) =>
        {
            if (pnlSpin.Visible) LayoutSpinner();
            else spinTimer.Stop();
        };
        spinTimer.Tick += (_, _) =>
        {
            // The modulo wraps the index back to 0 after the last frame.
            spinIdx = (spinIdx + 1) % _spinFrames.Length;
            spinLabel.Text = labelText + _spinFrames[spinIdx];
        };
        // Stopping and disposing the timer when the panel is disposed ties the timer's lifetime to
        // the panel's.
        pnlSpin.Disposed += (_, _) =>
        {
            spinTimer.Stop();
            spinTimer.Dispose();
        };
        return (pnlSpin, spinTimer);
    }

    /// <summary>
    /// Maps a topic key to an English title whatever Lang.IsFrench says. Unknown keys get a generic
    /// title. "hv_deploy" and "db_deploy" have titles here, but GetDocContent has no case for them,
    /// so their body is its fallback text.
    /// </summary>
    private static string GetDocTitle(string key) => key switch
    {
        "ca_deployment"    => "CA Deployment Guide",
        "cep_ces"          => "CEP/CES Deployment",
        "cews_deploy"      => "Certificate Enrollment Web Services (CEWS)",
        "ceps_deploy"      => "Certificate Enrollment Policy Service (CEPS)",
        "cdp_deploy"       => "CRL Distribution Point (CDP) Deployment",
        "ndes_deploy"      => "Network Device Enrollment Service (NDES)",
        "cawe_deploy"      => "CA Web Enrollment — DEPRECATED",
        "template_deploy"  => "Certificate Template Deployment",
        "ocsp_deploy"      => "Online Responder (OCSP)",
        "hv_deploy"        => "Hyper-V Host (HV) Recovery",
        "db_deploy"        => "Database Server (DB) Recovery",
        "pki_maintenance"  => "PKI Maintenance Guide",
        "pki_pqc"          => "Post-Quantum Cryptography Migration Roadmap",
        "pki_cert_request" => "Certificate Request & Approval Process",
        "pki_security"     => "PKI Security Guide",
        "dr_overview"      => "Disaster Recovery — Overview",
        "dr_checklist"     => "Disaster Recovery — Checklist",
        "dr_comms"         => "Disaster Recovery — Communication Plan",
        "pki_technical"    => "PKI Technical Reference",
        "pki_usage"        => "PKI Usage Guide",
        "offline_access"   => "Offline CA Access Procedure",
        "cp_policy"        => "Certificate Policy (CP)",
        "cps_statement"    => "Certification Practice Statement (CPS)",
        _                  => "PKI Documentation"
    };

    // ── Main content dispatcher ───────────────────────────────────────────────

    private string GetDocContent(string key)
    {
        // A blank or whitespace-only "OrgName" value falls back to "Your Organization". The lookup
        // runs a second time to fetch the value it has just tested.
        var org  = !string.IsNullOrWhiteSpace(AuditService.GetAppKv("OrgName", ""))
                   ? AuditService.GetAppKv("OrgName", "")
                   : "Your Organization";
        // The date comes from the local clock in yyyy-MM-dd form and is passed to every builder,
        // so each call can produce text dated with that day.
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        // Topics that depend on a selection also get a _currentDoc… field naming the CA, server,
        // template or maintenance task to describe. An unknown key returns a stub of one heading
        // and one line, which both renderers can handle.
        return key switch
        {
            "ca_deployment"    => DocBuild_CaDeployment(org, date, false, _currentDocCaName),
    "cep_ces"          => DocBuild_CepCes(org, date, false),
    "cews_deploy"      => DocBuild_CewsDeploy(org, date, false, _currentDocCewsServer),
    "ceps_deploy"      => DocBuild_CepsDeploy(org, date, false, _currentDocCepsServer),
    "cdp_deploy"       => DocBuild_CdpDeploy(org, date, false, _currentDocCdpServer),
    "ndes_deploy"      => DocBuild_NdesDeploy(org, date, false, _currentDocNdesServer),
    "cawe_deploy"      => DocBuild_CaweDeploy(org, date, false),
    "template_deploy"  => DocBuild_TemplateDeploy(org, date, false, _currentDocTmplName),
    "ocsp_deploy"      => DocBuild_OcspDeploy(org, date, false, _currentDocOcspServer),
    "pki_maintenance"  => DocBuild_PkiMaintenance(org, date, false, _currentDocMaintTask),
    "pki_security"     => DocBuild_PkiSecurity(org, date, false),
    "pki_technical"    => DocBuild_PkiTechnical(org, date, false),
    "pki_usage"        => DocBuild_PkiUsage(org, date, false),
    "pki_pqc"          => DocBuild_PqcRoadmap(org, date, false),
    "pki_cert_request" => DocBuild_CertRequest(org, date, false),
    "offline_access"   => DocBuild_OfflineAccess(org, date, false),
    "cp_policy"        => DocBuild_CpPolicy(org, date, false),
    "cps_statement"    => DocBuild_CpsStatement(org, date, false),
    "dr_overview"      => DocBuild_DrOverview(org, date, false),
    "dr_checklist"     => DocBuild_DrChecklist(org, date, false),
    "dr_comms"         => DocBuild_DrComms(org, date, false),
    _                  => "# Documentation\nNo content available for this topic.",
        };
    }
}
