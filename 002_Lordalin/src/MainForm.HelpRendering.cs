/*
 * Turns a help topic's plain text, written in a small Markdown-like markup, into styled text in a
 * RichTextBox. Each line's prefix picks its font, colour and indent. Runs of consecutive
 * pipe-delimited lines are held back and drawn together as a tab-aligned table. For topics whose
 * name starts with "Controls — ", BuildControlsDetailAppendix collects the control IDs in the text
 * and appends a per-control section written in the same markup, so the same loop styles it.
 * Selection font, colour, tabs and indents apply to whatever is appended next, so each branch sets
 * them first and resets tabs and indents afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ======================================================
        // HELP RENDERING
        // ======================================================

        private static void PopulateHelpTopic(RichTextBox rtf, string topic)
        {
            // A table line is one whose first non-space character is '|' and that has at least two
            // pipes, so "| a | b |" counts but "|a" does not.
            bool IsTableLine(string s)
            {
                string t = s.TrimStart();
                return t.StartsWith('|') && t.Count(ch => ch == '|') >= 2;
            }

            string[] SplitRow(string s)
            {
                string t = s.Trim();
                // Dropping one outer pipe on each side makes "| a | b |" split into ["a", "b"]
                // rather than gaining empty first and last cells.
                if (t.StartsWith('|')) t = t.Substring(1);
                if (t.EndsWith('|')) t = t.Substring(0, t.Length - 1);
                return t.Split('|').Select(cell => cell.Trim()).ToArray();
            }

            rtf.Clear();
            // The appendix is built from whichever language's content was loaded, so it picks up
            // the IDs that this text mentions.
            string content = Lang.IsFrench ? Lang.GetHelpContentFr(topic) : GetHelpContent(topic);
            if (topic.StartsWith("Controls — ", StringComparison.Ordinal))
                content += BuildControlsDetailAppendix(content);

            // Splits on '\n' only; the '\r' left by CRLF text is removed from each line in the
            // loop.
            string[] lines = content.Split('\n');
            var tableBuffer = new List<string>();

            // A Markdown separator row holds only '|', '-', ':' and spaces, e.g. "|---|:--:|".
            static bool IsSeparatorRow(string r) => r.All(c => c == '|' || c == '-' || c == ':' || c == ' ');

            void RenderTable(List<string> rows)
            {
                if (rows.Count == 0) return;

                // Separator rows are dropped before splitting, so the first remaining row is
                // treated as the header.
                var table = rows.Where(r => !IsSeparatorRow(r))
                                .Select(SplitRow)
                                .Where(cells => cells.Length != 0)
                                .ToList();
                if (table.Count == 0) return;

                // The widest row sets the column count; shorter rows are padded with empty cells
                // below.
                int cols = table.Max(r => r.Length);

                string RowText(string[] r) =>
                    string.Join("\t", Enumerable.Range(0, cols).Select(i => i < r.Length ? r[i] : ""));

                // Pad short rows so every row has the same number of cells
                for (int i = 0; i < table.Count; i++)
                {
                    if (table[i].Length < cols)
                    {
                        var padded = new string[cols];
                        Array.Copy(table[i], padded, table[i].Length);
                        for (int j = table[i].Length; j < cols; j++) padded[j] = "";
                        table[i] = padded;
                    }
                }

                var bodyFont = new Font("Segoe UI", 9.5f);
                var headerFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);

                using (var g = rtf.CreateGraphics())
                {
                    var widths = new int[cols];
                    for (int c = 0; c < cols; c++)
                    {
                        int max = 0;
                        for (int r = 0; r < table.Count; r++)
                        {
                            if (c < table[r].Length)
                            {
                                // Row 0 is measured with the bold font because it is drawn bold,
                                // and bold text is wider.
                                var font = r == 0 ? headerFont : bodyFont;
                                int w = (int)Math.Ceiling(g.MeasureString(table[r][c], font).Width);
                                if (w > max) max = w;
                            }
                        }
                        // Adds 20 pixels of gap per column, so measured widths of 60 and 100
                        // become 80 and 120.
                        widths[c] = max + 20;
                    }

                    // Tab stops are running sums of the widths: widths 80, 120, 50 give stops at
                    // 80 and 200. A one-column table gets an empty array.
                    var tabs = new int[cols - 1];
                    int pos = 0;
                    for (int c = 0; c < cols - 1; c++)
                    {
                        pos += widths[c];
                        tabs[c] = pos;
                    }

                    // Header row
                    rtf.SelectionTabs = tabs;
                    rtf.SelectionFont = headerFont;
                    rtf.SelectionColor = Color.FromArgb(25, 70, 155);
                    rtf.AppendText(RowText(table[0]) + "\n");

                    // Divider
                    int total = widths.Sum();
                    // The divider length is measured in characters, not pixels: a total width of
                    // 300 gives 50 '─' characters, and anything under 72 gives the minimum of 12.
                    // They are drawn in a 3-point font.
                    int dividerLength = Math.Max(12, total / 6);
                    // Tabs are cleared so the divider line does not take the table's stops.
                    rtf.SelectionTabs = Array.Empty<int>();
                    rtf.SelectionFont = new Font("Segoe UI", 3f);
                    rtf.SelectionColor = Color.FromArgb(180, 195, 220);
                    rtf.AppendText(new string('─', dividerLength) + "\n");

                    // Body rows
                    rtf.SelectionTabs = tabs;
                    rtf.SelectionFont = bodyFont;
                    rtf.SelectionColor = Color.FromArgb(50, 50, 50);
                    for (int r = 1; r < table.Count; r++)
                        rtf.AppendText(RowText(table[r]) + "\n");

                    // Clearing the stops here keeps later paragraphs from inheriting the table's
                    // tab positions.
                    rtf.SelectionTabs = Array.Empty<int>();
                }
            }

            // A table ends at the first line that is not a table line, so the buffered rows are
            // drawn just before that line. The buffer is then cleared for the next table.
            void FlushTable()
            {
                if (tableBuffer.Count == 0) return;
                RenderTable(tableBuffer);
                tableBuffer.Clear();
            }

            foreach (string raw in lines)
            {
                string line = raw.TrimEnd('\r');

                // Table lines are only buffered here; nothing is drawn until the run ends.
                if (IsTableLine(line))
                {
                    tableBuffer.Add(line);
                    continue;
                }

                FlushTable();

                // The "# " check comes before "## ", which it cannot match because of the space,
                // so level-two headings fall to the next branch.
                if (line.StartsWith("# "))
                {
                    rtf.SelectionFont = new Font("Segoe UI", 13f, FontStyle.Bold);
                    rtf.SelectionColor = Color.FromArgb(25, 70, 155);
                    rtf.AppendText(line.Substring(2) + "\n");
                    // A row of 72 '─' characters in a tiny font acts as a thin rule under each
                    // top-level heading.
                    rtf.SelectionFont = new Font("Segoe UI", 3f);
                    rtf.SelectionColor = Color.FromArgb(180, 200, 230);
                    rtf.AppendText(new string('─', 72) + "\n");
                }
                else if (line.StartsWith("## "))
                {
                    rtf.SelectionFont = new Font("Segoe UI", 10f, FontStyle.Bold);
                    rtf.SelectionColor = Color.FromArgb(45, 95, 175);
                    // The leading newline puts a blank line before each sub-heading.
                    rtf.AppendText("\n" + line.Substring(3) + "\n");
                }
                else if (line.StartsWith("  • ") || line.StartsWith("  - "))
                {
                    rtf.SelectionFont = new Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = Color.FromArgb(50, 50, 50);
                    rtf.SelectionIndent = 20;
                    rtf.SelectionHangingIndent = 16;
                    rtf.AppendText(line.TrimStart() + "\n");
                    rtf.SelectionIndent = 0;
                    rtf.SelectionHangingIndent = 0;
                }
                else if (line.StartsWith("• "))
                {
                    rtf.SelectionFont = new Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = Color.FromArgb(50, 50, 50);
                    rtf.SelectionIndent = 0;
                    // The hanging indent of 18 lines up wrapped lines with the text after the
                    // bullet rather than with the bullet itself.
                    rtf.SelectionHangingIndent = 18;
                    rtf.AppendText(line + "\n");
                    rtf.SelectionIndent = 0;
                    rtf.SelectionHangingIndent = 0;
                }
                else if (Regex.IsMatch(line, @"^\d+\. "))
                {
                    rtf.SelectionFont = new Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = Color.FromArgb(50, 50, 50);
                    rtf.SelectionIndent = 0;
                    rtf.SelectionHangingIndent = 24;
                    rtf.AppendText(line + "\n");
                    rtf.SelectionIndent = 0;
                    rtf.SelectionHangingIndent = 0;
                }
                else if (line.StartsWith("⚠ "))
                {
                    rtf.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Italic);
                    rtf.SelectionColor = Color.FromArgb(160, 90, 0);
                    rtf.AppendText(line + "\n");
                }
                else if (line.StartsWith("ℹ "))
                {
                    rtf.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Italic);
                    rtf.SelectionColor = Color.FromArgb(60, 100, 160);
                    rtf.AppendText(line + "\n");
                }
                else
                {
                    rtf.SelectionFont = new Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = Color.FromArgb(40, 40, 40);
                    rtf.AppendText(line + "\n");
                }
            }

            // Draws a table that runs to the end of the content, since no later line would trigger
            // the flush.
            FlushTable();
            // Moves the caret to the start so the topic opens scrolled to its top.
            rtf.SelectionStart = 0;
            rtf.ScrollToCaret();
        }

        // Collects every control ID mentioned in the help text and documents
        // how its severity is determined and what a passing result looks like.
        private static string BuildControlsDetailAppendix(string helpSource)
        {
            // Matches IDs of 2 to 5 uppercase letters, a hyphen and 3 or 4 digits, such as
            // "ABC-123". The word boundaries reject "ABCDEF-123" and "ABC-12345".
            var idPattern = new Regex(@"\b[A-Z]{2,5}-\d{3,4}\b", RegexOptions.Compiled);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ids = new List<string>();

            foreach (Match m in idPattern.Matches(helpSource))
            {
                // The case-insensitive set keeps only the first spelling of each ID and preserves
                // first-seen order; the list is sorted later anyway.
                if (seen.Add(m.Value))
                    ids.Add(m.Value);
            }

            // An empty string leaves the topic unchanged when it mentions no IDs.
            if (ids.Count == 0) return "";

            // The same dictionary is passed to every GetText call in the loop below.
            var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder();
            // Starts with "# " and "## " lines so PopulateHelpTopic styles the appendix as
            // headings.
            sb.Append('\n');
            sb.AppendLine("# " + Lang.T("Per-Control Detail Reference"));
            sb.AppendLine(Lang.T("For each control listed above, the section below documents how the severity level is determined and what constitutes a passing (Good) result. Same source as the Assessment Report's Appendix 2."));
            sb.Append('\n');

            // The sort is case-insensitive, matching the set used to remove duplicates.
            foreach (string id in ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                string title = ControlTextService.GetTitle(id);
                string severity = ControlTextService.GetSeverity(id, false);
                string severityText = ControlTextService.GetText(id, false, cache);
                string goodText = ControlTextService.GetText(id, true, cache);

                // An ID with neither text is left out entirely, heading included.
                if (string.IsNullOrWhiteSpace(severityText) && string.IsNullOrWhiteSpace(goodText))
                    continue;

                // Falls back to the bare ID as the heading when no title is found.
                sb.AppendLine("## " + (string.IsNullOrEmpty(title) ? id : id + " — " + title));

                if (!string.IsNullOrWhiteSpace(severity))
                    sb.AppendLine(Lang.T("Severity when triggered: {0}", severity));

                if (!string.IsNullOrWhiteSpace(severityText))
                {
                    sb.AppendLine(Lang.T("How the severity is determined"));
                    // The text is trimmed and appended as-is, so any of its lines that start with
                    // a markup prefix such as "• " get that prefix's styling when rendered.
                    sb.AppendLine(severityText.Trim());
                    sb.Append('\n');
                }

                if (!string.IsNullOrWhiteSpace(goodText))
                {
                    sb.AppendLine(Lang.T("What constitutes a Good result"));
                    sb.AppendLine(goodText.Trim());
                    sb.Append('\n');
                }
            }

            return sb.ToString();
        }
    }
}
