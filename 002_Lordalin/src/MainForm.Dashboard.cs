/*
 * Rebuilds the Overview card panel from _overviewEntries. Entries are grouped by server name and
 * turned back into PkiRiskFinding records. Each server gets a header row with a worst-severity
 * pill and a percentage score, then one card per finding, all stacked top to bottom by the shared
 * running y. Cards and the header's hidden sections move the controls below them when they open or
 * close. Accept and remove actions are keyed "OV|server|check" in _acceptedRisks and go through
 * AcceptOverviewRisk and UnacceptOverviewRisk. An active severity filter replaces the severity
 * grouping with a flat list of matching cards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // ====== OVERVIEW DASHBOARD ======

        private void RefreshDashboard()
        {
            // Every child is dropped, server headers ("server-card") included, so each rebuild
            // shows only the headers and cards it builds.
            pnlOverviewCards.Controls.Clear();
            // With no entries, the panel is left empty.
            if (_overviewEntries.Count == 0) return;

            // Servers are listed alphabetically, ignoring case. Entries whose names differ only in
            // case still form separate groups, because GroupBy uses the default comparer.
            var resultsByServer = _overviewEntries.GroupBy(e => e.ServerName)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();

            // Running vertical position inside pnlOverviewCards. Every header, card and label
            // added below is placed at y and then pushes y down by its height plus a gap.
            int y = 8;
            // Card width follows the panel's client width minus 40 but never drops below 600. For
            // example, a client width of 500 gives 600, so narrow panels scroll sideways instead
            // of squeezing the cards.
            int cardW = Math.Max(600, pnlOverviewCards.ClientSize.Width - 40);

            // Fonts
            var fntName    = new Font("Segoe UI", 9f,  FontStyle.Bold);
            // The font used to measure each text block is also the font of the label that shows
            // it, so measured heights and drawn heights agree.
            var fntExec    = new Font("Segoe UI", 8f);
            var fntBody    = new Font("Segoe UI", 8f);
            var fntRec     = new Font("Segoe UI", 8f,  FontStyle.Italic);
            var fntSev     = new Font("Segoe UI", 9f,  FontStyle.Bold);
            var fntExecHdr = new Font("Segoe UI", 8f,  FontStyle.Bold);

            // Severity precedence for status pill (lower = more severe)
            static int Sev(string s) => s switch { "Critical" => 0, "Warning" => 1, "Informational" => 2, "NA" => 3, "Good" => 4, _ => 5 };

            // Trust score for a server: 100×Good / 100×(actionable + Good)
            int TrustOf(IEnumerable<PkiRiskFinding> fs)
            {
                // A finding scores 100 points when Good, and every finding other than NA adds 100
                // to the maximum.
                int pts = 0, max = 0;
                foreach (var f in fs)
                {
                    // NA findings are left out of both the points and the maximum, so they neither
                    // raise nor lower the score.
                    if (string.Equals(f.Severity, "NA", StringComparison.OrdinalIgnoreCase)) continue;
                    max += 100;
                    if (string.Equals(f.Severity, "Good", StringComparison.OrdinalIgnoreCase)) pts += 100;
                }
                // Returns -1 when every finding is NA or the list is empty, which tells the caller
                // to show no score. For example, 3 Good, 1 Critical and 2 NA give max 400 and pts
                // 300, so the score is 75.
                return max == 0 ? -1 : (int)Math.Round(100.0 * pts / max);
            }

            // Each server group adds its header, its cards and a 16px gap to the panel, in that
            // order.
            foreach (var serverGroup in resultsByServer)
            {
                string server = serverGroup.Key;
                // The grouped entries are converted to findings, so the cards work on the same
                // record type as the rest of the form.
                var serverFindings = PkiRiskFinding.FromOverviewEntries(serverGroup);
                // These counts use exact, case-sensitive severity strings. TrustOf compares
                // case-insensitively, so an unusually cased severity can count there but not here.
                int crit = serverFindings.Count(f => f.Severity == "Critical");
                int warn = serverFindings.Count(f => f.Severity == "Warning");
                int info = serverFindings.Count(f => f.Severity == "Informational");
                int good = serverFindings.Count(f => f.Severity == "Good");
                int na   = serverFindings.Count(f => f.Severity == "NA");

                // Status pill: worst severity present + per-level counts
                int worst = serverFindings.Count == 0 ? 5 : serverFindings.Min(f => Sev(f.Severity));
                string pillText; Color pillColor;
                // Only the count of the worst level is shown. For example, 2 Warning and 5 Good
                // give "● Warning (2)". When Good is the worst level the pill reads "All Good
                // (good/total)", such as 5/5.
                switch (worst)
                {
                    case 0: pillText = $"● Critical ({crit})";                 pillColor = Color.FromArgb(190, 30, 30);  break;
                    case 1: pillText = $"● Warning ({warn})";                  pillColor = Color.FromArgb(180, 90, 10);  break;
                    case 2: pillText = $"● Informational ({info})";           pillColor = Color.FromArgb(30, 100, 180); break;
                    case 4: pillText = $"● All Good ({good}/{serverFindings.Count})"; pillColor = Color.FromArgb(20, 130, 20); break;
                    case 3: pillText = $"● Not Assessable ({na})";             pillColor = Color.FromArgb(110, 110, 120); break;
                    default: pillText = "—";                                   pillColor = Color.FromArgb(110, 110, 120); break;
                }

                // A score of -1 means no assessable findings: the header gets no score label and
                // trustTxt stays empty.
                int trust = TrustOf(serverFindings);
                // trustTxt is only used to measure how much room the score label needs. The label
                // itself shows "Score n%".
                string trustTxt = trust < 0 ? "" : $"  ·  Trust {trust}%";

                // Group findings by Severity and render in order:
                // Critical → Warning → Informational → Good → NA
                static int SevOrder(string s) => s switch
                {
                    "Critical"      => 0,
                    "Warning"       => 1,
                    "Informational" => 2,
                    "Good"          => 3,
                    "NA"            => 4,
                    _               => 5
                };

                // ── Server header row ─────────────────────────────────────
                int cw = Math.Max(600, pnlOverviewCards.ClientSize.Width - 40);
                // The pill and score widths are measured first, so the server label can take
                // whatever width is left between them.
                var fntPill  = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                var fntTrust = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                // Each badge is its text width plus 20px of padding.
                int hdrPillW  = TextRenderer.MeasureText(pillText,  fntPill).Width  + 20;
                int hdrTrustW = TextRenderer.MeasureText(trustTxt,  fntTrust).Width + 20;
                // Right-aligned from the header's right edge: the score sits 10px from the edge,
                // and the pill sits 6px to its left. For example, with cw 800, score width 90 and
                // pill width 110: hdrTrustX is 700 and hdrPillX is 800-10-90-110-6 = 584.
                int hdrPillX  = cw - 10 - hdrTrustW - hdrPillW - 6;
                int hdrTrustX = cw - 10 - hdrTrustW;

                // The "server-card" tag marks header panels, and RefreshDashboard clears them
                // together with everything else. The header is 28px tall.
                var serverHdr = new Panel { Width = cw, Height = 28, Location = new Point(0, y), BackColor = Color.FromArgb(245, 247, 252), Tag = "server-card" };
                // The header draws its own background and a 1px rule along its bottom row (y 27),
                // so it stands apart from the cards below.
                serverHdr.Paint += (s, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.FillRectangle(new SolidBrush(Color.FromArgb(245, 247, 252)), 0, 0, cw, 28);
                    g.DrawLine(new Pen(Color.FromArgb(210, 215, 230)), 0, 27, cw, 27);
                };
                pnlOverviewCards.Controls.Add(serverHdr);

                // The server label fills the space left of the pill and keeps at least 10px. With
                // the numbers above it is 800-10-90-110-20 = 570px wide.
                var srvLbl = new Label
                {
                    Text      = server,
                    Location  = new Point(0, 0),
                    Size      = new Size(Math.Max(10, cw - 10 - hdrTrustW - hdrPillW - 20), 28),
                    Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(20, 30, 80),
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.Transparent,
                    Cursor    = Cursors.Hand
                };
                serverHdr.Controls.Add(srvLbl);

                // The label is 6px wider than the measured pill width (20 + w - 14), which gives
                // the centred text a little extra room.
                var pilLbl = new Label
                {
                    Text      = pillText,
                    Location  = new Point(hdrPillX, 6),
                    Size      = new Size(20 + hdrPillW - 14, 16),
                    Font      = fntPill,
                    ForeColor = pillColor,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleCenter,
                    AutoSize  = false
                };
                serverHdr.Controls.Add(pilLbl);

                // A server without assessable findings has no score badge.
                if (trust >= 0)
                {
                    // Badge colours: 85 and up is green, 70 to 84 is amber, and below 70 is red.
                    // For example, 75 is amber.
                    var (trustTextColor, trustBadgeBg) = trust >= 85
                        ? (Color.FromArgb(20, 100, 40), Color.FromArgb(212, 237, 218))
                        : trust >= 70
                            ? (Color.FromArgb(140, 70, 0), Color.FromArgb(255, 243, 205))
                            : (Color.FromArgb(150, 30, 30), Color.FromArgb(248, 215, 218));
                    var trustLbl = new Label
                    {
                        Text      = $"Score {trust}%",
                        Location  = new Point(hdrTrustX, 4),
                        Size      = new Size(20 + hdrTrustW - 12, 20),
                        Font      = fntTrust,
                        ForeColor = trustTextColor,
                        TextAlign = ContentAlignment.MiddleCenter,
                        BackColor = trustBadgeBg,
                        AutoSize  = false
                    };
                    serverHdr.Controls.Add(trustLbl);
                }

                // Click header to expand/collapse the server's checks
                bool serverExpanded = false;
                // serverExpanded lives in this closure, so every server header keeps its own open
                // or closed state. The state resets to closed on each rebuild.
                void ToggleServerExpanded()
                {
                    serverExpanded = !serverExpanded;
                    // Layout is suspended while many controls move, so the panel lays out once at
                    // the end. The finally block resumes it even if a move throws.
                    pnlOverviewCards.SuspendLayout();
                    try
                    {
                        // Only panels whose tag is a Tuple<string> equal to "server|detail" are
                        // toggled: the server's NA and Good section headers. Cards use other tags,
                        // so they are not affected by a header click.
                        var toToggle = pnlOverviewCards.Controls.OfType<Panel>()
                            .Where(p => p.Tag is Tuple<string> t
                                     && t.Item1 == server + "|detail").ToList();
                        // Each section panel shifts the others as it is shown or hidden. With two
                        // sections, the second one's position is read after the first has already
                        // moved it, so the shifts add up correctly.
                        foreach (var c in toToggle)
                        {
                            // Section panels are created with Visible false, so the first click
                            // shows them.
                            c.Visible = serverExpanded;
                            // A shown section header takes its own row above its first card, so
                            // everything at or below it moves down by its height plus 6px.
                            foreach (Control o in pnlOverviewCards.Controls)
                                if (o != c && o.Top >= c.Top) o.Top += serverExpanded ? c.Height + 6 : -(c.Height + 6);
                        }
                    }
                    finally { pnlOverviewCards.ResumeLayout(); }
                }
                // Wire up header click handlers (toggle detail panels below)
                foreach (Control srvLblCtrl in serverHdr.Controls)
                    srvLblCtrl.Click += (s, e) => ToggleServerExpanded();
                // The label clicks and the header's own click both toggle the server. The next
                // server's content starts 36px lower: 28 for the header plus an 8px gap.
                serverHdr.Click += (s, e) => ToggleServerExpanded();                y += 36;

            // Accepted-risk, NA, and Good findings are excluded from bottom categories
            // to prevent duplicates — accepted go in header banner,
            // NA go in their own collapsible section, Good are desirable items.

                void MakeCard(PkiRiskFinding f)
                {
                    // NA and Good cards get no accept or remove controls (see showFixBtns). NA
                    // cards also look up the not-applicable variant of the control text.
                    bool isNA       = f.Severity == "NA";
                    // OV| is unique to Overview entries (includes server) so it's
                    // immune to collisions with Trust Health ai_ keys
                    string cardRk  = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
                    // Acceptance is read once when the card is built. The button row and pill text
                    // stay as they are until the next RefreshDashboard.
                    bool isAccepted = _acceptedRisks.ContainsKey(cardRk);
                    string displaySev = isAccepted ? "Risk Accepted" : f.Severity;
                    // The check named "CAWE Deprecation Advisory" is always drawn in Critical
                    // colours, whatever its stored severity, and gets a ⚠ prefix.
                    bool isDeprecated = f.CheckName.Equals("CAWE Deprecation Advisory", StringComparison.OrdinalIgnoreCase);
                    var sevColor      = isDeprecated
                        ? GetSeverityColor("Critical")
                        : GetSeverityColor(displaySev);
                    var rowColor      = isDeprecated
                        ? PkiRiskFinding.RowColor("Critical")
                        : PkiRiskFinding.RowColor(displaySev);

                    // ── Pre-compute card height ────────────────────────────
                    // Resolve {{n}} placeholders so Finding/Recommendation are displayed
                    // with their actual values.
                    string findingDisp = ResolveFindingText(f.Finding, f.FindingArgs);
                    // Placeholder arguments travel with the finding, so the recommendation is
                    // resolved the same way as the finding text.
                    string recDisp     = ResolveFindingText(f.Recommendation, f.RecommendationArgs);
                    // The executive statement comes from the control text service only when the
                    // finding has a ControlId. The second argument selects the text for NA or Good
                    // findings.
                    string rawCtrlTxt  = !string.IsNullOrEmpty(f.ControlId) ? ControlTextService.GetText(f.ControlId, isNA || f.Severity=="Good", _ctrlTextVarMap) : "";
                    bool hasCtrlText = !string.IsNullOrEmpty(rawCtrlTxt);
                    // The name label leaves 13px on the left for the accent bar and padding, 110px
                    // for the severity pill and 18px for the arrow. With cardW 800 that gives
                    // 659px, while rW gives 781px.
                    int lW = Math.Max(40, cardW - 13 - 110 - 18); // name label width
                    int rW = Math.Max(40, cardW - 13 - 6);                 // full body width
                    // The name is measured with wrapping, so long check names give a taller
                    // header. The minimum is one 16px line.
                    int nameH = Math.Max(16, MeasureWrappedHeight(f.CheckName, fntName, lW));
                    // 8px padding above and below the name. A one-line name gives headerH 32.
                    int headerH = 8 + nameH + 8;          // compact single-row header
                    int execH = 0, execLabelH = 0;
                    int execBlockH = 0;
                    if (hasCtrlText)
                    {
                        // Heading 18, then 2px, then the wrapped text, with 14px above and 6px
                        // below. These are the same steps the detail layout takes later, so the
                        // panel height matches its content.
                        execLabelH = 18;
                        execH      = MeasureWrappedHeight(rawCtrlTxt, fntExec, rW);
                        execBlockH = 14 + execLabelH + 2 + execH + 6;
                    }

                    // Pre-compute Finding/Recommendation label heights
                    int fH = MeasureWrappedHeight(findingDisp, fntBody, rW);
                    bool hasRec = !string.IsNullOrWhiteSpace(recDisp);
                    // The recommendation is measured 4px narrower than the label that shows it, so
                    // the measured height leaves room for the italic text to wrap.
                    int recH = hasRec ? MeasureWrappedHeight(Lang.T("Recommendation: ") + recDisp, fntRec, rW - 4) : 0;

                    // Accept and remove controls exist only for findings that are neither NA nor
                    // Good.
                    bool showFixBtns = !(isNA || f.Severity == "Good");
                    // detailH adds up the same gaps the layout below uses: 3 and 8 before the
                    // finding, 6 before the recommendation, 42 for the button row and 6 at the
                    // end. For example, finding 30, recommendation 28 and buttons give
                    // 3+8+30+6+28+42+6 = 123.
                    int detailH = execBlockH + 3 + 8 + fH
                        + (hasRec ? 6 + recH : 0)
                        + (showFixBtns ? 42 : 0) + 6;
                    _ = detailH;

                    // Cards are sized to the header only, because the detail panel starts hidden.
                    // Expanding a card makes it detailH taller and moves everything below it down.
                    int cardH = headerH + 4;

                    // ── Card panel ────────────────────────────────────────
                    var card = new Panel
                    {
                        Location  = new Point(0, y),
                        Size      = new Size(cardW, cardH),
                        BackColor = rowColor,
                        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        Cursor    = Cursors.Hand
                    };
                    // Color accent bar on the left
                    var accent = new Panel
                    {
                        Location  = new Point(0, 0),
                        Size      = new Size(5, cardH),
                        BackColor = sevColor,
                        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom
                    };
                    // The 5px accent bar is anchored top and bottom, so it grows with the card
                    // when the detail panel opens.
                    card.Controls.Add(accent);
                    // px is the shared left margin for every label in the card and its detail
                    // panel. py tracks the header row.
                    int px = 13, py = 8;
                    // The label's width comes from lW, and its height from the height measured
                    // earlier without the ⚠ prefix.
                    var nameLbl = new Label
                    {
                        // Prepend a visible ⚠ on deprecated entries
                        Text      = isDeprecated ? "⚠  " + f.CheckName : f.CheckName,
                        Location  = new Point(px, py),
                        Size      = new Size(lW, nameH),
                        Font      = fntName,
                        ForeColor = isDeprecated
                            ? Color.FromArgb(140, 20, 20)
                            : Color.FromArgb(20, 20, 40),
                        AutoSize  = false,
                        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        Cursor    = Cursors.Hand
                    };
                    card.Controls.Add(nameLbl);
                    // The pill shows the accepted state first, then the deprecated state, then the
                    // finding's own localized severity label.
                    string pillText = isAccepted
                        ? "🛡 " + Lang.T("Risk Accepted")
                        : isDeprecated
                            ? "⚠  " + Lang.T("Deprecated")
                            : f.SeverityLabelDisplay;
                    // The pill fills the 110px slot that lW reserved, right-aligned and anchored
                    // right, so it follows the card's right edge on resize.
                    var pillLbl = new Label
                    {
                        Text      = pillText,
                        Location  = new Point(cardW - 18 - 110, py),
                        Size      = new Size(110, nameH),
                        Font      = fntSev,
                        ForeColor = sevColor,
                        TextAlign = ContentAlignment.TopRight,
                        AutoSize  = false,
                        Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                        Cursor    = Cursors.Hand
                    };
                    card.Controls.Add(pillLbl);
                    // ▶ arrow indicator
                    var arrowLbl = new Label
                    {
                        Text      = "▶",
                        Location  = new Point(cardW - 18 + 2, py),
                        Size      = new Size(14, nameH),
                        Font      = new Font("Segoe UI", 7.5f),
                        ForeColor = Color.FromArgb(100, 110, 140),
                        TextAlign = ContentAlignment.TopCenter,
                        AutoSize  = false,
                        Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                        Cursor    = Cursors.Hand
                    };
                    // The arrow sits in the last 18px of the card. Its text does not change when
                    // the card opens.
                    card.Controls.Add(arrowLbl);

                    // py is advanced past the header here, but the detail panel lays itself out
                    // from its own dy.
                    py += nameH + 8;

                    // These stay null when there is no executive statement. The context-menu
                    // wiring checks them before use.
                    Label? execLbl = null, execContent = null;

                    // ── Detail panel (hidden initially) ───────────────────
                    var pnlDetail = new Panel
                    {
                        Location  = new Point(0, headerH + 4), // 4px gap below header
                        Size      = new Size(cardW, detailH),
                        BackColor = rowColor,
                        Visible   = false,
                        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        Cursor    = Cursors.Default
                    };

                    // Separator line at top of detail
                    pnlDetail.Controls.Add(new Panel
                    {
                        Location  = new Point(13, 3),
                        Size      = new Size(cardW - 13 - 6, 1),
                        BackColor = Color.FromArgb(175, 190, 215),
                        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                    });

                    // 3px for the separator plus an 8px gap before the finding text, matching the
                    // 3 + 8 in detailH.
                    int dy = 3 + 8;

                    // Finding
                    pnlDetail.Controls.Add(new Label
                    {
                        Text      = findingDisp,
                        Location  = new Point(px, dy),
                        Size      = new Size(rW, fH),
                        Font      = fntBody,
                        ForeColor = Color.FromArgb(40, 40, 60),
                        AutoSize  = false,
                        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        Cursor    = Cursors.Default
                    });
                    // The finding text ends here, and the optional blocks below each add their own
                    // leading gap.
                    dy += fH;

                    // Executive statement
                    if (hasCtrlText)
                    {
                        // 14px gap above the "Executive Statement" heading, the same 14 counted in
                        // execBlockH.
                        dy += 14;
                        execLbl = new Label
                        {
                            Text      = "Executive Statement",
                            Location  = new Point(px, dy),
                            Size      = new Size(rW, execLabelH),
                            Font      = fntExecHdr,
                            ForeColor = Color.FromArgb(60, 80, 130),
                            AutoSize  = false,
                            Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                            Cursor    = Cursors.Default
                        };
                        pnlDetail.Controls.Add(execLbl);
                        // 2px between the heading and its text, as counted in execBlockH.
                        dy += execLabelH + 2;
                        execContent = new Label
                        {
                            Text      = rawCtrlTxt,
                            Location  = new Point(px, dy),
                            Size      = new Size(rW, execH),
                            Font      = fntExec,
                            ForeColor = Color.FromArgb(50, 60, 90),
                            AutoSize  = false,
                            Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                            Cursor    = Cursors.Default
                        };
                        pnlDetail.Controls.Add(execContent);
                        // The 6px below the statement is the last part of execBlockH.
                        dy += execH + 6;
                    }

                    if (hasRec)
                    {
                        // 6px above the recommendation, matching hasRec ? 6 + recH.
                        dy += 6;
                        pnlDetail.Controls.Add(new Label
                        {
                            Text      = Lang.T("Recommendation: ") + recDisp,
                            Location  = new Point(px, dy),
                            Size      = new Size(rW, recH),
                            Font      = fntRec,
                            ForeColor = Color.FromArgb(70, 70, 100),
                            AutoSize  = false,
                            Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                            Cursor    = Cursors.Default
                        });
                        dy += recH;
                    }

                    // ── Fix buttons row ───────────────────────────────────────
                    if (showFixBtns)
                    {
                        // The button row takes 8 + 1 + 5 + 26px, which fits inside the 42px
                        // reserved in detailH.
                        dy += 8;
                        // Separator line
                        pnlDetail.Controls.Add(new Panel
                        {
                            Location  = new Point(px, dy),
                            Size      = new Size(rW, 1),
                            BackColor = Color.FromArgb(175, 190, 215),
                            Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                        });
                        dy += 5;

                        // The card offers either Accept or Remove, depending on whether the key
                        // was accepted at build time.
                        if (!isAccepted)
                        {
                            var btnAccept = new Button
                            {
                                Text      = "🛡  Accept Risk…",
                                Location  = new Point(px, dy),
                                Size      = new Size(140, 26),
                                FlatStyle = FlatStyle.Flat,
                                BackColor = Color.FromArgb(100, 40, 160),
                                ForeColor = Color.White,
                                Font      = new Font("Segoe UI", 8.5f),
                                Cursor    = Cursors.Hand
                            };
                            btnAccept.FlatAppearance.BorderSize = 0;
                            // The key is checked again at click time, so a risk accepted through
                            // the context menu since the card was built is not accepted a second
                            // time.
                            btnAccept.Click += (s, e) =>
                            {
                                if (!_acceptedRisks.ContainsKey(cardRk))
                                {
                                    AcceptOverviewRisk(f);
                                }
                            };
                            pnlDetail.Controls.Add(btnAccept);
                        }
                        else
                        {
                            var btnUndo = new Button
                            {
                                Text      = "↩  Remove Accepted Risk",
                                Location  = new Point(px, dy),
                                Size      = new Size(180, 26),
                                FlatStyle = FlatStyle.Flat,
                                BackColor = Color.FromArgb(110, 110, 120),
                                ForeColor = Color.White,
                                Font      = new Font("Segoe UI", 8.5f),
                                Cursor    = Cursors.Hand
                            };
                            btnUndo.FlatAppearance.BorderSize = 0;
                            btnUndo.Click += (s, e) =>
                            {
                                // UnacceptOverviewRisk asks for verification and then rebuilds the
                                // dashboard, so this card is replaced rather than updated.
                                UnacceptOverviewRisk(cardRk);
                            };
                            pnlDetail.Controls.Add(btnUndo);
                        }
                    }

                    card.Controls.Add(pnlDetail);

                    // The card is added after its detail panel is filled. The NA and Good sections
                    // depend on it being the last Panel in pnlOverviewCards.Controls.
                    pnlOverviewCards.Controls.Add(card);
                    // The card takes its collapsed height plus a 6px gap. For example, a one-line
                    // name gives 36 + 6, so y moves down 42.
                    y += cardH + 6;

                    // Right-click to accept/unaccept
                    if (showFixBtns)
                    {
                        // Each card gets its own menu, which is attached to the card and to every
                        // header child so a right-click anywhere on the header opens it.
                        var cardMenu = new ContextMenuStrip { Font = new Font("Segoe UI", 9f) };
                        var mnuAccept = new ToolStripMenuItem("🛡  Accept Risk…");
                        var mnuUndo   = new ToolStripMenuItem("↩  Remove Accepted Risk");
                        mnuAccept.Click += (s, e) =>
                        {
                            if (!_acceptedRisks.ContainsKey(cardRk))
                            {
                                AcceptOverviewRisk(f);
                            }
                        };
                        mnuUndo.Click += (s, e) =>
                        {
                            UnacceptOverviewRisk(cardRk);
                        };
                        // Visibility is worked out each time the menu opens, so exactly one of the
                        // two items shows for the current state of _acceptedRisks.
                        cardMenu.Opening += (s, e) =>
                        {
                            mnuAccept.Visible = !_acceptedRisks.ContainsKey(cardRk);
                            mnuUndo.Visible   =  _acceptedRisks.ContainsKey(cardRk);
                        };
                        cardMenu.Items.Add(mnuAccept);
                        cardMenu.Items.Add(mnuUndo);
                        card.ContextMenuStrip       = cardMenu;
                        accent.ContextMenuStrip     = cardMenu;
                        nameLbl.ContextMenuStrip    = cardMenu;
                        pillLbl.ContextMenuStrip    = cardMenu;
                        arrowLbl.ContextMenuStrip   = cardMenu;
                        if (execLbl != null) execLbl.ContextMenuStrip = cardMenu;
                        if (execContent != null) execContent.ContextMenuStrip = cardMenu;
                    }

                    // Track expand/collapse state
                    bool expanded = false;
                    // expanded is captured per card, so each card keeps its own state until the
                    // next rebuild.
                    void ToggleCard()
                    {
                        expanded = !expanded;
                        pnlDetail.Visible = expanded;
                        // The same detailH is added when opening and subtracted when closing, so
                        // the layout returns exactly to where it was.
                        int delta = expanded ? detailH : -detailH;
                        // Every control that starts strictly below this card moves, including
                        // later cards, section panels and the headers of later servers. The card
                        // itself keeps its Top and only grows.
                        foreach (Control c in pnlOverviewCards.Controls)
                            if (c.Top > card.Top) c.Top += delta;
                        // Growing the card by detailH reveals the detail panel, which sits at
                        // headerH + 4 inside the card.
                        card.Height += delta;
                    }

                    // Click anywhere on the header to toggle
                    card.Click    += (s, e) => ToggleCard();
                    // Clicks on any header child toggle the card. Clicks inside the detail panel
                    // do not, so its buttons work without collapsing the card.
                    accent.Click    += (s, e) => ToggleCard();
                    nameLbl.Click    += (s, e) => ToggleCard();
                    pillLbl.Click    += (s, e) => ToggleCard();
                    arrowLbl.Click   += (s, e) => ToggleCard();
                }

                // ── Pre-build menu helpers (used when Severity filter is active) ──
                Func<PkiRiskFinding, ToolStripMenuItem> makeAcceptMenu = f =>
                {
                    // These builders return null for NA findings and for the deprecated check, so
                    // those cards get no menu from them.
                    bool isDeprecated = f.CheckName.Equals("CAWE Deprecation Advisory", StringComparison.OrdinalIgnoreCase);
                    if (f.Severity == "NA" || isDeprecated) return null;
                    string ackey = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
                    // Visibility is set once at build time. These items have no Opening handler to
                    // update it later.
                    var i = new ToolStripMenuItem("🛡  Accept Risk…") { Visible = !_acceptedRisks.ContainsKey(ackey) };
                    // The click checks the key again before accepting, just like the card's own
                    // button.
                    i.Click += (_, __) => { if (!_acceptedRisks.ContainsKey(ackey)) AcceptOverviewRisk(f); };
                    return i;
                };
                Func<PkiRiskFinding, ToolStripMenuItem> makeUndoMenu = f =>
                {
                    bool isDeprecated = f.CheckName.Equals("CAWE Deprecation Advisory", StringComparison.OrdinalIgnoreCase);
                    if (f.Severity == "NA" || isDeprecated) return null;
                    string ackey = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
                    var i = new ToolStripMenuItem("↩  Remove Accepted Risk") { Visible = _acceptedRisks.ContainsKey(ackey) };
                    i.Click += (_, __) => UnacceptOverviewRisk(ackey);
                    return i;
                };

                // ── Group findings by Severity, render in banner-style order ───────

            // Active severity filter — bypass grouping, show only matching severity
            if (!string.IsNullOrEmpty(_overviewSeverityFilter))
            {
                // With a filter active, only findings whose severity exactly equals the filter key
                // are shown, as plain cards in their original order, with no sections.
                var matching = serverFindings.Where(f => f.Severity == _overviewSeverityFilter).ToList();
                foreach (var f in matching)
                    MakeCard(f);
                if (matching.Count == 0)
                {
                    // When the server has nothing at this severity, an italic note takes a 24px
                    // row in place of the cards.
                    var emptyLbl = new Label { Text = string.Format(Lang.T("No {0} findings for this server."), Lang.T(_overviewSeverityFilter)), Location = new Point(8, y), Size = new Size(cw - 16, 20), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.Gray };
                    pnlOverviewCards.Controls.Add(emptyLbl);
                    y += 24;
                }
                // Grouping and accepted risks are skipped while the filter is active
            }
            else
            {
            // bySev maps a SevOrder rank to the findings of that rank. Sorting by key later sets
            // the order in which they are drawn.
            var bySev  = new Dictionary<int, List<PkiRiskFinding>>();
            // When accepted risks are shown, this server's accepted findings are drawn first,
            // before the severity groups.
            if (_showAcceptedRisks)
            {
                // Collect all accepted risks for this server
                var acceptedForServer = _acceptedRisks
                    .Where(kv => kv.Key.StartsWith("OV|" + server.ToLowerInvariant() + "|", StringComparison.Ordinal))
                    .ToList();
                // This uses prefix and suffix matching instead of building the exact key, but both
                // lead to the same "OV|server|check" key for a finding.
                foreach (var f in serverFindings)
                {
                    // Match this finding to its accepted-risk key by checkname
                    var matched = acceptedForServer.FirstOrDefault(a =>
                        a.Key.EndsWith("|" + f.CheckName.ToLowerInvariant(), StringComparison.Ordinal));
                    // FirstOrDefault returns a default pair with a null key when nothing matches,
                    // which counts as not accepted.
                    bool isAccepted = !string.IsNullOrEmpty(matched.Key);
                    if (isAccepted)
                    {
                        MakeCard(f);
                    }
                }
            }
            // NA and Good are skipped here because they get their own sections below. Severities
            // outside the known five get rank 5 and are drawn after Informational.
            foreach (var f in serverFindings) { if (f.Severity is "NA" or "Good") continue; int o = SevOrder(f.Severity); if (!bySev.ContainsKey(o)) bySev[o] = new List<PkiRiskFinding>(); bySev[o].Add(f); }
            foreach (var cat in bySev.OrderBy(kv => kv.Key))
            {
                foreach (var f in cat.Value)
                    MakeCard(f);
            }

            // NA findings - collapsible section
            var naList = serverFindings.Where(f => f.Severity == "NA").ToList();
            // The NA section header starts hidden and only appears when the server header is
            // clicked. Its cards are drawn right away, and its tag ties it to this server.
            if (naList.Count > 0)
            {
                var fntHdr = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                var naContainer = new Panel
                {
                    Width = cw, Height = 24, BackColor = Color.FromArgb(240, 240, 240),
                    Location = new Point(0, y), Visible = false, Tag = new Tuple<string>(server + "|detail")
                };
                // naLabel is declared before it is assigned, which allows the initializer to
                // reference the label.
                System.Windows.Forms.Label naLabel = null!;
                // The label is 16px narrower than the panel's client width, or 900px wide when the
                // panel has no width yet.
                naLabel = new Label
                {
                    Text = "  ℹ️  " + string.Format(Lang.T("Not assessable ({0} checks)"), naList.Count) + "  ▶",
                    Font = fntHdr, ForeColor = Color.FromArgb(120, 120, 120),
                    Size = pnlOverviewCards.ClientSize.Width > 0 ? new Size(pnlOverviewCards.ClientSize.Width - 16, 24) : new Size(900, 24),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Location = new Point(8, 0), BackColor = Color.Transparent, Cursor = Cursors.Hand
                };
                foreach (var f in naList)
                {
                    string naKey = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
                    bool naAccepted = _acceptedRisks.ContainsKey(naKey);
                    // Both builders return null for NA findings, so NA cards normally get no extra
                    // menu here.
                    ToolStripMenuItem? mA = makeAcceptMenu(f);
                    ToolStripMenuItem? mU = makeUndoMenu(f);
                    MakeCard(f);
                    if (mA != null || mU != null)
                    {
                        // MakeCard has just added its card as the last Panel, so LastOrDefault
                        // picks up that card.
                        var naCard = pnlOverviewCards.Controls.OfType<Panel>()
                            .LastOrDefault();
                        if (naCard != null)
                        {
                            var cm = new ContextMenuStrip { Font = new Font("Segoe UI", 9f) };
                            if (mA != null) cm.Items.Add(mA);
                            if (mU != null) cm.Items.Add(mU);
                            naCard.ContextMenuStrip = cm;
                            // The menu is attached to the card's child panels, its labels and the
                            // labels inside its child panels, which covers the accent bar, the
                            // header labels and the detail labels.
                            foreach (var c in naCard.Controls.OfType<Panel>()) c.ContextMenuStrip = cm;
                            foreach (var c in naCard.Controls.OfType<Label>()) c.ContextMenuStrip = cm;
                            foreach (var c in naCard.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>())) c.ContextMenuStrip = cm;
                        }
                    }
                    // When the finding is not accepted, y is read back from the bottom of the last
                    // card plus 6, which matches the step MakeCard has already taken.
                    if (!naAccepted)
                        y = pnlOverviewCards.Controls.OfType<Panel>()
                            .LastOrDefault()
                            is Panel card ? card.Bottom + 6 : y;
                }
                naContainer.Controls.Add(naLabel);
                // The section header panel is added after its cards, but it is placed at the y
                // where the section began.
                pnlOverviewCards.Controls.Add(naContainer);
            }

            // Good findings - always visible, green, collapsible
            var goodList = serverFindings.Where(f => f.Severity == "Good").ToList();
            // Good findings get the same treatment as NA: a hidden, server-tagged header and cards
            // that are drawn at once. For Good findings, the menu builders do return items.
            if (goodList.Count > 0)
            {
                var fntHdr = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                var goodColor = Color.FromArgb(20, 120, 20);
                var goodContainer = new Panel
                {
                    Width = cw, Height = 24, BackColor = Color.FromArgb(245, 255, 245),
                    Location = new Point(0, y), Visible = false, Tag = new Tuple<string>(server + "|detail")
                };
                var goodLabel = new Label
                {
                    Text = "  ✅  " + string.Format(Lang.T("Controls in place ({0})"), goodList.Count) + "  ▶",
                    Font = fntHdr, ForeColor = goodColor,
                    Size = pnlOverviewCards.ClientSize.Width > 0 ? new Size(pnlOverviewCards.ClientSize.Width - 16, 24) : new Size(900, 24),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Location = new Point(8, 0), BackColor = Color.Transparent, Cursor = Cursors.Hand
                };
                foreach (var f in goodList)
                {
                    string goodKey = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
                    bool goodAccepted = _acceptedRisks.ContainsKey(goodKey);
                    // For a Good finding, mA is visible when the key is not accepted and mU when
                    // it is. Both are added, so the menu can show either one.
                    ToolStripMenuItem? mA = makeAcceptMenu(f);
                    ToolStripMenuItem? mU = makeUndoMenu(f);
                    MakeCard(f);
                    if (mA != null || mU != null)
                    {
                        // As in the NA section, the card just built is the last Panel in the
                        // panel's controls.
                        var goodCard = pnlOverviewCards.Controls.OfType<Panel>()
                            .LastOrDefault();
                        if (goodCard != null)
                        {
                            var cm = new ContextMenuStrip { Font = new Font("Segoe UI", 9f) };
                            if (mA != null) cm.Items.Add(mA);
                            if (mU != null) cm.Items.Add(mU);
                            goodCard.ContextMenuStrip = cm;
                            foreach (var c in goodCard.Controls.OfType<Panel>()) c.ContextMenuStrip = cm;
                            foreach (var c in goodCard.Controls.OfType<Label>()) c.ContextMenuStrip = cm;
                            foreach (var c in goodCard.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>())) c.ContextMenuStrip = cm;
                        }
                    }
                    // The same y read-back as in the NA section, using the last card's bottom plus
                    // 6.
                    if (!goodAccepted)
                        y = pnlOverviewCards.Controls.OfType<Panel>()
                            .LastOrDefault()
                            is Panel gCard ? gCard.Bottom + 6 : y;
                }
                goodContainer.Controls.Add(goodLabel);
                pnlOverviewCards.Controls.Add(goodContainer);
            }
            } // end if/else: filter active vs no filter

            // A 16px gap separates this server's last card from the next server's header.
            y += 16;
            }
        }

        private sealed partial record PkiRiskFinding
        {
            /// <summary>Overview entries back as findings (the cards, trust score and export use these).</summary>
            public static List<PkiRiskFinding> FromOverviewEntries(IEnumerable<OverviewEntry> entries) =>
                entries.Select(e => new PkiRiskFinding(e.Category, e.Severity, e.ServerName, e.Role, e.CheckName,
                                                       e.Finding, e.Recommendation, e.Source)
                {
                    FindingArgs = e.FindingArgs, RecommendationArgs = e.RecommendationArgs
                }).ToList();
        }
    }
}
