/*
 * Holds the state objects that MainForm's server risk checks, registry browser and config-file
 * viewer pass to their callbacks. Each nested class carries a few captured fields plus the methods
 * that read them, so every field must be assigned before a method is called. The audit scopes read
 * local groups, Active Directory, schtasks and certutil, then sort members into finding lists
 * keyed by group. The navigation scopes keep one active button or row per list: they restyle the
 * previous one, highlight the new one, then ask the owner form to load the selected server or
 * file. The registry edit scopes stack dialog rows at a running vertical offset and write
 * committed values back into the grid on its UI thread.
 */
using System.DirectoryServices;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class IisPoolMemberScope
    {
        /// <summary>
        /// Lists IIS_IUSRS members and keeps only those found in poolUserMap. Each kept member is
        /// paired with its pool and flagged as a computer account when its bare name ends in '$'.
        /// For example, "CORP\WEB01$" mapped to "AppPool1" yields ("WEB01$", "AppPool1", true).
        /// Members matching neither key are dropped.
        /// </summary>
        internal List<(string Member, string AppPool, bool IsComputerAccount)> hbr()
        {
            List<(string Member, string AppPool, bool IsComputerAccount)> result = [];
            // When the scope's server equals this machine's name (ignoring case), null is passed
            // instead of the name.
            foreach (string member in NetEnumGroupMembers(
                serverCheck.server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? null : serverCheck.server,
                "IIS_IUSRS"))
            {
                // Keeps the text after the last backslash, so "CORP\svc" becomes "svc"; a name
                // without a backslash is used whole.
                var shortName = member.Contains('\\') ? member[(member.LastIndexOf('\\') + 1)..] : member;
                // The bare name is tried first and the full DOMAIN\name second, so a map keyed
                // either way matches; the map's comparer ignores case.
                if (poolUserMap.TryGetValue(shortName, out var pool) || poolUserMap.TryGetValue(member, out pool))
                    result.Add((shortName, pool, shortName.EndsWith("$")));
            }
            return result;
        }
    }

    /// <summary>
    /// Compares an account's bare name with kv.Key, ignoring case; kv.Value is not read.
    /// </summary>
    private sealed class AccountNameMatch
    {
        public KeyValuePair<string, string> kv;

        internal bool MatchesAccount(string m)
        {
            // "CORP\Admin" and "Admin" both reduce to "Admin" before the comparison.
            var shortM = m.Contains('\\') ? m[(m.LastIndexOf('\\') + 1)..] : m;
            return shortM.Equals(kv.Key, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// True for entries absent from the set; case handling follows the comparer the set was built
    /// with.
    /// </summary>
    private sealed class CompliantSetFilter
    {
        public HashSet<string> compliant;

        internal bool IsNotCompliant(string p)
        {
            return !compliant.Contains(p);
        }
    }

    /// <summary>
    /// The two predicates are exact complements for a given port: only the port number is tested,
    /// and the Service element is ignored. With an empty rule list, PortNotAllowedByGpo is true for
    /// every port.
    /// </summary>
    private sealed class GpoFirewallRuleScope
    {
        public List<string> gpoRules;

        internal bool PortNotAllowedByGpo((int Port, string Service) rp)
        {
            return !gpoRules.Any(r => FirewallRuleAllowsPort(r, rp.Port));
        }

        internal bool PortAllowedByGpo((int Port, string Service) rp)
        {
            return gpoRules.Any(r => FirewallRuleAllowsPort(r, rp.Port));
        }
    }

    /// <summary>
    /// Reads the default naming context from RootDSE and searches under that root. It looks for a
    /// user whose sAMAccountName equals accountName and whose memberOf clause targets CN=Domain
    /// Admins in the Users container. Directory errors are not caught here, so they reach the
    /// caller.
    /// </summary>
    private sealed class DomainAdminLookup
    {
        public string accountName;

        internal bool IsDomainAdmin()
        {
            using var root = new DirectoryEntry("LDAP://RootDSE");
            var naming = root.Properties["defaultNamingContext"].Value?.ToString() ?? "";
            using var de = new DirectoryEntry($"LDAP://{naming}");
            // Escapes LDAP filter characters as backslash-hex pairs. Backslash is replaced first,
            // so the backslashes added by the later replacements are not escaped again: "a*(b)"
            // becomes "a\2a\28b\29". A null name becomes empty.
            var safeName = (accountName ?? "").Replace("\\", "\\5c").Replace("*", "\\2a")
                .Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
            using var srch = new DirectorySearcher(de)
            {
                Filter = $"(&(objectClass=user)(sAMAccountName={safeName})(memberOf:1.2.840.113556.1.4.1941:=CN=Domain Admins,CN=Users,{naming}))",
                SizeLimit = 1,
                ServerTimeLimit = TimeSpan.FromSeconds(2),
            };
            // One match is enough, which is why SizeLimit is 1; FindOne returns null when nothing
            // matches.
            return srch.FindOne() != null;
        }
    }

    /// <summary>
    /// Runs schtasks /Query for the task named tn on the scope's server, asking for CSV output
    /// without a header row.
    /// </summary>
    private sealed class ScheduledTaskQuery
    {
        public string tn;
        public ServerCheckScope serverCheck;

        internal (int Code, string[] Output) hca()
        {
            return ProcessHelper.RunProcess("schtasks", ["/Query", "/S", serverCheck.server, "/TN", tn, "/FO", "CSV", "/NH"], 8000);
        }
    }

    /// <summary>
    /// Audits membership of every local group on checkTarget.server against three name sets:
    /// alwaysOk, approvedGroups and approvedMembers.
    /// </summary>
    private sealed class LocalGroupAuditScope
    {
        public string renamedGuest;
        public HashSet<string> approvedGroups;
        public HashSet<string> approvedMembers;
        public HashSet<string> alwaysOk;
        public ServerCheckScope checkTarget;

        /// <summary>
        /// Binds to the renamed guest account through the WinNT provider. Returns true only when
        /// UserFlags reads as an int with the 2 bit clear: 0x201 gives 0x201 &amp; 2 = 0, so true,
        /// while 0x203 gives false. A missing or non-int value also gives false.
        /// </summary>
        internal bool IsRenamedGuestEnabled()
        {
            using var de = new DirectoryEntry($"WinNT://{checkTarget.server}/{renamedGuest},user");
            return de.Properties["UserFlags"].Value is int f && (f & 2) == 0;
        }

        /// <summary>
        /// The suffix fallback scans every approved entry, comparing in both directions. Approved
        /// "Web Admins" matches "CORP\Web Admins", and approved "CORP\Web Admins" matches "Web
        /// Admins".
        /// </summary>
        internal bool IsApprovedGroup(string name)
        {
            // Direct match
            if (approvedGroups.Contains(name)) return true;
            // Domain prefix may be missing from one side — match by bare name after last '\'
            return approvedGroups.Any(g =>
                name.EndsWith("\\" + g, StringComparison.OrdinalIgnoreCase) ||
                g.EndsWith("\\" + name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only the member side is stripped. Approved "svc" matches "CORP\svc", but approved
        /// "CORP\svc" does not match a bare "svc".
        /// </summary>
        internal bool IsApprovedMember(string name)
        {
            if (approvedMembers.Contains(name)) return true;
            if (name.Contains('\\'))
                return approvedMembers.Contains(name[(name.LastIndexOf('\\') + 1)..]);
            return false;
        }

        /// <summary>
        /// Walks every local group and each of its members, placing each member in the first bucket
        /// whose rule (a)–(f) applies. It returns the unknown, IIS computer-account, approved and
        /// Admin Center lists in that order. Each dictionary is keyed by group name ignoring case,
        /// and a group's list exists only once it has a member. When a group's enumeration throws,
        /// the members it already added stay, and the audit moves on to the next group.
        /// </summary>
        internal (Dictionary<string, List<string>>, Dictionary<string, List<string>>, Dictionary<string, List<string>>, Dictionary<string, List<string>>) hcf()
        {
            Dictionary<string, List<string>> unknownFindings = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> iisFindings = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> membersFindings = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> extraAdmins = new(StringComparer.OrdinalIgnoreCase);

            // A null target is used when the checked server is this machine, in the same way as
            // IisPoolMemberScope.
            var targetServer = checkTarget.server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? null : checkTarget.server;
            foreach (var group in NetEnumLocalGroups(targetServer))
            {
                try
                {
                    foreach (var member in NetEnumGroupMembers(targetServer, group))
                    {
                        // The bare form is tested alongside the full name by every rule below, so
                        // "CORP\bob" can match either "CORP\bob" or "bob".
                        var bare = member.Contains('\\') ? member[(member.LastIndexOf('\\') + 1)..] : member;
                        // (a) skip the always-allowed list
                        if (alwaysOk.Contains(member) || alwaysOk.Contains(bare)) continue;

                        // (b) Windows Admin Center CredSSP — every member is recorded
                        if (group.Equals("Windows Admin Center CredSSP", StringComparison.OrdinalIgnoreCase))
                        {
                            // Because this branch comes before the approval checks, approved
                            // members of this group still land in extraAdmins; only alwaysOk names
                            // are exempt. The TryGetValue-or-create idiom allocates the list on
                            // the group's first member.
                            if (!extraAdmins.TryGetValue(group, out var wl)) extraAdmins[group] = wl = [];
                            wl.Add(member);
                            continue;
                        }

                        // (c) computer accounts ($) in IIS_IUSRS not covered by an approved group
                        if (group.Equals("IIS_IUSRS", StringComparison.OrdinalIgnoreCase) && bare.EndsWith("$") && !IsApprovedGroup(member) && !IsApprovedGroup(bare))
                        {
                            // Approved computer accounts fall through to (d). A non-computer
                            // member of IIS_IUSRS continues through (d)–(f) like any other group's
                            // member.
                            if (!iisFindings.TryGetValue(group, out var il)) iisFindings[group] = il = [];
                            il.Add(member);
                            continue;
                        }

                        // (d) member matching an approved group
                        if (IsApprovedGroup(member) || IsApprovedGroup(bare))
                        {
                            // Approved-group matches and individually approved accounts share
                            // membersFindings, so the result does not tell them apart.
                            if (!membersFindings.TryGetValue(group, out var ml)) membersFindings[group] = ml = [];
                            ml.Add(member);
                            continue;
                        }

                        // (e) individually approved account
                        if (IsApprovedMember(member) || IsApprovedMember(bare))
                        {
                            // Reached only when neither the full nor the bare name matched an
                            // approved group.
                            if (!membersFindings.TryGetValue(group, out var el)) membersFindings[group] = el = [];
                            el.Add(member);
                            continue;
                        }

                        // (f) anything else → unknown finding
                        if (!unknownFindings.TryGetValue(group, out var ulist)) unknownFindings[group] = ulist = [];
                        // For example, "CORP\bob" in Administrators that matches no set ends up in
                        // unknownFindings["Administrators"].
                        ulist.Add(member);
                    }
                }
                catch { }
            }
            // The tuple order is unknown, IIS, approved members, then Admin Center members.
            return (unknownFindings, iisFindings, membersFindings, extraAdmins);
        }
    }

    /// <summary>
    /// Matches pool identities by bare name, both as given and with trailing '$' removed, so
    /// "CORP\WEB01$" matches pool account "WEB01".
    /// </summary>
    private sealed class PoolAccountMatch
    {
        public HashSet<string> poolAccounts;

        internal bool IsPoolAccount(string m)
        {
            var lastSep = m.LastIndexOf('\\');
            var bare = lastSep >= 0 ? m[(lastSep + 1)..] : m;
            return poolAccounts.Contains(bare) || poolAccounts.Contains(bare.TrimEnd('$'));
        }
    }

    /// <summary>
    /// Empty names are never reported as missing; any other name absent from the AD set is.
    /// </summary>
    private sealed class AdShortNameFilter
    {
        public HashSet<string> adShortNames;

        internal bool IsMissingFromAd(string n)
        {
            return n.Length > 0 && !adShortNames.Contains(n);
        }
    }

    /// <summary>
    /// Directory.Exists returns false instead of throwing for null, empty, malformed or unreachable
    /// paths.
    /// </summary>
    private sealed class CertSrvPathCheck
    {
        public string capturedCertSrv;

        internal bool CertSrvDirectoryExists()
        {
            return System.IO.Directory.Exists(capturedCertSrv);
        }
    }

    private sealed class IisPoolCheckScope
    {
        public bool fr;
        public string role;
        public Func<string, bool> hco;

        /// <summary>
        /// Picks the French text when fr is set, otherwise the English one.
        /// </summary>
        internal string hcp(string en, string fr2)
        {
            return fr ? fr2 : en;
        }

        /// <summary>
        /// Splits the key on '|' and uses the second part as the app and the third as the pool.
        /// "Site|/app|Pool1" with ["IIS_IUSRS"] gives "'/app' = 'Pool1' (in: IIS_IUSRS)". A key
        /// without '|' shows whole as the app, with an empty pool.
        /// </summary>
        internal string FormatAppPoolEntry(KeyValuePair<string, List<string>> kv)
        {
            var parts = kv.Key.Split('|');
            var appName = parts.Length > 1 ? parts[1] : kv.Key;
            var poolName = parts.Length > 2 ? parts[2] : "";
            return hcp(
                $"'{appName}' = '{poolName}' (in: {string.Join(", ", kv.Value)})",
                $"'{appName}' = '{poolName}' (dans : {string.Join(", ", kv.Value)})");
        }

        /// <summary>
        /// Passes the scope's role as the first argument to AppSettings.HasRole.
        /// </summary>
        internal bool MatchesRole(string r)
        {
            return AppSettings.HasRole(role, r);
        }
    }

    /// <summary>
    /// Adds findings for one CA to the shared local list, stamping each with the CA's server name,
    /// the "Issuing CA" role and the certutil source. hcv reads the CA\CSP registry value through
    /// -getreg. hcw and hcx list RequestIDs of database rows restricted by disposition and template
    /// name.
    /// </summary>
    private sealed class CaCertutilCheckScope
    {
        public List<PkiRiskFinding> local;
        public CaInfo ca;

        internal void AddCertutilFinding(string cat, string sev, string chk, string find, string rec)
        {
            local.Add(new PkiRiskFinding(cat, sev, ca.ServerName, "Issuing CA", chk, find, rec, "certutil"));
        }

        internal (int Code, string[] Output) hcv()
        {
            return ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-getreg", "CA\\CSP"]);
        }

        internal (int Code, string[] Output) hcw()
        {
            return ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-view",
                "-restrict", "Disposition=20,CertificateTemplate=OCSPResponseSigning",
                "-out", "RequestID"]);
        }

        internal (int Code, string[] Output) hcx()
        {
            return ProcessHelper.RunCertutil(["-config", ca.CAConfig, "-view",
                "-restrict", "Disposition=20,CertificateTemplate=EnrollmentAgent",
                "-out", "RequestID"]);
        }
    }

    /// <summary>
    /// Provides predicates over enrollee tuples (principal E plus template flags) and over the
    /// findings already recorded.
    /// </summary>
    private sealed class TemplateEscCheckScope
    {
        public HashSet<string> lowPrivSet;
        public HashSet<string> authEkuOids;
        public List<PkiRiskFinding> findings;
        public Func<string, bool> hcy;
        public Func<(string E, bool Auth, bool Agent, bool SanF, bool NameF, bool EnrollVuln), bool> hcz;
        public Func<(string E, bool Auth, bool Agent, bool SanF, bool NameF, bool EnrollVuln), bool> hda;

        /// <summary>
        /// A principal counts as low-privilege on an exact set hit, or when it ends with any set
        /// entry ignoring case; "CORP\Domain Users" matches the entry "Domain Users".
        /// </summary>
        internal bool IsLowPrivilege(string p)
        {
            return lowPrivSet.Contains(p) || lowPrivSet.Any(lp => p.EndsWith(lp, StringComparison.OrdinalIgnoreCase));
        }

        internal bool IsAuthEku(string o)
        {
            return authEkuOids.Contains(o);
        }

        /// <summary>
        /// Any one of NameF, EnrollVuln or Auth is enough, and only when the principal is also
        /// low-privilege: ("CORP\Domain Users", Auth true, others false) gives true.
        /// </summary>
        internal bool IsLowPrivNameRisk((string E, bool Auth, bool Agent, bool SanF, bool NameF, bool EnrollVuln) a)
        {
            return (a.NameF || a.EnrollVuln || a.Auth) && IsLowPrivilege(a.E);
        }

        /// <summary>
        /// Like IsLowPrivNameRisk, but only SanF or Auth qualify.
        /// </summary>
        internal bool IsLowPrivSanRisk((string E, bool Auth, bool Agent, bool SanF, bool NameF, bool EnrollVuln) a)
        {
            return (a.SanF || a.Auth) && IsLowPrivilege(a.E);
        }

        /// <summary>
        /// Tests the CheckName of every finding recorded so far, ignoring case.
        /// </summary>
        internal bool HasFindingWithPrefix(string prefix)
        {
            return findings.Any(f => f.CheckName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Disjoint-set over template indices, in which an index is a root when parent[i] == i. The
    /// caller must fill parent so that each index starts as its own root.
    /// </summary>
    private sealed class TemplateUnionFind
    {
        public int[] parent;

        internal int FindRoot(int x)
        {
            // Path halving points each visited node at its grandparent. With parent [0,0,1],
            // FindRoot(2) sets parent[2] = 0 and returns 0.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }

        internal void UnionSets(int x, int y)
        {
            // Attaches x's root under y's root; when both are already in one set, the root points
            // to itself and nothing changes.
            parent[FindRoot(x)] = FindRoot(y);
        }

        internal (CertificateTemplate Template, int Rep) hdm(CertificateTemplate t, int idx)
        {
            // Pairs a template with its set's root, so templates can be grouped by representative.
            return (t, FindRoot(idx));
        }
    }

    /// <summary>
    /// Keeps a single highlighted server button in the registry list. The previous button gets its
    /// normal colour back, and child controls are set transparent so the panel colour shows
    /// through. btn.Tag must hold a (role, server) string tuple, or the unboxing cast throws. The
    /// registry load is started and not awaited.
    /// </summary>
    private sealed class RegistryServerNav
    {
        public Panel activeRegBtn;
        public MainForm owner;

        internal void SelectRegistryServer(Panel btn)
        {
            if (activeRegBtn != null)
            {
                activeRegBtn.BackColor = owner._userSettings.DarkMode ? DkNav : ClrBtnBlue;
                foreach (Control child in activeRegBtn.Controls)
                    child.BackColor = Color.Transparent;
            }
            btn.BackColor = owner._userSettings.DarkMode ? DkNavAct : Color.FromArgb(21, 60, 110);
            foreach (Control child in btn.Controls)
                child.BackColor = Color.Transparent;
            activeRegBtn = btn;
            var (role, server2) = ((string, string))btn.Tag;
            owner.LoadRegistryForServerAsync(role, server2);
        }
    }

    /// <summary>
    /// Wires the panel and both of its labels to the same selection, so a click anywhere on the
    /// button selects the server.
    /// </summary>
    private sealed class RegistryServerButtonScope
    {
        public Panel btn;
        public RegistryServerNav registryServerNav;

        internal void Btn_Click(object? s, EventArgs e)
        {
            registryServerNav.SelectRegistryServer(btn);
        }

        internal void Lbl_Click(object? s, EventArgs e)
        {
            registryServerNav.SelectRegistryServer(btn);
        }

        internal void LblRole_Click(object? s, EventArgs e)
        {
            registryServerNav.SelectRegistryServer(btn);
        }
    }

    /// <summary>
    /// Follows the same pattern as RegistryServerNav but with its own active button, so the
    /// registry and config lists keep separate highlights.
    /// </summary>
    private sealed class ConfigServerNav
    {
        public Panel activeCfgBtn;
        public MainForm owner;

        internal void SelectConfigServer(Panel btn)
        {
            if (activeCfgBtn != null)
            {
                activeCfgBtn.BackColor = owner._userSettings.DarkMode ? DkNav : ClrBtnBlue;
                foreach (Control child in activeCfgBtn.Controls) child.BackColor = Color.Transparent;
            }
            btn.BackColor = owner._userSettings.DarkMode ? DkNavAct : Color.FromArgb(21, 60, 110);
            foreach (Control child in btn.Controls) child.BackColor = Color.Transparent;
            activeCfgBtn = btn;
            var (role, server2) = ((string, string))btn.Tag!;
            owner.ShowServerConfigFiles(role, server2);
        }
    }

    /// <summary>
    /// Routes clicks on the panel or either label to the same config-server selection.
    /// </summary>
    private sealed class ConfigServerButtonScope
    {
        public Panel btn;
        public ConfigServerNav configServerNav;

        internal void Btn_Click(object? s, EventArgs e)
        {
            configServerNav.SelectConfigServer(btn);
        }

        internal void Lbl_Click(object? s, EventArgs e)
        {
            configServerNav.SelectConfigServer(btn);
        }

        internal void LblRole_Click(object? s, EventArgs e)
        {
            configServerNav.SelectConfigServer(btn);
        }
    }

    /// <summary>
    /// Collects config files for one server through its administrative share. activeRow and
    /// activeLbl hold the highlighted file row, shared by every vn row.
    /// </summary>
    private sealed class ServerConfigFilesScope
    {
        public string server;
        public List<(string Desc, string Path)> files;
        public MainForm owner;
        public string role;
        public Panel activeRow;
        public Label activeLbl;

        internal string ToAdminShare(string localPath)
        {
            // Expects a drive-letter path: "C:\Logs\a.txt" on SRV1 becomes "\\SRV1\C$\Logs\a.txt".
            // A path shorter than two characters throws.
            return $@"\\{server}\{localPath[0]}${localPath[2..]}";
        }

        internal void AddFile(string desc, string local)
        {
            // A file is added only if it exists; File.Exists returns false on access errors, so
            // this path never prompts for credentials.
            string unc = ToAdminShare(local);
            if (File.Exists(unc)) files.Add((desc, unc));
        }

        internal void AddFiles(string local, string pattern)
        {
            string unc = ToAdminShare(local);
            try
            {
                // GetFiles returns its whole array before any file is added, so a failure adds
                // nothing. Files are added sorted by full path.
                foreach (string f in Directory.GetFiles(unc, pattern).OrderBy(f => f))
                    files.Add((Path.GetFileName(f), f));
            }
            catch (Exception ex) when (IsAuthError(ex))
            {
                // Retries once, and only when the credential prompt succeeds; a failure on retry
                // is ignored.
                if (owner.PromptServerCredentials(server, role))
                {
                    // Retry with session-established credentials
                    try { foreach (string f in Directory.GetFiles(unc, pattern).OrderBy(f => f)) files.Add((Path.GetFileName(f), f)); }
                    catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// One file row in the config list; clicks on the row or on either label select it.
    /// </summary>
    private sealed class vn
    {
        public string path;
        public Panel row;
        public Label lblDesc;
        public ServerConfigFilesScope serverConfigFiles;

        internal void SelectFile()
        {
            // The previously selected row, tracked in the shared scope, goes back to a transparent
            // background and a regular font before this row is highlighted.
            if (serverConfigFiles.activeRow != null)
            {
                serverConfigFiles.activeRow.BackColor = Color.Transparent;
                serverConfigFiles.activeLbl.Font = new Font("Segoe UI", 9f);
            }
            row.BackColor = serverConfigFiles.owner._userSettings.DarkMode ? DkNavAct : Color.FromArgb(210, 225, 250);
            lblDesc.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            serverConfigFiles.activeRow = row;
            serverConfigFiles.activeLbl = lblDesc;
            serverConfigFiles.owner.ShowConfigFileContent(path);
        }

        internal void Row_Click(object? s, EventArgs e) => SelectFile();

        internal void LblDesc_Click(object? s, EventArgs e)
        {
            SelectFile();
        }

        internal void LblPath_Click(object? s, EventArgs e)
        {
            SelectFile();
        }
    }

    /// <summary>
    /// Loads registry subtrees from a server's HKLM for each base path.
    /// </summary>
    private sealed class RegistryTreeLoadScope
    {
        public string role;
        public string server;
        public string[] basePaths;

        internal bool Has(string r)
        {
            return AppSettings.HasRole(role, r);
        }

        /// <summary>
        /// Returns built trees for the base paths that exist; missing keys and per-path errors are
        /// skipped. When the remote connection itself fails, it returns an empty list, the message,
        /// and whether the error was an authentication failure.
        /// </summary>
        internal (List<TreeNode> Nodes, string Error, bool IsAuth) hfa()
        {
            try
            {
                var trees = new List<TreeNode>();
                using var remoteKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
                foreach (var basePath in basePaths)
                {
                    try
                    {
                        using var sub = remoteKey.OpenSubKey(basePath);
                        if (sub == null) continue;
                        // The tree label is the last path segment: "SOFTWARE\Vendor\App" gives
                        // "App".
                        string label = basePath.Split('\\').Last();
                        trees.Add(BuildRegistryTree(sub, label, server, basePath, 0));
                    }
                    catch { }
                }
                return (trees, "", false);
            }
            catch (Exception ex) when (IsAuthError(ex))
            {
                return ([], ex.Message, true);
            }
            catch (Exception ex)
            {
                return ([], ex.Message, false);
            }
        }
    }

    private sealed class RegistryKeyValuesRead
    {
        public string server;
        public string keyPath;

        /// <summary>
        /// Reads every value of one remote HKLM key, sorted by name, as name, kind and formatted
        /// text. A missing key gives an empty list; errors while opening the remote hive reach the
        /// caller.
        /// </summary>
        internal List<(string Name, string Type, string Value)> hff()
        {
            List<(string Name, string Type, string Value)> outRows = [];
            using var root = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
            using var sub = root.OpenSubKey(keyPath);
            if (sub == null) { return outRows; }

            foreach (var vn in sub.GetValueNames().OrderBy(n => n))
            {
                var vRaw = sub.GetValue(vn);
                var vType = sub.GetValueKind(vn);
                // The unnamed default value has an empty name, so it is shown as "(Default)".
                outRows.Add((string.IsNullOrEmpty(vn) ? "(Default)" : vn, vType.ToString(), FormatRegistryValue(vRaw, vType)));
            }
            return outRows;
        }
    }

    private sealed class RegistryValueEditScope
    {
        public Form dlg;
        public int cy;
        public DataGridViewRow row;
        public MainForm owner;
        public string rawName;

        /// <summary>
        /// Places the label at x=16 and the value at x=130 on row cy, then moves down 22 pixels, so
        /// calls stack rows in order.
        /// </summary>
        internal void AddInfoRow(string lbl, string val, bool bold = false)
        {
            dlg.Controls.Add(new Label { Text = lbl, Location = new Point(16, cy), AutoSize = true, ForeColor = Color.FromArgb(90, 90, 120) });
            dlg.Controls.Add(new Label { Text = val, Location = new Point(130, cy), Size = new Size(390, 18), Font = new Font("Segoe UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = Color.FromArgb(20, 20, 40) });
            cy += 22;
        }

        internal void BtnCancel_Click(object? s, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it with that result.
            dlg.DialogResult = DialogResult.Cancel;
        }

        internal void BtnCommit_Click(object? s, EventArgs e)
        {
            dlg.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Writes through the row's own grid, or through the owner's registry grid when the row is
        /// detached. It does nothing if no grid is left or the grid is disposed, and marshals to
        /// the grid's UI thread with BeginInvoke when needed.
        /// </summary>
        internal void UpdateRowAfterCommit(string newType, string newFormatted)
        {
            var apply = new RegistryValueRowUpdate { registryValueEdit = this, newType = newType, newFormatted = newFormatted };
            apply.grid = row.DataGridView ?? owner._lvRegistryValues;
            if (apply.grid == null || apply.grid.IsDisposed) return;
            if (apply.grid.InvokeRequired)
            {
                apply.grid.BeginInvoke(new Action(apply.ApplyRowUpdate));
                return;
            }
            apply.ApplyRowUpdate();
        }
    }

    private sealed class RegistryValueRowUpdate
    {
        public DataGridView grid;
        public string newType;
        public string newFormatted;
        public RegistryValueEditScope registryValueEdit;

        internal void ApplyRowUpdate()
        {
            try
            {
                // A detached row means the grid was refilled, so the row is found again by an
                // ordinal match of its RegName cell with the raw value name.
                var r = registryValueEdit.row.DataGridView == null ? grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => string.Equals(x.Cells["RegName"].Value?.ToString(), registryValueEdit.rawName, StringComparison.Ordinal)) : registryValueEdit.row;
                if (r == null) return;
                r.Cells["RegType"].Value = newType;
                r.Cells["RegValue"].Value = newFormatted;
                // Expand row height for multi-line MultiString values
                if (newType == "MultiString")
                {
                    // Row height grows with the line count: "a\nb\nc" gives 3 lines, so 3 * 19 + 6
                    // = 63 pixels. A single line keeps the current height.
                    int lines = newFormatted.Count(c => c == '\n') + 1;
                    if (lines > 1) r.Height = lines * 19 + 6;
                }
                grid.InvalidateRow(r.Index);
            }
            catch (Exception ex) { AppLogger.Error("Registry row apply failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Same dialog logic as RegistryValueEditScope, but it falls back to capturedGrid and applies
    /// updates through RegistryRowUpdate.
    /// </summary>
    private sealed class InlineRegistryEditScope
    {
        public Form dlg;
        public int cy;
        public DataGridViewRow row;
        public DataGridView capturedGrid;
        public string rawName;

        internal void AddInfoRow(string lbl, string val, bool bold = false)
        {
            dlg.Controls.Add(new Label { Text = lbl, Location = new Point(16, cy), AutoSize = true, ForeColor = Color.FromArgb(90, 90, 120) });
            dlg.Controls.Add(new Label { Text = val, Location = new Point(130, cy), Size = new Size(390, 18), Font = new Font("Segoe UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = Color.FromArgb(20, 20, 40) });
            cy += 22;
        }

        internal void BtnCancel_Click(object? s, EventArgs e)
        {
            dlg.DialogResult = DialogResult.Cancel;
        }

        internal void BtnCommit_Click(object? s, EventArgs e)
        {
            dlg.DialogResult = DialogResult.OK;
        }

        internal void UpdateRowAfterCommit(string newType, string newFormatted)
        {
            var apply = new RegistryRowUpdate { inlineRegistryEdit = this, newType = newType, newFormatted = newFormatted };
            // The row's grid is preferred; capturedGrid is used only when the row is no longer
            // attached to a grid.
            apply.grid = row.DataGridView ?? capturedGrid;
            if (apply.grid == null || apply.grid.IsDisposed) return;
            if (apply.grid.InvokeRequired)
            {
                apply.grid.BeginInvoke(new Action(apply.ApplyRowUpdate));
                return;
            }
            apply.ApplyRowUpdate();
        }
    }

    private sealed partial class RegistryRowUpdate
    {
        /// <summary>
        /// The grid picked by UpdateRowAfterCommit, on whose UI thread the update runs.
        /// </summary>
        public DataGridView grid;
        public string newType;
        public string newFormatted;
        public InlineRegistryEditScope inlineRegistryEdit;
    }
}

public partial class MainForm
{
    private sealed partial class IisPoolMemberScope
    {
        /// <summary>
        /// Supplies the server whose IIS_IUSRS members hbr enumerates.
        /// </summary>
        public ServerCheckScope serverCheck;
        /// <summary>App pool identity (bare or DOMAIN\name) to its pool name.</summary>
        public Dictionary<string, string> poolUserMap = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The server a group of security checks runs against.</summary>
    private sealed partial class ServerCheckScope
    {
        /// <summary>
        /// Compared with Environment.MachineName, ignoring case, to decide whether a null local
        /// target is used.
        /// </summary>
        public string server;
    }
}
