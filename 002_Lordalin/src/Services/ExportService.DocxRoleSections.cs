/*
 * Builds parts of the DOCX assessment report from tuples of security findings and from certificate
 * template objects, and gathers host data for a topology view. DocxReportScope writes a per-role
 * section: it filters the shared rows by role, then emits a heading, a results table and finding
 * details. It also writes a full detail block for one certificate template, in which its findings
 * are split into health and security groups. The small filter classes each hold one captured value
 * and expose a Matches or lookup method for use as a predicate. TopologyScope runs per-server
 * lookups on thread-pool tasks that write into shared concurrent maps, and its getters read those
 * maps back afterwards.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Lordalin.Models;
using A = DocumentFormat.OpenXml.Drawing;
using Lordalin.Helpers;
using Ap      = DocumentFormat.OpenXml.ExtendedProperties;
using Vt      = DocumentFormat.OpenXml.VariantTypes;
using Font = System.Drawing.Font;

namespace Lordalin.Services;

/// <summary>Generates the DOCX assessment report.</summary>
public static partial class ExportService
{
    private sealed partial class DocxReportScope
    {
        /// <summary>
        /// Writes one role's section into body and has three outcomes. If any rows match, it writes
        /// a table and finding details. If none match and noDataMessage is given, it writes that
        /// message. Otherwise it writes a generic no-servers note. scope is passed by ref but only
        /// its allSecRows list is read here.
        /// </summary>
        internal void AddRoleSection(string role, string displayName, string description, [Optional][DefaultParameterValue(null)] string noDataMessage, ref SecurityRowsScope scope)
        {
            // AppSettings.HasRole decides membership, so a row's Role value is tested against the
            // requested role rather than compared for plain equality.
            List<(string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId)> roleRows = scope.allSecRows.Where<ValueTuple<string, string, string, string, string, string, string, ValueTuple<string, string, string, string, string>>>(((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f) => {
                return AppSettings.HasRole(f.Role, role);
            }).ToList();
            // The server count is the number of distinct Setting values among the matching rows,
            // compared case-insensitively. For example, Settings "DC01", "dc01" and "DC02" give 2.
            int serverCount = roleRows.Select<ValueTuple<string, string, string, string, string, string, string, ValueTuple<string, string, string, string, string>>, string>(((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f) => {
                return f.Setting;
            }).Distinct<string>(StringComparer.OrdinalIgnoreCase).Count<string>();
            // With a count of 2, the heading is the display name followed by "(2 servers)". A
            // count of 1 passes an empty suffix, and with 0 the heading is the bare display name.
            AddWordHeading(body, serverCount > 0 ? displayName + " " + Lang.T("({0} server{1})", serverCount, serverCount == 1 ? "" : "s") : displayName, 2);
            ExportService.AddWordParagraph(body, description, false, false, 18, "555555", false);
            ExportService.AddWordParagraph(body, "", false, false, 20, null, false);
            // Each branch returns early, so at most one of table-and-details, custom message or
            // no-servers note is written.
            if (roleRows.Count > 0)
            {
                AddSecurityResultsTable(roleRows, displayName + " — " + Lang.T("Security Results"));
                // AddFindingDetails gets the same filtered rows as the table, so the table and the
                // details describe the same findings.
                AddFindingDetails(roleRows, 4);
                return;
            }
            if (noDataMessage != null)
            {
                ExportService.AddWordParagraph(body, noDataMessage, false, true, 18, "888888", false);
                return;
            }
            AddNoServersNote(displayName + " " + Lang.T("servers"));
        }

        /// <summary>
        /// Returns true when the finding's fourth element, the role text, matches any entry of
        /// supportRoles under AppSettings.HasRole. It returns false when supportRoles is empty.
        /// </summary>
        internal bool IsSupportRoleFinding(ValueTuple<string, string, string, string, string, string, string, ValueTuple<string, string, string, string, string>> f)
        {
            return supportRoles.Any<string>((string r) =>
            {
                return AppSettings.HasRole(f.Item4, r);
            });
        }

        /// <summary>
        /// Writes one certificate template as a sequence of sub-blocks: issues, identity,
        /// publication, validity, cryptography, EKUs, CSPs, flags, superseded templates, enrollment
        /// ACL, then health and security findings. Each table is written only if at least one of
        /// its optional rows had a value, while most sub-headings are written regardless.
        /// </summary>
        internal void AddTemplateDetails(Body tbody, CertificateTemplate t)
        {
            ExportService.AddWordHeading(tbody, t.DisplayName + "  (" + t.ShortName + ")", 4);
            if (t.SecurityIssues.Count > 0)
            {
                foreach (string issue in t.SecurityIssues)
                {
                    // An issue counts as critical if it contains "Critical" anywhere or starts
                    // with the warning sign. This choice only selects which of two style arguments
                    // the paragraph gets.
                    bool isCritical = issue.Contains("Critical") || issue.StartsWith("⚠");
                    ExportService.AddWordParagraph(tbody, issue, true, false, 18, isCritical ? "CC2200" : "AA6600", false);
                }
                ExportService.AddWordParagraph(tbody, "", false, false, 20, null, false);
            }
            ExportService.AddWordParagraph(tbody, Lang.T("Identity"), true, false, 19, null, false);
            List<string[]> identityRows = [];
            if (!string.IsNullOrEmpty(t.DisplayName))
            {
                identityRows.Add(new string[]
                {
                    Lang.T("Display Name"),
                    t.DisplayName
                });
            }
            if (!string.IsNullOrEmpty(t.ShortName))
            {
                identityRows.Add(new string[]
                {
                    Lang.T("Short Name"),
                    t.ShortName
                });
            }
            // The Type row is the only identity row added unconditionally, so the identity table
            // is always written.
            identityRows.Add(new string[]
            {
                Lang.T("Type"),
                t.IsCustomTemplate ? Lang.T("Custom") : Lang.T("Built-in Microsoft Template")
            });
            if (!string.IsNullOrEmpty(t.OID))
            {
                identityRows.Add(new string[]
                {
                    "OID",
                    t.OID
                });
            }
            // A zero or negative schema version, revision or key size is treated as absent and
            // gets no row.
            if (t.SchemaVersion > 0)
            {
                identityRows.Add(new string[]
                {
                    Lang.T("Schema Version"),
                    string.Format("V{0}", t.SchemaVersion)
                });
            }
            if (t.Revision > 0)
            {
                identityRows.Add(new string[]
                {
                    Lang.T("Revision"),
                    t.Revision.ToString()
                });
            }
            if (!string.IsNullOrEmpty(t.WhenCreated))
            {
                identityRows.Add(new string[]
                {
                    Lang.T("Created"),
                    t.WhenCreated
                });
            }
            if (!string.IsNullOrEmpty(t.WhenChanged))
            {
                identityRows.Add(new string[]
                {
                    Lang.T("Modified"),
                    t.WhenChanged
                });
            }
            if (identityRows.Count > 0)
            {
                ExportService.WordTable(tbody, new string[]
                {
                    Lang.T("Field"),
                    Lang.T("Value")
                }, identityRows.ToArray<string[]>(), "2264AA");
            }
            ExportService.AddWordParagraph(tbody, Lang.T("Publication"), true, false, 19, null, false);
            if (!string.IsNullOrEmpty(t.PublishedOn))
            {
                // Splits the comma-separated CA list, trims each name and drops empty pieces. For
                // example, "CA1, ,CA2 " becomes "✓ CA1, ✓ CA2". A value made only of commas and
                // spaces yields an empty paragraph rather than the not-published message.
                string[] lines = t.PublishedOn.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                ExportService.AddWordParagraph(tbody, string.Join(", ", lines.Select<string, string>((string ca) => {
                    return "✓ " + ca;
                })), false, false, 18, "227722", false);
            }
            else
            {
                ExportService.AddWordParagraph(tbody, Lang.T("(Not published on any CA)"), false, false, 18, "888888", false);
            }
            ExportService.AddWordParagraph(tbody, Lang.T("Validity & Renewal"), true, false, 19, null, false);
            List<string[]> pubRows = [];
            if (!string.IsNullOrEmpty(t.ValidityPeriod))
            {
                pubRows.Add(new string[]
                {
                    Lang.T("Validity Period"),
                    t.ValidityPeriod
                });
            }
            if (!string.IsNullOrEmpty(t.RenewalOverlap))
            {
                pubRows.Add(new string[]
                {
                    Lang.T("Renewal Overlap"),
                    t.RenewalOverlap
                });
            }
            if (pubRows.Count > 0)
            {
                ExportService.WordTable(tbody, new string[]
                {
                    Lang.T("Field"),
                    Lang.T("Value")
                }, pubRows.ToArray<string[]>(), "2264AA");
            }
            ExportService.AddWordParagraph(tbody, Lang.T("Cryptography"), true, false, 19, null, false);
            List<string[]> cryptoRows = [];
            if (t.MinimumKeySize > 0)
            {
                cryptoRows.Add(new string[]
                {
                    Lang.T("Minimum Key Size"),
                    Lang.T("{0} bits", t.MinimumKeySize)
                });
            }
            if (!string.IsNullOrEmpty(t.HashAlgorithm))
            {
                cryptoRows.Add(new string[]
                {
                    Lang.T("Hash Algorithm"),
                    t.HashAlgorithm
                });
            }
            if (!string.IsNullOrEmpty(t.KeyUsage))
            {
                cryptoRows.Add(new string[]
                {
                    Lang.T("Key Usage"),
                    t.KeyUsage
                });
            }
            if (cryptoRows.Count > 0)
            {
                ExportService.WordTable(tbody, new string[]
                {
                    Lang.T("Field"),
                    Lang.T("Value")
                }, cryptoRows.ToArray<string[]>(), "2264AA");
            }
            if (t.ExtendedKeyUsages.Count > 0)
            {
                ExportService.AddWordParagraph(tbody, Lang.T("Extended Key Usages:"), true, false, 18, null, false);
                foreach (string oid in t.ExtendedKeyUsages)
                {
                    string name = LdapService.EkuOidName(oid);
                    // When EkuOidName returns the OID unchanged, taken to mean no friendly name
                    // exists, only the OID is shown. Otherwise the row reads the name followed by
                    // the OID in brackets.
                    string display = name.Equals(oid, StringComparison.Ordinal) ? oid : name + "  (" + oid + ")";
                    ExportService.AddWordParagraph(tbody, "  • " + display, false, false, 18, null, false);
                }
            }
            if (t.DefaultCSPs.Count > 0)
            {
                ExportService.AddWordParagraph(tbody, Lang.T("Default CSPs:"), true, false, 18, null, false);
                foreach (string csp in t.DefaultCSPs)
                {
                    ExportService.AddWordParagraph(tbody, "  • " + csp, false, false, 18, null, false);
                }
            }
            ExportService.AddWordParagraph(tbody, Lang.T("Flags"), true, false, 19, null, false);
            List<string[]> flagRows = [];
            // Enrollment and name flags are decoded into text by helpers, while private key and
            // general flags are shown as raw hex. Any flag field equal to zero is omitted.
            if (t.EnrollmentFlags != 0)
            {
                flagRows.Add(new string[]
                {
                    Lang.T("Enrollment Flags"),
                    ExportService.DecodeEnrollmentFlags(t.EnrollmentFlags)
                });
            }
            if (t.CertificateNameFlags != 0)
            {
                flagRows.Add(new string[]
                {
                    Lang.T("Name Flags"),
                    ExportService.DecodeCertNameFlags(t.CertificateNameFlags)
                });
            }
            if (t.PrivateKeyFlags != 0)
            {
                // The format pads to eight upper-case hex digits, so a value of 16 is shown as
                // "0x00000010".
                flagRows.Add(new string[]
                {
                    Lang.T("Private Key Flags"),
                    string.Format("0x{0:X8}", t.PrivateKeyFlags)
                });
            }
            if (t.GeneralFlags != 0)
            {
                flagRows.Add(new string[]
                {
                    Lang.T("General Flags"),
                    string.Format("0x{0:X8}", t.GeneralFlags)
                });
            }
            if (t.RASignatureCount > 0)
            {
                flagRows.Add(new string[]
                {
                    Lang.T("RA Signature Count"),
                    t.RASignatureCount.ToString()
                });
            }
            if (flagRows.Count > 0)
            {
                ExportService.WordTable(tbody, new string[]
                {
                    Lang.T("Flag"),
                    Lang.T("Value")
                }, flagRows.ToArray<string[]>(), "2264AA");
            }
            if (t.SupersededTemplates.Count > 0)
            {
                ExportService.AddWordParagraph(tbody, Lang.T("Supersedes"), true, false, 19, null, false);
                foreach (string sup in t.SupersededTemplates)
                {
                    ExportService.AddWordParagraph(tbody, "  • " + sup, false, false, 18, null, false);
                }
            }
            // The ACL is read only when the template has an LDAP path. Any exception from the
            // lookup, or from building the table, is caught and replaced by a single unavailable
            // note, so one unreachable template does not stop the report.
            if (!string.IsNullOrEmpty(t.LdapPath))
            {
                ExportService.AddWordParagraph(tbody, Lang.T("Enrollment Permissions"), true, false, 19, null, false);
                try
                {
                    List<(string Principal, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll)> aclEntries = LdapService.GetTemplateEnrollmentAcl(t.LdapPath);
                    if (aclEntries.Count == 0)
                    {
                        ExportService.AddWordParagraph(tbody, Lang.T("(No ACEs found or insufficient rights to read ACL)"), false, false, 18, "888888", false);
                    }
                    else
                    {
                        // Keeps entries that have at least one of the five rights. Entries with
                        // Enroll or AutoEnroll come first, then those with Full Control, and then
                        // the rest in principal-name order. Each surviving entry becomes a row of
                        // the principal plus five Ck cells.
                        string[][] aclRows = Enumerable.ToArray<string[]>(Enumerable.Select<(string, bool, bool, bool, bool, bool), string[]>(Enumerable.ToList<(string, bool, bool, bool, bool, bool)>(Enumerable.ThenBy<(string, bool, bool, bool, bool, bool), string>(Enumerable.ThenByDescending<(string, bool, bool, bool, bool, bool), bool>(Enumerable.OrderByDescending<(string, bool, bool, bool, bool, bool), bool>(Enumerable.Where<(string, bool, bool, bool, bool, bool)>(aclEntries, ((string Principal, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll) e) => {
                            return e.Enroll || e.AutoEnroll || e.FullControl || e.Write || e.Read;
                        }), ((string Principal, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll) e) => {
                            return e.Enroll || e.AutoEnroll;
                        }), ((string Principal, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll) e) => {
                            return e.FullControl;
                        }), ((string Principal, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll) e) => {
                            return e.Principal;
                        })), ((string Principal, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll) e) => {
                            return new string[]
                            {
                                e.Principal,
                                ExportService.Ck(e.FullControl, Lang.T("Full Ctrl")),
                                ExportService.Ck(e.Read, Lang.T("Read")),
                                ExportService.Ck(e.Write, Lang.T("Write")),
                                ExportService.Ck(e.Enroll, Lang.T("Enroll")),
                                ExportService.Ck(e.AutoEnroll, Lang.T("AutoEnroll"))
                            };
                        }));
                        ExportService.WordTable(tbody, new string[]
                        {
                            Lang.T("Principal"),
                            Lang.T("Full Ctrl"),
                            Lang.T("Read"),
                            Lang.T("Write"),
                            Lang.T("Enroll"),
                            Lang.T("AutoEnroll")
                        }, aclRows, "2264AA");
                    }
                }
                catch
                {
                    ExportService.AddWordParagraph(tbody, Lang.T("(ACL unavailable — template may not be reachable from this host)"), false, false, 18, "888888", false);
                }
            }
            // Chooses which check IDs count as health checks for this template: one set for
            // built-in templates, another for custom ones. Every other finding for the template
            // goes to the security group.
            HashSet<string> tHealthIds = (!t.IsCustomTemplate ? new HashSet<string> { "TPL-014" } : new HashSet<string>
            {
                "TPL-011",
                "TPL-013"
            });
            // Findings belong to this template when their third element equals the template's
            // display name, ignoring case. They are sorted by SevOrder of the first element, then
            // by the sixth element.
            List<(string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId)> healthFindings = findings.Where<(string, string, string, string, string, string, string, string, string, string, string, string)>(((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f) => {
                return f.Item3.Equals(t.DisplayName, StringComparison.OrdinalIgnoreCase) && tHealthIds.Contains(f.Item7);
            }).OrderBy<(string, string, string, string, string, string, string, string, string, string, string, string), int>(((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f) => {
                return ExportService.SevOrder(f.Item1);
            }).ThenBy<(string, string, string, string, string, string, string, string, string, string, string, string), string>(((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f) => {
                return f.Item6;
            }).ToList();
            // When isActivated is false, only the first finding of each group is kept after
            // sorting. This is applied separately to the health group and to the security group.
            if (!isActivated)
            {
                healthFindings = healthFindings.Take(1).ToList();
            }
            if (healthFindings.Count > 0)
            {
                ExportService.AddWordParagraph(tbody, Lang.T("Health"), true, false, 19, null, false);
                ExportService.AddWordParagraph(tbody, "", false, false, 20, null, false);
                foreach (var finding in healthFindings)
                {
                    AppendFindingBlock(tbody, finding);
                }
                ExportService.AddWordParagraph(tbody, "", false, false, 20, null, false);
            }
            // Uses the same match and sort as the health group with the ID test negated, so each
            // matching finding lands in exactly one of the two groups.
            List<(string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId)> securityFindings = findings.Where<(string, string, string, string, string, string, string, string, string, string, string, string)>(((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f) => {
                return f.Item3.Equals(t.DisplayName, StringComparison.OrdinalIgnoreCase) && !tHealthIds.Contains(f.Item7);
            }).OrderBy<(string, string, string, string, string, string, string, string, string, string, string, string), int>(((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f) => {
                return ExportService.SevOrder(f.Item1);
            }).ThenBy<(string, string, string, string, string, string, string, string, string, string, string, string), string>(((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f) => {
                return f.Item6;
            }).ToList();
            if (!isActivated)
            {
                securityFindings = securityFindings.Take(1).ToList();
            }
            if (securityFindings.Count > 0)
            {
                ExportService.AddWordParagraph(tbody, Lang.T("Security"), true, false, 19, null, false);
                ExportService.AddWordParagraph(tbody, "", false, false, 20, null, false);
                foreach (var finding in securityFindings)
                {
                    AppendFindingBlock(tbody, finding);
                }
                ExportService.AddWordParagraph(tbody, "", false, false, 20, null, false);
            }
            ExportService.AddWordParagraph(tbody, "", false, false, 20, null, false);
        }
    }

    /// <summary>
    /// Holds a relationship ID and tests relationships for an exact, case-sensitive match, so it
    /// can serve as a predicate over HyperlinkRelationship collections.
    /// </summary>
    private sealed class HyperlinkIdMatch
    {
        public string rId;

        internal bool Matches(HyperlinkRelationship r)
        {
            return r.Id == this.rId;
        }
    }

    /// <summary>
    /// Predicate holder that keeps a finding when AppSettings.HasRole accepts its Role for the
    /// stored CA type.
    /// </summary>
    private sealed class CaTypeFilter
    {
        public string caType;

        internal bool Matches((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f)
        {
            return AppSettings.HasRole(f.Role, this.caType);
        }
    }

    /// <summary>
    /// Unlike the HasRole-based filters, this one requires the Role to equal one of the listed
    /// roles exactly, ignoring case. An empty array matches nothing.
    /// </summary>
    private sealed class AddsRoleFilter
    {
        public string[] addsSecRoles;

        internal bool Matches((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f)
        {
            return addsSecRoles.Any<string>(((string r) => {
                return f.Role.Equals(r, StringComparison.OrdinalIgnoreCase);
            }));
        }
    }

    /// <summary>
    /// Applies the same HasRole test as CaTypeFilter, against its own stored caType.
    /// </summary>
    private sealed class CaTypeFindingFilter
    {
        public string caType;

        internal bool Matches((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f)
        {
            return AppSettings.HasRole(f.Role, this.caType);
        }
    }

    private sealed class SatelliteRoleFilter
    {
        public string[] _satRoleArr;

        /// <summary>
        /// A finding passes only if its Role matches any of the satellite roles and its Setting is
        /// not null, empty or whitespace.
        /// </summary>
        internal bool Matches((string Id, string Sev, string Setting, string Role, string Current, string Expected, string CheckId, string KvmCurrent, string KvmExpected, string Source, string NistControl, string AttackId) f)
        {
            return AppSettings.HasAnyRole(f.Role, this._satRoleArr) && !string.IsNullOrWhiteSpace(f.Setting);
        }
    }

    /// <summary>
    /// Looks up how many times the stored template name appears in a CA's publication dictionary.
    /// The dictionary's own key comparer applies, and a missing entry yields zero.
    /// </summary>
    private sealed class TemplatePublicationLookup
    {
        public string tmpl;

        internal int GetCount((string DisplayName, Dictionary<string, int> Pub, int Pass, int Total, int Active) cs)
        {
            if (!cs.Pub.TryGetValue(this.tmpl, out int v))
            {
                return 0;
            }
            return v;
        }

        /// <summary>
        /// Text form of GetCount, so a missing entry gives "0" rather than an empty cell.
        /// </summary>
        internal string GetCountText((string DisplayName, Dictionary<string, int> Pub, int Pass, int Total, int Active) cs)
        {
            if (!cs.Pub.TryGetValue(this.tmpl, out int v))
            {
                return "0";
            }
            return v.ToString();
        }
    }

    private sealed partial class TopologyScope
    {
        /// <summary>
        /// The four concurrent maps are keyed by server name and filled by the Task.Run workers
        /// below, which may run in parallel. ConcurrentDictionary lets those workers write at the
        /// same time without extra locking.
        /// </summary>
        public ConcurrentDictionary<string, string> caConfigMap;

        public ConcurrentDictionary<string, string> ipMap;

        public ConcurrentDictionary<string, string> osMap;

        public ConcurrentDictionary<string, List<string>> cesIisPathsMap;

        public List<CaHealthData> satParents;

        public Graphics g;

        public Font boldFont;

        public StringFormat sf;

        public Font midFont;

        public Font subFont;

        public Pen linePen;

        /// <summary>
        /// Position values read by the topology drawing code, alongside the shared Graphics, fonts,
        /// string format and pen above.
        /// </summary>
        public float rootX0;

        public float rootY;

        public float issuX0;

        public float issuY;

        /// <summary>
        /// A server counts as unconfigured NDES when HasRole finds "NDES" in its role text and
        /// ReadNdesCaConfigAsync stored no CA config for it. The answer is only meaningful after
        /// those reads have finished.
        /// </summary>
        internal bool IsUnconfiguredNdes(ValueTuple<string, string> s)
        {
            return AppSettings.HasRole(s.Item2, "NDES") && !this.caConfigMap.ContainsKey(s.Item1);
        }

        /// <summary>
        /// Resolves the IP and OS name for one server on a pool thread. There is no try/catch here,
        /// so an exception from either call surfaces through the returned task, and osMap is not
        /// written if ResolveIp throws.
        /// </summary>
        internal Task ResolveHostInfoAsync(string srv)
        {
            Action action = delegate
            {
                this.ipMap[srv] = ExportService.ResolveIp(srv);
                this.osMap[srv] = ExportService.GetOsName(srv);
            };
            return Task.Run(action);
        }

        /// <summary>
        /// Collects every non-empty physical path across the server's IIS sites, applications and
        /// virtual directories. The map is written only when at least one path exists. A reported
        /// Error or any exception leaves the server absent from the map.
        /// </summary>
        internal Task CollectIisPathsAsync(string srv)
        {
            Action action = delegate
            {
                try
                {
                    IisService.IisServerInfo iisServerInfo = IisService.GetInfo(srv);
                    if (iisServerInfo.Error != null)
                    {
                        return;
                    }
                    List<string> physicalPaths = iisServerInfo.Sites.SelectMany((IisService.SiteInfo site) => {
                        return site.Apps;
                    }).SelectMany((IisService.AppInfo app) => {
                        return app.VirtualDirs;
                    }).Select((IisService.VDirInfo vd) => {
                        return vd.PhysicalPath;
                    }).Where<string>((string pp) => {
                        return !string.IsNullOrEmpty(pp);
                    }).ToList<string>();
                    if (physicalPaths.Count > 0)
                    {
                        this.cesIisPathsMap[srv] = physicalPaths;
                    }
                }
                catch
                {
                }
            };
            return Task.Run(action);
        }

        /// <summary>
        /// Reads the NDES CA configuration from the server's registry, locally or over remote
        /// registry. Any failure, including a missing key, leaves the server out of caConfigMap,
        /// which IsUnconfiguredNdes then reports as unconfigured.
        /// </summary>
        internal Task ReadNdesCaConfigAsync(string srv)
        {
            Action action = delegate
            {
                try
                {
                    // The machine name, ".", and "localhost" are all treated as this host and read
                    // through the local hive. Any other name goes through OpenRemoteBaseKey with
                    // the 64-bit registry view.
                    bool isLocal = srv.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                    if (!isLocal)
                    {
                        bool isLoopbackName;
                        string name = srv;
                        if (name != null && (name == "." || name == "localhost"))
                        {
                            isLoopbackName = true;
                        }
                        else
                        {
                            isLoopbackName = false;
                        }
                        isLocal = isLoopbackName;
                    }
                    using Microsoft.Win32.RegistryKey baseKey = (isLocal ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, srv, Microsoft.Win32.RegistryView.Registry64));
                    using Microsoft.Win32.RegistryKey mscepKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography\\MSCEP");
                    // CAInfo is preferred and CAConfig is the fallback. The null-conditional chain
                    // yields null when the subkey or both values are missing, and the empty check
                    // then skips the write.
                    string caConfig = mscepKey?.GetValue("CAInfo")?.ToString() ?? mscepKey?.GetValue("CAConfig")?.ToString();
                    if (!string.IsNullOrEmpty(caConfig))
                    {
                        this.caConfigMap[srv] = caConfig;
                    }
                }
                catch
                {
                }
            };
            return Task.Run(action);
        }

        /// <summary>
        /// Returns an empty string for servers whose lookup has not finished or never stored a
        /// value, so callers can print the result without a null check.
        /// </summary>
        internal string GetIp(string s)
        {
            string ip;
            if (!this.ipMap.TryGetValue(s, out ip))
            {
                return "";
            }
            return ip;
        }

        /// <summary>
        /// Same fallback as GetIp: an empty string when osMap has no entry for the server.
        /// </summary>
        internal string GetOs(string s)
        {
            string os;
            if (!this.osMap.TryGetValue(s, out os))
            {
                return "";
            }
            return os;
        }
    }
}
