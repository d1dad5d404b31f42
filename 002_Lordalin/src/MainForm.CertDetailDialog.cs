using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed partial class CertDetailSectionsScope
        {
            /// <summary>
            /// Adds one collapsible section at secY and advances secY by its height plus a 2px gap.
            /// Fields whose value is null or whitespace are skipped both in the copy buffer and on
            /// screen, so the two always list the same keys.
            /// </summary>
            internal void AddSection(string title, bool expanded, System.Collections.Generic.List<(string Key, string Val)> fields)
            {
                // Hide the whole section when it has no non-empty fields, so we
                // don't show empty dropdowns.
                if (!fields.Any(static f => !string.IsNullOrWhiteSpace(f.Val))) return;

                // Buffer section for copy to clipboard
                certDialog.owner._certCopyBuffer.AppendLine($"\n── {title} ──");
                // The copy buffer gets the raw value, including any embedded newlines, while the
                // on-screen rows below split it into trimmed lines.
                foreach (var (k, v) in fields)
                    if (!string.IsNullOrWhiteSpace(v))
                        certDialog.owner._certCopyBuffer.AppendLine($"  {k}: {v}");

                // One width is shared by the wrapper, header, content and separator, so all of
                // them line up at the scroll container's usable width.
                var pw = certDialog.ContentWidth();

                // Wrapper panel (positioned in scroll container)
                var secPanel = new Panel { Location = new System.Drawing.Point(0, secY), Size = new System.Drawing.Size(pw, 0), BackColor = System.Drawing.Color.Transparent };

                // Header row
                var hdrPanel = new Panel { Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(pw, 30), BackColor = clrHdrBg, Cursor = System.Windows.Forms.Cursors.Hand };
                var lblArr = new System.Windows.Forms.Label { Text = expanded ? "▼" : "▶", Location = new System.Drawing.Point(8, 7), Size = new System.Drawing.Size(18, 16), Font = new System.Drawing.Font("Segoe UI", 9f), ForeColor = clrArrow, BackColor = System.Drawing.Color.Transparent };
                var lblTitle = new System.Windows.Forms.Label { Text = title, Location = new System.Drawing.Point(28, 6), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold), ForeColor = clrHdrText, BackColor = System.Drawing.Color.Transparent };
                hdrPanel.Controls.Add(lblArr);
                hdrPanel.Controls.Add(lblTitle);

                // Content panel
                var content = new Panel { Location = new System.Drawing.Point(0, 30), Size = new System.Drawing.Size(pw, 0), BackColor = clrBg, Visible = expanded };

                // Separator at bottom
                var sepLine = new Panel { Location = new System.Drawing.Point(0, 30), Size = new System.Drawing.Size(pw, 1), BackColor = clrSep };

                // Build fields first so we know content height before adding separator
                var tipForm = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400 };
                // Each field row starts 8px into the content panel. Every value line takes 20px
                // and every field adds 4px more, so a field with 3 lines uses 64px.
                int fy = 8;
                foreach (var (k, v) in fields)
                {
                    // The check is repeated here because the loop above only fed the copy buffer.
                    if (string.IsNullOrWhiteSpace(v)) continue;
                    // A value made only of blank lines comes out as zero lines and is skipped, so
                    // no key label appears without a value next to it.
                    var lines = v.Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
                                 .Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();
                    if (lines.Count == 0) continue;
                    var lbl = new System.Windows.Forms.Label { Text = k, Location = new System.Drawing.Point(14, fy + 2), Size = new System.Drawing.Size(155, 16), Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold), ForeColor = clrLbl, BackColor = System.Drawing.Color.Transparent, AutoEllipsis = true };
                    content.Controls.Add(lbl);
                    for (int li = 0; li < lines.Count; li++)
                    {
                        // The width is clamped to at least 60px so a very narrow container still
                        // leaves a usable box. With pw = 400 the box is 214px wide, starting at x
                        // = 172.
                        var txt = new System.Windows.Forms.TextBox { Text = lines[li], Location = new System.Drawing.Point(172, fy), Size = new System.Drawing.Size(System.Math.Max(60, pw - 186), 19), Font = new System.Drawing.Font("Segoe UI", 8.5f), ForeColor = clrVal, BackColor = clrBg, BorderStyle = System.Windows.Forms.BorderStyle.None, ReadOnly = true, Cursor = System.Windows.Forms.Cursors.IBeam, TabStop = false };
                        // The tooltip shows the full line, which can be wider than the box.
                        tipForm.SetToolTip(txt, lines[li]);
                        content.Controls.Add(txt);
                        fy += 20;
                    }
                    fy += 4;
                }
                // The height is worked out from every row even when the section starts collapsed,
                // so toggling it open later needs no re-measure. Example: one single-line field
                // gives 8 + 20 + 4 + 8 = 40.
                content.Height = fy + 8;

                // Move separator to after content
                sepLine.Location = new System.Drawing.Point(0, 30 + (expanded ? content.Height : 0));
                sepLine.Width = pw;

                secPanel.Controls.AddRange(new System.Windows.Forms.Control[] { hdrPanel, content, sepLine });
                // The extra 1px is the separator line. A collapsed section is therefore 31px tall.
                secPanel.Height = 30 + (expanded ? content.Height : 0) + 1;

                // Toggle shared handler
                void toggle(object? _, System.EventArgs __)
                {
                    // Visibility is flipped from the content's current state rather than from
                    // `expanded`, so repeated clicks keep alternating.
                    bool nowVis = !content.Visible;
                    content.Visible = nowVis;
                    lblArr.Text = nowVis ? "▼" : "▶";
                    int newH = 30 + (nowVis ? content.Height : 0);
                    sepLine.Location = new System.Drawing.Point(0, newH);
                    secPanel.Height = newH + 1;
                    // Reflow subsequent sections
                    int reflowY = secPanel.Bottom + 2;
                    // The sections below are shifted by their order in the container. This only
                    // holds if sections are added top to bottom, which the Add at the end of this
                    // method does.
                    int idx = certDialog.secContainer.Controls.IndexOf(secPanel);
                    for (int i = idx + 1; i < certDialog.secContainer.Controls.Count; i++)
                    {
                        certDialog.secContainer.Controls[i].Top = reflowY;
                        reflowY += certDialog.secContainer.Controls[i].Height + 2;
                    }
                    // Without this the scroll range would keep the old total height after a
                    // section grows or shrinks.
                    certDialog.secContainer.AutoScrollMinSize = new System.Drawing.Size(0, reflowY + 4);
                    certDialog.secContainer.Refresh();
                }
                // The arrow and title labels take the clicks over their own area, so they need the
                // same handler as the header panel.
                hdrPanel.Click += toggle; lblArr.Click += toggle; lblTitle.Click += toggle;

                certDialog.secContainer.Controls.Add(secPanel);
                // The 2px gap here must match the gap the toggle reflow uses, or sections would
                // jump when one is toggled.
                secY += secPanel.Height + 2;
            }

            /// <summary>
            /// A pair qualifies only when its key has not been shown yet, MainForm.IsNumberedVariantKey rejects it,
            /// and its value is not blank.
            /// </summary>
            internal bool IsLeftoverField((string Key, string Val) p) => !shownSet.Contains(p.Key) && !MainForm.IsNumberedVariantKey(p.Key) && !string.IsNullOrWhiteSpace(p.Val);
        }
    }

    public partial class MainForm
    {
        private sealed partial class CertDetailSectionsScope
        {
            public Color clrArrow;
            public Color clrBg;
            public Color clrHdrBg;
            public Color clrHdrText;
            public Color clrLbl;
            public Color clrSep;
            public Color clrVal;
            public int secY;
            public CertDetailDialogScope certDialog;
            public HashSet<string> shownSet = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The certificate detail dialog the sections are added to: the form (for the copy
        /// buffer) and the scrolling container the sections stack in.
        /// </summary>
        private sealed partial class CertDetailDialogScope
        {
            public MainForm owner;
            public Panel secContainer;

            /// <summary>Usable section width: room is kept for the scroll bar and it never drops below 240.</summary>
            internal int ContentWidth() => Math.Max(240, secContainer.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
        }
    }
    public partial class MainForm
    {
        /// <summary>
        /// Keys left out of the leftover fields because certutil emits them as numbered variants
        /// that are shown in their own section.
        /// </summary>
        private static bool IsNumberedVariantKey(string key) =>
            key.StartsWith("Issued Subject Alternative Name", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("Issued RDN Value", StringComparison.OrdinalIgnoreCase);
    }
}
