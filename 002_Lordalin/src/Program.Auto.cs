/*
 * Builds the Configs tab of the inventory view for one server and shows the chosen file's text in
 * the content box. When the owner has an offline collection for the server, rows are made from the
 * captured contents, and a click shows that text at once and records it in the recent list.
 * Otherwise a live scan lists files by role and reaches a remote server through its administrative
 * share. For CEPS and CEWS it adds an endpoints panel read from web.config files. A live row's
 * click reads the file on a worker thread. ToFriendlyPath turns share paths back into drive paths
 * for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>A file-list row whose child labels can forward their clicks to it.</summary>
        private sealed class ClickPanel : Panel { public void PerformClick() => OnClick(EventArgs.Empty); }

        private sealed partial class InventoryViewState
        {
        // Row colours of the Configs file list: name text, selected row, name text of the selected row.
        static readonly Color _CfgFilenameNormal    = Color.FromArgb(30, 70, 150);
        static readonly Color _CfgFilenameSelected  = Color.FromArgb(220, 232, 250);
        static readonly Color _CfgFilenameLinkColor = Color.FromArgb(20, 80, 180);
        // Offline-collection files viewed in this session, newest first.
        internal readonly List<(string name, string server)> recentCollectionFiles = new();

        /// <summary>
        /// Keeps a most-recent-first list of at most ten (name, server) pairs, matched exactly and
        /// case-sensitively.
        /// </summary>
        void AddCollectionToRecent(string name, string server)
        {
            // Removing the pair first moves a re-viewed file to the front instead of listing it
            // twice, and then the count cannot grow.
            recentCollectionFiles.RemoveAll(x => x.name == name && x.server == server);
            recentCollectionFiles.Insert(0, (name, server));
            // Ten entries plus a new one makes eleven, and index 10, the oldest, is dropped.
            if (recentCollectionFiles.Count > 10) recentCollectionFiles.RemoveAt(10);
        }

        /// <summary>Shows a config or log file in the content box; files over 512 KB show their first 512 KB.</summary>
        async Task LoadFileContentAsync(string path)
        {
            // The title changes before the read, so it names the file even when the read fails.
            lblCfgTitle.Text = "  " + Path.GetFileName(path);
            owner._statusLabel.Text = $"Loading {Path.GetFileName(path)}…";
            try
            {
                // 512 KB is 524,288 bytes; larger files are cut to this many bytes.
                const int maxBytes = 512 * 1024;
                // The read runs on a worker thread, and the await comes back on the UI thread, so
                // the controls below are set from there; an exception thrown inside is rethrown
                // here and caught below.
                var (text, total) = await Task.Run(() =>
                {
                    // FileShare.ReadWrite lets the open succeed while another process has the file
                    // open for writing, such as a log still in use.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The cast cannot overflow, because the value is at most maxBytes.
                    var buf = new byte[(int)Math.Min(fs.Length, maxBytes)];
                    // Read may return fewer bytes than asked, so the loop runs until the buffer is
                    // full or Read returns 0 at end of stream; n is the count actually read.
                    int n = 0, r;
                    while (n < buf.Length && (r = fs.Read(buf, n, buf.Length - n)) > 0) n += r;
                    // Only the n bytes read are decoded as UTF-8; fs.Length is returned as the
                    // full file size for the banner and status text.
                    return (System.Text.Encoding.UTF8.GetString(buf, 0, n), fs.Length);
                });
                // For a 2,000,000-byte file, integer division gives 1953, so the banner reads "of
                // 1,953 KB total".
                if (total > maxBytes) text = $"[Showing first 512 KB of {total / 1024:N0} KB total]\r\n\r\n" + text;
                rtfCfgContent.Text = text;
                // The caret is moved to the start and scrolled into view, so each new file opens
                // at its top.
                rtfCfgContent.SelectionStart = 0;
                rtfCfgContent.ScrollToCaret();
                // Dark-mode colours are walked onto the box again after its text is replaced.
                if (owner._userSettings.DarkMode) MainForm.ApplyDarkModeWalk(rtfCfgContent);
                // One decimal place: a 1,536-byte file reports 1.5 KB.
                owner._statusLabel.Text = $"Loaded {Path.GetFileName(path)}  ({total / 1024.0:F1} KB)";
            }
            catch (Exception ex)
            {
                // The content box shows the path and the error message instead of file text.
                rtfCfgContent.Text = $"Cannot read file:\r\n{path}\r\n\r\n{ex.Message}";
                owner._statusLabel.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>Authentication named by a CEP/CES application folder, e.g. "CES_Kerberos" → Kerberos.</summary>
        static string IisAuthDescription(string app)
            => app.IndexOf("UsernamePassword", StringComparison.OrdinalIgnoreCase) >= 0 ? "Username/Password"
             : app.IndexOf("Certificate",      StringComparison.OrdinalIgnoreCase) >= 0 ? "Client Certificate"
             : app.IndexOf("Kerberos",         StringComparison.OrdinalIgnoreCase) >= 0 ? "Kerberos (Windows Integrated)"
             : "Unknown";

        /// <summary>
        /// Rebuilds the file list for a server from scratch: first from the offline collection if
        /// there is one, otherwise from a live scan chosen by role.
        /// </summary>
        void _CollectionPanel_PopulateCfgFilesTab(string server)
        {
            // Layout stays suspended during the rebuild; each of the two branches ends with its
            // own ResumeLayout.
            pnlCfgFiles.SuspendLayout();
            pnlCfgFiles.Controls.Clear();
            rtfCfgContent.Text = "";
            lblCfgTitle.Text = "  Select a file";

            // Offline data takes precedence; the live scan below runs only when this returns null.
            ServerCollectionData? offlineCollection = owner.GetOfflineCollectionData(server);
            if (offlineCollection != null)
            {
                string collectedAt = string.IsNullOrEmpty(offlineCollection.CollectedAt) ? "unknown" : offlineCollection.CollectedAt;

                // Build ordered list of (treeLabel, friendlyName, rawContent) entries
                var entries = new List<(string label, string name, string raw)>();

                // Entry order sets row order: CAPolicy.inf, then CertEnroll files by key, then the
                // two IIS configs, then web.config files by key.
                if (!string.IsNullOrEmpty(offlineCollection.CaPolicyInfContent))
                {
                    entries.Add(("CAPolicy.inf", "CAPolicy.inf", offlineCollection.CaPolicyInfContent));
                }

                foreach (var kvp in offlineCollection.CertEnrollInfFiles
                             .OrderBy(x => x.Key))
                {
                    // The label shows the folder, but the friendly name, used for the title and
                    // recent list, is the bare key.
                    entries.Add(($"CertEnroll / {kvp.Key}", kvp.Key, kvp.Value));
                }

                if (!string.IsNullOrEmpty(offlineCollection.ApplicationHostConfigContent))
                {
                    entries.Add(("applicationHost.config", "applicationHost.config",
                                 offlineCollection.ApplicationHostConfigContent));
                }

                if (!string.IsNullOrEmpty(offlineCollection.AdministrationConfigContent))
                {
                    entries.Add(("administration.config", "administration.config",
                                 offlineCollection.AdministrationConfigContent));
                }

                foreach (var kvp in offlineCollection.WebConfigFiles
                             .OrderBy(x => x.Key))
                {
                    // Every web.config shares the friendly name "web.config", so the title and
                    // recent list do not tell them apart; only the row label carries the key.
                    entries.Add(($"web.config  ({kvp.Key})", "web.config", kvp.Value));
                }

                // y is the running top of the next control; rows are inset 4 px on each side,
                // hence width minus 8.
                int y = 0;
                var ss = pnlCfgFiles.ClientSize;

                int innerW = ss.Width - 8;

                pnlCfgFiles.Controls.Add(new Label
                {
                    Text = $"  Offline Collection — last collected: {collectedAt}",
                    Location = new Point(4, y), Size = new Size(innerW, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 130), BackColor = Color.FromArgb(235, 240, 252),
                    TextAlign = ContentAlignment.MiddleLeft
                });
                // The 22 px header plus a 4 px gap.
                y += 26;

                if (entries.Count == 0)
                {
                    pnlCfgFiles.Controls.Add(new Label
                    {
                        Text = "No config files were captured in this collection.",
                        Location = new Point(4, y + 8),
                        AutoSize = true,
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.Gray
                    });
                }
                else
                {
                    // The highlighted row and its label are shared by every row handler from this
                    // rebuild, so a click can undo the previous highlight.
                    Panel? activeRowOff = null;
                    Label? activeLblOff = null;
                    foreach (var (label, friendlyName, rawContent) in entries)
                    {
                        // Tag holds the raw text, but the click handler shows the captured copy.
                        var row = new ClickPanel
                        {
                            Location = new Point(4, y), Size = new Size(innerW, 40), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                            Cursor = Cursors.Hand,
                            Tag = rawContent
                        };

                        var lblDesc = new Label
                        {
                            Text = label, Location = new Point(2, 2), Size = new Size(innerW - 4, 18), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                            Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(30, 70, 150),
                            AutoEllipsis = true
                        };

                        var lblLoc = new Label
                        {
                            Text = "(from offline collection)",
                            Location = new Point(2, 20), Size = new Size(innerW - 4, 16), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                            Font = new Font("Segoe UI", 7.5f, FontStyle.Italic),
                            ForeColor = Color.FromArgb(100, 100, 120), AutoEllipsis = true
                        };

                        row.Controls.Add(lblDesc);
                        row.Controls.Add(lblLoc);

                        // Capture for closure
                        string capContent = rawContent;
                        // The friendly name is captured for the title and the recent list.
                        string capName = friendlyName;

                        // Offline rows show stored text directly; unlike live files, nothing is
                        // read from disk and there is no 512 KB cap.
                        row.Click += (sender, _e) =>
                        {
                            if (activeRowOff != null)
                            {
                                // Unhighlighting restores the label to the same colour it was
                                // created with, (30, 70, 150).
                                activeRowOff!.BackColor = SystemColors.Control;
                                activeLblOff!.ForeColor = _CfgFilenameNormal;
                            }
                            activeRowOff = row;
                            activeLblOff = lblDesc;
                            row.BackColor = _CfgFilenameSelected;
                            lblDesc.ForeColor = _CfgFilenameLinkColor;
                            rtfCfgContent.Text = capContent;
                            if (owner._userSettings.DarkMode) MainForm.ApplyDarkModeWalk(rtfCfgContent);
                            lblCfgTitle.Text = $"  {capName}  —  from Offline Collection";
                            // The recent list is updated on every click, so clicking the same row
                            // again just keeps it first.
                            AddCollectionToRecent(capName, server);
                        };
                        // The two labels cover most of the row, so their clicks are forwarded;
                        // PerformClick raises the row's own Click handler.
                        lblDesc.Click += (sender, _e) => row.PerformClick();
                        lblLoc.Click  += (sender, _e) => row.PerformClick();

                        pnlCfgFiles.Controls.Add(row);
                        // A 40 px row plus a 4 px gap.
                        y += 44;
                    }
                }

                // Dark mode is walked over the newly created controls after layout resumes, and
                // the return skips the live scan.
                pnlCfgFiles.ResumeLayout();
                if (owner._userSettings.DarkMode) MainForm.ApplyDarkModeWalk(pnlCfgFiles);
                return;
            }

            // ── No offline collection — scan live ────────────────────────────
            bool isLocal = server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                        || server == "." || server == "localhost" || server == "127.0.0.1";

            // Each entry is a display label and a path; for a remote server the path is already
            // the share form from ToUnc.
            var files = new List<(string label, string path)>();
            // The role is upper-cased, so the comparisons below ignore case.
            string r = role.ToUpperInvariant();

            // CAPolicy.inf — everywhere
            AddIfExists("CAPolicy.inf", @"C:\Windows\CAPolicy.inf");

            // CA-specific
            if (r == "CA")
            {
                // For a CA, CertLog .log and .txt files and CertEnroll .inf files are listed, each
                // group sorted by full path.
                AddGlob(@"C:\Windows\System32\CertLog", "*.log");
                AddGlob(@"C:\Windows\System32\CertLog", "*.txt");
                AddGlob(@"C:\Windows\System32\CertSrv\CertEnroll", "*.inf");
            }

            // IIS roles — resolve real physical paths of the sites
            IisService.IisServerInfo? iisInfo = null;
            // Each of these IIS-hosted roles gets the two IIS config files, web.config files found
            // through IIS, and recent IIS logs.
            if (r == "NDES" || r == "OCSP" || r == "CEWS" || r == "CEPS" || r == "CDP")
            {
                AddIfExists("applicationHost.config",
                    @"C:\Windows\System32\inetsrv\config\applicationHost.config");
                AddIfExists("administration.config",
                    @"C:\Windows\System32\inetsrv\config\administration.config");

                // Use IisService to get the actual site → path mapping
                try
                {
                    // Sites are used only when the result reports no error; any exception is
                    // swallowed, so the rest of the scan still runs.
                    iisInfo = IisService.GetInfo(server);
                    if (iisInfo.Error == null)
                    {
                        foreach (var site in iisInfo.Sites)
                        {
                            foreach (var app in site.Apps)
                            {
                                // The application's root virtual directory, path "/", gives its
                                // physical folder; apps without one are skipped.
                                string? rootPath = app.VirtualDirs.FirstOrDefault(v => v.Path == "/")
                                                    ?.PhysicalPath;
                                if (string.IsNullOrEmpty(rootPath)) continue;
                                string unc = ResolvePhysicalPath(rootPath);
                                // After variable expansion the path must start with a drive letter
                                // and colon, such as "C:\inetpub", or it is skipped; AddIfExists
                                // then converts it to the share form.
                                if (unc.Length <= 2 || unc[1] != ':') continue; // skip non-local-style paths
                                // The trailing backslash is trimmed so the joined path has one
                                // separator.
                                string localDir = unc.TrimEnd('\\');
                                // Site "Default Web Site" with app path "/CertSrv" gives the label
                                // "web.config  (Default Web Site/CertSrv)".
                                AddIfExists($"web.config  ({site.Name}{app.Path})", $@"{localDir}\web.config");
                            }
                        }
                    }
                }
                catch { }

                // CEWS / CEPS — scan sub-directories as fallback if not found above
                if (r == "CEPS" || r == "CEWS")
                {
                    // This base folder is scanned so that web.config files IIS did not report can
                    // still be listed.
                    string cepsBase = r == "CEPS"
                        ? @"C:\Windows\System32\inetsrv\CertificateEnrollmentPolicyWebService"
                        : @"C:\Windows\System32\inetsrv\CertificateEnrollmentWebService";
                    string cepsUnc = ToUnc(cepsBase);
                    if (Directory.Exists(cepsUnc))
                    {
                        try
                        {
                            // Each subfolder's web.config is added unless the IIS step already
                            // listed the same path, compared case-insensitively; both sides come
                            // from ToUnc, so the same file matches.
                            foreach (string dir in Directory.GetDirectories(cepsUnc).OrderBy(d => d))
                            {
                                string wcPath = Path.Combine(dir, "web.config");
                                if (File.Exists(wcPath) &&
                                    !files.Any(f => string.Equals(f.path, wcPath,
                                        StringComparison.OrdinalIgnoreCase)))
                                    files.Add(($"web.config  (/{Path.GetFileName(dir)})", wcPath));
                            }
                        }
                        catch { }
                    }
                }

                // IIS log files — most recent 5 per site
                string logUnc = ToUnc(@"C:\Windows\System32\LogFiles");
                // In each LogFiles subfolder, .log files are ordered newest first by last write
                // time and at most five are kept.
                if (Directory.Exists(logUnc))
                {
                    try
                    {
                        foreach (string siteDir in Directory.GetDirectories(logUnc).OrderBy(d => d))
                        {
                            foreach (string file in Directory.GetFiles(siteDir, "*.log")
                                                              .OrderByDescending(f => File.GetLastWriteTime(f))
                                                              .Take(5))
                                files.Add((Path.GetFileName(file), file));
                        }
                    }
                    catch { }
                }
            }

            // scanY tracks the live layout separately from y, which belongs to the offline branch.
            int scanY = 0;
            Panel? activeCfgRow = null; Label? activeCfgLbl = null;

            // CEPS / CEWS — Endpoints panel at the top
            if (r == "CEWS" || r == "CEPS")
            {
                // Tuples are deconstructed by position later: the first element holds the URI, the
                // second the folder name, and the third the display path.
                var endpoints = new List<(string app, string path, string physPath)>();
                foreach (var tuple in files)
                {
                    var filePath = tuple.path;
                    // Only web.config files whose parent folder name contains
                    // "ADPolicyProvider_CEP" or "CES_" are treated as endpoints.
                    if (!Path.GetFileName(filePath).Equals("web.config", StringComparison.OrdinalIgnoreCase)) continue;
                    string folder = Path.GetFileName(Path.GetDirectoryName(filePath) ?? "");
                    bool isCepApp = folder.IndexOf("ADPolicyProvider_CEP", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isCesApp = folder.IndexOf("CES_", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isCepApp && !isCesApp) continue;
                    try
                    {
                        // The first appSettings "add" element whose key is "URI" (any case)
                        // supplies the value; files that fail to parse are skipped by the empty
                        // catch.
                        string? uri = System.Xml.Linq.XDocument.Load(filePath)
                            .Descendants("appSettings")
                            .SelectMany(s => s.Elements("add"))
                            .FirstOrDefault(e => string.Equals(e.Attribute("key")?.Value, "URI", StringComparison.OrdinalIgnoreCase))
                            ?.Attribute("value")?.Value;
                        if (!string.IsNullOrEmpty(uri))
                            endpoints.Add((uri, folder, ToFriendlyPath(Path.GetDirectoryName(filePath) ?? filePath)));
                    }
                    catch { }
                }

                if (endpoints.Count > 0)
                {
                    var ss = pnlCfgFiles.ClientSize;

                    int ew = ss.Width - 8;
                    const int rowH = 18;
                    // The height starts at 0 and is set once all endpoint rows are placed.
                    var epPanel = new Panel
                    {
                        Location = new Point(4, scanY), Size = new Size(ew, 0), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        BackColor = Color.FromArgb(235, 240, 252),
                        Padding = new Padding(6, 6, 6, 6)
                    };

                    // epY is the running top inside the endpoint panel; the header takes 16 px
                    // plus a 4 px gap.
                    int epY = 6;
                    epPanel.Controls.Add(new Label
                    {
                        Text = "Application Endpoints",
                        Location = new Point(6, epY), Size = new Size(ew - 14, 16), Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(30, 60, 130), AutoSize = false
                    });
                    epY += 20;

                    // Each endpoint uses 36 px: an 18 px URI line and an 18 px detail line. Two
                    // endpoints give 6 + 20 + 72 + 4 = 102 px of height, and scanY becomes 110.
                    foreach (var (uri, app, physPath) in endpoints)
                    {
                        string capturedUri = uri;
                        var uriLink = new Label
                        {
                            Text = uri, Location = new Point(6, epY), Size = new Size(ew - 14, 16), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                            ForeColor = Color.FromArgb(20, 80, 180),
                            AutoEllipsis = true, Cursor = Cursors.Hand
                        };
                        var tip = new ToolTip();
                        tip.SetToolTip(uriLink, uri + (string.IsNullOrEmpty(physPath) ? "" : $"\n\nPhysical path: {physPath}") + "\n\nRight-click to copy");
                        // Right-click → Copy URL context menu
                        var ctx = new ContextMenuStrip { Font = new Font("Segoe UI", 9f) };
                        var copyItem = new ToolStripMenuItem("Copy URL");
                        copyItem.Click += (s, ev) =>
                        {
                            // The right-click copy puts the URI on the clipboard and reports it in
                            // the status bar.
                            if (!string.IsNullOrEmpty(capturedUri)) { Clipboard.SetText(capturedUri); owner._statusLabel.Text = "URL copied to clipboard."; }
                        };
                        ctx.Items.Add(copyItem);
                        ctx.Opening += (_, _e) => { };
                        uriLink.ContextMenuStrip = ctx;
                        epPanel.Controls.Add(uriLink);
                        epY += rowH;
                        // The folder name decides the auth text; checks run in the order
                        // Username/Password, Certificate, Kerberos, and the first match wins.
                        string authType  = IisAuthDescription(app);
                        string detailText = $"App: {app}   |   Auth: {authType}" + (string.IsNullOrEmpty(physPath) ? "" : $"   |   Path: {physPath}");
                        var detail = new Label
                        {
                            Text = detailText,
                            Location = new Point(10, epY), Size = new Size(ew - 18, 14), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                            Font = new Font("Segoe UI", 7.5f, FontStyle.Regular), ForeColor = Color.FromArgb(80, 80, 100),
                            AutoEllipsis = true
                        };
                        new ToolTip().SetToolTip(detail, detailText);
                        epPanel.Controls.Add(detail);
                        epY += 18;
                    }

                    epY += 4;
                    epPanel.Height = epY;
                    pnlCfgFiles.Controls.Add(epPanel);
                    // The 8 px gap separates the endpoint panel from the file rows.
                    scanY += epY + 8;  // 8 px gap before the file rows
                }
            }

            // Endpoints come only from listed files, so when the list is empty no endpoint panel
            // exists and the fixed top of 8 px cannot overlap it.
            if (files.Count == 0)
            {
                pnlCfgFiles.Controls.Add(new Label
                {
                    Text = "No config files found.\nCheck UNC access to this server.",
                    Location = new Point(4, 8), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.Gray
                });
            }
            else
            {
                foreach (var (desc, path) in files)
                {
                    var ss = pnlCfgFiles.ClientSize;

                    int iw = ss.Width - 8;

                    // Live rows keep the path in Tag, and the second line shows it in drive form
                    // through ToFriendlyPath.
                    var row = new ClickPanel
                    {
                        Location = new Point(4, scanY), Size = new Size(iw, 40), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        Cursor = Cursors.Hand,
                        Tag = path
                    };

                    var lblDesc = new Label
                    {
                        Text = desc, Location = new Point(2, 2), Size = new Size(iw - 4, 18), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(30, 70, 150),
                        AutoEllipsis = true
                    };
                    var lblLoc = new Label
                    {
                        Text = ToFriendlyPath(path),
                        Location = new Point(2, 20), Size = new Size(iw - 4, 16), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                        Font = new Font("Segoe UI", 7.5f, FontStyle.Italic),
                        ForeColor = Color.FromArgb(100, 100, 120), AutoEllipsis = true
                    };
                    // The tooltip on the row and both labels shows the full path as accessed,
                    // share form included.
                    var rowTip = new ToolTip();
                    rowTip.SetToolTip(row, path);
                    rowTip.SetToolTip(lblDesc, path);
                    rowTip.SetToolTip(lblLoc, path);

                    row.Controls.Add(lblDesc);
                    row.Controls.Add(lblLoc);

                    // The highlight moves at once; the content box fills when the asynchronous
                    // read completes.
                    row.Click += async (sender, e) =>
                    {
                        if (activeCfgRow != null)
                        {
                            activeCfgRow!.BackColor = SystemColors.Control;
                            activeCfgLbl!.ForeColor = _CfgFilenameNormal;
                        }
                        activeCfgRow = row;
                        activeCfgLbl = lblDesc;
                        row.BackColor = _CfgFilenameSelected;
                        lblDesc.ForeColor = _CfgFilenameLinkColor;
                        await LoadFileContentAsync(path);
                    };
                    lblDesc.Click += (sender, e) => row.PerformClick();
                    lblLoc.Click += (sender, e) => row.PerformClick();

                    pnlCfgFiles.Controls.Add(row);
                    scanY += 44;
                }
            }

            // This ResumeLayout closes the SuspendLayout for the live-scan branch.
            pnlCfgFiles.ResumeLayout();
            if (owner._userSettings.DarkMode) MainForm.ApplyDarkModeWalk(pnlCfgFiles);

            // Local path (C:\...) to the server's administrative share (\\server\C$\...); the
            // local machine reads the path as it is.
            string ToUnc(string localPath)
                => !isLocal && localPath.Length >= 2 && localPath[1] == ':'
                    ? $@"\\{server}\{localPath[0]}$" + localPath.Substring(2)
                    : localPath;

            // IIS physical paths may hold %SystemDrive%-style variables; on a remote server only
            // the stock locations are known.
            string ResolvePhysicalPath(string p)
                => isLocal ? Environment.ExpandEnvironmentVariables(p)
                           : Regex.Replace(Regex.Replace(p, "%SystemDrive%", "C:", RegexOptions.IgnoreCase),
                                           "%SystemRoot%|%windir%", @"C:\Windows", RegexOptions.IgnoreCase);

            // Adds the file under its share-form path if it exists; errors such as denied access
            // are swallowed, so the file is left out.
            void AddIfExists(string label, string localPath)
            {
                // With server "SRV1", "C:\Windows\CAPolicy.inf" becomes
                // "\\SRV1\C$\Windows\CAPolicy.inf"; on the local machine it stays as given.
                string unc = ToUnc(localPath);
                try { if (File.Exists(unc)) files.Add((label, unc)); } catch { }
            }

            // Lists the files in a folder that match the pattern, sorted by full path and labelled
            // with the file name; a missing folder or a failed listing adds nothing.
            void AddGlob(string localDir, string pattern)
            {
                string uncDir = ToUnc(localDir);
                try
                {
                    if (!Directory.Exists(uncDir)) return;
                    foreach (var f in Directory.GetFiles(uncDir, pattern).OrderBy(x => x))
                        files.Add((Path.GetFileName(f), f));
                }
                catch { }
            }
        }

        // Administrative share path back to the server's own drive path for display:
        // "\\srv\C$\Windows" becomes "C:\Windows"; other paths stay as they are.
        static string ToFriendlyPath(string path)
        {
            // Only paths of the form "\\server\share..." can map back.
            if (!path.StartsWith(@"\\")) return path;
            int shareStart = path.IndexOf('\\', 2);
            if (shareStart < 0) return path;
            int shareEnd = path.IndexOf('\\', shareStart + 1);
            // For "\\srv\C$\Windows" the first separator after the server is at 5 and the next at
            // 8, so the share is "C$".
            string share = shareEnd < 0 ? path.Substring(shareStart + 1) : path.Substring(shareStart + 1, shareEnd - shareStart - 1);
            // Only two-character shares ending in '$' are drive shares; "\\srv\logs\x" stays
            // unchanged.
            if (share.Length != 2 || share[1] != '$') return path;
            // "\\srv\C$\Windows" gives "C:\Windows"; "\\srv\C$" with nothing after it gives "C:".
            return $"{share[0]}:" + (shareEnd < 0 ? "" : path.Substring(shareEnd));
        }
        }
    }
}
