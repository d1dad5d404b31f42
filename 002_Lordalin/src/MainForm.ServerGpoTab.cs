/*
 * Builds the server-detail area of the inventory view. PopulateServerGpoTab renders one coloured
 * card per applied GPO, taking its data from an offline collection, from live collections, or from
 * a background LDAP fetch. Each card flags cross-GPO value conflicts, ADCS-role settings with no
 * matching PKI role, and consumer-only Windows components. The sub-nav handlers switch the visible
 * content panel, register a refresh callback on the owning form, and load a tab only when the
 * active server differs from the one its *LoadedFor field remembers. gpoLoadedFor, gpoFetchPending
 * and gpoFetchNoResult let the background fetch re-render only the server still on screen.
 * ShowFileFlyout lists the folders and files under an IIS physical path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;

#nullable disable
#pragma warning disable WFO1001, WFO1002

namespace Lordalin
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        private sealed partial class InventoryViewState
        {
            #region Active Server Detail — Sub-Nav, GPO Panel, File Flyout

            /// <summary>Builds the applied-GPO card stack for one server in the GPO panel. Reads offline
            /// collections first, then live collections, and otherwise fetches the applied GPOs from
            /// Active Directory in the background.</summary>
            internal void PopulateServerGpoTab(string server)
            {
                // Layout is suspended while the old cards are cleared and new ones are added. Each
                // return path below calls ResumeLayout before leaving, so any new exit needs to do
                // the same.
                scrollGpo.SuspendLayout();
                scrollGpo.Controls.Clear();
                // The dark background is only set here when dark mode is on. In light mode the
                // panel keeps whatever BackColor it already has.
                if (assessmentPage.ffp._userSettings.DarkMode)
                    scrollGpo.BackColor = DkBg;

                var fntNote = new Font("Segoe UI", 8.5f, FontStyle.Italic);

                // y is the running top edge for the next control, and each header, card and legend
                // advances it.
                int y = 12;

                // Match the card width to the panel's content width minus the scrollbar gutter.
                const int minCardW = 300;
                // For example, a client width of 600 gives 572-pixel cards, while a width of 250
                // is clamped up to the 300 minimum.
                int cardW = Math.Max(minCardW, scrollGpo.ClientSize.Width - 28);

                // Collect applied GPOs: offline collection first, then live collections.
                var gpos = new List<AppliedGpoEntry>();
                string collectedAt = null;
                // Offline data takes priority even when its AppliedGpos list is empty. In that
                // case the live sources are never consulted, and the offline "no data captured"
                // message is shown instead.
                var offlineData = assessmentPage.ffp.GetOfflineCollectionData(server);
                if (offlineData != null)
                {
                    gpos = offlineData.AppliedGpos;
                    // A missing or empty timestamp is shown as "unknown" in the empty-offline
                    // message.
                    collectedAt = string.IsNullOrEmpty(offlineData.CollectedAt) ? "unknown" : offlineData.CollectedAt;
                }
                else
                {
                    // Freshly built collections are tried first, then the _liveServerCollections
                    // cache. An entry is used only if its AppliedGpos list is non-empty, otherwise
                    // gpos stays as the empty list.
                    var liveCollections = assessmentPage.ffp.BuildServerCollections();
                    if (liveCollections != null && liveCollections.TryGetValue(server, out var ld)
                        && ld.AppliedGpos.Count > 0)
                        gpos = ld.AppliedGpos;
                    else if (assessmentPage.ffp._liveServerCollections.TryGetValue(server, out var cached)
                        && cached.AppliedGpos.Count > 0)
                        gpos = cached.AppliedGpos;
                }

                // With no GPOs there are three outcomes: show the offline message, show the
                // remembered no-result message, or show a placeholder and start an LDAP fetch.
                if (gpos.Count == 0)
                {
                    if (offlineData != null)
                    {
                        scrollGpo.Controls.Add(new Label
                        {
                            Text = $"No GPO data captured in this offline collection (last collected: {collectedAt}).\r\n\r\n" +
                                   "Re-run the collector to refresh the applied-GPO list.",
                            AutoSize = true, Location = new Point(14, y),
                            Font = fntNote, ForeColor = Color.FromArgb(120, 120, 140)
                        });
                        scrollGpo.ResumeLayout();
                        return;
                    }

                    // gpoFetchNoResult remembers servers whose LDAP fetch returned null or
                    // nothing. Re-rendering such a server shows this message instead of starting
                    // another fetch.
                    if (gpoFetchNoResult.Contains(server))
                    {
                        scrollGpo.Controls.Add(new Label
                        {
                            Text = "No GPO data available for this server.\r\n\r\n" +
                                   "Collect server data using the Collector or import a .lordalinpkg file to populate the applied GPO list.",
                            AutoSize = true, Location = new Point(14, y),
                            Font = fntNote, ForeColor = Color.FromArgb(120, 120, 140)
                        });
                        scrollGpo.ResumeLayout();
                        return;
                    }

                    // Fetch applied GPOs from Active Directory asynchronously.
                    scrollGpo.Controls.Add(new Label
                    {
                        Text = "Fetching GPO data from Active Directory…",
                        AutoSize = true, Location = new Point(14, y),
                        Font = fntNote, ForeColor = Color.FromArgb(80, 120, 180)
                    });
                    // Layout is resumed before the fetch is queued, so the placeholder label
                    // appears at once.
                    scrollGpo.ResumeLayout();

                    // gpoFetchPending stops a second concurrent fetch for the same server when the
                    // tab is rebuilt while one is still running. The placeholder is shown again,
                    // but no new task starts.
                    if (!gpoFetchPending.Contains(server))
                    {
                        gpoFetchPending.Add(server);
                        var capturedServer = server;
                        // The LDAP query runs on a thread-pool thread. BeginInvoke marshals the
                        // result back to the form's UI thread, so the pending and no-result sets
                        // and the live cache are only touched there.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            var fetched = Services.GpoService.GetAppliedGposViaLdap(capturedServer);
                            assessmentPage.ffp.BeginInvoke(() =>
                            {
                                gpoFetchPending.Remove(capturedServer);
                                // Fetched entries are sorted in place by ascending Order before
                                // they are cached or rendered.
                                if (fetched is { Count: > 0 })
                                    fetched.Sort((a, b) => a.Order.CompareTo(b.Order));

                                // Both a null and an empty result count as "no result" and are
                                // remembered, so later visits to this server skip the fetch.
                                if (fetched == null || fetched.Count == 0)
                                {
                                    gpoFetchNoResult.Add(capturedServer);
                                    // A re-render happens only if the GPO tab still shows this
                                    // server. Otherwise the outcome is just recorded for the next
                                    // visit.
                                    if (gpoLoadedFor == capturedServer)
                                        PopulateServerGpoTab(capturedServer); // will take the gpoFetchNoResult branch
                                    return;
                                }

                                // Backfill the live cache for any other consumer that reads AppliedGpos.
                                if (assessmentPage.ffp._liveServerCollections.TryGetValue(capturedServer, out var lc))
                                    lc.AppliedGpos = fetched;
                                else
                                    lc = new ServerCollectionData { AppliedGpos = fetched };
                                // Writing the entry back is what stores a newly created
                                // ServerCollectionData. The next render then finds it through the
                                // cache branch above.
                                assessmentPage.ffp._liveServerCollections[capturedServer] = lc;

                                if (gpoLoadedFor == capturedServer)
                                    PopulateServerGpoTab(capturedServer); // re-render with data
                            });
                        });
                    }
                    return;
                }

                // Header — server name + GPO count.
                scrollGpo.Controls.Add(new Label
                {
                    Text = $"Applied GPOs — {server}",
                    AutoSize = false, Location = new Point(14, y), Size = new Size(cardW, 26),
                    Font = new Font("Segoe UI", 11, FontStyle.Bold),
                    ForeColor = Color.FromArgb(20, 40, 100)
                });
                // 30 pixels leave room for the 26-pixel header plus a 4-pixel gap.
                y += 30;
                scrollGpo.Controls.Add(new Label
                {
                    Text = $"{gpos.Count} GPO(s) applied — listed in application order (lower order = higher precedence)",
                    AutoSize = true, Location = new Point(14, y),
                    Font = fntNote, ForeColor = Color.FromArgb(80, 80, 110)
                });
                y += 24;

                // Cross-GPO conflict detection: each card only shows conflicts that directly involve its own GPO.
                var byKey = new Dictionary<string, List<(string gpoName, string data, int type)>>(StringComparer.OrdinalIgnoreCase);
                foreach (var gpo in gpos)
                    foreach (var s in gpo.Settings)
                    {
                        var key = s.Key.ToLowerInvariant() + "\0" + s.ValueName.ToLowerInvariant();
                        if (!byKey.TryGetValue(key, out var list)) byKey[key] = list = new List<(string, string, int)>();
                        list.Add((gpo.Name, s.Data, s.Type));
                    }
                // A key is a conflict when its Data strings differ, ignoring case, across all
                // entries. For example, GPO A = "1" and GPO B = "0" conflict, but both "1" do not.
                // The registry type is not compared.
                var conflictKeys = byKey
                    .Where(kv => kv.Value.Select(x => x.data).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                    .Select(kv => kv.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // The role list covers every configured PKI server's role value, not just this
                // server's roles. So a role counts as present if it exists anywhere in the
                // environment.
                var serverRoleValues = AppSettings.LoadPkiServers().Values.ToList();
                // Registry prefixes that only have meaning when an ADCS role is present. If a GPO sets one of
                // these on a server where NO matching PKI role is found, it's an "unnecessary role-specific
                // setting" — a separate signal from cross-GPO conflicts.
                var adcsRolePrefixes = new (string prefix, string[] roleHints)[]
                {
                    (@"SYSTEM\CurrentControlSet\Services\CertSvc", new[]{"CA","Issuing CA","Root CA","CAWE"}),
                    (@"SOFTWARE\Microsoft\CertSvc",               new[]{"CA","Issuing CA","Root CA","CAWE"}),
                    (@"SYSTEM\CurrentControlSet\Services\OCSPSvc", new[]{"OCSP"}),
                    (@"SOFTWARE\Microsoft\Cryptography\MSCEP",     new[]{"NDES"}),
                    (@"SOFTWARE\Microsoft\CES",                    new[]{"CEWS"}),
                    (@"SOFTWARE\Microsoft\Cryptography\PolicyServers", new[]{"CEPS"}),
                };

                // OS-appropriateness signal: GPO settings configuring components that don't exist on
                // Windows Server. These are flagged as not-OS-appropriate, distinct from cross-GPO value
                // conflicts and from role-mismatched ADCS settings.
                var consumerOnlyComponents = new[]
                {
                    @"SOFTWARE\Policies\Microsoft\Internet Explorer",    "Internet Explorer",
                    @"SOFTWARE\Policies\Microsoft\Windows\WindowsMediaPlayer", "Windows Media Player",
                    @"SOFTWARE\Policies\Microsoft\OneDrive",             "OneDrive",
                    @"SOFTWARE\Policies\Microsoft\Windows\GameDVR",      "Game DVR",
                    @"SOFTWARE\Policies\Microsoft\Windows\Xbox",         "Xbox",
                    @"SOFTWARE\Policies\Microsoft\Windows\HomeGroup",    "HomeGroup",
                    @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "Cloud Content / Spotlight",
                    @"SOFTWARE\Policies\Microsoft\Windows\Maps",         "Maps",
                    @"SOFTWARE\Policies\Microsoft\Windows\Dsh",          "Widgets",
                    @"SOFTWARE\Policies\Microsoft\Windows\TabletPC",     "Tablet PC",
                    @"SOFTWARE\Policies\Microsoft\Windows\MediaCenter",  "Media Center",
                    @"SOFTWARE\Policies\Microsoft\Messenger",            "Windows Messenger",
                    @"SOFTWARE\Policies\Microsoft\Windows Mail",         "Windows Mail",
                    @"SOFTWARE\Policies\Microsoft\WindowsStore",         "Windows Store (consumer)",
                };

                // One card per GPO, in application order.
                foreach (var gpo in gpos.OrderBy(g => g.Order))
                {
                    // Per-GPO conflicts: only entries where THIS GPO is involved (as either side of a mismatch).
                    var thisGpoConflictLines = new List<string>();
                    foreach (var s in gpo.Settings)
                    {
                        var key = s.Key.ToLowerInvariant() + "\0" + s.ValueName.ToLowerInvariant();
                        if (!conflictKeys.Contains(key)) continue;
                        // others holds every other GPO that sets the key, matched by exact name,
                        // including those whose value equals this one. With A=1, B=1 and C=0, card
                        // A lists both "B = 1" and "C = 0". If the only differing values come from
                        // this GPO itself, others is empty and no line is added.
                        var others = byKey[key].Where(x => !string.Equals(x.gpoName, gpo.Name, StringComparison.Ordinal)).ToList();
                        if (others.Count > 0)
                        {
                            var thisVal = FormatGpoValue(s.Data, s.Type);
                            // Distinct drops repeated "name = value" pairs when one GPO sets the
                            // same key more than once.
                            var otherVals = string.Join(", ", others.Select(x => $"{x.gpoName} = {FormatGpoValue(x.data, x.type)}").Distinct(StringComparer.OrdinalIgnoreCase));
                            thisGpoConflictLines.Add($"  • {s.ValueName}\r\n    Key:      {s.Key}\r\n    This GPO: {thisVal}\r\n    ✘ {otherVals}");
                        }
                    }

                    // Per-GPO unnecessary ADCS settings: settings for ADCS roles not in this environment's PKI list.
                    var thisGpoUnnecessary = new List<string>();
                    foreach (var s in gpo.Settings)
                    {
                        // The first matching prefix decides the outcome, and both exits break. So
                        // each setting is tested against at most one prefix and listed at most
                        // once. For example, a CertSvc key with "Issuing CA" in the PKI list is
                        // not flagged, but with only "OCSP" in the list it is flagged.
                        foreach (var prec in adcsRolePrefixes)
                        {
                            if (!s.Key.StartsWith(prec.prefix, StringComparison.OrdinalIgnoreCase)) continue;
                            if (prec.roleHints.Any(r => serverRoleValues.Contains(r, StringComparer.OrdinalIgnoreCase))) break;
                            thisGpoUnnecessary.Add($"  • {s.ValueName} ({s.Key})");
                            break;
                        }
                    }

                    // Per-GPO not-OS-appropriate: consumer-Windows components (Internet Explorer, OneDrive,
                    // Xbox, etc.) configured on Windows Server.
                    var thisGpoNotOsAppropriate = new List<string>();
                    foreach (var s in gpo.Settings)
                    {
                        // consumerOnlyComponents is a flat array of pairs: the registry prefix at
                        // each even index and its display name at the next odd index, so the loop
                        // steps by 2.
                        for (int pi = 0; pi < consumerOnlyComponents.Length; pi += 2)
                        {
                            var prefix = consumerOnlyComponents[pi];
                            var component = consumerOnlyComponents[pi + 1];
                            if (!s.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                            // Each component is listed once per card, using the first matching
                            // key. For example, three Internet Explorer settings produce a single
                            // "Internet Explorer" line. The duplicate test is a substring search
                            // over the lines already added.
                            if (thisGpoNotOsAppropriate.Any(e => e.Contains(component))) break;
                            thisGpoNotOsAppropriate.Add($"  • {component}  ({s.Key})");
                            break;
                        }
                    }

                    // Card content
                    string hdr = $"#{gpo.Order}  {gpo.Name}";
                    string sub = $"Linked to: {(string.IsNullOrEmpty(gpo.Link) ? "(link not recorded)" : gpo.Link)}" +
                                 $"    |    Settings: {gpo.Settings.Count}" +
                                 (string.IsNullOrEmpty(gpo.Guid) ? "" : $"    |    GUID: {gpo.Guid}");

                    // hasAnyIssue decides whether the card reserves 44 pixels at the bottom and
                    // gets an Accept or Remove button.
                    bool hasAnyIssue = thisGpoConflictLines.Count > 0 || thisGpoUnnecessary.Count > 0 || thisGpoNotOsAppropriate.Count > 0;

                    // Risk acceptance: keyed by server:GUID, or server:name when no GUID is recorded. Accepts ALL issue types for a GPO regardless
                    // of category so no second acceptance is ever needed.
                    string riskKey = $"GPO:{server}:{(string.IsNullOrEmpty(gpo.Guid) ? gpo.Name : gpo.Guid)}";
                    // A stored acceptance is ignored when the GPO currently has no issues. Such a
                    // card renders as plain green with no button.
                    bool isAccepted = hasAnyIssue && assessmentPage.ffp._acceptedRisks.ContainsKey(riskKey);

                    // Colour precedence is accepted (green), then conflicts (red), then
                    // OS-inappropriate or role-mismatch (purple), then clean (green).
                    Color borderColor, headerBg;
                    if (isAccepted)                               { borderColor = Color.FromArgb(80,  140,  80); headerBg = Color.FromArgb(235,252,235); }
                    else if (thisGpoConflictLines.Count > 0)      { borderColor = Color.FromArgb(180,  50,  50); headerBg = Color.FromArgb(255,240,240); }
                    else if (thisGpoNotOsAppropriate.Count > 0 || thisGpoUnnecessary.Count > 0)
                                                                 { borderColor = Color.FromArgb(110, 55, 160); headerBg = Color.FromArgb(248,240,255); }
                    else                                          { borderColor = Color.FromArgb(30, 110,  30); headerBg = Color.FromArgb(235,252,235); }

                    Panel card;
                    if (hasAnyIssue)
                    {
                        string issueBlock;
                        if (isAccepted)
                        {
                            // The accepted entry is shown with Item1 as who accepted, Item4 as
                            // when, and Item3 as the reason.
                            if (assessmentPage.ffp._acceptedRisks.TryGetValue(riskKey, out var ar))
                                issueBlock = $"Risk accepted by {ar.Item1} on {ar.Item4}\r\nReason: {ar.Item3}";
                            else
                                issueBlock = "";
                        }
                        else
                        {
                            issueBlock = "";

                            // Each category is capped at 10 lines. For example, 13 conflicts show
                            // 10 lines followed by "… and 3 more".
                            if (thisGpoConflictLines.Count > 0)
                                issueBlock += $"Conflicting registry values ({thisGpoConflictLines.Count}):\r\n{string.Join("\r\n", thisGpoConflictLines.Take(10))}" +
                                              (thisGpoConflictLines.Count > 10 ? $"\r\n  … and {thisGpoConflictLines.Count - 10} more" : "") +
                                              "\r\n";
                            if (thisGpoNotOsAppropriate.Count > 0)
                                issueBlock += $"\r\nOS-inappropriate settings — these components are not present on Windows Server ({thisGpoNotOsAppropriate.Count}):\r\n{string.Join("\r\n", thisGpoNotOsAppropriate.Take(10))}" +
                                              (thisGpoNotOsAppropriate.Count > 10 ? $"\r\n  … and {thisGpoNotOsAppropriate.Count - 10} more" : "") +
                                              "\r\n";
                            if (thisGpoUnnecessary.Count > 0)
                                issueBlock += $"\r\nUnnecessary ADCS-role settings — no matching role in this environment ({thisGpoUnnecessary.Count}):\r\n{string.Join("\r\n", thisGpoUnnecessary.Take(10))}" +
                                              (thisGpoUnnecessary.Count > 10 ? $"\r\n  … and {thisGpoUnnecessary.Count - 10} more" : "");
                        }

                        // An accepted card shows only the accepted marker. Otherwise a count is
                        // appended for each category that has issues.
                        string hdrSuffix = "";
                        if (isAccepted)
                            hdrSuffix = "  ✔ Risk Accepted";
                        else if (thisGpoConflictLines.Count > 0)
                            hdrSuffix += $"  ⚠ {thisGpoConflictLines.Count} conflict(s)";
                        if (!isAccepted && thisGpoNotOsAppropriate.Count > 0) hdrSuffix += $"  ○ {thisGpoNotOsAppropriate.Count} OS-inappropriate";
                        if (!isAccepted && thisGpoUnnecessary.Count > 0) hdrSuffix += $"  ○ {thisGpoUnnecessary.Count} role-mismatch";

                        // TrimEnd removes the trailing CRLF left by the category blocks. 44 is the
                        // height reserved for the button row, which btnY below depends on.
                        card = MakeGpoCard(hdr + hdrSuffix, $"{sub}\r\n{issueBlock}".TrimEnd(),
                            borderColor, headerBg, 44);
                    }
                    else
                    {
                        // Clean cards reserve no button space.
                        card = MakeGpoCard(hdr, sub.TrimEnd(), borderColor, headerBg, 0);
                    }

                    // Accept Risk / Remove Risk button
                    if (hasAnyIssue)
                    {
                        // The button sits 8 pixels into the 44-pixel band that MakeGpoCard left
                        // free at the bottom of the card.
                        int btnY = card.Height - 44 + 8;
                        if (!isAccepted)
                        {
                            // The key and name are copied into locals that the click handler
                            // captures for this card.
                            var capturedRiskKeyGpo = riskKey;
                            var capturedGpoName = gpo.Name;
                            var btnAccept = new Button
                            {
                                Text = "🛡  Accept Risk…",
                                Location = new Point(13, btnY),
                                Size = new Size(150, 26),
                                FlatStyle = FlatStyle.Flat,
                                BackColor = Color.FromArgb(100, 40, 160),
                                ForeColor = Color.White,
                                Font = new Font("Segoe UI", 8.5f),
                                Cursor = Cursors.Hand
                            };
                            btnAccept.FlatAppearance.BorderSize = 0;
                            // A new GpoDetailBuilder is created on each click.
                            // PopulateServerGpoTab is passed as its RenderServer callback so the
                            // builder can rebuild this tab.
                            btnAccept.Click += (_, __) =>
                            {
                                // The GPO page's own acceptance flow: approver, reason and the PIN/TOTP check,
                                // then the stored entry and the audit line; the tab is rebuilt afterwards so the
                                // card switches to its accepted colour and button.
                                new GpoDetailBuilder { Owner = assessmentPage.ffp, Server = server, RenderServer = PopulateServerGpoTab }
                                    .AcceptGpoRisk(capturedRiskKeyGpo, capturedGpoName);
                            };
                            card.Controls.Add(btnAccept);
                        }
                        else
                        {
                            var btnRemove = new Button
                            {
                                Text = "↩  Remove Accepted Risk",
                                Location = new Point(13, btnY),
                                Size = new Size(180, 26),
                                FlatStyle = FlatStyle.Flat,
                                BackColor = Color.FromArgb(110, 110, 120),
                                ForeColor = Color.White,
                                Font = new Font("Segoe UI", 8.5f),
                                Cursor = Cursors.Hand
                            };
                            btnRemove.FlatAppearance.BorderSize = 0;
                            // RemoveRiskScope carries this card's name and key, plus a
                            // GpoDetailBuilder wrapped in an AppliedGpoScope. Its
                            // OnRemoveRiskClick is the handler.
                            btnRemove.Click += new RemoveRiskScope
                            {
                                capturedGpoName = gpo.Name, capturedRiskKey = riskKey,
                                gpoScope = new AppliedGpoScope { serverScope = new GpoDetailBuilder { Owner = assessmentPage.ffp, Server = server, RenderServer = PopulateServerGpoTab } }
                            }.OnRemoveRiskClick;
                            card.Controls.Add(btnRemove);
                        }
                    }

                    card.Location = new Point(14, y);
                    scrollGpo.Controls.Add(card);
                    // Cards are stacked with an 8-pixel gap.
                    y += card.Height + 8;
                }

                // Footer legend
                if (gpos.Count > 0)
                {
                    y += 4;
                    // The legend explains the same colour precedence used for each card's strip
                    // and header.
                    scrollGpo.Controls.Add(new Label
                    {
                        Text = "⚠ red = conflicting registry value between GPOs   ○ purple = OS-inappropriate or role-mismatch   green = no issues / risk accepted",
                        AutoSize = true, Location = new Point(14, y),
                        Font = new Font("Segoe UI", 7.5f, FontStyle.Italic),
                        ForeColor = Color.FromArgb(120, 120, 140)
                    });
                }

                scrollGpo.ResumeLayout();
                // The dark-mode walk runs after the rebuild, over controls that were all created
                // with light-mode colours.
                if (assessmentPage.ffp._userSettings.DarkMode) ApplyDarkModeWalk(scrollGpo);
            }

            /// <summary>Highlights the chosen sub-nav button and shows only its content panel.</summary>
            internal void ShowSubNav(Button subBtn, Control contentPanel)
            {
                // All seven sub-nav buttons are reset to the inactive colours first, and then only
                // the chosen one is highlighted.
                foreach (var btn in new[] { btnSubOverview, btnSubConfig, btnSubCerts, btnSubRsat, btnSubReg, btnSubCfg, btnSubGpo })
                {
                    btn.BackColor = assessmentPage.ffp._userSettings.DarkMode ? DkNav : Color.FromArgb(205, 215, 240);
                    btn.ForeColor = assessmentPage.ffp._userSettings.DarkMode ? DkFgMuted : Color.FromArgb(40, 60, 120);
                }
                subBtn.BackColor = assessmentPage.ffp._userSettings.DarkMode ? DkNavAct : Color.FromArgb(30, 80, 140);
                subBtn.ForeColor = Color.White;
                activeSubNavBtn = subBtn;

                // Every content panel is hidden before the chosen one is shown, so contentPanel is
                // expected to be one of these seven.
                pnlServerOverview.Visible = false;
                treeIis.Visible = false;
                pnlCertContent.Visible = false;
                pnlRsatContent.Visible = false;
                pnlInlineReg.Visible = false;
                pnlInlineCfg.Visible = false;
                pnlServerGpo.Visible = false;
                contentPanel.Visible = true;
            }

            /// <summary>
            /// Unlike the other tabs, the overview is re-rendered on every click, with no LoadedFor
            /// check.
            /// </summary>
            internal void OnOverviewClick(object sender, EventArgs e)
            {
                ShowSubNav(btnSubOverview, pnlServerOverview);
                if (activeServer != null)
                {
                    var cap = activeServer;
                    // The refresh callback captures the server shown now, so a later refresh still
                    // targets this server.
                    assessmentPage.ffp._refreshActiveServerDetail = () => RenderServerOverview(cap, true);
                    overviewLoadedFor = cap;
                    RenderServerOverview(cap, true);
                }
            }

            /// <summary>
            /// The LoadedFor field is set before awaiting. A repeat click during the load then
            /// skips a second load, and the refresh callback starts a load without awaiting it.
            /// </summary>
            internal async void OnConfigClick(object sender, EventArgs e)
            {
                ShowSubNav(btnSubConfig, treeIis);
                if (activeServer != null)
                {
                    var cap = activeServer;
                    assessmentPage.ffp._refreshActiveServerDetail = () => _ = LoadIisAsync(cap);
                    if (iisLoadedFor != cap)
                    {
                        iisLoadedFor = cap;
                        await LoadIisAsync(cap);
                    }
                }
            }

            internal async void OnCertsClick(object sender, EventArgs e)
            {
                ShowSubNav(btnSubCerts, pnlCertContent);
                if (activeServer != null)
                {
                    var cap = activeServer;
                    assessmentPage.ffp._refreshActiveServerDetail = () => _ = LoadCertsAsync(cap);
                    if (certsLoadedFor != cap)
                    {
                        certsLoadedFor = cap;
                        await LoadCertsAsync(cap);
                    }
                }
            }

            internal async void OnRsatClick(object sender, EventArgs e)
            {
                ShowSubNav(btnSubRsat, pnlRsatContent);
                if (activeServer != null)
                {
                    var cap = activeServer;
                    assessmentPage.ffp._refreshActiveServerDetail = () => _ = LoadRsatAsync(cap);
                    if (rsatLoadedFor != cap)
                    {
                        rsatLoadedFor = cap;
                        await LoadRsatAsync(cap);
                    }
                }
            }

            internal async void OnRegistryClick(object sender, EventArgs e)
            {
                ShowSubNav(btnSubReg, pnlInlineReg);
                if (activeServer != null)
                {
                    var cap = activeServer;
                    // The role is captured at click time for both the immediate load and later
                    // refreshes.
                    var capRole = role;
                    assessmentPage.ffp._refreshActiveServerDetail = () => _ = LoadRegistryAsync(cap, capRole);
                    if (regLoadedFor != cap)
                    {
                        regLoadedFor = cap;
                        await LoadRegistryAsync(cap, capRole);
                    }
                }
            }

            internal void OnCfgClick(object sender, EventArgs e)
            {
                ShowSubNav(btnSubCfg, pnlInlineCfg);
                if (activeServer != null)
                {
                    var cap = activeServer;
                    assessmentPage.ffp._refreshActiveServerDetail = () => LoadConfig(cap);
                    if (cfgLoadedFor != cap)
                    {
                        cfgLoadedFor = cap;
                        LoadConfig(cap);
                    }
                }
            }

            /// <summary>
            /// gpoLoadedFor is set before populating because the background LDAP fetch compares
            /// against it to decide whether to re-render.
            /// </summary>
            internal void OnGpoClick(object sender, EventArgs e)
            {
                ShowSubNav(btnSubGpo, pnlServerGpo);
                if (activeServer != null)
                {
                    var cap = activeServer;
                    assessmentPage.ffp._refreshActiveServerDetail = () => PopulateServerGpoTab(cap);
                    if (gpoLoadedFor != cap)
                    {
                        gpoLoadedFor = cap;
                        PopulateServerGpoTab(cap);
                    }
                }
            }

            /// <summary>Opens the file flyout for an IIS physical path. Local servers expand environment
            /// variables; remote drive paths are mapped to the administrative share.</summary>
            internal void ShowFileFlyout(string physPath, string nodeName)
            {
                // A null active server becomes an empty string and is treated as remote.
                string server = activeServer ?? "";
                bool isLocal = server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                               || server == "." || server == "localhost" || server == "127.0.0.1";

                string path;
                if (isLocal)
                    path = Environment.ExpandEnvironmentVariables(physPath);
                else if (physPath.StartsWith(@"\\"))
                    path = physPath;
                else
                {
                    // For remote servers only %SystemDrive% and %SystemRoot% are substituted, as
                    // C: and C:\Windows, and other variables are left as written. For example,
                    // "%SystemDrive%\inetpub\wwwroot" on WEB01 becomes "C:\inetpub\wwwroot" and
                    // then "\\WEB01\C$\inetpub\wwwroot".
                    string expanded = ReplaceCi(ReplaceCi(physPath,
                        "%SystemDrive%", "C:"),
                        "%SystemRoot%", @"C:\Windows");
                    // Paths without a drive letter followed by a colon in the first two characters
                    // are used unchanged.
                    path = expanded.Length < 2 || expanded[1] != ':'
                        ? expanded
                        : $@"\\{server}\{expanded[0]}$" + expanded.Substring(2);
                }

                lblFlyoutHdr.Text = "  FILES";
                lblFlyoutPath.Text = "  " + nodeName + "\r\n  " + path;
                pnlFileFlyout.Visible = true;
                pnlFileSep.Visible = true;

                // EndUpdate runs in the finally block, so the list redraws even after the early
                // return or an exception.
                lvFiles.BeginUpdate();
                lvFiles.Items.Clear();
                try
                {
                    // Directory.Exists also returns false when the path cannot be reached or read,
                    // so both cases show the same row.
                    if (!Directory.Exists(path))
                    {
                        lvFiles.Items.Add(new ListViewItem(new[] { "(path not accessible)", "", "" }));
                        return;
                    }

                    // Folders come first, each group sorted by name, with folders tinted blue and
                    // no size column.
                    foreach (var dir in Directory.GetDirectories(path).OrderBy(d => Path.GetFileName(d)))
                    {
                        var info = new DirectoryInfo(dir);
                        var item = new ListViewItem(new[] { "📁  " + info.Name, "", info.LastWriteTime.ToString("yyyy-MM-dd HH:mm") })
                        {
                            ForeColor = Color.FromArgb(60, 90, 160)
                        };
                        lvFiles.Items.Add(item);
                    }

                    foreach (var file in Directory.GetFiles(path).OrderBy(f => Path.GetFileName(f)))
                    {
                        var info = new FileInfo(file);
                        lvFiles.Items.Add(new ListViewItem(new[] { info.Name, FormatFileSize(info.Length), info.LastWriteTime.ToString("yyyy-MM-dd HH:mm") }));
                    }

                    // A readable folder with no entries gets a placeholder row instead of an empty
                    // list.
                    if (lvFiles.Items.Count == 0)
                        lvFiles.Items.Add(new ListViewItem(new[] { "(empty directory)", "", "" }));
                }
                catch (Exception ex)
                {
                    // Any enumeration failure, such as access denied, becomes a single error row
                    // instead of propagating.
                    lvFiles.Items.Add(new ListViewItem(new[] { "Error: " + ex.Message, "", "" }));
                }
                finally
                {
                    lvFiles.EndUpdate();
                }
            }

            #endregion
        }
    }


    public partial class MainForm
    {
        private sealed partial class InventoryViewState
        {
            /// <summary>
            /// assessmentPage gives access to the owning form through ffp, which supplies user
            /// settings, the collections, accepted risks and the refresh callback.
            /// </summary>
            public AssessmentPageScope assessmentPage;
        }
    }
    public partial class MainForm
    {
        private sealed partial class InventoryViewState
        {
            /// <summary>
            /// A thin wrapper so the GPO card code formats values the same way as
            /// FormatRegistryValue.
            /// </summary>
            private static string FormatGpoValue(string data, int type) => FormatRegistryValue(data, type);

            private static string FormatFileSize(long bytes) => FormatBytes(bytes);

            /// <summary>
            /// A GPO card as wide as the GPO page allows: a coloured strip, the title on the header
            /// colour and the wrapped body; extraH is kept free at the bottom for buttons.
            /// </summary>
            private Panel MakeGpoCard(string title, string body, Color strip, Color headerBg, int extraH)
            {
                // This uses the same width formula as PopulateServerGpoTab's cardW, so cards line
                // up with the header label.
                int cardW = Math.Max(300, scrollGpo.ClientSize.Width - 28);
                var fntH = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                var fntB = new Font("Segoe UI", 8.5f);
                var flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
                // Text is measured at the body width with word-wrapping and unbounded height, so
                // the heights follow the wrapped line count.
                int titleH = TextRenderer.MeasureText(title, fntH, new Size(cardW - 22, 0), flags).Height;
                int bodyH = string.IsNullOrEmpty(body) ? 0 : TextRenderer.MeasureText(body, fntB, new Size(cardW - 22, 0), flags).Height;
                // For example, titleH 17, bodyH 60 and extraH 44 give 10+17+6+60+10+44 = 147. An
                // empty body with no buttons gives 10+17+10 = 37.
                int height = 10 + titleH + (bodyH > 0 ? 6 + bodyH : 0) + 10 + extraH;
                var card = new Panel { Size = new Size(cardW, height), BackColor = Color.White };
                // The coloured strip is 5 pixels wide and spans the full height. The title label
                // starts right after it, at x 5.
                card.Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(5, height), BackColor = strip });
                card.Controls.Add(new Label { Text = title, Location = new Point(5, 0), Size = new Size(cardW - 5, titleH + 14),
                    Padding = new Padding(8, 7, 0, 0), Font = fntH, ForeColor = strip, BackColor = headerBg, AutoSize = false });
                // The body label sits 6 pixels below the title area, at x 13, and is omitted when
                // the body is empty.
                if (bodyH > 0)
                    card.Controls.Add(new Label { Text = body, Location = new Point(13, 10 + titleH + 6), Size = new Size(cardW - 22, bodyH),
                        Font = fntB, ForeColor = Color.FromArgb(40, 40, 60), AutoSize = false });
                return card;
            }
        }
    }
}
