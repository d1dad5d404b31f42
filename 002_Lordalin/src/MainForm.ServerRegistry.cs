/*
 * Fills a registry tree view and its status line with one server's registry preview. Saved offline
 * collection data takes precedence: when it exists, a tree is built from the recorded key paths
 * and values and no live query runs. Otherwise base registry paths are chosen from the server's
 * role, with DB servers keyed by their stored engine type. The remote registry is queried on a
 * background thread, with one retry after prompting for credentials when the first attempt fails
 * with an authentication error. Every outcome, including errors, ends with a status message
 * through ShowRegistryPath.
 */
using AppSettingsClass = Lordalin.Models.AppSettings;
using RemoteRegistryClass = Lordalin.Services.RemoteRegistryService;

namespace Lordalin
{

    #region Main Form

    public partial class MainForm : Form
    {
        private sealed partial class InventoryViewState
        {
            /// <summary>
            /// Clears the previous view first, then takes one of two branches, offline or live,
            /// each of which returns on its own.
            /// </summary>
            private async Task LoadOfflinePreviewAsync(string server, string role)
            {
                // Any casing of "CAs" is stored as "CA". The role switch further down still reads
                // the unmodified role, so it lists "CAs" as its own case.
                inlineRegRole = role.Equals("CAs", StringComparison.OrdinalIgnoreCase) ? "CA" : role;
                // Clearing before either branch keeps another server's keys and values from
                // staying on screen when this load fails or returns early.
                tvRegKeys.Nodes.Clear();
                dgvRegValues.Rows.Clear();

                // A non-null result means the live registry is never contacted for this call, even
                // when the collection holds no registry data.
                var offlineData = assessmentPage.ffp.GetOfflineCollectionData(server);
                if (offlineData != null)
                {
                    // An empty collection timestamp is shown as "unknown".
                    string ts = string.IsNullOrEmpty(offlineData.CollectedAt)
                        ? "unknown" : offlineData.CollectedAt;
                    ShowRegistryPath(
                        $"  \\\\{server} — Offline Collection (last collected: {ts})", null);

                    // Load from offline collection file
                    var allPaths = offlineData.RegExists
                        .Concat(offlineData.RegDWords.Keys.Select(k => k))
                        .Concat(offlineData.RegStrings.Keys.Select(k => k))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Sort alphabetically
                    var sorted = allPaths
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Only reached when all three collections are empty, because a single entry
                    // from any of them puts a path in the list.
                    if (sorted.Count == 0)
                    {
                        tvRegKeys.Nodes.Add(new TreeNode("(No registry data in this collection)")
                        {
                            ForeColor = Color.FromArgb(140, 100, 20),
                            NodeFont  = new Font(tvRegKeys.Font, FontStyle.Italic)
                        });
                    }
                    else
                    {
                        // BeginUpdate stops the tree from redrawing while nodes are added, and
                        // EndUpdate further down redraws it once.
                        tvRegKeys.BeginUpdate();

                        // Group into a virtual root labeled with the server name
                        var serverNode = new TreeNode(server + "  (Offline Collection)")
                        {
                            ForeColor = Color.FromArgb(30, 60, 120),
                            NodeFont  = new Font(tvRegKeys.Font, FontStyle.Bold),
                            Tag       = $"offline-root:{server}"
                        };

                        foreach (var path in sorted)
                        {
                            // Shows only the last path segment, so
                            // "SYSTEM\CurrentControlSet\Services\CertSvc" displays as "CertSvc". A
                            // path with no backslash is shown whole.
                            string display = path.Contains('\\')
                                ? path[(path.LastIndexOf('\\') + 1)..]
                                : path;

                            // The tag keeps the full path behind an "offline:" prefix, because the
                            // text shows only the last segment.
                            var node = new TreeNode(display)
                            {
                                Tag = "offline:" + path
                            };

                            // Pre-populate child value entries in the tree
                            foreach (var kvp in offlineData.RegDWords)
                            {
                                // Adding "#" stops "Services\Foo" from matching
                                // "Services\FooBar#x". This prefix test is case-sensitive, unlike
                                // the case-insensitive de-duplication above.
                                if (!kvp.Key.StartsWith(path + "#")) continue;
                                // The value name is everything after the first '#' in the key.
                                string vName = kvp.Key[(kvp.Key.IndexOf('#') + 1)..];
                                int    vVal  = kvp.Value;
                                // X8 pads to eight hex digits, so 2 becomes "0x00000002 (2)" and
                                // -1 becomes "0xFFFFFFFF (-1)".
                                node.Nodes.Add(new TreeNode(
                                    $"{vName} = 0x{vVal:X8} ({vVal})")
                                { ForeColor = Color.FromArgb(80, 80, 80) });
                            }
                            foreach (var kvp in offlineData.RegStrings)
                            {
                                if (!kvp.Key.StartsWith(path + "#")) continue;
                                string vName = kvp.Key[(kvp.Key.IndexOf('#') + 1)..];
                                // Strings longer than 80 characters are cut to 80 and followed by
                                // an ellipsis.
                                string vData = kvp.Value.Length > 80
                                    ? kvp.Value[..80] + "…" : kvp.Value;
                                node.Nodes.Add(new TreeNode($"{vName} = \"{vData}\"")
                                { ForeColor = Color.FromArgb(80, 80, 80) });
                            }

                            // Dictionary keys are also in the path list, so a node is kept only if
                            // it has value children or appears in RegExists. Example: with
                            // RegExists ["A\B"] and RegDWords {"A\B#Start": 2}, the node "B" gets
                            // the child "Start = 0x00000002 (2)". The entry "A\B#Start" has no
                            // children and is not in RegExists, so it is dropped.
                            if (node.Nodes.Count > 0 || offlineData.RegExists.Contains(path))
                                serverNode.Nodes.Add(node);
                        }

                        tvRegKeys.Nodes.Add(serverNode);
                        // Only the server root is expanded, which leaves each key's values
                        // collapsed.
                        serverNode.Expand();
                        tvRegKeys.EndUpdate();

                        // This is the only await in the offline branch, so it hands control back
                        // to the caller after the tree is built. The empty-collection path returns
                        // without awaiting anything.
                        await Task.Yield();
                    }
                    return;
                }

                // Determine which paths to try based on the selected role
                string[] registryBasePaths;
                // A DB role is checked before the role switch, and its path list depends on the
                // engine type saved for this server. An unrecognised or unset engine gives an
                // empty list, which leads to the message below.
                if (AppSettingsClass.HasRole(role, "DB"))
                {
                    string dbEngine = AppSettingsClass.LoadPkiServerDbType(server);
                    registryBasePaths = dbEngine switch
                    {
                        "SQLServer" => new[]
                        {
                            @"SOFTWARE\Microsoft\Microsoft SQL Server",
                            @"SOFTWARE\Microsoft\MSSQLServer",
                            @"SYSTEM\CurrentControlSet\Services\MSSQLSERVER",
                            @"SYSTEM\CurrentControlSet\Services\MSSQL$SQLEXPRESS",
                            @"SYSTEM\CurrentControlSet\Services\SQLWriter",
                            @"SYSTEM\CurrentControlSet\Services\SQLBrowser",
                        },
                        "MySQL" => new[]
                        {
                            @"SOFTWARE\MySQL AB",
                            @"SOFTWARE\MariaDB",
                            @"SOFTWARE\WOW6432Node\MySQL AB",
                            @"SOFTWARE\WOW6432Node\MariaDB",
                        },
                        "PostgreSQL" => new[]
                        {
                            @"SOFTWARE\PostgreSQL\Installations",
                            @"SOFTWARE\PostgreSQL International\PostgreSQL",
                            @"SOFTWARE\WOW6432Node\PostgreSQL\Installations",
                        },
                        _ => Array.Empty<string>()
                    };
                }
                else
                switch (role)
                {
                    // Every CA variant shares the single CertSvc service key.
                    case "CA":
                    case "CAs":
                    case "Issuing CA":
                    case "Policy CA":
                    case "Root CA":
                    case "Enterprise Root CA":
                        registryBasePaths = new[]
                        {
                            @"SYSTEM\CurrentControlSet\Services\CertSvc",
                        };
                        break;
                    // CDP and CEWS read only the IIS service and install keys. NDES and CEPS add
                    // their own Cryptography key in front of the same two IIS keys.
                    case "CDP":
                        registryBasePaths = new[]
                        {
                            @"SYSTEM\CurrentControlSet\Services\W3SVC",
                            @"SOFTWARE\Microsoft\InetStp",
                        };
                        break;
                    case "HV":
                        registryBasePaths = new[]
                        {
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization",
                            @"SYSTEM\CurrentControlSet\Services\vmms",
                            @"SYSTEM\CurrentControlSet\Services\vmcompute",
                            @"SYSTEM\CurrentControlSet\Services\hvservice",
                            @"SYSTEM\CurrentControlSet\Services\vmswitchmp",
                            @"SYSTEM\CurrentControlSet\Services\vmswitch",
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\GuestCommunicationServices",
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\Replication",
                        };
                        break;
                    case "NDES":
                        registryBasePaths = new[]
                        {
                            @"SOFTWARE\Microsoft\Cryptography\MSCEP",
                            @"SYSTEM\CurrentControlSet\Services\W3SVC",
                            @"SOFTWARE\Microsoft\InetStp",
                        };
                        break;
                    case "CEPS":
                        registryBasePaths = new[]
                        {
                            @"SOFTWARE\Microsoft\Cryptography\PolicyServers",
                            @"SYSTEM\CurrentControlSet\Services\W3SVC",
                            @"SOFTWARE\Microsoft\InetStp",
                        };
                        break;
                    case "CEWS":
                        registryBasePaths = new[]
                        {
                            @"SYSTEM\CurrentControlSet\Services\W3SVC",
                            @"SOFTWARE\Microsoft\InetStp",
                        };
                        break;
                    // Any other role gets no paths, so it stops at the informational message
                    // below.
                    default:
                        registryBasePaths = Array.Empty<string>();
                        break;
                }

                // No paths defined for this role → show info message and exit
                if (registryBasePaths.Length == 0)
                {
                    // The "engine not set" wording is used only when the role is exactly "DB".
                    // Other roles that HasRole treats as DB get the generic message.
                    string roleMsg = role == "DB"
                        ? $"  \\\\{server}  —  DB engine not set. Edit the server in App Settings → PKI Servers."
                        : $"  \\\\{server}  —  No registry paths defined for role '{role}'.";
                    ShowRegistryPath(roleMsg, null);
                    return;
                }

                // Shown before the query starts, so the status line has text while the background
                // call runs.
                ShowRegistryPath($"  Connecting to \\\\{server}…", null);

                try
                {
                    // The remote calls run on the thread pool, which keeps the form responsive.
                    // Deciding whether authentication is needed is done inside the same task.
                    var (nodes, error, needsAuth) = await Task.Run(() =>
                    {
                        var (n, e) = RemoteRegistryClass.GetRegistryNodesForPaths(server, registryBasePaths);
                        // Credentials are requested only when nothing came back and the error text
                        // is classified as an authentication failure. Partial results never
                        // trigger a prompt.
                        bool auth = n.Count == 0
                            && !string.IsNullOrEmpty(e)
                            && RemoteRegistryClass.IsAuthenticationError(e);
                        return (n, e, auth);
                    });

                    if (needsAuth)
                    {
                        // A false return means the prompt was cancelled and no retry is made. The
                        // retry is attempted once, and a second failure falls through to the
                        // empty-result message.
                        if (!assessmentPage.ffp.PromptServerCredentials(server, role))
                        {
                            ShowRegistryPath($"  \\\\{server} — Authentication cancelled.", null);
                            return;
                        }
                        (nodes, error) = await Task.Run(() =>
                            RemoteRegistryClass.GetRegistryNodesForPaths(server, registryBasePaths));
                    }

                    // An empty result shows the error text when there is one, or otherwise a plain
                    // "no matching keys" message.
                    if (nodes.Count == 0)
                    {
                        ShowRegistryPath(string.IsNullOrEmpty(error)
                            ? $"  \\\\{server} — No matching registry keys found."
                            : $"  \\\\{server} — {error}", null);
                        return;
                    }

                    tvRegKeys.BeginUpdate();
                    foreach (var node in nodes)
                        tvRegKeys.Nodes.Add(node);
                    tvRegKeys.EndUpdate();
                    // Only the first top-level node is expanded, and the count check avoids an
                    // index error.
                    if (tvRegKeys.Nodes.Count > 0) tvRegKeys.Nodes[0].Expand();
                    ShowRegistryPath($"  \\\\{server}\\HKLM  —  select a key to view values", null);
                }
                catch (Exception ex)
                {
                    // Exceptions thrown inside Task.Run are rethrown at the await and end up here,
                    // so the message covers failures from the query as well as from filling the
                    // tree.
                    ShowRegistryPath($"  \\\\{server} — Error: {ex.Message}", null);
                }
            }
        }
    }
    #endregion

}
