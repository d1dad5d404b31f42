/*
 * Static helpers for the main form. They build labels, text boxes, tile cards and lazily expanding
 * OU tree nodes, and they draw boxes, diamonds and arrows for a diagram onto a shared Graphics.
 * They also match topics and PKI risk findings against wildcard search expressions, where '+'
 * separates alternatives and '&' joins required terms. Several helpers take a small struct by ref
 * that carries state between calls, such as a panel's running vertical offset or a diagram's
 * Graphics and fonts. The rest parse collected data: audit policy CSV lines, firewall rule
 * strings, registry values, UTF-16 buffers, certificate bytes, UNC paths and server names with a
 * short-name fallback.
 */
using ClosedXML.Excel;
using Lordalin.Services;
using Lordalin.Helpers;
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using System.Security.Principal;
using System.Drawing.Drawing2D;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

using System.Drawing;
using System.Security.Cryptography.X509Certificates;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // Shared-state structs the helpers below take by ref: each caller fills one and passes it on.
        private partial struct UserLocationLayout { internal Panel pnlUserLocInner; internal int ulY; }
        private partial struct DiagramDrawContext { internal Graphics g; internal Font boxFont, boxFontB, diamFont; }
        internal partial struct OrGroupsMatcher { internal string[] orGroups; }
        private partial struct ServerRoleMap { internal IDictionary<string, string> servers; }
        private partial struct CertSvcAuditState { internal int csAudit; }

        /// <summary>
        /// Adds a bold italic note at the current offset ulY, then moves ulY down by 22 pixels so
        /// successive calls stack notes. The caller must pass the same struct by ref each time, or
        /// the next note lands on top of this one.
        /// </summary>
        private static void AddUserLocationNote(string text, ref UserLocationLayout a)
        {
            a.pnlUserLocInner.Controls.Add(new Label { Text = text, Location = new Point(0, a.ulY + 2), AutoSize = true, Font = new Font("Segoe UI", 8f, FontStyle.Bold | FontStyle.Italic), ForeColor = Color.FromArgb(80, 80, 140) });
            a.ulY += 22;
        }


        /// <summary>
        /// Creates a node that shows the OU name and keeps the distinguished name in Tag. When the
        /// OU has children, a placeholder child is added so the tree shows an expand glyph before
        /// the real children are loaded.
        /// </summary>
        internal static TreeNode BuildOuTreeNode(LdapService.OuNode ou)
        {
            var node = new TreeNode(ou.Name) { Tag = ou.DistinguishedName };
            if (ou.HasChildren) node.Nodes.Add(new TreeNode("__loading__")); // expand once clicked
            return node;
        }

        internal static void NoOp()
        {
        }

        /// <summary>
        /// Opens the Word package read-only and returns its first image and its first short,
        /// non-empty paragraph. Any exception is swallowed, so the caller gets whatever was found
        /// before the failure, at worst (null, "").
        /// </summary>
        internal static (Image logo, string orgName) ExtractDocxBranding(string path)
        {
            Image? logo = null;
            string orgName = "";
            try
            {
                using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false);
                // logo
                var imgPart = doc.MainDocumentPart?.ImageParts?.FirstOrDefault()
                           ?? doc.MainDocumentPart?.HeaderParts?.SelectMany(h => h.ImageParts ?? Enumerable.Empty<DocumentFormat.OpenXml.Packaging.ImagePart>()).FirstOrDefault();
                // imgPart is the main part's first image, or the first header image only when the
                // main part has none. It stays null when neither exists, and the logo is then
                // null.
                if (imgPart != null)
                {
                    // A decoding error only clears the logo, so the org name is still read. The
                    // bytes are copied into a MemoryStream that is left open, because GDI+ needs
                    // the source stream for as long as the Image lives and the package stream is
                    // disposed when the method returns.
                    try { using var s = imgPart.GetStream(); var ms = new System.IO.MemoryStream(); s.CopyTo(ms); ms.Position = 0; logo = Image.FromStream(ms); } catch { logo = null; }
                }
                // org name = first substantial paragraph (likely title/org line)
                var body = doc.MainDocumentPart?.Document?.Body;
                if (body != null)
                {
                    // Paragraphs are visited in document order, and each one's text runs are
                    // joined and trimmed. Empty paragraphs and those over 80 characters are
                    // skipped, and the first that passes becomes orgName. For example, a
                    // 120-character intro followed by "Example Org" yields "Example Org".
                    foreach (var p in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
                    {
                        string t = string.Concat(p.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(x => x.Text)).Trim();
                        if (string.IsNullOrEmpty(t)) continue;
                        if (t.Length > 80) continue;
                        orgName = t; break;
                    }
                }
            }
            catch { }
            return (logo, orgName);
        }

        /// <summary>Return main domain (last two labels) from URL, e.g. https://x.specterops.io/... → specterops.io</summary>
        internal static string GetMainDomain(string url)
        {
            // Keeps the last two host labels: "a.b.example.org" splits into four parts, and
            // Skip(2) leaves "example.org". A single-label host such as "localhost" is returned as
            // is. A string the Uri constructor rejects, including a relative URL, gives "".
            try
            {
                var u = new Uri(url);
                var parts = u.Host.Split('.');
                return parts.Length >= 2 ? string.Join(".", parts.Skip(Math.Max(0, parts.Length - 2))) : u.Host;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Makes an exact, case-insensitive comparison against three fixed domain names. Subdomains
        /// do not match, so "docs.microsoft.com" returns false unless it is first reduced, for
        /// example by GetMainDomain.
        /// </summary>
        internal static bool IsTrustedDomain(string domain)
        {
            return domain.Equals("microsoft.com", StringComparison.OrdinalIgnoreCase)
                || domain.Equals("nist.gov", StringComparison.OrdinalIgnoreCase)
                || domain.Equals("specterops.io", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Row label at x 0, drawn 4 pixels below y so its text lines up with a MakeFieldTextBox
        /// created at the same y.
        /// </summary>
        internal static Label MakeFieldLabel(string text, int y)
        {
            return new Label { Text = text, Location = new Point(0, y + 4), AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(30, 60, 120) };
        }

        /// <summary>
        /// Value-column box at x 160, beside the label. A null value becomes empty text, and
        /// password hides input with the system password character.
        /// </summary>
        internal static TextBox MakeFieldTextBox(string val, int y, int w = 460, bool password = false)
        {
            return new TextBox { Text = val ?? "", Location = new Point(160, y), Width = w, Font = new Font("Segoe UI", 9f), UseSystemPasswordChar = password };
        }

        /// <summary>
        /// Hint placed 24 pixels below y in the x 160 column. AutoSize is off, so long hints wrap
        /// inside a fixed 560 by 30 area instead of widening the layout.
        /// </summary>
        internal static Label MakeHintLabel(string text, int y)
        {
            return new Label { Text = text, Location = new Point(160, y + 24), AutoSize = false, Size = new Size(560, 30), Font = new Font("Segoe UI", 8f, FontStyle.Italic), ForeColor = Color.FromArgb(110, 110, 130) };
        }

        internal static Label MakeLabelAt(string text, int x, int y)
            => new Label { Text = text, Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", 9f),
                           ForeColor = Color.FromArgb(40, 60, 100) };

        /// <summary>
        /// The box is raised 3 pixels above y so it lines up with a MakeLabelAt label at the same
        /// y.
        /// </summary>
        internal static TextBox MakeTextBoxAt(int x, int y, int w, string val)
            => new TextBox { Location = new Point(x, y - 3), Width = w, Font = new Font("Segoe UI", 9f), Text = val };

        /// <summary>
        /// Template settings share the application key-value store with other settings and are kept
        /// apart by the "TplSet_" prefix on each key.
        /// </summary>
        internal static string GetTemplateSetting(string key, string fallback = "")
            => AuditService.GetAppKv("TplSet_" + key, fallback);

        /// <summary>
        /// Text matches when every '&amp;'-separated term of at least one preset group is found by
        /// WildcardContains. An empty orGroups array gives false, whereas MatchesTopicExpression
        /// treats an empty expression as a match. A group that is only '&amp;' has no terms, so All
        /// returns true for it.
        /// </summary>
        private static bool MatchesOrGroups(string text, ref OrGroupsMatcher a) => a.orGroups.Any(grp => grp.Split('&', StringSplitOptions.RemoveEmptyEntries).All(term => WildcardContains(text, term.Trim())));
        /// <summary>
        /// True only when the stored flag is exactly "1"; a missing key reads as "0".
        /// </summary>
        internal static bool AreMigrationsCompleted() => AuditService.GetAppKv("DatabaseMigrationsCompleted", "0") == "1";

        /// <summary>
        /// Runs refreshFn whenever the panel becomes visible, and once at once if it already is,
        /// but only after AuditService is initialized. The returned task is not awaited. A null
        /// refreshFn attaches nothing.
        /// </summary>
        internal static void AttachPanelRefresh(System.Windows.Forms.Panel panel, Func<Task> refreshFn)
        {
            if (refreshFn == null) return;
            panel.VisibleChanged += (_, _) => { if (panel.Visible && AuditService.IsInitialized) refreshFn(); };
            if (panel.Visible && AuditService.IsInitialized) refreshFn();
        }

        /// <summary>
        /// Builds the same node shape as BuildOuTreeNode: the name as text, the distinguished name
        /// in Tag, and a placeholder child when the OU has children.
        /// </summary>
        internal static TreeNode CreateOuTreeNode(LdapService.OuNode ou)
        {
            var node = new TreeNode(ou.Name) { Tag = ou.DistinguishedName };
            if (ou.HasChildren) node.Nodes.Add(new TreeNode("__loading__"));
            return node;
        }

        /// <summary>
        /// Fills the rectangle, outlines it, and centers the text using the bold or regular font
        /// from the shared context. bold defaults to false through the Optional attribute, but the
        /// ref context after it must still be supplied.
        /// </summary>
        private static void DrawBox(int x, int y, int w, int h, string text, Color bg, [Optional, DefaultParameterValue(false)] bool bold, ref DiagramDrawContext a)
        {
            using var br = new SolidBrush(bg);
            var r = new Rectangle(x, y, w, h);
            a.g.FillRectangle(br, r);
            a.g.DrawRectangle(new Pen(Color.FromArgb(160, 170, 190)), r);
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            a.g.DrawString(text, bold ? a.boxFontB : a.boxFont, Brushes.Black, r, sf);
        }

        /// <summary>
        /// Draws a diamond of width and height sz centered on (cx, cy2), with the text centered in
        /// a 24-pixel band across its middle. For example, sz 80 at (100, 50) gives corners
        /// (100,10), (140,50), (100,90) and (60,50).
        /// </summary>
        private static void DrawDiamond(int cx, int cy2, int sz, string text, ref DiagramDrawContext a)
        {
            Point[] pts = { new(cx, cy2 - sz/2), new(cx + sz/2, cy2), new(cx, cy2 + sz/2), new(cx - sz/2, cy2) };
            a.g.FillPolygon(new SolidBrush(Color.FromArgb(255, 255, 220)), pts);
            a.g.DrawPolygon(new Pen(Color.FromArgb(180, 160, 60), 1.5f), pts);
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            a.g.DrawString(text, a.diamFont, Brushes.Black, new RectangleF(cx - sz/2, cy2 - 12, sz, 24), sf);
        }

        /// <summary>
        /// The 4 by 4 arrowhead is drawn at the (x2, y2) end, so the argument order decides which
        /// way the arrow points.
        /// </summary>
        private static void DrawArrow(int x1, int y1, int x2, int y2, ref DiagramDrawContext a)
        {
            using var p = new Pen(Color.FromArgb(100, 110, 130), 1.5f);
            p.CustomEndCap = new AdjustableArrowCap(4, 4);
            a.g.DrawLine(p, x1, y1, x2, y2);
        }

        /// <summary>
        /// Builds a 220 by 140 card holding an icon, the translated name and a translated hint,
        /// which defaults to "Open →". A TileCardScope instance keeps the panel, the callback and
        /// the colors, and its handlers serve the panel and all three labels.
        /// </summary>
        internal static Panel CreateTileCard(string name, string icon, string? hintOverride, Action onClick)
        {
            var card = new TileCardScope { onClick = onClick };
            var panel = new Panel { Width = 220, Height = 140, Margin = new Padding(10), BackColor = Color.FromArgb(245, 248, 254), BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
            card.card = panel;

            var iconLbl = new Label { Text = icon, Location = new Point(0, 14), Size = new Size(220, 56), Font = new Font("Segoe UI Emoji", 28f), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(40, 80, 150), Cursor = Cursors.Hand };
            var nameLbl = new Label { Text = Lordalin.Helpers.Lang.T(name), Location = new Point(0, 80), Size = new Size(220, 24), Font = new Font("Segoe UI", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(30, 60, 120), Cursor = Cursors.Hand };
            var hintLbl = new Label { Text = hintOverride != null ? Lordalin.Helpers.Lang.T(hintOverride) : Lordalin.Helpers.Lang.T("Open →"), Location = new Point(0, 108), Size = new Size(220, 20), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(120, 140, 170), Cursor = Cursors.Hand };

            card.card.Controls.AddRange(new Control[] { iconLbl, nameLbl, hintLbl });

            // One handler instance is shared by the panel and every label, because a click on a
            // child label does not raise the panel's Click event.
            EventHandler clickHandler = card.OnCardClick;
            card.card.Click += clickHandler;
            iconLbl.Click += clickHandler;
            nameLbl.Click += clickHandler;
            hintLbl.Click += clickHandler;

            // Both colors are stored before the hover handlers are attached. The labels get the
            // handlers too, because moving the pointer from the panel onto a child label raises
            // the panel's MouseLeave.
            card.baseBg = card.card.BackColor;
            card.hoverBg = Color.FromArgb(230, 240, 252);
            card.card.MouseEnter += card.OnCardHover;
            card.card.MouseLeave += card.OnCardLeave;
            iconLbl.MouseEnter += card.OnCardHover;
            iconLbl.MouseLeave += card.OnCardLeave;
            nameLbl.MouseEnter += card.OnCardHover;
            nameLbl.MouseLeave += card.OnCardLeave;
            hintLbl.MouseEnter += card.OnCardHover;
            hintLbl.MouseLeave += card.OnCardLeave;

            return card.card;
        }


        /// <summary>Case-insensitive "contains" where * stands for any run of characters and ? for one.</summary>
        internal static bool WildcardContains(string? text, string pattern)
            => System.Text.RegularExpressions.Regex.IsMatch(text ?? "",
                   System.Text.RegularExpressions.Regex.Escape(pattern ?? "").Replace(@"\*", ".*").Replace(@"\?", "."),
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

        /// <summary>Case-insensitive wildcard-aware match for full text search.</summary>
        internal static bool MatchesTopicTerm(string topicName, string groupName, string body, string term)
        {
            // A blank term matches everything, so stray spaces between separators never filter out
            // results. Otherwise the term may match in the topic name, the group name or the body.
            string t = term.Trim();
            if (t.Length == 0) return true;
            return WildcardContains(topicName, t)
                || WildcardContains(groupName, t)
                || WildcardContains(body,      t);
        }

        /// <summary>Full AND+OR expression match for full text - "TERM1+TERM2&TERM3" OR then AND.</summary>
        internal static bool MatchesTopicExpression(string topicName, string groupName, string body, string expr)
        {
            // "ca&web+ocsp" matches when both "ca" and "web" are found, or when "ocsp" is found.
            // Each '&' term may be satisfied by a different field. An expression with no non-empty
            // group, such as "" or "+", matches everything.
            string[] orGroups = expr.Split('+', StringSplitOptions.RemoveEmptyEntries);
            if (orGroups.Length == 0) return true;
            return orGroups.Any(grp =>
                grp.Split('&', StringSplitOptions.RemoveEmptyEntries)
                   .All(term => MatchesTopicTerm(topicName, groupName, body, term)));
        }


        /// <summary>
        /// Replaces only the host of a UNC path and keeps the share and the rest, so
        /// \\srv01\share\x with dc "dc1" becomes \\dc1\share\x. Non-UNC paths, and a bare \\host
        /// with no further backslash, come back unchanged.
        /// </summary>
        internal static string RewriteUncHost(string path, string dc)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\")) return path;
            int sep = path.IndexOf('\\', 2);
            return sep >= 0 ? @"\\" + dc + path[sep..] : path;
        }

        /// <summary>
        /// A finding whose server and check name appear in _acceptedRisks reports "Risk Accepted"
        /// instead of its own severity. The lookup key is lower-cased, so stored keys must be lower
        /// case to match.
        /// </summary>
        private string GetEffectiveSeverity(PkiRiskFinding f)
        {
            string key = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
            return _acceptedRisks.ContainsKey(key) ? "Risk Accepted" : f.Severity;
        }

        /// <summary>Key selectors usable in a KEY=val term: severity category server role section check finding id recommendation source control.</summary>
        private static Func<PkiRiskFinding, string?>? GetFindingSelector(string key) => key.Trim().ToLowerInvariant() switch
        {
            "severity" or "sev" => static f => f.Severity,
            "category" or "cat" => static f => f.Category,
            "server"            => static f => f.Server,
            "role"              => static f => f.Role,
            "section"           => static f => f.Section,
            "check" or "checkname" => static f => f.CheckName,
            "ctrlid" or "controlid" or "id" => static f => f.ControlId,
            "ctrlname" or "controlname"     => static f => f.CheckName,
            "src" or "source"    => static f => f.Source,
            "finding"            => static f => f.Finding,
            "rec" or "recommendation" => static f => f.Recommendation,
            _ => null
        };

        /// <summary>Match one term. Supports free text (matched against most fields) and KEY=value prefixed terms; vals are wildcard-aware.</summary>
        private static bool MatchesFindingTerm(PkiRiskFinding f, string term)
        {
            // A blank term matches, in the same way as MatchesTopicTerm.
            string t = term.Trim();
            if (t.Length == 0) return true;

            // eq > 0 requires at least one character before '=', so a term that starts with '=' is
            // treated as free text. For example, "sev=high*" selects Severity and wildcard-matches
            // "high*". "foo=bar" has no selector and is searched as the literal text "foo=bar".
            int eq = t.IndexOf('=');
            if (eq > 0)
            {
                var sel = GetFindingSelector(t.Substring(0, eq));
                if (sel != null)
                {
                    string val = t.Substring(eq + 1).Trim();
                    return WildcardContains(sel(f) ?? "", val);
                }
                // unknown key: fall through to treating the whole term as free text
            }

            // Free text is checked against seven fields. Severity, Category and Source are reached
            // only through KEY=value terms.
            return  WildcardContains(f.ControlId,         t)
                 || WildcardContains(f.Server,            t)
                 || WildcardContains(f.Role,              t)
                 || WildcardContains(f.Section,           t)
                 || WildcardContains(f.CheckName,         t)
                 || WildcardContains(f.Finding,           t)
                 || WildcardContains(f.Recommendation,    t);
        }


        /// <summary>Substitute {0}, {1}… in template with runtime args, then translate via Lang.T.</summary>
        internal static string FormatTemplate(string tmpl, string[] args)
        {
            // An empty or null template returns "" without translation. With no args, Lang.T gets
            // the template alone; otherwise the strings are passed as objects for Lang.T to
            // substitute.
            if (string.IsNullOrEmpty(tmpl)) return "";
            if (args == null || args.Length == 0) return Lang.T(tmpl);
            return Lang.T(tmpl, args.Cast<object>().ToArray());
        }


        /// <summary>
        /// Returns the idx-th server, counting from zero in dictionary enumeration order, whose
        /// role matches case-insensitively. It returns "" when fewer servers have that role. For
        /// example, with two "CA" servers, idx 1 gives the second.
        /// </summary>
        private static string GetServerByRole(string role, [Optional, DefaultParameterValue(0)] int idx, ref ServerRoleMap a)
            => a.servers.Where(kv => kv.Value.Equals(role, StringComparison.OrdinalIgnoreCase))
                        .Select(kv => kv.Key).ElementAtOrDefault(idx) ?? "";


        /// <summary>Look up collection data with FQDN ↔ short-name fallback.</summary>
        internal static ServerCollectionData? FindCollectionData(System.Collections.Generic.IDictionary<string, ServerCollectionData> dict, string srv)
        {
            // An exact lookup with the dictionary's own comparer comes first. After that, keys are
            // compared only by the part before the first dot, so "ca01" and "ca01.other" both find
            // a key "CA01.corp.local". When several keys share a short name, the first in
            // enumeration order wins.
            if (dict.TryGetValue(srv, out var d)) return d;
            string shortName = srv.Contains('.') ? srv[..srv.IndexOf('.')] : srv;
            foreach (var kv in dict)
            {
                string kvShort = kv.Key.Contains('.') ? kv.Key[..kv.Key.IndexOf('.')] : kv.Key;
                if (kvShort.Equals(shortName, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            return null;
        }

        /// <summary>
        /// True when the principal equals the group or ends with a backslash followed by the group,
        /// so "DOMAIN\Admins" matches "Admins". A blank group never matches.
        /// </summary>
        internal static bool PrincipalMatchesGroup(string? principal, string? group)
            => !string.IsNullOrWhiteSpace(group)
               && (principal!.Equals(group, StringComparison.OrdinalIgnoreCase)
                   || principal.EndsWith(@"\" + group, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Drops everything up to and including the first colon, so "type:value:x" becomes
        /// "value:x". Text without a colon is returned whole.
        /// </summary>
        internal static string StripPrefix(string entry)
        {
            int idx = entry.IndexOf(':');
            return idx >= 0 ? entry[(idx + 1)..] : entry;
        }

        /// <summary>
        /// Three SIDs are matched exactly. The other three are matched by relative-ID suffix on the
        /// string, which covers those groups in any domain.
        /// </summary>
        internal static bool IsPrivilegedSid(SecurityIdentifier sid)
        {
            var v = sid.Value;
            return v is "S-1-5-18" or "S-1-5-32-544" or "S-1-5-9"   // SYSTEM, Administrators, Enterprise DCs
                || v.EndsWith("-512") || v.EndsWith("-519") || v.EndsWith("-516"); // Domain Admins, Enterprise Admins, Domain Controllers
        }

        /// <summary>
        /// Splits each line on commas, skips lines with fewer than five columns, and stops at the
        /// first line whose fourth column equals the fixed GUID, with or without braces. If no line
        /// matches, csAudit keeps its incoming value.
        /// </summary>
        private static void ParseCertServicesAudit(IEnumerable<string> lines, ref CertSvcAuditState a)
        {
            foreach (var line in lines)
            {
                var cols = line.Split(',');
                if (cols.Length < 5) continue;

                var subcat = cols[3].Trim();
                if (subcat.Equals("{0CCE9221-69AE-11D9-BED3-505054503030}", StringComparison.OrdinalIgnoreCase)
                 || subcat.Equals("0CCE9221-69AE-11D9-BED3-505054503030",    StringComparison.OrdinalIgnoreCase))
                {
                    // A numeric seventh column takes precedence. Otherwise the fifth column's text
                    // maps to 3 for both Success and Failure, 1 for Success alone, 2 for Failure
                    // alone and 0 for neither. For example, "Success and Failure" gives 3.
                    if (cols.Length >= 7 && int.TryParse(cols[6].Trim(), out int val))
                    { a.csAudit = val; return; }

                    var setting = cols[4].Trim();
                    a.csAudit = setting.Contains("Success", StringComparison.OrdinalIgnoreCase)
                             && setting.Contains("Failure", StringComparison.OrdinalIgnoreCase) ? 3
                              : setting.Contains("Success", StringComparison.OrdinalIgnoreCase)     ? 1
                              : setting.Contains("Failure", StringComparison.OrdinalIgnoreCase)     ? 2 : 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Looks for the ten-byte sequence from the comment below at every offset, stopping 10
        /// bytes before the end so raw[i+9] stays in range. The first two bytes act as a quick
        /// filter before the other eight are compared. An array shorter than 10 bytes returns
        /// false.
        /// </summary>
        internal static bool HasOcspOid(byte[] raw)
        {
            for (int i = 0; i <= raw.Length - 10; i++)
            {
                if (raw[i] != 0x06 || raw[i+1] != 0x08) continue;
                // 1.3.6.1.5.5.7.48.1 = 06 08 2B 06 01 05 05 07 30 01
                var oid = new byte[] { 0x06, 0x08, 0x2B, 0x06, 0x01, 0x05, 0x05, 0x07, 0x30, 0x01 };
                bool match = true;
                for (int j = 2; j < 10; j++)
                    if (raw[i+j] != oid[j]) { match = false; break; }
                if (match) return true;
            }
            return false;
        }

        /// <summary>Case-insensitive match: full URL host equals servername or the short name.</summary>
        internal static bool UrlHostMatchesServer(string url, string srvLower, string srvShort)
        {
            // Returns false for anything the Uri constructor rejects, including relative URLs. The
            // lower-cased host is then compared exactly, so it matches only when srvLower and
            // srvShort are already lower case.
            Uri? u;
            try { u = new Uri(url); } catch { return false; }
            string uh = u.Host.ToLowerInvariant();
            return uh == srvLower || uh == srvShort;
        }

        /// <summary>
        /// Reads UTF-16LE two bytes at a time up to a two-byte zero or the end of the buffer; an
        /// odd trailing byte is dropped. For example, bytes 41 00 42 00 00 00 from 0 give "AB". An
        /// out-of-range start or an empty string gives null.
        /// </summary>
        internal static string? ReadUnicodeString(byte[] buf, int start)
        {
            if (start < 0 || start >= buf.Length) return null;
            int len = 0;
            while (start + len + 1 < buf.Length && (buf[start+len] != 0 || buf[start+len+1] != 0)) len += 2;
            return len > 0 ? System.Text.Encoding.Unicode.GetString(buf, start, len) : null;
        }

        /// <summary>
        /// An entry matches when it equals the full pool name, or when its last backslash-separated
        /// part equals the pool's last part. Without a backslash, the entry's leading asterisks are
        /// removed first. For example, pool "X\Pool1" matches "Pool1", "*Pool1" and "Y\Pool1".
        /// </summary>
        internal static bool IsPoolListed(string poolFull, List<string> entries)
        {
            string poolName = poolFull.Contains('\\') ? poolFull[(poolFull.LastIndexOf('\\') + 1)..] : poolFull;
            foreach (var e in entries)
            {
                if (e.Equals(poolFull, StringComparison.OrdinalIgnoreCase)) return true;
                string bare = e.Contains('\\') ? e[(e.LastIndexOf('\\') + 1)..] : e.TrimStart('*');
                if (bare.Equals(poolName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads '|'-separated key=value pairs, where a later duplicate key overwrites an earlier
        /// one. It returns true only for an active, inbound Allow rule that covers TCP on the port.
        /// A missing Action, Active or Dir counts as false.
        /// </summary>
        internal static bool FirewallRuleAllowsPort(string rule, int port)
        {
            bool allow = false, active = false, inbound = false;
            string? lport = null, proto = null;
            foreach (var pair in rule.Split('|'))
            {
                int eq = pair.IndexOf('='); if (eq < 0) continue;
                string k = pair[..eq].Trim(), v = pair[(eq + 1)..].Trim();
                if (k.Equals("Action",   StringComparison.OrdinalIgnoreCase)) allow    = v.Equals("Allow",   StringComparison.OrdinalIgnoreCase);
                if (k.Equals("Active",   StringComparison.OrdinalIgnoreCase)) active   = v.Equals("TRUE",    StringComparison.OrdinalIgnoreCase);
                if (k.Equals("Dir",      StringComparison.OrdinalIgnoreCase)) inbound  = v.Equals("In",      StringComparison.OrdinalIgnoreCase);
                if (k.Equals("LPort",    StringComparison.OrdinalIgnoreCase)) lport    = v;
                if (k.Equals("Protocol", StringComparison.OrdinalIgnoreCase)) proto    = v;
            }
            if (!allow || !active || !inbound) return false;
            // A missing protocol, "6", "*" or "Any" is accepted; any other protocol rejects the
            // rule.
            if (proto != null
                && !proto.Equals("6", StringComparison.OrdinalIgnoreCase)
                && !proto.Equals("*", StringComparison.OrdinalIgnoreCase)
                && !proto.Equals("Any", StringComparison.OrdinalIgnoreCase)) return false;
            // A missing LPort, or "*", means every port. Otherwise the value lists single ports
            // and inclusive lo-hi ranges, so "80,443,5000-5010" accepts 443 and 5005. Unparsable
            // pieces are ignored.
            if (lport == null || lport.Equals("*", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var p in lport.Split(','))
            {
                string t = p.Trim();
                if (t.Contains('-'))
                {
                    var hp = t.Split('-');
                    if (hp.Length == 2 && int.TryParse(hp[0], out int lo) && int.TryParse(hp[1], out int hi)
                        && port >= lo && port <= hi) return true;
                }
                else if (int.TryParse(t, out int p2) && p2 == port) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a prefix based on the registry type number: 4 gets "DWORD:", and 7 gets "MULTI:"
        /// with embedded nulls turned into '|'. Type 2 is quoted after "EXPAND:", and any other
        /// type is simply quoted. For example, type 7 with "a\0b" gives "MULTI:a|b".
        /// </summary>
        internal static string FormatRegistryValue(string data, int type) => type switch
        {
            4 => "DWORD:" + data,
            7 => "MULTI:" + data.Replace("\0", "|"),
            2 => "EXPAND:\"" + data + "\"",
            _ => "\"" + data + "\"",
        };
    }
}
