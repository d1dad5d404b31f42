/*
 * Builds and drives the left-hand server list for the current role and switches the detail area
 * when a server is picked. FillServerNav reads the configured servers for the role, sizes the nav
 * panel to the widest name, adds one clickable panel per server and then selects the first.
 * SelectServer recolours the old and new buttons and decides which sub-tabs are visible from the
 * role and the server's OS installation type. It then reopens the sub-tab last used for that
 * server and loads its data only when that tab's cached server name differs. Both methods share
 * the active button, active server, the per-server last-tab map and the per-tab loaded-for fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;


namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class InventoryViewState
        {
            internal void ShowNodeFileFlyout(object sender, TreeViewEventArgs e)
            {
                // Only a non-empty string tag counts as a file path; any other tag, or a null
                // node, hides the flyout and its separator instead.
                string nodePath = e.Node?.Tag as string;
                if (nodePath != null && !string.IsNullOrEmpty(nodePath))
                {
                    ShowFileFlyout(nodePath, e.Node.Text);
                    return;
                }
                pnlFileFlyout.Visible = false;
                pnlFileSep.Visible = false;
            }

            internal void SelectServer(Panel btn, string serverName)
            {
                // Before switching, the sub-tab open for the outgoing server is stored so that
                // returning to that server reopens the same tab.
                if (activeServer != null && activeSubNavBtn != null)
                {
                    serverLastSubBtn[activeServer] = activeSubNavBtn;
                }

                if (activeServerBtn != null)
                {
                    // The previous button goes back to the idle colour for the current theme. Its
                    // labels are made transparent so the panel colour shows through them.
                    activeServerBtn.BackColor = (assessmentPage.ffp._userSettings.DarkMode ? DkNav : ClrBtnBlue);
                    foreach (Control child in activeServerBtn.Controls)
                    {
                        child.BackColor = Color.Transparent;
                    }
                }
                btn.BackColor = (assessmentPage.ffp._userSettings.DarkMode ? DkNavAct : Color.FromArgb(21, 60, 110));
                foreach (Control child in btn.Controls)
                {
                    child.BackColor = Color.Transparent;
                }
                activeServerBtn = btn;
                activeServer = serverName;
                pnlSubNavBar.Visible = true;
                pnlSubNavSep.Visible = true;
                // The config tab is shown only for the IIS role. The cfg tab below is hidden for
                // the "DB" and "HV" roles and shown for every other role.
                btnSubConfig.Visible = isIisRole;
                Button cfgBtn = btnSubCfg;
                bool hideCfg;
                string currentRole = role;
                if (currentRole == "DB" || currentRole == "HV")
                {
                    hideCfg = true;
                }
                else
                {
                    hideCfg = false;
                }
                cfgBtn.Visible = !hideCfg;

                // Imported collection data takes priority over live data. If neither holds the
                // server, os stays empty and the RSAT tab stays visible. The match ignores case,
                // so "server core" also hides it.
                var os = "";
                ServerCollectionData? rsatData;
                if (assessmentPage.ffp._importedCollections.TryGetValue(serverName, out rsatData))
                    os = rsatData.OsInstallationType;
                else if (assessmentPage.ffp._liveServerCollections.TryGetValue(serverName, out var liveData)) os = liveData.OsInstallationType;
                bool isServerCore = os.Equals("Server Core", StringComparison.OrdinalIgnoreCase);
                btnSubRsat.Visible = !isServerCore;
                Button capRsatBtn = btnSubRsat;
                string capRsatSrv = serverName;
                // The stored delegate takes no arguments and repeats the same lookup for the
                // captured server and button. Calling it later therefore reflects collection data
                // that arrived after the server was selected.
                assessmentPage.ffp._updateRsatTabVisibility = delegate
                {
                    string os2 = "";
                    ServerCollectionData? rsatData2;
                    if (assessmentPage.ffp._importedCollections.TryGetValue(capRsatSrv, out rsatData2))
                        os2 = rsatData2.OsInstallationType;
                    else if (assessmentPage.ffp._liveServerCollections.TryGetValue(capRsatSrv, out var liveData2)) os2 = liveData2.OsInstallationType;
                    capRsatBtn.Visible = !os2.Equals("Server Core", StringComparison.OrdinalIgnoreCase);
                };

                lblIisStatus.Text = "";
                lblIisStatus.ForeColor = Color.FromArgb(100, 100, 120);

                // Only local copies are captured by the lambdas below, so each delegate stays
                // bound to the server selected in this call.
                string capSrv = serverName;
                Button targetBtn;
                // The remembered tab is used only if it is still visible. For example, an RSAT tab
                // remembered for a server that now reports Server Core falls back to the overview.
                if (!serverLastSubBtn.TryGetValue(serverName, out targetBtn))
                {
                    targetBtn = btnSubOverview;
                }
                if (!targetBtn.Visible)
                {
                    targetBtn = btnSubOverview;
                }
                // Each branch follows the same pattern. It shows the tab's panel and replaces
                // _refreshActiveServerDetail with a delegate that reloads that tab for this
                // server. It loads immediately only when the tab's loaded-for field names a
                // different server, so reselecting the same server skips the reload.
                if (targetBtn == btnSubOverview)
                {
                    ShowSubNav(btnSubOverview, pnlServerOverview);
                    // The refresh delegate passes true, while the first load omits it. The first
                    // load is queued with BeginInvoke, so it runs on the UI thread after the
                    // current click handler returns. The loaded-for field is set before queuing,
                    // so a second selection of the same server does not queue it twice.
                    assessmentPage.ffp._refreshActiveServerDetail = delegate
                    {
                        RenderServerOverview(capSrv, true);
                    };
                    if (overviewLoadedFor != serverName)
                    {
                        overviewLoadedFor = serverName;
                        assessmentPage.ffp.BeginInvoke(new Action(delegate
                        {
                            RenderServerOverview(capSrv);
                        }));
                    }
                }
                else if (targetBtn == btnSubConfig)
                {
                    ShowSubNav(btnSubConfig, treeIis);
                    assessmentPage.ffp._refreshActiveServerDetail = delegate
                    {
                        LoadIisAsync(capSrv);
                    };
                    if (iisLoadedFor != serverName)
                    {
                        iisLoadedFor = serverName;
                        LoadIisAsync(capSrv);
                    }
                }
                else if (targetBtn == btnSubCerts)
                {
                    ShowSubNav(btnSubCerts, pnlCertContent);
                    assessmentPage.ffp._refreshActiveServerDetail = delegate
                    {
                        LoadCertsAsync(capSrv);
                    };
                    if (certsLoadedFor != serverName)
                    {
                        certsLoadedFor = serverName;
                        LoadCertsAsync(capSrv);
                    }
                }
                else if (targetBtn == btnSubRsat)
                {
                    ShowSubNav(btnSubRsat, pnlRsatContent);
                    assessmentPage.ffp._refreshActiveServerDetail = delegate
                    {
                        LoadRsatAsync(capSrv);
                    };
                    if (rsatLoadedFor != serverName)
                    {
                        rsatLoadedFor = serverName;
                        LoadRsatAsync(capSrv);
                    }
                }
                else if (targetBtn == btnSubReg)
                {
                    ShowSubNav(btnSubReg, pnlInlineReg);
                    // The role is captured at selection time, so a later refresh reloads the
                    // registry for the role this server was opened under.
                    string capRole2 = role;
                    assessmentPage.ffp._refreshActiveServerDetail = delegate
                    {
                        LoadRegistryAsync(capSrv, capRole2);
                    };
                    if (regLoadedFor != serverName)
                    {
                        regLoadedFor = serverName;
                        LoadRegistryAsync(capSrv, capRole2);
                    }
                }
                else if (targetBtn == btnSubCfg)
                {
                    ShowSubNav(btnSubCfg, pnlInlineCfg);
                    assessmentPage.ffp._refreshActiveServerDetail = delegate
                    {
                        LoadConfig(capSrv);
                    };
                    if (cfgLoadedFor != serverName)
                    {
                        cfgLoadedFor = serverName;
                        LoadConfig(capSrv);
                    }
                }
                else if (targetBtn == btnSubGpo)
                {
                    ShowSubNav(btnSubGpo, pnlServerGpo);
                    assessmentPage.ffp._refreshActiveServerDetail = delegate
                    {
                        PopulateServerGpoTab(capSrv);
                    };
                    if (gpoLoadedFor != serverName)
                    {
                        gpoLoadedFor = serverName;
                        PopulateServerGpoTab(capSrv);
                    }
                }
                else
                {
                    // Any other target is handled exactly like the overview branch.
                    ShowSubNav(btnSubOverview, pnlServerOverview);
                    assessmentPage.ffp._refreshActiveServerDetail = delegate
                    {
                        RenderServerOverview(capSrv, true);
                    };
                    if (overviewLoadedFor != serverName)
                    {
                        overviewLoadedFor = serverName;
                        assessmentPage.ffp.BeginInvoke(new Action(delegate
                        {
                            RenderServerOverview(capSrv);
                        }));
                    }
                }

            }

            internal void FillServerNav()
            {
                // Clearing removes every previous header, label and server panel before the list
                // is rebuilt.
                pnlServerNav.Controls.Clear();
                // The old button panels were just removed, so the stale reference is dropped
                // before SelectServer tries to restore its colour.
                activeServerBtn = null;
                // The role "CAs" matches servers holding any of the five listed CA role names.
                // Every other role matches by HasRole on that exact role. The names are sorted
                // alphabetically.
                List<string> servers = (from s in (from kvp in AppSettings.LoadPkiServers()
                                                   where (!(role == "CAs")) ? AppSettings.HasRole(kvp.Value, role) : AppSettings.HasAnyRole(kvp.Value, "CA", "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA")
                                                   select kvp.Key)
                                        orderby s
                                        select s).ToList();
                // Each row is measured with its prefix plus 16 pixels and clamped to 180–340. A
                // widest row of 400 gives 340, and one of 120 gives 180. With no servers, navWidth
                // stays 200 for the labels and the panel's own width is not changed.
                int navWidth = 200;
                if (servers.Count > 0)
                {
                    using (Graphics graphics = pnlServerNav.CreateGraphics())
                    {
                        Font font = new Font("Segoe UI", 10f);
                        // Measurement always uses the monitor prefix, including for DB rows, which
                        // get a different icon below.
                        int widest = servers.Select((string s) => (int)graphics.MeasureString("   🖥   " + s, font).Width + 16).Max();
                        navWidth = Math.Max(180, Math.Min(340, widest));
                        pnlServerNav.Width = navWidth;
                    }
                }
                Label headerLabel = new Label
                {
                    Text = "  " + role + " SERVERS",
                    Location = new Point(0, 0),
                    Size = new Size(navWidth, 36),
                    Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(160, 185, 220),
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(12, 0, 0, 0)
                };
                pnlServerNav.Controls.Add(headerLabel);
                // With no matching servers, only the header and this hint are shown. Nothing is
                // selected and activeServerBtn stays null.
                if (servers.Count == 0)
                {
                    Label emptyLabel = new Label
                    {
                        Text = "No " + role + " servers\nconfigured in\nApp Settings.",
                        Location = new Point(0, 44),
                        Size = new Size(navWidth, 60),
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                        ForeColor = Color.FromArgb(180, 190, 210),
                        BackColor = Color.Transparent,
                        TextAlign = ContentAlignment.TopLeft,
                        Padding = new Padding(14, 6, 0, 0)
                    };
                    pnlServerNav.Controls.Add(emptyLabel);
                    return;
                }
                // Rows start at 40, just below the 36-pixel header, and stack with no gaps.
                int y = 40;
                foreach (string srv in servers)
                {
                    // Only the DB role looks up a database type. "SQLServer", "MySQL" and
                    // "PostgreSQL" map to display text, and any other value gives no sub-label.
                    string dbType = (role == "DB") ? AppSettings.LoadPkiServerDbType(srv) : "";
                    string dbText;
                    if (!(dbType == "SQLServer"))
                    {
                        if (dbType == "MySQL")
                        {
                            dbText = "MySQL / MariaDB";
                        }
                        else
                        {
                            dbText = ((dbType == "PostgreSQL") ? "PostgreSQL" : "");
                        }
                    }
                    else
                    {
                        dbText = "SQL Server";
                    }
                    string dbLabel = dbText;
                    bool hasDbLabel = !string.IsNullOrEmpty(dbLabel);
                    // A row with a database sub-label is 50 high and one without is 40. For
                    // example, a SQL Server row followed by an unknown-type row places rows at y
                    // 40 and 90, leaving y at 130.
                    int btnH = (hasDbLabel ? 50 : 40);
                    Panel panel = new Panel
                    {
                        Location = new Point(0, y),
                        Size = new Size(navWidth, btnH),
                        BackColor = ClrBtnBlue,
                        Cursor = Cursors.Hand,
                        Tag = srv
                    };
                    Label nameLabel = new Label
                    {
                        Text = "   🗄   " + srv,
                        Location = new Point(0, 0),
                        Size = new Size(navWidth, hasDbLabel ? 28 : btnH),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Font = new Font("Segoe UI", hasDbLabel ? 9f : 9.5f),
                        ForeColor = Color.White,
                        BackColor = Color.Transparent,
                        Cursor = Cursors.Hand
                    };
                    // DB rows keep the database icon and every other role gets the monitor icon,
                    // matching the prefix used when measuring.
                    if (role != "DB")
                    {
                        nameLabel.Text = "   🖥   " + srv;
                    }
                    panel.Controls.Add(nameLabel);
                    if (hasDbLabel)
                    {
                        Label typeLabel = new Label
                        {
                            Text = dbLabel,
                            Location = new Point(28, 28),
                            Size = new Size(navWidth - 28, 20),
                            TextAlign = ContentAlignment.TopLeft,
                            Font = new Font("Segoe UI", 7.5f),
                            ForeColor = Color.FromArgb(160, 195, 245),
                            BackColor = Color.Transparent,
                            Cursor = Cursors.Hand
                        };
                        panel.Controls.Add(typeLabel);
                        // Clicks on a child label go to that label rather than the panel, so the
                        // panel and each label are all wired to the same selection call.
                        typeLabel.Click += (s, e) => SelectServer(panel, srv);
                    }
                    panel.Click += (s, e) => SelectServer(panel, srv);
                    nameLabel.Click += (s, e) => SelectServer(panel, srv);
                    pnlServerNav.Controls.Add(panel);
                    y += btnH;
                }
                // Dark mode is applied after all buttons exist, so the walk reaches every new
                // control; SelectServer then sets the dark selection colour on the first one.
                if (assessmentPage.ffp._userSettings.DarkMode) MainForm.ApplyDarkModeWalk(pnlServerNav);
                // Auto-select first server so left nav is highlighted
                Panel? firstBtn = pnlServerNav.Controls.OfType<Panel>().FirstOrDefault();
                if (firstBtn != null && firstBtn.Tag is string firstSrv) SelectServer(firstBtn, firstSrv);
            }

        }
    }


}
