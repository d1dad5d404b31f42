/*
 * Draws a three-lane flowchart of the certificate request process in a paint handler, and supplies
 * many one-expression predicates, selectors and formatters that other MainForm code can pass as
 * delegates. None of the shown members reads or writes a field of the class. The drawing method
 * keeps its Graphics and fonts in one local DiagramDrawContext and passes it by ref to DrawBox,
 * DrawArrow and DrawDiamond, so every shape uses the same surface and typefaces. The small helpers
 * check roles, findings, GPO tuples, certificate-authority health data, IIS bindings,
 * registry-like key/value bindings and menu items, and most return false, a placeholder or an
 * empty result when data is missing rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class StatelessLambdas
        {
            /// <summary>
            /// Paints the whole diagram on each Paint event, using fixed pixel coordinates; the
            /// sender is not used. Moving one box means adjusting the arrows that touch it by hand,
            /// because no arrow is computed from box positions.
            /// </summary>
            internal void DrawRequestWorkflow(object? a, PaintEventArgs e)
            {
                // Set up as a default value and then filled field by field; this only works
                // because DiagramDrawContext is a value type, and passing it by ref lets the draw
                // helpers share it.
                DiagramDrawContext b = default;
                b.g = e.Graphics;
                b.g.SmoothingMode = SmoothingMode.AntiAlias;
                b.g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // Lane height c, lane width num, left margin num2 and header-strip width num3;
                // every y position below is built from multiples of c, so changing c moves all
                // three lanes together.
                int c = 180;
                int num = 980;
                int num2 = 30;
                int num3 = 110;
                Font font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                b.boxFont = new Font("Segoe UI", 8f);
                b.boxFontB = new Font("Segoe UI", 8f, FontStyle.Bold);
                b.diamFont = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                // array gives the lane backgrounds, array2 the header strips and array3 the header
                // labels; all three are indexed by the same lane number, so they must stay the
                // same length as the loop count of three.
                Color[] array = [Color.FromArgb(232, 245, 255), Color.FromArgb(255, 243, 224), Color.FromArgb(232, 255, 232)];
                Color[] array2 = [Color.FromArgb(40, 100, 180), Color.FromArgb(180, 110, 30), Color.FromArgb(30, 130, 60)];
                string[] array3 = ["Certificate\nConsumer", "Security\nTeam", "PKI Cert\nManager"];
                for (int i = 0; i < 3; i++)
                {
                    // Lanes are stacked with no gap: lane 0 starts at y=0, lane 1 at 180 and lane
                    // 2 at 360 with the default c.
                    int num4 = i * c;
                    b.g.FillRectangle(new SolidBrush(array[i]), (float)num2, (float)num4, (float)num, (float)c);
                    b.g.DrawRectangle(Pens.LightGray, (float)num2, (float)num4, (float)num, (float)c);
                    // The solid header strip is painted over the left part of the lane background,
                    // and the white lane label is then centred inside that strip.
                    b.g.FillRectangle(new SolidBrush(array2[i]), (float)num2, (float)num4, (float)num3, (float)c);
                    StringFormat val = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    b.g.DrawString(array3[i], font, Brushes.White, new RectangleF(num2, num4, num3, c), val);
                }

                // First box column x = 30 + 110 + 20 = 160, which places the first step 20 px to
                // the right of the header strip.
                int num5 = num2 + num3 + 20;
                // Top row of lane 0 at y=30; arrows aim at y+18, the vertical middle of the 36 px
                // high boxes.
                int num6 = 30;
                DrawBox(num5, num6, 100, 36, "Need a\ncertificate", Color.FromArgb(200, 225, 255), true, ref b);
                DrawArrow(num5 + 100, num6 + 18, num5 + 120, num6 + 18, ref b);
                DrawBox(num5 + 120, num6, 120, 36, "Submit service\nrequest", Color.FromArgb(200, 225, 255), false, ref b);
                DrawArrow(num5 + 240, num6 + 18, num5 + 260, num6 + 18, ref b);
                // Drawn 4 px higher and 8 px taller than its row neighbours, so its centre stays
                // on the same y+18 line as the arrow that points to it.
                DrawBox(num5 + 260, num6 - 4, 130, 44, "Template · system name\nDNS names · group email", Color.FromArgb(230, 240, 255), false, ref b);
                // Second row of lane 0 at y = 30 + 60 = 90, still inside the first 180 px lane.
                int num7 = num6 + 60;
                DrawBox(num5 + 120, num7, 120, 36, "Create CSR\n(add ticket # to OU)", Color.FromArgb(200, 225, 255), false, ref b);
                DrawArrow(num5 + 240, num7 + 18, num5 + 260, num7 + 18, ref b);
                DrawBox(num5 + 260, num7, 120, 36, "Submit CSR\nto CA", Color.FromArgb(200, 225, 255), false, ref b);
                DrawBox(num5 + 420, num7, 130, 36, "Notification\n(issued or rejected)", Color.FromArgb(180, 220, 255), false, ref b);
                // Drawn after the box it points to, so the arrow head lies over that box's edge.
                DrawArrow(num5 + 380, num7 + 18, num5 + 420, num7 + 18, ref b);
                DrawBox(num5 + 420, num6, 120, 30, "Correct &\nresubmit", Color.FromArgb(255, 230, 230), false, ref b);
                // Lane 1 row at y = 180 + 30 = 210.
                int num8 = c + 30;
                DrawBox(num5, num8, 110, 36, "Receive service\nrequest", Color.FromArgb(255, 235, 200), false, ref b);
                DrawArrow(num5 + 110, num8 + 18, num5 + 130, num8 + 18, ref b);
                DrawBox(num5 + 130, num8, 100, 36, "Review\nrequest", Color.FromArgb(255, 235, 200), false, ref b);
                DrawArrow(num5 + 230, num8 + 18, num5 + 260, num8 + 18, ref b);
                // The diamond is centred on the given point: with size 50, the incoming arrow ends
                // at x+275, the outgoing one starts at x+325 and the downward one starts at
                // y+18+25, so each touches half the size away from the centre.
                DrawDiamond(num5 + 300, num8 + 18, 50, "OK?", ref b);
                DrawArrow(num5 + 325, num8 + 18, num5 + 370, num8 + 18, ref b);
                DrawBox(num5 + 370, num8, 120, 36, "Approve &\nnotify consumer", Color.FromArgb(220, 245, 220), false, ref b);
                DrawArrow(num5 + 300, num8 + 43, num5 + 300, num8 + 60, ref b);
                DrawBox(num5 + 250, num8 + 60, 100, 30, "Decline", Color.FromArgb(255, 210, 210), false, ref b);
                // Sub-row for lane 1 at y = 210 + 100 = 310, still inside the lane, which ends at
                // 360.
                int num9 = num8 + 100;
                DrawDiamond(num5 + 150, num9 + 14, 48, "PKE?", ref b);
                DrawBox(num5 + 210, num9, 140, 28, "Require justification", Color.FromArgb(255, 245, 220), false, ref b);
                // Lane 2 row at y = 2*180 + 30 = 390; its sub-row below is at y=490, inside the
                // lane, which ends at 540.
                int num10 = 2 * c + 30;
                DrawBox(num5, num10, 120, 36, "Receive approved\nrequest", Color.FromArgb(210, 245, 210), false, ref b);
                DrawArrow(num5 + 120, num10 + 18, num5 + 140, num10 + 18, ref b);
                DrawBox(num5 + 140, num10, 100, 36, "CSR arrives\non CA", Color.FromArgb(210, 245, 210), false, ref b);
                DrawArrow(num5 + 240, num10 + 18, num5 + 260, num10 + 18, ref b);
                DrawBox(num5 + 260, num10, 100, 36, "Validate\nCSR", Color.FromArgb(210, 245, 210), false, ref b);
                DrawArrow(num5 + 360, num10 + 18, num5 + 380, num10 + 18, ref b);
                DrawDiamond(num5 + 420, num10 + 18, 50, "Pass?", ref b);
                DrawArrow(num5 + 445, num10 + 18, num5 + 490, num10 + 18, ref b);
                // Passes true for the flag parameter, as the first box of lane 0 also does; every
                // other box passes false.
                DrawBox(num5 + 490, num10, 120, 36, "Issue certificate\n& email group", Color.FromArgb(180, 230, 180), true, ref b);
                DrawArrow(num5 + 420, num10 + 43, num5 + 420, num10 + 60, ref b);
                DrawBox(num5 + 370, num10 + 60, 100, 30, "Reject CSR", Color.FromArgb(255, 210, 210), false, ref b);
                int num11 = num10 + 100;
                // Three check boxes in a chain under the validation step; the two arrows below
                // link their right and left edges 20 px apart at the boxes' vertical middle (y+14
                // of 28).
                DrawBox(num5 + 140, num11, 130, 28, "Fields match ticket?", Color.FromArgb(235, 250, 235), false, ref b);
                DrawBox(num5 + 290, num11, 130, 28, "Lordalin DNS resolves?", Color.FromArgb(235, 250, 235), false, ref b);
                DrawBox(num5 + 440, num11, 130, 28, "Ticket # in OU?", Color.FromArgb(235, 250, 235), false, ref b);
                DrawArrow(num5 + 270, num11 + 14, num5 + 290, num11 + 14, ref b);
                DrawArrow(num5 + 420, num11 + 14, num5 + 440, num11 + 14, ref b);
                // Cross-lane arrows. Each one runs from the middle of a box's bottom or top edge
                // to the middle of another box's edge, for example from x+180 (the centre of the
                // 120 px box at x+120) at y=66 down to x+55 (the centre of the 110 px box) at
                // y=210.
                DrawArrow(num5 + 180, num6 + 36, num5 + 55, num8, ref b);
                DrawArrow(num5 + 430, num8, num5 + 180, num7, ref b);
                DrawArrow(num5 + 320, num7 + 36, num5 + 60, num10, ref b);
                DrawArrow(num5 + 550, num10, num5 + 485, num7 + 36, ref b);
                // Runs from the top centre of the Decline box (x+300, y=270) up to the bottom
                // centre of the Correct & resubmit box (x+480, y=60).
                DrawArrow(num5 + 300, num8 + 60, num5 + 480, num6 + 30, ref b);
                // The legend row sits at y = 3*180 + 10 = 550, just below the last lane; its boxes
                // start 2 px higher so their 20 px height centres on the text line.
                int num12 = 3 * c + 10;
                b.g.DrawString("Legend:", font, Brushes.Black, (float)num2, (float)num12);
                DrawBox(num2 + 70, num12 - 2, 80, 20, "Process step", Color.FromArgb(220, 235, 255), false, ref b);
                // Passes an empty label with size 24, so only the diamond outline serves as the
                // legend symbol; the caption is drawn separately to its right.
                DrawDiamond(num2 + 190, num12 + 8, 24, "", ref b);
                b.g.DrawString("Decision", b.boxFont, Brushes.Black, (float)(num2 + 210), (float)num12);
                DrawBox(num2 + 280, num12 - 2, 60, 20, "Reject", Color.FromArgb(255, 210, 210), false, ref b);
                DrawBox(num2 + 360, num12 - 2, 60, 20, "Approve", Color.FromArgb(220, 245, 220), false, ref b);
            }

            internal string SelectForestRootDns(AppSettings.ForeignForestEntry f) => f.ForestRootDns;

            internal bool IsRootCaHealth(CaHealthData h) => h.IsRootCA;

            /// <summary>
            /// Exact complement of IsRootCaHealth, so splitting a list with both puts every entry
            /// in exactly one part.
            /// </summary>
            internal bool IsSubordinateCaHealth(CaHealthData h) => !h.IsRootCA;

            /// <summary>
            /// True only for null; an empty CAHierarchy string counts as having a hierarchy.
            /// </summary>
            internal bool LacksCaHierarchy((string Server, string HostName, string FQDN, string Roles, string LastScanned, string RiskLevel, string Reachability, bool IsCA, bool IsRootCA, string CAHierarchy, string[] Tags) q) => q.CAHierarchy == null;

            internal void DeleteScanEvents()
            {
                AuditService.DeleteScanEvents();
            }

            /// <summary>
            /// Filters server/role pairs by the server name in the key; the role value is not
            /// examined.
            /// </summary>
            internal bool IsAccessibleServer(KeyValuePair<string, string> kv) => !AppSettings.IsServerNotAccessible(kv.Key);

            internal bool IsTopDocked(Control c) => c.Dock == DockStyle.Top;

            internal int SelectControlHeight(Control c) => c.Height;

            internal bool IsAccessibleServerEntry(KeyValuePair<string, string> kv) => !AppSettings.IsServerNotAccessible(kv.Key);

            internal string SelectCaName(CaInfo c) => c.CAName;

            internal bool IsNonEmptyName(string n) => !string.IsNullOrEmpty(n);

            internal GpoService.GpoScanResult ScanPkiGpos() => GpoService.ScanForPkiGpos(null);

            internal List<string> GetDomainControllers() => LdapService.GetAllDomainControllers();

            internal string SelectGpoPairGuid((GpoService.GpoInfo Info, List<GpoService.GpoPkiSetting> Settings) p) => p.Info.Guid;

            internal (GpoService.GpoInfo Info, List<GpoService.GpoPkiSetting> Settings) CopyGpoPair((GpoService.GpoInfo Info, List<GpoService.GpoPkiSetting> Settings) p) => (p.Info, p.Settings);

            internal GpoService.GpoInfo SelectGpoInfo((GpoService.GpoInfo Info, List<GpoService.GpoPkiSetting> Settings) t) => t.Info;

            internal List<GpoService.GpoPkiSetting> SelectGpoSettings((GpoService.GpoInfo Info, List<GpoService.GpoPkiSetting> Settings) t) => t.Settings;

            internal (string ServerName, string Role, ServerCollectionData Record) ToServerRecord(KeyValuePair<string, ServerCollectionData> kv) => (ServerName: kv.Key, kv.Value.Role, Record: kv.Value);

            internal string SelectGpoGuid(GpoService.GpoInfo g) => g.Guid;

            /// <summary>
            /// Leading whitespace is ignored and the prefix is matched case-insensitively, so "
            /// dc=corp" qualifies.
            /// </summary>
            internal bool IsDomainComponent(string p) => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Precondition: IsDomainComponent is true. The method then removes exactly three
            /// characters after trimming the start, so " DC=corp" gives "corp"; trailing spaces
            /// remain, and an input shorter than three characters after trimming throws.
            /// </summary>
            internal string StripDomainComponentPrefix(string p)
            {
                string text = p.TrimStart();
                return text[3..];
            }

            internal string SelectLinkedGpoGuid(GpoService.GpoInfo g) => g.Guid;

            internal bool IsNonEmptyGuid(string g) => !string.IsNullOrEmpty(g);

            internal string SelectGpoGuidForLookup(GpoService.GpoInfo g) => g.Guid;

            internal bool IsNonEmptyGpoGuid(string g) => !string.IsNullOrEmpty(g);

            internal string SelectCaInfoName(CaInfo c) => c.CAName;

            internal string SelectHealthCaName(CaHealthData h) => h.CAName;

            /// <summary>
            /// Captures everything after the first "CN=" up to the next comma, so a subject
            /// "CN=Issuing CA 01, O=X" yields "Issuing CA 01" once SelectMatchedCommonName trims
            /// it.
            /// </summary>
            internal Match MatchSubjectCommonName(CaHealthData h) => Regex.Match(h.CACertSubject, "CN=([^,]+)");

            internal bool IsSuccessfulMatch(Match m) => m.Success;

            /// <summary>
            /// Group 1 is the text captured after "CN="; callers filter with IsSuccessfulMatch
            /// first, because a failed match gives an empty group.
            /// </summary>
            internal string SelectMatchedCommonName(Match m) => m.Groups[1].Value.Trim();

            internal bool IsNonEmptyCommonName(string n) => !string.IsNullOrEmpty(n);

            internal IEnumerable<PkiRiskFinding> FlattenFindings(List<PkiRiskFinding> f) => f;

            internal int SelectSeverityOrder(PkiRiskFinding f) => f.SeverityOrder;

            internal string SelectFindingCategory(PkiRiskFinding f) => f.Category;

            internal string SelectFindingServer(PkiRiskFinding f) => f.Server;

            internal string SelectCheckName((string Server, string Category, string CheckName) u) => u.CheckName;

            /// <summary>
            /// Case-insensitive comparison of the whole role string; a null Role throws.
            /// </summary>
            internal bool IsUnassignedRoleFinding(PkiRiskFinding f) => f.Role.Equals("Unassigned", StringComparison.OrdinalIgnoreCase);

            internal string SelectUnassignedServer(PkiRiskFinding f) => f.Server;

            internal string IdentityString(string s) => s;

            internal string FormatBulletLine(string s) => "  •  " + s;

            /// <summary>
            /// Copies each field unchanged except Finding and Recommendation, which are first
            /// resolved against their argument arrays by MainForm.ResolveTemplateForPersist so the
            /// record stores resolved text.
            /// </summary>
            internal AssessmentFindingRecord ToAssessmentFindingRecord(PkiRiskFinding f) => new AssessmentFindingRecord(f.Severity, f.Category, f.Server, f.Role, f.CheckName, MainForm.ResolveTemplateForPersist(f.Finding, f.FindingArgs), MainForm.ResolveTemplateForPersist(f.Recommendation, f.RecommendationArgs), f.Source, f.Section, f.ReferenceUrl);

            /// <summary>
            /// Exact, case-sensitive match; any other severity value, such as a lowercase variant
            /// or an informational label, is excluded.
            /// </summary>
            internal bool IsRatedSeverity(PkiRiskFinding f) => f.Severity is "Critical" or "High" or "Moderate" or "Low";

            internal string SelectFindingCheckName(PkiRiskFinding f) => f.CheckName;

            internal string SelectFindingServerName(PkiRiskFinding f) => f.Server;

            /// <summary>
            /// Role names match only exactly and case-sensitively; IsCaRole and IsCaRoleEntry test
            /// the same four names, while IsAnyCaRole also accepts a bare "CA".
            /// </summary>
            internal bool IsCaRoleForTemplates(string r) => r is "Issuing CA" or "Root CA" or "Policy CA" or "Enterprise Root CA";

            /// <summary>
            /// Builds a case-insensitive set of template short names from
            /// LdapService.GetTemplateList, skipping blank names; duplicates collapse.
            /// </summary>
            internal HashSet<string> LoadTemplateShortNames()
            {
                HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (CertificateTemplate template in LdapService.GetTemplateList())
                    {
                        if (!string.IsNullOrWhiteSpace(template.ShortName))
                            hashSet.Add(template.ShortName);
                    }
                }
                catch
                {
                }

                return hashSet;
            }

            /// <summary>
            /// Looks for the literal token "%1" anywhere in the URL; this check is case-independent
            /// because the token has no letters.
            /// </summary>
            internal bool IsUnexpandedUrl(string u) => u.Contains("%1");

            internal bool IsUnexpandedUrlEntry(string u) => u.Contains("%1");

            internal bool IsLdapUrl(string u) => u.StartsWith("ldap:///", StringComparison.OrdinalIgnoreCase) || u.StartsWith("ldap://", StringComparison.OrdinalIgnoreCase);

            internal bool IsLdapUrlEntry(string u) => u.StartsWith("ldap:///", StringComparison.OrdinalIgnoreCase) || u.StartsWith("ldap://", StringComparison.OrdinalIgnoreCase);

            internal bool IsNonBlankName(string n) => !string.IsNullOrWhiteSpace(n);

            internal string TrimName(string n) => n.Trim();

            /// <summary>
            /// Compares the extension's OID dotted string exactly; an extension with a null Oid
            /// yields false instead of throwing.
            /// </summary>
            internal bool IsAuthorityInfoAccessExtension(X509Extension e) => e.Oid?.Value == "1.3.6.1.5.5.7.1.1";

            internal bool IsAuthorityInfoAccessExtensionEntry(X509Extension e) => e.Oid?.Value == "1.3.6.1.5.5.7.1.1";

            internal bool IsComFailureLine(string l) => l.Contains("COM_FAILED", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Returns false when the binding has no SIGFLAGS entry. Otherwise it parses the value
            /// as decimal, or as hex after a leading "0x", and returns true when bit 0x40 is clear.
            /// </summary>
            internal bool LacksSignatureFlag(Dictionary<string, string> b)
            {
                if (!b.TryGetValue("SIGFLAGS", out var value))
                    return false;

                // int.TryParse resets result to 0 on failure, so a value that parses neither way
                // (for example "abc") leaves 0 and the method returns true.
                if (!int.TryParse(value, out var result) && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    string text = value;
                    int length = "0x".Length;
                    // Hex path, for example "0x41": the digits "41" parse to 65, and 65 & 0x40 =
                    // 64, so the method returns false; "0x01" parses to 1, 1 & 0x40 = 0, so it
                    // returns true.
                    int.TryParse(text.Substring(length, text.Length - length), NumberStyles.HexNumber, null, out result);
                }

                return (result & 0x40) == 0;
            }

            /// <summary>
            /// "(unnamed)" stands in when the binding has no NAME key; an existing but empty NAME
            /// is returned as is.
            /// </summary>
            internal string SelectBindingName(Dictionary<string, string> b) => b.GetValueOrDefault("NAME", "(unnamed)");

            /// <summary>
            /// A missing key, an empty value and a whitespace-only value all count as lacking
            /// CACONFIG.
            /// </summary>
            internal bool LacksCaConfig(Dictionary<string, string> b) => string.IsNullOrWhiteSpace(b.GetValueOrDefault("CACONFIG", ""));

            internal string SelectBindingNameForConfig(Dictionary<string, string> b) => b.GetValueOrDefault("NAME", "(unnamed)");

            /// <summary>
            /// Strictly greater than 3600: "3600" gives false and "3601" gives true; a missing or
            /// non-numeric value gives false.
            /// </summary>
            internal bool HasLongErrorExpiry(Dictionary<string, string> b)
            {
                if (b.TryGetValue("ERREXPIRE", out var value) && int.TryParse(value, out var result))
                    return result > 3600;

                return false;
            }

            /// <summary>
            /// Reads ERREXPIRE with the indexer, which throws if the key is absent, so call it only
            /// on bindings that passed HasLongErrorExpiry or HasZeroErrorExpiry. Example output:
            /// "B1 (7200s)".
            /// </summary>
            internal string FormatErrorExpiry(Dictionary<string, string> b) => b.GetValueOrDefault("NAME", "(unnamed)") + " (" + b["ERREXPIRE"] + "s)";

            internal bool HasZeroErrorExpiry(Dictionary<string, string> b)
            {
                if (b.TryGetValue("ERREXPIRE", out var value) && int.TryParse(value, out var result))
                    return result == 0;

                return false;
            }

            /// <summary>
            /// Stamped URLs come first, then the configured CDP URLs; a null list counts as empty,
            /// and duplicates across the two lists are kept.
            /// </summary>
            internal IEnumerable<UrlTestResult> SelectAllCdpUrls(CaHealthData h) => (h.StampedCDPUrls ?? new List<UrlTestResult>()).Concat(h.CDPUrls ?? new List<UrlTestResult>());

            internal string SelectUrl(UrlTestResult u) => u.Url;

            /// <summary>
            /// Needs both a '+' anywhere in the name and a ".crl" ending (case-insensitive), so
            /// "Root+.crl" matches while "Root.crl" and "Root+.crt" do not.
            /// </summary>
            internal bool IsDeltaCrlFile(string f) => f.Contains('+') && f.EndsWith(".crl", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Backslashes are turned into slashes before splitting, and a whole path segment must
            /// equal "mscep" case-insensitively, so "Site\\CertSrv\\mscep" matches but
            /// "mscep_admin" does not.
            /// </summary>
            internal bool HasMscepSegment(string k) => k.Replace('\\', '/').Split('/').Any((string seg) => seg.Equals("mscep", StringComparison.OrdinalIgnoreCase));

            internal string SelectRecordName((string Kind, string Name, DateTime Notes) r) => r.Name;

            /// <summary>
            /// Keeps the first record of each group in the group's current order, so any
            /// de-duplication follows whatever ordering was applied before grouping.
            /// </summary>
            internal (string Kind, string Name, DateTime Notes) SelectFirstOfGroup(IGrouping<string, (string Kind, string Name, DateTime Notes)> g) => g.First();

            internal DateTime SelectRecordDate((string Kind, string Name, DateTime Notes) r) => r.Notes;

            internal DateTime SelectRecordDateForSort((string Kind, string Name, DateTime Notes) r) => r.Notes;

            internal bool IsHttpsBinding(string b) => b.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Keys of up to 60 characters are returned unchanged; longer ones keep their last 57
            /// characters behind an ellipsis, so a 100-character key becomes 58 characters long.
            /// </summary>
            internal string ShortenKey(string k) => k.Length <= 60 ? k : ("…" + k[^57..]);

            internal string ShortenPath(string p) => p.Length <= 60 ? p : ("…" + p[^57..]);

            internal bool IsAnyCaRole(string r) => r is "Issuing CA" or "Root CA" or "CA" or "Enterprise Root CA" or "Policy CA";

            internal bool IsCepPolicyKey(string k) => k.IndexOf("ADPolicyProvider_CEP", StringComparison.OrdinalIgnoreCase) >= 0;

            internal bool IsCepPolicyValue(string v) => v.IndexOf("ADPolicyProvider_CEP", StringComparison.OrdinalIgnoreCase) >= 0;

            internal bool ContainsCep(string k) => k.IndexOf("CEP", StringComparison.OrdinalIgnoreCase) >= 0;

            internal bool IsCepPolicyEntry(string v) => v.IndexOf("ADPolicyProvider_CEP", StringComparison.OrdinalIgnoreCase) >= 0;

            /// <summary>
            /// Matches when any application path in the site contains the marker
            /// case-insensitively; a site with no apps gives false.
            /// </summary>
            internal bool HostsCepApplication(IisService.SiteInfo s) => s.Apps.Any((IisService.AppInfo a) => a.Path.IndexOf("ADPolicyProvider_CEP", StringComparison.OrdinalIgnoreCase) >= 0);

            internal bool IsHttpsBindingEntry(string b) => b.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

            internal bool IsPlainHttpBinding(string b) => b.StartsWith("http:", StringComparison.OrdinalIgnoreCase) && !b.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Builds a relative SCHANNEL registry-style path for the given protocol name with
            /// Enabled set to 0, for example "SCHANNEL\\Protocols\\X\\Server\\Enabled=0".
            /// </summary>
            internal string FormatDisabledProtocolSetting(string p) => "SCHANNEL\\Protocols\\" + p + "\\Server\\Enabled=0";

            internal bool IsHexCharacter(char c) => Uri.IsHexDigit(c);

            internal int SelectExitCode((int ExitCode, string SignerName) p) => p.ExitCode;

            internal string SelectSignerName((int ExitCode, string SignerName) p) => p.SignerName;

            internal string FormatExitCode((int ExitCode, string SignerName) p) => p.ExitCode.ToString();

            /// <summary>
            /// Case-insensitive substring test against a fixed list of eight names; one hit is
            /// enough, so a longer display name containing a listed name also matches.
            /// </summary>
            internal bool IsLogForwarderName(string n) => n.Contains("Splunk", StringComparison.OrdinalIgnoreCase) || n.Contains("Azure Monitor", StringComparison.OrdinalIgnoreCase) || n.Contains("Microsoft Monitoring Agent", StringComparison.OrdinalIgnoreCase) || n.Contains("Elastic Agent", StringComparison.OrdinalIgnoreCase) || n.Contains("WinCollect", StringComparison.OrdinalIgnoreCase) || n.Contains("QRadar", StringComparison.OrdinalIgnoreCase) || n.Contains("LogRhythm", StringComparison.OrdinalIgnoreCase) || n.Contains("Wazuh", StringComparison.OrdinalIgnoreCase);

            internal bool IsCaRole(string r) => r is "Issuing CA" or "Root CA" or "Policy CA" or "Enterprise Root CA";

            internal bool IsCaRoleEntry(string r) => r is "Issuing CA" or "Root CA" or "Policy CA" or "Enterprise Root CA";

            internal string SelectValue((string Value, string Explanation) r) => r.Value;

            internal string FormatExplanationLine((string Value, string Explanation) r) => "• " + r.Value + ": " + r.Explanation;

            /// <summary>
            /// Requires Installed to be true and the name to begin with one of four prefixes,
            /// case-insensitively, so tools whose names carry suffixes still match.
            /// </summary>
            internal bool IsInstalledPkiTool(RsatToolEntry e) => e.Installed && (e.Name.StartsWith("Certification Authority", StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith("Certificate Templates", StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith("Enterprise PKI", StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith("Online Responder", StringComparison.OrdinalIgnoreCase));

            internal string IdentityGroup(string g) => g;

            internal bool IsMachineAccount(string m) => m.EndsWith("$");

            internal string IdentityFile(string f) => f;

            internal string IdentityFileName(string f) => f;

            internal bool IsNewline(char c) => c == '\n';

            internal string StripRequesterDomain(FailedRequest r) => r.RequesterName.Contains('\\') ? r.RequesterName[(r.RequesterName.IndexOf('\\') + 1)..] : r.RequesterName;

            internal bool IsComputerAccount(string a) => a.EndsWith("$");

            /// <summary>
            /// Parses with the current culture; an unparseable value becomes DateTime.MinValue,
            /// which sorts ahead of every real date in ascending order.
            /// </summary>
            internal DateTime ParseSubmittedWhen(FailedRequest r) => DateTime.TryParse(r.SubmittedWhen, out var result) ? result : DateTime.MinValue;

            internal string TrimEntry(string e) => e.Trim();

            /// <summary>
            /// Does not trim, so entries must already pass through TrimEntry; IsIpAddressLine, by
            /// contrast, trims the start itself.
            /// </summary>
            internal bool IsDnsNameEntry(string e) => e.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Precondition: IsDnsNameEntry is true. It removes the nine-character "DNS Name="
            /// prefix and trims the rest, so "DNS Name= host.example.com" gives "host.example.com".
            /// </summary>
            internal string ExtractDnsName(string e)
            {
                string text = e;
                int length = "DNS Name=".Length;
                return text[length..].Trim();
            }

            internal bool IsWildcardHost(string h) => h.Contains('*');

            internal bool IsIpAddressLine(string l) => l.TrimStart().StartsWith("IP Address=", StringComparison.OrdinalIgnoreCase);

            internal bool IsExactHost(string h) => !h.Contains('*');

            internal bool IsCheckedItem(ToolStripMenuItem i) => i.Checked;

            /// <summary>
            /// Prefers the Tag's string form, falls back to the item Text, and finally to the empty
            /// string, so the key is never null.
            /// </summary>
            internal string SelectItemKey(ToolStripMenuItem i) => (i.Tag?.ToString() ?? i.Text) ?? "";

            internal bool IsCheckedItemEntry(ToolStripMenuItem i) => i.Checked;

            internal bool IsCheckedMenuItem(ToolStripMenuItem i) => i.Checked;

            internal string SelectItemText(ToolStripMenuItem i) => i.Text ?? "";

            internal int SelectColumnWidth(DataGridViewColumn c) => c.Width;

            internal string SelectStatisticsCaName(StatisticsEntryRecord e) => e.CaName;

            internal string SelectStatisticsTemplateName(StatisticsEntryRecord e) => e.TemplateName;

            internal string GroupStatisticsByCa(StatisticsEntryRecord e) => e.CaName;

            internal string SelectGroupCaName(IGrouping<string, StatisticsEntryRecord> g) => g.Key;

            /// <summary>
            /// Maps each template to its count within one CA group; two entries whose template
            /// names differ only in letter case make ToDictionary throw ArgumentException.
            /// </summary>
            internal Dictionary<string, int> ToTemplateCounts(IGrouping<string, StatisticsEntryRecord> g) => g.ToDictionary((StatisticsEntryRecord e) => e.TemplateName, (StatisticsEntryRecord e) => e.Count, StringComparer.OrdinalIgnoreCase);

            internal string GroupEntriesByCa(StatisticsEntryRecord e) => e.CaName;

            internal string SelectEntryGroupCaName(IGrouping<string, StatisticsEntryRecord> g) => g.Key;

            internal Dictionary<string, int> ToEntryTemplateCounts(IGrouping<string, StatisticsEntryRecord> g) => g.ToDictionary((StatisticsEntryRecord e) => e.TemplateName, (StatisticsEntryRecord e) => e.Count, StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Creates a CaInfo holding only the name; all its other members keep their defaults.
            /// </summary>
            internal CaInfo ToCaInfo(string n) => new CaInfo
            {
                CAName = n
            };

            internal string IdentityRole(string r) => r;

            internal string IdentityServer(string s) => s;

            internal bool HasHealthCaName(CaHealthData h) => !string.IsNullOrEmpty(h.CAName);

            internal string SelectHealthServerName(CaHealthData h) => h.ServerName;

            internal string SelectCaServerName(CaInfo c) => c.ServerName;

            /// <summary>
            /// Passes the server's role string and the four CA role names to
            /// AppSettings.HasAnyRole; the server name in the key is not consulted.
            /// </summary>
            internal bool IsCaRoleServer(KeyValuePair<string, string> kv) => AppSettings.HasAnyRole(kv.Value, "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA");

            internal string SelectServerKey(KeyValuePair<string, string> kv) => kv.Key;

            internal bool IsNonBlank(string s) => !string.IsNullOrWhiteSpace(s);

            internal string IdentityValue(string s) => s;

            /// <summary>
            /// InterNetwork is the IPv4 family, so IPv6 addresses are filtered out.
            /// </summary>
            internal bool IsIpv4Address(IPAddress a) => a.AddressFamily == AddressFamily.InterNetwork;

            /// <summary>
            /// Returns only direct child elements named "add" with no namespace; nested elements
            /// are not searched.
            /// </summary>
            internal IEnumerable<XElement> SelectAddElements(XElement s) => s.Elements("add");

            /// <summary>
            /// Compares the key attribute with "URI" case-insensitively; an element with no key
            /// attribute gives null and therefore false.
            /// </summary>
            internal bool IsUriSetting(XElement e) => string.Equals(e.Attribute("key")?.Value, "URI", StringComparison.OrdinalIgnoreCase);
        }
    }
}
